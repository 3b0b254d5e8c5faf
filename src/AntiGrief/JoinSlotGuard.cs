/*
 * Checks on the server, before the game's connect handler runs, whether a player slot is still
 * free for a joining client. When SlotRules finds no free slot, the prefix skips
 * StartOfRound.OnClientConnect and starts a coroutine that disconnects the client one frame later.
 * Client ID 0 and calls on a non-server are not checked.
 */
using System;
using System.Collections;
using HarmonyLib;
using LethalGuardPlus.Rules;
using UnityEngine;
using Unity.Netcode;

namespace LethalGuardPlus.AntiGrief
{
    // When every player slot is taken, a joining client would be handed the host's player.
    // Such a client is disconnected instead.
    internal static class JoinSlotGuard
    {
        private const string FullReason = "Lobby is full!";

        internal static void Apply(Harmony harmony)
        {
            // Priority.First orders this prefix ahead of other prefixes on OnClientConnect.
            harmony.Patch(AccessTools.Method(typeof(StartOfRound), "OnClientConnect"),
                prefix: new HarmonyMethod(typeof(JoinSlotGuard), nameof(ConnectPrefix)) { priority = Priority.First });
        }

        // The disconnect is made a frame later, outside the connect handler.
        private static bool ConnectPrefix(StartOfRound __instance, ulong clientId)
        {
            try
            {
                if (!Plugin.JoinSlotGuard.Value || !__instance.IsServer || clientId == 0) return true;
                // FindFreeSlot gets the slot count and the values of ClientPlayerList. Any result
                // of 0 or more means a free slot exists and the connect proceeds.
                if (SlotRules.FindFreeSlot(__instance.allPlayerScripts.Length, __instance.ClientPlayerList.Values) >= 0) return true;

                Offenders.Sample("JOIN-SLOT-FULL", $"client={clientId} slots={__instance.allPlayerScripts.Length} taken={__instance.ClientPlayerList.Count}");
                Plugin.Log.LogWarning($"JoinSlotGuard: lobby full, client {clientId} would have been given the host's player. Disconnecting it.");
                __instance.StartCoroutine(DisconnectNextFrame(clientId));
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"JoinSlotGuard failed: {e.Message}");
                // On an exception, the connect proceeds as if the guard were off.
                return true;
            }
        }

        private static IEnumerator DisconnectNextFrame(ulong clientId)
        {
            // Waits one frame before acting.
            yield return null;
            try
            {
                var nm = NetworkManager.Singleton;
                // Checks the server state and the connection again, since either may have changed
                // during the frame wait.
                if (nm != null && nm.IsServer && nm.ConnectedClients.ContainsKey(clientId))
                    nm.DisconnectClient(clientId, FullReason);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"JoinSlotGuard disconnect failed: {e.Message}");
            }
        }
    }
}
