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

    /// <summary>Which notices are shown in the host's local chat.</summary>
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

    /// <summary>What this copy does when the main release is installed too.</summary>
    internal enum DuplicateAction
    {
        None = 0,

        /// <summary>This copy runs the guards and removes the main release's patches.</summary>
        TakeOver = 1,

        /// <summary>This copy turns itself off; the main release keeps running.</summary>
        StandDown = 2,
    }

    /// <summary>How long a ban lasts.</summary>
    public enum BanLength
    {
        Session = 0,
        Timed = 1,
        Permanent = 2,
    }

    /// <summary>How long an automatic ban for a second certain offence lasts.</summary>
    public enum AutoBanDuration
    {
        Session = 0,
        OneDay = 1,
        OneWeek = 2,
        Permanent = 3,
    }

    /// <summary>
    /// Outcome of checking a batched packet: sound, wrong declared size, or cut short.
    /// </summary>
    internal enum BatchVerdict
    {
        Ok = 0,
        BadSize = 1,
        Truncated = 2,
    }
}
