/*
 * Inspects each message that Netcode's NetworkMessageManager.HandleMessage receives on the server,
 * before the message handler runs. The prefix maps the header's type index through the manager's
 * reverse type map to a MessageKind and runs connection-phase checks. If the guard is enabled, it
 * then checks server RPC and custom message payloads and a per-sender flood limit. A rejected
 * message has its reader disposed and the original is skipped. RemoteSender holds the sender
 * during handling and the finalizer restores the previous value, while per-sender Stats windows
 * feed rate samples and Reset clears flood and window state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using LethalGuardPlus.Rules;
using Unity.Netcode;
using UnityEngine;

namespace LethalGuardPlus.AntiGrief {
    /// <summary>Watches every inbound message dispatch on the host. It checks
    /// connection-phase messages, server RPC metadata and size, custom message
    /// size and the per-sender message rate.
    /// The flood maps are tiny and only touched from prefixes that run
    /// on Unity's main thread.</summary>
    internal static class MessageGuard {
        /// <summary>
        /// Tallies for one sender's current window, which begins at Start (Environment.TickCount
        /// milliseconds): total messages, RPC and custom counts, and the largest size of each.
        /// </summary>
        private sealed class Stats {
            public int Start;
            public int Count, Rpc, Custom;
            public int MaxRpcBytes, MaxCustomBytes;
        }

        // Sender of the message being handled; the finalizer restores the
        // previous value.
        internal static ulong? RemoteSender;

        /// <summary>
        /// Byte cap passed to MessageRules for both RPC payloads and custom message lengths.
        /// </summary>
        private const int NetMessageMaxBytes = 65536;
        /// <summary>
        /// Connection requests longer than this are dropped with only a sample, not a report.
        /// </summary>
        private const int RequestMaxBytes = 65536;
        /// <summary>
        /// Length of a Track window in milliseconds; divided by 1000 it gives the "5s" in the
        /// report text.
        /// </summary>
        private const int WindowMs = 5000;
        /// <summary>
        /// Caps NET-UNAPPROVED samples. Reset does not zero _unapprovedLogs, so the cap counts
        /// across sessions.
        /// </summary>
        private const int MaxUnapprovedLogs = 64;
        private static int _unapprovedLogs;
        /// <summary>
        /// Reflection handles resolved in Apply and read by KindOf on every message.
        /// </summary>
        private static FieldInfo _reverseTypeMap, _headerType;
        /// <summary>
        /// Types compared in KindOf. _connectionRequest and _proxy may stay null, which turns off
        /// the checks that depend on them.
        /// </summary>
        private static Type _serverRpc, _named, _unnamed, _connectionRequest, _proxy;
        /// <summary>
        /// Reset replaces this counter with a new instance instead of clearing it.
        /// </summary>
        private static FloodCounter _flood = new FloodCounter();
        private static readonly Dictionary<ulong, Stats> Windows = new Dictionary<ulong, Stats>();

        internal static void Apply(Harmony harmony) {
            // The handle method, reverse map field, header field and ServerRpc type are required,
            // and Apply throws without them. The connection request and proxy types are optional
            // and only warned about.
            Type manager = AccessTools.TypeByName("Unity.Netcode.NetworkMessageManager");
            Type header = AccessTools.TypeByName("Unity.Netcode.NetworkMessageHeader");
            _serverRpc = AccessTools.TypeByName("Unity.Netcode.ServerRpcMessage");
            _named = AccessTools.TypeByName("Unity.Netcode.NamedMessage");
            _unnamed = AccessTools.TypeByName("Unity.Netcode.UnnamedMessage");
            _connectionRequest = AccessTools.TypeByName("Unity.Netcode.ConnectionRequestMessage");
            if (_connectionRequest == null) {
                Plugin.Log.LogWarning("MessageGuard: connection request type not found; unapproved message check is OFF.");
            }
            _proxy = AccessTools.TypeByName("Unity.Netcode.ProxyMessage");
            if (_proxy == null) {
                Plugin.Log.LogWarning("MessageGuard: proxy message type not found; the proxy crash fix is OFF.");
            }
            _reverseTypeMap = manager == null ? null : AccessTools.Field(manager, "m_ReverseTypeMap");
            _headerType = header == null ? null : AccessTools.Field(header, "MessageType");
            MethodInfo handle = manager == null ? null
                : AccessTools.Method(manager, "HandleMessage");
            if (handle == null || _reverseTypeMap == null || _headerType == null || _serverRpc == null) {
                throw new MissingMemberException("Netcode message internals not found");
            }
            harmony.Patch(handle,
                prefix: new HarmonyMethod(typeof(MessageGuard), nameof(HandlePrefix)),
                finalizer: new HarmonyMethod(typeof(MessageGuard), nameof(HandleFinalizer)));
        }

        /// <summary>Clears per-session state. Run from the death-to-lobby reset.</summary>
        internal static void Reset() {
            _flood = new FloodCounter();
            Windows.Clear();
            RemoteSender = null;
        }

        private static bool HandlePrefix(object __instance, object[] __args,
                                          FastBufferReader reader, ulong senderId,
                                          out ulong? __state) {
            // Saves the outer sender so HandleFinalizer can restore it after this message, even if
            // the handler throws.
            __state = RemoteSender;
            try {
                NetworkManager nm = NetworkManager.Singleton;
                // Only the server checks messages; messages from the host itself pass.
                if (nm == null || !nm.IsServer || senderId == 0ul) {
                    // Cleared so handlers of host or client-side messages never see a stale remote
                    // sender.
                    RemoteSender = null;
                    return true;
                }
                RemoteSender = senderId;
                // The first argument of HandleMessage is passed to KindOf as the message header.
                MessageKind kind = KindOf(__instance, __args[0]);
                // Connection checks run whenever the connection request type resolved, even with
                // the MessageGuard option off. Unknown kinds skip them.
                if (_connectionRequest != null && kind != MessageKind.Unknown
                    && !CheckConnection(nm, reader, senderId, kind)) {
                    reader.Dispose();
                    return false;
                }
                if (!Plugin.MessageGuard.Value) {
                    return true;
                }
                // size starts as the whole message length; for RPCs, CheckRpc replaces it with the
                // payload length after the metadata.
                int size = reader.Length;
                int now = Environment.TickCount;
                string reason = null;
                string detail = null;
                if (kind == MessageKind.ServerRpc) {
                    reason = CheckRpc(nm, reader, out detail, out size);
                } else if (kind == MessageKind.Custom) {
                    // Custom messages target no object, so 0 and true are passed for the object id
                    // and the spawned flag.
                    reason = MessageRules.Check(kind, size, 0ul, true, NetMessageMaxBytes);
                    detail = $"{size} bytes (limit {NetMessageMaxBytes})";
                }
                // An oversized RPC is reported once as RPC-OVERSIZE; never also as flood.
                if (_flood.IsFlood(senderId.ToString(), now, Plugin.MaxNetMessagesPerSecond.Value)
                    && reason != "RPC-OVERSIZE") {
                    // A flood replaces any other reason except RPC-OVERSIZE. For example, a
                    // before-spawn RPC sent during a flood is reported as MESSAGE-FLOOD.
                    reason = "MESSAGE-FLOOD";
                    // With a limit of 50, the detail reads "N messages in 5s (limit 50/s)".
                    detail = $"{_flood.CountOf(senderId.ToString())} messages in {WindowMs / 1000}s " +
                             $"(limit {Plugin.MaxNetMessagesPerSecond.Value}/s)";
                }
                // Tracked after the checks, including messages about to be dropped, so samples
                // reflect everything the sender sent.
                Track(senderId, now, kind, size);
                if (reason == null) {
                    return true;
                }
                // An RPC for an object that is not spawned yet is dropped
                // without a report. Oversize and flood stay strict.
                if (reason != "RPC-BEFORE-SPAWN") {
                    Offenders.Report(senderId, reason, detail);
                }
                reader.Dispose();
                return false;
            } catch (Exception e) {
                // A guard error lets the message through and logs only the exception message.
                Plugin.Log.LogWarning($"MessageGuard error, message passed through: {e.Message}");
                return true;
            }
        }

        /// <summary>Connection-phase checks: drops messages from senders that
        /// are neither connected nor pending, proxy messages with a bad target
        /// count, and oversized or malformed connection requests.</summary>
        private static bool CheckConnection(NetworkManager nm, FastBufferReader reader,
                                             ulong senderId, MessageKind kind) {
            bool isRequest = kind == MessageKind.ConnectionRequest;
            // The sender must be a connected or pending client, as judged by ConnectionRules.
            if (!ConnectionRules.AllowFromSender(nm.ConnectedClients.ContainsKey(senderId),
                                                 nm.PendingClients.ContainsKey(senderId))) {
                // Only the first MaxUnapprovedLogs drops are sampled; later ones are dropped
                // silently.
                if (_unapprovedLogs < MaxUnapprovedLogs) {
                    _unapprovedLogs++;
                    Offenders.Sample("NET-UNAPPROVED", $"clientId={senderId} kind={kind} {reader.Length} bytes");
                }
                return false;
            }
            int declared;
            // Reject proxy messages whose declared target count overruns the
            // message instead of letting Netcode read past it.
            if (kind == MessageKind.Proxy) {
                // The rule gets the whole buffer plus the current read position and reports the
                // declared target count through declared.
                if (ConnectionRules.HasBadProxyTargets(reader.ToArray(), reader.Position, out declared)) {
                    string detail = $"proxy target count {declared} in a {reader.Length} byte message";
                    // A real Steam id is appended to the report when BanGuard can resolve one for
                    // this client.
                    if (BanGuard.TryGetRealSteamId(senderId, out ulong realSteamId)) {
                        detail += $" realSteamId={realSteamId}";
                    }
                    Offenders.Report(senderId, "NET-BAD-LENGTH", detail);
                    return false;
                }
                return true;
            }
            // Kinds other than a proxy message or a connection request pass the connection-phase
            // checks.
            if (!isRequest) {
                return true;
            }
            // Size is checked first, so an oversized request is never parsed for its data length.
            if (reader.Length > RequestMaxBytes) {
                Offenders.Sample("NET-LARGE-REQUEST", $"clientId={senderId} {reader.Length} bytes");
                return false;
            }
            // Reject a connection request whose declared data length overruns
            // the request before Netcode reads it.
            if (ConnectionRules.HasBadDataLength(reader.ToArray(), out declared)) {
                Offenders.Report(senderId, "NET-BAD-LENGTH",
                    $"connection data length {declared} in a {reader.Length} byte request");
                return false;
            }
            return true;
        }

        /// <summary>
        /// As a Harmony finalizer it runs whether the original returned or threw, so RemoteSender
        /// never leaks past one message.
        /// </summary>
        private static void HandleFinalizer(ulong? __state) {
            RemoteSender = __state;
        }

        // ---- ServerRpcMessage parsing -------------------------------------
        // Metadata is three BitPacked values, the RPC must target a spawned
        // NetworkObject, and the payload has a hard cap.

        private static string CheckRpc(NetworkManager nm, FastBufferReader reader,
                                        out string detail, out int payload) {
            // The start position is kept so the finally block seeks back, leaving the reader where
            // Netcode's own handler expects it.
            int start = reader.Position;
            ulong objectId;
            ushort behaviourIndex;
            uint methodId;
            bool spawned;
            string reason;
            try {
                ByteUnpacker.ReadValueBitPacked(reader, out objectId);
                ByteUnpacker.ReadValueBitPacked(reader, out behaviourIndex);
                ByteUnpacker.ReadValueBitPacked(reader, out methodId);
                // Example: a 40-byte reader whose metadata ends at position 6 gives a payload of
                // 34 bytes.
                payload = reader.Length - reader.Position;
            } catch (Exception e) {
                // Unreadable metadata counts the whole message as payload and yields RPC-MALFORMED
                // before any spawn lookup.
                payload = reader.Length;
                detail = $"metadata unreadable ({reader.Length} bytes): {e.GetType().Name}";
                return "RPC-MALFORMED";
            } finally {
                reader.Seek(start);
            }
            // An object counts as spawned only if the SpawnManager exists and lists the object id.
            spawned = nm.SpawnManager != null && nm.SpawnManager.SpawnedObjects.ContainsKey(objectId);
            reason = MessageRules.Check(MessageKind.ServerRpc, payload, objectId, spawned, NetMessageMaxBytes);
            // Any non-null reason other than RPC-OVERSIZE gets the not-spawned text; when the
            // reason is null, the detail is never used.
            detail = reason == "RPC-OVERSIZE"
                ? $"{payload} bytes (Netcode max {NetMessageMaxBytes}) object={objectId} method={methodId}"
                : $"object={objectId} behaviour={behaviourIndex} method={methodId} is not spawned";
            return reason;
        }

        // ---- helpers -------------------------------------------------------

        private static MessageKind KindOf(object manager, object header) {
            // The map is indexed by the header's MessageType value.
            Type[] map = _reverseTypeMap.GetValue(manager) as Type[];
            if (map == null || header == null) {
                return MessageKind.Unknown;
            }
            uint typeIndex = (uint) _headerType.GetValue(header);
            // An out-of-range index yields Unknown, which also skips the connection-phase checks.
            if (typeIndex >= (uint) map.Length) {
                return MessageKind.Unknown;
            }
            Type t = map[(int) typeIndex];
            if (t == _connectionRequest) {
                return MessageKind.ConnectionRequest;
            }
            if (t == _proxy) {
                return MessageKind.Proxy;
            }
            if (t == _serverRpc) {
                return MessageKind.ServerRpc;
            }
            if (t == _named || t == _unnamed) {
                return MessageKind.Custom;
            }
            // A resolved type that none of the watched types match.
            return MessageKind.Other;
        }

        /// <summary>Counts messages per sender and samples every 5-second
        /// window that reaches 1.25 times the per-second limit or carried a
        /// message over 8192 bytes.</summary>
        private static void Track(ulong sender, int now, MessageKind kind, int size) {
            // A sender's first message opens its first window at the current tick.
            if (!Windows.TryGetValue(sender, out Stats s)) {
                Windows[sender] = s = new Stats { Start = now };
            }
            // Windows close lazily on the sender's next message at least 5000 ms later, so the
            // last window of a sender who goes quiet is never sampled.
            if (now - s.Start >= WindowMs) {
                // Integer math: a limit of 40 gives 50 messages per window, and a limit of 10
                // gives 12.
                int ceiling = Plugin.MaxNetMessagesPerSecond.Value * 5 / 4;
                if (s.Count >= ceiling || s.MaxRpcBytes > 8192 || s.MaxCustomBytes > 8192) {
                    Offenders.Sample("MESSAGE-RATE-SAMPLE",
                        $"{Offenders.Describe(sender)} total={s.Count} rpc={s.Rpc} custom={s.Custom} " +
                        $"maxRpcBytes={s.MaxRpcBytes} maxCustomBytes={s.MaxCustomBytes} in {WindowMs / 1000}s");
                }
                // The new window starts at this message, not at the old Start plus 5000 ms.
                Windows[sender] = s = new Stats { Start = now };
            }
            // The current message is counted after any rollover, so it belongs to the new window.
            s.Count++;
            if (kind == MessageKind.ServerRpc) {
                s.Rpc++;
                s.MaxRpcBytes = Math.Max(s.MaxRpcBytes, size);
            } else if (kind == MessageKind.Custom) {
                s.Custom++;
                s.MaxCustomBytes = Math.Max(s.MaxCustomBytes, size);
            }
        }
    }
}
