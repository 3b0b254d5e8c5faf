/*
 * Adds a postfix to GameNetworkManager.Start that builds header lines, namely the game version and
 * the GUID and version of each loaded BepInEx plugin, and hands them to Offenders.WriteHeaderTail.
 * The _written flag limits this to the first Start call in the process, and failures are logged as
 * warnings.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace LethalGuardPlus
{
    // Writes the game version and the list of loaded plugins to the session log once,
    // after the game's network manager has started.
    internal static class SessionLog
    {
        static bool _written;

        internal static void Apply(Harmony harmony)
        {
            try
            {
                // A failed patch is logged and does not stop the plugin from loading, but the
                // header is then never written.
                harmony.Patch(
                    AccessTools.Method(typeof(GameNetworkManager), "Start"),
                    postfix: new HarmonyMethod(typeof(SessionLog), nameof(StartPostfix)));
            }
            catch (Exception e) { Plugin.Log.LogWarning("SessionLog: patch failed. " + e.Message); }
        }

        static void StartPostfix()
        {
            if (_written) return;
            // Set before the work starts, so a header that fails is not tried again.
            _written = true;
            try
            {
                var header = new List<string>();
                var game = GameNetworkManager.Instance;
                // "?" is written when no manager instance exists yet.
                header.Add("Game version: " + (game != null ? game.gameVersionNum.ToString() : "?"));
                header.Add("Plugins (" + Chainloader.PluginInfos.Count + "):");
                foreach (var p in Chainloader.PluginInfos.Values)
                    header.Add("  " + p.Metadata.GUID + " " + p.Metadata.Version);
                Offenders.WriteHeaderTail(header);
            }
            catch (Exception e) { Plugin.Log.LogWarning("SessionLog: header failed. " + e.Message); }
        }
    }
}
