/*
 * Checks the ship furniture RPCs that a remote client runs on the server, using Harmony prefixes
 * on ShipBuildModeManager. Apply installs each prefix only after RpcGuard.PatchSender succeeds for
 * the same RPC. The place prefix builds a PlacementInput from the game state and passes it to
 * AntiGriefRules.CheckPlacement, which returns a rejection code or null. When a placement passes,
 * it is recorded in the shared RateTracker, so the sender's next placement can be timed against
 * it. Reset clears that tracker.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using LethalGuardPlus.Rules;
using Unity.Netcode;
using UnityEngine;

namespace LethalGuardPlus.AntiGrief
{
    // Ship furniture moved or stored by a remote client. A placement is checked for tilt, distance
    // from the mover, the terminal staying inside the ship and how often the sender moves things.
    internal static class FurnitureGuard
    {
        private const string PlaceRpc = "PlaceShipObjectServerRpc";
        private const string StoreRpc = "StoreObjectServerRpc";

        /// <summary>
        /// Timing per sender, shared by every placement. TooSoon reads it while the input is built,
        /// and Accept is called only after a placement passes.
        /// </summary>
        private static readonly RateTracker Rate = new RateTracker();
        /// <summary>
        /// Compared with the tag hash of the ship animator's layer-0 state to tell whether the ship
        /// is in its idle state.
        /// </summary>
        private static readonly int ShipIdleHash = Animator.StringToHash("ShipIdle");

        internal static void Apply(Harmony harmony)
        {
            // If the sender patch for the place RPC cannot be installed, no prefix is added at
            // all, including the store one below.
            if (!RpcGuard.PatchSender(harmony, typeof(ShipBuildModeManager), PlaceRpc)) return;
            harmony.Patch(AccessTools.Method(typeof(ShipBuildModeManager), PlaceRpc),
                prefix: new HarmonyMethod(typeof(FurnitureGuard), nameof(PlacePrefix)));

            if (RpcGuard.PatchSender(harmony, typeof(ShipBuildModeManager), StoreRpc))
                harmony.Patch(AccessTools.Method(typeof(ShipBuildModeManager), StoreRpc),
                    prefix: new HarmonyMethod(typeof(FurnitureGuard), nameof(StorePrefix)));
        }

        internal static void Reset() => Rate.Clear();

        private static bool PlacePrefix(ShipBuildModeManager __instance, Vector3 newPosition, Vector3 newRotation,
            NetworkObjectReference objectRef, int playerWhoMoved)
        {
            // With the option off, the original RPC body runs without any check.
            if (!Plugin.FurnitureGuard.Value) return true;
            // Set once the call is known to come from a remote client. From then on, an exception
            // refuses the RPC (the catch returns !claimed); before that, it lets the RPC through.
            bool claimed = false;
            try
            {
                // Calls that are not a remote execution pass untouched.
                if (!RpcGuard.IsRemoteExecute(__instance, out ulong sender)) return true;
                claimed = true;
                if (!RpcGuard.TryGetSenderIndex(sender, out int index))
                { Offenders.Report(sender, "RPC-UNKNOWN-SENDER", PlaceRpc); return false; }

                // An unresolved reference, or an object without a PlaceableShipObject, is left to
                // the original method. An object without mainMesh is refused, because the tilt
                // below reads that mesh's rotation.
                if (!objectRef.TryGet(out NetworkObject netObject) || netObject == null) return true;
                var pso = netObject.gameObject.GetComponentInChildren<PlaceableShipObject>();
                if (pso == null) return true;
                if (pso.mainMesh == null) return false;

                StartOfRound sor = StartOfRound.Instance;
                PlayerControllerB player = sor.allPlayerScripts[index];
                Bounds room = sor.shipInnerRoomBounds.bounds;
                string name = Offenders.Clean(netObject.gameObject.name);

                // TiltDegrees compares the requested Euler rotation with the mesh's current
                // rotation, both converted to System.Numerics quaternions. Distance is measured
                // from the sender's own player, not from playerWhoMoved.
                var input = new PlacementInput
                {
                    SenderIndex = index,
                    PlayerWhoMoved = playerWhoMoved,
                    SenderDead = player.isPlayerDead,
                    ShipIdle = sor.shipAnimator.GetCurrentAnimatorStateInfo(0).tagHash == ShipIdleHash,
                    TiltDegrees = AntiGriefRules.TiltDegrees(ToNumerics(Quaternion.Euler(newRotation)),
                        ToNumerics(pso.mainMesh.transform.rotation)),
                    Distance = Vector3.Distance(player.transform.position, newPosition),
                    IsTerminal = IsTerminal(pso, sor),
                    TerminalInsideRoom = room.Contains(newPosition),
                    TooSoon = Rate.TooSoon(sender, Time.realtimeSinceStartup, Limits.MinPlaceInterval)
                };
                var limits = new PlacementLimits { MaxTiltDegrees = Limits.MaxTiltDegrees, MaxDistance = Limits.MaxPlaceDistance };

                // A sample is passed to Offenders.Sample for every checked placement, before the
                // verdict is known.
                Offenders.Sample("FURNITURE-ANGLE-SAMPLE", $"{name} tilt={input.TiltDegrees:0.000} sender={Offenders.Describe(sender)}");
                if (input.IsTerminal)
                {
                    // Falls back to the ordinary inner room bounds when the strict bounds object
                    // is missing, so both logged distances are then equal.
                    Bounds strict = sor.shipStrictInnerRoomBounds != null ? sor.shipStrictInnerRoomBounds.bounds : room;
                    Offenders.Sample("TERMINAL-POS-SAMPLE",
                        $"pos={newPosition} innerDist={EdgeDistance(room, newPosition):0.000} strictDist={EdgeDistance(strict, newPosition):0.000} "
                        + $"floorY={newPosition.y - room.min.y:0.000}");
                }

                // A non-null result is the rule code that rejected the placement. It is reported
                // together with the position, tilt and distance, and the original RPC is skipped.
                string reject = AntiGriefRules.CheckPlacement(in input, in limits);
                if (reject != null)
                {
                    Offenders.Report(sender, reject, $"{name} pos={newPosition} tilt={input.TiltDegrees:0.000} dist={input.Distance:0.00} playerWhoMoved={playerWhoMoved}");
                    return false;
                }
                Rate.Accept(sender, Time.realtimeSinceStartup);
                return true;
            }
            catch (Exception e)
            { Plugin.Log.LogWarning($"FurnitureGuard failed: {e}"); return !claimed; }
        }

        // Storing is only allowed in the sender's own name.
        private static bool StorePrefix(ShipBuildModeManager __instance, int playerWhoStored)
        {
            if (!Plugin.FurnitureGuard.Value) return true;
            bool claimed = false;
            try
            {
                if (!RpcGuard.IsRemoteExecute(__instance, out ulong sender)) return true;
                claimed = true;
                if (!RpcGuard.TryGetSenderIndex(sender, out int index))
                { Offenders.Report(sender, "RPC-UNKNOWN-SENDER", StoreRpc); return false; }
                // Only the sender's own player index may be named as the storer. Any other index
                // is reported and the store is refused.
                if (playerWhoStored != index)
                {
                    Offenders.Report(sender, "FURNITURE-STORE-IDENTITY", $"playerWhoStored={playerWhoStored} senderIndex={index}");
                    return false;
                }
                return true;
            }
            catch (Exception e)
            { Plugin.Log.LogWarning("FurnitureGuard (store) failed: " + e.Message); return !claimed; }
        }

        /// <summary>
        /// Counts as the terminal when its parent holds a Terminal component. Failing that, it
        /// counts when its unlockable ID indexes an entry named "Terminal". A missing list or an
        /// out-of-range ID gives false.
        /// </summary>
        private static bool IsTerminal(PlaceableShipObject pso, StartOfRound sor)
        {
            if (pso.parentObject != null && pso.parentObject.GetComponentInChildren<Terminal>() != null) return true;
            List<UnlockableItem> unlockables = sor.unlockablesList?.unlockables;
            return unlockables != null && pso.unlockableID >= 0 && pso.unlockableID < unlockables.Count
                && unlockables[pso.unlockableID].unlockableName == "Terminal";
        }

        // Distance to the nearest face inside the bounds, negative distance to them outside.
        private static float EdgeDistance(Bounds b, Vector3 p)
        {
            // Example: bounds from (0,0,0) to (10,4,6) and p = (2,1,5) give x=2, y=1 and z=1, so
            // the result is 1. A point 3 units outside a face gives -3.
            if (b.Contains(p))
            {
                float x = Mathf.Min(p.x - b.min.x, b.max.x - p.x);
                float y = Mathf.Min(p.y - b.min.y, b.max.y - p.y);
                float z = Mathf.Min(p.z - b.min.z, b.max.z - p.z);
                return Mathf.Min(x, Mathf.Min(y, z));
            }
            return -Vector3.Distance(b.ClosestPoint(p), p);
        }

        /// <summary>
        /// Copies the components in the same order (x, y, z, w); only the type changes, for the
        /// rules code.
        /// </summary>
        private static System.Numerics.Quaternion ToNumerics(Quaternion q) => new System.Numerics.Quaternion(q.x, q.y, q.z, q.w);
    }
}
