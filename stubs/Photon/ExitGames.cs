// Stand-in for ExitGames.Client.Photon (Photon's transport library): Hashtable, SendOptions, EventData,
// OperationResponse, peer state and the PhotonPeer statistics.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace ExitGames.Client.Photon
{
    /// <summary>Photon's Hashtable: a Dictionary&lt;object, object&gt; whose indexer returns null for a missing key
    /// and which enumerates as DictionaryEntry.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public Hashtable() { }
        public Hashtable(int x) : base(x) { }

        public new object this[object key]
        {
            get => key != null && TryGetValue(key, out object value) ? value : null;
            set => base[key] = value;
        }

        public new DictionaryEntryEnumerator GetEnumerator() => new DictionaryEntryEnumerator(((IDictionary)this).GetEnumerator());

        public override string ToString()
        {
            var sb = new StringBuilder("{");
            bool first = true;
            foreach (var pair in (Dictionary<object, object>)this)
            {
                if (!first) sb.Append(", ");
                first = false;
                sb.Append('(').Append(pair.Key?.GetType().Name).Append(')').Append(pair.Key).Append('=');
                sb.Append(pair.Value is Array a ? pair.Value.GetType().Name + "[" + a.Length + "]" : pair.Value?.ToString() ?? "null");
            }
            return sb.Append('}').ToString();
        }
    }

    public struct DictionaryEntryEnumerator : IEnumerator<DictionaryEntry>
    {
        readonly IDictionaryEnumerator enumerator;
        public DictionaryEntryEnumerator(IDictionaryEnumerator original) { enumerator = original; }
        public bool MoveNext() => enumerator.MoveNext();
        public void Reset() => enumerator.Reset();
        object IEnumerator.Current => (DictionaryEntry)enumerator.Current;
        public DictionaryEntry Current => (DictionaryEntry)enumerator.Current;
        public void Dispose() { }
    }

    public enum DeliveryMode : byte { Unreliable = 0, Reliable = 1, UnreliableUnsequenced = 2, ReliableUnsequenced = 3 }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };

        public DeliveryMode DeliveryMode;
        public bool Encrypt;
        public byte Channel;

        public bool Reliability
        {
            get => DeliveryMode == DeliveryMode.Reliable;
            set => DeliveryMode = value ? DeliveryMode.Reliable : DeliveryMode.Unreliable;
        }

        public override string ToString() => "SendOptions(" + DeliveryMode + ", channel " + Channel + (Encrypt ? ", encrypted" : "") + ")";
    }

    /// <summary>An event as received from the server: code, sender actor and content.</summary>
    public class EventData
    {
        public byte Code;
        public readonly Dictionary<byte, object> Parameters = new Dictionary<byte, object>();
        public byte SenderKey = 254;
        public byte CustomDataKey = 245;

        public object this[byte key]
        {
            get => Parameters.TryGetValue(key, out object value) ? value : null;
            set => Parameters[key] = value;
        }

        public int Sender
        {
            get => this[SenderKey] is int actor ? actor : -1;
            set => this[SenderKey] = value;
        }

        public object CustomData
        {
            get => this[CustomDataKey];
            set => this[CustomDataKey] = value;
        }

        public override string ToString() => "Event " + Code + " from " + Sender + ": " + CustomData;
    }

    /// <summary>
    /// Has no members in this stub; Photon's OperationResponse carries the operation code, return
    /// code, debug message and a parameter dictionary.
    /// </summary>
    public class OperationResponse
    {
    }

    public enum PeerStateValue : byte
    {
        Disconnected = 0,
        Connecting = 1,
        Connected = 3,
        Disconnecting = 4,
        InitializingApplication = 10
    }

    public enum ConnectionProtocol : byte { Udp = 0, Tcp = 1, WebSocket = 4, WebSocketSecure = 5 }

    /// <summary>
    /// The connection to the server. Statistics are simulated: BytesIn/BytesOut grow with the estimated size of what
    /// is received and sent; QueuedOutgoingCommands counts the sends of the current frame (flushed at the end of each
    /// engine frame) plus <see cref="QueuedOutgoingBacklog"/>, which the host may set.
    /// </summary>
    public class PhotonPeer
    {
        /// <summary>
        /// These state and statistics properties are plain settable values here that no connection
        /// ever updates; in Photon the peer keeps them itself and exposes them read-only.
        /// </summary>
        public PeerStateValue PeerState { get; set; } = PeerStateValue.Disconnected;
        public ConnectionProtocol TransportProtocol { get; set; } = ConnectionProtocol.Udp;
        public int RoundTripTime { get; set; }
        public int RoundTripTimeVariance { get; set; }
        public long BytesIn { get; set; }
        public long BytesOut { get; set; }
        public int QueuedIncomingCommands { get; set; }
        public int ResentReliableCommands { get; set; }

        /// <summary>Host-settable backlog that stays queued across frames.</summary>
        public int QueuedOutgoingBacklog { get; set; }
        internal int queuedThisFrame;

        /// <summary>
        /// Writable here, where a set stores the value as backlog and drops the frame count;
        /// Photon's QueuedOutgoingCommands is read-only.
        /// </summary>
        public int QueuedOutgoingCommands
        {
            get => QueuedOutgoingBacklog + queuedThisFrame;
            set { QueuedOutgoingBacklog = value; queuedThisFrame = 0; }
        }

        /// <summary>
        /// Nothing is transmitted: this only clears the per-frame count and reports whether it held
        /// any sends, whereas Photon's peer writes its queued commands to the connection.
        /// </summary>
        public bool SendOutgoingCommands()
        {
            bool had = queuedThisFrame > 0;
            queuedThisFrame = 0;
            return had;
        }

        internal void ResetStatistics()
        {
            PeerState = PeerStateValue.Disconnected;
            RoundTripTime = 0; RoundTripTimeVariance = 0; BytesIn = 0; BytesOut = 0;
            QueuedIncomingCommands = 0; ResentReliableCommands = 0; QueuedOutgoingBacklog = 0; queuedThisFrame = 0;
        }

        /// <summary>Rough serialized size of a Photon value, for the byte counters.</summary>
        internal static int EstimateSize(object value, int depth = 0)
        {
            if (value == null || depth > 8) return 1;
            switch (value)
            {
                case string s: return 3 + Encoding.UTF8.GetByteCount(s);
                case bool _: case byte _: case sbyte _: return 2;
                case short _: case ushort _: return 3;
                case int _: case uint _: case float _: return 5;
                case long _: case ulong _: case double _: return 9;
                case IDictionary d:
                    int size = 3;
                    foreach (DictionaryEntry e in d) size += EstimateSize(e.Key, depth + 1) + EstimateSize(e.Value, depth + 1);
                    return size;
                case Array a:
                    int total = 5;
                    foreach (object item in a) total += EstimateSize(item, depth + 1);
                    return total;
                default: return 13;
            }
        }
    }

    public static class SupportClass
    {
        public static string DictionaryToString(IDictionary dictionary)
        {
            if (dictionary == null) return "null";
            var sb = new StringBuilder("{");
            foreach (DictionaryEntry e in dictionary)
            {
                if (sb.Length > 1) sb.Append(", ");
                sb.Append('(').Append(e.Key?.GetType().Name).Append(')').Append(e.Key).Append('=').Append(e.Value ?? "null");
            }
            return sb.Append('}').ToString();
        }
    }
}
