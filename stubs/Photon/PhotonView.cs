// Stand-in for Photon PUN 2: PhotonView (network identity, ownership, RPC entry points), MonoBehaviourPun and
// MonoBehaviourPunCallbacks.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    /// <summary>
    /// A networked object's identity. Setting ViewID registers the view (PhotonNetwork.RegisterPhotonView); its
    /// creator and initial owner are ViewID / MAX_VIEW_IDS (0 = room/scene object, controlled by the master client).
    /// </summary>
    public class PhotonView : MonoBehaviour
    {
        int viewIdField;
        int prefixField = -1;
        int ownerActorNr;
        protected internal bool removedFromLocalViewList;

        public bool isRuntimeInstantiated;
        /// <summary>Views kept through a scene reset (read by the plug-in; false unless set).</summary>
        public bool PersistAcrossSceneReset;
        public int InstantiationId;
        public object[] InstantiationData;
        public byte Group;
        public OwnershipOption OwnershipTransfer = OwnershipOption.Fixed;
        public List<Component> ObservedComponents = new List<Component>();

        public int Prefix
        {
            get
            {
                if (prefixField == -1) prefixField = PhotonNetwork.currentLevelPrefix;
                return prefixField;
            }
            set => prefixField = value;
        }

        public int ViewID
        {
            get => viewIdField;
            set
            {
                if (value != 0 && viewIdField != 0)
                {
                    Debug.LogWarning("Changing a ViewID while it's in use is not possible (except setting it to 0 (not being used). Current ViewID: " + viewIdField);
                    return;
                }
                if (value == 0 && viewIdField != 0) PhotonNetwork.LocalCleanPhotonView(this);
                viewIdField = value;
                CreatorActorNr = value / PhotonNetwork.MAX_VIEW_IDS;
                ownerActorNr = CreatorActorNr;
                if (value != 0) PhotonNetwork.RegisterPhotonView(this);
            }
        }

        public int CreatorActorNr { get; private set; }

        public int OwnerActorNr => ownerActorNr;

        public Player Owner
        {
            get
            {
                if (ownerActorNr == 0) return null;
                Room room = PhotonNetwork.CurrentRoom;
                if (room != null) return room.GetPlayer(ownerActorNr, true);
                Player local = PhotonNetwork.LocalPlayer;
                return local != null && local.ActorNumber == ownerActorNr ? local : null;
            }
        }

        public Player Controller
        {
            get
            {
                Player owner = Owner;
                return ownerActorNr == 0 || owner == null || owner.IsInactive ? PhotonNetwork.MasterClient : owner;
            }
        }

        public int ControllerActorNr => Controller?.ActorNumber ?? -1;
        public bool IsMine => ControllerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;
        public bool IsRoomView => CreatorActorNr == 0;

        /// <summary>The components RPCs are looked up on (all MonoBehaviours of this GameObject).</summary>
        public MonoBehaviour[] RpcMonoBehaviours => gameObject.GetComponents<MonoBehaviour>();

        /// <summary>Sets the owner locally (no event). Raises OnOwnershipTransfered when it changes.</summary>
        internal void SetOwnerInternal(int newOwnerId)
        {
            if (newOwnerId == ownerActorNr) return;
            Player previous = Owner;
            ownerActorNr = newOwnerId;
            PhotonNetwork.NetworkingClient.Dispatch<IPunOwnershipCallbacks>(t => t.OnOwnershipTransfered(this, previous));
        }

        /// <summary>Back to the creator as owner (used when the room is left or the owner left).</summary>
        internal void ResetOwner() => ownerActorNr = CreatorActorNr;

        /// <summary>
        /// A null component gives null in this stub, while PUN's PhotonView.Get reads
        /// component.transform without a null check and so throws.
        /// </summary>
        public static PhotonView Get(Component component) => component == null ? null : component.GetComponentInParent<PhotonView>();
        public static PhotonView Find(int viewID) => PhotonNetwork.GetPhotonView(viewID);

        public void RPC(string methodName, RpcTarget target, params object[] parameters) =>
            PhotonNetwork.RPC(this, methodName, target, false, parameters);

        public void RPC(string methodName, Player targetPlayer, params object[] parameters) =>
            PhotonNetwork.RPC(this, methodName, targetPlayer, false, parameters);

        protected internal virtual void Awake()
        {
            if (viewIdField != 0 && removedFromLocalViewList) PhotonNetwork.RegisterPhotonView(this);
        }

        protected internal virtual void OnDestroy()
        {
            if (!removedFromLocalViewList && viewIdField != 0) PhotonNetwork.LocalCleanPhotonView(this);
        }

        public override string ToString() =>
            string.Format("View {0}{3} on {1} {2}", ViewID, this ? gameObject.name : "GO==null", IsRoomView ? "(scene)" : string.Empty, Prefix > 0 ? "lvl" + Prefix : "");
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        PhotonView pvCache;

        public PhotonView photonView
        {
            get
            {
                if (pvCache == null) pvCache = PhotonView.Get(this);
                return pvCache;
            }
        }
    }

    /// <summary>Registers itself for all PUN callbacks while enabled; every callback is a no-op virtual.</summary>
    public class MonoBehaviourPunCallbacks : MonoBehaviourPun, IConnectionCallbacks, IMatchmakingCallbacks, IInRoomCallbacks,
        ILobbyCallbacks, IWebRpcCallback, IErrorInfoCallback
    {
        public virtual void OnEnable() => PhotonNetwork.AddCallbackTarget(this);
        public virtual void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);

        public virtual void OnConnected() { }
        public virtual void OnLeftRoom() { }
        public virtual void OnMasterClientSwitched(Player newMasterClient) { }
        public virtual void OnCreateRoomFailed(short returnCode, string message) { }
        public virtual void OnJoinRoomFailed(short returnCode, string message) { }
        public virtual void OnCreatedRoom() { }
        public virtual void OnJoinedLobby() { }
        public virtual void OnLeftLobby() { }
        public virtual void OnDisconnected(DisconnectCause cause) { }
        public virtual void OnRegionListReceived(RegionHandler regionHandler) { }
        public virtual void OnRoomListUpdate(List<RoomInfo> roomList) { }
        public virtual void OnJoinedRoom() { }
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
        public virtual void OnJoinRandomFailed(short returnCode, string message) { }
        public virtual void OnConnectedToMaster() { }
        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
        public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
        public virtual void OnFriendListUpdate(List<FriendInfo> friendList) { }
        public virtual void OnCustomAuthenticationResponse(Dictionary<string, object> data) { }
        public virtual void OnCustomAuthenticationFailed(string debugMessage) { }
        public virtual void OnWebRpcResponse(OperationResponse response) { }
        public virtual void OnLobbyStatisticsUpdate(List<TypedLobbyInfo> lobbyStatistics) { }
        public virtual void OnErrorInfo(ErrorInfo errorInfo) { }
    }
}
