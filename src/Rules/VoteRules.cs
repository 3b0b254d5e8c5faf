namespace LethalGuardPlus.Rules
{
    /// <summary>
    /// Only dead players may vote, and only once.
    /// </summary>
    internal static class VoteRules
    {
        /// <summary>Non null reason when the host's dead bookkeeping says this vote cannot be legit.</summary>
        public static string CheckVote(bool hostSeesDead, bool alreadyVoted)
        {
            // The order matters: a live player who votes twice is reported as alive, not as a
            // repeat.
            if (!hostSeesDead)
                return "VOTE-ALIVE";
            if (alreadyVoted)
                return "VOTE-REPEAT";
            return null;
        }
    }
}
