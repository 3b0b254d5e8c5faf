namespace LethalGuardPlus.Rules
{
    /// <summary>How aggressively a rule kicks. Higher is stronger.</summary>
    public enum KickLevel
    {
        /// <summary>Never kick; notice only.</summary>
        Off = 0,

        /// <summary>For genuine malice.</summary>
        Recommended = 1,

        /// <summary>Can hit odd-but-honest setups.</summary>
        Risky = 2,

        VeryRisky = 3,

        /// <summary>Even normal packets can hit.</summary>
        Unsafe = 4
    }

    /// <summary>
    /// Confidence that a report is real; the numbers line up with NoticeLevel so one can be
    /// compared with the other.
    /// </summary>
    internal enum Grade
    {
        Certain = 1,
        Likely = 2,
        Possible = 3,
        Suspect = 4,
    }

    /// <summary>Which notices are sent to the host's console.</summary>
    public enum NoticeLevel
    {
        Off = 0,
        Certain = 1,
        Likely = 2,
        Possible = 3,

        /// <summary>Everything, including suspect and above-level rules.</summary>
        All = 4,
    }

    internal enum MessageKind
    {
        Other,
        ServerRpc,
        Custom,
        Unknown,
        ConnectionRequest,
        Proxy,
    }

    /// <summary>What to do with a sender who claims a blacklisted name.</summary>
    internal enum DuplicateAction
    {
        None = 0,

        /// <summary>Kick this sender and take the name over.</summary>
        TakeOver = 1,

        /// <summary>Kick this sender; the occupant keeps the name.</summary>
        StandDown = 2,
    }

    /// <summary>How long a ban lasts.</summary>
    public enum BanLength
    {
        Session = 0,
        Timed = 1,
        Permanent = 2,
    }

    /// <summary>How long an automatic name ban from the "ban anyway" toggle lasts.</summary>
    public enum AutoBanDuration
    {
        Session = 0,
        OneDay = 1,
        OneWeek = 2,
        Permanent = 3,
    }

    internal enum BatchVerdict
    {
        /// <summary>
        /// Outcome of checking a batched packet: sound, wrong declared size, or cut short.
        /// </summary>
        Ok = 0,
        BadSize = 1,
        Truncated = 2,
    }
}
