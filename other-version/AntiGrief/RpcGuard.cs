using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Unity.Netcode;

namespace LethalGuardPlus.AntiGrief
{
    // Shared sender-identity mechanism for RPC handler guards.
    //
    // The RPC handler registered in __initializeRpcs is patched to record
    // the sender client id while it runs; guards combine it with
    // __rpc_exec_stage == Execute to tell received remote calls from
    // host-local ones. Whenever that cannot be determined, guards fail
    // toward the game.
    internal static class RpcGuard
    {
        /// <summary>
        /// Value of the Execute stage in Netcode's RPC exec-stage enum. It is set while a received
        /// RPC is being run.
        /// </summary>
        private const int ExecStageExecute = 1; // NetworkBehaviour.__RpcExecStage.Execute

        /// <summary>
        /// Sender of the RPC whose handler is running right now. It is null outside of one.
        /// </summary>
        internal static ulong? CurrentSender;

        // patch the handler registered for a [ServerRpc] to record its
        // sender id; the handler is the ldftn nearest before the RPC's
        // name string in __initializeRpcs
        internal static bool PatchSender(Harmony harmony, Type type, string rpcName)
        {
            try
            {
                var handler = FindHandler(type, rpcName);
                if (handler == null) { Plugin.Log.LogWarning($"{rpcName}: handler not found, rule disabled."); return false; }
                harmony.Patch(handler,
                    prefix: new HarmonyMethod(typeof(RpcGuard), nameof(SenderPrefix)),
                    finalizer: new HarmonyMethod(typeof(RpcGuard), nameof(SenderFinalizer)));
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning($"{rpcName}: handler not found, rule disabled. {e}"); return false; }
        }

        private static MethodInfo FindHandler(Type type, string rpcName)
        {
            // Only the initializer declared on this type is searched, not the ones on base types.
            var initializer = AccessTools.DeclaredMethod(type, "__initializeRpcs");
            if (initializer == null) return null;
            var body = PatchProcessor.ReadMethodBody(initializer).ToList();
            for (int i = 0; i < body.Count; i++)
            {
                if (body[i].Key != OpCodes.Ldstr || !(body[i].Value is string s) || s != rpcName) continue;
                // the handler pointer is loaded before the RPC's name
                for (int j = i - 1; j >= 0; j--)
                {
                    // The closest ldftn before the name belongs to the same registration call.
                    // Searching stops at the first match.
                    if (body[j].Key == OpCodes.Ldftn) return body[j].Value as MethodInfo;
                }
                return null;
            }
            return null;
        }

        /// <summary>
        /// __2 is the handler's third argument, the RPC params that carry the sender.
        /// </summary>
        private static void SenderPrefix(__RpcParams __2, out ulong? __state)
        {
            __state = CurrentSender;
            CurrentSender = __2.Server.Receive.SenderClientId;
        }

        /// <summary>
        /// The finalizer restores the outer sender even when the handler throws, so nested RPCs do
        /// not leak their id.
        /// </summary>
        private static void SenderFinalizer(ulong? __state) { CurrentSender = __state; }

        private static readonly FieldInfo ExecStage = AccessTools.Field(typeof(NetworkBehaviour), "__rpc_exec_stage");

        internal static bool IsRemoteExecute(NetworkBehaviour behaviour, out ulong sender)
        {
            sender = 0;
            // Returns false, which means "not remote", whenever the sender or the stage cannot be
            // read. Guards then let the call through.
            if (behaviour == null || !behaviour.IsServer || !CurrentSender.HasValue || ExecStage == null) return false;
            if (Convert.ToInt32(ExecStage.GetValue(behaviour)) != ExecStageExecute) return false;
            sender = CurrentSender.Value;
            // Client id 0 is the host, so it never counts as a remote sender.
            return sender != 0uL;
        }

        // runs the call with __rpc_exec_stage forced to None (0) and
        // restores the previous stage afterwards
        internal static void CallAsSend(NetworkBehaviour behaviour, Action call)
        {
            // Forcing stage None makes the RPC method take its send path instead of executing. The
            // saved stage is put back even if the call throws.
            var saved = ExecStage.GetValue(behaviour);
            ExecStage.SetValue(behaviour, Enum.ToObject(ExecStage.FieldType, 0));
            try { call(); }
            finally { ExecStage.SetValue(behaviour, saved); }
        }

        internal static bool TryGetSenderIndex(ulong clientId, out int index)
        {
            index = -1;
            var playerList = StartOfRound.Instance?.ClientPlayerList;
            return playerList != null && playerList.TryGetValue(clientId, out index);
        }
    }
}
