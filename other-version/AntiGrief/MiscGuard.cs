/*
 * Blocks three debug server RPCs outright and checks the storage index sent with
 * ReturnUnlockableFromStorageServerRpc by remote callers. Each prefix is installed only after
 * RpcGuard has hooked the matching handler, because IsRemoteExecute needs the sender that hook
 * records.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using LethalGuardPlus.Rules;

namespace LethalGuardPlus.AntiGrief
{
    internal static class MiscGuard
    {

        // Debug_* RPCs are rejected whenever a remote client sends them.
        private static readonly string[] DebugRpcs =
        {
            "Debug_EnableTestRoomServerRpc", "Debug_ToggleAllowDeathServerRpc", "Debug_ReviveAllPlayersServerRpc"
        };

        internal static void Apply(Harmony harmony)
        {
            // Each debug RPC is patched on its own, so a missing or failing one disables only its
            // own rule.
            foreach (var name in DebugRpcs)
            {
                try
                {
                    var m = AccessTools.Method(typeof(StartOfRound), name);
                    if (m == null) { Plugin.Log.LogWarning($"{name}: method not found, rule disabled."); continue; }
                    if (RpcGuard.PatchSender(harmony, typeof(StartOfRound), name))
                        harmony.Patch(m, new HarmonyMethod(typeof(MiscGuard), nameof(DebugPrefix)));
                }
                catch (Exception e) { Plugin.Log.LogWarning($"MiscGuard {name}: patch failed, rule disabled. {e.Message}"); }
            }
            
            if (RpcGuard.PatchSender(harmony, typeof(StartOfRound), "ReturnUnlockableFromStorageServerRpc")) // the storage index is checked against the unlockables list
                harmony.Patch(AccessTools.Method(typeof(StartOfRound), "ReturnUnlockableFromStorageServerRpc"),
                    prefix: new HarmonyMethod(typeof(MiscGuard), nameof(StoragePrefix)));
        }

        /// <summary>
        /// There is no config switch here: every confirmed remote call is reported under the method
        /// name and skipped. The checking flag makes an exception before the remote check let the
        /// call run, and one after it drop the call.
        /// </summary>
        private static bool DebugPrefix(StartOfRound __instance, MethodBase __originalMethod)
        {
            bool checking = false;
            try
            {
                if (!RpcGuard.IsRemoteExecute(__instance, out var sender)) return true;
                checking = true;
                Offenders.Report(sender, "DEBUG-RPC", __originalMethod.Name);
                return false;
            }
            catch (Exception e) { Plugin.Log.LogWarning($"MiscGuard debug failed: {e.Message}"); return !checking; }
        }

        private static bool StoragePrefix(StartOfRound __instance, int unlockableID)
        {
            bool checking = false;
            try
            {
                if (!RpcGuard.IsRemoteExecute(__instance, out var sender)) { return true; }
                checking = true;
                // The sender must be in ClientPlayerList; a remote caller that is not a known
                // player is refused before the index is looked at.
                if (!RpcGuard.TryGetSenderIndex(sender, out _))
                {
                    Offenders.Report(sender, "RPC-UNKNOWN-SENDER", "ReturnUnlockableFromStorageServerRpc");
                    return false;
                }

                // A missing list counts as zero unlockables and is passed to MiscRules as is; any
                // non-null rule name rejects the call.
                int count = __instance.unlockablesList?.unlockables?.Count ?? 0;
                var rule = MiscRules.CheckStorageIndex(unlockableID, count);
                if (rule != null)
                {
                    Offenders.Report(sender, rule, $"ReturnUnlockableFromStorage id={unlockableID} count={count}");
                    return false;
                }
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning($"MiscGuard storage failed: {e.Message}"); return !checking; }
        }
    }

}
