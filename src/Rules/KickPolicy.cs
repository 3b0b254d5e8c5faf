using System;
using System.Collections.Generic;
using System.Linq;

namespace LethalGuardPlus.Rules
{
    // The KickLevel ladder and its decision. Pure: the decider passes whether the
    // sender is trusted instead of looking it up, so the policy is testable without
    // a live lobby.
    internal sealed class KickInput
    {
        public string Rule;
        public KickLevel Level;
        public bool Trusted;
        public ISet<string> Never;
        public ISet<string> Always;
    }

    internal static class KickPolicy
    {
        public static bool ShouldKick(KickInput i)
        {
            // Trust is checked first, so a trusted sender is never kicked even for a rule on the
            // Always list.
            if (i.Trusted) return false;             // Total immunity — both lists included.
            // Never outranks Always when a rule sits on both lists.
            if (i.Never != null && i.Never.Contains(i.Rule)) return false;
            if (i.Always != null && i.Always.Contains(i.Rule)) return true;
            // The Always list is consulted before this, so it can still kick voice rules.
            if (!RuleGrades.IsKickable(i.Rule)) return false;
            // Lower grades are more certain: Recommended (1) kicks only grade 1 rules, and Unsafe
            // (4) kicks everything up to grade 4. An unlisted level maps to 0 and kicks nothing by
            // grade.
            return (int)RuleGrades.Of(i.Rule) <= MaxGrade(i.Level);
        }

        private static int MaxGrade(KickLevel level)
        {
            switch (level)
            {
                case KickLevel.Recommended: return 1;
                case KickLevel.Risky: return 2;
                case KickLevel.VeryRisky: return 3;
                case KickLevel.Unsafe: return 4;
                default: return 0;
            }
        }

        // The notice filter: a rule is announced when its grade is within the
        // level's floor.
        public static bool ShouldNotify(Grade g, NoticeLevel level)
        {
            // This relies on Grade and NoticeLevel values sharing one numeric scale.
            return (int)g <= (int)level;
        }

        // "SPAM-FLOOD, spoofed-voice, FAKE-LENGTH" -> known rules (invariant
        // uppercase) plus the unknown tokens verbatim, so the field can surface a
        // typo instead of silently never kicking.
        public static HashSet<string> ParseRules(string csv, List<string> invalid)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            foreach (var raw in Split(csv))
            {
                // Matching is on the uppercased token, but an invalid token is reported as the
                // user typed it.
                var token = raw.ToUpperInvariant();
                if (RuleGrades.IsKnown(token)) set.Add(token);
                else invalid?.Add(raw);
            }
            return set;
        }

        // Steam IDs in their displayed decimal form; tokens that do not parse go
        // to invalid.
        public static HashSet<ulong> ParseSteamIds(string csv, List<string> invalid)
        {
            var set = new HashSet<ulong>();
            foreach (var raw in Split(csv))
            {
                if (BanRules.TryParseSteamId(raw, out var id)) set.Add(id);
                else invalid?.Add(raw);
            }
            return set;
        }

        private static IEnumerable<string> Split(string csv)
        {
            // Null or empty input yields no tokens. Blank entries such as ",," are skipped.
            if (string.IsNullOrEmpty(csv)) yield break;
            foreach (var t in csv.Split(','))
            {
                var token = t.Trim();
                if (token.Length > 0) yield return token;
            }
        }
    }
}
