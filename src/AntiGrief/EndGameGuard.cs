using System;
using HarmonyLib;
using LethalGuardPlus.Rules;
using UnityEngine;

namespace LethalGuardPlus.AntiGrief
{
    /// <summary>
    /// <c>EndGameServerRpc</c> from a remote client only goes through when the rules accept the sender for the claimed
    /// <c>playerClientId</c>. On the host, <c>EndGameClientRpc</c> records its starter for a short window.
    /// </summary>
    internal static class EndGameGuard
    {
        // How long after an EndGameClientRpc its starter still counts as recent.
        private const float StarterWindowSeconds = 30f;

        /// <summary>
        /// -1 means there is no recorded starter. Reset only clears this; the stale time does not
        /// matter while it is -1.
        /// </summary>
        private static int _starter = -1;
        private static float _starterTime;

        internal static void Apply(Harmony harmony)
        {
            harmony.Patch(
                AccessTools.Method(typeof(StartOfRound), "EndGameClientRpc"),
                prefix: new HarmonyMethod(typeof(EndGameGuard), nameof(EndGameClientPrefix)));
            if (!RpcGuard.PatchSender(harmony, typeof(StartOfRound), "EndGameServerRpc"))
                return;
            harmony.Patch(
                AccessTools.Method(typeof(StartOfRound), "EndGameServerRpc"),
                prefix: new HarmonyMethod(typeof(EndGameGuard), nameof(EndGamePrefix)));
        }

        internal static void Reset()
        {
            _starter = -1;
        }

        /// <summary>
        /// The starter of the last end game on the host, or -1 once its window is over.
        /// </summary>
        internal static int RecentShipStarter()
        {
            // Worked example: a starter recorded at 100.0 s still counts at 130.0 s and no longer
            // counts after that.
            return _starter >= 0 && Time.realtimeSinceStartup - _starterTime <= StarterWindowSeconds ? _starter : -1;
        }

        /// <summary>
        /// Records the player id and time of an <c>EndGameClientRpc</c> when running as the server.
        /// </summary>
        private static void EndGameClientPrefix(StartOfRound __instance, int playerClientId)
        {
            try
            {
                // Only the host records the starter. On other clients this prefix does nothing and
                // the RPC still runs.
                if (!__instance.IsServer)
                    return;
                _starter = playerClientId;
                _starterTime = Time.realtimeSinceStartup;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("EndGameGuard starter record failed: " + e.Message);
            }
        }

        private static bool EndGamePrefix(StartOfRound __instance, int playerClientId)
        {
            // This rule is switched by the FurnitureGuard setting, which is checked before
            // anything else.
            if (!Plugin.FurnitureGuard.Value)
                return true;
            var guarding = false;
            try
            {
                if (!RpcGuard.IsRemoteExecute(__instance, out var sender))
                    return true;
                guarding = true;
                // A sender without a player index cannot be matched to the claimed id, so the RPC
                // is dropped.
                if (!RpcGuard.TryGetSenderIndex(sender, out var senderIndex))
                {
                    Offenders.Report(sender, "RPC-UNKNOWN-SENDER", "EndGameServerRpc");
                    return false;
                }
                var violation = AntiGriefRules.CheckEndGame(senderIndex, playerClientId);
                if (violation != null)
                {
                    Offenders.Report(sender, violation, $"claimed={playerClientId} actual={senderIndex}");
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"EndGameGuard failed: {e}");
                // Errors before the sender is known let the RPC run. Later errors drop it.
                return !guarding;
            }
        }
    }
}
