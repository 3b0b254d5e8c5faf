/*
 * Guards item RPCs that a remote client sends to the server: deleting the held item or a slot's
 * item, grabbing, throwing, placing, and adding an item to a belt bag. Apply installs each prefix
 * only when RpcGuard.PatchSender succeeds for that RPC. Every prefix follows the same path. It
 * passes through when its option is off or the call is not a remote execution. Otherwise it hands
 * measured facts to an ItemRules check that returns a rule code or null, reports any code through
 * Offenders, and returns false so Harmony skips the original. Throw and place share CheckRelease,
 * which checks possession before the distance to a target each caller computes.
 */
using System;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using LethalGuardPlus.Rules;
using Unity.Netcode;
using UnityEngine;

namespace LethalGuardPlus.AntiGrief
{
    // Held and stored items: deleting them, and grabbing, throwing, placing or bagging them from afar.
    internal static class ItemGuard
    {
        private const string DespawnHeldRpc = "DespawnHeldObjectServerRpc";
        private const string GrabRpc = "GrabObjectServerRpc";
        private const string ThrowRpc = "ThrowObjectServerRpc";
        private const string PlaceRpc = "PlaceObjectServerRpc";
        private const string BagAddRpc = "TryAddObjectToBagServerRpc";

        /// <summary>
        /// Null when the method is not found. GrabPrefix then refuses the grab without answering
        /// the client.
        /// </summary>
        private static MethodInfo grabClientRpc;

        internal static void Apply(Harmony harmony)
        {
            if (RpcGuard.PatchSender(harmony, typeof(PlayerControllerB), DespawnHeldRpc))
                harmony.Patch(AccessTools.Method(typeof(PlayerControllerB), DespawnHeldRpc),
                    prefix: new HarmonyMethod(typeof(ItemGuard), nameof(DespawnHeldPrefix)));

            if (RpcGuard.PatchSender(harmony, typeof(PlayerControllerB), "DestroyItemInSlotServerRpc"))
                harmony.Patch(AccessTools.Method(typeof(PlayerControllerB), "DestroyItemInSlotServerRpc"),
                    prefix: new HarmonyMethod(typeof(ItemGuard), nameof(DestroySlotPrefix)));

            grabClientRpc = AccessTools.Method(typeof(PlayerControllerB), "GrabObjectClientRpc");

            if (RpcGuard.PatchSender(harmony, typeof(PlayerControllerB), GrabRpc))
                harmony.Patch(AccessTools.Method(typeof(PlayerControllerB), GrabRpc),
                    prefix: new HarmonyMethod(typeof(ItemGuard), nameof(GrabPrefix)));

            if (RpcGuard.PatchSender(harmony, typeof(PlayerControllerB), ThrowRpc))
                harmony.Patch(AccessTools.Method(typeof(PlayerControllerB), ThrowRpc),
                    prefix: new HarmonyMethod(typeof(ItemGuard), nameof(ThrowPrefix)));

            if (RpcGuard.PatchSender(harmony, typeof(PlayerControllerB), PlaceRpc))
                harmony.Patch(AccessTools.Method(typeof(PlayerControllerB), PlaceRpc),
                    prefix: new HarmonyMethod(typeof(ItemGuard), nameof(PlacePrefix)));

            if (RpcGuard.PatchSender(harmony, typeof(BeltBagItem), BagAddRpc))
                harmony.Patch(AccessTools.Method(typeof(BeltBagItem), BagAddRpc),
                    prefix: new HarmonyMethod(typeof(ItemGuard), nameof(BagAddPrefix)));
        }

        /// <summary>
        /// Counts an item as vanilla only when its runtime type comes from the same assembly as
        /// GrabbableObject, so subclasses defined in other assemblies are not vanilla.
        /// </summary>
        internal static bool IsVanilla(GrabbableObject o) => o.GetType().Assembly == typeof(GrabbableObject).Assembly;

        private static bool DespawnHeldPrefix(PlayerControllerB __instance)
        {
            bool claimed = false;
            try
            {
                if (!Plugin.ItemDeleteGuard.Value || !RpcGuard.IsRemoteExecute(__instance, out ulong sender)) return true;
                claimed = true;

                GrabbableObject held = __instance.currentlyHeldObjectServer;
                bool hasItem = held != null;
                // The vanilla test runs only when an item is held, and the KeyItem test is false
                // for null. The rule decides what an empty hand means.
                string reject = ItemRules.CheckDespawnHeld(hasItem, hasItem && IsVanilla(held), held is KeyItem);
                if (reject != null)
                { Offenders.Report(sender, reject, $"DespawnHeldObject item={held.GetType().Name}"); return false; }
                return true;
            }
            catch (Exception e)
            { Plugin.Log.LogWarning($"ItemGuard despawn failed: {e.Message}"); return !claimed; }
        }

