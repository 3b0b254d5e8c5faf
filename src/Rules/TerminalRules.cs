namespace LethalGuardPlus.Rules
{
    /// <summary>
    /// Server checks for terminal use and terminal sound rpcs.
    /// </summary>
    internal static class TerminalRules
    {
        public const float MaxUseDistance = 8f;
        /// <summary>
        /// With a window of 5 seconds, the 9th toggle within 5 seconds is over the rate.
        /// </summary>
        public const int RateMax = 8;        // toggles per sender per rate window
        public const int AudioRateMax = 20;
        public const double RateWindowSec = 5;

        /// <summary>Non null reason when an inUse=true SetTerminalInUseServerRpc should be dropped.</summary>
        public static string CheckInUse(bool inUse, bool dead, float distance, bool overRate)
        {
            // Releasing the terminal is always allowed, so a player is never kept locked in.
            if (!inUse)
                return null;
            if (dead)
                return "TERMINAL-DEAD";
            // Written as a negation so that a NaN distance also counts as too far.
            if (!(distance <= MaxUseDistance))
                return "TERMINAL-FAR";
            if (overRate)
                return "TERMINAL-RATE";
            return null;
        }

        /// <summary>Non null reason when a PlayTerminalAudioServerRpc should be dropped.</summary>
        public static string CheckAudio(int clipIndex, int clipCount, bool overRate)
        {
            // The index is checked first, so an out-of-range clip is reported even when the sender
            // is within the rate.
            if (clipIndex < 0 || clipIndex >= clipCount)
                return "TERMINAL-AUDIO-INDEX";
            if (overRate)
                return "TERMINAL-RATE";
            return null;
        }
    }
}
