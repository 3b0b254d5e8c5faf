/*
 * Screens the early ship-leave votes sent by remote clients. Apply patches VotePrefix only if
 * RpcGuard.PatchSender succeeds. The prefix remembers each accepted voter's client ID in a static
 * set and clears the set whenever the game's vote count is zero or below. It rejects unknown
 * senders and anything VoteRules.CheckVote flags.
 */
using System.Collections.Generic;
using HarmonyLib;
using LethalGuardPlus.Rules;
using Unity.Netcode;

namespace LethalGuardPlus.AntiGrief
{
    /// <summary>
    /// Forged early-leave votes: the voter's state and repeat votes are checked.
    /// </summary>
    internal static class VoteGuard
    {
        /// <summary>
        /// Keyed by network client ID rather than player slot, and filled only by accepted votes.
        /// </summary>
        static readonly HashSet<ulong> Voters = new HashSet<ulong>();

        internal static void Apply(Harmony harmony)
        {
            if (!RpcGuard.PatchSender(harmony, typeof(TimeOfDay), nameof(TimeOfDay.SetShipLeaveEarlyServerRpc)))
                return;
            harmony.Patch(
                AccessTools.Method(typeof(TimeOfDay), nameof(TimeOfDay.SetShipLeaveEarlyServerRpc)),
                prefix: new HarmonyMethod(typeof(VoteGuard), nameof(VotePrefix)));
        }

        internal static void Reset()
        {
            Voters.Clear();
        }

        /// <summary>
        /// A vote is checked against whether the sender is dead and whether it
        /// has already voted.
        /// </summary>
        static bool VotePrefix(TimeOfDay __instance)
        {
            bool guarding = false;
            try
            {
                if (!Plugin.VoteGuard.Value || !RpcGuard.IsRemoteExecute(__instance, out var sender))
                    return true;
                guarding = true;
                // This runs before the sender check, so even a rejected call can clear the set.
                // Example: a vote arriving while the count is 0 forgets all earlier voters, so
                // each can vote again.
                if (__instance.votesForShipToLeaveEarly <= 0)
                    Voters.Clear(); // a new round has begun
                if (!RpcGuard.TryGetSenderIndex(sender, out int senderIndex))
                {
                    Offenders.Report(sender, RuleNames.RpcUnknownSender,
                        nameof(TimeOfDay.SetShipLeaveEarlyServerRpc));
                    return false;
                }
                var who = StartOfRound.Instance.allPlayerScripts[senderIndex];
                // The dead flag comes from the host's copy of the sender's player.
                string fault = VoteRules.CheckVote(who.isPlayerDead, Voters.Contains(sender));
                if (fault != null)
                {
                    Offenders.Report(sender, fault,
                        $"hostSeesDead={who.isPlayerDead} votes={__instance.votesForShipToLeaveEarly}");
                    return false;
                }
                Voters.Add(sender);
                return true;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("VoteGuard failed: " + ex.Message);
                return !guarding;
            }
        }
    }
}
