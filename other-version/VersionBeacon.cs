using System;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;

namespace LethalGuardPlus
{
    /// <summary>
    /// Sends this build's version to each client as soon as it is connected.
    /// </summary>
    internal static class VersionBeacon
    {
        internal const string MessageName = "LethalGuardPlus.Version";

        /// <summary>Sends the version string to a peer as soon as StartOfRound reports them connected.</summary>
        internal static void Apply(Harmony harmony)
        {
            try {
                var m = AccessTools.Method(typeof(StartOfRound), "OnClientConnect");
                if (m == null) {
                    Plugin.Log.LogWarning("VersionBeacon: join method not found, version is not sent.");
                    return;
                }
                harmony.Patch(m, postfix: new HarmonyMethod(typeof(VersionBeacon), nameof(Postfix)));
            } catch (Exception e) {
                Plugin.Log.LogWarning("VersionBeacon: patch failed, version is not sent. " + e.Message);
            }
        }

        /// <summary>
        /// A Harmony postfix: it runs after the game's own connect handling, so the lists checked
        /// below are already updated.
        /// </summary>
        private static void Postfix(StartOfRound __instance, ulong clientId)
        {
            try {
                // The method also runs on clients; sending is the server's job.
                var mgr = NetworkManager.Singleton;
                // The host is client 0 and already has the version, so nothing is sent to it.
                if (mgr == null || !mgr.IsServer || clientId == 0) return; // 0 is the host itself
                // Skip a client that is not (or no longer) connected.
                if (!__instance.ClientPlayerList.ContainsKey(clientId)
                    || !mgr.ConnectedClients.ContainsKey(clientId)) return;

                // Sent as plain text, so a receiver reads it with the same string call and the
                // same flag.
                string ver = "LethalGuard+ 2.0.3";
                // The buffer is sized with the same false flag used for the write, so the write
                // fits exactly. The using block frees the Temp allocation once the send returns.
                using (var writer = new FastBufferWriter(
                           FastBufferWriter.GetWriteSize(ver, false), Allocator.Temp)) {
                    writer.WriteValueSafe(ver, false);
                    mgr.CustomMessagingManager.SendNamedMessage(
                        MessageName, clientId, writer, NetworkDelivery.Reliable);
                }
            } catch (Exception e) {
                Plugin.Log.LogWarning("VersionBeacon: send failed for client " + clientId + ": " + e.Message);
            }
        }
    }
}
