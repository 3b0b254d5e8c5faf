using System;
using System.Collections.Generic;
using System.Linq;
using LethalGuardPlus.Rules;

namespace LethalGuardPlus
{
    /// <summary>
    /// Settings.Reload: re-reads the trusted SteamIDs and the rule-name lists from the config.
    /// </summary>
    internal static class Settings
    {
        /// <summary>Re-reads the SteamID and rule-name lists from the config.</summary>
        internal static void Reload()
        {
            try {
                // One list per kind is shared by both rule lists, so a name that is bad in both is
                // logged only once after Distinct.
                var badIds   = new List<string>();
                var badRules = new List<string>();
                // Each set is replaced as a whole. If a later parse throws, the sets already
                // assigned keep their new values and the rest keep their old ones.
                Trusted = KickPolicy.ParseSteamIds(Plugin.TrustedPlayers.Value,  badIds);
                Never   = KickPolicy.ParseRules   (Plugin.NeverKickRules.Value,  badRules);
                Always  = KickPolicy.ParseRules   (Plugin.AlwaysKickRules.Value, badRules);
                // A typo in one id must not look like a whole-list outage: say which ones were dropped.
                foreach (var bad in badIds.Distinct())
                    Plugin.Log.LogWarning("Config: invalid SteamID ignored: " + Offenders.Clean(bad));
                foreach (var bad in badRules.Distinct())
                    Plugin.Log.LogWarning("Config: unknown rule name ignored: " + Offenders.Clean(bad));
            } catch (Exception e) {
                Plugin.Log.LogWarning("Config: lists could not be read. " + e.Message);
            }
        }

        /// <summary>
        /// These start empty, so lookups before the first Reload find nothing rather than hitting
        /// null.
        /// </summary>
        public static HashSet<ulong>  Trusted = new HashSet<ulong>();
        public static HashSet<string> Never   = new HashSet<string>();
        public static HashSet<string> Always  = new HashSet<string>();
    }
}