        private static bool DestroySlotPrefix(PlayerControllerB __instance, int itemSlot)
        {
            bool claimed = false;
            try
            {
                if (!Plugin.ItemDeleteGuard.Value || !RpcGuard.IsRemoteExecute(__instance, out ulong sender)) return true;
                claimed = true;

                if (__instance.ItemSlots != null)
                {
                    // ItemRules checks the index against the slot count before any array access. A
                    // null ItemSlots skips this check.
                    string bad = ItemRules.CheckSlotIndex(itemSlot, __instance.ItemSlots.Length);
                    if (bad != null)
                    { Offenders.Report(sender, bad, $"DestroyItemInSlot slot={itemSlot} slots={__instance.ItemSlots.Length}"); return false; }
                }

                GrabbableObject item = null;
                // ItemRules.ItemOnlySlotIndex selects the separate item-only slot rather than an
                // array entry. Any other out-of-range index leaves item null.
                if (itemSlot == ItemRules.ItemOnlySlotIndex) item = __instance.ItemOnlySlot;
                else if (__instance.ItemSlots != null && itemSlot >= 0 && itemSlot < __instance.ItemSlots.Length)
                    item = __instance.ItemSlots[itemSlot];

                bool hasItem = item != null;
                // As in DespawnHeldPrefix, hasItem gates the vanilla test, and the GunAmmo test is
                // false for null.
                string reject = ItemRules.CheckDestroySlot(hasItem, hasItem && IsVanilla(item), item is GunAmmo);
                if (reject != null)
                { Offenders.Report(sender, reject, $"DestroyItemInSlot slot={itemSlot} item={item.GetType().Name}"); return false; }
                return true;
            }
            catch (Exception e)
            { Plugin.Log.LogWarning($"ItemGuard destroy failed: {e.Message}"); return !claimed; }
        }

        private static GrabbableObject Resolve(NetworkObjectReference reference, out NetworkObject netObject)
        {
            // Returns null both when the reference does not resolve and when no GrabbableObject is
            // on the object or its children. Callers then let the RPC run.
            if (!reference.TryGet(out netObject) || netObject == null) return null;
            return netObject.GetComponentInChildren<GrabbableObject>();
        }

        // Picking up an item from too far away.
        private static bool GrabPrefix(PlayerControllerB __instance, NetworkObjectReference grabbedObject)
        {
            bool claimed = false;
            try
            {
                if (!Plugin.ItemTeleportGuard.Value || !RpcGuard.IsRemoteExecute(__instance, out ulong sender)) return true;
                claimed = true;

                GrabbableObject item = Resolve(grabbedObject, out _);
                if (item == null) return true;

                // Measured from the sender's player transform on the server to the item's current
                // position.
                float clientDist = Vector3.Distance(__instance.transform.position, item.transform.position);
                string reject = ItemRules.CheckGrab(clientDist);
                if (reject == null) return true;

                Offenders.Report(sender, reject, $"GrabObject item={item.GetType().Name} distance={clientDist:F1}");

                // Tell the sender that the grab failed.
                if (grabClientRpc != null)
                    RpcGuard.CallAsSend(__instance, () => grabClientRpc.Invoke(__instance, new object[] { false, grabbedObject }));
                return false;
            }
            catch (Exception e)
            { Plugin.Log.LogWarning($"ItemGuard grab failed: {e.Message}"); return !claimed; }
        }

        // Whether the sender actually holds or carries the item.
        private static bool Possesses(PlayerControllerB player, GrabbableObject item, NetworkObject netObject, ulong sender)
            => (item.playerHeldBy == player
                || player.currentlyHeldObjectServer == item
                || player.ItemOnlySlot == item
                || (player.ItemSlots != null && Array.IndexOf(player.ItemSlots, item) >= 0)
                || (item.heldByPlayerOnServer && netObject != null && netObject.OwnerClientId == sender));

