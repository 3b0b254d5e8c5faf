using System;
using System.Collections.Generic;
using System.Reflection;
using Dissonance;
using Dissonance.Audio.Codecs;
using Dissonance.Networking;
using HarmonyLib;

namespace LethalGuardPlus
{
    // Client side. This is the backstop for a host running without the mod. Remote players
    // that join with an overlong name or broken codec settings are marked as suspicious, and
    // their voice frames are reported and, when blocking is on, dropped. Voice floods from any
    // one player are limited as well.
    internal static class ClientGuard
    {
        /// <summary>
        /// One lock guards both the suspicious set and the frame counters, since join events and
        /// frame receipt may run on different threads.
        /// </summary>
        private static readonly object Lock = new object();
        /// <summary>
        /// Entries are never removed, so a name stays marked for the rest of the session.
        /// </summary>
        private static readonly HashSet<string> Suspicious = new HashSet<string>();
        private static readonly Dictionary<string, (long window, int count)> FrameRates =
            new Dictionary<string, (long window, int count)>();

        /// <summary>
        /// A null name is never treated as suspicious, even though MarkSuspicious stores null as an
        /// empty string.
        /// </summary>
        internal static bool IsSuspicious(string name)
        {
            lock (Lock) { return name != null && Suspicious.Contains(name); }
        }

        internal static void MarkSuspicious(string name)
        {
            // Null is stored as an empty string because a HashSet key lookup cannot take null.
            lock (Lock) { Suspicious.Add(name ?? ""); }
        }

        /// <summary>
        /// Returns the number of frames seen from this name in the current one-second window,
        /// including this one.
        /// </summary>
        internal static int CountFrame(string name)
        {
            // Environment.TickCount is in milliseconds and wraps about every 24.9 days. The
            // difference below still compares correctly across a wrap as long as a window is
            // shorter than that.
            long now = Environment.TickCount;
            lock (Lock)
            {
                // A name that has not been seen yet starts a fresh window.
                var seen = FrameRates.TryGetValue(name, out var c);
                // Tumbling window: for example, with a window starting at 5000, a frame at 5999
                // still counts in it and a frame at 6000 resets the count to 0 before it is
                // incremented. The difference is taken in 32 bits, as the tick count wraps.
                if (!seen || (int)(now - c.window) >= 1000) { c = (now, 0); }
                c.count++;
                // The tuple is a value type, so it must be written back or the increment is lost.
                FrameRates[name] = c;
                return c.count;
            }
        }

        // checks each player as their join is enqueued
        [HarmonyPatch]
        private static class PlayerJoinedPatch
        {
            private static MethodBase TargetMethod()
            {
                // The type is resolved by name at runtime because the target method is not
                // publicly reachable.
                return AccessTools.Method("Dissonance.Networking.Client.EventQueue:EnqueuePlayerJoined");
            }

            [HarmonyPrefix]
            private static void Prefix(string playerName, ref CodecSettings codecSettings)
            {
                // Validate.Name returns null when the name is acceptable and a reason string
                // otherwise.
                string bad = Validate.Name(playerName);
                if (bad != null)
                {
                    MarkSuspicious(playerName);
                    Offenders.ReportVoicePlayer(playerName, "CLIENT-LONG-NAME", bad);
                }

                string codec = Validate.Codec((byte)codecSettings.Codec, codecSettings.FrameSize, codecSettings.SampleRate);
                if (codec != null)
                {
                    MarkSuspicious(playerName);
                    Offenders.ReportVoicePlayer(playerName, "CLIENT-CODEC", codec);
                    // Without blocking, the bad codec settings reach Dissonance unchanged and are
                    // only reported.
                    if (Plugin.BlockPackets.Value)
                    {
                        // Replaces the settings with Opus, 960 samples at 48000 Hz. That is a 20
                        // ms frame (48000 × 0.02 = 960) and it passes Validate.Codec, so the join
                        // still goes through.
                        codecSettings = new CodecSettings(Codec.Opus, 960, 48000);
                    }
                }
            }
        }

        // Dropping a frame from a suspicious or flooding player stops their voice before
        // playback works on it.
        [HarmonyPatch]
        private static class ReceiveFramePatch
        {
            private static MethodBase TargetMethod()
            {
                return AccessTools.Method("Dissonance.Audio.Playback.SpeechSessionStream:ReceiveFrame");
            }

            [HarmonyPrefix]
            private static bool Prefix(VoicePacket packet)
            {
                string sender = packet.SenderPlayerId;
                // The suspicious check runs before the flood counter, so frames from a suspicious
                // player do not add to their rate count.
                if (IsSuspicious(sender))
                {
                    Offenders.ReportVoicePlayer(sender, "CLIENT-SUSPICIOUS-VOICE", "voice frame from suspicious player");
                    // Returning false skips the original ReceiveFrame; returning true lets the
                    // frame play.
                    return !Plugin.BlockPackets.Value;
                }

                // A null sender is counted under an empty-string key, because a Dictionary key
                // cannot be null.
                int perSecond = CountFrame(sender ?? "");
                if (perSecond > Plugin.MaxVoiceFramesPerSecond.Value)
                {
                    Offenders.ReportVoicePlayer(sender, "CLIENT-VOICE-FLOOD",
                        $"{perSecond} frames per second (limit {Plugin.MaxVoiceFramesPerSecond.Value})");
                    // Only frames above the limit are dropped. Once the window resets, the first
                    // frames of the new second pass again.
                    return !Plugin.BlockPackets.Value;
                }
                return true;
            }
        }
    }
}
