// Stand-in for Facepunch.Steamworks: SteamClient, SteamId, Friend, Result, lobbies and a workshop item type.
using System;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    /// <summary>A 64-bit Steam id; 0 is invalid.</summary>
    public struct SteamId : IEquatable<SteamId>
    {
        public ulong Value;
        public SteamId(ulong value) { Value = value; }
        public bool IsValid => Value != 0;
        public static implicit operator SteamId(ulong value) => new SteamId(value);
        public static implicit operator ulong(SteamId value) => value.Value;
        public bool Equals(SteamId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is SteamId other && Equals(other);
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(SteamId a, SteamId b) => a.Value == b.Value;
        public static bool operator !=(SteamId a, SteamId b) => a.Value != b.Value;
        public override string ToString() => Value.ToString();
    }

    public enum Result
    {
        None = 0, OK = 1, Fail = 2, NoConnection = 3, InvalidPassword = 5, LoggedInElsewhere = 6, InvalidProtocolVer = 7,
        InvalidParam = 8, FileNotFound = 9, Busy = 10, InvalidState = 11, InvalidName = 12, AccessDenied = 15, Timeout = 16,
        Banned = 17, AccountNotFound = 18, LimitExceeded = 25
    }

    /// <summary>A Steam user as seen from the local client.</summary>
    public struct Friend
    {
        public SteamId Id;
        public string Name => SteamClient.NameOf(Id);
        public override string ToString() => Name + " (" + Id + ")";
    }

    /// <summary>The Steam client API. Driven by <see cref="StandIn.SteamHost"/>.</summary>
    public static class SteamClient
    {
        static bool valid;
        static uint appId;

        public static bool IsValid => valid;
        public static SteamId SteamId => valid ? (SteamId)StandIn.SteamHost.LocalSteamId : default;
        public static string Name => valid ? StandIn.SteamHost.LocalName : null;

        /// <summary>Starts the client. Throws like the real API when the simulated Steam is not running.</summary>
        public static void Init(uint appid, bool asyncCallbacks = true)
        {
            if (valid) throw new Exception("Calling SteamClient.Init but is already initialized");
            if (!StandIn.SteamHost.Running || StandIn.SteamHost.LocalSteamId == 0)
                throw new Exception("SteamApi_Init returned false. Steam isn't running, couldn't find Steam, App ID is ureleased, Don't own App ID.");
            appId = appid;
            valid = true;
        }

        internal static string NameOf(SteamId id)
        {
            if (valid && id == SteamId) return StandIn.SteamHost.LocalName;
            return StandIn.SteamHost.KnownNames.TryGetValue(id.Value, out string name) ? name : "[unknown]";
        }

        internal static void ResetState() { valid = false; appId = 0; }
    }

    /// <summary>Lobby creation, joining and the lobby events.</summary>
    public static class SteamMatchmaking
    {
        public static event Action<Result, Lobby> OnLobbyCreated;
        public static event Action<Lobby> OnLobbyEntered;
        public static event Action<Lobby, Friend> OnLobbyMemberJoined;
        public static event Action<Lobby, Friend> OnLobbyMemberLeave;
        public static event Action<Lobby> OnLobbyDataChanged;
        public static event Action<Lobby, Friend> OnLobbyMemberDataChanged;
        public static event Action<Friend, Lobby> OnLobbyInvite;

        /// <summary>Creates an invisible lobby owned by the local user and enters it.</summary>
        public static Task<Lobby?> CreateLobbyAsync(int maxMembers = 100)
        {
            if (!SteamClient.IsValid) return Task.FromResult<Lobby?>(null);
            // The lobby is created, and OnLobbyCreated and OnLobbyEntered both fire synchronously
            // inside this call, before the task is returned. In Facepunch.Steamworks these events
            // arrive later through Steam callbacks, so handlers here run before the caller awaits.
            var state = StandIn.SteamHost.NewLobby(maxMembers, SteamClient.SteamId);
            var lobby = new Lobby(state.Id);
            OnLobbyCreated?.Invoke(Result.OK, lobby);
            OnLobbyEntered?.Invoke(lobby);
            return Task.FromResult<Lobby?>(lobby);
        }

        internal static void RaiseDataChanged(Lobby lobby) => OnLobbyDataChanged?.Invoke(lobby);

        internal static void ClearEvents()
        {
            OnLobbyCreated = null; OnLobbyEntered = null; OnLobbyMemberJoined = null; OnLobbyMemberLeave = null;
            OnLobbyDataChanged = null; OnLobbyMemberDataChanged = null; OnLobbyInvite = null;
        }
    }
}

namespace Steamworks.Data
{
    /// <summary>A handle to a Steam lobby; its state lives in the simulated Steam back end.</summary>
    public struct Lobby
    {
        public SteamId Id { get; internal set; }
        public Lobby(SteamId id) { Id = id; }

        StandIn.SteamHost.LobbyState State => StandIn.SteamHost.Find(Id);
        bool CanEdit => State != null && SteamClient.IsValid && State.Owner == SteamClient.SteamId.Value;

        public bool SetJoinable(bool b)
        {
            if (!CanEdit) return false;
            State.Joinable = b;
            return true;
        }

        public bool SetData(string key, string value)
        {
            if (!CanEdit || key == null) return false;
            State.Data[key] = value ?? "";
            // OnLobbyDataChanged is raised at once, inside SetData. With the real library, the
            // change event arrives later through a Steam callback.
            SteamMatchmaking.RaiseDataChanged(this);
            return true;
        }

        public override string ToString() => "Lobby " + Id;
    }

    /// <summary>A workshop file id.</summary>
    public struct PublishedFileId
    {
        public ulong Value;
        public static implicit operator PublishedFileId(ulong value) => new PublishedFileId { Value = value };
        public static implicit operator ulong(PublishedFileId value) => value.Value;
        public override string ToString() => Value.ToString();
    }
}

namespace Steamworks.Ugc
{
    /// <summary>A workshop item (only its identity and texts are simulated).</summary>
    public struct Item
    {
        public PublishedFileId Id { get; }
        public string Title { get; set; }
        public override string ToString() => Title ?? Id.ToString();
    }
}
