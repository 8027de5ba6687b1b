/*
 * Patches the `DestroyPhysGrabObject` method of both `PhysGrabObject` and `StaticGrabObject` so
 * that, when the host runs it for a scene object in the captured level, its `RpcTarget.All` send
 * of `DestroyPhysGrabObjectRPC` becomes `AllBuffered` through an injected call to
 * `DestructionTarget`. A prefix and finalizer keep per-call state in a thread-static `NativeCall`.
 * A prefix and postfix on `PhotonNetwork.RaiseEventInternal` add a marker key carrying the capture
 * token to a copy of the outgoing payload, and then record whether the send was queued.
 * `BeginScene` must run for each level to fix the level, room, actor and token. `Reset` sends a
 * room-cache removal carrying that marker and token, and if the removal fails, capture stays
 * blocked for the rest of that room.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoGeral
{
    // Turns the host's native destruction RPC into a room-cached send and tracks which views were cached,
    // so the cache can be removed again when the level or room changes.
    internal static class NativeDestructionReplay
    {
        /// <summary>
        /// Used to find the `ldstr` in the method body and to match the method in the payload,
        /// either by name under key 3 or through the `RpcList` entry.
        /// </summary>
        private const string RpcName = "DestroyPhysGrabObjectRPC";
        /// <summary>
        /// Caps the buffered entries per capture; once reached, sends stay `All` and the capture is
        /// marked incomplete.
        /// </summary>
        private const int MaximumEvents = 4096;
        /// <summary>
        /// Key added to each tagged payload; the removal in `Reset` carries the same key and token.
        /// </summary>
        private const string CacheMarker = "rope.native-destruction.v1";
        /// <summary>
        /// Maps a view ID to the component whose buffered send was queued, so a repeat destruction
        /// by the same object is not buffered twice.
        /// </summary>
        private static readonly Dictionary<int, WeakReference> emitters = new Dictionary<int, WeakReference>();

        /// <summary>
        /// Thread-static: set by `BeginNativeCall`, read by `DestructionTarget` and
        /// `TagNativeEvent`, and restored by `FinishNativeCall` on the same thread.
        /// </summary>
        [ThreadStatic] private static NativeCall currentCall;
        private static ManualLogSource log;
        private static LevelGenerator capturedLevel;
        private static Room capturedRoom;
        /// <summary>
        /// Room where a cache removal failed or an untagged buffered send may exist; `BeginScene`
        /// never sets `complete` while still in it.
        /// </summary>
        private static Room cleanupFailedRoom;
        /// <summary>
        /// Actor number at capture start; capture stops if the local actor number no longer
        /// matches.
        /// </summary>
        private static int callerActor;
        private static int eventCount;
        /// <summary>
        /// Fresh per capture, so a removal only matches the entries tagged during that capture.
        /// </summary>
        private static string cacheToken;
        private static bool installed;
        private static bool complete;

        internal static bool Available { get { return installed; } }
        internal static int CachedCount { get { return eventCount; } }
        /// <summary>
        /// Checks that `LocalPlayer` is non-null, which later `ActorNumber` reads rely on by
        /// evaluating `Host` first.
        /// </summary>
        private static bool Host
        {
            get
            {
                return RuntimeSupport.IsHost && PhotonNetwork.IsMasterClient &&
                    PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null &&
                    PhotonNetwork.LocalPlayer != null && !RuntimeSupport.NetworkSessionEnding;
            }
        }

        /// <summary>
        /// All contract checks run before any patch is applied, so a mismatch throws with nothing
        /// patched and `installed` left false.
        /// </summary>
        internal static void Initialize(Harmony harmony, ManualLogSource logger)
        {
            if (harmony == null) throw new ArgumentNullException("harmony");
            log = logger;
            installed = false;
            var targets = new List<MethodInfo>();
            foreach (Type type in new[] { typeof(PhysGrabObject), typeof(StaticGrabObject) })
            {
                MethodInfo destroyObject = AccessTools.Method(type, "DestroyPhysGrabObject", Type.EmptyTypes);
                MethodInfo destroyRpc = AccessTools.Method(type, RpcName, new[] { typeof(PhotonMessageInfo) });
                if (destroyObject == null || destroyObject.IsStatic ||
                    destroyObject.ReturnType != typeof(void) || destroyRpc == null ||
                    destroyRpc.IsStatic || destroyRpc.ReturnType != typeof(void) ||
                    !destroyRpc.IsDefined(typeof(PunRPC), true))
                {
                    throw new MissingMethodException("Contrato nativo de destruição de objetos não reconhecido: " + type.Name);
                }
                // Requires the RPC receiver to contain a direct call to `SemiFunc.MasterOnlyRPC`;
                // otherwise it throws.
                MethodInfo guard = AccessTools.Method(typeof(SemiFunc), "MasterOnlyRPC", new[] { typeof(PhotonMessageInfo) });
                if (guard == null || !PatchProcessor.GetOriginalInstructions(destroyRpc)
                    .Any(instruction => instruction.opcode == OpCodes.Call && Equals(instruction.operand, guard)))
                {
                    throw new InvalidOperationException("Autoridade nativa da destruição não reconhecida: " + type.Name);
                }
                // Dry run of the transpiler's search, so an unrecognised IL shape throws here
                // instead of inside `harmony.Patch`.
                FindTarget(PatchProcessor.GetOriginalInstructions(destroyObject).ToList());
                targets.Add(destroyObject);
            }
            MethodInfo plan = AccessTools.Method(typeof(NativeDestructionReplay), "BufferDestruction");
            MethodInfo begin = AccessTools.Method(typeof(NativeDestructionReplay), "BeginNativeCall");
            MethodInfo finish = AccessTools.Method(typeof(NativeDestructionReplay), "FinishNativeCall");
            MethodInfo raw = AccessTools.Method(typeof(PhotonNetwork), "RaiseEventInternal",
                new[] { typeof(byte), typeof(object), typeof(RaiseEventOptions), typeof(SendOptions) });
            if (raw == null || !raw.IsStatic || raw.ReturnType != typeof(bool))
                throw new MissingMethodException("Contrato de envio nativo não reconhecido.");
            MethodInfo tag = AccessTools.Method(typeof(NativeDestructionReplay), "TagNativeEvent");
            MethodInfo marked = AccessTools.Method(typeof(NativeDestructionReplay), "NativeEventQueued");
            try
            {
                // Receiver and order remain native; only a cloned payload of the send is tagged.
                harmony.Patch(raw, prefix: new HarmonyMethod(tag), postfix: new HarmonyMethod(marked));
                // Each destroy method gets a prefix to open the call state, the transpiler to swap
                // the target, and a finalizer to close the state.
                foreach (MethodInfo target in targets)
                    harmony.Patch(target, prefix: new HarmonyMethod(begin), transpiler: new HarmonyMethod(plan), finalizer: new HarmonyMethod(finish));
            }
            catch
            {
                // Removes every patch this method may have applied before rethrowing, so a partial
                // install does not stay active.
                foreach (MethodInfo target in targets) { harmony.Unpatch(target, plan); harmony.Unpatch(target, begin); harmony.Unpatch(target, finish); }
                harmony.Unpatch(raw, tag); harmony.Unpatch(raw, marked); throw;
            }
            installed = true;
        }

        internal static void BeginScene(LevelGenerator level)
        {
            // Only a new level or room starts a fresh capture.
            if (ReferenceEquals(capturedLevel, level) && ReferenceEquals(capturedRoom, PhotonNetwork.CurrentRoom)) return;
            Reset();
            capturedLevel = level; capturedRoom = PhotonNetwork.CurrentRoom;
            // `ActorNumber` is 0 when there is no local player, which makes `CanCapture` fail
            // later.
            callerActor = PhotonNetwork.LocalPlayer == null ? 0 : PhotonNetwork.LocalPlayer.ActorNumber;
            cacheToken = Guid.NewGuid().ToString("N");
            // `complete` starts true only if every capture precondition holds now; any later
            // `MarkIncomplete` clears it until the next capture.
            complete = installed && Host && level && ReferenceEquals(level, LevelGenerator.Instance) &&
                !ReferenceEquals(cleanupFailedRoom, capturedRoom);
        }

        /// <summary>
        /// `Host` is evaluated before `LocalPlayer.ActorNumber`, so the last check cannot hit a
        /// null player.
        /// </summary>
        internal static bool CoverageReady(LevelGenerator level)
        {
            // Coverage holds while no observed call has failed to reach the room cache for this level and room.
            return installed && complete && Host && level && ReferenceEquals(level, capturedLevel) &&
                ReferenceEquals(level, LevelGenerator.Instance) && ReferenceEquals(capturedRoom, PhotonNetwork.CurrentRoom) &&
                callerActor == PhotonNetwork.LocalPlayer.ActorNumber;
        }

        internal static void Reset()
        {
            // Nothing is sent if nothing was cached or the room has already changed, since the
            // cache belongs to the old room.
            if (eventCount > 0 && ReferenceEquals(capturedRoom, PhotonNetwork.CurrentRoom))
            {
                // A non-host cannot remove the entries, so `cleared` starts false for it and the
                // room is marked as failed.
                bool cleared = Host;
                if (Host)
                {
                    try
                    {
                        var tombstone = new Hashtable { { CacheMarker, cacheToken } };
                        // Removal of event code 200 restricted to entries sent by the capturing
                        // actor and carrying this capture's marker and token.
                        var options = new RaiseEventOptions { CachingOption = EventCaching.RemoveFromRoomCache, TargetActors = new[] { callerActor } };
                        cleared = PhotonNetwork.NetworkingClient.OpRaiseEvent(200, tombstone, options, SendOptions.SendReliable);
                    }
                    catch (Exception exception)
                    {
                        cleared = false;
                        if (log != null) log.LogWarning("Limpeza do histórico nativo de objetos: " + exception.Message);
                    }
                }
                if (!cleared)
                {
                    // Without a removed cache, no further capture is allowed in this room.
                    cleanupFailedRoom = capturedRoom;
                    if (log != null) log.LogWarning("Histórico de destruição não pôde ser limpo; novas entradas exigem outra sala.");
                }
            }
            // Capture state is cleared whether or not the removal succeeded.
            emitters.Clear(); eventCount = 0; capturedLevel = null; capturedRoom = null; callerActor = 0; cacheToken = null; complete = false;
            // The failed-room mark survives only while still in that room; after leaving it, the
            // mark is dropped.
            if (!ReferenceEquals(cleanupFailedRoom, PhotonNetwork.CurrentRoom)) cleanupFailedRoom = null;
        }

        internal static void Shutdown()
        {
            Reset(); installed = false;
        }

        /// <summary>
        /// Receives the target argument and `this` from the injected IL and returns the target to
        /// use. Example: an `All` send for a scene view with ID 12 not yet queued returns
        /// `AllBuffered` and marks the call planned.
        /// </summary>
        private static RpcTarget DestructionTarget(RpcTarget original, Component obj)
        {
            // Only a native send to All is buffered; any other target is kept as it is.
            if (original != RpcTarget.All || currentCall == null || !ReferenceEquals(currentCall.Object, obj) || !CanCapture(obj)) return original;
            PhotonView photonView = obj.GetComponent<PhotonView>();
            if (!photonView || photonView.ViewID <= 0) return original;
            // Grouped views, views kept across scene reset, and views whose ID equals their
            // instantiation ID are not buffered, and they mark the capture incomplete.
            if (photonView.Group != 0 || photonView.PersistAcrossSceneReset ||
                photonView.InstantiationId > 0 && photonView.ViewID == photonView.InstantiationId)
            {
                MarkIncomplete("view fora do caminho nativo de cena/filho");
                return original;
            }
            WeakReference observed;
            // The same object already queued for this view ID keeps `All`, without marking the
            // capture incomplete.
            if (emitters.TryGetValue(photonView.ViewID, out observed) && ReferenceEquals(observed.Target, obj)) return original;
            if (eventCount >= MaximumEvents) { MarkIncomplete("limite do histórico de destruição atingido"); return original; }
            // `TagNativeEvent` later checks the view and token recorded here before tagging.
            currentCall.View = photonView; currentCall.Token = cacheToken; currentCall.Planned = true;
            return RpcTarget.AllBuffered;
        }

        /// <summary>
        /// Also requires the object to be in the captured level's scene, so objects from other
        /// scenes are never buffered.
        /// </summary>
        private static bool CanCapture(Component obj)
        {
            return installed && Host && obj && capturedLevel && ReferenceEquals(capturedLevel, LevelGenerator.Instance) &&
                obj.gameObject.scene == capturedLevel.gameObject.scene && ReferenceEquals(capturedRoom, PhotonNetwork.CurrentRoom) &&
                callerActor == PhotonNetwork.LocalPlayer.ActorNumber;
        }

        /// <summary>
        /// Only an object that passes `CanCapture` gets a `NativeCall`; otherwise `currentCall` is
        /// null and `DestructionTarget` leaves the target unchanged.
        /// </summary>
        private static void BeginNativeCall(Component __instance, out NativeCall __state)
        {
            // The previous call is kept in the state so nested calls restore it.
            __state = currentCall; currentCall = CanCapture(__instance) ? new NativeCall { Object = __instance } : null;
        }

        /// <summary>
        /// Returning the exception unchanged keeps the native exception behaviour. A call that was
        /// tagged but not queued only marks the capture incomplete; an untagged one also blocks the
        /// room.
        /// </summary>
        private static Exception FinishNativeCall(Exception __exception, NativeCall __state)
        {
            // A planned call that was never confirmed as queued may have been sent untagged,
            // so this room allows no further capture.
            NativeCall call = currentCall; currentCall = __state;
            if (call != null && call.Planned && !call.Queued)
            {
                if (!call.Tagged) cleanupFailedRoom = capturedRoom;
                MarkIncomplete("envio do histórico nativo não confirmado localmente");
            }
            return __exception;
        }

        /// <summary>
        /// Event code 200 is PUN's RPC event. The checks require a room-cache add with no target
        /// actors, no interest group and no master-only receiver, matching what an `AllBuffered`
        /// RPC produces.
        /// </summary>
        private static void TagNativeEvent(byte eventCode, ref object eventContent, RaiseEventOptions raiseEventOptions, out NativeCall __state)
        {
            __state = null;
            NativeCall call = currentCall;
            // Tag only the planned destruction RPC that goes to the room cache, on a copy of its payload.
            if (eventCode != 200 || call == null || !call.Planned || call.Tagged ||
                !CanCapture(call.Object) || call.Token != cacheToken || !call.View || !ReferenceEquals(call.View, call.Object.GetComponent<PhotonView>()) ||
                call.View.PersistAcrossSceneReset || raiseEventOptions == null || raiseEventOptions.CachingOption != EventCaching.AddToRoomCache ||
                raiseEventOptions.TargetActors != null || raiseEventOptions.InterestGroup != 0 || raiseEventOptions.Receivers == ReceiverGroup.MasterClient) return;
            Hashtable source = eventContent as Hashtable;
            // Key 0 must hold the planned view's ID, and an already-tagged payload is skipped.
            if (source == null || !(source[(byte)0] is int) || (int)source[(byte)0] != call.View.ViewID ||
                !IsDestructionMethod(source) || source.ContainsKey(CacheMarker)) return;
            // The caller's Hashtable is left untouched; only the copy, with one extra slot for the
            // marker, replaces the content sent.
            Hashtable copy = new Hashtable(source.Count + 1);
            foreach (object key in source.Keys) copy[key] = source[key];
            // Setting `__state` hands the call to `NativeEventQueued`, so only tagged sends are
            // counted.
            copy[CacheMarker] = call.Token; eventContent = copy; call.Tagged = true; __state = call;
        }

        private static bool IsDestructionMethod(Hashtable data)
        {
            // With key 5 the method is an index into RpcList, and a non-byte value or an
            // out-of-range index does not match. Without key 5, key 3 holds the name.
            if (data.ContainsKey((byte)5))
            {
                if (!(data[(byte)5] is byte)) return false;
                // Example: index 3 matches only if `RpcList` has more than 3 entries and entry 3
                // equals `RpcName`; a missing server settings asset returns false.
                int index = (byte)data[(byte)5]; ServerSettings settings = PhotonNetwork.PhotonServerSettings;
                return settings && index >= 0 && index < settings.RpcList.Count && settings.RpcList[index] == RpcName;
            }
            return data[(byte)3] as string == RpcName;
        }

        /// <summary>
        /// `__result` is the return value of `RaiseEventInternal`; false means the send was not
        /// queued.
        /// </summary>
        private static void NativeEventQueued(bool __result, NativeCall __state)
        {
            if (__state == null) return;
            __state.Queued = __result;
            if (!__result) { MarkIncomplete("histórico nativo não pôde ser enfileirado"); return; }
            // Only confirmed, tagged sends count toward `MaximumEvents` and the emitter map.
            emitters[__state.View.ViewID] = new WeakReference(__state.Object); eventCount++;
        }

        private static void MarkIncomplete(string reason)
        {
            // Logs once per capture, because `complete` stays false until `BeginScene` starts a
            // new one.
            if (!complete) return; complete = false;
            if (log != null) log.LogWarning("Entrada direta aguardando nova fase: " + reason + ".");
        }

        /// <summary>
        /// Clones the instructions, then inserts `ldarg.0` and a call right after the `ldc.i4.0`
        /// that pushes the target. The stack then holds (target, this) for `DestructionTarget`,
        /// whose result becomes the `RPC` argument.
        /// </summary>
        private static IEnumerable<CodeInstruction> BufferDestruction(IEnumerable<CodeInstruction> input)
        {
            var code = input.Select(instruction => new CodeInstruction(instruction)).ToList();
            int target = FindTarget(code); code.Insert(target + 1, new CodeInstruction(OpCodes.Ldarg_0));
            code.Insert(target + 2, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(NativeDestructionReplay), "DestructionTarget")));
            return code;
        }

        /// <summary>
        /// Requires exactly one `ldstr RpcName` directly followed by `ldc.i4.0`, neither inside an
        /// exception block. A `PhotonView.RPC(string, RpcTarget, object[])` call must appear within
        /// the next six instructions. Returns the index of `ldc.i4.0`, and throws on zero or
        /// several matches.
        /// </summary>
        private static int FindTarget(IList<CodeInstruction> code)
        {
            int target = -1;
            MethodInfo viewRpc = AccessTools.Method(typeof(PhotonView), "RPC", new[] { typeof(string), typeof(RpcTarget), typeof(object[]) });
            for (int i = 0; i < code.Count - 1; i++)
            {
                if (code[i].opcode != OpCodes.Ldstr || !Equals(code[i].operand, RpcName)) continue;
                if (target >= 0 || code[i + 1].opcode != OpCodes.Ldc_I4_0 || code[i].blocks.Count != 0 || code[i + 1].blocks.Count != 0)
                    throw new InvalidOperationException("Emissor nativo de destruição ambíguo.");
                bool expected = false;
                for (int j = i + 2; j < Math.Min(code.Count, i + 8); j++)
                    if ((code[j].opcode == OpCodes.Call || code[j].opcode == OpCodes.Callvirt) && Equals(code[j].operand, viewRpc)) expected = true;
                if (!expected) throw new InvalidOperationException("Chamada nativa de destruição não reconhecida.");
                target = i + 1;
            }
            if (target < 0) throw new InvalidOperationException("Alvo nativo da destruição não encontrado.");
            return target;
        }

        // Prefix state exists per patched call frame; finalizer restores it even if an exception escapes.
        private sealed class NativeCall
        {
            internal Component Object;
            internal PhotonView View;
            internal string Token;
            /// <summary>
            /// Progress flags in order: target swapped, payload tagged, send queued.
            /// </summary>
            internal bool Planned;
            internal bool Tagged;
            internal bool Queued;
        }
    }
}
