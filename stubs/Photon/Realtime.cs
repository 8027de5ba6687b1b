// Stand-in for Photon Realtime: Player, Room, RoomInfo, options, lobbies, the enums and the callback interfaces.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public enum ClientState
    {
        PeerCreated,
        Authenticating,
        Authenticated,
        JoiningLobby,
        JoinedLobby,
        DisconnectingFromMasterServer,
        ConnectingToGameServer,
        ConnectedToGameServer,
        Joining,
        Joined,
        Leaving,
        DisconnectingFromGameServer,
        ConnectingToMasterServer,
        Disconnecting,
        Disconnected,
        ConnectedToMasterServer,
        ConnectingToNameServer,
        ConnectedToNameServer,
        DisconnectingFromNameServer,
        ConnectWithFallbackProtocol
    }

    public enum DisconnectCause
    {
        None,
        ExceptionOnConnect,
        DnsExceptionOnConnect,
        ServerAddressInvalid,
        Exception,
        ServerTimeout,
        ClientTimeout,
        DisconnectByServerLogic,
        DisconnectByServerReasonUnknown,
        InvalidAuthentication,
        CustomAuthenticationFailed,
        AuthenticationTicketExpired,
        MaxCcuReached,
        InvalidRegion,
        OperationNotAllowedInCurrentState,
        DisconnectByClientLogic,
        DisconnectByOperationLimit,
        DisconnectByDisconnectMessage,
        ApplicationQuit
    }

    public enum ServerConnection { MasterServer, GameServer, NameServer }

    public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }

    public enum EventCaching : byte
    {
        DoNotCache = 0,
        [Obsolete] MergeCache = 1,
        [Obsolete] ReplaceCache = 2,
        [Obsolete] RemoveCache = 3,
        AddToRoomCache = 4,
        AddToRoomCacheGlobal = 5,
        RemoveFromRoomCache = 6,
        RemoveFromRoomCacheForActorsLeft = 7,
        SliceIncreaseIndex = 10,
        SliceSetIndex = 11,
        SlicePurgeIndex = 12,
        SlicePurgeUpToIndex = 13
    }

    public enum LobbyType : byte { Default = 0, SqlLobby = 2, AsyncRandomLobby = 3 }

    public class WebFlags
    {
        public static readonly WebFlags Default = new WebFlags(0);
        public byte WebhookFlags;
        public WebFlags(byte webhookFlags) { WebhookFlags = webhookFlags; }
    }

    public class RaiseEventOptions
    {
        public static readonly RaiseEventOptions Default = new RaiseEventOptions();

        public EventCaching CachingOption;
        public byte InterestGroup;
        public int[] TargetActors;
        public ReceiverGroup Receivers;
        public WebFlags Flags = WebFlags.Default;

        internal RaiseEventOptions Copy() => new RaiseEventOptions
        {
            CachingOption = CachingOption,
            InterestGroup = InterestGroup,
            TargetActors = TargetActors == null ? null : (int[])TargetActors.Clone(),
            Receivers = Receivers,
            Flags = Flags
        };

        public override string ToString() =>
            "RaiseEventOptions(" + CachingOption + ", " + Receivers + (TargetActors == null ? "" : ", to [" + string.Join(",", TargetActors) + "]") +
            (InterestGroup != 0 ? ", group " + InterestGroup : "") + ")";
    }

    public class TypedLobby
    {
        public static readonly TypedLobby Default = new TypedLobby();
        public string Name;
        public LobbyType Type;

        /// <summary>
        /// Only this internal constructor exists here, so no lobby other than Default can be built
        /// outside the assembly. Realtime's TypedLobby also has a public constructor that takes a
        /// name and a LobbyType.
        /// </summary>
        internal TypedLobby() { }
        public override string ToString() => $"lobby '{Name}'[{Type}]";
    }

    public class TypedLobbyInfo : TypedLobby
    {
    }

    /// <summary>
    /// Empty in this stub. Realtime's FriendInfo carries UserId, IsOnline and the friend's room,
    /// and Realtime's TypedLobbyInfo adds PlayerCount and RoomCount.
    /// </summary>
    public class FriendInfo
    {
    }

    public class RegionHandler { }
    public class ErrorInfo { }

    public class AuthenticationValues
    {
        public string UserId { get; set; }

        public AuthenticationValues() { }
    }

    public class AppSettings
    {
        public string FixedRegion;
    }

    /// <summary>Options for a created room.</summary>
    public class RoomOptions
    {
        public bool IsVisible { get; set; } = true;
        public bool IsOpen { get; set; } = true;
        public int MaxPlayers;
        public int PlayerTtl;
        public int EmptyRoomTtl;
        public bool CleanupCacheOnLeave { get; set; } = true;
        public Hashtable CustomRoomProperties;
        public string[] CustomRoomPropertiesForLobby = new string[0];
        public bool SuppressRoomEvents { get; set; }
        public bool PublishUserId { get; set; }
        public bool DeleteNullProperties { get; set; }
        public bool BroadcastPropsChangeToAll { get; set; } = true;
    }

    public static class GamePropertyKey
    {
        public const byte MaxPlayers = 255;
        public const byte IsVisible = 254;
        public const byte IsOpen = 253;
        public const byte PlayerCount = 252;
        public const byte Removed = 251;
        public const byte PropsListedInLobby = 250;
        public const byte CleanupCacheOnLeave = 249;
        public const byte MasterClientId = 248;
        public const byte ExpectedUsers = 247;
        public const byte PlayerTtl = 246;
        public const byte EmptyRoomTtl = 245;
    }

    public static class ErrorCode
    {
        public const int GameFull = 32765;
        public const int GameClosed = 32764;
        public const int GameDoesNotExist = 32758;
        public const int GameIdAlreadyExists = 32766;
    }

    static class PropertyHelpers
    {
        internal static Hashtable StringKeys(Hashtable source)
        {
            var result = new Hashtable();
            if (source == null) return result;
            foreach (var pair in (Dictionary<object, object>)source)
                if (pair.Key is string) result[pair.Key] = pair.Value;
            return result;
        }

        internal static void MergeStringKeys(Hashtable target, Hashtable changes)
        {
            foreach (var pair in (Dictionary<object, object>)changes)
            {
                if (pair.Value == null) target.Remove(pair.Key);
                else target[pair.Key] = pair.Value;
            }
        }

        internal static bool ExpectedMatch(Hashtable current, Hashtable expected)
        {
            if (expected == null) return true;
            foreach (var pair in (Dictionary<object, object>)expected)
                if (!Equals(current[pair.Key], pair.Value)) return false;
            return true;
        }
    }

    /// <summary>A player in a room. Equality is by actor number, as in PUN.</summary>
    public class Player
    {
        protected internal Room RoomReference { get; set; }
        int actorNumber = -1;
        string nickName = string.Empty;

        public int ActorNumber => actorNumber;
        public readonly bool IsLocal;
        public string UserId { get; internal set; }
        public bool IsInactive { get; protected internal set; }
        /// <summary>
        /// This stub's Player has no SetCustomProperties, so edits to this table stay on this
        /// client and raise no OnPlayerPropertiesUpdate. Realtime's Player.SetCustomProperties
        /// sends them and raises that callback.
        /// </summary>
        public Hashtable CustomProperties { get; set; } = new Hashtable();

        public string NickName
        {
            get => nickName;
            // Here the setter only stores the name and turns null into empty. In Realtime, setting
            // the local player's NickName also sends it to the room as a player property.
            set => nickName = value ?? string.Empty;
        }

        public bool IsMasterClient => RoomReference != null && ActorNumber == RoomReference.MasterClientId;

        protected internal Player(string nickName, int actorNumber, bool isLocal, Hashtable playerProperties = null)
        {
            IsLocal = isLocal;
            this.actorNumber = actorNumber;
            NickName = nickName;
            // Only the string keys of playerProperties are kept. The byte-keyed entries that
            // Realtime's Player reads into NickName, UserId and IsInactive are ignored here.
            if (playerProperties != null) PropertyHelpers.MergeStringKeys(CustomProperties, PropertyHelpers.StringKeys(playerProperties));
        }

        internal void ChangeLocalID(int newID) => actorNumber = newID;

        public override string ToString() => $"#{ActorNumber:00} '{NickName}'" + (IsInactive ? " (inactive)" : "") + (IsMasterClient ? "(master)" : "");
        public override bool Equals(object p) => p is Player pp && GetHashCode() == pp.GetHashCode();
        public override int GetHashCode() => ActorNumber;
    }

    /// <summary>A room as listed in a lobby. Byte keys of the properties fill the well-known fields.</summary>
    public class RoomInfo
    {
        public bool RemovedFromList;
        protected internal int maxPlayers;
        protected internal int playerCount;
        protected internal bool isOpen = true;
        protected internal bool isVisible = true;
        protected internal bool autoCleanUp = true;
        protected internal string name;
        protected internal int masterClientId;
        protected internal string[] propertiesListedInLobby;
        protected internal string[] expectedUsers;
        protected internal int emptyRoomTtl;
        protected internal int playerTtl;
        readonly Hashtable customProperties = new Hashtable();

        public Hashtable CustomProperties => customProperties;
        public string Name => name;
        public int PlayerCount => playerCount;
        public int MaxPlayers => maxPlayers;
        public bool IsOpen => isOpen;
        public bool IsVisible => isVisible;

        /// <summary>Stand-in: public so the host can list rooms (PUN's constructor is internal).</summary>
        public RoomInfo(string roomName, Hashtable roomProperties)
        {
            InternalCacheProperties(roomProperties);
            name = roomName;
        }

        protected internal virtual void InternalCacheProperties(Hashtable propertiesToCache)
        {
            if (propertiesToCache == null || propertiesToCache.Count == 0) return;
            // Realtime's RoomInfo stops caching once Removed is true, but this stub goes on and
            // still copies the remaining well-known fields and custom properties.
            if (propertiesToCache[GamePropertyKey.Removed] is bool removed) RemovedFromList = removed;
            if (propertiesToCache[GamePropertyKey.MaxPlayers] is object max) maxPlayers = Convert.ToInt32(max);
            if (propertiesToCache[GamePropertyKey.IsOpen] is bool open) isOpen = open;
            if (propertiesToCache[GamePropertyKey.IsVisible] is bool visible) isVisible = visible;
            if (propertiesToCache[GamePropertyKey.PlayerCount] is object count) playerCount = Convert.ToInt32(count);
            if (propertiesToCache[GamePropertyKey.CleanupCacheOnLeave] is bool cleanup) autoCleanUp = cleanup;
            if (propertiesToCache[GamePropertyKey.MasterClientId] is int master) masterClientId = master;
            if (propertiesToCache[GamePropertyKey.PropsListedInLobby] is string[] listed) propertiesListedInLobby = listed;
            if (propertiesToCache[GamePropertyKey.ExpectedUsers] is string[] users) expectedUsers = users;
            if (propertiesToCache[GamePropertyKey.EmptyRoomTtl] is int emptyTtl) emptyRoomTtl = emptyTtl;
            if (propertiesToCache[GamePropertyKey.PlayerTtl] is int ttl) playerTtl = ttl;
            PropertyHelpers.MergeStringKeys(customProperties, PropertyHelpers.StringKeys(propertiesToCache));
        }

        public override bool Equals(object other) => other is RoomInfo info && Name == info.name;
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
        public override string ToString() => $"Room: '{name}' {(isVisible ? "visible" : "hidden")},{(isOpen ? "open" : "closed")} {maxPlayers} players.";
    }

    /// <summary>The room the local client is in.</summary>
    public class Room : RoomInfo
    {
        public LoadBalancingClient LoadBalancingClient { get; set; }
        public bool IsOffline { get; private set; }
        public Dictionary<int, Player> Players { get; private set; } = new Dictionary<int, Player>();
        public bool BroadcastPropertiesChangeToAll { get; private set; } = true;
        public bool SuppressRoomEvents { get; private set; }
        public bool PublishUserId { get; private set; }
        public bool DeleteNullProperties { get; private set; }

        public Room(string roomName, RoomOptions options, bool isOffline = false) : base(roomName, options?.CustomRoomProperties)
        {
            IsOffline = isOffline;
            if (options != null)
            {
                isVisible = options.IsVisible;
                isOpen = options.IsOpen;
                maxPlayers = options.MaxPlayers;
                propertiesListedInLobby = options.CustomRoomPropertiesForLobby;
                autoCleanUp = options.CleanupCacheOnLeave;
                playerTtl = options.PlayerTtl;
                emptyRoomTtl = options.EmptyRoomTtl;
                BroadcastPropertiesChangeToAll = options.BroadcastPropsChangeToAll;
                SuppressRoomEvents = options.SuppressRoomEvents;
                PublishUserId = options.PublishUserId;
                DeleteNullProperties = options.DeleteNullProperties;
            }
        }

        public new string Name { get => name; internal set => name = value; }
        public new int PlayerCount => Players?.Count ?? 0;
        public int MasterClientId => masterClientId;
        public bool AutoCleanUp => autoCleanUp;

        public new bool IsOpen
        {
            get => isOpen;
            set
            {
                if (value == isOpen) return;
                isOpen = value;
                RaiseWellKnown(GamePropertyKey.IsOpen, value);
            }
        }

        public new bool IsVisible
        {
            get => isVisible;
            set
            {
                if (value == isVisible) return;
                isVisible = value;
                RaiseWellKnown(GamePropertyKey.IsVisible, value);
            }
        }

        public new int MaxPlayers
        {
            get => maxPlayers;
            set
            {
                if (value < 0) value = 0;
                if (value == maxPlayers) return;
                maxPlayers = value;
                RaiseWellKnown(GamePropertyKey.MaxPlayers, value);
            }
        }

        void RaiseWellKnown(byte key, object value)
        {
            // The setters that call this change the value at once and raise OnRoomPropertiesUpdate
            // on this client only. In Realtime they send OpSetPropertiesOfRoom when online, and
            // the callback follows the server's event.
            if (IsOffline || LoadBalancingClient == null) return;
            var changed = new Hashtable { { key, value } };
            LoadBalancingClient.Dispatch<IInRoomCallbacks>(t => t.OnRoomPropertiesUpdate(changed));
        }

        /// <summary>Merges string-keyed properties (null removes a key) and raises OnRoomPropertiesUpdate.
        /// Fails when an expected value does not match.</summary>
        public virtual bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null, WebFlags webFlags = null)
        {
            // This stub checks expectedProperties locally, merges right away, raises the callback
            // on this client and ignores webFlags. Realtime, when online, sends
            // OpSetPropertiesOfRoom, leaves the expected-value check to the server and raises the
            // callback on the server's event.
            if (propertiesToSet == null || propertiesToSet.Count == 0) return false;
            Hashtable changes = PropertyHelpers.StringKeys(propertiesToSet);
            if (changes.Count == 0 || !PropertyHelpers.ExpectedMatch(CustomProperties, expectedProperties)) return false;
            PropertyHelpers.MergeStringKeys(CustomProperties, changes);
            LoadBalancingClient?.Dispatch<IInRoomCallbacks>(t => t.OnRoomPropertiesUpdate(changes));
            return true;
        }

        /// <summary>Makes another player the master client (raises OnMasterClientSwitched).</summary>
        public bool SetMasterClient(Player masterClientPlayer)
        {
            // The switch happens at once, through LoadBalancingClient.OnMasterChanged. Realtime
            // sends the new MasterClientId as a room property, with the old one as the expected
            // value, and the change arrives from the server.
            if (masterClientPlayer == null || IsOffline || !Players.TryGetValue(masterClientPlayer.ActorNumber, out Player p) || p != masterClientPlayer) return false;
            if (masterClientId == masterClientPlayer.ActorNumber) return true;
            masterClientId = masterClientPlayer.ActorNumber;
            LoadBalancingClient?.OnMasterChanged(masterClientPlayer);
            return true;
        }

        public virtual bool AddPlayer(Player player)
        {
            if (Players.ContainsKey(player.ActorNumber)) return false;
            StorePlayer(player);
            return true;
        }

        public virtual Player StorePlayer(Player player)
        {
            Players[player.ActorNumber] = player;
            player.RoomReference = this;
            return player;
        }

        internal void RemovePlayer(Player player)
        {
            // Only the same Player instance is removed, and its RoomReference stays set, so
            // IsMasterClient still reads this room. Realtime's Room.RemovePlayer removes by actor
            // number and clears RoomReference.
            if (Players.TryGetValue(player.ActorNumber, out Player p) && p == player) Players.Remove(player.ActorNumber);
        }

        internal void SetMasterClientId(int actor) => masterClientId = actor;

        public virtual Player GetPlayer(int id, bool findMaster = false)
        {
            int idToFind = findMaster && id == 0 ? masterClientId : id;
            return Players.TryGetValue(idToFind, out Player result) ? result : null;
        }

        public override string ToString() => $"Room: '{name}' {(isVisible ? "visible" : "hidden")},{(isOpen ? "open" : "closed")} {PlayerCount}/{maxPlayers} players.";
    }

    public interface IConnectionCallbacks
    {
        void OnConnected();
        void OnConnectedToMaster();
        void OnDisconnected(DisconnectCause cause);
        void OnRegionListReceived(RegionHandler regionHandler);
        void OnCustomAuthenticationResponse(Dictionary<string, object> data);
        void OnCustomAuthenticationFailed(string debugMessage);
    }

    public interface ILobbyCallbacks
    {
        void OnJoinedLobby();
        void OnLeftLobby();
        void OnRoomListUpdate(List<RoomInfo> roomList);
        void OnLobbyStatisticsUpdate(List<TypedLobbyInfo> lobbyStatistics);
    }

    public interface IMatchmakingCallbacks
    {
        void OnFriendListUpdate(List<FriendInfo> friendList);
        void OnCreatedRoom();
        void OnCreateRoomFailed(short returnCode, string message);
        void OnJoinedRoom();
        void OnJoinRoomFailed(short returnCode, string message);
        void OnJoinRandomFailed(short returnCode, string message);
        void OnLeftRoom();
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public interface IWebRpcCallback
    {
        void OnWebRpcResponse(OperationResponse response);
    }

    public interface IErrorInfoCallback
    {
        void OnErrorInfo(ErrorInfo errorInfo);
    }

    /// <summary>The peer of the LoadBalancingClient (statistics only; sending goes through the client).</summary>
    public class LoadBalancingPeer : PhotonPeer
    {
        public LoadBalancingPeer(ConnectionProtocol protocolType) { TransportProtocol = protocolType; }
    }
}
