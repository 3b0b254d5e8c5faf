/*
 * Adds a postfix to StartOfRound.OnClientConnect that sends the joining client one reliable named
 * message holding "<Name> <Version>". It runs only on the server, skips client id 0, and sends
 * only when the id is in both the player list and Netcode's connected clients. If the method is
 * missing or the patch fails, a warning is logged and no version is ever sent.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;

namespace LethalGuardPlus
{
    // Sends this plugin's version to every client that joins a server running it.
    internal static class VersionBeacon
    {
        internal const string MessageName = "LethalGuardPlus.Version";

        internal static void Apply(Harmony harmony)
        {
            try
            {
                MethodInfo join = AccessTools.Method(typeof(StartOfRound), "OnClientConnect");
                if (join == null)
                {
                    Plugin.Log.LogWarning("VersionBeacon: join method not found, version is not sent.");
                    return;
                }
                harmony.Patch(join, postfix: new HarmonyMethod(typeof(VersionBeacon), nameof(Postfix)));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("VersionBeacon: patch failed, version is not sent. " + e.Message);
            }
        }

        static void Postfix(StartOfRound __instance, ulong clientId)
        {
            try
            {
                NetworkManager manager = NetworkManager.Singleton;
                // 0 is Netcode's server client id, so the host never sends to itself.
                if (manager == null || !manager.IsServer || clientId == 0) return;
                if (!__instance.ClientPlayerList.ContainsKey(clientId) || !manager.ConnectedClients.ContainsKey(clientId)) return;

                string version = $"{Plugin.Name} {Plugin.Version}";
                // The buffer is sized by GetWriteSize with the same false flag used for the write,
                // and the using block disposes the Temp allocation after sending.
                using (var writer = new FastBufferWriter(FastBufferWriter.GetWriteSize(version, false), Allocator.Temp))
                {
                    writer.WriteValueSafe(version, false);
                    manager.CustomMessagingManager.SendNamedMessage(MessageName, clientId, writer, NetworkDelivery.Reliable);
                }
            }
            catch (Exception e)
            {
                // A failed send is logged with the client's id and affects only that client.
                Plugin.Log.LogWarning(string.Format("VersionBeacon: send failed for client {0}: {1}", clientId, e.Message));
            }
        }
    }
}
