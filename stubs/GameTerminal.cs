// Stand-in for the game's terminal: the group's credits, the shop's items, sales and vehicles,
// its node graph and its RPCs (see shared/GAME.md).
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

public class Terminal : NetworkBehaviour
{
    public int groupCredits;
    public int numberOfItemsInDropship;
    public bool hasWarrantyTicket;
    public Item[] buyableItemsList;
    public int[] itemSalesPercentages;
    public BuyableVehicle[] buyableVehicles;
    public AudioClip[] syncedAudios;
    public Component terminalUIScreen;
    public TerminalNodesList terminalNodes = new TerminalNodesList();

    public bool terminalInUse;
    public int orderedVehicleFromTerminal = -1;
    public AudioClip lastPlayedClip;

    public void SetTerminalInUseServerRpc(bool inUse) => terminalInUse = inUse;

    public void PlayTerminalAudioServerRpc(int clipIndex) => lastPlayedClip = syncedAudios[clipIndex];

    /// <summary>
    /// In this stub, boughtItems is ignored and only the credits and dropship count are stored, and
    /// the body runs wherever it is called; in the game, a ServerRpc called on a client goes to the
    /// server.
    /// </summary>
    public void BuyItemsServerRpc(int[] boughtItems, int newGroupCredits, int numItemsInShip)
    {
        groupCredits = newGroupCredits;
        numberOfItemsInDropship = numItemsInShip;
    }

    public void BuyVehicleServerRpc(int vehicleID, int newGroupCredits, bool useWarranty)
    {
        groupCredits = newGroupCredits;
        orderedVehicleFromTerminal = vehicleID;
        if (useWarranty) hasWarrantyTicket = false;
    }

    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip) =>
        __sendClientRpc(nameof(SyncGroupCreditsClientRpc), newGroupCredits, numItemsInShip);

    protected override void __initializeRpcs()
    {
        __registerRpc(2101u, new RpcReceiveHandler(__rpc_handler_2101), "SetTerminalInUseServerRpc");
        __registerRpc(2102u, new RpcReceiveHandler(__rpc_handler_2102), "PlayTerminalAudioServerRpc");
        __registerRpc(2103u, new RpcReceiveHandler(__rpc_handler_2103), "BuyItemsServerRpc");
        __registerRpc(2104u, new RpcReceiveHandler(__rpc_handler_2104), "BuyVehicleServerRpc");
        base.__initializeRpcs();
    }

    static void __rpc_handler_2101(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "SetTerminalInUseServerRpc");
    static void __rpc_handler_2102(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "PlayTerminalAudioServerRpc");
    static void __rpc_handler_2103(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "BuyItemsServerRpc");
    static void __rpc_handler_2104(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "BuyVehicleServerRpc");
}

public class TerminalNodesList
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
    public List<TerminalNode> terminalNodes = new List<TerminalNode>();
}

public class TerminalKeyword
{
    public TerminalNode specialKeywordResult;
    public CompatibleNoun[] compatibleNouns;
}

public class CompatibleNoun
{
    public TerminalNode result;
}

public class TerminalNode
{
    public int buyRerouteToMoon = -1;
    public int itemCost;
    public int shipUnlockableID = -1;
    public bool buyUnlockable;
    public int buyVehicleIndex = -1;
    public CompatibleNoun[] terminalOptions;
}
