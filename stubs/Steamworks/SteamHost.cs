// Stand-in for the Steam back end behind Facepunch.Steamworks: the host-facing state of the local user and lobbies.
using System.Collections.Generic;

namespace Steamworks.StandIn
{
    /// <summary>What the console host or a test controls of the simulated Steam.</summary>
    public static class SteamHost
    {
        internal sealed class LobbyState
        {
            internal ulong Id;
            internal ulong Owner;
            internal int MaxMembers;
            internal bool Joinable = true;
            internal readonly Dictionary<string, string> Data = new Dictionary<string, string>();
            internal readonly List<ulong> Members = new List<ulong>();
        }

        static readonly Dictionary<ulong, LobbyState> lobbies = new Dictionary<ulong, LobbyState>();
        static ulong nextLobbyId = 109775240000000001ul;

        /// <summary>Whether SteamClient.Init succeeds.</summary>
        public static bool Running { get; set; } = true;
        public static ulong LocalSteamId { get; set; } = 76561190000000001ul;
        public static string LocalName { get; set; } = "Host";
        /// <summary>Names returned by Friend.Name for other Steam ids.</summary>
        public static Dictionary<ulong, string> KnownNames { get; } = new Dictionary<ulong, string>();

        /// <summary>Shuts the client down, forgets lobbies and names, clears the SteamMatchmaking events.</summary>
        public static void Reset()
        {
            SteamClient.ResetState();
            SteamMatchmaking.ClearEvents();
            lobbies.Clear();
            KnownNames.Clear();
            Running = true;
            LocalSteamId = 76561190000000001ul;
            LocalName = "Host";
        }

        public static bool IsJoinable(Data.Lobby lobby) => Find(lobby.Id)?.Joinable ?? false;

        internal static LobbyState NewLobby(int maxMembers, SteamId owner)
        {
            var state = new LobbyState { Id = nextLobbyId++, Owner = owner.Value, MaxMembers = maxMembers };
            state.Members.Add(owner.Value);
            lobbies[state.Id] = state;
            return state;
        }

        internal static LobbyState Find(SteamId id) => lobbies.TryGetValue(id.Value, out var s) ? s : null;
    }
}
