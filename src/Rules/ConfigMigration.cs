using System;
using System.Collections.Generic;

namespace LethalGuardPlus.Rules
{
    /// <summary>
    /// Reads orphaned config entries left over from older versions.
    /// </summary>
    internal static class ConfigMigration
    {
        /// <summary>True when an orphaned [General] HideModdedTag entry is set to false.</summary>
        public static bool LegacyHideModdedTagOff(IEnumerable<(string, string, string)> orphans)
        {
            if (orphans == null) return false;
            foreach (var (section, key, value) in orphans) {
                // The section and key must match exactly. The value is trimmed and compared
                // without regard to case.
                if (section == "General" && key == "HideModdedTag" && value != null
                    && string.Equals(value.Trim(), "false", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
