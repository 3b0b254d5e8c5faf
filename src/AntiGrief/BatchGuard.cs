/*
 * Installs a Harmony prefix on Netcode's `NetworkMessageManager.HandleIncomingData`, so every
 * incoming batch passes through `HandleDataPrefix` before it is parsed. On a server, data
 * attributed to client id 0 is dropped and a bounded hex sample of it is logged. Any other batch
 * goes to `BatchRules.Check`, and a verdict other than Ok skips the original and records the
 * sender. A remote client on the server is reported; in every other case the sender is only
 * observed. A failed patch, check or report is logged as a warning, and a batch whose check throws
 * is handled normally.
 */
using System;
using HarmonyLib;
using LethalGuardPlus.Rules;
using Unity.Netcode;
using UnityEngine;

namespace LethalGuardPlus.AntiGrief
{
    /// <summary>
    /// Checks every incoming network batch before the message handler parses it. A batch whose message size does not
    /// fit the packet, or that ends early, is dropped and its sender is reported.
    /// </summary>
    internal static class BatchGuard
    {
        /// <summary>
        /// Caps how many dead packet samples are written; `_deadPacketLogs` is never reset in this
        /// class, so the cap holds for the whole process.
        /// </summary>
        private const int MaxDeadPacketLogs = 64;
        /// <summary>
        /// Each sample dumps at most this many bytes; `BitConverter.ToString` writes them as
        /// dash-separated pairs, so 128 bytes become 383 characters.
        /// </summary>
        private const int DeadPacketLogBytes = 128;
        private static int _deadPacketLogs;

        internal static void Apply(Harmony harmony)
        {
            try
            {
                // The method is looked up by string name, and a null result switches the fix off
                // with a warning instead of failing `Patch`.
                var target = AccessTools.Method("Unity.Netcode.NetworkMessageManager:HandleIncomingData");
                if (target == null)
                {
                    Plugin.Log.LogWarning("BatchGuard: HandleIncomingData not found; the network crash fix is OFF.");
                    return;
                }
                harmony.Patch(target,
                    prefix: new HarmonyMethod(typeof(BatchGuard), nameof(HandleDataPrefix)));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("BatchGuard: patch failed, the network crash fix is OFF. " + e.Message);
            }
        }

        /// <summary>
        /// Returning false skips `HandleIncomingData`, so the batch is never parsed; true lets it
        /// run. Harmony binds `clientId` and `data` by matching the original's parameter names.
        /// </summary>
        private static bool HandleDataPrefix(ulong clientId, ArraySegment<byte> data)
        {
            var manager = NetworkManager.Singleton;
            // Client id 0 is the server's own id in Netcode, so on the server such data is dropped
            // without being checked or parsed.
            if (manager != null && manager.IsServer && clientId == 0UL)
            {
                LogDeadPacket(data);
                return false;
            }
            BatchVerdict verdict;
            uint messageSize;
            try
            {
                verdict = BatchRules.Check(data.Array, data.Offset, data.Count, out messageSize);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("BatchGuard: check failed: " + e.Message);
                // If the check itself throws, the batch is let through rather than dropped.
                return true;
            }
            if (verdict == BatchVerdict.Ok)
                return true;
            try
            {
                // Example: a BadSize verdict with `messageSize` 4000 for a 100-byte segment gives
                // "message size 4000 in a 100 byte packet"; any other non-Ok verdict is described
                // as ending early.
                var detail = verdict == BatchVerdict.BadSize
                    ? $"message size {messageSize} in a {data.Count} byte packet"
                    : $"packet ends early ({data.Count} bytes)";
                // Only a server receiving from a remote id reports; a client, or a server seeing
                // id 0 here, only observes.
                if (manager != null && manager.IsServer && clientId != 0UL)
                {
                    if (BanGuard.TryGetRealSteamId(clientId, out var realSteamId))
                        detail += $" realSteamId={realSteamId}";
                    Offenders.Report(clientId, "NET-CRASH-PACKET", detail);
                }
                else
                {
                    Offenders.Observe(clientId, "NET-CRASH-PACKET", detail);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("BatchGuard: report failed: " + e.Message);
            }
            // The batch is dropped even when reporting threw.
            return false;
        }

        /// <summary>
        /// A packet the server sees as coming from the host's own client id. It is dropped and only sampled to the
        /// log, up to a fixed number of times.
        /// </summary>
        private static void LogDeadPacket(ArraySegment<byte> data)
        {
            try
            {
                // Sampling also stops when the segment has no backing array.
                if (_deadPacketLogs >= MaxDeadPacketLogs || data.Array == null)
                    return;
                _deadPacketLogs++;
                // Example: a 300-byte segment logs its first 128 bytes, while the text still
                // states 300 bytes.
                var count = Math.Min(data.Count, DeadPacketLogBytes);
                var hex = BitConverter.ToString(data.Array, data.Offset, count);
                Offenders.Sample("NET-DEAD-PACKET", $"{data.Count} bytes: {hex}");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("BatchGuard: dead packet log failed: " + e.Message);
            }
        }
    }
}
