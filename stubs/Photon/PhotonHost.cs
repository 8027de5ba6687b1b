// Stand-in for the Photon server and the other players' clients: the host-facing API that creates rooms, lets
// simulated remote players join, leave and send, and records what the local client sent (with a room cache).
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Photon.Pun.StandIn
{
    /// <summary>One event the local client sent to the server (RaiseEvent, RPC, instantiation, cache removal...).</summary>
    public sealed class SentMessage
    {
        public byte Code { get; internal set; }
        public object Content { get; internal set; }
        /// <summary>A copy of the options as they were when sent.</summary>
        public RaiseEventOptions Options { get; internal set; }
        public SendOptions SendOptions { get; internal set; }
        public int SenderActor { get; internal set; }
        /// <summary>Remote actors that received it (empty for cache removals).</summary>
        public int[] TargetActors { get; internal set; } = new int[0];
        /// <summary>Whether the server echoes it back to the local client (Receivers All / master / own actor).</summary>
        public bool ToLocal { get; internal set; }
        public int Frame { get; internal set; }
        public int ServerTimestamp { get; internal set; }
        /// <summary>For a cache removal: how many cached events it removed.</summary>
        public int RemovedFromCache { get; internal set; }

        /// <summary>Decoded from an event-200 Hashtable (also for RPC cache-removal filters).</summary>
        public int ViewId { get; internal set; }
        public int Prefix { get; internal set; }
        public string Method { get; internal set; }
        public object[] Args { get; internal set; }

        public bool IsCacheRemoval => Options.CachingOption == EventCaching.RemoveFromRoomCache || Options.CachingOption == EventCaching.RemoveFromRoomCacheForActorsLeft;
        public bool IsRpc => Code == PunEvent.RPC && !IsCacheRemoval;

        public override string ToString()
        {
            string what = Code == PunEvent.RPC ? "RPC " + Method + " view " + ViewId + (Args == null ? "" : " (" + Args.Length + " args)") : "event " + Code + " " + Content;
            return "[frame " + Frame + "] " + what + " " + Options + (IsCacheRemoval ? " removed " + RemovedFromCache : " to [" + string.Join(",", TargetActors) + "]" + (ToLocal ? "+local" : ""));
        }
    }

    /// <summary>An event kept in the room cache, under the actor it is attributed to (0 for global cache).</summary>
    public sealed class CachedEvent
    {
        public int ActorNr { get; internal set; }
        public SentMessage Message { get; internal set; }
        public override string ToString() => "actor " + ActorNr + ": " + Message;
    }

    /// <summary>
    /// Host API of the Photon stand-in. The local client talks to a simulated server: everything it sends is recorded
    /// in <see cref="Sent"/>; buffered events live in <see cref="RoomCache"/> and are replayed to players who join;
    /// remote players are driven by the host. Messages from remote players are delivered synchronously (or, while
    /// PhotonNetwork.IsMessageQueueRunning is false, when it becomes true again).
    /// </summary>
    public static class PhotonHost
    {
        static readonly List<SentMessage> sent = new List<SentMessage>();
        static readonly List<CachedEvent> cache = new List<CachedEvent>();
        static readonly Dictionary<Player, List<SentMessage>> delivered = new Dictionary<Player, List<SentMessage>>(ReferenceEqualityComparer.Instance);
        static readonly Dictionary<Player, List<SentMessage>> replayed = new Dictionary<Player, List<SentMessage>>(ReferenceEqualityComparer.Instance);
        static int nextActor;

        /// <summary>Rooms the lobby lists (OnRoomListUpdate after JoinLobby) and that JoinRoom can join.</summary>
        public static List<RoomInfo> PublicRooms { get; } = new List<RoomInfo>();

        /// <summary>Whether a simulated player leaves at the next frame after receiving CloseConnection (event 203).</summary>
        public static bool RemoteClientsHonorCloseConnection { get; set; } = true;

        public static IReadOnlyList<SentMessage> Sent => sent;
        public static IReadOnlyList<CachedEvent> RoomCache => cache;

        /// <summary>Offline, not connected, no room, no views, nothing recorded; PUN settings back to defaults.</summary>
        public static void Reset()
        {
            PhotonNetwork.ResetState();
            sent.Clear();
            cache.Clear();
            delivered.Clear();
            replayed.Clear();
            PublicRooms.Clear();
            nextActor = 0;
            RemoteClientsHonorCloseConnection = true;
        }

        /// <summary>Everything a simulated player received from the local client: live sends and cache replays, in order.</summary>
        public static IReadOnlyList<SentMessage> DeliveredTo(Player player) =>
            player != null && delivered.TryGetValue(player, out var list) ? list.ToArray() : new SentMessage[0];

        /// <summary>The cached events replayed to a simulated player when it joined.</summary>
        public static IReadOnlyList<SentMessage> CacheReplayedTo(Player player) =>
            player != null && replayed.TryGetValue(player, out var list) ? list.ToArray() : new SentMessage[0];

        /// <summary>Name and nick/user id of the local player.</summary>
        public static void SetLocalPlayer(string nickName, string userId)
        {
            PhotonNetwork.LocalPlayer.NickName = nickName;
            PhotonNetwork.LocalPlayer.UserId = userId;
        }

        /// <summary>Connects (if needed) and creates a room with the local player as master client (actor 1):
        /// OnConnectedToMaster, OnCreatedRoom, OnJoinedRoom.</summary>
        public static void CreateRoom(string name, bool isVisible = false, int maxPlayers = 6)
        {
            EnsureOnMaster();
            EnterRoom(new Room(name, new RoomOptions { IsVisible = isVisible, MaxPlayers = maxPlayers }), null, null, true);
        }

        /// <summary>A simulated player joins: it gets the room cache replayed, the master sends it the ownership of
        /// transferred views, and OnPlayerEnteredRoom is raised. Throws when the server would refuse the join
        /// (room closed or full).</summary>
        public static Player AddRemotePlayer(string nickName, string userId)
        {
            Room room = RequireOnlineRoom();
            if (!room.IsOpen)
                throw new InvalidOperationException("PhotonHost: room '" + room.Name + "' is closed; the server refuses the join (error " + ErrorCode.GameClosed + ").");
            if (room.MaxPlayers > 0 && room.PlayerCount >= room.MaxPlayers)
                throw new InvalidOperationException("PhotonHost: room '" + room.Name + "' is full (" + room.PlayerCount + "/" + room.MaxPlayers + "); the server refuses the join (error " + ErrorCode.GameFull + ").");
            var player = new Player(nickName, nextActor++, false) { UserId = userId };
            room.StorePlayer(player);
            List<SentMessage> log = Log(delivered, player), replay = Log(replayed, player);
            foreach (CachedEvent cached in cache)
            {
                log.Add(cached.Message);
                replay.Add(cached.Message);
            }
            if (PhotonNetwork.IsMasterClient)
            {
                var pairs = new List<int>();
                foreach (PhotonView view in PhotonNetwork.PhotonViewCollection)
                    if (view && view.OwnerActorNr != view.CreatorActorNr) { pairs.Add(view.ViewID); pairs.Add(view.OwnerActorNr); }
                if (pairs.Count > 0) PhotonNetwork.OwnershipUpdate(pairs.ToArray(), player.ActorNumber);
            }
            PhotonNetwork.NetworkingClient.Dispatch<IInRoomCallbacks>(t => t.OnPlayerEnteredRoom(player));
            return player;
        }

        /// <summary>A simulated player leaves for good: its cached events and instantiated objects go (room clean-up),
        /// a new master is chosen if it was master, then OnPlayerLeftRoom.</summary>
        public static void RemoveRemotePlayer(Player player)
        {
            Room room = RequireOnlineRoom();
            RequireRemote(player, room);
            room.RemovePlayer(player);
            if (room.AutoCleanUp)
            {
                cache.RemoveAll(c => c.ActorNr == player.ActorNumber);
                PhotonNetwork.DestroyPlayerObjects(player.ActorNumber, true);
            }
            SwitchMasterIfLeaving(room, player);
            PhotonNetwork.NetworkingClient.Dispatch<IInRoomCallbacks>(t => t.OnPlayerLeftRoom(player));
        }

        /// <summary>A simulated player calls an RPC that reaches the local client: runs the [PunRPC] method on the view
        /// (looked up by ViewID) with info.Sender = <paramref name="sender"/>.</summary>
        public static void ReceiveRpc(Player sender, PhotonView view, string method, params object[] args)
        {
            Room room = RequireOnlineRoom();
            RequireRemote(sender, room);
            if (view == null) throw new ArgumentNullException(nameof(view));
            var data = new Hashtable();
            data[(byte)0] = view.ViewID;
            if (view.Prefix > 0) data[(byte)1] = (short)view.Prefix;
            data[(byte)2] = PhotonNetwork.ServerTimestamp;
            data[(byte)3] = method;
            if (args != null && args.Length > 0) data[(byte)4] = args;
            int actor = sender.ActorNumber;
            PhotonNetwork.Incoming(() => PhotonNetwork.DeliverEvent(actor, PunEvent.RPC, data));
        }

        /// <summary>A simulated player raises an event that reaches the local client (PUN codes 200-212 are handled as
        /// PUN would; then IOnEventCallback targets and NetworkingClient.EventReceived).</summary>
        public static void ReceiveEvent(Player sender, byte code, object content)
        {
            Room room = RequireOnlineRoom();
            RequireRemote(sender, room);
            int actor = sender.ActorNumber;
            PhotonNetwork.Incoming(() => PhotonNetwork.DeliverEvent(actor, code, content));
        }

        /// <summary>A simulated player's serialization of <paramref name="view"/>: OnPhotonSerializeView of the observed
        /// components (or every IPunObservable on the object) with a reading stream.</summary>
        public static void ReceiveSerialize(Player sender, PhotonView view, params object[] streamValues)
        {
            Room room = RequireOnlineRoom();
            RequireRemote(sender, room);
            if (view == null) throw new ArgumentNullException(nameof(view));
            object[] values = streamValues ?? new object[0];
            PhotonNetwork.Incoming(() =>
            {
                if (!view) return;
                PhotonNetwork.NetworkingClient.LoadBalancingPeer.BytesIn += PhotonPeer.EstimateSize(values) + 12;
                var stream = new PhotonStream(false, values);
                var info = new PhotonMessageInfo(sender, PhotonNetwork.ServerTimestamp, view);
                var observers = view.ObservedComponents.Where(c => c && c is IPunObservable).Cast<IPunObservable>().ToList();
                if (observers.Count == 0)
                    observers = view.GetComponents<MonoBehaviour>().Where(c => c && c is IPunObservable).Cast<IPunObservable>().ToList();
                foreach (IPunObservable observer in observers) observer.OnPhotonSerializeView(stream, info);
            });
        }

        /// <summary>The connection to the server drops (not by the client's wish): the client leaves its room and is
        /// Disconnected with that cause (OnLeftRoom, OnDisconnected).</summary>
        public static void DropConnection(DisconnectCause cause) => PhotonNetwork.DisconnectInternal(cause);

        /// <summary>A RoomInfo for <see cref="PublicRooms"/>.</summary>
        public static RoomInfo MakeRoomInfo(string name, int playerCount, int maxPlayers, bool isOpen = true, bool isVisible = true, Hashtable customProperties = null)
        {
            var properties = new Hashtable
            {
                { GamePropertyKey.PlayerCount, playerCount },
                { GamePropertyKey.MaxPlayers, maxPlayers },
                { GamePropertyKey.IsOpen, isOpen },
                { GamePropertyKey.IsVisible, isVisible }
            };
            if (customProperties != null)
                foreach (var pair in (Dictionary<object, object>)customProperties) properties[pair.Key] = pair.Value;
            return new RoomInfo(name, properties);
        }

        /// <summary>Delivers OnRoomListUpdate (a copy of PublicRooms) when the client is in a lobby.</summary>
        public static void PublishRoomList()
        {
            var client = PhotonNetwork.NetworkingClient;
            if (!client.InLobby) return;
            client.RoomsCount = PublicRooms.Count;
            var list = new List<RoomInfo>(PublicRooms.Where(r => r != null));
            client.Dispatch<ILobbyCallbacks>(t => t.OnRoomListUpdate(list));
        }

        // ---------------------------------------------------------------- simulated server internals

        internal static RoomInfo FindPublicRoom(string name) => PublicRooms.FirstOrDefault(r => r != null && !r.RemovedFromList && r.Name == name);

        static Room RoomFromInfo(RoomInfo info)
        {
            var properties = new Hashtable();
            foreach (var pair in (Dictionary<object, object>)info.CustomProperties) properties[pair.Key] = pair.Value;
            return new Room(info.Name, new RoomOptions
            {
                IsOpen = info.IsOpen,
                IsVisible = info.IsVisible,
                MaxPlayers = info.MaxPlayers,
                CustomRoomProperties = properties
            });
        }

        static void EnsureOnMaster()
        {
            if (PhotonNetwork.OfflineMode) PhotonNetwork.OfflineMode = false;
            var client = PhotonNetwork.NetworkingClient;
            if (client.CurrentRoom != null) PhotonNetwork.LeaveRoomNow(true);
            if (client.Server != ServerConnection.MasterServer || !client.IsConnectedAndReady)
            {
                client.SetDisconnectedCause(DisconnectCause.None);
                client.State = ClientState.ConnectingToNameServer;
                PhotonNetwork.ArriveOnMaster(client.CloudRegion ?? "eu");
            }
        }

        /// <summary>Puts the local client into <paramref name="room"/> with the given other players.</summary>
        internal static void EnterRoom(Room room, IList<Player> others, int? masterActor, bool created)
        {
            var client = PhotonNetwork.NetworkingClient;
            cache.Clear();
            delivered.Clear();
            replayed.Clear();
            room.LoadBalancingClient = client;
            int localActor = 1 + (others == null || others.Count == 0 ? 0 : others.Max(p => p.ActorNumber));
            if (others != null) foreach (Player other in others) room.StorePlayer(other);
            client.LocalPlayer.ChangeLocalID(localActor);
            client.LocalPlayer.IsInactive = false;
            room.StorePlayer(client.LocalPlayer);
            room.SetMasterClientId(masterActor ?? localActor);
            nextActor = localActor + 1;
            client.CurrentRoom = room;
            client.Server = ServerConnection.GameServer;
            client.CurrentLobby = TypedLobby.Default;
            client.State = ClientState.Joined;
            PhotonNetwork.SetLevelInPropsIfSynced(SceneManager.GetActiveScene().name);
            if (created) client.Dispatch<IMatchmakingCallbacks>(t => t.OnCreatedRoom());
            client.Dispatch<IMatchmakingCallbacks>(t => t.OnJoinedRoom());
        }

        /// <summary>Joins a PublicRooms entry; its other players are simulated (actor 1 "Host" is master).</summary>
        internal static void JoinListedRoom(string name, string masterNick, bool random)
        {
            var client = PhotonNetwork.NetworkingClient;
            RoomInfo info = FindPublicRoom(name);
            short code = 0;
            string message = null;
            if (info == null) { code = ErrorCode.GameDoesNotExist; message = "Game does not exist"; }
            else if (!info.IsOpen) { code = ErrorCode.GameClosed; message = "Game closed"; }
            else if (info.MaxPlayers > 0 && info.PlayerCount >= info.MaxPlayers) { code = ErrorCode.GameFull; message = "Game full"; }
            if (message != null)
            {
                client.State = ClientState.ConnectedToMasterServer;
                if (random) client.Dispatch<IMatchmakingCallbacks>(t => t.OnJoinRandomFailed(code, message));
                else client.Dispatch<IMatchmakingCallbacks>(t => t.OnJoinRoomFailed(code, message));
                return;
            }
            var others = new List<Player> { new Player(masterNick ?? "Host", 1, false) };
            for (int actor = 2; actor <= info.PlayerCount; actor++) others.Add(new Player("Player " + actor, actor, false));
            info.playerCount = others.Count + 1;
            EnterRoom(RoomFromInfo(info), others, 1, false);
        }

        /// <summary>The room is gone for the local client: the server-side cache is no longer ours to see.</summary>
        internal static void ForgetRoom()
        {
            cache.Clear();
            nextActor = 0;
        }

        static Room RequireOnlineRoom()
        {
            Room room = PhotonNetwork.NetworkingClient.CurrentRoom;
            if (PhotonNetwork.OfflineMode || room == null || !PhotonNetwork.InRoom)
                throw new InvalidOperationException("PhotonHost: not in an online room (create or join one first).");
            return room;
        }

        static void RequireRemote(Player player, Room room)
        {
            if (player == null) throw new ArgumentNullException(nameof(player));
            if (player.IsLocal || room.GetPlayer(player.ActorNumber) != player)
                throw new ArgumentException("PhotonHost: " + player + " is not a remote player of the current room.", nameof(player));
        }

        static void SwitchMasterIfLeaving(Room room, Player leaving)
        {
            if (room.MasterClientId != leaving.ActorNumber) return;
            Player next = room.Players.Values.Where(p => p != leaving && !p.IsInactive).OrderBy(p => p.ActorNumber).FirstOrDefault();
            if (next == null) return;
            room.SetMasterClientId(next.ActorNumber);
            PhotonNetwork.MasterChanged(next);
        }

        static List<SentMessage> Log(Dictionary<Player, List<SentMessage>> logs, Player player)
        {
            if (!logs.TryGetValue(player, out var list)) logs[player] = list = new List<SentMessage>();
            return list;
        }

        /// <summary>The server side of LoadBalancingClient.OpRaiseEvent for an online room.</summary>
        internal static bool Transmit(LoadBalancingClient client, byte code, object content, RaiseEventOptions options, SendOptions sendOptions)
        {
            Room room = client.CurrentRoom;
            int local = client.LocalPlayer.ActorNumber;
            var record = new SentMessage
            {
                Code = code,
                Content = content,
                Options = options.Copy(),
                SendOptions = sendOptions,
                SenderActor = local,
                Frame = Time.frameCount,
                ServerTimestamp = PhotonNetwork.ServerTimestamp
            };
            Decode(record);
            switch (options.CachingOption)
            {
                case EventCaching.RemoveFromRoomCache:
                    record.RemovedFromCache = cache.RemoveAll(c => Matches(c, code, content, options.TargetActors));
                    break;
                case EventCaching.RemoveFromRoomCacheForActorsLeft:
                    record.RemovedFromCache = cache.RemoveAll(c => c.ActorNr != 0 && room.GetPlayer(c.ActorNr) == null);
                    break;
                default:
                    List<Player> recipients = Recipients(room, options, local, out bool toLocal);
                    record.TargetActors = recipients.Select(p => p.ActorNumber).ToArray();
                    record.ToLocal = toLocal;
                    if (options.CachingOption == EventCaching.AddToRoomCache || options.CachingOption == EventCaching.AddToRoomCacheGlobal)
                        cache.Add(new CachedEvent { ActorNr = options.CachingOption == EventCaching.AddToRoomCacheGlobal ? 0 : local, Message = record });
                    foreach (Player recipient in recipients) Log(delivered, recipient).Add(record);
                    if (toLocal && code < 200)
                        PhotonNetwork.Schedule(() => PhotonNetwork.Incoming(() => PhotonNetwork.DeliverEvent(local, code, content)));
                    if (code == PunEvent.CloseConnection && RemoteClientsHonorCloseConnection)
                        foreach (Player kicked in recipients)
                            PhotonNetwork.Schedule(() =>
                            {
                                Room current = PhotonNetwork.NetworkingClient.CurrentRoom;
                                if (current == room && current.GetPlayer(kicked.ActorNumber) == kicked) RemoveRemotePlayer(kicked);
                            });
                    break;
            }
            sent.Add(record);
            client.LoadBalancingPeer.BytesOut += PhotonPeer.EstimateSize(content) + 12;
            client.LoadBalancingPeer.queuedThisFrame++;
            return true;
        }

        static void Decode(SentMessage record)
        {
            if (record.Code != PunEvent.RPC || !(record.Content is Hashtable data)) return;
            if (data[(byte)0] is int viewId) record.ViewId = viewId;
            if (data[(byte)1] is short prefix) record.Prefix = prefix;
            if (data[(byte)3] is string name) record.Method = name;
            else if (data.ContainsKey((byte)5))
            {
                int index = Convert.ToInt32(data[(byte)5]);
                List<string> list = PhotonNetwork.PhotonServerSettings.RpcList;
                if (index >= 0 && index < list.Count) record.Method = list[index];
            }
            record.Args = data[(byte)4] as object[];
        }

        static List<Player> Recipients(Room room, RaiseEventOptions options, int local, out bool toLocal)
        {
            var remote = room.Players.Values.Where(p => !p.IsLocal && !p.IsInactive);
            if (options.TargetActors != null)
            {
                toLocal = options.TargetActors.Contains(local);
                return remote.Where(p => options.TargetActors.Contains(p.ActorNumber)).OrderBy(p => p.ActorNumber).ToList();
            }
            switch (options.Receivers)
            {
                case ReceiverGroup.All:
                    toLocal = true;
                    return remote.OrderBy(p => p.ActorNumber).ToList();
                case ReceiverGroup.MasterClient:
                    toLocal = room.MasterClientId == local;
                    return remote.Where(p => p.ActorNumber == room.MasterClientId).ToList();
                default:
                    toLocal = false;
                    return remote.OrderBy(p => p.ActorNumber).ToList();
            }
        }

        /// <summary>
        /// Cache removal filter: event code (0 = any), sender actors (null = any) and the filter Hashtable's entries,
        /// each of which the cached content must contain with an equal value. A filter entry whose value is
        /// <c>false</c> also matches content that lacks that key (an absent flag reads as false).
        /// </summary>
        static bool Matches(CachedEvent cached, byte code, object filter, int[] actors)
        {
            if (code != 0 && cached.Message.Code != code) return false;
            if (actors != null && !actors.Contains(cached.ActorNr)) return false;
            if (!(filter is Hashtable table) || table.Count == 0) return true;
            if (!(cached.Message.Content is Hashtable content)) return false;
            foreach (var pair in (Dictionary<object, object>)table)
            {
                if (!content.ContainsKey(pair.Key))
                {
                    if (pair.Value is bool flag && !flag) continue;
                    return false;
                }
                if (!Equals(content[pair.Key], pair.Value)) return false;
            }
            return true;
        }
    }
}
