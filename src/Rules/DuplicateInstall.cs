using System;

namespace LethalGuardPlus.Rules
{
    /// <summary>
    /// DuplicateInstall.Decide: decides what this plugin instance does given the stable plugin's version.
    /// </summary>
    internal static class DuplicateInstall
    {
        /// <summary>Decides what this plugin instance does given the stable plugin's version.</summary>
        public static DuplicateAction Decide(Version main, Version target)
        {
            // Only the stable plugin's version decides; without it this instance carries on as
            // usual.
            if (main == null) return DuplicateAction.None;                     // no stable plugin present
            // Example: stable 1.0.5 against a target of 1.1.0 means TakeOver. An equal or newer
            // stable version means StandDown.
            return main < target ? DuplicateAction.TakeOver : DuplicateAction.StandDown;
        }

        /// <summary>Notice text for the two outcomes; None has nothing to show.</summary>
        public static string Notice(DuplicateAction action, Version main)
        {
            switch (action) {
                case DuplicateAction.TakeOver:
                    // Only TakeOver and StandDown have a text; None reaches the default and
                    // returns null.
                    return $"LethalGuard+ Beta is running in place of LethalGuard+ {main}. " +
                           "Keep both installed: the next LethalGuard+ update takes over by itself.";
                case DuplicateAction.StandDown:
                    return $"LethalGuard+ {main} is installed, so the Beta is turned off.";
                default:
                    return null;
            }
        }
    }
}
