/*
 * Pure helpers for the ban list file, chat commands and picking a target by name. TryParseLine and
 * FormatLine convert between text lines and BanEntry, writing times in a minute-precision UTC
 * format through FormatTime and TryParseTime. ParseCommand splits chat text into a ChatCommand.
 * ResolveTarget maps a typed target to an index in a name list, trying an exact match, then a
 * prefix, then a substring, and ResolveBanned runs that lookup over the names kept in active ban
 * notes. RejectAtConnect combines a session-ban flag, an exemption and a fixed built-in ID list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LethalGuardPlus.Rules
{
    internal sealed class BanEntry
    {
        public ulong Id;
        /// <summary>
        /// True when the line began with '!'; exempt entries are never active bans.
        /// </summary>
        public bool Exempt;
        /// <summary>
        /// Null means the ban has no end.
        /// </summary>
        public DateTime? UntilUtc;
        public string Note;
    }

    internal sealed class ChatCommand
    {
        public string Name;
        public string Target;
        public string Reason;
    }

    // Ban list lines, chat commands and target lookup, as plain data.
    internal static class BanRules
    {
        /// <summary>
        /// Minutes only, so seconds are dropped when a time is saved and read back.
        /// </summary>
        public const string TimeFormat = "yyyy-MM-ddTHH:mm'Z'";
        public const string Usage = "Commands: /kick <name>, /ban <name or SteamID> [| reason], /unban <name, SteamID or last>, /bans, /recent";
        /// <summary>
        /// Both results are negative, so any result of zero or more is a real index.
        /// </summary>
        public const int TargetNotFound = -1;
        public const int TargetAmbiguous = -2;

        /// <summary>
        /// Fixed ID-and-note pairs that RejectAtConnect refuses unless the ID is marked exempt.
        /// </summary>
        public static readonly KeyValuePair<ulong, string>[] KnownAttackers =
        {
            new KeyValuePair<ulong, string>(76561199295933088UL, "\"o\" bot: removed ship furniture, crashed hosts (2026-10)"),
            new KeyValuePair<ulong, string>(76561199566682317UL, "forced the game to start from the lobby (2026-11)")
        };

        public static bool IsKnownAttacker(ulong id)
        {
            foreach (var attacker in KnownAttackers)
                if (attacker.Key == id) return true;
            return false;
        }

        public static bool RejectAtConnect(ulong id, bool sessionBanned, bool exempt)
        {
            // An ID of zero is never rejected here.
            if (id == 0) return false;
            // A session ban rejects even an exempt ID; exemption only lifts the built-in list.
            return sessionBanned || (!exempt && IsKnownAttacker(id));
        }

        public static bool TryParseClaimedSteamId(string payload, out ulong id)
        {
            id = 0;
            if (string.IsNullOrEmpty(payload)) return false;
            string[] parts = payload.Split(',');
            // Uses the second comma-separated field, so "x,<id>" parses, while a payload with no
            // comma fails.
            return parts.Length >= 2 && TryParseSteamId(parts[1], out id);
        }

        public static bool TryParseSteamId(string s, out ulong id)
        {
            id = 0;
            if (s == null) return false;
            s = s.Trim();
            // Accepts only a 17-character string that starts with the fixed prefix and parses as
            // ulong, after surrounding whitespace is trimmed.
            return s.Length == 17 && s.StartsWith("7656119", StringComparison.Ordinal) && ulong.TryParse(s, out id);
        }

        public static string FormatTime(DateTime utc)
        {
            // ToUniversalTime converts Local values and treats Unspecified ones as local before
            // converting.
            return utc.ToUniversalTime().ToString(TimeFormat, CultureInfo.InvariantCulture);
        }

        public static bool TryParseTime(string s, out DateTime utc)
        {
            s = (s ?? "").Trim();
            // Adds the Z suffix when it is missing, so a time written without it still matches the
            // format, while an empty string stays empty and fails.
            if (s.Length > 0 && !s.EndsWith("Z", StringComparison.OrdinalIgnoreCase)) s += "Z";
            bool ok = DateTime.TryParseExact(s, TimeFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out utc);
            // Sets the kind to Utc so that comparisons with nowUtc are not shifted by the local
            // zone.
            if (ok) utc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
            return ok;
        }

        internal static string OneLine(string s)
        {
            // Turns line breaks into spaces, so a note can never split one ban line into two.
            return (s ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        }

        // Line format: [!]SteamID [until=time] [# note]; a leading ! marks an exemption.
        public static bool TryParseLine(string line, out BanEntry entry)
        {
            entry = null;
            // Blank lines and lines starting with '#' are not entries.
            if (string.IsNullOrWhiteSpace(line)) return false;
            line = line.Trim();
            if (line.StartsWith("#", StringComparison.Ordinal)) return false;

            var parsed = new BanEntry { Note = "" };
            if (line.StartsWith("!", StringComparison.Ordinal))
            {
                parsed.Exempt = true;
                // Only one '!' is removed; a second one stays on the ID and makes it fail to
                // parse.
                line = line.Substring(1);
            }

            // Everything after the first '#' is the note, so a note may contain '#' while the ID
            // and options may not.
            int hash = line.IndexOf('#');
            string body = hash >= 0 ? line.Substring(0, hash) : line;
            if (hash >= 0) parsed.Note = line.Substring(hash + 1).Trim();

            string[] fields = body.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length == 0 || !TryParseSteamId(fields[0], out parsed.Id)) return false;

            for (int i = 1; i < fields.Length; i++)
            {
                // Any extra field that is not until=... rejects the whole line; when several until
                // fields appear, the last one is kept.
                if (!fields[i].StartsWith("until=", StringComparison.OrdinalIgnoreCase)) return false;
                DateTime until;
                if (!TryParseTime(fields[i].Substring("until=".Length), out until)) return false;
                parsed.UntilUtc = until;
            }

            entry = parsed;
            return true;
        }

        public static string FormatLine(BanEntry e)
        {
            string note = OneLine(e.Note);
            // The end time is left out for exempt entries, so an exemption is written back without
            // one.
            string until = !e.Exempt && e.UntilUtc.HasValue ? " until=" + FormatTime(e.UntilUtc.Value) : "";
            // For example, a ban with an end and a note is written as "<id> until=<time> # note",
            // and an exemption as "!<id> # note".
            return (e.Exempt ? "!" : "") + e.Id + until + (note.Length > 0 ? " # " + note : "");
        }

        public static bool IsActive(BanEntry e, DateTime nowUtc)
        {
            if (e == null || e.Exempt) return false;
            // The end is strict: a ban whose UntilUtc equals nowUtc is already inactive.
            return !e.UntilUtc.HasValue || e.UntilUtc.Value > nowUtc;
        }

        // A permanent ban on either side stays permanent; otherwise the later end wins.
        public static DateTime? MergeUntil(DateTime? existingUntil, bool existingPermanent, DateTime? incomingUntil)
        {
            // Null as the result means permanent; e.g. an existing end of one day and an incoming
            // end of one week give the week, and an incoming null gives null.
            if (existingPermanent || !incomingUntil.HasValue) return null;
            if (!existingUntil.HasValue) return incomingUntil;
            if (!(existingUntil.Value > incomingUntil.Value)) return incomingUntil;
            return existingUntil;
        }

        public static ChatCommand ParseCommand(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            text = text.Trim();
            if (!text.StartsWith("/", StringComparison.Ordinal)) return null;

            int space = text.IndexOf(' ');
            // The command name is lower-cased, so "/BAN" and "/ban" match the same case.
            string name = (space < 0 ? text.Substring(1) : text.Substring(1, space - 1)).ToLowerInvariant();
            string rest = space < 0 ? "" : text.Substring(space + 1).Trim();

            switch (name)
            {
                case "bans":
                case "recent":
                    // These commands ignore any text after the name.
                    return new ChatCommand { Name = name, Target = "", Reason = "" };
                case "kick":
                case "unban":
                    return new ChatCommand { Name = name, Target = rest, Reason = "" };
                case "ban":
                    // Splits at the first '|': "/ban Foo | spam" gives Target "Foo" and Reason
                    // "spam"; without a bar the reason is empty.
                    int bar = rest.IndexOf('|');
                    return new ChatCommand
                    {
                        Name = name,
                        Target = (bar >= 0 ? rest.Substring(0, bar) : rest).Trim(),
                        Reason = bar < 0 ? "" : rest.Substring(bar + 1).Trim()
                    };
                default:
                    // An unknown command name gives null, the same result as text that does not
                    // start with '/'.
                    return null;
            }
        }

        // "#n" picks an index directly; otherwise an exact name, then a prefix, then a substring.
        public static int ResolveTarget(string target, IList<string> names)
        {
            if (string.IsNullOrWhiteSpace(target) || names == null) return TargetNotFound;
            target = target.Trim();

            int index;
            // "#3" selects index 3 if that slot exists and is not null; "#x", which is not a
            // number, falls through to name matching.
            if (target.StartsWith("#", StringComparison.Ordinal) && int.TryParse(target.Substring(1), out index))
            {
                if (index < 0 || index >= names.Count || names[index] == null) return TargetNotFound;
                return index;
            }

            // Each tier runs only when the one before found nothing, and two hits within a tier
            // give TargetAmbiguous; e.g. with "Sam" and "Samuel", "sam" picks 0, "samu" picks 1,
            // and "am" is ambiguous.
            int found = Match(target, names, (n, t) => string.Equals(n, t, StringComparison.OrdinalIgnoreCase));
            if (found != TargetNotFound) return found;
            found = Match(target, names, (n, t) => n.StartsWith(t, StringComparison.OrdinalIgnoreCase));
            if (found != TargetNotFound) return found;
            return Match(target, names, (n, t) => n.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        public static int ResolveBanned(string target, IEnumerable<BanEntry> bans, DateTime nowUtc, out BanEntry found)
        {
            found = null;
            // The "#n" form is refused here, so bans can be chosen only by the name stored in
            // their note.
            if (string.IsNullOrWhiteSpace(target) || target.Trim().StartsWith("#", StringComparison.Ordinal))
                return TargetNotFound;

            var entries = new List<BanEntry>();
            var names = new List<string>();
            foreach (BanEntry e in bans)
            {
                // Only active bans with a note are candidates; entries and names are filled
                // together so an index into names also indexes entries.
                if (IsActive(e, nowUtc) && !string.IsNullOrWhiteSpace(e.Note))
                {
                    int split = e.Note.IndexOf(" | ", StringComparison.Ordinal);
                    entries.Add(e);
                    // The name is the note text before " | ", or the whole note when that
                    // separator is missing.
                    names.Add((split >= 0 ? e.Note.Substring(0, split) : e.Note).Trim());
                }
            }

            int index = ResolveTarget(target, names);
            if (index < 0) return index;
            found = entries[index];
            // Success returns 0 rather than the index; the chosen entry comes back through found.
            return 0;
        }

        static int Match(string target, IList<string> names, Func<string, string, bool> match)
        {
            int found = TargetNotFound;
            for (int i = 0; i < names.Count; i++)
            {
                if (names[i] != null && match(names[i], target))
                {
                    // Returns as soon as a second hit appears, without scanning the rest; null
                    // names are skipped.
                    if (found != TargetNotFound) return TargetAmbiguous;
                    found = i;
                }
            }
            return found;
        }
    }
}
