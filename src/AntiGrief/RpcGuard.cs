using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Unity.Netcode;

namespace LethalGuardPlus.AntiGrief {
    /// <summary>Works out which client sent the RPC being handled, by patching
    /// the subscriber the netcode generator wired up. Delegate-typed RPC
    /// handlers are found through the generated __initializeRpcs method, whose
    /// IL has a ldftn of the handler before the method's Name constant.</summary>
    internal static class RpcGuard {
        /// <summary>
        /// Read by reflection. If it is not found, IsRemoteExecute always returns false.
        /// </summary>
        private static readonly FieldInfo ExecStage =
            AccessTools.Field(typeof(NetworkBehaviour), "__rpc_exec_stage");
        /// <summary>
        /// Matches Execute in the exec-stage enum. CallAsSend writes 0 for Send.
        /// </summary>
        private const int ExecStageExecute = 1; // __RpcExecStage.Execute

        /// <summary>
        /// Set only while a patched handler runs. The finalizer puts the previous value back, so
        /// nested RPCs unwind correctly.
        /// </summary>
        internal static ulong? CurrentSender;

        /// <summary>Patches the named (non-static, delegate-style) RPC handler
        /// so <see cref="CurrentSender"/> is set while the original body runs.
        /// Returns false when the handler cannot be resolved safely.</summary>
        internal static bool PatchSender(Harmony harmony, Type type, string rpcName) {
            try {
                MethodInfo handler = FindHandler(type, rpcName);
                if (handler == null) {
                    Plugin.Log.LogWarning($"{rpcName}: handler not found, rule disabled.");
                    return false;
                }
                harmony.Patch(handler,
                    prefix: new HarmonyMethod(typeof(RpcGuard), nameof(SenderPrefix)),
                    finalizer: new HarmonyMethod(typeof(RpcGuard), nameof(SenderFinalizer)));
                return true;
            } catch (Exception e) {
                Plugin.Log.LogWarning($"{rpcName}: handler not found, rule disabled. {e}");
                return false;
            }
        }

        private static MethodInfo FindHandler(Type type, string rpcName) {
            // DeclaredMethod looks only at the type's own __initializeRpcs, not a base class's.
            MethodInfo init = AccessTools.DeclaredMethod(type, "__initializeRpcs");
            if (init == null) {
                return null;
            }
            var code = PatchProcessor.ReadMethodBody(init).ToList();
            for (int i = 0; i < code.Count; i++) {
                // Only the first ldstr equal to rpcName is used.
                if (code[i].Key != OpCodes.Ldstr || !(code[i].Value is string name) || name != rpcName) {
                    continue;
                }
                // Walks back to the nearest earlier ldftn. If there is none, the handler is not
                // resolved.
                for (int j = i - 1; j >= 0; j--) {
                    if (code[j].Key == OpCodes.Ldftn) {
                        // Yields null when the ldftn operand is not a MethodInfo.
                        return code[j].Value as MethodInfo;
                    }
                }
                return null;
            }
            return null;
        }

        /// <summary>
        /// __2 binds the handler's third parameter by position. The handler must take __RpcParams
        /// there.
        /// </summary>
        private static void SenderPrefix(Unity.Netcode.__RpcParams __2, out ulong? __state) {
            __state = CurrentSender;
            CurrentSender = __2.Server.Receive.SenderClientId;
        }

        private static void SenderFinalizer(ulong? __state) {
            CurrentSender = __state;
        }

        /// <summary>True when <paramref name="behaviour"/> is on the server and
        /// has a sender for the RPC currently running. Pairs with the
        /// finalizers on the SenderPrefix path, which restore
        /// <see cref="CurrentSender"/> once the original body has returned.</summary>
        internal static bool IsRemoteExecute(NetworkBehaviour behaviour, out ulong sender) {
            sender = 0ul;
            // False on a client, outside a patched handler, or when the exec-stage field was not
            // found.
            if (behaviour == null || !behaviour.IsServer || !CurrentSender.HasValue || ExecStage == null) {
                return false;
            }
            // The stage is a boxed enum, so it is converted before comparing with Execute.
            if (Convert.ToInt32(ExecStage.GetValue(behaviour)) != ExecStageExecute) {
                return false;
            }
            sender = CurrentSender.Value;
            // Sender 0 is the host, which is never treated as remote.
            return sender != 0ul;
        }

        /// <summary>Runs an RPC call with the behaviour's exec stage set to
        /// Send, so the RPC is sent rather than executed locally, then
        /// restores the previous stage.</summary>
        internal static void CallAsSend(NetworkBehaviour behaviour, Action call) {
            object before = ExecStage.GetValue(behaviour);
            ExecStage.SetValue(behaviour, Enum.ToObject(ExecStage.FieldType, 0)); // __RpcExecStage.Send
            try {
                call();
            } finally {
                // The previous stage comes back even if the call throws.
                ExecStage.SetValue(behaviour, before);
            }
        }

        internal static bool TryGetSenderIndex(ulong clientId, out int index) {
            index = -1;
            var map = StartOfRound.Instance?.ClientPlayerList;
            // ClientPlayerList maps a client id to its index in allPlayerScripts.
            return map != null && map.TryGetValue(clientId, out index);
        }
    }
}
