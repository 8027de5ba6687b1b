// Stand-in for Photon PUN 2: RPC targets and attribute, PhotonMessageInfo, PhotonStream, ServerSettings,
// the PUN callback interfaces and the default prefab pool.
using System;
using System.Collections.Generic;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget { All = 0, Others = 1, MasterClient = 2, AllBuffered = 3, OthersBuffered = 4, AllViaServer = 5, AllBufferedViaServer = 6 }
    public enum OwnershipOption { Fixed, Takeover, Request }
    public enum PunLogLevel { ErrorsOnly, Informational, Full }
    public enum ConnectMethod { NotCalled, ConnectToMaster, ConnectToRegion, ConnectToBest }

    /// <summary>Marks a method that PhotonView.RPC may call by name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    /// <summary>Who sent an RPC / serialization, when (server ms) and on which view.</summary>
    public struct PhotonMessageInfo
    {
        readonly int timeInt;
        public readonly Player Sender;
        public readonly PhotonView photonView;

        public PhotonMessageInfo(Player player, int timestamp, PhotonView view)
        {
            Sender = player;
            timeInt = timestamp;
            photonView = view;
        }

        public double SentServerTime => (uint)timeInt / 1000.0d;
        public int SentServerTimestamp => timeInt;

        public override string ToString() => $"[PhotonMessageInfo: Sender='{Sender}' Senttime={SentServerTime}]";
    }

    /// <summary>The data of one OnPhotonSerializeView call: written (IsWriting) or read, in order.</summary>
    public class PhotonStream
    {
        readonly List<object> writeData;
        object[] readData;
        int currentItem;
        readonly bool isWriting;

        public PhotonStream(bool write, object[] incomingData)
        {
            isWriting = write;
            if (!write && incomingData != null) readData = incomingData;
            else writeData = new List<object>(10);
        }

        public bool IsWriting => isWriting;

        public object ReceiveNext()
        {
            if (isWriting) { Debug.LogError("Error: you cannot read this stream that you are writing!"); return null; }
            // With no incoming data, or once the items run out, this stub logs and returns null.
            // PUN's PhotonStream indexes its read array without this check, so such a read throws.
            if (readData == null || currentItem >= readData.Length) { Debug.LogError("Error: the stream has no more items to read."); return null; }
            return readData[currentItem++];
        }

        public void SendNext(object obj)
        {
            if (!isWriting) { Debug.LogError("Error: you cannot write/send to this stream that you are reading!"); return; }
            // Written items stay in this private list, because the stub has no Count or ToArray to
            // read them back as PUN's PhotonStream does.
            writeData.Add(obj);
        }
    }

    /// <summary>PUN's settings asset. RpcList stays empty by default, so RPC names travel under key 3.</summary>
    public class ServerSettings : ScriptableObject
    {
        public AppSettings AppSettings = new AppSettings();
        public List<string> RpcList = new List<string>();
    }

    public interface IPunObservable
    {
        void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info);
    }

    public interface IPunInstantiateMagicCallback
    {
        void OnPhotonInstantiate(PhotonMessageInfo info);
    }

    public interface IPunOwnershipCallbacks
    {
        void OnOwnershipRequest(PhotonView targetView, Player requestingPlayer);
        void OnOwnershipTransfered(PhotonView targetView, Player previousOwner);
        void OnOwnershipTransferFailed(PhotonView targetView, Player senderOfFailedRequest);
    }

    public interface IPunPrefabPool
    {
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);
        void Destroy(GameObject gameObject);
    }

    /// <summary>Loads prefabs with Resources.Load (cached) and returns inactive instances.</summary>
    public class DefaultPool : IPunPrefabPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();

        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
        {
            if (!ResourceCache.TryGetValue(prefabId, out GameObject res) || res == null)
            {
                res = Resources.Load<GameObject>(prefabId);
                // This stub logs and returns null when the load fails. PUN's DefaultPool logs and
                // then carries on with the null prefab, so the call throws.
                if (res == null)
                {
                    Debug.LogError("DefaultPool failed to load \"" + prefabId + "\". Make sure it's in a \"Resources\" folder. Or use a custom IPunPrefabPool.");
                    return null;
                }
                ResourceCache[prefabId] = res;
            }
            bool wasActive = res.activeSelf;
            if (wasActive) res.SetActive(false);
            GameObject instance = UnityEngine.Object.Instantiate(res, position, rotation);
            if (wasActive) res.SetActive(true);
            return instance;
        }

        public void Destroy(GameObject gameObject) => UnityEngine.Object.Destroy(gameObject);
    }

    internal static class PunEvent
    {
        public const byte RPC = 200;
        public const byte Instantiation = 202;
        public const byte CloseConnection = 203;
        public const byte Destroy = 204;
        public const byte DestroyPlayer = 207;
        public const byte OwnershipRequest = 209;
        public const byte OwnershipTransfer = 210;
        public const byte OwnershipUpdate = 212;
    }
}
