/*
 * Decides how long an automatic ban lasts. Decide returns a session-length decision unless the
 * SteamID is known and the rule grades as Certain, in which case it also records a strike. Only a
 * strike that has not expired and comes from a different lobby escalates the ban to the configured
 * timed or permanent length, with DurationOf supplying the timed span. Describe gives the display
 * text for each setting.
 */
using System;

namespace LethalGuardPlus.Rules
{
    internal sealed class AutoBanDecision
    {
        public BanLength Length;
        public DateTime? UntilUtc;
        public bool RecordStrike;
        public bool SecondOffence;
    }

    internal static class AutoBanPolicy
    {
        public static AutoBanDecision Decide(string rule, bool steamKnown, AutoBanDuration setting,
                                             Strike existing, string lobby, DateTime nowUtc)
        {
            var d = new AutoBanDecision { Length = BanLength.Session };
            if (!steamKnown || RuleGrades.Of(rule) != Grade.Certain) return d;
            d.RecordStrike = true;
            // First certain offence, an expired strike, or the same lobby again: session ban only.
            if (existing == null || StrikeRules.IsExpired(existing, nowUtc)
                || string.Equals(existing.Lobby, lobby, StringComparison.Ordinal)) return d;
            // Second offence in a different lobby.
            d.SecondOffence = true;
            // Any other setting leaves Length at Session, even though SecondOffence is already
            // set.
            switch (setting) {
                case AutoBanDuration.OneDay:
                case AutoBanDuration.OneWeek:
                    d.Length = BanLength.Timed;
                    // DurationOf returns a value for both OneDay and OneWeek, so .Value cannot
                    // throw here; for example, OneWeek at noon gives noon seven days later.
                    d.UntilUtc = nowUtc + DurationOf(setting).Value;
                    break;
                case AutoBanDuration.Permanent:
                    d.Length = BanLength.Permanent;
                    break;
            }
            return d;
        }

        public static TimeSpan? DurationOf(AutoBanDuration d)
        {
            switch (d) {
                case AutoBanDuration.OneDay:  return TimeSpan.FromDays(1);
                case AutoBanDuration.OneWeek: return TimeSpan.FromDays(7);
                default: return null;
            }
        }

        public static string Describe(AutoBanDuration d)
        {
            switch (d) {
                case AutoBanDuration.OneDay:    return "1 day";
                case AutoBanDuration.OneWeek:   return "1 week";
                case AutoBanDuration.Permanent: return "permanently";
                default:                        return "this lobby";
            }
        }
    }
}
