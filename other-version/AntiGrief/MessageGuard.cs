/*
 * Screens each message Netcode's message manager dispatches on the server. Apply finds the
 * internal types and fields by reflection and wraps HandleMessage with a prefix and a finalizer.
 * The prefix records the remote sender in RemoteSender and sorts the message through the reverse
 * type map. It runs size and spawn checks for server RPCs and a size check for custom messages,
 * then lets a flood verdict override them. Every remote message is also tallied into per-sender
 * windows that produce rate samples, and a rejected message has its reader disposed and the
 * original handler skipped.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using LethalGuardPlus.Rules;

namespace LethalGuardPlus.AntiGrief
{
    // Netcode layer protection. Patches NetworkMessageManager.HandleMessage
    // so server RPCs and custom (named / unnamed) messages from remote
    // clients are checked for size, readable metadata and flooding before
    // they are handled. The message tables are reached by reflection.
    //
    // Only remote traffic on the server is checked; host-local messages
    // pass untouched.
    internal static class MessageGuard
    {
        /// <summary>
        /// Payload ceiling shared by the RPC and custom-message checks; the same value is quoted as
        /// the limit in report details.
        /// </summary>
        private const int MaxPayloadBytes = 65536;
        /// <summary>
        /// Length of a Track window in seconds, compared in milliseconds against
        /// Environment.TickCount, and the span quoted in flood reports.
        /// </summary>
        private const int FloodWindowSeconds = 5;

        private static FieldInfo _reverseTypeMap;
        private static FieldInfo _headerType;
        private static Type _serverRpc;
        private static Type _named;
        private static Type _unnamed;

        /// <summary>
        /// Per-sender tallies for one Track window: Start is the TickCount in milliseconds when the
        /// window opened, and the two byte maxima hold the largest size seen per message kind.
        /// </summary>
        private class Stats
        {
            public int Start;
            public int Count;
            public int Rpc;
            public int Custom;
            public int MaxRpcBytes;
            public int MaxCustomBytes;
        }

        /// <summary>
        /// Keyed by the sender id as a string; Reset swaps in a fresh counter instead of clearing
        /// this one.
        /// </summary>
        private static FloodCounter _flood = new FloodCounter();
        private static readonly Dictionary<ulong, Stats> Windows = new Dictionary<ulong, Stats>();

        // sender of the remote message being handled, null otherwise
        internal static ulong? RemoteSender;

        internal static void Apply(Harmony harmony)
        {
            var manager = AccessTools.TypeByName("Unity.Netcode.NetworkMessageManager");
            var header = AccessTools.TypeByName("Unity.Netcode.NetworkMessageHeader");
            _serverRpc = AccessTools.TypeByName("Unity.Netcode.ServerRpcMessage");
            _named = AccessTools.TypeByName("Unity.Netcode.NamedMessage");
            _unnamed = AccessTools.TypeByName("Unity.Netcode.UnnamedMessage");
            _reverseTypeMap = manager == null ? null : AccessTools.Field(manager, "m_ReverseTypeMap");
            _headerType = header == null ? null : AccessTools.Field(header, "MessageType");
            var original = manager == null ? null : AccessTools.Method(manager, "HandleMessage");

            // Missing internals abort Apply with an exception before HandleMessage is patched, so
            // no half-working prefix is installed.
            if (original == null || _reverseTypeMap == null || _headerType == null || _serverRpc == null)
                throw new MissingMemberException("Netcode message internals not found");

            harmony.Patch(original,
                prefix: new HarmonyMethod(typeof(MessageGuard), nameof(HandlePrefix)),
                finalizer: new HarmonyMethod(typeof(MessageGuard), nameof(HandleFinalizer)));
        }

        internal static void Reset()
        {
            _flood = new FloodCounter();
            Windows.Clear();
            RemoteSender = null;
        }

        // __state carries the enclosing sender so nested dispatch restores it
        private static bool HandlePrefix(object __instance, object[] __args, FastBufferReader reader,
            ulong senderId, out ulong? __state)
        {
            __state = RemoteSender;
            try
            {
                var nm = global::Unity.Netcode.NetworkManager.Singleton;
                // Client id 0 is the server itself, so host-local messages, non-server peers and a
                // missing manager all clear RemoteSender and pass untouched.
                if (nm == null || !nm.IsServer || senderId == 0) { RemoteSender = null; return true; }
                RemoteSender = senderId;
                // RemoteSender is set before the config check, so it stays set even when the
                // message checks are turned off.
                if (!Plugin.MessageGuard.Value) return true;

                var kind = KindOf(__instance, __args[0]);
                // For server RPCs CheckRpc replaces this with the bytes left after the metadata,
                // so Track records payload size for RPCs and full length for custom messages.
                int size = reader.Length;
                int now = Environment.TickCount;
                string rule = null;
                string detail = null;

                if (kind == MessageKind.ServerRpc)
                    rule = CheckRpc(nm, reader, out detail, out size);
                else if (kind == MessageKind.Custom)
                {
                    rule = MessageRules.Check(kind, size, 0, true, MaxPayloadBytes);
                    detail = $"{size} bytes (limit {MaxPayloadBytes})";
                }

                // A flood overrides every other reason except an oversize RPC.
                if (_flood.IsFlood(senderId.ToString(), now, Plugin.MaxNetMessagesPerSecond.Value) && rule != "RPC-OVERSIZE")
                {
                    rule = "MESSAGE-FLOOD";
                    detail = $"{_flood.CountOf(senderId.ToString())} messages in {FloodWindowSeconds}s (limit {Plugin.MaxNetMessagesPerSecond.Value}/s)";
                }

                // Tallied before the verdict, so rejected messages still count toward the sender's
                // window.
                Track(senderId, now, kind, size);
                if (rule == null) return true;
                // An RPC aimed at an unspawned object is dropped without a report.
                if (rule != "RPC-BEFORE-SPAWN") Offenders.Report(senderId, rule, detail);
                reader.Dispose();
                return false;
            }
            catch (Exception e)
            {
                // fail open - the message is handled as usual and the
                // finalizer still restores the sender
                Plugin.Log.LogWarning("MessageGuard error, message passed through: " + e.Message);
                return true;
            }
        }

        /// <summary>
        /// Runs even when HandleMessage throws, so an inner dispatch cannot leave its sender in
        /// place for the outer one.
        /// </summary>
        private static void HandleFinalizer(ulong? __state) { RemoteSender = __state; }

        // Metadata is read in place and the reader is put back - the real
        // handler gets the full message either way
        private static string CheckRpc(NetworkManager nm, FastBufferReader reader, out string detail, out int payload)
        {
            int start = reader.Position;
            ulong networkObject;
            ushort behaviour;
            uint method;
            try
            {
                // Reads the network object id, behaviour index and method hash in this order; the
                // payload is whatever remains after them.
                ByteUnpacker.ReadValueBitPacked(reader, out networkObject);
                ByteUnpacker.ReadValueBitPacked(reader, out behaviour);
                ByteUnpacker.ReadValueBitPacked(reader, out method);
                payload = reader.Length - reader.Position;
            }
            catch (Exception e)
            {
                // A failed read counts the whole message as payload; the finally seek rewinds the
                // reader in both outcomes.
                payload = reader.Length;
                detail = $"metadata unreadable ({reader.Length} bytes): {e.GetType().Name}";
                return "RPC-MALFORMED";
            }
            finally { reader.Seek(start); }

            bool spawned = nm.SpawnManager != null &&
                           nm.SpawnManager.SpawnedObjects.ContainsKey(networkObject);
            string rule = MessageRules.Check(MessageKind.ServerRpc, payload, networkObject, spawned, MaxPayloadBytes);
            // The detail is only used when the rule is non-null; any rule other than oversize is
            // described as an unspawned target.
            detail = rule == "RPC-OVERSIZE"
                ? $"{payload} bytes (Netcode max {MaxPayloadBytes}) object={networkObject} method={method}"
                : $"object={networkObject} behaviour={behaviour} method={method} is not spawned";
            return rule;
        }

        private static MessageKind KindOf(object manager, object header)
        {
            // The reverse map is a Type array indexed by the header's MessageType; a missing map,
            // a null header or an index past its end gives Other instead of an exception.
            var types = _reverseTypeMap.GetValue(manager) as Type[];
            if (types == null || header == null) return MessageKind.Other;
            uint type = (uint)_headerType.GetValue(header);
            if (type >= types.Length) return MessageKind.Other;

            var t = types[type];
            if (t == _serverRpc) return MessageKind.ServerRpc;
            if (t == _named || t == _unnamed) return MessageKind.Custom;
            return MessageKind.Other;
        }

        private static void Track(ulong sender, int now, MessageKind kind, int size)
        {
            if (!Windows.TryGetValue(sender, out var w))
                Windows[sender] = w = new Stats { Start = now };
            // Windows are back to back: once five seconds have passed since Start, the finished
            // window may be sampled and a new one opens at now, before this message is counted.
            if (now - w.Start >= FloodWindowSeconds * 1000)
            {
                // The sample threshold is a quarter above the per-second setting, multiplied
                // before the integer division: a setting of 20 gives 20*5/4 = 25 messages, and any
                // payload over 8192 bytes also triggers a sample.
                int limit = Plugin.MaxNetMessagesPerSecond.Value * 5 / 4;
                if (w.Count >= limit || w.MaxRpcBytes > 8192 || w.MaxCustomBytes > 8192)
                    Offenders.Sample("MESSAGE-RATE-SAMPLE",
                        $"{Offenders.Describe(sender)} total={w.Count} rpc={w.Rpc} custom={w.Custom} " +
                        $"maxRpcBytes={w.MaxRpcBytes} maxCustomBytes={w.MaxCustomBytes} in {FloodWindowSeconds}s");
                Windows[sender] = w = new Stats { Start = now };
            }
            w.Count++;
            if (kind == MessageKind.ServerRpc) { w.Rpc++; w.MaxRpcBytes = Math.Max(w.MaxRpcBytes, size); }
            else if (kind == MessageKind.Custom) { w.Custom++; w.MaxCustomBytes = Math.Max(w.MaxCustomBytes, size); }
        }
    }
}
