// Stand-in for Photon Realtime's LoadBalancingClient: connection state, local player, current room,
// callback targets and OpRaiseEvent (recorded by the simulated server in Photon.Pun.StandIn).
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public class LoadBalancingClient
    {
        ClientState state = ClientState.PeerCreated;
        readonly List<object> callbackTargets = new List<object>();

        public LoadBalancingPeer LoadBalancingPeer { get; }
        public event Action<ClientState, ClientState> StateChanged;
        public event Action<EventData> EventReceived;

        public DisconnectCause DisconnectedCause { get; protected set; } = DisconnectCause.None;
        public ServerConnection Server { get; internal set; } = ServerConnection.NameServer;
        public Player LocalPlayer { get; internal set; }
        public Room CurrentRoom { get; set; }
        public TypedLobby CurrentLobby { get; internal set; } = TypedLobby.Default;
        public AuthenticationValues AuthValues { get; set; }
        public string AppVersion { get; set; }
        public string CloudRegion { get; internal set; }
        public int PlayersOnMasterCount { get; internal set; }
        public int PlayersInRoomsCount { get; internal set; }
        public int RoomsCount { get; internal set; }

        public LoadBalancingClient(ConnectionProtocol protocol = ConnectionProtocol.Udp)
        {
            LoadBalancingPeer = new LoadBalancingPeer(protocol);
            LocalPlayer = new Player(string.Empty, -1, true);
        }

        public ClientState State
        {
            get => state;
            set
            {
                if (state == value) return;
                ClientState previous = state;
                state = value;
                LoadBalancingPeer.PeerState = value switch
                {
                    ClientState.PeerCreated or ClientState.Disconnected => PeerStateValue.Disconnected,
                    ClientState.Disconnecting => PeerStateValue.Disconnecting,
                    ClientState.ConnectingToNameServer or ClientState.ConnectingToMasterServer or ClientState.ConnectingToGameServer => PeerStateValue.Connecting,
                    _ => PeerStateValue.Connected
                };
                StateChanged?.Invoke(previous, state);
            }
        }

        public bool InRoom => state == ClientState.Joined && CurrentRoom != null;
        public bool InLobby => state == ClientState.JoinedLobby;
        public bool IsConnected => state != ClientState.PeerCreated && state != ClientState.Disconnected;

        public bool IsConnectedAndReady
        {
            get
            {
                switch (state)
                {
                    case ClientState.PeerCreated:
                    case ClientState.Disconnected:
                    case ClientState.Disconnecting:
                    case ClientState.DisconnectingFromGameServer:
                    case ClientState.DisconnectingFromMasterServer:
                    case ClientState.DisconnectingFromNameServer:
                    case ClientState.Authenticating:
                    case ClientState.ConnectingToGameServer:
                    case ClientState.ConnectingToMasterServer:
                    case ClientState.ConnectingToNameServer:
                    case ClientState.Joining:
                    case ClientState.Leaving:
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// The target is added at once here; Photon's client queues additions and removals and
        /// applies them before it next dispatches callbacks, so in Photon a change made inside a
        /// callback takes effect later.
        /// </summary>
        public void AddCallbackTarget(object target)
        {
            if (target != null && !callbackTargets.Contains(target)) callbackTargets.Add(target);
        }

        public void RemoveCallbackTarget(object target) => callbackTargets.Remove(target);

        /// <summary>Sends an event to the room: recorded in PhotonHost.Sent and applied to the simulated room cache.
        /// False when not in a room.</summary>
        public virtual bool OpRaiseEvent(byte eventCode, object customEventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom || CurrentRoom.IsOffline)
            {
                if (!InRoom)
                    UnityEngine.Debug.LogWarning("Operation RaiseEvent (253) not called because client is not in a room. State: " + state);
                return InRoom;
            }
            // No operation reaches a server: the event goes to the simulated host, and an offline
            // room has already returned true above without sending; Photon's client hands
            // RaiseEvent to its peer to send.
            return Pun.StandIn.PhotonHost.Transmit(this, eventCode, customEventContent, raiseEventOptions ?? RaiseEventOptions.Default, sendOptions);
        }

        internal void SetDisconnectedCause(DisconnectCause cause) => DisconnectedCause = cause;

        internal void Dispatch<T>(Action<T> call) where T : class
        {
            foreach (object target in callbackTargets.ToArray())
            {
                if (!(target is T typed)) continue;
                if (target is UnityEngine.Object unityObject && !unityObject) continue;
                if (!callbackTargets.Contains(target)) continue;
                try { call(typed); }
                catch (Exception e) { UnityEngine.Debug.LogException(e); }
            }
        }

        internal void RaiseEventReceived(EventData data)
        {
            Dispatch<IOnEventCallback>(t => t.OnEvent(data));
            var handlers = EventReceived;
            if (handlers == null) return;
            foreach (Action<EventData> handler in handlers.GetInvocationList())
            {
                try { handler(data); }
                catch (Exception e) { UnityEngine.Debug.LogException(e); }
            }
        }

        internal void OnMasterChanged(Player newMaster) => Pun.PhotonNetwork.MasterChanged(newMaster);

        internal void ResetClient()
        {
            callbackTargets.RemoveAll(t => t is UnityEngine.Object o && !o);
            state = ClientState.PeerCreated;
            DisconnectedCause = DisconnectCause.None;
            Server = ServerConnection.NameServer;
            CurrentRoom = null;
            CurrentLobby = TypedLobby.Default;
            AuthValues = null;
            CloudRegion = null;
            PlayersOnMasterCount = PlayersInRoomsCount = RoomsCount = 0;
            LoadBalancingPeer.ResetStatistics();
            LocalPlayer.ChangeLocalID(-1);
            LocalPlayer.RoomReference = null;
            LocalPlayer.NickName = string.Empty;
            LocalPlayer.UserId = null;
            LocalPlayer.IsInactive = false;
            LocalPlayer.CustomProperties = new Hashtable();
        }
    }
}
