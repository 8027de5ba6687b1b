/*
 * Watches, on the host, the movement packets Photon accepts for other players' avatars, and
 * records for each avatar whether its guest sent movement input and whether it actually moved
 * horizontally. Initialize checks the reflected fields and patches the avatar's
 * OnPhotonSerializeView so that Accepted runs at the end of each fully read packet. Tick prunes
 * stale entries once a second, Describe turns an entry into a status string, and Shutdown removes
 * the patch. All state is static and is tied by Bind to one level, room and local actor, and it is
 * wiped whenever that binding changes or hosting stops.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoGeral
{
	internal static class IncomingMovementEvidence
	{
		/// <summary>
		/// Per-view record: Timestamp and Position hold the values from the last accepted packet,
		/// and ConsecutiveMovement with Distance form the current streak of plausible steps.
		/// </summary>
		private sealed class Observation
		{
			internal PlayerAvatar Avatar;
			internal PhotonView View;
			internal Player Owner;
			internal int Id;
			internal int Packets;
			internal int Timestamp;
			internal int ConsecutiveMovement;
			internal float LastAt;
			internal float Distance;
			internal Vector3 Position;
			internal bool InputSeen;
			internal bool MotionSeen;
			internal bool PreviousInput;
		}
		/// <summary>
		/// Keyed by PhotonView ID; Accepted stops adding new IDs once 64 entries exist.
		/// </summary>
		private static readonly Dictionary<int, Observation> observations = new Dictionary<int, Observation>();
		/// <summary>
		/// Scratch list so Tick can remove entries after enumerating, because a Dictionary cannot
		/// be changed while it is being iterated.
		/// </summary>
		private static readonly List<int> expired = new List<int>();
		private static readonly FieldInfo Ping = AccessTools.Field(typeof(PlayerAvatar), "playerPing");
		private static readonly FieldInfo Moving = AccessTools.Field(typeof(PlayerAvatar), "isMoving");
		private static readonly FieldInfo Position = AccessTools.Field(typeof(PlayerAvatar), "clientPosition");
		private static readonly FieldInfo Riding = AccessTools.Field(typeof(PlayerAvatar), "clientPhysRiding");
		private static readonly FieldInfo Direction = AccessTools.Field(typeof(PlayerAvatar), "InputDirectionRaw");
		private static readonly FieldInfo Analog = AccessTools.Field(typeof(PlayerAvatar), "InputAnalogAmount");
		private static Harmony harmony;
		private static ManualLogSource log;
		private static LevelGenerator level;
		private static Room room;
		/// <summary>
		/// startedAt is the server timestamp taken when the current binding began; packets sent
		/// before it are ignored.
		/// </summary>
		private static int localActor, startedAt;
		private static float nextPrune;
		private static bool available;

		internal static void Initialize(ManualLogSource logger)
		{
			log = logger;
			Clear();
			MethodInfo target = AccessTools.Method(
				typeof(PlayerAvatar),
				"OnPhotonSerializeView",
				new Type[] { typeof(PhotonStream), typeof(PhotonMessageInfo) });
			// Every reflected field must exist with the exact type that the casts in Accepted
			// assume; otherwise nothing is patched and the caller gets the exception.
			if (target == null || target.IsStatic || target.ReturnType != typeof(void) ||
				Ping == null || Moving == null || Moving.FieldType != typeof(bool) ||
				Position == null || Position.FieldType != typeof(Vector3) ||
				Riding == null || Riding.FieldType != typeof(bool) ||
				Direction == null || Direction.FieldType != typeof(Vector3) ||
				Analog == null || Analog.FieldType != typeof(float))
			{ throw new MissingMethodException("Contrato de observação de movimento incompatível."); }

			harmony = new Harmony("br.fensavel.repogeral.incomingmovement");
			try
			{
				harmony.Patch(target, transpiler: new HarmonyMethod(typeof(IncomingMovementEvidence), nameof(AfterAcceptedPacket)));
				available = true;
			}
			catch
			{
				// On a failed patch the Harmony instance is unpatched and dropped before
				// rethrowing, so available stays false and Accepted does nothing.
				harmony.UnpatchSelf();
				harmony = null;
				throw;
			}
		}

		private static IEnumerable<CodeInstruction> AfterAcceptedPacket(IEnumerable<CodeInstruction> source)
		{
			List<CodeInstruction> code = new List<CodeInstruction>();
			foreach (CodeInstruction instruction in source)
			{ code.Add(new CodeInstruction(instruction)); }

			// Exactly one store to playerPing must exist, and it must sit directly before the
			// single closing ret and outside any exception block; any other shape aborts the patch
			// instead of guessing where the packet ends.
			int final = -1;
			for (int i = 0; i < code.Count; i++)
			{
				if (code[i].opcode == OpCodes.Stfld && Equals(code[i].operand, Ping))
				{
					if (final >= 0)
					{ throw new InvalidOperationException("Conclusão do pacote de movimento ambígua."); }
					final = i;
				}
			}
			if (final < 0 || final + 1 != code.Count - 1 || code[final + 1].opcode != OpCodes.Ret ||
				code[final].blocks.Count != 0 || code[final + 1].blocks.Count != 0)
			{ throw new InvalidOperationException("Conclusão do pacote de movimento não reconhecida."); }

			// Inserted before the ret: argument 0 is the avatar instance and argument 2 is the
			// PhotonMessageInfo, matching Accepted's parameters.
			code.InsertRange(final + 1, new[]
			{
				new CodeInstruction(OpCodes.Ldarg_0),
				new CodeInstruction(OpCodes.Ldarg_2),
				new CodeInstruction(OpCodes.Call, AccessTools.Method(
					typeof(IncomingMovementEvidence), nameof(Accepted)))
			});
			return code;
		}

		private static bool Bind()
		{
			LevelGenerator current = LevelGenerator.Instance;
			// Losing host, master or room status, a session ending, or an unloaded level drops all
			// collected state.
			if (!available || !RuntimeSupport.IsHost || !PhotonNetwork.InRoom ||
				!PhotonNetwork.IsMasterClient || PhotonNetwork.LocalPlayer == null ||
				RuntimeSupport.NetworkSessionEnding || !current || !current.gameObject.scene.isLoaded)
			{
				if (room != null || observations.Count != 0 || level)
				{ Clear(); }
				return false;
			}
			// A new level, room or local actor number starts a fresh session, and startedAt is
			// stamped here so that older packets are rejected.
			if (level != current || room != PhotonNetwork.CurrentRoom ||
				localActor != PhotonNetwork.LocalPlayer.ActorNumber)
			{
				Clear();
				level = current;
				room = PhotonNetwork.CurrentRoom;
				localActor = PhotonNetwork.LocalPlayer.ActorNumber;
				startedAt = PhotonNetwork.ServerTimestamp;
			}
			return true;
		}

		private static void Clear()
		{
			observations.Clear();
			expired.Clear();
			level = null;
			room = null;
			localActor = startedAt = 0;
			nextPrune = 0f;
		}

		internal static void Tick()
		{
			if (!Bind() || Time.unscaledTime < nextPrune)
			{ return; }
			// Pruning runs at most once per second of unscaled time.
			nextPrune = Time.unscaledTime + 1f;
			expired.Clear();
			foreach (KeyValuePair<int, Observation> entry in observations)
			{ if (!Valid(entry.Value)) { expired.Add(entry.Key); } }
			foreach (int id in expired)
			{ observations.Remove(id); }
			expired.Clear();
		}

		private static bool Valid(Observation entry)
		{
			// An entry stays only while its avatar and view are alive in the bound level's scene,
			// its ID still resolves to the same view, and its owner is an active member of the
			// bound room who still owns the view.
			return entry.Avatar && entry.View && entry.Avatar.gameObject.scene == level.gameObject.scene &&
				entry.View.ViewID == entry.Id && PhotonNetwork.GetPhotonView(entry.Id) == entry.View &&
				entry.Owner != null && !entry.Owner.IsInactive && entry.View.Owner == entry.Owner &&
				room != null && room.GetPlayer(entry.Owner.ActorNumber) == entry.Owner;
		}

		private static bool Finite(Vector3 point)
		{
			return !float.IsNaN(point.x) && !float.IsNaN(point.y) && !float.IsNaN(point.z) &&
				!float.IsInfinity(point.x) && !float.IsInfinity(point.y) && !float.IsInfinity(point.z);
		}

		private static void Accepted(PlayerAvatar avatar, PhotonMessageInfo info)
		{
			if (!available || !PhotonNetwork.IsMasterClient || !RuntimeSupport.IsHost)
			{ return; }
			// Any exception is swallowed so that the avatar's native serialization carries on.
			try
			{
				if (!Bind() || !level.Generated || !avatar || avatar.gameObject.scene != level.gameObject.scene ||
					info.Sender == null || info.Sender.IsLocal || info.Sender.IsInactive ||
					info.SentServerTimestamp - startedAt < 0 || room.GetPlayer(info.Sender.ActorNumber) != info.Sender)
				{ return; }
				PhotonView view = info.photonView;
				// The view must be the avatar's own, registered under its ID and owned by the
				// sender, so evidence is credited only to the sender's own avatar.
				if (!view || view.gameObject != avatar.gameObject || view.ViewID <= 0 ||
					PhotonNetwork.GetPhotonView(view.ViewID) != view || view.Owner != info.Sender)
				{ return; }
				Vector3 position = (Vector3)Position.GetValue(avatar);
				if (!Finite(position)) { return; }
				Observation observation;
				// An entry is replaced when its view ID now belongs to another avatar or owner. A
				// new ID is refused once 64 entries exist, but replacing an existing ID is still
				// allowed.
				if (!observations.TryGetValue(view.ViewID, out observation) || observation.Avatar != avatar ||
					observation.Owner != info.Sender)
				{
					if (observations.Count >= 64 && !observations.ContainsKey(view.ViewID)) { return; }
					observation = new Observation
					{
						Avatar = avatar,
						View = view,
						Owner = info.Sender,
						Id = view.ViewID
					};
					observations[view.ViewID] = observation;
				}
				// For a new entry Timestamp is 0, but Packets is also 0, so the check is skipped.
				// After that, duplicated or out-of-order packets (elapsed <= 0) are dropped
				// without updating anything.
				int elapsed = info.SentServerTimestamp - observation.Timestamp;
				if (observation.Packets > 0 && elapsed <= 0) { return; }
				Vector3 direction = (Vector3)Direction.GetValue(avatar);
				// Input counts only when isMoving is set, the raw direction is finite with length
				// above 0.1 (squared 0.01), and the analog amount exceeds 0.01.
				bool input = (bool)Moving.GetValue(avatar) && Finite(direction) &&
					direction.sqrMagnitude > 0.01f && (float)Analog.GetValue(avatar) > 0.01f;
				if (input && !observation.InputSeen)
				{
					observation.InputSeen = true;
					if (log != null)
					{ log.LogInfo("Entrada observada: ator=" + info.Sender.ActorNumber + "; comando de movimento em pacote nativo aceito. Ainda não comprova deslocamento."); }
				}
				// Displacement is judged only between two consecutive input-bearing packets at
				// most 1000 ms apart while the avatar is neither riding nor tumbling; any other
				// packet resets the streak.
				if (!observation.MotionSeen && input && observation.PreviousInput && observation.Packets > 0 &&
					elapsed <= 1000 && !(bool)Riding.GetValue(avatar) && !RuntimeSupport.Get<bool>(avatar, "isTumbling"))
				{
					Vector3 delta = position - observation.Position; delta.y = 0f;
					float distance = delta.magnitude;
					// A step must be at least 0.02 and at most 0.5 plus 0.02 per elapsed
					// millisecond. For example, packets 100 ms apart allow up to 2.5 units, so a
					// 3-unit jump breaks the streak.
					if (distance >= 0.02f && distance <= (0.5f + elapsed * 0.02f))
					{ observation.ConsecutiveMovement++; observation.Distance += distance; }
					else { observation.ConsecutiveMovement = 0; observation.Distance = 0f; }
					// At least three plausible steps in a row totalling 0.12 set MotionSeen. For
					// example, steps of 0.05, 0.05 and 0.03 give 0.13 and qualify, while three
					// steps of 0.03 (0.09) need a fourth.
					if (observation.ConsecutiveMovement >= 3 && observation.Distance >= 0.12f)
					{
						observation.MotionSeen = true;
						if (log != null)
						{ log.LogInfo("Entrada observada: ator=" + info.Sender.ActorNumber + "; deslocamento horizontal recebido junto a comandos em pacotes consecutivos. Sem medir FPS ou tela do convidado."); }
					}
				}
				else { observation.ConsecutiveMovement = 0; observation.Distance = 0f; }
				// The baseline updates on every packet that reaches this point, whether or not its
				// step was judged.
				observation.Position = position;
				observation.PreviousInput = input;
				observation.Timestamp = info.SentServerTimestamp;
				observation.LastAt = Time.unscaledTime;
				// Packets stops at int.MaxValue instead of overflowing.
				if (observation.Packets < int.MaxValue) { observation.Packets++; }
			}
			catch { }
		}

		internal static string Describe(PlayerAvatar avatar)
		{
			if (!available)
			{ return "movimento=observador indisponível"; }
			// Without a binding that matches the live level and room, nothing is reported even if
			// entries remain.
			if (!avatar || !level || level != LevelGenerator.Instance || room != PhotonNetwork.CurrentRoom)
			{ return "movimento=sem observação atual"; }
			PhotonView view = avatar.GetComponent<PhotonView>();
			Observation observation;
			if (!view || !observations.TryGetValue(view.ViewID, out observation) ||
				observation.Avatar != avatar || !Valid(observation))
			{ return "pacotesMovimento=0"; }
			return "pacotesMovimento=" + observation.Packets +
				"; comandoObservado=" + observation.InputSeen +
				"; deslocamentoObservado=" + observation.MotionSeen +
				"; ultimoPacoteHa=" + Mathf.Max(0f, Time.unscaledTime - observation.LastAt).ToString("0.0", CultureInfo.InvariantCulture) + "s";
		}

		internal static void Shutdown()
		{
			// available is cleared first so that Accepted returns at once, even before the patch
			// is removed.
			available = false;
			if (harmony != null) { harmony.UnpatchSelf(); }
			harmony = null;
			Clear();
		}
	}
}
