// Stand-in for Unity's Netcode for GameObjects: the network manager with its connection lists,
// spawned objects, RPC dispatch and message layer, and the byte readers and writers. Bytes are
// read and written for real; the layouts of a batch, a bit-packed value, a server RPC, a named
// message, a connection request and a proxy message follow the library's own.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using StandIn;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        Unreliable,
        UnreliableSequenced,
        Reliable,
        ReliableSequenced,
        ReliableFragmentedSequenced,
    }

    // Copies share one read position, as the library's reader does.
    public struct FastBufferReader : IDisposable
    {
        sealed class State
        {
            public byte[] Data;
            public int Position;
        }

        readonly State _state;

        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
            : this(new ArraySegment<byte>(buffer, offset, length < 0 ? buffer.Length - offset : length), copyAllocator) { }

        public FastBufferReader(ArraySegment<byte> buffer, Allocator copyAllocator, int length = -1)
        {
            _state = new State { Data = buffer.Slice(0, length < 0 ? buffer.Count : length).ToArray() };
        }

        public int Length => _state.Data.Length;
        public int Position => _state.Position;

        public void Seek(int bytePosition) => _state.Position = Math.Clamp(bytePosition, 0, Length);

        public byte[] ToArray() => (byte[])_state.Data.Clone();

        public void ReadValueSafe(out uint value, FastBufferWriter.ForPrimitives unused = default) =>
            value = BinaryPrimitives.ReadUInt32LittleEndian(Take(4));

        public void ReadBytesSafe(ref byte[] value, int bytesToRead, int offsetInBytes = 0) =>
            Take(bytesToRead).CopyTo(value, offsetInBytes);

        /// <summary>
        /// Dispose frees nothing in this stub, unlike the library's reader, which frees the native
        /// memory it allocated for its copy of the bytes.
        /// </summary>
        public void Dispose() { }

        internal byte[] Take(int count)
        {
            if (count < 0 || count > Length - Position) throw new OverflowException("Reading past the end of the buffer");
            var bytes = new byte[count];
            Array.Copy(_state.Data, Position, bytes, 0, count);
            _state.Position += count;
            return bytes;
        }

        internal byte Peek()
        {
            if (Position >= Length) throw new OverflowException("Reading past the end of the buffer");
            return _state.Data[Position];
        }
    }

    // Copies share one buffer; writing past the larger of its size and maxSize fails.
    public struct FastBufferWriter : IDisposable
    {
        public struct ForPrimitives { }

        readonly List<byte> _bytes;
        readonly int _capacity;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            _bytes = new List<byte>(size);
            _capacity = Math.Max(size, maxSize);
        }

        public int Length => _bytes.Count;

        public static int GetWriteSize(string s, bool oneByteChars = false) => 4 + s.Length * (oneByteChars ? 1 : 2);

        // A uint character count, then one byte or two per character.
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            var bytes = new List<byte>();
            Wire.Write(bytes, (uint)s.Length);
            foreach (char c in s)
            {
                if (oneByteChars) bytes.Add((byte)c);
                else Wire.Write(bytes, (ushort)c);
            }
            WriteBytesSafe(bytes.ToArray());
        }

        internal void WriteBytesSafe(byte[] bytes)
        {
            if (Length + bytes.Length > _capacity) throw new OverflowException("Writing past the end of the buffer");
            _bytes.AddRange(bytes);
        }

        public byte[] ToArray() => _bytes.ToArray();

        public void Dispose() { }
    }

    // A value's byte count sits in its first byte's low bits (two for a ushort, three for a
    // uint, four for a ulong); the value follows shifted past them, or, when it needs every
    // byte, whole after that first byte.
    public static class ByteUnpacker
    {
        public static void ReadValueBitPacked(FastBufferReader reader, out ulong value) => value = Read(reader, 4, 9);
        public static void ReadValueBitPacked(FastBufferReader reader, out uint value) => value = (uint)Read(reader, 3, 5);
        public static void ReadValueBitPacked(FastBufferReader reader, out ushort value) => value = (ushort)Read(reader, 2, 3);

        static ulong Read(FastBufferReader reader, int lengthBits, int wholeLength)
        {
            int count = reader.Peek() & ((1 << lengthBits) - 1);
            if (count < 1 || count > wholeLength) throw new OverflowException("Bad packed length " + count);
            var bytes = reader.Take(count);
            ulong value = 0;
            for (int i = count - 1; i >= (count == wholeLength ? 1 : 0); i--) value = (value << 8) | bytes[i];
            return count == wholeLength ? value : value >> lengthBits;
        }
    }

    internal static class BytePacker
    {
        internal static byte[] Pack(ulong value, int lengthBits, int wholeLength)
        {
            int count = 1;
            while (count < wholeLength - 1 && (value >> (8 * count - lengthBits)) != 0) count++;
            if ((value >> (8 * count - lengthBits)) != 0) count = wholeLength;
            var bytes = new byte[count];
            ulong shifted = count == wholeLength ? value : (value << lengthBits) | (uint)count;
            for (int i = count == wholeLength ? 1 : 0, b = 0; i < count; i++, b++) bytes[i] = (byte)(shifted >> (8 * b));
            if (count == wholeLength) bytes[0] = (byte)count;
            return bytes;
        }
    }

    public struct ServerRpcReceiveParams
    {
        public ulong SenderClientId;
    }

    public struct ServerRpcParams
    {
        public ServerRpcReceiveParams Receive;
    }

    public struct __RpcParams
    {
        public ServerRpcParams Server;
    }

    public delegate void RpcReceiveHandler(NetworkBehaviour behaviour, FastBufferReader reader, __RpcParams parameters);

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        internal enum __RpcExecStage
        {
            Send = 0,
            Execute = 1,
        }

        // Each class's registered RPCs, by method id.
        static readonly Dictionary<Type, Dictionary<uint, (string Name, RpcReceiveHandler Handler)>> RpcTable =
            new Dictionary<Type, Dictionary<uint, (string, RpcReceiveHandler)>>();

        internal __RpcExecStage __rpc_exec_stage;

        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;

        public NetworkObject NetworkObject => GetComponent<NetworkObject>();

        protected virtual void __initializeRpcs() { }

        protected void __registerRpc(uint hash, RpcReceiveHandler handler, string rpcMethodName) =>
            RpcTable[GetType()][hash] = (rpcMethodName, handler);

        internal Dictionary<uint, (string Name, RpcReceiveHandler Handler)> Rpcs
        {
            get
            {
                if (!RpcTable.TryGetValue(GetType(), out var table))
                {
                    RpcTable[GetType()] = table = new Dictionary<uint, (string, RpcReceiveHandler)>();
                    __initializeRpcs();
                }
                return table;
            }
        }

        // The body of every generated handler: reads the RPC's arguments in order, then calls
        // it with the stage set to Execute.
        protected static void __invokeRpc(NetworkBehaviour target, FastBufferReader reader, string rpcName)
        {
            var method = target.GetType().GetMethod(rpcName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var args = method.GetParameters().Select(p => Wire.Read(reader, p.ParameterType)).ToArray();
            target.__rpc_exec_stage = __RpcExecStage.Execute;
            try { method.Invoke(target, args); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
            finally { target.__rpc_exec_stage = __RpcExecStage.Send; }
        }

        // A ClientRpc called on the server at the Send stage goes to the clients: recorded as sent.
        protected void __sendClientRpc(string rpcName, params object[] args)
        {
            // The stub only records the call as text, with the arguments joined by commas, in
            // SentClientRpcs; nothing is serialized or delivered. The library sends a ClientRpc
            // called on the server to its clients.
            if (IsServer && __rpc_exec_stage == __RpcExecStage.Send)
                NetworkManager.SentClientRpcs.Add($"{GetType().Name}.{rpcName}({string.Join(", ", args)})");
        }
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; private set; }

        internal List<NetworkBehaviour> ChildNetworkBehaviours { get; } = new List<NetworkBehaviour>();

        public void Spawn(bool destroyWithScene = false) => SpawnInternal(destroyWithScene, NetworkManager.ServerClientId);

        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false) => SpawnInternal(destroyWithScene, clientId);

        /// <summary>
        /// This stub spawns on any peer and never checks IsServer, unlike the library, which throws
        /// NotServerException when a client tries to spawn. It also sends nothing to clients and
        /// only takes ids from the spawn manager's counter.
        /// </summary>
        internal void SpawnInternal(bool destroyWithScene, ulong ownerClientId)
        {
            var spawn = NetworkManager.Singleton.SpawnManager;
            NetworkObjectId = ++spawn.LastId;
            OwnerClientId = ownerClientId;
            IsSpawned = true;
            spawn.SpawnedObjects[NetworkObjectId] = this;
            ChildNetworkBehaviours.Clear();
            ChildNetworkBehaviours.AddRange(gameObject.Components.OfType<NetworkBehaviour>());
        }

        /// <summary>
        /// The destroy argument is ignored in this stub and the GameObject is left in place. The
        /// library destroys it when destroy is true and also tells the clients to despawn it.
        /// </summary>
        public void Despawn(bool destroy = true)
        {
            NetworkManager.Singleton.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            IsSpawned = false;
        }
    }

    public struct NetworkObjectReference
    {
        /// <summary>
        /// The stub takes the id without checks, so a null object throws NullReferenceException and
        /// an unspawned one gives id 0. The library throws ArgumentNullException for null and an
        /// ArgumentException for an object that is not spawned.
        /// </summary>
        public NetworkObjectReference(NetworkObject networkObject) { NetworkObjectId = networkObject.NetworkObjectId; }

        public ulong NetworkObjectId { get; internal set; }

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = null;
            var spawned = (networkManager ?? NetworkManager.Singleton)?.SpawnManager.SpawnedObjects;
            return spawned != null && spawned.TryGetValue(NetworkObjectId, out networkObject);
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);

        public override string ToString() => "object " + NetworkObjectId;
    }

    public class NetworkSpawnManager
    {
        internal ulong LastId;
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();
    }

    public class NetworkClient
    {
        public ulong ClientId;
    }

    public class PendingClient
    {
        public ulong ClientId;
    }

    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
    }

    public abstract class NetworkTransport : MonoBehaviour
    {
        public abstract void DisconnectRemoteClient(ulong clientId);
    }

    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    public delegate void UnnamedMessageDelegate(ulong clientId, FastBufferReader reader);

    public class CustomMessagingManager
    {
        readonly Dictionary<ulong, HandleNamedMessageDelegate> _handlers = new Dictionary<ulong, HandleNamedMessageDelegate>();

        // Named messages sent, as (name, client, bytes).
        public List<(string Name, ulong ClientId, byte[] Bytes)> Sent { get; } = new List<(string, ulong, byte[])>();

        public event UnnamedMessageDelegate OnUnnamedMessage;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[Wire.NameHash(name)] = callback;

        /// <summary>
        /// This stub only appends the name, the client and a copy of the bytes to Sent, and ignores
        /// networkDelivery. The library hashes the name and sends the payload to the client over
        /// the transport.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            Sent.Add((messageName, clientId, messageStream.ToArray()));

        internal void ReceiveNamed(ulong hash, ulong sender, FastBufferReader reader)
        {
            if (_handlers.TryGetValue(hash, out var handler)) handler(sender, reader);
        }

        internal void ReceiveUnnamed(ulong sender, FastBufferReader reader) => OnUnnamedMessage?.Invoke(sender, reader);
    }

    internal sealed class NetworkConnectionManager
    {
        internal readonly Dictionary<ulong, ulong> ClientIdToTransportIdMap = new Dictionary<ulong, ulong>();
        // Client ids are never reused while the process runs.
        internal static ulong LastClientId;
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        internal NetworkConnectionManager ConnectionManager = new NetworkConnectionManager();
        internal NetworkMessageManager MessageManager;

        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public NetworkConfig NetworkConfig { get; } = new NetworkConfig();
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        public CustomMessagingManager CustomMessagingManager { get; } = new CustomMessagingManager();
        public Dictionary<ulong, NetworkClient> ConnectedClients { get; } = new Dictionary<ulong, NetworkClient>();
        public Dictionary<ulong, PendingClient> PendingClients { get; } = new Dictionary<ulong, PendingClient>();

        // What the host has sent its clients: ClientRpcs, and why a client was disconnected.
        public List<string> SentClientRpcs { get; } = new List<string>();
        public Dictionary<ulong, string> DisconnectReasons { get; } = new Dictionary<ulong, string>();

        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        public struct ConnectionApprovalRequest
        {
            public ulong ClientNetworkId;
            public byte[] Payload;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved;
            public string Reason;
        }

        void Awake()
        {
            Singleton = this;
            MessageManager = new NetworkMessageManager(this);
        }

        public bool StartHost()
        {
            IsServer = true;
            LocalClientId = ServerClientId;
            ConnectedClients[ServerClientId] = new NetworkClient { ClientId = ServerClientId };
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        public void Shutdown()
        {
            foreach (var id in ConnectedClients.Keys.Concat(PendingClients.Keys).Where(id => id != ServerClientId).ToList())
                DisconnectClient(id, null);
            ConnectedClients.Clear();
            IsServer = false;
        }

        // The transport reports a new connection: it gets the next client id and waits for its
        // connection request.
        internal ulong TransportConnected(ulong transportId)
        {
            ulong clientId = ++NetworkConnectionManager.LastClientId;
            ConnectionManager.ClientIdToTransportIdMap[clientId] = transportId;
            PendingClients[clientId] = new PendingClient { ClientId = clientId };
            return clientId;
        }

        // The client went away on its own.
        internal void TransportDisconnected(ulong transportId)
        {
            foreach (var pair in ConnectionManager.ClientIdToTransportIdMap.Where(p => p.Value == transportId).ToList())
                Drop(pair.Key);
        }

        public void DisconnectClient(ulong clientId, string reason)
        {
            // The stub never checks IsServer here, unlike the library, which throws
            // NotServerException when a client calls DisconnectClient.
            if (!ConnectedClients.ContainsKey(clientId) && !PendingClients.ContainsKey(clientId)) return;
            DisconnectReasons[clientId] = reason;
            if (ConnectionManager.ClientIdToTransportIdMap.TryGetValue(clientId, out var transportId))
                NetworkConfig.NetworkTransport?.DisconnectRemoteClient(transportId);
            Drop(clientId);
        }

        void Drop(ulong clientId)
        {
            PendingClients.Remove(clientId);
            bool connected = ConnectedClients.Remove(clientId);
            ConnectionManager.ClientIdToTransportIdMap.Remove(clientId);
            if (connected) OnClientDisconnectCallback?.Invoke(clientId);
        }

        // A pending client's connection request goes to the approval callback; an approved
        // client is connected, a refused one disconnected with the reason given.
        internal void HandleConnectionRequest(ulong clientId, byte[] payload)
        {
            if (!PendingClients.ContainsKey(clientId)) return;
            var response = new ConnectionApprovalResponse { Approved = true };
            ConnectionApprovalCallback?.Invoke(new ConnectionApprovalRequest { ClientNetworkId = clientId, Payload = payload }, response);
            if (!response.Approved)
            {
                DisconnectClient(clientId, response.Reason);
                return;
            }
            PendingClients.Remove(clientId);
            ConnectedClients[clientId] = new NetworkClient { ClientId = clientId };
            OnClientConnectedCallback?.Invoke(clientId);
        }
    }

    internal struct NetworkMessageHeader
    {
        public uint MessageType;
        public uint MessageSize;
    }

    internal struct ConnectionRequestMessage { }
    internal struct ProxyMessage { }
    internal struct ServerRpcMessage { }
    internal struct NamedMessage { }
    internal struct UnnamedMessage { }

    internal sealed class NetworkMessageManager
    {
        internal const ushort BatchMagic = 0x1160;
        internal const int BatchHeaderSize = 16;

        // A message's type number is its index here; ClientWire uses the same numbers.
        internal Type[] m_ReverseTypeMap =
        {
            typeof(ConnectionRequestMessage), typeof(ProxyMessage), typeof(ServerRpcMessage), typeof(NamedMessage), typeof(UnnamedMessage),
        };

        readonly NetworkManager _manager;

        internal NetworkMessageManager(NetworkManager manager) { _manager = manager; }

        // A batch: magic, message count, total length and a hash (16 bytes, little-endian),
        // then each message as its bit-packed type and size and that many bytes.
        internal void HandleIncomingData(ulong clientId, ArraySegment<byte> data)
        {
            // A batch shorter than its header, with another magic or with a total other than the
            // bytes received is dropped; reading stops at a message larger than what remains.
            if (data.Count < BatchHeaderSize) return;
            var reader = new FastBufferReader(data, Allocator.None);
            var header = reader.Take(BatchHeaderSize);
            if (BinaryPrimitives.ReadUInt16LittleEndian(header) != BatchMagic
                || BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4)) != data.Count) return;
            int count = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(2));
            for (int i = 0; i < count; i++)
            {
                ByteUnpacker.ReadValueBitPacked(reader, out uint type);
                ByteUnpacker.ReadValueBitPacked(reader, out uint size);
                if (size > reader.Length - reader.Position) return;
                var body = reader.Take((int)size);
                // In this stub each message is handled as soon as its batch is read. The library
                // queues incoming messages and processes the queue later in its network update
                // loop.
                HandleMessage(new NetworkMessageHeader { MessageType = type, MessageSize = size },
                    new FastBufferReader(body, Allocator.None), clientId);
            }
        }

        internal void HandleMessage(NetworkMessageHeader header, FastBufferReader reader, ulong senderId)
        {
            if (header.MessageType >= m_ReverseTypeMap.Length) return;
            var type = m_ReverseTypeMap[header.MessageType];
            if (type == typeof(ConnectionRequestMessage)) ReceiveConnectionRequest(reader, senderId);
            else if (type == typeof(ProxyMessage)) ReceiveProxy(reader, senderId);
            else if (type == typeof(ServerRpcMessage)) ReceiveServerRpc(reader, senderId);
            else if (type == typeof(NamedMessage)) _manager.CustomMessagingManager.ReceiveNamed(Wire.Read<ulong>(reader), senderId, reader);
            else _manager.CustomMessagingManager.ReceiveUnnamed(senderId, reader);
        }

        // The config hash, then the connection data as an int length and its bytes.
        void ReceiveConnectionRequest(FastBufferReader reader, ulong senderId)
        {
            // The config hash is read and then discarded, so a mismatch is never caught. The
            // library compares it with its own config hash and disconnects a client whose hash
            // differs.
            Wire.Read<ulong>(reader);
            var payload = reader.Take(Wire.Read<int>(reader));
            _manager.HandleConnectionRequest(senderId, payload);
        }

        // The target client ids (an int count, then each id), the delivery, then the wrapped
        // RPC, which the server runs when it is one of the targets. Sending on to the other
        // targets has no clients here to reach.
        void ReceiveProxy(FastBufferReader reader, ulong senderId)
        {
            var targets = (ulong[])Wire.Read(reader, typeof(ulong[]));
            reader.Take(1);
            if (targets.Contains(NetworkManager.ServerClientId)) ReceiveServerRpc(reader, senderId);
        }

        // Object id, behaviour index and method id, bit-packed, then the arguments. An RPC for
        // an object, behaviour or method that is not there is dropped.
        void ReceiveServerRpc(FastBufferReader reader, ulong senderId)
        {
            ByteUnpacker.ReadValueBitPacked(reader, out ulong objectId);
            ByteUnpacker.ReadValueBitPacked(reader, out ushort behaviourIndex);
            ByteUnpacker.ReadValueBitPacked(reader, out uint methodId);
            // In this stub, an RPC for an object id that is not spawned is dropped at once. The
            // library defers such a message until that object spawns, and drops it only if the
            // wait times out.
            if (!_manager.SpawnManager.SpawnedObjects.TryGetValue(objectId, out var target)
                || behaviourIndex >= target.ChildNetworkBehaviours.Count) return;
            var behaviour = target.ChildNetworkBehaviours[behaviourIndex];
            if (!behaviour.Rpcs.TryGetValue(methodId, out var rpc)) return;
            rpc.Handler(behaviour, reader, new __RpcParams
            {
                Server = new ServerRpcParams { Receive = new ServerRpcReceiveParams { SenderClientId = senderId } },
            });
        }
    }
}

