/*
 * Turns a broken rule into a ban decision. Decide begins with a session-only ban and marks a
 * strike only for rules graded Certain from accounts whose Steam ID is known. It raises the ban to
 * the configured length only when an unexpired strike already exists from a different lobby.
 * DurationOf and Describe turn the same duration setting into a time span and into display text.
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

    // A certain offence by a known Steam account is recorded as a strike; a second one in
    // another lobby while the first strike still stands earns the configured ban length.
    internal static class AutoBanPolicy
    {
        public static AutoBanDecision Decide(string rule, bool steamKnown, AutoBanDuration setting, Strike existing, string lobby, DateTime nowUtc)
        {
            // This default is what each early return hands back: a session-only ban with no
            // strike.
            var decision = new AutoBanDecision { Length = BanLength.Session };
            if (!steamKnown || RuleGrades.Of(rule) != Grade.Certain) return decision;

            decision.RecordStrike = true;
            // No strike, an expired one, or one from the same lobby (compared ordinally) leaves
            // this as a first offence, so repeats in one lobby never escalate.
            if (existing == null || StrikeRules.IsExpired(existing, nowUtc)
                || string.Equals(existing.Lobby, lobby, StringComparison.Ordinal))
                return decision;

            decision.SecondOffence = true;
            // A setting not listed below leaves Length at Session even though SecondOffence is
            // set.
            switch (setting)
            {
                case AutoBanDuration.OneDay:
                case AutoBanDuration.OneWeek:
                    decision.Length = BanLength.Timed;
                    // DurationOf gives a span for both of these settings; e.g. OneDay at 10:00 UTC
                    // yields UntilUtc of 10:00 UTC the next day.
                    decision.UntilUtc = nowUtc + DurationOf(setting).Value;
                    break;
                case AutoBanDuration.Permanent:
                    decision.Length = BanLength.Permanent;
                    break;
            }
            return decision;
        }

        public static TimeSpan? DurationOf(AutoBanDuration d)
        {
            switch (d)
            {
                case AutoBanDuration.OneDay:
                    return TimeSpan.FromDays(1);
                case AutoBanDuration.OneWeek:
                    return TimeSpan.FromDays(7);
                // Null means there is no fixed span; Permanent and any unlisted setting land here.
                default:
                    return null;
            }
        }

        public static string Describe(AutoBanDuration d)
        {
            switch (d)
            {
                case AutoBanDuration.OneDay:
                    return "1 day";
                case AutoBanDuration.OneWeek:
                    return "1 week";
                case AutoBanDuration.Permanent:
                    return "permanently";
                default:
                    // Any setting other than the three named ones is described as a ban for this
                    // lobby only.
                    return "this lobby";
            }
        }
    }
}
