/*
 * Writes a one-time session header. Apply adds a postfix to GameNetworkManager.Start, and that
 * postfix collects the game version and each loaded BepInEx plugin's GUID and version into lines
 * passed to Offenders.WriteHeaderTail.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace LethalGuardPlus
{
    /// <summary>
    /// Session header lines, written once from GameNetworkManager.Start: game version and loaded plugins.
    /// </summary>
    internal static class SessionLog
    {
        private static bool _written;

        /// <summary>Patches the session start that writes the header.</summary>
        internal static void Apply(Harmony harmony)
        {
            try {
                harmony.Patch(AccessTools.Method(typeof(GameNetworkManager), "Start"),
                              postfix: new HarmonyMethod(typeof(SessionLog), nameof(StartPostfix)));
            } catch (Exception e) {
                Plugin.Log.LogWarning("SessionLog: patch failed. " + e.Message);
            }
        }

        private static void StartPostfix()
        {
            if (_written) return;
            // The flag is set before the work, so a header that throws is not retried on a later
            // Start call; the header is attempted only once while the type is loaded.
            _written = true;
            try {
                var lines = new List<string>();
                var gnm = GameNetworkManager.Instance;
                // A missing manager instance records "?" instead of failing the whole header.
                lines.Add("Game version: " + (gnm != null ? gnm.gameVersionNum.ToString()
                                                           : "?"));
                lines.Add("Plugins (" + Chainloader.PluginInfos.Count + "):");
                foreach (var plugin in Chainloader.PluginInfos.Values)
                    lines.Add("  " + plugin.Metadata.GUID + " " + plugin.Metadata.Version);
                Offenders.WriteHeaderTail(lines);
            } catch (Exception e) {
                Plugin.Log.LogWarning("SessionLog: header failed. " + e.Message);
            }
        }
    }
}
