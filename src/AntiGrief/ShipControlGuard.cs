using System;
using System.Reflection;
using HarmonyLib;
using LethalGuardPlus.Rules;
using Unity.Netcode;
using UnityEngine;

namespace LethalGuardPlus.AntiGrief {
    /// <summary>Ship-control server RPCs (doors, magnet, lights, teleporter,
    /// alarm horn) are dropped when the host sees the sending player as dead,
    /// or when the client repeats the same control too fast.</summary>
    internal static class ShipControlGuard {
        /// <summary>
        /// Keyed by "sender:control", for example "3:Doors", so each control is rate-limited per
        /// client.
        /// </summary>
        private static readonly WindowCounter Rate = new WindowCounter();

        internal static void Apply(Harmony harmony) {
            Patch(harmony, typeof(StartOfRound), "SetDoorsClosedServerRpc");
            Patch(harmony, typeof(StartOfRound), "SetMagnetOnServerRpc");
            Patch(harmony, typeof(ShipLights), "SetShipLightsServerRpc");
            Patch(harmony, typeof(ShipTeleporter), "PressTeleportButtonServerRpc");
            Patch(harmony, typeof(HUDManager), "AlarmHornServerRpc");
        }

        /// <summary>Clears per-session state. Run from the death-to-lobby reset.</summary>
        internal static void Reset() {
            Rate.Clear();
        }

        /// <summary>Patches the named sender handler so the guard can read
        /// the requesting client, using the same generator contract as the
        /// RPC guard.</summary>
        private static void Patch(Harmony harmony, Type type, string rpcName) {
            try {
                if (RpcGuard.PatchSender(harmony, type, rpcName)) {
                    harmony.Patch(
                        AccessTools.Method(type, rpcName),
                        prefix: new HarmonyMethod(typeof(ShipControlGuard), nameof(Prefix)));
                }
            } catch (Exception e) {
                Plugin.Log.LogWarning($"ShipControlGuard {rpcName}: patch failed, rule disabled. {e.Message}");
            }
        }

        private static ShipControl ControlOf(string rpcName) {
            switch (rpcName) {
                case "SetDoorsClosedServerRpc":      return ShipControl.Doors;
                case "SetMagnetOnServerRpc":         return ShipControl.Magnet;
                case "SetShipLightsServerRpc":       return ShipControl.Lights;
                case "PressTeleportButtonServerRpc": return ShipControl.Teleporter;
                // Any other name, including AlarmHornServerRpc, is treated as the horn.
                default:                             return ShipControl.Horn;
            }
        }

        private static bool Prefix(NetworkBehaviour __instance, MethodBase __originalMethod) {
            // Before a remote sender is known, an error lets the call through. After that, an
            // error drops it.
            bool handled = false;
            try {
                if (!Plugin.ShipControlGuard.Value
                    || !RpcGuard.IsRemoteExecute(__instance, out ulong sender)) {
                    return true;
                }
                handled = true;
                string rpcName = __originalMethod.Name;
                if (!RpcGuard.TryGetSenderIndex(sender, out int index)) {
                    Offenders.Report(sender, "RPC-UNKNOWN-SENDER", rpcName);
                    return false;
                }
                // The index comes from ClientPlayerList and is used directly into
                // allPlayerScripts.
                bool isDead = StartOfRound.Instance.allPlayerScripts[index].isPlayerDead;
                ShipControl control = ControlOf(rpcName);
                // The rule's count and window are passed to the counter as its two limit
                // arguments.
                var limit = ShipControlRules.Limit(control);
                // The call is counted even when the player is dead and the request is dropped for
                // that.
                bool tooMany = Rate.Over($"{sender}:{control}",
                    Time.realtimeSinceStartup, limit.Count, limit.Window);
                // The rules combine the death check and the rate check into one reason, or null to
                // allow the call.
                string reason = ShipControlRules.Check(isDead, tooMany);
                if (reason != null) {
                    Offenders.Report(sender, reason, $"{rpcName} hostSeesDead={isDead}");
                    return false;
                }
                return true;
            } catch (Exception e) {
                Plugin.Log.LogWarning($"ShipControlGuard failed: {e.Message}");
                return !handled;
            }
        }
    }
}
