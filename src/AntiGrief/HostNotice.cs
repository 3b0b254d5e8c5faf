/*
 * Shows offender notices as local chat lines. Notify filters each report by the grade of its rule
 * against the configured notice level. It keys the report by the player's Steam ID, or by client
 * ID when none is found, and hands it to the shared NoticeAggregator; any lines Record returns are
 * shown at once. A postfix on StartOfRound.Update flushes the aggregator at most once a second on
 * the server and may add the protection line. All output goes through Write, which calls
 * HUDManager.AddChatMessage by reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using LethalGuardPlus.Rules;
using UnityEngine;

namespace LethalGuardPlus.AntiGrief
{
    // Notices about offenders, written as local chat lines on the host's own HUD only.
    internal static class HostNotice
    {
        private const float ChatVisibleSec = 6f;

        /// <summary>
        /// Time of the last flush. TickPostfix returns early until a full second has passed since
        /// it.
        /// </summary>
        private static float _lastFlush;

        private static readonly NoticeAggregator Aggregator = new NoticeAggregator();
        private static readonly ProtectedNotice Protected = new ProtectedNotice();
        /// <summary>
        /// Looked up once by its four-parameter signature. If it is not found, Show logs and skips,
        /// and Write returns without output.
        /// </summary>
        private static readonly MethodInfo AddChatMessage = AccessTools.Method(typeof(HUDManager), "AddChatMessage",
            new[] { typeof(string), typeof(string), typeof(int), typeof(bool) });

        internal static void Apply(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(StartOfRound), "Update"),
                postfix: new HarmonyMethod(typeof(HostNotice), nameof(TickPostfix)));
        }

        internal static void Notify(ulong clientId, string rule, bool trusted)
        {
            try
            {
                if (!KickPolicy.ShouldNotify(RuleGrades.Of(rule), Plugin.NoticeLevel.Value)) return;
                FindPlayer(clientId, out ulong steamId, out string name);
                // A Steam ID of 0 is what FindPlayer leaves when nothing matches. The client ID is
                // then used instead, prefixed with "c:" to keep the two kinds of key apart.
                string key = steamId != 0 ? steamId.ToString() : $"c:{clientId}";
                Show(Aggregator.Record(key, name, rule, trusted, Time.realtimeSinceStartup));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Notice failed: {e}");
            }
        }

        // Once a second on the server: flush the gathered notices and show the protection line when due.
        private static void TickPostfix(StartOfRound __instance)
        {
            try
            {
                float now = Time.realtimeSinceStartup;
                // Both checks come before the timestamp is updated, so only server frames advance
                // it.
                if (now - _lastFlush < 1f || !__instance.IsServer) return;
                _lastFlush = now;
                Show(Aggregator.Flush(now));
                if (HUDManager.Instance != null && Protected.ShouldShow(now, Plugin.NoticeLevel.Value == NoticeLevel.Off))
                    Local(ProtectedNotice.Text(Plugin.Name, Plugin.Version));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Notice flush failed: " + e.Message);
            }
        }

        private static void Show(List<string> lines)
        {
            if (lines == null || lines.Count == 0) return;
            // Level Off suppresses aggregated notices here, but lines passed straight to Local or
            // Write are still shown.
            if (Plugin.NoticeLevel.Value == NoticeLevel.Off) return;
            if (HUDManager.Instance == null || AddChatMessage == null)
            {
                Plugin.Log.LogWarning("Notice: HUD not available, notice skipped.");
                return;
            }
            foreach (string line in lines) Write(line);
        }

        internal static void Local(string text) => Write(NoticeFormat.Info(text));

        internal static void Write(string line)
        {
            try
            {
                HUDManager hud = HUDManager.Instance;
                if (hud == null || AddChatMessage == null) return;
                // Arguments follow the looked-up signature (string, string, int, bool): the line,
                // an empty second string, -1 and false.
                AddChatMessage.Invoke(hud, new object[] { line, "", -1, false });
                // Pings the chat element for ChatVisibleSec (6 seconds) so the new line stays on
                // screen.
                if (hud.Chat != null) hud.PingHUDElement(hud.Chat, ChatVisibleSec, 1f, 0.2f);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Local chat line failed: " + e.Message);
            }
        }

        internal static string Safe(string s) => ChatSafe(s);

        internal static void Clear() => Aggregator.Clear();

        private static void FindPlayer(ulong clientId, out ulong steamId, out string name)
        {
            steamId = 0;
            name = $"clientId {clientId}";
            PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null) return;
            foreach (PlayerControllerB player in players)
            {
                // Only a slot whose player is controlled or dead matches. The first match wins;
                // with no match, the defaults set above stay.
                if (player != null && player.actualClientId == clientId && (player.isPlayerControlled || player.isPlayerDead))
                {
                    steamId = player.playerSteamId;
                    name = ChatSafe(player.playerUsername);
                    return;
                }
            }
        }

        // Angle brackets would be read as rich text tags in the chat.
        private static string ChatSafe(string s) => Offenders.Clean(s).Replace('<', '?').Replace('>', '?');
    }
}
