/*
 * Rate-limits and death-checks five ship-control server RPCs from remote clients. Apply hooks each
 * handler's sender through RpcGuard and, only when that succeeds, adds one shared prefix. The
 * prefix maps the RPC name to a ShipControl and asks ShipControlRules for that control's call
 * limit and window. It then counts the call in a shared WindowCounter and lets ShipControlRules
 * decide from the host's view of the sender's death and that count.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using LethalGuardPlus.Rules;

namespace LethalGuardPlus.AntiGrief
{
    internal static class ShipControlGuard
    {
        /// <summary>
        /// Shared by every patched RPC; keys combine sender and control, so each player's doors,
        /// lights and other controls are limited separately.
        /// </summary>
        private static readonly WindowCounter Rate = new WindowCounter();

        internal static void Apply(Harmony harmony)
        {
            Patch(harmony, typeof(StartOfRound), "SetDoorsClosedServerRpc");
            Patch(harmony, typeof(StartOfRound), "SetMagnetOnServerRpc");
            Patch(harmony, typeof(ShipLights), "SetShipLightsServerRpc");
            Patch(harmony, typeof(ShipTeleporter), "PressTeleportButtonServerRpc");
            Patch(harmony, typeof(HUDManager), "AlarmHornServerRpc");
        }

        internal static void Reset() { Rate.Clear(); }

        private static void Patch(Harmony harmony, Type type, string rpcName)
        {
            try
            {
                if (RpcGuard.PatchSender(harmony, type, rpcName))
                    harmony.Patch(AccessTools.Method(type, rpcName),
                        prefix: new HarmonyMethod(typeof(ShipControlGuard), nameof(Prefix)));
            }
            catch (Exception e) { Plugin.Log.LogWarning($"ShipControlGuard {rpcName}: patch failed, rule disabled. {e.Message}"); }
        }

        /// <summary>
        /// Any unmatched name falls to Horn; of the patched RPCs, only AlarmHornServerRpc reaches
        /// the default.
        /// </summary>
        private static ShipControl ControlOf(string rpcName)
        {
            switch (rpcName)
            {
                case "SetDoorsClosedServerRpc":      return ShipControl.Doors;
                case "SetMagnetOnServerRpc":         return ShipControl.Magnet;
                case "SetShipLightsServerRpc":       return ShipControl.Lights;
                case "PressTeleportButtonServerRpc": return ShipControl.Teleporter;
                default:                             return ShipControl.Horn;
            }
        }

        private static bool Prefix(NetworkBehaviour __instance, MethodBase __originalMethod)
        {
            bool checking = false;
            try
            {
                if (!Plugin.ShipControlGuard.Value || !RpcGuard.IsRemoteExecute(__instance, out var sender)) return true;
                checking = true;
                string name = __originalMethod.Name;
                // ClientPlayerList maps the client id to a player index; an unknown sender is
                // refused before allPlayerScripts is indexed with it.
                if (!RpcGuard.TryGetSenderIndex(sender, out var senderIndex))
                {
                    Offenders.Report(sender, "RPC-UNKNOWN-SENDER", name);
                    return false;
                }
                bool deadForHost = StartOfRound.Instance.allPlayerScripts[senderIndex].isPlayerDead;
                var control = ControlOf(name);
                var (maxCalls, windowSeconds) = ShipControlRules.Limit(control);
                // For example, client 5 closing the doors counts under "5:Doors", apart from its
                // light toggles under "5:Lights".
                bool tooMany = Rate.Over($"{sender}:{control}", Time.realtimeSinceStartup, maxCalls, windowSeconds);
                // A null rule lets the call run; the checking flag makes an exception before the
                // remote check pass the call, and one after it block the call.
                string rule = ShipControlRules.Check(deadForHost, tooMany);
                if (rule != null)
                {
                    Offenders.Report(sender, rule, $"{name} hostSeesDead={deadForHost}");
                    return false;
                }
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning($"ShipControlGuard failed: {e.Message}"); return !checking; }
        }
    }
}