namespace StandIn
{
    using Unity.Netcode;

    // Values on the wire, little-endian, as the library writes them: an array as an int count
    // and its items, a string as FastBufferWriter writes it, a Vector3 as three floats and an
    // object reference as its object id.
    internal static class Wire
    {
        internal static T Read<T>(FastBufferReader reader) => (T)Read(reader, typeof(T));

        internal static object Read(FastBufferReader reader, Type type)
        {
            if (type == typeof(bool)) return reader.Take(1)[0] != 0;
            if (type == typeof(byte)) return reader.Take(1)[0];
            if (type == typeof(ushort)) return BinaryPrimitives.ReadUInt16LittleEndian(reader.Take(2));
            if (type == typeof(int)) return BinaryPrimitives.ReadInt32LittleEndian(reader.Take(4));
            if (type == typeof(uint)) return BinaryPrimitives.ReadUInt32LittleEndian(reader.Take(4));
            if (type == typeof(ulong)) return BinaryPrimitives.ReadUInt64LittleEndian(reader.Take(8));
            if (type == typeof(float)) return BinaryPrimitives.ReadSingleLittleEndian(reader.Take(4));
            if (type == typeof(Vector3)) return new Vector3(Read<float>(reader), Read<float>(reader), Read<float>(reader));
            if (type == typeof(NetworkObjectReference)) return new NetworkObjectReference { NetworkObjectId = Read<ulong>(reader) };
            if (type == typeof(string))
            {
                var chars = new char[Read<uint>(reader)];
                for (int i = 0; i < chars.Length; i++) chars[i] = (char)Read<ushort>(reader);
                return new string(chars);
            }
            if (type.IsArray)
            {
                int count = Read<int>(reader);
                if (count < 0 || count > reader.Length - reader.Position) throw new OverflowException("Reading past the end of the buffer");
                var array = Array.CreateInstance(type.GetElementType(), count);
                for (int i = 0; i < count; i++) array.SetValue(Read(reader, type.GetElementType()), i);
                return array;
            }
            throw new NotSupportedException("No wire form for " + type);
        }

