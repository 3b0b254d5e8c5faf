/*
 * Two Harmony prefixes on Dissonance methods check voice traffic on the local client and share one
 * per-sender-name state. When a player joins, the prefix validates the name and codec settings. A
 * bad value marks the name suspicious, is reported through Offenders, and, for codec settings with
 * VoiceGuard on, is replaced through the ref parameter before the original method runs. For each
 * received frame, the other prefix first checks suspicion, then a per-name flood counter, and
 * decides whether the original ReceiveFrame runs. Nothing in this class ever removes a name from
 * the suspicious set.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Dissonance;
using Dissonance.Audio.Playback;
using Dissonance.Networking;
using HarmonyLib;
using LethalGuardPlus.Rules;

namespace LethalGuardPlus
{
    // Local voice packet safety. A voice finding marks the player suspicious,
    // and later voice frames from that player are then dropped.
    internal static class ClientGuard
    {
        /// <summary>
        /// Every read and write of Suspicious goes through this lock.
        /// </summary>
        static readonly object Lock = new object();
        static readonly HashSet<string> Suspicious = new HashSet<string>();
        /// <summary>
        /// Keyed by sender name, with "" used for a null sender.
        /// </summary>
        static readonly FloodCounter Frames = new FloodCounter();

        internal static bool IsSuspicious(string name)
        {
            lock (Lock)
            {
                // A null name is never reported as suspicious, even after MarkSuspicious(null),
                // which stores "".
                return name != null && Suspicious.Contains(name);
            }
        }

        internal static void MarkSuspicious(string name)
        {
            lock (Lock)
            {
                Suspicious.Add(name ?? "");
            }
        }

        // --- player join / codec metadata ---------------------------------
        // EnqueuePlayerJoined runs while handling the PlayerJoined message,
        // before the speaker's playback is set up from its codec settings.
        [HarmonyPatch]
        static class PlayerJoinedPatch
        {
            static MethodBase TargetMethod()
            {
                return AccessTools.Method(
                    "Dissonance.Networking.Client.EventQueue:EnqueuePlayerJoined");
            }

            [HarmonyPrefix]
            static void Prefix(string playerName, ref CodecSettings codecSettings)
            {
                // A bad name does not end the method; the codec check below still runs, and both
                // findings can be reported for one join.
                var name = Validate.Name(playerName);
                if (name != null)
                {
                    MarkSuspicious(playerName);
                    Offenders.ReportVoicePlayer(playerName, "CLIENT-LONG-NAME", name);
                }

                var codec = Validate.Codec(
                    (byte) codecSettings.Codec, codecSettings.FrameSize, codecSettings.SampleRate);
                // Acceptable codec settings pass through unchanged, even when the name check
                // failed above.
                if (codec == null) return;

                MarkSuspicious(playerName);
                Offenders.ReportVoicePlayer(playerName, "CLIENT-CODEC", codec);
                // With VoiceGuard off, the player is still marked suspicious and reported, but the
                // broken settings are kept.
                if (Plugin.VoiceGuard.Value)
                {
                    // Sane settings replace the broken ones for that speaker.
                    codecSettings =
                        new CodecSettings(Dissonance.Audio.Codecs.Codec.Opus, 960, 48000);
                }
            }
        }

        // --- voice payload / flood ----------------------------------------
        // SpeechSessionStream.ReceiveFrame is reached for every received
        // voice frame. Returning false skips playback for that payload only.
        [HarmonyPatch]
        static class ReceiveFramePatch
        {
            static MethodBase TargetMethod()
            {
                return AccessTools.Method(
                    "Dissonance.Audio.Playback.SpeechSessionStream:ReceiveFrame");
            }

            [HarmonyPrefix]
            static bool Prefix(VoicePacket packet)
            {
                var name = packet.SenderPlayerId;
                if (IsSuspicious(name))
                {
                    Offenders.ReportVoicePlayer(name, "CLIENT-SUSPICIOUS-VOICE",
                        "voice frame from suspicious player");
                    // VoiceGuard true returns false, which drops the frame; VoiceGuard false
                    // returns true, so the frame plays and is only logged.
                    return !Plugin.VoiceGuard.Value;
                }

                var key = name ?? "";
                if (Frames.IsFlood(key, Environment.TickCount, Plugin.MaxVoiceFramesPerSecond.Value))
                {
                    // This 5 is used only in the message text; it plays no part in the flood
                    // decision.
                    const int windowSeconds = 5;
                    Offenders.ReportVoicePlayer(name, "CLIENT-VOICE-FLOOD",
                        $"{Frames.CountOf(key)} frames in {windowSeconds}s " +
                        $"(limit {Plugin.MaxVoiceFramesPerSecond.Value}/s average)");
                    return !Plugin.VoiceGuard.Value;
                }

                // Frames from names that are neither suspicious nor flooding always reach the
                // original method.
                return true;
            }
        }
    }
}
