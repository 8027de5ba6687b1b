/*
 * Lets the host get a late guest past its loading wait. To that guest only, it sends a
 * load-completed RPC for each other player's avatar, then puts each avatar's view ownership back.
 * Initialize binds the internal Photon raise method by reflection and sets Available. TryRecover
 * validates the room through TrySnapshot, sends an ownership event that points the other players'
 * views at the host, queues the RPCs, then calls TryRestore, which sends the real owners. A
 * restoration the queue did not take stays in the pending map, keyed by the guest's actor number,
 * and Tick retries it every half second; Reset and RemovePeer drop entries whose session ended,
 * and Shutdown makes one last attempt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoGeral
{
    internal static class VanillaLoadingBridge
    {
        /// <summary>
        /// Matches the parameter list and bool return of the reflected raise method so
        /// Delegate.CreateDelegate can bind it directly.
        /// </summary>
        private delegate bool RaiseNative(byte code, object data, RaiseEventOptions options, SendOptions send);
        /// <summary>
        /// Values captured from one avatar's view at snapshot time; TryRestore compares the live
        /// view against Id and Prefix before trusting it again.
        /// </summary>
        private sealed class ViewSnapshot
        {
            internal PlayerAvatar Avatar;
            internal PhotonView View;
            internal int Id;
            internal int Prefix;
            /// <summary>
            /// Actor number that owned and controlled the view at capture; TryRecover uses it only
            /// to separate views the host already owns.
            /// </summary>
            internal int Owner;
        }

        /// <summary>
        /// State for one guest whose view ownership still has to be put back; the room, level,
        /// scene and local actor number let ScopeAlive tell whether the same session is still
        /// running.
        /// </summary>
        private sealed class Restoration
        {
            internal Room Room;
            internal LevelGenerator Level;
            internal Scene Scene;
            internal Player Peer;
            internal int LocalActor;
            /// <summary>
            /// Views still waiting for their real owner to be sent; TryRestore shrinks this to the
            /// ones it could not send yet.
            /// </summary>
            internal List<ViewSnapshot> Views;
            /// <summary>
            /// Compared against unscaled time, so time scaling does not change the retry interval.
            /// </summary>
            internal float NextRetry;
        }

        /// <summary>
        /// Upper bound on room size, on the acknowledged list's length and, exclusive, on the
        /// captured views.
        /// </summary>
        private const int MaximumPlayers = 20;
        private const float RestoreInterval = 0.5f;
        private const byte OwnershipEvent = 212;
        private const byte RpcEvent = 200;
        private const string AckMethod = "LoadingLevelAnimationCompletedRPC";
        private const string CompletedField = "levelAnimationCompleted";

        private static RaiseNative raise;
        /// <summary>
        /// TryRecover refuses new work while this holds any entry, so a new guest cannot start
        /// recovery while another is pending.
        /// </summary>
        private static readonly Dictionary<int, Restoration> pending = new Dictionary<int, Restoration>();

        public static bool Available { get; private set; }
        public static bool HasPendingRestorations => pending.Count != 0;

        public static void Initialize()
        {
            // Cleared first so that any failed check below leaves recovery switched off.
            Available = false;
            try
            {
                var raiseInfo = AccessTools.Method(
                    typeof(PhotonNetwork),
                    "RaiseEventInternal",
                    new[] { typeof(byte), typeof(object), typeof(RaiseEventOptions), typeof(SendOptions) },
                    null);
                var ownershipInfo = AccessTools.Method(
                    typeof(PhotonNetwork),
                    "OwnershipUpdate",
                    new[] { typeof(int[]), typeof(int) },
                    null);
                var completedInfo = AccessTools.Method(
                    typeof(PlayerAvatar),
                    AckMethod,
                    new[] { typeof(PhotonMessageInfo) },
                    null);
                var completedField = AccessTools.Field(typeof(PlayerAvatar), CompletedField);
                // Each reflected member must exist with the expected static-ness and return type,
                // the RPC must carry PunRPC, and the field must be a bool; otherwise the throw
                // reaches the catch and Available stays false.
                if (raiseInfo == null || !raiseInfo.IsStatic || raiseInfo.ReturnType != typeof(bool)
                    || ownershipInfo == null || !ownershipInfo.IsStatic || ownershipInfo.ReturnType != typeof(void)
                    || completedInfo == null || completedInfo.IsStatic || completedInfo.ReturnType != typeof(void)
                    || !completedInfo.IsDefined(typeof(PunRPC), true)
                    || completedField == null || completedField.FieldType != typeof(bool))
                    throw new MissingMethodException("Contrato nativo de confirmação indisponível.");
                raise = (RaiseNative)Delegate.CreateDelegate(typeof(RaiseNative), raiseInfo);
                Available = true;
                // Drops any restoration whose scope has ended.
                Reset();
            }
            catch (Exception ex)
            {
                raise = null;
                if (RuntimeSupport.Log != null)
                    RuntimeSupport.Log.LogError("Recuperação de entrada vanilla indisponível: " + ex);
            }
        }

        public static bool TryRecover(
            Player peer, LevelGenerator level, IEnumerable<PlayerAvatar> acknowledged, out string detail)
        {
            detail = "Confirmações de entrada ainda indisponíveis.";
            // Prunes dead restorations so a guest that already left does not block the check
            // below.
            Reset();
            if (!Available || raise == null)
                return false;
            if (HasPendingRestorations)
            {
                detail = "Aguardando restaurar a visão de outro convidado antes de continuar.";
                return false;
            }
            if (!TrySnapshot(peer, level, acknowledged, out Room room, out List<ViewSnapshot> views, out detail))
                return false;

            int hostActor = PhotonNetwork.LocalPlayer.ActorNumber;
            // Views already owned by the host need no ownership change, so only the others are
            // switched and later restored; if every view is the host's, no Restoration is created.
            List<ViewSnapshot> broadcastViews = views.Where(view => view.Owner != hostActor).ToList();
            Restoration restore = null;
            if (broadcastViews.Count != 0)
            {
                restore = new Restoration
                {
                    Room = room,
                    Level = level,
                    Scene = level.gameObject.scene,
                    Peer = peer,
                    LocalActor = hostActor,
                    Views = broadcastViews,
                    NextRetry = Time.unscaledTime
                };
                // Registered before any event is sent, so if sending fails partway the entry is
                // still there for Tick to retry.
                pending.Add(peer.ActorNumber, restore);
            }

            bool sent = false;
            // With nothing to restore, the restoration step counts as done.
            bool restored = restore == null;
            try
            {
                if (restore != null)
                {
                    // Flat pairs of view id and new owner; views 2001 and 3001 with host actor 1
                    // give [2001, 1, 3001, 1].
                    var ownership = new int[broadcastViews.Count * 2];
                    for (int i = 0; i < broadcastViews.Count; i++)
                    {
                        ownership[i * 2] = broadcastViews[i].Id;
                        ownership[i * 2 + 1] = hostActor;
                    }
                    // Queued before the RPCs, so on the guest's side these views point at the host
                    // when the host-sent RPCs arrive.
                    if (!Enqueue(OwnershipEvent, ownership, peer))
                    {
                        detail = "A fila de entrada não aceitou a preparação do convidado.";
                        return false;
                    }
                }

                int serverTime = PhotonNetwork.ServerTimestamp;
                foreach (ViewSnapshot view in views)
                {
                    // Key 0 carries the view id, 2 the server timestamp and 3 the RPC method name;
                    // key 1 is added only for a positive prefix, cast to short, which
                    // TrySnapshot's range check makes fit.
                    var payload = new Hashtable
                    {
                        { (byte)0, view.Id },
                        { (byte)2, serverTime },
                        { (byte)3, AckMethod }
                    };
                    if (view.Prefix > 0)
                        payload[(byte)1] = (short)view.Prefix;
                    // Stops at the first rejected event; earlier events may already be queued, and
                    // the finally block still attempts the ownership restore.
                    if (!Enqueue(RpcEvent, payload, peer))
                    {
                        detail = "A fila de entrada não aceitou todas as confirmações.";
                        return false;
                    }
                }
                sent = true;
            }
            catch (Exception ex)
            {
                detail = "Não foi possível enfileirar as confirmações do convidado.";
                if (RuntimeSupport.Log != null)
                    RuntimeSupport.Log.LogWarning("Falha na confirmação de entrada vanilla: " + ex);
            }
            finally
            {
                // Runs after the early returns and after exceptions too, so an ownership restore
                // is attempted even when sending failed.
                if (restore != null)
                    restored = TryRestore(restore);
                if (!restored)
                {
                    detail = "Restauração da visão do convidado pendente; novas entradas aguardam.";
                    DiagnosticsTools.RecordFailure("restauração-pendente");
                }
            }
            if (!sent || !restored)
                return false;

            detail = "Confirmações e restauração enfileiradas somente para o convidado; aguardando a conclusão local.";
            return true;
        }

        /// <summary>
        /// Builds the list of other players' avatar views the guest should get completion RPCs for,
        /// and fails if any check fails. The room, level and scene must be current, and the host
        /// must already see the guest's own avatar as completed. Each other active player needs
        /// exactly one acknowledged avatar that matches the roster, has completed, and has a view
        /// owned and controlled by that player.
        /// </summary>
        private static bool TrySnapshot(
            Player peer, LevelGenerator level, IEnumerable<PlayerAvatar> acknowledged,
            out Room room, out List<ViewSnapshot> views, out string detail)
        {
            room = PhotonNetwork.CurrentRoom;
            views = null;
            detail = "A sala ou o convidado ainda não está pronto para sincronizar.";
            if (!CanSend() || room == null || peer == null || peer.IsLocal || peer.IsInactive
                || room.GetPlayer(peer.ActorNumber, false) != peer || !level
                || level != LevelGenerator.Instance || !level.Generated)
                return false;
            Scene scene = level.gameObject.scene;
            if (!scene.isLoaded || acknowledged == null)
                return false;
            if (room.PlayerCount > MaximumPlayers)
            {
                detail = "A recuperação aceita no máximo 20 jogadores.";
                return false;
            }
            // The guest must appear in the captured roster with an avatar in the level's scene
            // whose completion flag is already set on the host.
            if (!NativeRosterSnapshot.TryCapture(room, level, out Dictionary<int, PlayerAvatar> roster)
                || !roster.TryGetValue(peer.ActorNumber, out PlayerAvatar peerAvatar)
                || peerAvatar == null || peerAvatar.gameObject.scene != scene
                || !RuntimeSupport.Get<bool>(peerAvatar, CompletedField))
                return false;

            var peerView = peerAvatar.GetComponent<PhotonView>();
            if (peerView == null || peerView.OwnerActorNr != peer.ActorNumber || peerView.Owner != peer)
                return false;
            var avatarsByActor = new Dictionary<int, PlayerAvatar>();
            int count = 0;
            // More than 20 entries, a null entry, a missing view or two avatars with the same
            // owner actor each reject the whole snapshot.
            foreach (PlayerAvatar avatar in acknowledged)
            {
                if (++count > MaximumPlayers)
                {
                    detail = "A lista de confirmações ultrapassou 20 jogadores.";
                    return false;
                }
                if (avatar == null)
                    return false;
                PhotonView view = avatar.GetComponent<PhotonView>();
                if (view == null || avatarsByActor.ContainsKey(view.OwnerActorNr))
                    return false;
                avatarsByActor.Add(view.OwnerActorNr, avatar);
            }

            views = new List<ViewSnapshot>();
            var seenViews = new HashSet<int>();
            foreach (Player player in room.Players.Values)
            {
                // An inactive player anywhere in the room stops the snapshot instead of being
                // skipped.
                if (player == null || player.IsInactive)
                {
                    detail = "Aguardando a conexão dos jogadores presentes estabilizar.";
                    return false;
                }
                if (player == peer)
                    continue;
                if (!avatarsByActor.TryGetValue(player.ActorNumber, out PlayerAvatar avatar)
                    || avatar == null || !roster.TryGetValue(player.ActorNumber, out PlayerAvatar authoritative)
                    || authoritative != avatar || avatar.gameObject.scene != scene
                    || !RuntimeSupport.Get<bool>(avatar, CompletedField))
                {
                    detail = "Aguardando uma confirmação real de cada jogador já presente.";
                    return false;
                }
                PhotonView view = avatar.GetComponent<PhotonView>();
                // Group must be 0 to match the interest group the events use, and Prefix must fit
                // a short because the payload stores it as one.
                if (view == null || view.ViewID <= 0 || view.Group != 0 || view.Prefix < 0 || view.Prefix > short.MaxValue
                    || view.OwnerActorNr != player.ActorNumber || view.ControllerActorNr != player.ActorNumber
                    || view.Owner != player || view.Controller != player
                    || PhotonNetwork.GetPhotonView(view.ViewID) != view
                    || view == peerView || !seenViews.Add(view.ViewID))
                {
                    detail = "A propriedade de um avatar ainda não está consistente para sincronizar.";
                    return false;
                }
                views.Add(new ViewSnapshot
                {
                    Avatar = avatar,
                    View = view,
                    Id = view.ViewID,
                    Prefix = view.Prefix,
                    Owner = player.ActorNumber
                });
            }
            // No other player leaves nothing to confirm; with the guest excluded, at most 19 views
            // are accepted.
            if (views.Count == 0 || views.Count >= MaximumPlayers)
                return false;
            // Sorting by view id fixes the order in which ownership pairs and RPCs are queued.
            views.Sort((a, b) => a.Id.CompareTo(b.Id));
            return true;
        }

        /// <summary>
        /// Sending requires the local player to be the host and master client, still active in a
        /// room, with the session not ending.
        /// </summary>
        private static bool CanSend()
        {
            return Available && raise != null && RuntimeSupport.IsHost && PhotonNetwork.IsMasterClient
                && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
                && PhotonNetwork.LocalPlayer != null && !PhotonNetwork.LocalPlayer.IsInactive
                && !RuntimeSupport.NetworkSessionEnding;
        }

        /// <summary>
        /// Rechecks right before each send that the target is still a remote, active member of the
        /// current room. Events go only to that actor, are not cached by the server, and travel
        /// reliably on channel 0; the result is the raise method's own bool.
        /// </summary>
        private static bool Enqueue(byte code, object payload, Player target)
        {
            if (!CanSend() || target == null || target.IsLocal || target.IsInactive
                || PhotonNetwork.CurrentRoom.GetPlayer(target.ActorNumber, false) != target)
                return false;
            var options = new RaiseEventOptions
            {
                TargetActors = new[] { target.ActorNumber },
                CachingOption = EventCaching.DoNotCache,
                InterestGroup = 0
            };
            var send = new SendOptions { Reliability = true, Channel = 0 };
            return raise(code, payload, options, send);
        }

        /// <summary>
        /// True only while the same room object, local actor number, level instance and loaded
        /// scene are current and the guest is still listed in the room; comparing LocalActor
        /// catches a rejoin where the local player got a new number.
        /// </summary>
        private static bool ScopeAlive(Restoration restore)
        {
            return PhotonNetwork.InRoom && restore.Room == PhotonNetwork.CurrentRoom
                && PhotonNetwork.LocalPlayer != null
                && PhotonNetwork.LocalPlayer.ActorNumber == restore.LocalActor
                && restore.Level && restore.Level == LevelGenerator.Instance
                && restore.Scene.isLoaded && restore.Level.gameObject.scene == restore.Scene
                && restore.Peer != null && !restore.Peer.IsLocal
                && restore.Room.GetPlayer(restore.Peer.ActorNumber, false) == restore.Peer;
        }

        private static bool TryRestore(Restoration restore)
        {
            // An ended scope is dropped without sending, since the captured views no longer belong
            // to a live session.
            if (!ScopeAlive(restore))
            {
                pending.Remove(restore.Peer.ActorNumber);
                return false;
            }
            // Set before the send checks so any failure below waits a full interval before Tick
            // retries.
            restore.NextRetry = Time.unscaledTime + RestoreInterval;
            if (!CanSend())
                return false;

            try
            {
                var payload = new List<int>();
                var retained = new List<ViewSnapshot>();
                foreach (ViewSnapshot snapshot in restore.Views)
                {
                    // Destroyed avatars or views, and avatars that left the scene, are dropped
                    // rather than retained.
                    if (!snapshot.Avatar || !snapshot.View
                        || snapshot.Avatar.gameObject.scene != restore.Scene)
                        continue;
                    PhotonView view = snapshot.View;
                    // A view whose id, prefix or group changed, or that Photon no longer resolves
                    // to this object, is kept for a later try.
                    if (view.ViewID != snapshot.Id || view.Prefix != snapshot.Prefix
                        || view.Group != 0
                        || PhotonNetwork.GetPhotonView(snapshot.Id) != view)
                    {
                        retained.Add(snapshot);
                        continue;
                    }
                    Player owner = view.Owner;
                    // An owner that is missing, inactive or no longer listed in the room, or a
                    // controller that differs from the owner, also defers the view.
                    if (owner == null || owner.IsInactive || view.OwnerActorNr <= 0
                        || restore.Room.GetPlayer(view.OwnerActorNr, false) != owner)
                    {
                        retained.Add(snapshot);
                        continue;
                    }
                    if (view.ControllerActorNr != owner.ActorNumber)
                    {
                        retained.Add(snapshot);
                        continue;
                    }
                    // The pair uses the view's current owner rather than the captured one.
                    payload.Add(snapshot.Id);
                    payload.Add(view.OwnerActorNr);
                }

                // If the queue rejects the event, Views is left unchanged so the whole batch is
                // retried.
                if (payload.Count != 0 && !Enqueue(OwnershipEvent, payload.ToArray(), restore.Peer))
                    return false;
                restore.Views = retained;
                if (retained.Count != 0)
                    return false;
                pending.Remove(restore.Peer.ActorNumber);
                return true;
            }
            catch
            {
                // Any exception leaves the entry pending for Tick.
                return false;
            }
        }

        /// <summary>
        /// Iterates over a copy because entries can be removed inside the loop, and retries only
        /// entries whose NextRetry has passed.
        /// </summary>
        public static void Tick()
        {
            foreach (Restoration restore in pending.Values.ToArray())
            {
                if (!ScopeAlive(restore))
                    pending.Remove(restore.Peer.ActorNumber);
                else if (Time.unscaledTime >= restore.NextRetry)
                    TryRestore(restore);
            }
        }

        /// <summary>
        /// Drops only entries whose scope ended; live entries keep waiting.
        /// </summary>
        public static void Reset()
        {
            foreach (Restoration restore in pending.Values.ToArray())
            {
                if (!ScopeAlive(restore))
                    pending.Remove(restore.Peer.ActorNumber);
            }
        }

        /// <summary>
        /// Removes the entry only if it holds the same Player object and its scope has ended; an
        /// entry for a guest still listed in the room stays.
        /// </summary>
        public static void RemovePeer(Player peer)
        {
            if (peer == null)
                return;
            if (pending.TryGetValue(peer.ActorNumber, out Restoration restore)
                && restore.Peer == peer && !ScopeAlive(restore))
                pending.Remove(peer.ActorNumber);
        }

        /// <summary>
        /// Makes one last restore attempt per entry and logs how many remain; entries still pending
        /// are not cleared from the map.
        /// </summary>
        public static void Shutdown()
        {
            foreach (Restoration restore in pending.Values.ToArray())
                TryRestore(restore);
            if (pending.Count != 0 && RuntimeSupport.Log != null)
                RuntimeSupport.Log.LogError(
                    "Restauração de entrada ainda pendente para " + pending.Count +
                    " convidado(s) ao desligar o mod. A fila não confirmou a restauração; a troca de cena ou reconexão pode ser necessária.");
            Available = false;
        }
    }
}