        internal static void Write(List<byte> bytes, object value)
        {
            switch (value)
            {
                case bool b: bytes.Add(b ? (byte)1 : (byte)0); break;
                case byte b: bytes.Add(b); break;
                case ushort v: bytes.AddRange(BitConverter.GetBytes(v)); break;
                case int v: bytes.AddRange(BitConverter.GetBytes(v)); break;
                case uint v: bytes.AddRange(BitConverter.GetBytes(v)); break;
                case ulong v: bytes.AddRange(BitConverter.GetBytes(v)); break;
                case float v: bytes.AddRange(BitConverter.GetBytes(v)); break;
                case Vector3 v: Write(bytes, v.x); Write(bytes, v.y); Write(bytes, v.z); break;
                case NetworkObjectReference r: Write(bytes, r.NetworkObjectId); break;
                case NetworkObject o: Write(bytes, o.NetworkObjectId); break;
                case string s:
                    var writer = new FastBufferWriter(FastBufferWriter.GetWriteSize(s), Allocator.Temp);
                    writer.WriteValueSafe(s);
                    bytes.AddRange(writer.ToArray());
                    break;
                case Array a:
                    Write(bytes, a.Length);
                    foreach (var item in a) Write(bytes, item);
                    break;
                default: throw new NotSupportedException("No wire form for " + value);
            }
        }

        // The stand-in's own 64-bit name hash (FNV-1a) for named messages.
        internal static ulong NameHash(string name)
        {
            ulong hash = 14695981039346656037;
            foreach (byte b in Encoding.UTF8.GetBytes(name)) hash = (hash ^ b) * 1099511628211;
            return hash;
        }
    }
}
