// Stand-in for the game's players, items and enemies: the fields and RPCs the plugin touches
// (see shared/GAME.md), each RPC body doing its one plain thing.
using System.Collections.Generic;
using GameNetcodeStuff;
using StandIn;
using Steamworks;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong actualClientId;
        public ulong playerClientId;
        public ulong playerSteamId;
        public string playerUsername = "Player";
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool isTypingChat;
        public int health = 100;
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject ItemOnlySlot;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];

        public void KillPlayer() => isPlayerDead = true;

        public void DespawnHeldObjectServerRpc()
        {
            currentlyHeldObjectServer.NetworkObject.Despawn();
            currentlyHeldObjectServer = null;
        }

        // Slot 50 is the item-only slot.
        public void DestroyItemInSlotServerRpc(int itemSlot)
        {
            var item = itemSlot == 50 ? ItemOnlySlot : ItemSlots[itemSlot];
            item.NetworkObject.Despawn();
            if (itemSlot == 50) ItemOnlySlot = null;
            else ItemSlots[itemSlot] = null;
        }

        public void GrabObjectServerRpc(NetworkObjectReference grabbedObject)
        {
            if (!grabbedObject.TryGet(out var o)) return;
            var item = o.GetComponentInChildren<GrabbableObject>();
            item.playerHeldBy = this;
            item.heldByPlayerOnServer = true;
            currentlyHeldObjectServer = item;
            if (item is HauntedMaskItem mask) mask.previousPlayerHeldBy = this;
        }

        /// <summary>
        /// In Netcode, a ClientRpc called on a host is sent to the clients and also runs its body
        /// for the host's own client. This stub only records the call, so the grab is never
        /// confirmed or undone on the host.
        /// </summary>
        public void GrabObjectClientRpc(bool grabValidated, NetworkObjectReference grabbedObject) =>
            __sendClientRpc(nameof(GrabObjectClientRpc), grabValidated, grabbedObject);

        // Dropped in the elevator the target is in the ship's frame, else in the props container's.
        public void ThrowObjectServerRpc(NetworkObjectReference grabbedObject, bool droppedInElevator, Vector3 targetFloorPosition)
        {
            var round = StartOfRound.Instance;
            Release(grabbedObject, (droppedInElevator ? round.elevatorTransform : round.propsContainer).TransformPoint(targetFloorPosition));
        }

        public void PlaceObjectServerRpc(NetworkObjectReference grabbedObject, NetworkObjectReference parentObject, Vector3 placePositionOffset)
        {
            if (parentObject.TryGet(out var parent)) Release(grabbedObject, parent.transform.TransformPoint(placePositionOffset));
        }

        void Release(NetworkObjectReference grabbedObject, Vector3 position)
        {
            if (!grabbedObject.TryGet(out var o)) return;
            var item = o.GetComponentInChildren<GrabbableObject>();
            item.playerHeldBy = null;
            item.heldByPlayerOnServer = false;
            item.transform.position = position;
            if (currentlyHeldObjectServer == item) currentlyHeldObjectServer = null;
        }

        public void KillPlayerServerRpc(int playerId) => StartOfRound.Instance.allPlayerScripts[playerId].KillPlayer();

        // The player's Steam id, and the name Steam gives it, are known from here on.
        public void SendNewPlayerValuesServerRpc(ulong newPlayerSteamId)
        {
            playerSteamId = newPlayerSteamId;
            playerUsername = new Friend(newPlayerSteamId).Name;
            Object.FindObjectOfType<QuickMenuManager>().AddUserToPlayerList(playerSteamId, playerUsername, (int)playerClientId);
        }

        protected override void __initializeRpcs()
        {
            __registerRpc(3101u, new RpcReceiveHandler(__rpc_handler_3101), "DespawnHeldObjectServerRpc");
            __registerRpc(3102u, new RpcReceiveHandler(__rpc_handler_3102), "DestroyItemInSlotServerRpc");
            __registerRpc(3103u, new RpcReceiveHandler(__rpc_handler_3103), "GrabObjectServerRpc");
            __registerRpc(3104u, new RpcReceiveHandler(__rpc_handler_3104), "ThrowObjectServerRpc");
            __registerRpc(3105u, new RpcReceiveHandler(__rpc_handler_3105), "PlaceObjectServerRpc");
            __registerRpc(3106u, new RpcReceiveHandler(__rpc_handler_3106), "KillPlayerServerRpc");
            __registerRpc(3107u, new RpcReceiveHandler(__rpc_handler_3107), "SendNewPlayerValuesServerRpc");
            base.__initializeRpcs();
        }

        static void __rpc_handler_3101(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "DespawnHeldObjectServerRpc");
        static void __rpc_handler_3102(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "DestroyItemInSlotServerRpc");
        static void __rpc_handler_3103(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "GrabObjectServerRpc");
        static void __rpc_handler_3104(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "ThrowObjectServerRpc");
        static void __rpc_handler_3105(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "PlaceObjectServerRpc");
        static void __rpc_handler_3106(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "KillPlayerServerRpc");
        static void __rpc_handler_3107(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "SendNewPlayerValuesServerRpc");
    }
}

