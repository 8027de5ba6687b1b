/*
 * Lets the host place a single incoming player through the game's own LevelGenerator.PlayerSpawn
 * at a chosen point, and keeps extraction cleanup from handling avatars whose death head is not
 * set up. Initialize checks the reflected fields and the exact number of GameDirector.PlayerList
 * reads in each target. It then routes those reads in PlayerSpawn and in both ExtractionPoint
 * cleanup methods through a filter, and prefixes PlayerAvatar.Spawn. Spawn sets a static context
 * naming one avatar and its safe point for the length of the native call, so that ScopedPlayers
 * shrinks the list to that avatar and PlaceIncomingAvatar redirects its pose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RepoGeral
{
	internal static class IncomingPlayerSetup
	{
		/// <summary>
		/// Holds the avatar being placed, its target pose, and the one-element list that stands in
		/// for PlayerList during PlayerSpawn.
		/// </summary>
		private sealed class SpawnContext
		{
			internal PlayerAvatar Avatar;
			internal Vector3 Position;
			internal Quaternion Rotation;
			internal List<PlayerAvatar> Players;
		}
		private static readonly FieldInfo PlayerList = AccessTools.Field(typeof(GameDirector), "PlayerList");
		private static readonly FieldInfo Spawned = AccessTools.Field(typeof(PlayerAvatar), "spawned");
		private static readonly FieldInfo DeathHead = AccessTools.Field(typeof(PlayerAvatar), "playerDeathHead");
		private static readonly FieldInfo Tumble = AccessTools.Field(typeof(PlayerAvatar), "tumble");
		private static readonly FieldInfo HeadSetup = AccessTools.Field(typeof(PlayerDeathHead), "setup");
		private static readonly FieldInfo HeadBody = AccessTools.Field(typeof(PlayerDeathHead), "physGrabObject");
		private static readonly FieldInfo TumbleSetup = AccessTools.Field(typeof(PlayerTumble), "setup");
		private static readonly FieldInfo TumbleBody = AccessTools.Field(typeof(PlayerTumble), "physGrabObject");
		/// <summary>
		/// Shared empty result for when extraction cleanup reads a null list.
		/// </summary>
		private static readonly List<PlayerAvatar> EmptyPlayers = new List<PlayerAvatar>();
		private static SpawnContext context;
		private static bool installed;
		/// <summary>
		/// Unscaled time before which extraction warnings are suppressed.
		/// </summary>
		private static float nextGuardWarning;

		public static void Initialize(Harmony harmony)
		{
			if (harmony == null) { throw new ArgumentNullException("harmony"); }
			// installed becomes true only after all four patches succeed, so after a failed
			// Initialize, Spawn refuses to run.
			installed = false;
			RequireField(PlayerList, typeof(List<PlayerAvatar>));
			RequireField(Spawned, typeof(bool));
			RequireField(DeathHead, typeof(PlayerDeathHead));
			RequireField(Tumble, typeof(PlayerTumble));
			RequireField(HeadSetup, typeof(bool));
			RequireField(HeadBody, typeof(PhysGrabObject));
			RequireField(TumbleSetup, typeof(bool));
			RequireField(TumbleBody, typeof(PhysGrabObject));
			MethodInfo spawnAll = RequireMethod(typeof(LevelGenerator), "PlayerSpawn", Type.EmptyTypes);
			MethodInfo placeAvatar = RequireMethod(typeof(PlayerAvatar), "Spawn", new[] { typeof(Vector3), typeof(Quaternion), typeof(bool) });
			MethodInfo destroyShopping = RequireMethod(typeof(ExtractionPoint), "DestroyAllPhysObjectsInShoppingList", Type.EmptyTypes);
			MethodInfo destroyHaul = RequireMethod(typeof(ExtractionPoint), "DestroyAllPhysObjectsInHaulList", Type.EmptyTypes);
			// Read counts are checked on the unpatched IL before anything is patched: three
			// PlayerList reads in PlayerSpawn and one in each cleanup method.
			ValidateReads(PatchProcessor.GetOriginalInstructions(spawnAll), 3);
			ValidateReads(PatchProcessor.GetOriginalInstructions(destroyShopping), 1);
			ValidateReads(PatchProcessor.GetOriginalInstructions(destroyHaul), 1);
			HarmonyMethod scope = new HarmonyMethod(AccessTools.Method(typeof(IncomingPlayerSetup), "ScopePlayerList"));
			HarmonyMethod place = new HarmonyMethod(AccessTools.Method(typeof(IncomingPlayerSetup), "PlaceIncomingAvatar"));
			HarmonyMethod guard = new HarmonyMethod(AccessTools.Method(typeof(IncomingPlayerSetup), "GuardExtractionPlayers"));
			try
			{
				harmony.Patch(spawnAll, transpiler: scope);
				harmony.Patch(placeAvatar, prefix: place);
				harmony.Patch(destroyShopping, transpiler: guard);
				harmony.Patch(destroyHaul, transpiler: guard);
				installed = true;
			}
			catch
			{
				// On failure, each of the four patches is removed before rethrowing.
				harmony.Unpatch(spawnAll, scope.method);
				harmony.Unpatch(placeAvatar, place.method);
				harmony.Unpatch(destroyShopping, guard.method);
				harmony.Unpatch(destroyHaul, guard.method);
				throw;
			}
		}

		public static void Spawn(LevelGenerator level, PlayerAvatar avatar, Transform safePoint)
		{
			RuntimeSupport.RequireHost();
			if (!installed) { throw new InvalidOperationException("Preparação nativa do convidado indisponível."); }
			// The avatar must already be in GameDirector's PlayerList, and the level must be the
			// current, generated one.
			if (!level || level != LevelGenerator.Instance || !level.Generated || !avatar || !safePoint ||
				!GameDirector.instance || !GameDirector.instance.PlayerList.Contains(avatar))
			{ throw new InvalidOperationException("O jogador ou o ponto de entrada ainda não está pronto."); }
			// In multiplayer, the avatar's PhotonView owner must still be the same player object
			// in the current room.
			if (SemiFunc.IsMultiplayer())
			{
				PhotonView owner = avatar.GetComponent<PhotonView>();
				if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || !owner || owner.Owner == null ||
					PhotonNetwork.CurrentRoom.GetPlayer(owner.OwnerActorNr) != owner.Owner)
				{ throw new InvalidOperationException("O convidado não pertence mais à sala atual."); }
			}
			// The previous context is restored in finally, so nested calls unwind correctly and an
			// exception from PlayerSpawn leaves no stale context.
			SpawnContext previous = context;
			context = new SpawnContext
			{
				Avatar = avatar,
				Position = safePoint.position,
				Rotation = safePoint.rotation,
				Players = new List<PlayerAvatar> { avatar }
			};
			try { level.PlayerSpawn(); }
			finally { context = previous; }
		}

		public static bool HasRequiredParts(PlayerAvatar avatar)
		{
			// Also requires a tumble that points back to this avatar, has finished setup, and has
			// a physics body with a Rigidbody.
			if (!HeadReady(avatar)) { return false; }
			PlayerTumble tumble = (PlayerTumble)Tumble.GetValue(avatar);
			PhysGrabObject body = tumble
				? (PhysGrabObject)TumbleBody.GetValue(tumble)
				: null;
			return tumble && tumble.playerAvatar == avatar &&
				(bool)TumbleSetup.GetValue(tumble) && body && body.rb;
		}

		private static bool HeadReady(PlayerAvatar avatar)
		{
			if (!avatar) { return false; }
			PlayerDeathHead head = (PlayerDeathHead)DeathHead.GetValue(avatar);
			PhysGrabObject body = head
				? (PhysGrabObject)HeadBody.GetValue(head)
				: null;
			return head && head.playerAvatar == avatar && (bool)HeadSetup.GetValue(head) &&
				body && body.rb;
		}

		private static bool PlaceIncomingAvatar(PlayerAvatar __instance, ref Vector3 position, ref Quaternion rotation)
		{
			// Outside a host Spawn call, or for any other avatar, the native Spawn runs unchanged.
			if (!RuntimeSupport.IsHost ||
				!PhotonNetwork.IsMasterClient || context == null || __instance != context.Avatar)
			{ return true; }
			// An avatar already marked spawned skips the native Spawn entirely; otherwise Spawn
			// runs with the safe point's position and rotation.
			if ((bool)Spawned.GetValue(__instance))
			{ return false; }
			position = context.Position;
			rotation = context.Rotation;
			return true;
		}

		private static List<PlayerAvatar> ScopedPlayers(List<PlayerAvatar> original)
		{
			// PlayerSpawn sees the one-avatar list only while a host Spawn call is in progress;
			// otherwise it gets the full list.
			return RuntimeSupport.IsHost && PhotonNetwork.IsMasterClient && context != null
				? context.Players
				: original;
		}

		private static List<PlayerAvatar> ReadyExtractionPlayers(List<PlayerAvatar> original)
		{
			// Non-host peers, and non-master clients in a room, keep the native list.
			if (!RuntimeSupport.IsHost || (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient))
			{ return original; }
			if (original == null) { return EmptyPlayers; }
			// The copy is made lazily: nothing is allocated until the first unready avatar, and
			// then earlier entries are copied in. For example, [A, B, C] with B unready gives [A,
			// C] and a warning counting 1, while an all-ready list comes back as the same
			// instance.
			List<PlayerAvatar> ready = null;
			for (int index = 0; index < original.Count; index++)
			{
				PlayerAvatar avatar = original[index];
				if (!HeadReady(avatar))
				{
					if (ready == null)
					{
						ready = new List<PlayerAvatar>(original.Count);
						for (int copy = 0; copy < index; copy++) { ready.Add(original[copy]); }
					}
					continue;
				}
				if (ready != null) { ready.Add(avatar); }
			}
			if (ready == null) { return original; }
			// The warning and the failure record are limited to once per 10 seconds; the filtering
			// itself happens on every call.
			if (Time.unscaledTime >= nextGuardWarning)
			{
				nextGuardWarning = Time.unscaledTime + 10f;
				DiagnosticsTools.RecordFailure("limpeza-extração");
				if (RuntimeSupport.Log != null)
				{ RuntimeSupport.Log.LogWarning("Extração: " + (original.Count - ready.Count) + " jogador(es) sem cabeça nativa pronta ignorado(s) somente nesta limpeza."); }
			}
			return ready;
		}

		// Only the validated reads of GameDirector.PlayerList in the patched methods are wrapped.
		// Every other native access sees the original list instance.
		private static IEnumerable<CodeInstruction> ScopePlayerList(IEnumerable<CodeInstruction> input)
		{
			return WrapReads(input, 3, "ScopedPlayers");
		}

		private static IEnumerable<CodeInstruction> GuardExtractionPlayers(IEnumerable<CodeInstruction> input)
		{
			return WrapReads(input, 1, "ReadyExtractionPlayers");
		}

		private static List<CodeInstruction> WrapReads(IEnumerable<CodeInstruction> input,
			int expected, string helper)
		{
			List<CodeInstruction> code = input.Select(instruction => new CodeInstruction(instruction)).ToList();
			// The count is checked again on the stream Harmony hands in, as well as in Initialize.
			ValidateReads(code, expected);
			List<CodeInstruction> output = new List<CodeInstruction>(code.Count + expected);
			MethodInfo filter = AccessTools.Method(typeof(IncomingPlayerSetup), helper);
			foreach (CodeInstruction instruction in code)
			{
				output.Add(instruction);
				// The call goes right after each ldfld, so the helper takes the loaded list from
				// the stack and its return value replaces it for the rest of the native code.
				if (IsPlayerListRead(instruction))
				{ output.Add(new CodeInstruction(OpCodes.Call, filter)); }
			}
			return output;
		}

		private static bool IsPlayerListRead(CodeInstruction instruction)
		{
			return instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, PlayerList);
		}

		private static void ValidateReads(IEnumerable<CodeInstruction> instructions, int expected)
		{
			List<CodeInstruction> reads = instructions.Where(IsPlayerListRead).ToList();
			// Any count mismatch, or a read carrying exception-block markers, aborts the setup.
			if (reads.Count != expected || reads.Any(instruction => instruction.blocks.Count != 0))
			{ throw new InvalidOperationException("Fluxo nativo de jogadores incompatível; preparação suspensa."); }
		}

		private static void RequireField(FieldInfo field, Type expected)
		{
			if (field == null || field.FieldType != expected)
			{ throw new MissingFieldException("Campos nativos do jogador não reconhecidos."); }
		}

		private static MethodInfo RequireMethod(Type type, string name, Type[] parameters)
		{
			MethodInfo method = AccessTools.Method(type, name, parameters);
			// Only instance methods returning void are accepted, matching how the prefix and
			// transpilers are written.
			if (method == null || method.ReturnType != typeof(void) || method.IsStatic)
			{ throw new MissingMethodException(type.Name, name); }
			return method;
		}
	}
}
