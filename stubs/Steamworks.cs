// Stand-in for Facepunch.Steamworks (Steam ids, lobbies, connections and the sockets layer) and
// for its Netcode transport, FacepunchTransport. Steam itself is not here: the stand-in sockets
// keep each connection's state and the Steam id it authenticated with.
using System.Collections.Generic;
using Steamworks.Data;
using Unity.Netcode;

namespace Steamworks
{
    public enum Result
    {
        None = 0,
        OK = 1,
        Fail = 2,
    }

    public enum ConnectionState
    {
        None = 0,
        Connecting = 1,
        Connected = 3,
        ClosedByPeer = 4,
    }

    public struct SteamId
    {
        public ulong Value;

        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public static implicit operator ulong(SteamId id) => id.Value;

        public override string ToString() => Value.ToString();
    }

    public struct Friend
    {
        internal static readonly Dictionary<ulong, string> Names = new Dictionary<ulong, string>();

        public Friend(SteamId steamid) { Id = steamid; }

        public SteamId Id { get; }
        public string Name => Names.TryGetValue(Id.Value, out var name) ? name : "[unknown]";
    }

    public interface ISocketManager
    {
        void OnConnecting(Connection connection, ConnectionInfo info);
        void OnConnected(Connection connection, ConnectionInfo info);
        void OnDisconnected(Connection connection, ConnectionInfo info);
    }

    public class SteamNetworkingSockets
    {
        static SteamNetworkingSockets Internal { get; } = new SteamNetworkingSockets();

        static uint _lastConnection;
        static readonly Dictionary<uint, ConnectionInfo> Connections = new Dictionary<uint, ConnectionInfo>();

        // A peer with this Steam id and persona name opens a connection: it is Connecting
        // until accepted.
        public static Connection Open(ulong steamId, string personaName)
        {
            Friend.Names[steamId] = personaName;
            var connection = new Connection { Id = ++_lastConnection };
            Connections[connection.Id] = new ConnectionInfo
            {
                State = ConnectionState.Connecting,
                identity = new NetIdentity { IsSteamId = true, SteamId = steamId },
            };
            return connection;
        }

        internal static void SetState(Connection connection, ConnectionState state, int endReason = 0)
        {
            var info = Connections[connection.Id];
            info.State = state;
            info.EndReason = endReason;
            Connections[connection.Id] = info;
        }

        public bool GetConnectionInfo(Connection connection, ref ConnectionInfo info) => Connections.TryGetValue(connection.Id, out info);

        public static ConnectionInfo InfoOf(Connection connection) => Connections[connection.Id];
    }
}

namespace Steamworks.Data
{
    public struct NetIdentity
    {
        public bool IsSteamId { get; set; }
        public SteamId SteamId { get; set; }
    }

    public struct ConnectionInfo
    {
        internal NetIdentity identity;

        public ConnectionState State { get; internal set; }
        public int EndReason { get; internal set; }
    }

    public struct Connection
    {
        public uint Id { get; internal set; }

        /// <summary>
        /// Here this always returns OK and only marks the connection Connected; Facepunch forwards
        /// the accept to Steam and returns Steam's result.
        /// </summary>
        public Result Accept()
        {
            SteamNetworkingSockets.SetState(this, ConnectionState.Connected);
            return Result.OK;
        }

        /// <summary>
        /// linger and debugString are ignored here, the recorded state drops to None with
        /// reasonCode kept as EndReason, and true is always returned; Facepunch passes all three to
        /// Steam's close call and returns its result.
        /// </summary>
        public bool Close(bool linger = false, int reasonCode = 0, string debugString = "Closing Connection")
        {
            SteamNetworkingSockets.SetState(this, ConnectionState.None, reasonCode);
            return true;
        }

        public override string ToString() => Id.ToString();
    }

    public struct Lobby
    {
        static readonly Dictionary<(ulong, string), string> Data = new Dictionary<(ulong, string), string>();

        public Lobby(SteamId id) { Id = id; }

        public SteamId Id { get; }

        public bool SetData(string key, string value)
        {
            Data[(Id.Value, key)] = value;
            return true;
        }

        public string GetData(string key) => Data.TryGetValue((Id.Value, key), out var value) ? value : "";
    }
}

namespace Netcode.Transports.Facepunch
{
    using Steamworks;

    public class FacepunchTransport : NetworkTransport, ISocketManager
    {
        class Client
        {
            public SteamId steamId;
            public Connection connection;
        }

        // Keyed by the connection's id, which is the transport id Netcode knows the client by.
        readonly Dictionary<ulong, Client> connectedClients = new Dictionary<ulong, Client>();

        void ISocketManager.OnConnecting(Connection connection, ConnectionInfo info) => connection.Accept();

        void ISocketManager.OnConnected(Connection connection, ConnectionInfo info)
        {
            connectedClients[connection.Id] = new Client { steamId = info.identity.SteamId, connection = connection };
            NetworkManager.Singleton.TransportConnected(connection.Id);
        }

        void ISocketManager.OnDisconnected(Connection connection, ConnectionInfo info)
        {
            connectedClients.Remove(connection.Id);
            NetworkManager.Singleton.TransportDisconnected(connection.Id);
        }

        public override void DisconnectRemoteClient(ulong clientId)
        {
            if (!connectedClients.TryGetValue(clientId, out var client)) return;
            client.connection.Close();
            connectedClients.Remove(clientId);
        }
    }
}

namespace Unity.Netcode.Transports.UTP
{
    // The game's LAN transport: no Steam ids, connections numbered in order.
    public class UnityTransport : NetworkTransport
    {
        ulong _lastConnection;

        public ulong Connect() => NetworkManager.Singleton.TransportConnected(++_lastConnection);

        /// <summary>
        /// The body is empty, so nothing is closed, unlike Unity Transport, which disconnects the
        /// client's connection.
        /// </summary>
        public override void DisconnectRemoteClient(ulong clientId) { }
    }
}