        /// <summary>
        /// targetFloorPosition is turned into world space through the elevator transform when
        /// droppedInElevator is set, and otherwise through the props container. If that transform
        /// is missing, the distance check is skipped.
        /// </summary>
        private static bool ThrowPrefix(PlayerControllerB __instance, NetworkObjectReference grabbedObject,
            bool droppedInElevator, Vector3 targetFloorPosition)
            => CheckRelease(__instance, grabbedObject, "ThrowObject", () =>
            {
                var sr = StartOfRound.Instance;
                Transform container = droppedInElevator ? sr?.elevatorTransform : sr?.propsContainer;
                return container == null ? (Vector3?)null : container.TransformPoint(targetFloorPosition);
            });

        /// <summary>
        /// The offset is turned into world space through the parent object. If a
        /// PlayerPhysicsRegion under the parent allows dropping items and has a physics transform,
        /// that transform is used instead. An unresolved parent skips the distance check.
        /// </summary>
        private static bool PlacePrefix(PlayerControllerB __instance, NetworkObjectReference grabbedObject,
            NetworkObjectReference parentObject, Vector3 placePositionOffset)
            => CheckRelease(__instance, grabbedObject, "PlaceObject", () =>
            {
                if (!parentObject.TryGet(out NetworkObject parent) || parent == null) return (Vector3?)null;
                Transform t = parent.transform;
                var region = t.GetComponentInChildren<PlayerPhysicsRegion>();
                if (region != null && region.allowDroppingItems && region.physicsTransform != null) t = region.physicsTransform;
                return t.TransformPoint(placePositionOffset);
            });

        // A release is refused for an item the sender does not hold, or one sent too far from the sender.
        private static bool CheckRelease(PlayerControllerB player, NetworkObjectReference grabbedObject,
            string what, Func<Vector3?> targetWorld)
        {
            bool claimed = false;
            try
            {
                // The option and remote checks come before claimed is set, so an exception from
                // them lets the original run.
                if (!Plugin.ItemTeleportGuard.Value || !RpcGuard.IsRemoteExecute(player, out ulong sender)) return true;
                claimed = true;

                GrabbableObject item = Resolve(grabbedObject, out NetworkObject netObject);
                if (item == null) return true;

                // Possession is checked before the target is computed, so an item the sender does
                // not hold is refused whatever the distance.
                string reject = ItemRules.CheckThrow(Possesses(player, item, netObject, sender));
                if (reject != null)
                { Offenders.Report(sender, reject, $"{what} item={item.GetType().Name}"); return false; }

                Vector3? target = targetWorld();
                // Without a target position, only the possession rule applies.
                if (target == null) return true;
                float d = Vector3.Distance(player.transform.position, target.Value);
                reject = ItemRules.CheckReleaseTarget(d);
                if (reject == null) return true;

                Offenders.Report(sender, reject, $"{what} item={item.GetType().Name} distance={d:F1}");
                return false;
            }
            catch (Exception e)
            { Plugin.Log.LogWarning($"ItemGuard {what} failed: {e.Message}"); return !claimed; }
        }

        // An item put in a bag from too far away; the sender is told the add was cancelled.
        private static bool BagAddPrefix(BeltBagItem __instance, NetworkObjectReference netObjectRef)
        {
            bool claimed = false;
            try
            {
                if (!Plugin.ItemTeleportGuard.Value || !RpcGuard.IsRemoteExecute(__instance, out ulong sender)) return true;
                claimed = true;
                // The RPC is patched on the bag item rather than on a player, so the sender's
                // player is found by index instead of from __instance.
                if (!RpcGuard.TryGetSenderIndex(sender, out int index)) { Offenders.Report(sender, "RPC-UNKNOWN-SENDER", BagAddRpc); return false; }

                GrabbableObject item = Resolve(netObjectRef, out _);
                var players = StartOfRound.Instance?.allPlayerScripts;
                // A missing item, player list or player slot lets the original run.
                if (item == null || players == null || index < 0 || index >= players.Length || players[index] == null) return true;

                float d = Vector3.Distance(players[index].transform.position, item.transform.position);
                string reject = ItemRules.CheckBagAdd(d);
                if (reject == null) return true;

                Offenders.Report(sender, reject, $"TryAddObjectToBag item={item.GetType().Name} distance={d:F1}");
                // The cancel RPC names the sender's player index and is sent through
                // RpcGuard.CallAsSend.
                RpcGuard.CallAsSend(__instance, () => __instance.CancelAddObjectToBagClientRpc(index));
                return false;
            }
            catch (Exception e)
            { Plugin.Log.LogWarning($"ItemGuard bag add failed: {e.Message}"); return !claimed; }
        }
    }
}