public class GrabbableObject : NetworkBehaviour
{
    public PlayerControllerB playerHeldBy;
    public bool heldByPlayerOnServer;
}

public class KeyItem : GrabbableObject { }

public class GunAmmo : GrabbableObject { }

public class GiftBoxItem : GrabbableObject
{
    // Opening the box spawns the item inside it.
    public void OpenGiftBoxServerRpc() => Scene.Spawn<GrabbableObject>("Gift item", transform.position);

    protected override void __initializeRpcs()
    {
        __registerRpc(3201u, new RpcReceiveHandler(__rpc_handler_3201), "OpenGiftBoxServerRpc");
        base.__initializeRpcs();
    }

    static void __rpc_handler_3201(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "OpenGiftBoxServerRpc");
}

public class HauntedMaskItem : GrabbableObject
{
    internal PlayerControllerB previousPlayerHeldBy;

    // The mask turns its wearer's body into a mimic.
    public void CreateMimicServerRpc() => Scene.Spawn<MaskedPlayerEnemy>("Masked", transform.position);

    protected override void __initializeRpcs()
    {
        __registerRpc(3301u, new RpcReceiveHandler(__rpc_handler_3301), "CreateMimicServerRpc");
        base.__initializeRpcs();
    }

    static void __rpc_handler_3301(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "CreateMimicServerRpc");
}

public class BeltBagItem : GrabbableObject
{
    public List<GrabbableObject> objectsInBag = new List<GrabbableObject>();

    public void TryAddObjectToBagServerRpc(NetworkObjectReference netObjectRef)
    {
        if (netObjectRef.TryGet(out var o)) objectsInBag.Add(o.GetComponentInChildren<GrabbableObject>());
    }

    public void CancelAddObjectToBagClientRpc(int playerWhoAdded) => __sendClientRpc(nameof(CancelAddObjectToBagClientRpc), playerWhoAdded);

    protected override void __initializeRpcs()
    {
        __registerRpc(3401u, new RpcReceiveHandler(__rpc_handler_3401), "TryAddObjectToBagServerRpc");
        base.__initializeRpcs();
    }

    static void __rpc_handler_3401(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "TryAddObjectToBagServerRpc");
}

public class EnemyAI : NetworkBehaviour
{
    public bool isEnemyDead;

    // Kills end the target's life; hits take some of its health.
    protected void Kill(int playerId) => StartOfRound.Instance.allPlayerScripts[playerId].KillPlayer();
    protected void Hit(int playerId) => StartOfRound.Instance.allPlayerScripts[playerId].health -= 20;
}

public class JesterAI : EnemyAI
{
    public void KillPlayerServerRpc(int playerId) => Kill(playerId);
    protected override void __initializeRpcs() { __registerRpc(4101u, new RpcReceiveHandler(__rpc_handler_4101), "KillPlayerServerRpc"); base.__initializeRpcs(); }
    static void __rpc_handler_4101(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "KillPlayerServerRpc");
}

public class MouthDogAI : EnemyAI
{
    public void KillPlayerServerRpc(int playerId) => Kill(playerId);
    protected override void __initializeRpcs() { __registerRpc(4201u, new RpcReceiveHandler(__rpc_handler_4201), "KillPlayerServerRpc"); base.__initializeRpcs(); }
    static void __rpc_handler_4201(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "KillPlayerServerRpc");
}

public class FlowermanAI : EnemyAI
{
    public void KillPlayerAnimationServerRpc(int playerObjectId) => Kill(playerObjectId);
    protected override void __initializeRpcs() { __registerRpc(4301u, new RpcReceiveHandler(__rpc_handler_4301), "KillPlayerAnimationServerRpc"); base.__initializeRpcs(); }
    static void __rpc_handler_4301(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "KillPlayerAnimationServerRpc");
}

public class MaskedPlayerEnemy : EnemyAI
{
    public void KillPlayerAnimationServerRpc(int playerObjectId) => Kill(playerObjectId);
    protected override void __initializeRpcs() { __registerRpc(4401u, new RpcReceiveHandler(__rpc_handler_4401), "KillPlayerAnimationServerRpc"); base.__initializeRpcs(); }
    static void __rpc_handler_4401(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "KillPlayerAnimationServerRpc");
}

