/*
 * Adds host-side prefixes to StartOfRound for three debug RPCs and for
 * ReturnUnlockableFromStorageServerRpc, each installed only after RpcGuard's sender patch
 * succeeds. A remote call to a debug RPC is always reported and dropped. A storage request is
 * dropped when the sender has no player slot or the id fails MiscRules' check against the
 * unlockables count. Both prefixes let a call through when it is not confirmed as a remote
 * client's, and drop it if an error occurs after that confirmation.
 */
using System;
using System.Reflection;
using HarmonyLib;
using LethalGuardPlus.Rules;
using Unity.Netcode;

namespace LethalGuardPlus.AntiGrief {
    /// <summary>Drops debug server RPCs sent by clients, and client requests
    /// to return an unlockable from storage whose id is out of range.</summary>
    internal static class MiscGuard {
        /// <summary>
        /// Each name is looked up on StartOfRound and patched on its own.
        /// </summary>
        private static readonly string[] DebugRpcs = {
            "Debug_EnableTestRoomServerRpc",
            "Debug_ToggleAllowDeathServerRpc",
            "Debug_ReviveAllPlayersServerRpc"
        };

        internal static void Apply(Harmony harmony) {
            // A missing method or a failed patch disables only that one debug RPC; the loop goes
            // on to the next.
            foreach (string rpcName in DebugRpcs) {
                try {
                    MethodInfo original = AccessTools.Method(typeof(StartOfRound), rpcName);
                    if (original == null) {
                        Plugin.Log.LogWarning($"{rpcName}: method not found, rule disabled.");
                        continue;
                    }
                    if (RpcGuard.PatchSender(harmony, typeof(StartOfRound), rpcName)) {
                        harmony.Patch(original,
                            prefix: new HarmonyMethod(typeof(MiscGuard), nameof(DebugPrefix)));
                    }
                } catch (Exception e) {
                    Plugin.Log.LogWarning($"MiscGuard {rpcName}: patch failed, rule disabled. {e.Message}");
                }
            }
            if (RpcGuard.PatchSender(harmony, typeof(StartOfRound), "ReturnUnlockableFromStorageServerRpc")) {
                harmony.Patch(
                    AccessTools.Method(typeof(StartOfRound), "ReturnUnlockableFromStorageServerRpc"),
                    prefix: new HarmonyMethod(typeof(MiscGuard), nameof(StoragePrefix)));
            }
        }

        private static bool DebugPrefix(StartOfRound __instance, MethodBase __originalMethod) {
            bool handled = false;
            try {
                if (!RpcGuard.IsRemoteExecute(__instance, out ulong sender)) {
                    return true;
                }
                handled = true;
                // The method name comes from __originalMethod, so this one prefix serves all three
                // debug RPCs.
                Offenders.Report(sender, "DEBUG-RPC", __originalMethod.Name);
                return false;
            } catch (Exception e) {
                Plugin.Log.LogWarning($"MiscGuard debug failed: {e.Message}");
                return !handled;
            }
        }

        private static bool StoragePrefix(StartOfRound __instance, int unlockableID) {
            bool handled = false;
            try {
                if (!RpcGuard.IsRemoteExecute(__instance, out ulong sender)) {
                    return true;
                }
                handled = true;
                // A sender with no entry in ClientPlayerList is reported and dropped before the id
                // is examined.
                if (!RpcGuard.TryGetSenderIndex(sender, out int index)) {
                    Offenders.Report(sender, "RPC-UNKNOWN-SENDER", "ReturnUnlockableFromStorageServerRpc");
                    return false;
                }
                // A missing list or unlockables collection is treated as a count of 0.
                int count = __instance.unlockablesList?.unlockables?.Count ?? 0;
                // A null reason means the id passed the range check and the call proceeds.
                string reason = MiscRules.CheckStorageIndex(unlockableID, count);
                if (reason != null) {
                    Offenders.Report(sender, reason, $"ReturnUnlockableFromStorage id={unlockableID} count={count}");
                    return false;
                }
                return true;
            } catch (Exception e) {
                Plugin.Log.LogWarning($"MiscGuard storage failed: {e.Message}");
                return !handled;
            }
        }
    }
}
