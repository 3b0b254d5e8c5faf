// Stand-in for the game itself: the classes, fields and methods the plugin touches (see
// shared/GAME.md), each RPC registered as Netcode's generated code does and each body doing the
// one plain thing its name says. A ClientRpc on the host only records that it was sent.
using System.Collections.Generic;
using GameNetcodeStuff;
using StandIn;
using Steamworks;
using Steamworks.Data;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }

    public bool gameHasStarted;
    public int gameVersionNum = 73;
    public PlayerControllerB localPlayerController;
    public Lobby? currentLobby;

    void Awake()
    {
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    void Start() { }

    // The host leaves its lobby: every client is dropped and the server stops.
    public void Disconnect()
    {
        NetworkManager.Singleton?.Shutdown();
        gameHasStarted = false;
        currentLobby = null;
    }

    public void SteamMatchmaking_OnLobbyCreated(Result result, Lobby lobby)
    {
        if (result != Result.OK) return;
        currentLobby = lobby;
        lobby.SetData("vers", gameVersionNum.ToString());
    }

    // The payload is "version,steamId". Another version, or a Steam id the host kicked, is refused.
    public void ConnectionApproval(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
    {
        // The game itself also refuses a join when a game has already started or the lobby is
        // full. This stub checks only the version field and the kick list, so it approves a client
        // who joins mid-game or into a full lobby.
        var fields = System.Text.Encoding.ASCII.GetString(request.Payload ?? new byte[0]).Split(',');
        response.Approved = fields[0] == gameVersionNum.ToString();
        if (!response.Approved) response.Reason = "Game version mismatch!";
        else if (fields.Length > 1 && ulong.TryParse(fields[1], out var steamId) && StartOfRound.Instance.KickedClientIds.Contains(steamId))
        {
            response.Approved = false;
            response.Reason = "You cannot rejoin after being kicked.";
        }
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public PlayerControllerB[] allPlayerScripts;
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public List<ulong> KickedClientIds = new List<ulong>();
    public UnlockablesList unlockablesList = new UnlockablesList();
    public SelectableLevel[] levels;
    public AudioSource shipLandingScrapAudio;
    public bool inShipPhase = true;
    public bool travellingToNewLevel;
    public bool beganLoadingNewLevel;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    public Collider shipInnerRoomBounds;
    public Collider shipStrictInnerRoomBounds;
    public Animator shipAnimator;
    public Transform elevatorTransform;
    public Transform propsContainer;

    public int currentLevelID;
    public bool hangarDoorsClosed;
    public bool magnetOn;
    public bool allowLocalPlayerDeath = true;
    public bool testRoomEnabled;

    void Awake() => Instance = this;

    void Update() { }

    public void StartGame()
    {
        GameNetworkManager.Instance.gameHasStarted = true;
        inShipPhase = false;
        beganLoadingNewLevel = true;
    }

    // The joining client gets the lowest free slot above 0; the host has slot 0. With every
    // slot taken nothing is free, and the client ends up with slot 0, the host's player.
    public void OnClientConnect(ulong clientId)
    {
        int slot = 0;
        if (clientId != NetworkManager.ServerClientId)
            for (int i = allPlayerScripts.Length - 1; i >= 1; i--)
                if (!ClientPlayerList.ContainsValue(i)) slot = i;
        ClientPlayerList[clientId] = slot;
        var player = allPlayerScripts[slot];
        player.actualClientId = clientId;
        player.playerClientId = (ulong)slot;
        player.isPlayerControlled = true;
        player.isPlayerDead = false;
    }

    public void OnClientDisconnect(ulong clientId)
    {
        if (!ClientPlayerList.TryGetValue(clientId, out int slot)) return;
        ClientPlayerList.Remove(clientId);
        allPlayerScripts[slot].isPlayerControlled = false;
    }

    public void KickPlayer(int playerObjToKick)
    {
        var player = allPlayerScripts[playerObjToKick];
        KickedClientIds.Add(player.playerSteamId);
        NetworkManager.Singleton.DisconnectClient(player.actualClientId, "You have been kicked.");
    }

    public void StartGameServerRpc() => StartGame();

    public void EndGameServerRpc(int playerClientId)
    {
        __rpc_exec_stage = __RpcExecStage.Send;
        shipIsLeaving = true;
        EndGameClientRpc(playerClientId);
    }

    /// <summary>
    /// In Netcode, a ClientRpc called on a host is sent to the clients and also runs its body for
    /// the host's own client. This stub runs no body, so nothing on the host changes from the call.
    /// </summary>
    public void EndGameClientRpc(int playerClientId) => __sendClientRpc(nameof(EndGameClientRpc), playerClientId);

    public void ReturnUnlockableFromStorageServerRpc(int unlockableID) => unlockablesList.unlockables[unlockableID].inStorage = false;

    public void Debug_EnableTestRoomServerRpc(bool enable) => testRoomEnabled = enable;

    public void Debug_ToggleAllowDeathServerRpc() => allowLocalPlayerDeath = !allowLocalPlayerDeath;

    public void Debug_ReviveAllPlayersServerRpc()
    {
        foreach (var player in allPlayerScripts) player.isPlayerDead = false;
    }

    public void SetDoorsClosedServerRpc(bool closed) => hangarDoorsClosed = closed;

    public void SetMagnetOnServerRpc(bool on) => magnetOn = on;

    public void ChangeLevelServerRpc(int levelID, int newGroupCreditsAmount)
    {
        currentLevelID = levelID;
        FindObjectOfType<Terminal>().groupCredits = newGroupCreditsAmount;
    }

    public void BuyShipUnlockableServerRpc(int unlockableID, int newGroupCreditsAmount)
    {
        unlockablesList.unlockables[unlockableID].hasBeenUnlockedByPlayer = true;
        FindObjectOfType<Terminal>().groupCredits = newGroupCreditsAmount;
    }

    protected override void __initializeRpcs()
    {
        __registerRpc(1101u, new RpcReceiveHandler(__rpc_handler_1101), "StartGameServerRpc");
        __registerRpc(1102u, new RpcReceiveHandler(__rpc_handler_1102), "EndGameServerRpc");
        __registerRpc(1103u, new RpcReceiveHandler(__rpc_handler_1103), "ReturnUnlockableFromStorageServerRpc");
        __registerRpc(1104u, new RpcReceiveHandler(__rpc_handler_1104), "Debug_EnableTestRoomServerRpc");
        __registerRpc(1105u, new RpcReceiveHandler(__rpc_handler_1105), "Debug_ToggleAllowDeathServerRpc");
        __registerRpc(1106u, new RpcReceiveHandler(__rpc_handler_1106), "Debug_ReviveAllPlayersServerRpc");
        __registerRpc(1107u, new RpcReceiveHandler(__rpc_handler_1107), "SetDoorsClosedServerRpc");
        __registerRpc(1108u, new RpcReceiveHandler(__rpc_handler_1108), "SetMagnetOnServerRpc");
        __registerRpc(1109u, new RpcReceiveHandler(__rpc_handler_1109), "ChangeLevelServerRpc");
        __registerRpc(1110u, new RpcReceiveHandler(__rpc_handler_1110), "BuyShipUnlockableServerRpc");
        base.__initializeRpcs();
    }

    static void __rpc_handler_1101(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "StartGameServerRpc");
    static void __rpc_handler_1102(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "EndGameServerRpc");
    static void __rpc_handler_1103(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "ReturnUnlockableFromStorageServerRpc");
    static void __rpc_handler_1104(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "Debug_EnableTestRoomServerRpc");
    static void __rpc_handler_1105(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "Debug_ToggleAllowDeathServerRpc");
    static void __rpc_handler_1106(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "Debug_ReviveAllPlayersServerRpc");
    static void __rpc_handler_1107(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "SetDoorsClosedServerRpc");
    static void __rpc_handler_1108(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "SetMagnetOnServerRpc");
    static void __rpc_handler_1109(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "ChangeLevelServerRpc");
    static void __rpc_handler_1110(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "BuyShipUnlockableServerRpc");
}

public class StartMatchLever : NetworkBehaviour
{
    public bool leverHasBeenPulled;
    public InteractTrigger triggerScript;

    void Awake() => triggerScript = gameObject.AddComponent<InteractTrigger>();

    void Update() { }

    // A pull locks the lever while the ship starts.
    public void PlayLeverPullEffectsServerRpc(bool leverPulled)
    {
        leverHasBeenPulled = leverPulled;
        triggerScript.interactable = !leverPulled;
    }

    public void CancelStartGameClientRpc() => __sendClientRpc(nameof(CancelStartGameClientRpc));

    public void CancelStartingShipEffects() { }

    protected override void __initializeRpcs()
    {
        __registerRpc(1201u, new RpcReceiveHandler(__rpc_handler_1201), "PlayLeverPullEffectsServerRpc");
        base.__initializeRpcs();
    }

    static void __rpc_handler_1201(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "PlayLeverPullEffectsServerRpc");
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }

    public HUDElement Chat = new HUDElement();
    public TMP_InputField chatTextField;
    public TextMeshProUGUI typingIndicator;
    // The chat the host sees.
    public List<string> ChatMessageHistory = new List<string>();
    public int alarmHornsSounded;

    void Awake()
    {
        Instance = this;
        chatTextField = gameObject.AddComponent<TMP_InputField>();
        typingIndicator = gameObject.AddComponent<TextMeshProUGUI>();
    }

    /// <summary>
    /// The game fades the element from startAlpha toward endAlpha after the delay. This stub
    /// ignores delay and endAlpha and only sets targetAlpha to startAlpha.
    /// </summary>
    public void PingHUDElement(HUDElement element, float delay = 2f, float startAlpha = 1f, float endAlpha = 0.2f) =>
        element.targetAlpha = startAlpha;

    void AddChatMessage(string chatMessage, string nameOfUserWhoTyped = "", int playerWhoSent = -1, bool dontRepeat = false) =>
        ChatMessageHistory.Add(string.IsNullOrEmpty(nameOfUserWhoTyped) ? chatMessage : nameOfUserWhoTyped + ": " + chatMessage);

    // The local player pressed enter in the chat box: a typed line goes out as its chat line.
    public void SubmitChat_performed()
    {
        var local = GameNetworkManager.Instance.localPlayerController;
        if (local == null || !local.isTypingChat) return;
        if (!string.IsNullOrEmpty(chatTextField.text))
            AddPlayerChatMessageServerRpc(chatTextField.text, (int)local.playerClientId);
        local.isTypingChat = false;
        chatTextField.text = "";
        typingIndicator.enabled = false;
    }

    public void AddPlayerChatMessageServerRpc(string chatMessage, int playerId) =>
        AddChatMessage(chatMessage, StartOfRound.Instance.allPlayerScripts[playerId].playerUsername, playerId);

    public void AddTextMessageServerRpc(string chatMessage) => AddChatMessage(chatMessage);

    public void AlarmHornServerRpc() => alarmHornsSounded++;

    protected override void __initializeRpcs()
    {
        __registerRpc(1301u, new RpcReceiveHandler(__rpc_handler_1301), "AddPlayerChatMessageServerRpc");
        __registerRpc(1302u, new RpcReceiveHandler(__rpc_handler_1302), "AddTextMessageServerRpc");
        __registerRpc(1303u, new RpcReceiveHandler(__rpc_handler_1303), "AlarmHornServerRpc");
        base.__initializeRpcs();
    }

    static void __rpc_handler_1301(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "AddPlayerChatMessageServerRpc");
    static void __rpc_handler_1302(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "AddTextMessageServerRpc");
    static void __rpc_handler_1303(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "AlarmHornServerRpc");
}

public class TimeOfDay : NetworkBehaviour
{
    public int votesForShipToLeaveEarly;

    public void SetShipLeaveEarlyServerRpc() => votesForShipToLeaveEarly++;

    protected override void __initializeRpcs()
    {
        __registerRpc(1401u, new RpcReceiveHandler(__rpc_handler_1401), "SetShipLeaveEarlyServerRpc");
        base.__initializeRpcs();
    }

    static void __rpc_handler_1401(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "SetShipLeaveEarlyServerRpc");
}

public class ShipLights : NetworkBehaviour
{
    public bool areLightsOn = true;

    public void SetShipLightsServerRpc(bool setLightsOn) => areLightsOn = setLightsOn;

    protected override void __initializeRpcs()
    {
        __registerRpc(1501u, new RpcReceiveHandler(__rpc_handler_1501), "SetShipLightsServerRpc");
        base.__initializeRpcs();
    }

    static void __rpc_handler_1501(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "SetShipLightsServerRpc");
}

public class ShipTeleporter : NetworkBehaviour
{
    public int timesPressed;

    public void PressTeleportButtonServerRpc() => timesPressed++;

    protected override void __initializeRpcs()
    {
        __registerRpc(1601u, new RpcReceiveHandler(__rpc_handler_1601), "PressTeleportButtonServerRpc");
        base.__initializeRpcs();
    }

    static void __rpc_handler_1601(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "PressTeleportButtonServerRpc");
}

public class ShipBuildModeManager : NetworkBehaviour
{
    public void PlaceShipObjectServerRpc(Vector3 newPosition, Vector3 newRotation, NetworkObjectReference objectRef, int playerWhoMoved)
    {
        if (!objectRef.TryGet(out var moved)) return;
        moved.transform.position = newPosition;
        moved.transform.rotation = Quaternion.Euler(newRotation);
    }

    public void StoreObjectServerRpc(NetworkObjectReference objectRef, int playerWhoStored)
    {
        if (objectRef.TryGet(out var stored))
            StartOfRound.Instance.unlockablesList.unlockables[stored.GetComponentInChildren<PlaceableShipObject>().unlockableID].inStorage = true;
    }

    protected override void __initializeRpcs()
    {
        __registerRpc(1701u, new RpcReceiveHandler(__rpc_handler_1701), "PlaceShipObjectServerRpc");
        __registerRpc(1702u, new RpcReceiveHandler(__rpc_handler_1702), "StoreObjectServerRpc");
        base.__initializeRpcs();
    }

    static void __rpc_handler_1701(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "PlaceShipObjectServerRpc");
    static void __rpc_handler_1702(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "StoreObjectServerRpc");
}

public class PlaceableShipObject : MonoBehaviour
{
    public MeshFilter mainMesh;
    public Component parentObject;
    public int unlockableID;
}

public class RoundManager : NetworkBehaviour
{
    public void DespawnEnemyServerRpc(NetworkObjectReference enemyNetworkObject)
    {
        if (enemyNetworkObject.TryGet(out var enemy)) enemy.Despawn();
    }

    protected override void __initializeRpcs()
    {
        __registerRpc(1801u, new RpcReceiveHandler(__rpc_handler_1801), "DespawnEnemyServerRpc");
        base.__initializeRpcs();
    }

    static void __rpc_handler_1801(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "DespawnEnemyServerRpc");
}

public class QuickMenuManager : MonoBehaviour
{
    // The player list in the pause menu, as (Steam id, name, slot).
    public List<(ulong SteamId, string Name, int Slot)> playerList = new List<(ulong, string, int)>();

    public void AddUserToPlayerList(ulong steamId, string playerName, int playerObjectId) => playerList.Add((steamId, playerName, playerObjectId));
}

public class InteractTrigger : MonoBehaviour
{
    public bool interactable = true;
}

public class PlayerPhysicsRegion : MonoBehaviour
{
    public bool allowDroppingItems;
    public Transform physicsTransform;
}

public class HUDElement
{
    public float targetAlpha;
}

public class SelectableLevel
{
    public string PlanetName;
}

public class Item
{
    public string itemName;
    public int creditsWorth;
}

public class BuyableVehicle
{
    public string vehicleDisplayName;
    public int creditsWorth;
}

public class UnlockablesList
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class UnlockableItem
{
    public string unlockableName;
    public TerminalNode shopSelectionNode;
    public bool hasBeenUnlockedByPlayer;
    public bool inStorage;
}
