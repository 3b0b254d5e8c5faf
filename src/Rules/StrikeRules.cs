/*
 * Reads and writes one strike per text line in the form "<steamId> last=<time> first=<time>
 * lobby=<v> rule=<v> # name". TryParseLine needs an id, a parsable last time and a non-empty
 * lobby. A missing first time defaults to last, and unknown keys are ignored. FormatLine writes
 * the same layout and makes lobby and rule single tokens so they split again on reading. Next
 * carries FirstUtc forward unless the stored strike has expired.
 */
using System;

namespace LethalGuardPlus.Rules
{
    /// <summary>
    /// One line per SteamId. A strike is one event with first/last timestamps;
    /// after the lifetime has passed a strike starts anew.
    /// </summary>
    internal sealed class Strike
    {
        public ulong Id;
        public DateTime FirstUtc;
        public DateTime LastUtc;
        public string Lobby;
        public string Rule;
        public string Name;
    }

    internal static class StrikeRules
    {
        /// <summary>
        /// Expiry is measured from LastUtc, so repeated strikes keep a record alive.
        /// </summary>
        public static readonly TimeSpan Lifetime = TimeSpan.FromDays(30);

        public static bool TryParseLine(string line, out Strike s)
        {
            s = null;
            if (string.IsNullOrWhiteSpace(line))
                return false;
            line = line.Trim();
            if (line.StartsWith("#", StringComparison.Ordinal))
                return false;
            var strike = new Strike { Name = "", Rule = "", Lobby = null };
            // Everything after the first '#' is the name, so a name may contain '#' but lobby and
            // rule must not; Token replaces it.
            int hash = line.IndexOf('#');
            string head = hash >= 0 ? line.Substring(0, hash) : line;
            if (hash >= 0)
                strike.Name = line.Substring(hash + 1).Trim();
            // Name can carry spaces, only the id before '#' must split on whitespace.
            string[] parts = head.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // The Steam id must be the first token.
            if (parts.Length == 0 || !BanRules.TryParseSteamId(parts[0], out strike.Id))
                return false;
            bool hasLast = false, hasFirst = false;
            for (int i = 1; i < parts.Length; i++)
            {
                int eq = parts[i].IndexOf('=');
                // Tokens without '=' or with an empty key are skipped.
                if (eq <= 0)
                    continue;
                // Keys are case-insensitive, values keep their case, and a repeated key overwrites
                // the earlier value.
                string key = parts[i].Substring(0, eq).ToLowerInvariant();
                string value = parts[i].Substring(eq + 1);
                switch (key)
                {
                    case "last":
                        // A bad timestamp rejects the whole line instead of just ignoring the key.
                        if (!BanRules.TryParseTime(value, out strike.LastUtc)) return false;
                        hasLast = true;
                        break;
                    case "first":
                        if (!BanRules.TryParseTime(value, out strike.FirstUtc)) return false;
                        hasFirst = true;
                        break;
                    case "lobby":
                        strike.Lobby = value;
                        break;
                    case "rule":
                        strike.Rule = value;
                        break;
                }
            }
            if (!hasLast || string.IsNullOrEmpty(strike.Lobby))
                return false;
            if (!hasFirst)
                strike.FirstUtc = strike.LastUtc;
            s = strike;
            return true;
        }

        public static string FormatLine(Strike s)
        {
            string name = BanRules.OneLine(s.Name);
            return s.Id + " last=" + BanRules.FormatTime(s.LastUtc)
                + " first=" + BanRules.FormatTime(s.FirstUtc)
                + " lobby=" + Token(s.Lobby) + " rule=" + Token(s.Rule)
                + (name.Length > 0 ? " # " + name : "");
        }

        /// <summary>
        /// Spaces, tabs and '#' become '_', so a value like "a b#c" is written as "a_b_c".
        /// </summary>
        private static string Token(string v) => BanRules.OneLine(v).Replace(' ', '_').Replace('\t', '_').Replace('#', '_');

        /// <summary>
        /// The comparison is inclusive: exactly 30 days after LastUtc counts as expired.
        /// </summary>
        public static bool IsExpired(Strike s, DateTime nowUtc) => nowUtc - s.LastUtc >= Lifetime;

        /// <summary>Fresh or carried forward over a gap (timestamps only, count is tracked apart).</summary>
        public static Strike Next(Strike existing, ulong id, string name, string rule, string lobby, DateTime nowUtc)
        {
            // Example: first is day 1, last is day 20, now is day 40. The 20-day gap keeps
            // FirstUtc at day 1. At day 55 the 35-day gap starts fresh with FirstUtc set to now.
            bool fresh = existing == null || IsExpired(existing, nowUtc);
            return new Strike
            {
                Id = id,
                FirstUtc = fresh ? nowUtc : existing.FirstUtc,
                LastUtc = nowUtc,
                Lobby = lobby,
                Rule = rule,
                Name = name,
            };
        }
    }
}
