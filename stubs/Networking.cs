// Stand-in for the Unity engine's networking layer (UnityEngine.Networking) and the game's network
// manager (RoR2.Networking). One process: a message sent to all clients is written to bytes and
// read back by each started client's handler.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        public uint Value { get; }
        public NetworkInstanceId(uint value) => Value = value;
        public bool Equals(NetworkInstanceId other) => Value == other.Value;
        public override string ToString() => Value.ToString();
    }

    public sealed class NetworkIdentity : MonoBehaviour
    {
        static uint next;
        [NonSerialized] internal NetworkInstanceId id;
        public NetworkInstanceId netId => id;
        /// <summary>
        /// Every identity takes the next counter value as soon as it awakes, so numbering starts at
        /// 1 after Reset. In UNet, a netId stays empty until the server spawns the object.
        /// </summary>
        void Awake() => id = new NetworkInstanceId(++next);
        internal static void Reset() => next = 0;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkInstanceId netId => GetComponent<NetworkIdentity>() is { } identity ? identity.netId : default;
    }

    public class NetworkWriter
    {
        readonly MemoryStream stream = new();
        readonly BinaryWriter writer;
        public NetworkWriter() => writer = new BinaryWriter(stream);
        public void Write(byte value) => writer.Write(value);
        public void Write(int value) => writer.Write(value);
        public void Write(uint value) => writer.Write(value);
        public void Write(float value) => writer.Write(value);
        public void Write(Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
        public void Write(NetworkInstanceId value) => writer.Write(value.Value);
        public byte[] ToArray() { writer.Flush(); return stream.ToArray(); }
    }

    public class NetworkReader
    {
        readonly BinaryReader reader;
        public NetworkReader(byte[] data) => reader = new BinaryReader(new MemoryStream(data));
        public byte ReadByte() => reader.ReadByte();
        public int ReadInt32() => reader.ReadInt32();
        public uint ReadUInt32() => reader.ReadUInt32();
        public float ReadSingle() => reader.ReadSingle();
        public Vector3 ReadVector3() => new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        public NetworkInstanceId ReadNetworkId() => new(reader.ReadUInt32());
    }

    public abstract class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer) { }
        public virtual void Deserialize(NetworkReader reader) { }
    }

    public sealed class NetworkMessage
    {
        public short msgType;
        public NetworkReader reader;
        public T ReadMessage<T>() where T : MessageBase, new()
        {
            var message = new T();
            message.Deserialize(reader);
            return message;
        }
    }

    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public class NetworkClient
    {
        internal static readonly List<NetworkClient> started = new();
        readonly Dictionary<short, NetworkMessageDelegate> handlers = new();
        /// <summary>Every message that reached this client, as it came over the wire.</summary>
        public List<(short msgType, byte[] data)> Received { get; } = new();
        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public void UnregisterHandler(short msgType) => handlers.Remove(msgType);

        internal void Receive(short msgType, byte[] data)
        {
            Received.Add((msgType, data));
            if (handlers.TryGetValue(msgType, out var handler)) handler(new NetworkMessage { msgType = msgType, reader = new NetworkReader(data) });
        }
    }

    public static class NetworkServer
    {
        public static bool active { get; set; }

        /// <summary>
        /// The message is serialized once, and the same bytes are handed synchronously to each
        /// client started in this process. The method always returns true. UNet's SendToAll writes
        /// to each connection instead.
        /// </summary>
        public static bool SendToAll(short msgType, MessageBase message)
        {
            var writer = new NetworkWriter();
            message.Serialize(writer);
            var data = writer.ToArray();
            foreach (var client in NetworkClient.started.ToList()) client.Receive(msgType, data);
            return true;
        }
    }

    public static class ClientScene
    {
        public static GameObject FindLocalObject(NetworkInstanceId netId) =>
            World.Active<NetworkIdentity>().FirstOrDefault(n => n.netId.Equals(netId))?.gameObject;
    }
}

namespace RoR2.Networking
{
    using UnityEngine.Networking;

    public static class NetworkManagerSystem
    {
        public static event Action<NetworkClient> onStartClientGlobal;
        public static event Action onStopClientGlobal;

        internal static NetworkClient StartClient()
        {
            var client = new NetworkClient();
            NetworkClient.started.Add(client);
            onStartClientGlobal?.Invoke(client);
            return client;
        }

        internal static void StopClient(NetworkClient client)
        {
            onStopClientGlobal?.Invoke();
            NetworkClient.started.Remove(client);
        }

        internal static void Reset()
        {
            onStartClientGlobal = null;
            onStopClientGlobal = null;
            NetworkClient.started.Clear();
        }
    }
}
