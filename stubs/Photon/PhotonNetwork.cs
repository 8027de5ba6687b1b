// Stand-in for Photon PUN 2's PhotonNetwork: connection and matchmaking flow (simulated server, delivered on the
// next engine frames), offline mode, the view registry, RPCs, instantiation, destruction and the room cache requests.
using System;

using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using ExitGames.Client.Photon;
using Photon.Pun.StandIn;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Photon.Pun
{
    internal sealed class InstantiateParameters
    {
        public string prefabName;
        public Vector3 position;
        public Quaternion rotation;
        public byte group;
        public object[] data;
        public int[] viewIDs;
        public Player creator;
        public int timestamp;
        public byte objLevelPrefix;
    }

    public static partial class PhotonNetwork
    {
        public const int MAX_VIEW_IDS = 1000;
        public const string CurrentSceneProperty = "curScn";

        // Read by the plug-in through reflection; stock PUN 2 internals.
        internal static Dictionary<string, int> rpcShortcuts = new Dictionary<string, int>();
        internal static bool isMessageQueueRunning = true;
        internal static bool loadingLevelAndPausedNetwork;
        internal static AsyncOperation _AsyncLevelLoadingOperation;
        internal static byte currentLevelPrefix;

        static readonly Dictionary<int, PhotonView> photonViewList = new Dictionary<int, PhotonView>();
        static readonly Dictionary<int, int> lastUsedSubId = new Dictionary<int, int>();
        static float levelLoadingProgress;
        static bool offlineMode;
        static Room offlineModeRoom;
        static bool automaticallySyncScene;
        static ServerSettings serverSettings;
        static int timestampBase;
        static int lastTimestamp = int.MinValue;
        static readonly List<Action> nextFrame = new List<Action>();
        static readonly List<Action> pausedIncoming = new List<Action>();

        public static LoadBalancingClient NetworkingClient { get; private set; }
        public static string GameVersion { get; set; }
        public static ConnectMethod ConnectMethod { get; private set; }
        public static PunLogLevel LogLevel { get; set; } = PunLogLevel.ErrorsOnly;
        public static bool EnableCloseConnection { get; set; }
        public static bool RunRpcCoroutines { get; set; } = true;
        public static int SendRate { get; set; } = 30;
        public static int SerializationRate { get; set; } = 10;
        public static IPunPrefabPool PrefabPool { get; set; } = new DefaultPool();

        static PhotonNetwork()
        {
            NetworkingClient = new LoadBalancingClient();
            HookEngine();
        }

        internal static void HookEngine()
        {
            UnityEngine.StandIn.Engine.BeforeFrame -= OnBeforeFrame;
            UnityEngine.StandIn.Engine.BeforeFrame += OnBeforeFrame;
            UnityEngine.StandIn.Engine.AfterFrame -= OnAfterFrame;
            UnityEngine.StandIn.Engine.AfterFrame += OnAfterFrame;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        /// <summary>
        /// Created on first use as a new instance with default values; PUN loads the
        /// PhotonServerSettings asset from Resources instead.
        /// </summary>
        public static ServerSettings PhotonServerSettings
        {
            get
            {
                if (!serverSettings) serverSettings = ScriptableObject.CreateInstance<ServerSettings>();
                return serverSettings;
            }
        }

        // ---------------------------------------------------------------- state

        public static bool OfflineMode
        {
            get => offlineMode;
            set
            {
                if (value == offlineMode) return;
                if (value && NetworkingClient.IsConnected)
                {
                    Debug.LogError("Can't start OFFLINE mode while connected!");
                    return;
                }
                offlineMode = value;
                if (offlineMode)
                {
                    NetworkingClient.LocalPlayer.ChangeLocalID(-1);
                    NetworkingClient.Dispatch<IConnectionCallbacks>(t => t.OnConnectedToMaster());
                }
                else
                {
                    bool wasInOfflineRoom = offlineModeRoom != null;
                    if (wasInOfflineRoom) LeftRoomCleanup();
                    offlineModeRoom = null;
                    NetworkingClient.CurrentRoom = null;
                    NetworkingClient.LocalPlayer.ChangeLocalID(-1);
                    NetworkingClient.LocalPlayer.RoomReference = null;
                    if (wasInOfflineRoom) NetworkingClient.Dispatch<IMatchmakingCallbacks>(t => t.OnLeftRoom());
                }
            }
        }

        public static bool IsMessageQueueRunning
        {
            get => isMessageQueueRunning;
            set
            {
                isMessageQueueRunning = value;
                if (value) FlushPausedIncoming();
            }
        }

        public static ClientState NetworkClientState
        {
            get
            {
                if (offlineMode) return offlineModeRoom != null ? ClientState.Joined : ClientState.ConnectedToMasterServer;
                return NetworkingClient.State;
            }
        }

        public static bool IsConnected => offlineMode || NetworkingClient.IsConnected;
        public static bool IsConnectedAndReady => offlineMode || NetworkingClient.IsConnectedAndReady;
        public static bool InRoom => NetworkClientState == ClientState.Joined;
        public static bool InLobby => NetworkingClient.InLobby;
        public static Room CurrentRoom => offlineMode ? offlineModeRoom : NetworkingClient.CurrentRoom;
        public static Player LocalPlayer => NetworkingClient.LocalPlayer;

        public static AuthenticationValues AuthValues
        {
            get => NetworkingClient.AuthValues;
            set => NetworkingClient.AuthValues = value;
        }

        public static bool IsMasterClient
        {
            get
            {
                if (offlineMode) return true;
                Room room = NetworkingClient.CurrentRoom;
                return room != null && room.MasterClientId == LocalPlayer.ActorNumber;
            }
        }

        public static Player MasterClient
        {
            get
            {
                if (offlineMode) return LocalPlayer;
                Room room = NetworkingClient.CurrentRoom;
                return room?.GetPlayer(room.MasterClientId);
            }
        }

        public static Player[] PlayerList
        {
            get
            {
                Room room = CurrentRoom;
                return room == null ? new Player[0] : room.Players.Values.OrderBy(p => p.ActorNumber).ToArray();
            }
        }

        /// <summary>Monotonic server time in ms, from the engine's simulated Time.realtimeSinceStartup.</summary>
        public static int ServerTimestamp
        {
            get
            {
                // Built from the engine clock plus a base that only grows, so a backwards step is
                // absorbed and the value never decreases; PUN takes this from the server's clock
                // instead.
                int now = unchecked(timestampBase + (int)(UnityEngine.Time.realtimeSinceStartupAsDouble * 1000.0));
                if (lastTimestamp != int.MinValue && now - lastTimestamp < 0)
                {
                    timestampBase = unchecked(timestampBase + (lastTimestamp - now));
                    now = lastTimestamp;
                }
                lastTimestamp = now;
                return now;
            }
        }

        public static float LevelLoadingProgress
        {
            get
            {
                if (_AsyncLevelLoadingOperation != null) levelLoadingProgress = _AsyncLevelLoadingOperation.progress;
                else if (levelLoadingProgress > 0.7f) levelLoadingProgress = 1;
                return levelLoadingProgress;
            }
        }

        /// <summary>
        /// Returns RoundTripTime as stored, which stays 0 unless the host sets it, since no pings
        /// are measured in this stub.
        /// </summary>
        public static int GetPing() => NetworkingClient.LoadBalancingPeer.RoundTripTime;

        // ---------------------------------------------------------------- frames

        internal static void Schedule(Action action) => nextFrame.Add(action);

        static void OnBeforeFrame()
        {
            if (nextFrame.Count > 0)
            {
                Action[] run = nextFrame.ToArray();
                nextFrame.Clear();
                foreach (Action action in run)
                {
                    try { action(); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
            if (isMessageQueueRunning) FlushPausedIncoming();
        }

        static void OnAfterFrame() => NetworkingClient.LoadBalancingPeer.SendOutgoingCommands();

        /// <summary>Runs an incoming message now, or keeps it until IsMessageQueueRunning is true again.</summary>
        internal static void Incoming(Action dispatch)
        {
            if (!isMessageQueueRunning)
            {
                pausedIncoming.Add(dispatch);
                NetworkingClient.LoadBalancingPeer.QueuedIncomingCommands = pausedIncoming.Count;
                return;
            }
            try { dispatch(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        static void FlushPausedIncoming()
        {
            while (isMessageQueueRunning && pausedIncoming.Count > 0)
            {
                Action next = pausedIncoming[0];
                pausedIncoming.RemoveAt(0);
                NetworkingClient.LoadBalancingPeer.QueuedIncomingCommands = pausedIncoming.Count;
                try { next(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal static void ResetState()
        {
            offlineMode = false;
            offlineModeRoom = null;
            photonViewList.Clear();
            lastUsedSubId.Clear();
            nextFrame.Clear();
            pausedIncoming.Clear();
            rpcShortcuts.Clear();
            isMessageQueueRunning = true;
            loadingLevelAndPausedNetwork = false;
            _AsyncLevelLoadingOperation = null;
            levelLoadingProgress = 0;
            currentLevelPrefix = 0;
            automaticallySyncScene = false;
            GameVersion = null;
            ConnectMethod = ConnectMethod.NotCalled;
            LogLevel = PunLogLevel.ErrorsOnly;
            EnableCloseConnection = false;
            RunRpcCoroutines = true;
            SendRate = 30;
            SerializationRate = 10;
            PrefabPool = new DefaultPool();
            if (serverSettings) serverSettings.RpcList.Clear();
            NetworkingClient.ResetClient();
            HookEngine();
        }

        // ---------------------------------------------------------------- callbacks

        public static void AddCallbackTarget(object target)
        {
            if (target is PhotonView) return;
            NetworkingClient.AddCallbackTarget(target);
        }

        public static void RemoveCallbackTarget(object target)
        {
            if (target is PhotonView || NetworkingClient == null) return;
            NetworkingClient.RemoveCallbackTarget(target);
        }

        // ---------------------------------------------------------------- connection and matchmaking

        /// <summary>Starts connecting; at the next frame the client is ConnectedToMasterServer (OnConnected, OnConnectedToMaster).</summary>
        public static bool ConnectUsingSettings()
        {
            if (NetworkingClient.LoadBalancingPeer.PeerState != PeerStateValue.Disconnected)
            {
                Debug.LogWarning("ConnectUsingSettings() failed. Can only connect while in state 'Disconnected'. Current state: " + NetworkingClient.LoadBalancingPeer.PeerState);
                return false;
            }
            if (offlineMode)
            {
                OfflineMode = false;
                Debug.LogWarning("ConnectUsingSettings() disabled the offline mode. No longer offline.");
            }
            ConnectMethod = ConnectMethod.ConnectToBest;
            // No name server is contacted: on the next frame the client lands on the master in the
            // fixed region, or in "eu" when none is set, where PUN would connect to the name
            // server and pick a region by ping when none is fixed.
            return StartConnecting(PhotonServerSettings.AppSettings.FixedRegion);
        }

        static bool StartConnecting(string region)
        {
            NetworkingClient.AppVersion = GameVersion;
            NetworkingClient.SetDisconnectedCause(DisconnectCause.None);
            NetworkingClient.State = ClientState.ConnectingToNameServer;
            Schedule(() =>
            {
                if (NetworkingClient.State != ClientState.ConnectingToNameServer) return;
                ArriveOnMaster(string.IsNullOrEmpty(region) ? "eu" : region);
            });
            return true;
        }

        internal static void ArriveOnMaster(string region)
        {
            NetworkingClient.CloudRegion = region;
            NetworkingClient.State = ClientState.Authenticating;
            NetworkingClient.Server = ServerConnection.MasterServer;
            // Without a user id from AuthValues one is made here from a new Guid; with Photon the
            // server assigns it.
            if (string.IsNullOrEmpty(LocalPlayer.UserId))
                LocalPlayer.UserId = !string.IsNullOrEmpty(AuthValues?.UserId) ? AuthValues.UserId : Guid.NewGuid().ToString();
            NetworkingClient.State = ClientState.ConnectedToMasterServer;
            NetworkingClient.Dispatch<IConnectionCallbacks>(t => t.OnConnected());
            NetworkingClient.Dispatch<IConnectionCallbacks>(t => t.OnConnectedToMaster());
        }

        public static void Disconnect()
        {
            if (offlineMode)
            {
                OfflineMode = false;
                NetworkingClient.State = ClientState.Disconnecting;
                NetworkingClient.State = ClientState.Disconnected;
                NetworkingClient.Dispatch<IConnectionCallbacks>(t => t.OnDisconnected(DisconnectCause.DisconnectByClientLogic));
                return;
            }
            // Online, the whole disconnect, callbacks included, runs inside this call here,
            // whereas PUN's OnDisconnected arrives later, once the peer reports the connection
            // closed.
            DisconnectInternal(DisconnectCause.DisconnectByClientLogic);
        }

        internal static void DisconnectInternal(DisconnectCause cause)
        {
            if (NetworkingClient.State == ClientState.Disconnected || NetworkingClient.State == ClientState.PeerCreated) return;
            bool wasInRoom = NetworkingClient.CurrentRoom != null;
            NetworkingClient.State = ClientState.Disconnecting;
            if (wasInRoom) LeaveRoomState();
            NetworkingClient.SetDisconnectedCause(cause);
            NetworkingClient.Server = ServerConnection.NameServer;
            NetworkingClient.State = ClientState.Disconnected;
            if (wasInRoom) NetworkingClient.Dispatch<IMatchmakingCallbacks>(t => t.OnLeftRoom());
            NetworkingClient.Dispatch<IConnectionCallbacks>(t => t.OnDisconnected(cause));
        }

        public static bool JoinLobby() => JoinLobby(null);

        /// <summary>At the next frame: JoinedLobby, OnJoinedLobby, then OnRoomListUpdate with PhotonHost.PublicRooms.</summary>
        public static bool JoinLobby(TypedLobby typedLobby)
        {
            if (offlineMode || !NetworkingClient.IsConnectedAndReady || NetworkingClient.Server != ServerConnection.MasterServer || NetworkingClient.InRoom)
            {
                Debug.LogError("JoinLobby() failed. Can only join lobby when connected to master server");
                return false;
            }
            NetworkingClient.State = ClientState.JoiningLobby;
            Schedule(() =>
            {
                if (NetworkingClient.State != ClientState.JoiningLobby) return;
                NetworkingClient.CurrentLobby = typedLobby ?? TypedLobby.Default;
                NetworkingClient.State = ClientState.JoinedLobby;
                NetworkingClient.Dispatch<ILobbyCallbacks>(t => t.OnJoinedLobby());
                PhotonHost.PublishRoomList();
            });
            return true;
        }

        public static bool LeaveLobby()
        {
            if (!NetworkingClient.InLobby) return false;
            // The lobby is left at once, with OnLeftLobby called inside this call; PUN sends a
            // leave request and calls OnLeftLobby when the server answers.
            NetworkingClient.State = ClientState.ConnectedToMasterServer;
            NetworkingClient.CurrentLobby = TypedLobby.Default;
            NetworkingClient.Dispatch<ILobbyCallbacks>(t => t.OnLeftLobby());
            return true;
        }

        static bool CanMatchmake(string operation)
        {
            if (NetworkingClient.Server == ServerConnection.MasterServer && NetworkingClient.IsConnectedAndReady && !NetworkingClient.InRoom) return true;
            Debug.LogError(operation + " failed. Client is on " + NetworkingClient.Server + " (must be Master Server for matchmaking)" +
                (NetworkingClient.IsConnectedAndReady ? " and ready" : " but not ready for operations (State: " + NetworkingClient.State + ")") +
                ". Wait for callback: OnJoinedLobby or OnConnectedToMaster.");
            return false;
        }

        public static bool CreateRoom(string roomName, RoomOptions roomOptions = null, TypedLobby typedLobby = null, string[] expectedUsers = null)
        {
            if (offlineMode)
            {
                if (offlineModeRoom != null)
                {
                    Debug.LogError("CreateRoom failed. In offline mode you still have to leave a room to enter another.");
                    return false;
                }
                EnterOfflineRoom(roomName, roomOptions, true);
                return true;
            }
            if (!CanMatchmake("CreateRoom")) return false;
            // typedLobby and expectedUsers are ignored here; PUN sends them with the create
            // request, so the room is listed in that lobby and slots are held for those users.
            NetworkingClient.State = ClientState.Joining;
            Schedule(() =>
            {
                if (NetworkingClient.State != ClientState.Joining) return;
                // An empty name gets a Guid here; in PUN the server chooses the name.
                string name = string.IsNullOrEmpty(roomName) ? Guid.NewGuid().ToString() : roomName;
                if (PhotonHost.FindPublicRoom(name) != null)
                {
                    NetworkingClient.State = ClientState.ConnectedToMasterServer;
                    NetworkingClient.Dispatch<IMatchmakingCallbacks>(t => t.OnCreateRoomFailed(ErrorCode.GameIdAlreadyExists, "A game with the specified id already exist."));
                    return;
                }
                PhotonHost.EnterRoom(new Room(name, roomOptions ?? new RoomOptions()), null, null, true);
            });
            return true;
        }

        public static bool JoinRoom(string roomName, string[] expectedUsers = null)
        {
            if (offlineMode)
            {
                if (offlineModeRoom != null)
                {
                    Debug.LogError("JoinRoom failed. In offline mode you still have to leave a room to enter another.");
                    return false;
                }
                EnterOfflineRoom(roomName, null, true);
                return true;
            }
            if (!CanMatchmake("JoinRoom")) return false;
            if (string.IsNullOrEmpty(roomName))
            {
                Debug.LogError("JoinRoom failed. A roomname is required. If you don't know one, how will you join?");
                return false;
            }
            // expectedUsers is ignored here, unlike PUN, which sends it with the join request to
            // reserve slots.
            NetworkingClient.State = ClientState.Joining;
            Schedule(() =>
            {
                if (NetworkingClient.State != ClientState.Joining) return;
                PhotonHost.JoinListedRoom(roomName, null, false);
            });
            return true;
        }

        /// <summary>Leaves the room: offline at once, online at the next frame (OnLeftRoom, then OnConnectedToMaster).</summary>
        public static bool LeaveRoom(bool becomeInactive = true)
        {
            if (offlineMode)
            {
                if (offlineModeRoom == null) return false;
                LeftRoomCleanup();
                offlineModeRoom = null;
                NetworkingClient.CurrentRoom = null;
                NetworkingClient.LocalPlayer.ChangeLocalID(-1);
                NetworkingClient.LocalPlayer.RoomReference = null;
                NetworkingClient.Dispatch<IMatchmakingCallbacks>(t => t.OnLeftRoom());
                NetworkingClient.Dispatch<IConnectionCallbacks>(t => t.OnConnectedToMaster());
                return true;
            }
            if (NetworkingClient.CurrentRoom == null)
            {
                Debug.LogWarning("PhotonNetwork.CurrentRoom is null. You don't have to call LeaveRoom() when you're not in one. State: " + NetworkClientState);
                return false;
            }
            // becomeInactive is ignored here; in PUN it asks the server to keep the player in the
            // room as inactive so it can rejoin.
            NetworkingClient.State = ClientState.Leaving;
            Schedule(() =>
            {
                if (NetworkingClient.State != ClientState.Leaving) return;
                LeaveRoomNow(true);
            });
            return true;
        }

        /// <summary>Leaves the current online room at once; with callbacks: OnLeftRoom then OnConnectedToMaster.</summary>
        internal static void LeaveRoomNow(bool callbacks)
        {
            if (NetworkingClient.CurrentRoom == null) return;
            LeaveRoomState();
            NetworkingClient.State = ClientState.ConnectedToMasterServer;
            if (!callbacks) return;
            NetworkingClient.Dispatch<IMatchmakingCallbacks>(t => t.OnLeftRoom());
            NetworkingClient.Dispatch<IConnectionCallbacks>(t => t.OnConnectedToMaster());
        }

        static void LeaveRoomState()
        {
            LeftRoomCleanup();
            PhotonHost.ForgetRoom();
            NetworkingClient.CurrentRoom = null;
            NetworkingClient.Server = ServerConnection.MasterServer;
            LocalPlayer.ChangeLocalID(-1);
            LocalPlayer.RoomReference = null;
            LocalPlayer.IsInactive = false;
        }

        static void EnterOfflineRoom(string roomName, RoomOptions roomOptions, bool createdRoom)
        {
            offlineModeRoom = new Room(string.IsNullOrEmpty(roomName) ? "offline room" : roomName, roomOptions, true);
            NetworkingClient.LocalPlayer.ChangeLocalID(1);
            offlineModeRoom.SetMasterClientId(1);
            offlineModeRoom.AddPlayer(LocalPlayer);
            offlineModeRoom.LoadBalancingClient = NetworkingClient;
            NetworkingClient.CurrentRoom = offlineModeRoom;
            SetLevelInPropsIfSynced(SceneManager.GetActiveScene().name);
            if (createdRoom) NetworkingClient.Dispatch<IMatchmakingCallbacks>(t => t.OnCreatedRoom());
            NetworkingClient.Dispatch<IMatchmakingCallbacks>(t => t.OnJoinedRoom());
        }

        /// <summary>Destroys runtime-instantiated objects (when the room cleans up) and resets scene views' owners.</summary>
        static void LeftRoomCleanup()
        {
            Room room = CurrentRoom;
            if (room == null || !(room.AutoCleanUp || room.IsOffline)) return;
            var instantiated = new HashSet<GameObject>();
            foreach (PhotonView view in photonViewList.Values.ToArray())
            {
                if (!view) continue;
                if (view.isRuntimeInstantiated) instantiated.Add(view.gameObject);
                else view.ResetOwner();
            }
            foreach (GameObject go in instantiated) RemoveInstantiatedGO(go, true);
            lastUsedSubId.Clear();
        }

        public static bool SetMasterClient(Player masterClientPlayer)
        {
            if (!InRoom || !IsMasterClient || offlineMode) return false;
            return CurrentRoom.SetMasterClient(masterClientPlayer);
        }

        internal static void MasterChanged(Player newMaster)
        {
            NetworkingClient.Dispatch<IInRoomCallbacks>(t => t.OnMasterClientSwitched(newMaster));
            if (IsMasterClient) SetLevelInPropsIfSynced(SceneManager.GetActiveScene().name);
        }

        /// <summary>Not in stock PUN 2 (the game's PUN has it): opens or closes the current room.</summary>
        public static void SetRoomOpen(bool open)
        {
            Room room = CurrentRoom;
            if (room != null) room.IsOpen = open;
        }

        // ---------------------------------------------------------------- scenes

        static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (loadingLevelAndPausedNetwork)
            {
                if (_AsyncLevelLoadingOperation != null) levelLoadingProgress = 1;
                _AsyncLevelLoadingOperation = null;
                loadingLevelAndPausedNetwork = false;
                IsMessageQueueRunning = true;
            }
            else SetLevelInPropsIfSynced(SceneManager.GetActiveScene().name);
        }

        internal static void SetLevelInPropsIfSynced(string levelName)
        {
            if (!automaticallySyncScene || !IsMasterClient || CurrentRoom == null || string.IsNullOrEmpty(levelName)) return;
            if (CurrentRoom.CustomProperties[CurrentSceneProperty] as string == levelName) return;
            CurrentRoom.SetCustomProperties(new Hashtable { { CurrentSceneProperty, levelName } });
        }

        // ---------------------------------------------------------------- view registry

        /// <summary>All registered views (a snapshot).</summary>
        public static IEnumerable<PhotonView> PhotonViewCollection => photonViewList.Values.ToArray();

        public static PhotonView GetPhotonView(int viewID)
        {
            photonViewList.TryGetValue(viewID, out PhotonView result);
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RegisterPhotonView(PhotonView netView)
        {
            if (netView.ViewID == 0)
            {
                Debug.Log("PhotonView register is ignored, because viewID is 0. No id assigned yet to: " + netView);
                return;
            }
            if (photonViewList.TryGetValue(netView.ViewID, out PhotonView listedView))
            {
                if (listedView == netView) return;
                if (listedView)
                {
                    Debug.LogError(string.Format("PhotonView ID duplicate found: {0}. New: {1} old: {2}. Maybe one wasn't destroyed on scene load?! Check for 'DontDestroyOnLoad'. Destroying old entry, adding new.", netView.ViewID, netView, listedView));
                    RemoveInstantiatedGO(listedView.gameObject, true);
                }
                photonViewList.Remove(netView.ViewID);
            }
            photonViewList.Add(netView.ViewID, netView);
            netView.removedFromLocalViewList = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool LocalCleanPhotonView(PhotonView view)
        {
            view.removedFromLocalViewList = true;
            if (!photonViewList.TryGetValue(view.ViewID, out PhotonView listed) || !ReferenceEquals(listed, view)) return false;
            return photonViewList.Remove(view.ViewID);
        }

        /// <summary>A free view id in the range of <paramref name="ownerId"/> (0 = room objects).</summary>
        public static int AllocateViewID(int ownerId)
        {
            if (ownerId < 0) ownerId = 0;
            lastUsedSubId.TryGetValue(ownerId, out int subId);
            for (int i = 1; i < MAX_VIEW_IDS; i++)
            {
                subId = (subId + 1) % MAX_VIEW_IDS;
                if (subId == 0) continue;
                int viewId = subId + ownerId * MAX_VIEW_IDS;
                if (!photonViewList.ContainsKey(viewId))
                {
                    lastUsedSubId[ownerId] = subId;
                    return viewId;
                }
            }
            throw new Exception(string.Format("AllocateViewID() failed. The room (user {0}) is out of 'room' viewIDs. It seems all available are in use.", ownerId));
        }

        // ---------------------------------------------------------------- events

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!offlineMode && !InRoom)
            {
                Debug.LogWarning("RaiseEvent(" + eventCode + ") failed. Your event is not being sent! Check if your are in a Room");
                return false;
            }
            if (eventCode >= 200)
            {
                Debug.LogWarning("RaiseEvent(" + eventCode + ") failed. Your event is not being sent! Event codes 200 and above are reserved for PUN internally.");
                return false;
            }
            return RaiseEventInternal(eventCode, eventContent, raiseEventOptions, sendOptions);
        }

        /// <summary>Every PUN send goes through here. True means queued to the server.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool RaiseEventInternal(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (raiseEventOptions == null) raiseEventOptions = RaiseEventOptions.Default;
            if (offlineMode)
            {
                // Offline, the event comes back to this client on the next frame here, also for
                // the master client or an explicit target list that holds it; PUN's offline mode
                // hands it to the event handlers during this call and only for ReceiverGroup.All.
                bool toSelf = raiseEventOptions.Receivers == ReceiverGroup.All || raiseEventOptions.Receivers == ReceiverGroup.MasterClient ||
                    raiseEventOptions.TargetActors != null && raiseEventOptions.TargetActors.Contains(LocalPlayer.ActorNumber);
                if (toSelf && eventCode < 200 && raiseEventOptions.CachingOption != EventCaching.RemoveFromRoomCache)
                {
                    int sender = LocalPlayer.ActorNumber;
                    Schedule(() => DeliverEvent(sender, eventCode, eventContent));
                }
                return true;
            }
            return NetworkingClient.OpRaiseEvent(eventCode, eventContent, raiseEventOptions, sendOptions);
        }

        /// <summary>Sends the owner list of views (event 212) to one actor, or to all others when targetActor is -1.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void OwnershipUpdate(int[] viewOwnerPairs, int targetActor = -1)
        {
            var options = targetActor == -1 ? new RaiseEventOptions() : new RaiseEventOptions { TargetActors = new[] { targetActor } };
            RaiseEventInternal(PunEvent.OwnershipUpdate, viewOwnerPairs, options, SendOptions.SendReliable);
        }

        static void HandleOwnershipRequest(PhotonView view, Player requester)
        {
            if (!view || requester == null) return;
            switch (view.OwnershipTransfer)
            {
                case OwnershipOption.Takeover:
                    view.SetOwnerInternal(requester.ActorNumber);
                    break;
                case OwnershipOption.Request:
                    if (view.IsMine) NetworkingClient.Dispatch<IPunOwnershipCallbacks>(t => t.OnOwnershipRequest(view, requester));
                    break;
            }
        }

        /// <summary>Handles an event that arrived from another actor: PUN's own codes first, then the callbacks.</summary>
        internal static void DeliverEvent(int senderActor, byte code, object content)
        {
            Player sender = CurrentRoom?.GetPlayer(senderActor);
            var data = new EventData { Code = code, Sender = senderActor, CustomData = content };
            NetworkingClient.LoadBalancingPeer.BytesIn += PhotonPeer.EstimateSize(content) + 12;
            try
            {
                // Only these PUN codes are acted on here; PUN itself also handles others, such as
                // the view serialization updates, which in this stub reach only the event
                // callbacks.
                switch (code)
                {
                    case PunEvent.RPC:
                        ExecuteRpc(content as Hashtable, sender);
                        break;
                    case PunEvent.Instantiation:
                        if (content is Hashtable instantiation && sender != null) DoInstantiate(instantiation, sender);
                        break;
                    case PunEvent.Destroy:
                        if (content is Hashtable destroy && destroy[(byte)0] is int destroyId)
                        {
                            PhotonView view = GetPhotonView(destroyId);
                            if (view) RemoveInstantiatedGO(view.gameObject, true);
                        }
                        break;
                    case PunEvent.DestroyPlayer:
                        if (content is Hashtable destroyPlayer && destroyPlayer[(byte)0] is int actor)
                            DestroyPlayerObjects(actor, true);
                        break;
                    case PunEvent.OwnershipRequest:
                        if (content is int[] request && request.Length >= 2) HandleOwnershipRequest(GetPhotonView(request[0]), sender);
                        break;
                    case PunEvent.OwnershipTransfer:
                        if (content is int[] transfer && transfer.Length >= 2) GetPhotonView(transfer[0])?.SetOwnerInternal(transfer[1]);
                        break;
                    case PunEvent.OwnershipUpdate:
                        if (content is int[] pairs)
                            for (int i = 0; i + 1 < pairs.Length; i += 2)
                            {
                                PhotonView view = GetPhotonView(pairs[i]);
                                if (view) view.SetOwnerInternal(pairs[i + 1]);
                            }
                        break;
                }
            }
            catch (Exception e) { Debug.LogException(e is TargetInvocationException t && t.InnerException != null ? t.InnerException : e); }
            NetworkingClient.RaiseEventReceived(data);
        }

        // ---------------------------------------------------------------- RPC

        internal static void RPC(PhotonView view, string methodName, RpcTarget target, bool encrypt, params object[] parameters)
        {
            if (string.IsNullOrEmpty(methodName))
            {
                Debug.LogError("RPC method name cannot be null or empty.");
                return;
            }
            // Outside a room PUN logs an error and drops the RPC; this stub instead runs the
            // targets that include this client locally, with no buffering.
            if (CurrentRoom == null)
            {
                // Not in a room (single player): targets that include this client run here, nothing is sent.
                if (target == RpcTarget.All || target == RpcTarget.AllBuffered || target == RpcTarget.AllViaServer ||
                    target == RpcTarget.AllBufferedViaServer || target == RpcTarget.MasterClient)
                    ExecuteRpc(view, methodName, parameters, LocalPlayer, ServerTimestamp);
                return;
            }
            RPC(view, methodName, target, null, encrypt, parameters);
        }

        internal static void RPC(PhotonView view, string methodName, Player targetPlayer, bool encrypt, params object[] parameters)
        {
            if (string.IsNullOrEmpty(methodName))
            {
                Debug.LogError("RPC method name cannot be null or empty.");
                return;
            }
            if (targetPlayer == null)
            {
                Debug.LogError("RPC can't be sent to target Player being null! Did not send \"" + methodName + "\" call.");
                return;
            }
            if (CurrentRoom == null)
            {
                // PUN drops this too when not in a room; the stub runs it only when the target is
                // the local player.
                if (targetPlayer.IsLocal) ExecuteRpc(view, methodName, parameters, LocalPlayer, ServerTimestamp);
                return;
            }
            RPC(view, methodName, RpcTarget.Others, targetPlayer, encrypt, parameters);
        }

        static void RPC(PhotonView view, string methodName, RpcTarget target, Player player, bool encrypt, object[] parameters)
        {
            if (view.ViewID < 1)
                Debug.LogError("Illegal view ID:" + view.ViewID + " method: " + methodName + " GO:" + view.gameObject.name);
            int timestamp = ServerTimestamp;
            var rpcEvent = new Hashtable();
            rpcEvent[(byte)0] = view.ViewID;
            if (view.Prefix > 0) rpcEvent[(byte)1] = (short)view.Prefix;
            rpcEvent[(byte)2] = timestamp;
            if (rpcShortcuts.TryGetValue(methodName, out int shortcut)) rpcEvent[(byte)5] = (byte)shortcut;
            else rpcEvent[(byte)3] = methodName;
            if (parameters != null && parameters.Length > 0) rpcEvent[(byte)4] = parameters;
            var sendOptions = new SendOptions { Reliability = true, Encrypt = encrypt };

            if (player != null)
            {
                if (LocalPlayer.ActorNumber == player.ActorNumber) ExecuteRpc(view, methodName, parameters, LocalPlayer, timestamp);
                else RaiseEventInternal(PunEvent.RPC, rpcEvent, new RaiseEventOptions { TargetActors = new[] { player.ActorNumber } }, sendOptions);
                return;
            }

            switch (target)
            {
                case RpcTarget.All:
                    RaiseEventInternal(PunEvent.RPC, rpcEvent, new RaiseEventOptions { InterestGroup = view.Group }, sendOptions);
                    ExecuteRpc(view, methodName, parameters, LocalPlayer, timestamp);
                    break;
                case RpcTarget.Others:
                    RaiseEventInternal(PunEvent.RPC, rpcEvent, new RaiseEventOptions { InterestGroup = view.Group }, sendOptions);
                    break;
                case RpcTarget.AllBuffered:
                    RaiseEventInternal(PunEvent.RPC, rpcEvent, new RaiseEventOptions { CachingOption = EventCaching.AddToRoomCache }, sendOptions);
                    ExecuteRpc(view, methodName, parameters, LocalPlayer, timestamp);
                    break;
                case RpcTarget.OthersBuffered:
                    RaiseEventInternal(PunEvent.RPC, rpcEvent, new RaiseEventOptions { CachingOption = EventCaching.AddToRoomCache }, sendOptions);
                    break;
                case RpcTarget.MasterClient:
                    if (IsMasterClient) ExecuteRpc(view, methodName, parameters, LocalPlayer, timestamp);
                    else RaiseEventInternal(PunEvent.RPC, rpcEvent, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, sendOptions);
                    break;
                case RpcTarget.AllViaServer:
                    RaiseEventInternal(PunEvent.RPC, rpcEvent, new RaiseEventOptions { InterestGroup = view.Group, Receivers = ReceiverGroup.All }, sendOptions);
                    ExecuteRpc(view, methodName, parameters, LocalPlayer, timestamp);
                    break;
                case RpcTarget.AllBufferedViaServer:
                    RaiseEventInternal(PunEvent.RPC, rpcEvent, new RaiseEventOptions { InterestGroup = view.Group, Receivers = ReceiverGroup.All, CachingOption = EventCaching.AddToRoomCache }, sendOptions);
                    ExecuteRpc(view, methodName, parameters, LocalPlayer, timestamp);
                    break;
                default:
                    Debug.LogError("Unsupported target enum: " + target);
                    break;
            }
        }

        /// <summary>Runs an RPC that arrived as PUN's Hashtable (key 0 view, 1 prefix, 2 time, 3 name / 5 shortcut, 4 args).</summary>
        internal static void ExecuteRpc(Hashtable rpcData, Player sender)
        {
            if (rpcData == null || !(rpcData[(byte)0] is int netViewID))
            {
                Debug.LogError("Malformed RPC; this should never occur. Content: " + SupportClass.DictionaryToString(rpcData));
                return;
            }
            int otherSidePrefix = rpcData[(byte)1] is short prefix ? prefix : 0;
            string inMethodName;
            if (rpcData.ContainsKey((byte)5))
            {
                int index = Convert.ToInt32(rpcData[(byte)5]);
                List<string> list = PhotonServerSettings.RpcList;
                if (index < 0 || index >= list.Count)
                {
                    Debug.LogError("Could not find RPC with index: " + index + ". Going to ignore! Check PhotonServerSettings.RpcList");
                    return;
                }
                inMethodName = list[index];
            }
            else inMethodName = rpcData[(byte)3] as string;
            object[] arguments = rpcData[(byte)4] as object[];
            PhotonView view = GetPhotonView(netViewID);
            if (!view)
            {
                Debug.LogWarning("Received RPC \"" + inMethodName + "\" for viewID " + netViewID + " but this PhotonView does not exist! Was remote PV. Remote called. By: " + sender);
                return;
            }
            if (view.Prefix != otherSidePrefix)
            {
                Debug.LogError("Received RPC \"" + inMethodName + "\" on viewID " + netViewID + " with a prefix of " + otherSidePrefix + ", our prefix is " + view.Prefix + ". The RPC has been ignored.");
                return;
            }
            if (string.IsNullOrEmpty(inMethodName))
            {
                Debug.LogError("Malformed RPC; this should never occur. Content: " + SupportClass.DictionaryToString(rpcData));
                return;
            }
            int timestamp = rpcData[(byte)2] is int ts ? ts : ServerTimestamp;
            ExecuteRpc(view, inMethodName, arguments, sender, timestamp);
        }

        static readonly Dictionary<Type, MethodInfo[]> rpcMethodCache = new Dictionary<Type, MethodInfo[]>();

        static MethodInfo[] RpcMethods(Type type)
        {
            if (!rpcMethodCache.TryGetValue(type, out MethodInfo[] methods))
            {
                methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .Where(m => m.IsDefined(typeof(PunRPC), true)).ToArray();
                rpcMethodCache[type] = methods;
            }
            return methods;
        }

        /// <summary>Calls every [PunRPC] method of that name on the view's GameObject whose parameters fit, adding the
        /// PhotonMessageInfo when the method declares it last. Exceptions of the method propagate (unwrapped).</summary>
        internal static void ExecuteRpc(PhotonView view, string methodName, object[] arguments, Player sender, int timestamp)
        {
            if (!view) return;
            var info = new PhotonMessageInfo(sender, timestamp, view);
            int receivers = 0, found = 0;
            foreach (MonoBehaviour behaviour in view.RpcMonoBehaviours)
            {
                if (!behaviour) continue;
                foreach (MethodInfo method in RpcMethods(behaviour.GetType()))
                {
                    if (method.Name != methodName) continue;
                    found++;
                    object[] call = MatchArguments(method, arguments, info);
                    if (call == null) continue;
                    receivers++;
                    object result;
                    try { result = method.Invoke(behaviour, call); }
                    catch (TargetInvocationException e) when (e.InnerException != null)
                    {
                        ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                        throw;
                    }
                    if (RunRpcCoroutines && result is System.Collections.IEnumerator routine) behaviour.StartCoroutine(routine);
                }
            }
            if (receivers == 1) return;
            string argText = arguments == null ? "" : string.Join(", ", arguments.Select(a => a?.GetType().Name ?? "null"));
            if (receivers == 0)
            {
                if (found == 0)
                    Debug.LogError(string.Format("RPC method '{0}({2})' not found on object with PhotonView {1}. Implement as non-static. Apply [PunRPC]. Components on children are not found. Return type must be void or IEnumerator (if you enable RunRpcCoroutines). RPCs are a one-way message.", methodName, view.ViewID, argText));
                else
                    Debug.LogError(string.Format("RPC method '{0}' found on object with PhotonView {1} but has wrong parameters. Implement as '{0}({2})'. PhotonMessageInfo is optional as final parameter.", methodName, view.ViewID, argText));
            }
            else
                Debug.LogError(string.Format("RPC method '{0}({2})' found {1}x on object with PhotonView {3}. Only one component should implement it.", methodName, receivers, argText, view.ViewID));
        }

        static object[] MatchArguments(MethodInfo method, object[] arguments, PhotonMessageInfo info)
        {
            ParameterInfo[] parameters = method.GetParameters();
            if (arguments == null || arguments.Length == 0)
            {
                if (parameters.Length == 0) return Array.Empty<object>();
                if (parameters.Length == 1 && parameters[0].ParameterType == typeof(PhotonMessageInfo)) return new object[] { info };
                return null;
            }
            if (parameters.Length == arguments.Length)
                return TypesMatch(parameters, arguments) ? Converted(parameters, arguments, arguments.Length) : null;
            if (parameters.Length == arguments.Length + 1)
            {
                if (parameters[parameters.Length - 1].ParameterType != typeof(PhotonMessageInfo) || !TypesMatch(parameters, arguments)) return null;
                object[] withInfo = Converted(parameters, arguments, arguments.Length + 1);
                withInfo[arguments.Length] = info;
                return withInfo;
            }
            if (parameters.Length == 1 && parameters[0].ParameterType.IsArray) return new object[] { arguments };
            return null;
        }

        static bool TypesMatch(ParameterInfo[] parameters, object[] arguments)
        {
            for (int i = 0; i < arguments.Length; i++)
            {
                Type type = parameters[i].ParameterType;
                Type given = arguments[i]?.GetType();
                if (given == null)
                {
                    if (type.IsValueType && Nullable.GetUnderlyingType(type) == null) return false;
                    continue;
                }
                if (!type.IsAssignableFrom(given) && !(type.IsEnum && Enum.GetUnderlyingType(type).IsAssignableFrom(given))) return false;
            }
            return true;
        }

        static object[] Converted(ParameterInfo[] parameters, object[] arguments, int length)
        {
            bool needsCopy = length != arguments.Length;
            for (int i = 0; i < arguments.Length && !needsCopy; i++)
                if (arguments[i] != null && parameters[i].ParameterType.IsEnum && !parameters[i].ParameterType.IsInstanceOfType(arguments[i])) needsCopy = true;
            if (!needsCopy) return arguments;
            var result = new object[length];
            for (int i = 0; i < arguments.Length; i++)
            {
                Type type = parameters[i].ParameterType;
                result[i] = arguments[i] != null && type.IsEnum && !type.IsInstanceOfType(arguments[i]) ? Enum.ToObject(type, arguments[i]) : arguments[i];
            }
            return result;
        }

        /// <summary>Removes the room-cached RPCs matching view id and/or method name (and sender actors).
        /// True when the removal request was queued.</summary>
        public static bool RemoveBufferedRPCs(int viewId = 0, string methodName = null, int[] callersActorNumbers = null)
        {
            var filter = new Hashtable(2);
            if (viewId != 0) filter[(byte)0] = viewId;
            if (!string.IsNullOrEmpty(methodName))
            {
                if (rpcShortcuts.TryGetValue(methodName, out int shortcut)) filter[(byte)5] = (byte)shortcut;
                else filter[(byte)3] = methodName;
            }
            var options = new RaiseEventOptions { CachingOption = EventCaching.RemoveFromRoomCache };
            if (callersActorNumbers != null) options.TargetActors = callersActorNumbers;
            return RaiseEventInternal(PunEvent.RPC, filter, options, SendOptions.SendReliable);
        }

        static void OpCleanRpcBuffer(PhotonView view) =>
            RaiseEventInternal(PunEvent.RPC, new Hashtable { { (byte)0, view.ViewID } }, new RaiseEventOptions { CachingOption = EventCaching.RemoveFromRoomCache }, SendOptions.SendReliable);

        // ---------------------------------------------------------------- instantiation

        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (CurrentRoom == null)
            {
                Debug.LogError("Can not Instantiate before the client joined/created a room. State: " + NetworkClientState);
                return null;
            }
            return NetworkInstantiate(NewParameters(prefabName, position, rotation, group, data, LocalPlayer), false, false);
        }

        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (CurrentRoom == null)
            {
                Debug.LogError("Can not Instantiate before the client joined/created a room.");
                return null;
            }
            if (!LocalPlayer.IsMasterClient && !offlineMode)
            {
                Debug.LogError("Failed to InstantiateRoomObject prefab: " + prefabName + ". Client is not the MasterClient in this room.");
                return null;
            }
            return NetworkInstantiate(NewParameters(prefabName, position, rotation, group, data, LocalPlayer), true, false);
        }

        internal static InstantiateParameters NewParameters(string prefabName, Vector3 position, Quaternion rotation, byte group, object[] data, Player creator) =>
            new InstantiateParameters
            {
                prefabName = prefabName, position = position, rotation = rotation, group = group, data = data,
                creator = creator, timestamp = ServerTimestamp, objLevelPrefix = currentLevelPrefix
            };

        /// <summary>Creates the prefab through PrefabPool, assigns view ids (unless they came with the event), sends
        /// event 202 (room cache) for a local instantiation, activates the object and calls OnPhotonInstantiate.</summary>
        internal static GameObject NetworkInstantiate(InstantiateParameters parameters, bool roomObject, bool instantiateEvent)
        {
            GameObject go = PrefabPool.Instantiate(parameters.prefabName, parameters.position, parameters.rotation);
            if (go == null)
            {
                Debug.LogError("Failed to network-Instantiate: " + parameters.prefabName);
                return null;
            }
            if (go.activeSelf)
                Debug.LogWarning("PrefabPool.Instantiate() should return an inactive GameObject. " + PrefabPool.GetType().Name + " returned an active object. PrefabId: " + parameters.prefabName);
            PhotonView[] views = go.GetComponentsInChildren<PhotonView>(true);
            if (views.Length == 0)
            {
                Debug.LogError("PhotonNetwork.Instantiate() can only instantiate objects with a PhotonView component. This prefab does not have one: " + parameters.prefabName);
                UnityEngine.Object.Destroy(go);
                return null;
            }
            bool localInstantiate = !instantiateEvent && LocalPlayer.Equals(parameters.creator);
            if (localInstantiate || parameters.viewIDs == null)
            {
                // Local instantiation, or one without view ids yet: allocates in the creator's range.
                parameters.viewIDs = new int[views.Length];
                for (int i = 0; i < views.Length; i++)
                    parameters.viewIDs[i] = AllocateViewID(roomObject ? 0 : parameters.creator.ActorNumber);
            }
            if (localInstantiate) SendInstantiate(parameters, roomObject);
            if (parameters.viewIDs == null || parameters.viewIDs.Length != views.Length)
            {
                Debug.LogError("Error in Instantiation! The resource's PhotonView count is not the same as in incoming data. Resource: " + parameters.prefabName);
                UnityEngine.Object.Destroy(go);
                return null;
            }
            int instantiationId = parameters.viewIDs[0];
            for (int i = 0; i < views.Length; i++)
            {
                views[i].ViewID = 0;
                views[i].Prefix = parameters.objLevelPrefix;
                views[i].InstantiationId = instantiationId;
                views[i].isRuntimeInstantiated = true;
                views[i].InstantiationData = parameters.data;
                views[i].ViewID = parameters.viewIDs[i];
                views[i].Group = parameters.group;
            }
            go.SetActive(true);
            var info = new PhotonMessageInfo(parameters.creator, parameters.timestamp, views[0]);
            foreach (MonoBehaviour behaviour in go.GetComponents<MonoBehaviour>())
            {
                if (behaviour is IPunInstantiateMagicCallback callback)
                {
                    try { callback.OnPhotonInstantiate(info); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
            return go;
        }

        internal static Hashtable InstantiateEventContent(InstantiateParameters parameters)
        {
            var content = new Hashtable();
            content[(byte)0] = parameters.prefabName;
            if (parameters.position != Vector3.zero) content[(byte)1] = parameters.position;
            if (parameters.rotation != Quaternion.identity) content[(byte)2] = parameters.rotation;
            if (parameters.group != 0) content[(byte)3] = parameters.group;
            if (parameters.viewIDs.Length > 1) content[(byte)4] = parameters.viewIDs;
            if (parameters.data != null) content[(byte)5] = parameters.data;
            if (parameters.objLevelPrefix > 0) content[(byte)8] = parameters.objLevelPrefix;
            content[(byte)6] = parameters.timestamp;
            content[(byte)7] = parameters.viewIDs[0];
            return content;
        }

        static bool SendInstantiate(InstantiateParameters parameters, bool roomObject)
        {
            var options = new RaiseEventOptions { CachingOption = roomObject ? EventCaching.AddToRoomCacheGlobal : EventCaching.AddToRoomCache };
            return RaiseEventInternal(PunEvent.Instantiation, InstantiateEventContent(parameters), options, SendOptions.SendReliable);
        }

        static void DoInstantiate(Hashtable evData, Player creator)
        {
            if (!(evData[(byte)0] is string prefabName)) return;
            int instantiationId = evData[(byte)7] is int id ? id : 0;
            var parameters = new InstantiateParameters
            {
                prefabName = prefabName,
                position = evData[(byte)1] is Vector3 p ? p : Vector3.zero,
                rotation = evData[(byte)2] is Quaternion r ? r : Quaternion.identity,
                group = evData[(byte)3] is byte g ? g : (byte)0,
                viewIDs = evData[(byte)4] as int[] ?? new[] { instantiationId },
                data = evData[(byte)5] as object[],
                timestamp = evData[(byte)6] is int ts ? ts : ServerTimestamp,
                objLevelPrefix = evData[(byte)8] is byte prefix ? prefix : (byte)0,
                creator = creator
            };
            NetworkInstantiate(parameters, false, true);
        }

        // ---------------------------------------------------------------- destruction

        /// <summary>Network-destroys an object this client controls: removes its instantiation and RPCs from the room
        /// cache, sends event 204 and destroys it locally.</summary>
        public static void Destroy(GameObject targetGo) => RemoveInstantiatedGO(targetGo, !InRoom);

        internal static void DestroyPlayerObjects(int playerId, bool localOnly)
        {
            if (!localOnly)
            {
                RaiseEventInternal(PunEvent.Instantiation, null, new RaiseEventOptions { CachingOption = EventCaching.RemoveFromRoomCache, TargetActors = new[] { playerId } }, SendOptions.SendReliable);
                RaiseEventInternal(PunEvent.RPC, null, new RaiseEventOptions { CachingOption = EventCaching.RemoveFromRoomCache, TargetActors = new[] { playerId } }, SendOptions.SendReliable);
                RaiseEventInternal(PunEvent.DestroyPlayer, new Hashtable { { (byte)0, playerId } }, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
            }
            var gameObjects = new HashSet<GameObject>();
            foreach (PhotonView view in photonViewList.Values.ToArray())
            {
                if (!view) continue;
                if (view.CreatorActorNr == playerId && view.isRuntimeInstantiated) { gameObjects.Add(view.gameObject); continue; }
                if (view.OwnerActorNr == playerId) view.SetOwnerInternal(view.CreatorActorNr);
            }
            foreach (GameObject go in gameObjects) RemoveInstantiatedGO(go, true);
        }

        internal static void RemoveInstantiatedGO(GameObject go, bool localOnly)
        {
            if (go == null)
            {
                Debug.LogError("Failed to 'network-remove' GameObject because it's null.");
                return;
            }
            PhotonView[] views = go.GetComponentsInChildren<PhotonView>(true);
            if (views.Length == 0)
            {
                Debug.LogError("Failed to 'network-remove' GameObject because has no PhotonView components: " + go);
                return;
            }
            PhotonView viewZero = views[0];
            if (!localOnly && !viewZero.IsMine)
            {
                Debug.LogError("Failed to 'network-remove' GameObject. Client is neither owner nor MasterClient taking over for owner who left: " + viewZero);
                return;
            }
            if (!localOnly) ServerCleanInstantiateAndDestroy(viewZero);
            for (int j = views.Length - 1; j >= 0; j--)
            {
                PhotonView view = views[j];
                if (!view) continue;
                if (j != 0 && view.InstantiationId != viewZero.InstantiationId)
                {
                    Debug.LogError("Network destroy Instantiated GO contains PhotonViews that are not in the same instantiation: " + view);
                    continue;
                }
                if (view.InstantiationId >= 1) LocalCleanPhotonView(view);
                if (!localOnly) OpCleanRpcBuffer(view);
            }
            PrefabPool.Destroy(go);
        }

        static void ServerCleanInstantiateAndDestroy(PhotonView view)
        {
            int filterId;
            if (view.isRuntimeInstantiated)
            {
                filterId = view.InstantiationId;
                RaiseEventInternal(PunEvent.Instantiation, new Hashtable { { (byte)7, filterId } }, new RaiseEventOptions { CachingOption = EventCaching.RemoveFromRoomCache }, SendOptions.SendReliable);
            }
            else filterId = view.ViewID;
            var options = new RaiseEventOptions { CachingOption = view.isRuntimeInstantiated ? EventCaching.DoNotCache : EventCaching.AddToRoomCacheGlobal };
            RaiseEventInternal(PunEvent.Destroy, new Hashtable { { (byte)0, filterId } }, options, SendOptions.SendReliable);
        }
    }
}