public class CaveDwellerAI : EnemyAI
{
    public void KillPlayerAnimationServerRpc(int playerObjectId) => Kill(playerObjectId);
    protected override void __initializeRpcs() { __registerRpc(4501u, new RpcReceiveHandler(__rpc_handler_4501), "KillPlayerAnimationServerRpc"); base.__initializeRpcs(); }
    static void __rpc_handler_4501(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "KillPlayerAnimationServerRpc");
}

public class ForestGiantAI : EnemyAI
{
    public void GrabPlayerServerRpc(int playerId) => Kill(playerId);
    protected override void __initializeRpcs() { __registerRpc(4601u, new RpcReceiveHandler(__rpc_handler_4601), "GrabPlayerServerRpc"); base.__initializeRpcs(); }
    static void __rpc_handler_4601(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "GrabPlayerServerRpc");
}

public class RadMechAI : EnemyAI
{
    public void GrabPlayerServerRpc(int playerId) => Kill(playerId);
    protected override void __initializeRpcs() { __registerRpc(4701u, new RpcReceiveHandler(__rpc_handler_4701), "GrabPlayerServerRpc"); base.__initializeRpcs(); }
    static void __rpc_handler_4701(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "GrabPlayerServerRpc");
}

public class BaboonBirdAI : EnemyAI
{
    public void StabPlayerDeathAnimServerRpc(int playerObject) => Kill(playerObject);
    protected override void __initializeRpcs() { __registerRpc(4801u, new RpcReceiveHandler(__rpc_handler_4801), "StabPlayerDeathAnimServerRpc"); base.__initializeRpcs(); }
    static void __rpc_handler_4801(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "StabPlayerDeathAnimServerRpc");
}

public class ButlerEnemyAI : EnemyAI
{
    public void StabPlayerServerRpc(int playerId) => Hit(playerId);
    protected override void __initializeRpcs() { __registerRpc(4901u, new RpcReceiveHandler(__rpc_handler_4901), "StabPlayerServerRpc"); base.__initializeRpcs(); }
    static void __rpc_handler_4901(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "StabPlayerServerRpc");
}

public class BlobAI : EnemyAI
{
    public void SlimeKillPlayerEffectServerRpc(int playerKilled) => Kill(playerKilled);
    protected override void __initializeRpcs() { __registerRpc(5001u, new RpcReceiveHandler(__rpc_handler_5001), "SlimeKillPlayerEffectServerRpc"); base.__initializeRpcs(); }
    static void __rpc_handler_5001(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "SlimeKillPlayerEffectServerRpc");
}

public class RedLocustBees : EnemyAI
{
    public void BeeKillPlayerServerRpc(int playerId) => Kill(playerId);
    protected override void __initializeRpcs() { __registerRpc(5101u, new RpcReceiveHandler(__rpc_handler_5101), "BeeKillPlayerServerRpc"); base.__initializeRpcs(); }
    static void __rpc_handler_5101(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "BeeKillPlayerServerRpc");
}

public class NutcrackerEnemyAI : EnemyAI
{
    public void LegKickPlayerServerRpc(int playerId) => Kill(playerId);
    protected override void __initializeRpcs() { __registerRpc(5201u, new RpcReceiveHandler(__rpc_handler_5201), "LegKickPlayerServerRpc"); base.__initializeRpcs(); }
    static void __rpc_handler_5201(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "LegKickPlayerServerRpc");
}

public class CrawlerAI : EnemyAI
{
    public void HitPlayerServerRpc(int playerId) => Hit(playerId);
    protected override void __initializeRpcs() { __registerRpc(5301u, new RpcReceiveHandler(__rpc_handler_5301), "HitPlayerServerRpc"); base.__initializeRpcs(); }
    static void __rpc_handler_5301(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "HitPlayerServerRpc");
}

public class SandSpiderAI : EnemyAI
{
    public void HitPlayerServerRpc(int playerId) => Hit(playerId);
    protected override void __initializeRpcs() { __registerRpc(5401u, new RpcReceiveHandler(__rpc_handler_5401), "HitPlayerServerRpc"); base.__initializeRpcs(); }
    static void __rpc_handler_5401(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "HitPlayerServerRpc");
}

public class FlowerSnakeEnemy : EnemyAI
{
    public void FSHitPlayerServerRpc(int playerId) => Hit(playerId);
    protected override void __initializeRpcs() { __registerRpc(5501u, new RpcReceiveHandler(__rpc_handler_5501), "FSHitPlayerServerRpc"); base.__initializeRpcs(); }
    static void __rpc_handler_5501(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) => __invokeRpc(target, reader, "FSHitPlayerServerRpc");
}
