/*
 * Guards the RPCs that take the terminal and play its audio on the host. Apply patches each prefix
 * only after RpcGuard.PatchSender succeeds. Each prefix lets non-remote calls and a disabled guard
 * through and rejects senders without a player slot. It then asks TerminalRules for a fault, and
 * on a fault it reports the sender and skips the RPC. Both prefixes share one rate counter until
 * Reset clears it.
 */
using HarmonyLib;
using LethalGuardPlus.Rules;
using Unity.Netcode;
using UnityEngine;

namespace LethalGuardPlus.AntiGrief
{
    /// <summary>
    /// Forged terminal-use RPCs: taking the terminal and playing its audio.
    /// </summary>
    internal static class TerminalGuard
    {
        /// <summary>
        /// Keys are the sender's client ID plus a suffix. Terminal use and terminal audio are
        /// therefore counted separately for each sender, over the same window length.
        /// </summary>
        static readonly WindowCounter Rate = new WindowCounter();

        internal static void Apply(Harmony harmony)
        {
            if (RpcGuard.PatchSender(harmony, typeof(Terminal), "SetTerminalInUseServerRpc"))
                harmony.Patch(
                    AccessTools.Method(typeof(Terminal), "SetTerminalInUseServerRpc"),
                    prefix: new HarmonyMethod(typeof(TerminalGuard), nameof(InUsePrefix)));
            if (RpcGuard.PatchSender(harmony, typeof(Terminal), "PlayTerminalAudioServerRpc"))
                harmony.Patch(
                    AccessTools.Method(typeof(Terminal), "PlayTerminalAudioServerRpc"),
                    prefix: new HarmonyMethod(typeof(TerminalGuard), nameof(AudioPrefix)));
        }

        internal static void Reset()
        {
            Rate.Clear();
        }

        static bool OverRate(ulong sender)
        {
            return Rate.Over(sender + ":term", Time.realtimeSinceStartup, TerminalRules.RateMax, TerminalRules.RateWindowSec);
        }
        static bool OverAudioRate(ulong sender)
        {
            return Rate.Over(sender + ":termaudio", Time.realtimeSinceStartup, TerminalRules.AudioRateMax, TerminalRules.RateWindowSec);
        }

        /// <summary>
        /// Taking the terminal is checked against the sender's distance from it
        /// (its screen or the terminal itself), whether it is dead, and its rate.
        /// The host's own calls pass because their sender is host.
        /// </summary>
        static bool InUsePrefix(Terminal __instance, bool inUse)
        {
            bool guarding = false;
            try
            {
                // Only taking the terminal is checked, and releasing it (inUse false) always runs.
                // That is why CheckInUse receives a literal true.
                if (!inUse || !Plugin.TerminalGuard.Value || !RpcGuard.IsRemoteExecute(__instance, out var sender))
                    return true;
                guarding = true;
                if (!RpcGuard.TryGetSenderIndex(sender, out var senderIndex))
                {
                    Offenders.Report(sender, RuleNames.RpcUnknownSender,
                        nameof(Terminal.SetTerminalInUseServerRpc));
                    return false;
                }
                // Position and dead flag come from the host's copy of the sender's own player,
                // found by slot index.
                var who = StartOfRound.Instance.allPlayerScripts[senderIndex];
                float distance = Distance(__instance, who.transform.position);
                string fault = TerminalRules.CheckInUse(
                    true, who.isPlayerDead, distance, OverRate(sender));
                if (fault != null)
                {
                    Offenders.Report(sender, fault,
                        $"SetTerminalInUse dist={distance:0.00} hostSeesDead={who.isPlayerDead}");
                    return false;
                }
                // Accepted uses are sampled together with their measured distance.
                Offenders.Sample(RuleNames.TerminalUseSample,
                    $"dist={distance:0.00} sender={Offenders.Describe(sender)}");
                return true;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("TerminalGuard failed: " + ex.Message);
                return !guarding;
            }
        }

        static bool AudioPrefix(Terminal __instance, int clipIndex)
        {
            bool guarding = false;
            try
            {
                if (!Plugin.TerminalGuard.Value || !RpcGuard.IsRemoteExecute(__instance, out var sender))
                    return true;
                guarding = true;
                // The slot index is discarded; this lookup only rejects senders who have no
                // player.
                if (!RpcGuard.TryGetSenderIndex(sender, out _))
                {
                    Offenders.Report(sender, RuleNames.RpcUnknownSender,
                        nameof(Terminal.PlayTerminalAudioServerRpc));
                    return false;
                }
                // A null clip array counts as zero clips. Example: with 3 clips and clipIndex 5,
                // CheckAudio receives 5 and 3.
                int count = __instance.syncedAudios?.Length ?? 0;
                string fault = TerminalRules.CheckAudio(clipIndex, count, OverAudioRate(sender));
                if (fault == null) return true;
                Offenders.Report(sender, fault, $"PlayTerminalAudio clip={clipIndex} count={count}");
                return false;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("TerminalGuard audio failed: " + ex.Message);
                return !guarding;
            }
        }

        /// <summary>
        /// Returns the nearer of the distances to the terminal and to its UI screen. Example: 4.0
        /// from the terminal and 1.5 from the screen gives 1.5. Without a screen, the terminal
        /// distance stands.
        /// </summary>
        static float Distance(Terminal t, Vector3 playerPos)
        {
            float d = Vector3.Distance(playerPos, t.transform.position);
            if (t.terminalUIScreen != null)
                d = Mathf.Min(d, Vector3.Distance(playerPos, t.terminalUIScreen.transform.position));
            return d;
        }
    }
}
