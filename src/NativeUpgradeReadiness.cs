/*
 * Tracks, while RuntimeSupport.IsHost holds, which player avatars have finished the game's own
 * startup, and IsReady answers from that record. Harmony postfixes wrap the PlayerController and
 * PhysGrabber LateStart coroutines to note when they complete. Postfixes on the avatar's
 * serialization and on its voice-chat RPC record per-ViewID evidence sent by remote owners. Bind
 * ties all of this state to one LevelGenerator, scene handle, room object and local actor number,
 * and any change to these clears it. The LevelGenerator.Start prefix and the half-second pruning
 * in Tick also drop stale entries. Initialize must succeed before anything is recorded, and
 * Shutdown removes both the patches and the state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;

namespace RepoGeral
{
    internal static class NativeUpgradeReadiness
    {
        /// <summary>
        /// Records the avatar, its PhotonView, the view's owner and the ViewID at recording time.
        /// IsReady and Tick compare each one against the live objects, so a reused ViewID, a
        /// replaced view or an ownership change invalidates the entry.
        /// </summary>
        private sealed class Evidence
        {
            internal PlayerAvatar Avatar;
            internal PhotonView View;
            internal Photon.Realtime.Player Owner;
            internal int Id;
        }

        private static Harmony harmony;
        private static BepInEx.Logging.ManualLogSource log;
        /// <summary>
        /// Keyed by ViewID and holding one entry per remote avatar view; an entry is overwritten
        /// when different evidence arrives for the same ID.
        /// </summary>
        private static readonly Dictionary<int, Evidence> ready =
            new Dictionary<int, Evidence>();
        /// <summary>
        /// Grabbers whose LateStart coroutine ran to completion inside the bound scene; Tick
        /// removes destroyed ones.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<PhysGrabber>
            initializedGrabbers = new System.Collections.Generic.HashSet<PhysGrabber>();
        /// <summary>
        /// Scratch list reused by Tick, because entries cannot be removed from ready while it is
        /// being enumerated.
        /// </summary>
        private static readonly List<int> expired = new List<int>();
        private static LevelGenerator level;
        /// <summary>
        /// Identity of the session, compared by reference: the Photon Room in multiplayer,
        /// otherwise GameManager.instance.
        /// </summary>
        private static object room;
        private static int actor;
        /// <summary>
        /// Server timestamp taken when binding began; SenderValid rejects messages sent earlier. It
        /// stays 0 outside multiplayer.
        /// </summary>
        private static int startedAt;
        /// <summary>
        /// -1 marks the unbound state that Clear sets.
        /// </summary>
        private static int scene = -1;
        private static PlayerController initializedController;
        /// <summary>
        /// True only after every patch has been applied. While it is false, Bind refuses, the
        /// coroutine postfixes do nothing and IsReady returns false.
        /// </summary>
        private static bool available;
        private static float nextPrune;

        /// <summary>
        /// Sets available to false and clears state first, so calling it again starts unbound.
        /// Every method and field is looked up and checked before the first patch, so a changed
        /// game signature fails without patching anything. If a patch itself throws, UnpatchSelf
        /// removes the patches already applied and available stays false.
        /// </summary>
        public static void Initialize(BepInEx.Logging.ManualLogSource logger)
        {
            log = logger;
            available = false;
            Clear();
            harmony = new Harmony("br.fensavel.repogeral.upgradereadiness");
            try
            {
                var controllerStart = AccessTools.Method(
                    typeof(PlayerController), "LateStart");
                var grabberStart = AccessTools.Method(
                    typeof(PhysGrabber), "LateStart");
                var movement = AccessTools.Method(
                    typeof(PlayerAvatar),
                    "OnPhotonSerializeView",
                    new[] { typeof(PhotonStream), typeof(PhotonMessageInfo) });
                var voice = AccessTools.Method(
                    typeof(PlayerAvatar),
                    "UpdateMyPlayerVoiceChat",
                    new[] { typeof(int), typeof(PhotonMessageInfo) });
                var levelStart = AccessTools.Method(
                    typeof(LevelGenerator), "Start");
                // LateStart must return IEnumerator because the postfixes replace that enumerator.
                // UpdateMyPlayerVoiceChat must carry PunRPC for its postfix to see network calls.
                if (controllerStart == null
                    || controllerStart.ReturnType != typeof(IEnumerator)
                    || grabberStart == null
                    || grabberStart.ReturnType != typeof(IEnumerator)
                    || voice == null
                    || !voice.IsDefined(typeof(PunRPC), true)
                    || movement == null || levelStart == null)
                {
                    throw new MissingMethodException(
                        "Contrato de inicialização das melhorias indisponível.");
                }
                // ObserveMovement and ObserveVoice read these fields by name inside try/catch, so
                // checking their types here keeps those reads from quietly failing later.
                RequireField(typeof(PlayerAvatar), "isMoving", typeof(bool));
                RequireField(typeof(PlayerAvatar), "voiceChatPhotonViewID", typeof(int));
                RequireField(
                    typeof(PlayerAvatar), "voiceChatOwnerActorNumber", typeof(int));

                // One bounded coroutine observer is cheaper than a Harmony
                // transpiler and avoids depending on the game's state-machine
                // class name in LateStart's IL.
                harmony.Patch(
                    controllerStart,
                    postfix: new HarmonyMethod(typeof(NativeUpgradeReadiness),
                        nameof(ObserveControllerInitialization)));
                harmony.Patch(
                    grabberStart,
                    postfix: new HarmonyMethod(typeof(NativeUpgradeReadiness),
                        nameof(ObserveGrabberInitialization)));
                harmony.Patch(
                    voice,
                    postfix: new HarmonyMethod(typeof(NativeUpgradeReadiness),
                        nameof(ObserveVoice)));
                harmony.Patch(
                    movement,
                    postfix: new HarmonyMethod(typeof(NativeUpgradeReadiness),
                        nameof(ObserveMovement)));
                harmony.Patch(
                    levelStart, prefix: new HarmonyMethod(typeof(NativeUpgradeReadiness),
                        nameof(BeginScene)));
                available = true;
            }
            catch (Exception error)
            {
                harmony.UnpatchSelf();
                harmony = null;
                Clear();
                if (log != null)
                {
                    log.LogError(
                        "Prontidão para melhorias indisponível; concessões ao vivo aguardam: "
                        + error.Message);
                }
            }
        }

        /// <summary>
        /// Throws when the field is absent or declared with another type, which aborts Initialize.
        /// </summary>
        private static void RequireField(Type type, string name, Type fieldType)
        {
            var field = AccessTools.Field(type, name);
            if (field == null || field.FieldType != fieldType)
            {
                throw new MissingFieldException(type.Name, name);
            }
        }

        private static void Clear()
        {
            ready.Clear();
            initializedGrabbers.Clear();
            initializedController = null;
            expired.Clear();
            level = null;
            room = null;
            actor = 0;
            scene = -1;
            startedAt = 0;
            nextPrune = 0f;
        }

        /// <summary>
        /// Confirms that the current session may record or answer readiness. When it may not, it
        /// returns false and clears any held state. Clearing happens only when something is held,
        /// so a refusal repeated every frame costs no work. In multiplayer the local client must be
        /// the master client inside a room. A different level, scene handle, room or local actor
        /// causes a rebind to the new ones.
        /// </summary>
        private static bool Bind(LevelGenerator current)
        {
            if (!available || !RuntimeSupport.IsHost
                || RuntimeSupport.NetworkSessionEnding
                || !current || !current.gameObject.scene.isLoaded
                || current.gameObject.scene != UnityEngine.SceneManagement
                    .SceneManager.GetActiveScene())
            {
                if (room != null || level || ready.Count > 0
                    || initializedGrabbers.Count > 0 || initializedController)
                {
                    Clear();
                }
                return false;
            }
            bool multiplayer = SemiFunc.IsMultiplayer();
            if (multiplayer
                && (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null
                    || !PhotonNetwork.IsMasterClient
                    || PhotonNetwork.LocalPlayer == null))
            {
                Clear();
                return false;
            }
            object currentRoom = multiplayer
                ? (object)PhotonNetwork.CurrentRoom : GameManager.instance;
            int localActor = multiplayer
                ? PhotonNetwork.LocalPlayer.ActorNumber : 0;
            if (level != current || scene != (int)current.gameObject.scene.handle
                || room != currentRoom || actor != localActor)
            {
                // A fresh scene or room must earn every avatar's evidence
                // again; stale entries never carry across sessions.
                Clear();
                level = current;
                scene = (int)current.gameObject.scene.handle;
                room = currentRoom;
                actor = localActor;
                startedAt = multiplayer ? PhotonNetwork.ServerTimestamp : 0;
            }
            return true;
        }

        // Drop evidence from an earlier scene before LevelGenerator.Start runs.
        private static void BeginScene(LevelGenerator __instance)
        {
            // An exception while binding leaves the tracker empty rather than half bound. The
            // prefix returns void, so LevelGenerator.Start always runs.
            try { Bind(__instance); }
            catch { Clear(); }
        }

        /// <summary>
        /// Binds to the current LevelGenerator on every call but prunes at most once per 0.5
        /// seconds of unscaled time, so pausing or time scaling does not stop pruning.
        /// </summary>
        public static void Tick()
        {
            if (!Bind(LevelGenerator.Instance) || UnityEngine.Time.unscaledTime < nextPrune)
            {
                return;
            }
            nextPrune = UnityEngine.Time.unscaledTime + 0.5f;
            // Unity's bool conversion treats a destroyed grabber as false, so destroyed grabbers
            // are removed.
            initializedGrabbers.RemoveWhere(static grabber => !grabber);
            expired.Clear();
            foreach (var entry in ready)
            {
                var item = entry.Value;
                // An entry expires when its avatar or view is destroyed, or when the ViewID
                // changed or is now registered to another view. It also expires when the owner is
                // gone, inactive or changed, or no longer appears in the room under that actor
                // number. Outside a room every entry expires.
                if (!item.Avatar || !item.View || item.View.ViewID != item.Id
                    || PhotonNetwork.GetPhotonView(item.Id) != item.View
                    || item.Owner == null || item.Owner.IsInactive
                    || item.View.Owner != item.Owner
                    || !PhotonNetwork.InRoom
                    || PhotonNetwork.CurrentRoom.GetPlayer(
                        item.Owner.ActorNumber, false) != item.Owner)
                {
                    expired.Add(entry.Key);
                }
            }
            foreach (int key in expired) ready.Remove(key);
            expired.Clear();
        }

        /// <summary>
        /// Runs when LateStart is called, before any of its iterator body executes, and swaps the
        /// returned coroutine for a wrapper. The level, room and actor captured now are checked
        /// again when the wrapper finishes.
        /// </summary>
        private static void ObserveControllerInitialization(
            PlayerController __instance, ref IEnumerator __result)
        {
            if (available && RuntimeSupport.IsHost && __result != null)
            {
                __result = TrackInitialization(
                    __result, __instance, null, LevelGenerator.Instance,
                    CurrentRoomIdentity(), LocalActor());
            }
        }

        private static void ObserveGrabberInitialization(
            PhysGrabber __instance, ref IEnumerator __result)
        {
            if (available && RuntimeSupport.IsHost && __result != null)
            {
                __result = TrackInitialization(
                    __result, null, __instance, LevelGenerator.Instance,
                    CurrentRoomIdentity(), LocalActor());
            }
        }

        /// <summary>
        /// Must match what Bind stores in room, because TrackInitialization compares the two by
        /// reference.
        /// </summary>
        private static object CurrentRoomIdentity()
        {
            return SemiFunc.IsMultiplayer()
                ? (object)PhotonNetwork.CurrentRoom : GameManager.instance;
        }

        private static int LocalActor()
        {
            return SemiFunc.IsMultiplayer() && PhotonNetwork.LocalPlayer != null
                ? PhotonNetwork.LocalPlayer.ActorNumber : 0;
        }

        // A faulted or externally halted coroutine is not evidence that the
        // controller/grabber reached their final initialized state. Only a
        // completed enumeration binds the captured scene/room proof.
        private static IEnumerator TrackInitialization(
            IEnumerator original, PlayerController controller,
            PhysGrabber grabber, LevelGenerator source, object sourceRoom,
            int sourceActor)
        {
            bool completed = false;
            try
            {
                while (original.MoveNext()) yield return original.Current;
                completed = true;
            }
            finally
            {
                var disposable = original as IDisposable;
                if (disposable != null) disposable.Dispose();
                if (completed)
                {
                    try
                    {
                        // Recording needs the level generator, room and actor captured at
                        // LateStart to still be current and Bind to still succeed. A coroutine
                        // that finishes after a scene or room change therefore leaves no proof.
                        if (source && source == LevelGenerator.Instance
                            && sourceRoom == CurrentRoomIdentity()
                            && sourceActor == LocalActor() && Bind(source))
                        {
                            // A controller that is no longer PlayerController.instance is ignored.
                            if (controller && controller == PlayerController.instance)
                            {
                                initializedController = controller;
                            }
                            // A grabber counts only if it lives in the bound level's scene.
                            if (grabber
                                && grabber.gameObject.scene == source.gameObject.scene)
                            {
                                initializedGrabbers.Add(grabber);
                            }
                        }
                    }
                    catch {}
                }
            }
        }

        /// <summary>
        /// Accepts a network message only under these conditions: the tracker is bound to a
        /// generated level in multiplayer and the avatar is in the bound scene. The sender must be
        /// active and still present in the room under its actor number, and the message must be
        /// sent no earlier than startedAt. With C#'s default unchecked arithmetic, comparing the
        /// difference keeps this order test correct across wraparound of the int millisecond
        /// timestamp, within a gap of about 24.8 days. Finally, the avatar's own registered
        /// PhotonView must be the message's view and be owned by the sender; this view is returned
        /// in view.
        /// </summary>
        private static bool SenderValid(
            PlayerAvatar avatar, PhotonMessageInfo info, out PhotonView view)
        {
            view = null;
            if (!avatar || !Bind(LevelGenerator.Instance) || !level.Generated
                || !SemiFunc.IsMultiplayer()
                || avatar.gameObject.scene.handle != (UnityEngine.SceneManagement
                    .SceneHandle)scene || info.Sender == null
                || info.Sender.IsInactive
                || info.SentServerTimestamp - startedAt < 0
                || PhotonNetwork.CurrentRoom.GetPlayer(
                    info.Sender.ActorNumber, false) != info.Sender)
            {
                return false;
            }
            view = avatar.GetComponent<PhotonView>();
            return view && view.ViewID > 0 && info.photonView == view
                && PhotonNetwork.GetPhotonView(view.ViewID) == view
                && view.Owner == info.Sender
                && view.OwnerActorNr == info.Sender.ActorNumber;
        }

        /// <summary>
        /// Returns without logging when identical evidence is already held, so repeated movement
        /// updates are logged once. Otherwise the entry for that ViewID is replaced, for example
        /// when the ID now belongs to a new avatar or owner.
        /// </summary>
        private static void Record(PlayerAvatar avatar, PhotonView view, string source)
        {
            Evidence existing;
            if (ready.TryGetValue(view.ViewID, out existing)
                && existing.Avatar == avatar && existing.View == view
                && existing.Owner == view.Owner) return;
            ready[view.ViewID] = new Evidence
            {
                Avatar = avatar, View = view,
                Owner = view.Owner, Id = view.ViewID,
            };
            if (log != null)
            {
                log.LogInfo("Melhorias: prontidão nativa observada por "
                    + source + "; ator=" + view.OwnerActorNr + ".");
            }
        }

        /// <summary>
        /// Only a reading stream counts, meaning data received for a view this client does not
        /// write. isMoving is read after the original method ran, so an avatar standing still
        /// records nothing. Any exception is swallowed so that it never escapes the game's
        /// serialization callback.
        /// </summary>
        private static void ObserveMovement(
            PlayerAvatar __instance, PhotonStream stream, PhotonMessageInfo info)
        {
            try
            {
                if (stream == null || stream.IsWriting) return;
                PhotonView view;
                if (!SenderValid(__instance, info, out view)
                    || !RuntimeSupport.Get<bool>(__instance, "isMoving")) return;
                Record(__instance, view, "movimento");
            }
            catch {}
        }

        // UpdateMyPlayerVoiceChat links the avatar to its voice object. It
        // only counts when the named view belongs to the sender and carries
        // a PlayerVoiceChat component.
        private static void ObserveVoice(
            PlayerAvatar __instance, int photonViewID, PhotonMessageInfo _info)
        {
            try
            {
                PhotonView view;
                // The avatar's voiceChatOwnerActorNumber and voiceChatPhotonViewID fields, as left
                // after the original RPC ran, must equal the sender's actor number and this
                // photonViewID.
                if (photonViewID <= 0
                    || !SenderValid(__instance, _info, out view)
                    || RuntimeSupport.Get<int>(
                        __instance, "voiceChatOwnerActorNumber") != _info.Sender.ActorNumber
                    || RuntimeSupport.Get<int>(
                        __instance, "voiceChatPhotonViewID") != photonViewID)
                {
                    return;
                }
                var voiceView = PhotonNetwork.GetPhotonView(photonViewID);
                if (!voiceView || voiceView.Owner != _info.Sender
                    || !voiceView.GetComponent<PlayerVoiceChat>()) return;
                Record(__instance, view, "vínculo pós-início");
            }
            catch {}
        }

        /// <summary>
        /// Returns false outside a bound, generated level, for an avatar from another scene, on
        /// menu levels, and unless the game director is in its Main state with the level not
        /// completed. Every avatar also needs its physGrabber field to hold a grabber that
        /// completed LateStart in this level. The avatar equal to RuntimeSupport.LocalPlayer is
        /// then judged by the controller proof alone and any other avatar by recorded network
        /// evidence. In single player, therefore, only that local avatar can be ready.
        /// </summary>
        public static bool IsReady(PlayerAvatar avatar)
        {
            if (!avatar || !Bind(LevelGenerator.Instance) || !level.Generated
                || avatar.gameObject.scene.handle != (UnityEngine.SceneManagement
                    .SceneHandle)scene
                || !GameDirector.instance
                || GameDirector.instance.currentState != GameDirector.gameState.Main
                || GameDirector.instance.LevelCompleted || SemiFunc.MenuLevel()) return false;
            var grabber = RuntimeSupport.Get<PhysGrabber>(avatar, "physGrabber");
            if (!grabber || !initializedGrabbers.Contains(grabber)) return false;
            if (avatar == RuntimeSupport.LocalPlayer)
            {
                // The native singleton can be replaced. Bind both its
                // instance and avatar to this proof.
                return initializedController
                    && initializedController == PlayerController.instance
                    && initializedController.playerAvatarScript == avatar;
            }
            var view = avatar.GetComponent<PhotonView>();
            Evidence item;
            // A remote avatar without a positive ViewID remains ineligible.
            // Other clients additionally need recorded network evidence.
            return SemiFunc.IsMultiplayer() && view && view.ViewID > 0
                && ready.TryGetValue(view.ViewID, out item)
                && item.Avatar == avatar && item.View == view
                && item.Id == view.ViewID
                && PhotonNetwork.GetPhotonView(view.ViewID) == view
                && view.Owner != null && !view.Owner.IsInactive
                && item.Owner == view.Owner
                && PhotonNetwork.CurrentRoom.GetPlayer(view.OwnerActorNr, false)
                    == view.Owner;
        }

        /// <summary>
        /// available is cleared first, so a wrapper or postfix still running afterwards finds Bind
        /// refusing and records nothing. The patches and all state are then removed.
        /// </summary>
        public static void Shutdown()
        {
            available = false;
            if (harmony != null) harmony.UnpatchSelf();
            harmony = null;
            Clear();
        }
    }
}
