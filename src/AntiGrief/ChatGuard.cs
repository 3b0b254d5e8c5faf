/*
 * Guards two server-side `HUDManager` chat RPCs. `Guard` first lets `RpcGuard.PatchSender` prepare
 * the RPC, and adds the prefix only when that succeeds. Each prefix acts only when the ChatGuard
 * setting is on and the call is a remote execution. It then resolves the sender's player index and
 * rate limits through one `FloodCounter` keyed per sender. After that it either rewrites the `ref`
 * `chatMessage` and returns true, or returns false to drop the call. `Joined`, `MinimapSeen` and
 * `Rate` are static state shared by both prefixes and cleared together by `Reset`.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LethalGuardPlus.Rules;
using UnityEngine;

namespace LethalGuardPlus.AntiGrief
{
    /// <summary>
    /// Two server side chat RPCs, one patch each. <c>AddPlayerChatMessageServerRpc</c> is checked against the sender's
    /// own player index, rate limited and cleaned. <c>AddTextMessageServerRpc</c> lines are rate limited, classified,
    /// and then either rewritten and relayed or dropped.
    /// </summary>
    internal static class ChatGuard
    {
        /// <summary>
        /// These names are used both to find the methods and in every log and report text.
        /// </summary>
        private const string PlayerRpc = "AddPlayerChatMessageServerRpc";
        private const string SystemRpc = "AddTextMessageServerRpc";

        internal static void Apply(Harmony harmony)
        {
            Guard(harmony, PlayerRpc, nameof(PlayerChatPrefix));
            Guard(harmony, SystemRpc, nameof(SystemPrefix));
        }

        private static void Guard(Harmony harmony, string rpcName, string prefix)
        {
            try
            {
                // When `PatchSender` returns false, no prefix is added and nothing is logged, so
                // the rule is off for that RPC.
                if (!RpcGuard.PatchSender(harmony, typeof(HUDManager), rpcName))
                    return;
                harmony.Patch(
                    AccessTools.Method(typeof(HUDManager), rpcName),
                    prefix: new HarmonyMethod(typeof(ChatGuard), prefix));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"{rpcName}: patch failed, rule disabled. " + e.Message);
            }
        }

        // Per round state, cleared by Reset.
        private static readonly FloodCounter Rate = new FloodCounter();
        /// <summary>
        /// Senders that already sent a line classified as Joined, passed to `ClassifySystem` so it
        /// knows whether this sender has joined.
        /// </summary>
        private static readonly HashSet<ulong> Joined = new HashSet<ulong>();
        /// <summary>
        /// Senders whose Minimap version was already logged; the set's `Add` returning false is
        /// what stops repeat logging.
        /// </summary>
        private static readonly HashSet<ulong> MinimapSeen = new HashSet<ulong>();

        internal static void Reset()
        {
            Joined.Clear();
            MinimapSeen.Clear();
            Rate.Clear();
        }

        /// <summary>Notes a Minimap version line once per sender; returns whether the line was one.</summary>
        private static bool NoteMinimap(ulong sender, string message, string name)
        {
            if (!ChatRules.TryParseMinimapVersion(message, out var version))
                return false;
            // A repeat still returns true, so the caller drops the line without sampling it, but
            // no second log or notice is made.
            if (!MinimapSeen.Add(sender))
                return true;
            Plugin.Log.LogInfo($"[MOD] {Offenders.Describe(sender)} uses Minimap {version}");
            // The host-local notice runs the username through `HostNotice.Safe` and is skipped
            // when the notice level is Off.
            if (Plugin.NoticeLevel.Value != NoticeLevel.Off)
                HostNotice.Local(HostNotice.Safe(name) + " uses Minimap " + version);
            return true;
        }

        private static bool TooFast(ulong sender)
        {
            var max = Plugin.MaxChatMessagesPer5Seconds.Value;
            // The key is the same for both RPCs, so player and system lines from one sender count
            // toward a single limit, timed with `Environment.TickCount` milliseconds.
            if (!Rate.IsOverWindow("chat:" + sender, Environment.TickCount, max))
                return false;
            Offenders.Report(sender, "CHAT-RATE", $"> {max} messages in 5s");
            return true;
        }

        private static bool PlayerChatPrefix(HUDManager __instance, ref string chatMessage, int playerId)
        {
            // Decides the outcome in the catch block: an exception before guarding lets the
            // message through, one after drops it.
            var guarding = false;
            try
            {
                if (!Plugin.ChatGuard.Value || !RpcGuard.IsRemoteExecute(__instance, out var sender))
                    return true;
                guarding = true;
                if (!RpcGuard.TryGetSenderIndex(sender, out var senderIndex))
                {
                    Offenders.Report(sender, "RPC-UNKNOWN-SENDER", PlayerRpc);
                    return false;
                }
                // A non-null result is a rule name, reported with the claimed and real index and
                // the cleaned text.
                var violation = ChatRules.CheckPlayerChat(senderIndex, playerId);
                if (violation != null)
                {
                    Offenders.Report(sender, violation,
                        $"playerId={playerId} own={senderIndex} text=\"{Offenders.Clean(chatMessage)}\"");
                    return false;
                }
                // A null message is dropped before cleaning. Because the rate check comes after
                // the index check, a rejected spoofed line is not counted toward the rate.
                if (chatMessage == null || TooFast(sender))
                    return false;
                var cleaned = ChatRules.CleanPlayerChat(chatMessage);
                // String inequality here compares content, so a sample is written only when
                // cleaning changed the text.
                if (cleaned != chatMessage)
                    Offenders.Sample("CHAT-REWRITE-SAMPLE",
                        $"{Offenders.Describe(sender)} player \"{Offenders.Clean(chatMessage)}\" -> \"{Offenders.Clean(cleaned)}\"");
                // Assigning the `ref` parameter replaces the argument the original RPC receives.
                chatMessage = cleaned;
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"ChatGuard {PlayerRpc} failed: " + e.Message);
                return !guarding;
            }
        }

        private static bool SystemPrefix(HUDManager __instance, ref string chatMessage)
        {
            var guarding = false;
            try
            {
                if (!Plugin.ChatGuard.Value || !RpcGuard.IsRemoteExecute(__instance, out var sender))
                    return true;
                guarding = true;
                if (!RpcGuard.TryGetSenderIndex(sender, out var senderIndex))
                {
                    Offenders.Report(sender, "RPC-UNKNOWN-SENDER", SystemRpc);
                    return false;
                }
                // Null is rejected here, before the message is classified or rewritten.
                if (chatMessage == null || TooFast(sender))
                    return false;
                // `senderIndex` comes from `TryGetSenderIndex` and indexes `allPlayerScripts`
                // directly; if that throws, the catch drops the line.
                var player = StartOfRound.Instance.allPlayerScripts[senderIndex];
                // Classification uses whether the sender has joined, whether its player is dead
                // and the recent ship starter recorded by `EndGameGuard`.
                var kind = ChatRules.ClassifySystem(chatMessage, senderIndex, Joined.Contains(sender), player.isPlayerDead,
                    EndGameGuard.RecentShipStarter());
                // The sender is marked only after classifying, so its first Joined line is
                // classified with joined still false.
                if (kind == ChatRules.SystemKind.Joined)
                    Joined.Add(sender);
                if (!ChatRules.Relays(kind))
                {
                    // A Minimap version line is noted instead of being sampled as a dropped line.
                    if (!NoteMinimap(sender, chatMessage, player.playerUsername))
                        Offenders.Sample("CHAT-REWRITE-SAMPLE",
                            $"{Offenders.Describe(sender)} hidden line dropped \"{Offenders.Clean(chatMessage)}\"");
                    return false;
                }
                // The rewrite is given the server's own username for the sender, not a name taken
                // from the text.
                var rewritten = ChatRules.RewriteSystem(chatMessage, kind, player.playerUsername);
                if (rewritten != chatMessage)
                    Offenders.Sample("CHAT-REWRITE-SAMPLE",
                        $"{Offenders.Describe(sender)} system({kind}) \"{Offenders.Clean(chatMessage)}\" -> \"{Offenders.Clean(rewritten)}\"");
                chatMessage = rewritten;
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"ChatGuard {SystemRpc} failed: " + e.Message);
                return !guarding;
            }
        }
    }
}
