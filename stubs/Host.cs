// Stand-in for the game running as a lobby's host: the scene it loads (the ship, its players
// and its shop), hosting a lobby, remote clients joining, sending and leaving the way the game
// and its libraries do it, and the host typing in chat. Also what a client puts on the wire.
using System;
using System.Collections.Generic;
using System.Text;
using Dissonance.Integrations.Unity_NFGO;
using GameNetcodeStuff;
using Netcode.Transports.Facepunch;
using Steamworks;
using Steamworks.Data;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace StandIn
{
    public static class Scene
    {
        public static T Add<T>(string name, Vector3 position = default) where T : Component, new()
        {
            var component = new GameObject(name).AddComponent<T>();
            component.transform.position = position;
            return component;
        }

        // A network object with one behaviour, spawned and owned by the given client.
        public static T Spawn<T>(string name, Vector3 position = default, ulong owner = NetworkManager.ServerClientId)
            where T : NetworkBehaviour, new()
        {
            var networkObject = Add<NetworkObject>(name, position);
            var behaviour = networkObject.gameObject.AddComponent<T>();
            networkObject.SpawnWithOwnership(owner);
            return behaviour;
        }
    }

    public sealed class Host
    {
        public const ulong HostSteamId = 76561190000000001;

        // Steam gives each new lobby its own id.
        static ulong _lastLobbyId = HostSteamId + 1000;

        public NetworkManager Network { get; private set; }
        public NfgoServer Voice { get; private set; }
        public StartOfRound Round { get; private set; }
        public HUDManager Hud { get; private set; }
        public Terminal Terminal { get; private set; }
        public TimeOfDay TimeOfDay { get; private set; }
        public StartMatchLever Lever { get; private set; }
        public ShipLights Lights { get; private set; }
        public ShipTeleporter Teleporter { get; private set; }
        public ShipBuildModeManager BuildMode { get; private set; }
        public RoundManager RoundManager { get; private set; }
        public QuickMenuManager Menu { get; private set; }
        public PlaceableShipObject Furniture { get; private set; }

        public List<string> Chat => Hud.ChatMessageHistory;

        // Loads the ship scene and hosts a lobby on it, over Steam or, with lan, over the
        // game's LAN transport.
        public static Host StartLobby(int slots = 4, bool lan = false)
        {
            Engine.LoadScene();
            var game = GameNetworkManager.Instance;
            if (game == null)
            {
                // The game starts at its main menu, one frame before a lobby can be hosted.
                game = Scene.Add<GameNetworkManager>("GameNetworkManager");
                Engine.Frame();
            }
            var host = new Host();
            host.Network = Scene.Add<NetworkManager>("NetworkManager");
            host.Network.NetworkConfig.NetworkTransport = lan
                ? host.Network.gameObject.AddComponent<UnityTransport>()
                : (NetworkTransport)host.Network.gameObject.AddComponent<FacepunchTransport>();
            host.Network.ConnectionApprovalCallback = game.ConnectionApproval;
            host.Voice = new NfgoServer(host.Network);
            // Unity Netcode will not spawn network objects before its NetworkManager is listening,
            // but this stub lets BuildShip spawn the whole ship here, ahead of StartHost below.
            host.BuildShip(slots);
            host.Network.OnClientConnectedCallback += host.Round.OnClientConnect;
            host.Network.OnClientDisconnectCallback += host.Round.OnClientDisconnect;
            host.Network.StartHost();
            var self = host.Round.allPlayerScripts[0];
            self.playerSteamId = HostSteamId;
            self.playerUsername = "Host";
            game.localPlayerController = self;
            game.SteamMatchmaking_OnLobbyCreated(Result.OK, new Steamworks.Data.Lobby(++_lastLobbyId));
            return host;
        }

        void BuildShip(int slots)
        {
            Round = Scene.Spawn<StartOfRound>("StartOfRound");
            Round.allPlayerScripts = new PlayerControllerB[slots];
            for (int i = 0; i < slots; i++)
                Round.allPlayerScripts[i] = Scene.Spawn<PlayerControllerB>("Player" + i, new Vector3(i, 0, 0));
            Round.levels = new[]
            {
                new SelectableLevel { PlanetName = "1 Alpha" }, new SelectableLevel { PlanetName = "2 Beta" },
                new SelectableLevel { PlanetName = "3 Gamma" },
            };
            Round.shipLandingScrapAudio = Scene.Add<AudioSource>("ScrapLandingAudio");
            Round.shipInnerRoomBounds = Scene.Add<Collider>("ShipInnerRoom");
            // In Unity a Collider's bounds are read-only and follow its shape and transform. This
            // stub sets them directly, so the inner room is a fixed box 16 wide, 4 high and 8
            // deep, centred 1.5 above the origin.
            Round.shipInnerRoomBounds.bounds = new Bounds(new Vector3(0, 1.5f, 0), new Vector3(16, 4, 8));
            Round.shipStrictInnerRoomBounds = Scene.Add<Collider>("ShipStrictInnerRoom");
            Round.shipStrictInnerRoomBounds.bounds = new Bounds(new Vector3(0, 1.5f, 0), new Vector3(15, 3.5f, 7));
            Round.shipAnimator = Scene.Add<Animator>("Ship");
            Round.shipAnimator.Play("ShipIdle");
            Round.elevatorTransform = Scene.Add<Transform>("Elevator");
            Round.propsContainer = Scene.Add<Transform>("Props", new Vector3(0, -100, 0));

            Hud = Scene.Spawn<HUDManager>("HUDManager");
            Menu = Scene.Add<QuickMenuManager>("QuickMenu");
            TimeOfDay = Scene.Spawn<TimeOfDay>("TimeOfDay");
            Lever = Scene.Spawn<StartMatchLever>("StartGameLever", new Vector3(4, 0, 2));
            Lights = Scene.Spawn<ShipLights>("ShipLights");
            Teleporter = Scene.Spawn<ShipTeleporter>("Teleporter");
            BuildMode = Scene.Spawn<ShipBuildModeManager>("ShipBuildModeManager");
            RoundManager = Scene.Spawn<RoundManager>("RoundManager");
            BuildShop();
        }

        // The shop: three items, a vehicle, three moons and two pieces of furniture, each
        // with its price in the terminal's node graph.
        void BuildShop()
        {
            Terminal = Scene.Spawn<Terminal>("Terminal", new Vector3(5, 0, 0));
            Terminal.terminalUIScreen = Scene.Add<Transform>("TerminalScreen", new Vector3(5, 1, -1));
            Terminal.groupCredits = 600;
            Terminal.buyableItemsList = new[]
            {
                new Item { itemName = "Walkie-talkie", creditsWorth = 12 }, new Item { itemName = "Flashlight", creditsWorth = 15 },
                new Item { itemName = "Shovel", creditsWorth = 30 },
            };
            Terminal.itemSalesPercentages = new[] { 100, 100, 50 };
            Terminal.buyableVehicles = new[] { new BuyableVehicle { vehicleDisplayName = "Truck", creditsWorth = 370 } };
            // Unity's AudioClip has no public constructor and clips come from AudioClip.Create;
            // this stub builds its clips with new.
            Terminal.syncedAudios = new[] { new AudioClip(), new AudioClip(), new AudioClip() };

            var terminalFurniture = Terminal.gameObject.AddComponent<PlaceableShipObject>();
            terminalFurniture.parentObject = Terminal;
            terminalFurniture.unlockableID = 0;
            var lights = Scene.Add<NetworkObject>("Lamp", new Vector3(-3, 0, 0));
            Furniture = lights.gameObject.AddComponent<PlaceableShipObject>();
            Furniture.unlockableID = 1;
            // This spawn also comes before StartHost. Unity Netcode would refuse it at that point.
            lights.Spawn();
            foreach (var piece in new[] { terminalFurniture, Furniture })
            {
                piece.mainMesh = piece.gameObject.AddComponent<MeshFilter>();
                piece.mainMesh.transform.rotation = Quaternion.identity;
            }

            Round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = "Terminal" });
            Round.unlockablesList.unlockables.Add(new UnlockableItem
            {
                unlockableName = "Lamp",
                shopSelectionNode = new TerminalNode { shipUnlockableID = 1, buyUnlockable = true, itemCost = 140 },
            });
            var route = new TerminalKeyword { compatibleNouns = new CompatibleNoun[3] };
            int[] routePrices = { 0, 0, 550 };
            for (int i = 0; i < routePrices.Length; i++)
            {
                var confirm = new TerminalNode { buyRerouteToMoon = i, itemCost = routePrices[i] };
                route.compatibleNouns[i] = new CompatibleNoun
                {
                    result = new TerminalNode { terminalOptions = new[] { new CompatibleNoun { result = confirm } } },
                };
            }
            Terminal.terminalNodes.allKeywords = new[] { route };
            Terminal.terminalNodes.terminalNodes.Add(new TerminalNode { buyVehicleIndex = 0, itemCost = 370 });
        }

        // A client's connection reaches the transport, which accepts it (or refuses it: null),
        // and the client waits for approval.
        public RemoteClient Connect(ulong steamId, string name)
        {
            var opened = SteamNetworkingSockets.Open(steamId, name);
            if (!(Network.NetworkConfig.NetworkTransport is FacepunchTransport steam))
                return new RemoteClient(this, steamId, ((UnityTransport)Network.NetworkConfig.NetworkTransport).Connect(), null);
            ISocketManager sockets = steam;
            sockets.OnConnecting(opened, SteamNetworkingSockets.InfoOf(opened));
            if (SteamNetworkingSockets.InfoOf(opened).State != ConnectionState.Connected) return null;
            sockets.OnConnected(opened, SteamNetworkingSockets.InfoOf(opened));
            return new RemoteClient(this, steamId, NetworkConnectionManager.LastClientId, opened);
        }

        // A client joins the way the game's clients do: it connects, sends its connection request
        // ("version,steamId" unless another payload is given) and, once it has a player, names
        // it with its Steam id. Null when the transport refused the connection.
        public RemoteClient Join(ulong steamId, string name, string payload = null)
        {
            var client = Connect(steamId, name);
            var version = GameNetworkManager.Instance.gameVersionNum;
            client?.SendBatch(ClientWire.Batch((ClientWire.ConnectionRequest, ClientWire.ConnectionRequestBody(payload ?? version + "," + steamId))));
            if (client?.Player != null) client.Send(client.Player, "SendNewPlayerValuesServerRpc", steamId);
            return client;
        }

        // The transport hands the host a batch of messages from a client.
        public void Receive(ulong clientId, byte[] batch) => Network.MessageManager.HandleIncomingData(clientId, new ArraySegment<byte>(batch));

        // The host types a line into its chat box and presses enter.
        public void TypeChat(string text)
        {
            GameNetworkManager.Instance.localPlayerController.isTypingChat = true;
            Hud.chatTextField.text = text;
            Hud.SubmitChat_performed();
        }
    }

    public sealed class RemoteClient
    {
        readonly Host _host;
        readonly Connection? _connection;

        internal RemoteClient(Host host, ulong steamId, ulong clientId, Connection? connection)
        {
            _host = host;
            SteamId = steamId;
            ClientId = clientId;
            _connection = connection;
        }

        public ulong SteamId { get; }
        public ulong ClientId { get; }
        public bool Connected => _host.Network.ConnectedClients.ContainsKey(ClientId);

        public PlayerControllerB Player =>
            _host.Round.ClientPlayerList.TryGetValue(ClientId, out int slot) ? _host.Round.allPlayerScripts[slot] : null;

        // Calls a ServerRpc on the host's copy of the target.
        public void Send(NetworkBehaviour target, string rpcName, params object[] args) =>
            SendBatch(ClientWire.Batch((ClientWire.ServerRpc, ClientWire.Rpc(target, rpcName, args))));

        // A voice packet, sent to the host's voice server.
        public void SendVoice(byte[] packet) =>
            SendBatch(ClientWire.Batch((ClientWire.Named, ClientWire.NamedBody(NfgoServer.MessageName, ClientWire.Concat(ClientWire.Values((uint)packet.Length), packet)))));

        public void SendBatch(byte[] batch) => _host.Receive(ClientId, batch);

        // The client closes its connection.
        public void Leave()
        {
            if (_connection is Connection c)
            {
                SteamNetworkingSockets.SetState(c, ConnectionState.ClosedByPeer);
                ((ISocketManager)_host.Network.NetworkConfig.NetworkTransport).OnDisconnected(c, SteamNetworkingSockets.InfoOf(c));
            }
            else _host.Network.TransportDisconnected(_host.Network.ConnectionManager.ClientIdToTransportIdMap[ClientId]);
        }
    }

    // What a client puts on the wire, message by message.
    public static class ClientWire
    {
        // Message type numbers, as indexes into the host's type map.
        public const uint ConnectionRequest = 0, Proxy = 1, ServerRpc = 2, Named = 3, Unnamed = 4;

        // The batch header (magic, count, total length, an unused hash), then each message as
        // its bit-packed type and size and its bytes.
        public static byte[] Batch(params (uint Type, byte[] Body)[] messages)
        {
            var bytes = new List<byte>();
            Wire.Write(bytes, NetworkMessageManager.BatchMagic);
            Wire.Write(bytes, (ushort)messages.Length);
            Wire.Write(bytes, 0);
            Wire.Write(bytes, 0UL);
            foreach (var (type, body) in messages)
            {
                bytes.AddRange(BytePacker.Pack(type, 3, 5));
                bytes.AddRange(BytePacker.Pack((uint)body.Length, 3, 5));
                bytes.AddRange(body);
            }
            var batch = bytes.ToArray();
            BitConverter.GetBytes(batch.Length).CopyTo(batch, 4);
            return batch;
        }

        public static byte[] RpcMetadata(ulong objectId, ushort behaviourIndex, uint methodId)
        {
            var bytes = new List<byte>(BytePacker.Pack(objectId, 4, 9));
            bytes.AddRange(BytePacker.Pack(behaviourIndex, 2, 3));
            bytes.AddRange(BytePacker.Pack(methodId, 3, 5));
            return bytes.ToArray();
        }

        public static byte[] Rpc(NetworkBehaviour target, string rpcName, params object[] args)
        {
            var networkObject = target.NetworkObject;
            uint methodId = 0;
            foreach (var rpc in target.Rpcs)
                if (rpc.Value.Name == rpcName) methodId = rpc.Key;
            return Concat(RpcMetadata(networkObject.NetworkObjectId,
                (ushort)networkObject.ChildNetworkBehaviours.IndexOf(target), methodId), Values(args));
        }

        public static byte[] Values(params object[] values)
        {
            var bytes = new List<byte>();
            foreach (var value in values) Wire.Write(bytes, value);
            return bytes.ToArray();
        }

        public static byte[] ConnectionRequestBody(string payload) => Values(0UL, Encoding.ASCII.GetBytes(payload));

        public static byte[] NamedBody(string name, byte[] payload) => Concat(Values(Wire.NameHash(name)), payload);

        public static byte[] ProxyBody(ulong[] targets, byte[] wrappedRpc) => Concat(Values(targets, (byte)NetworkDelivery.Reliable), wrappedRpc);

        public static byte[] Concat(params byte[][] parts)
        {
            var bytes = new List<byte>();
            foreach (var part in parts) bytes.AddRange(part);
            return bytes.ToArray();
        }
    }
}
