using System;
using System.Collections.Generic;
using System.Globalization;

namespace LethalGuardPlus.Rules
{
    internal sealed class BanEntry
    {
        public ulong Id;
        public bool Exempt;
        public DateTime? UntilUtc;
        public string Note;
    }

    internal sealed class ChatCommand
    {
        public string Name, Target, Reason;
    }

    internal static class BanRules
    {
        public const string TimeFormat = "yyyy-MM-ddTHH:mm'Z'";

        /// <summary>
        /// Known attackers, refused at connect unless exempt.
        /// </summary>
        public static readonly KeyValuePair<ulong, string>[] KnownAttackers =
        {
            new KeyValuePair<ulong, string>(76561199295933088UL, "\"o\" bot: removed ship furniture, crashed hosts (2026-10)"),
            new KeyValuePair<ulong, string>(76561199566682317UL, "forced the game to start from the lobby (2026-11)")
        };

        /// <summary>Whether the SteamID is on the known attacker list.</summary>
        public static bool IsKnownAttacker(ulong id)
        {
            // A linear scan; the list has two entries.
            foreach (KeyValuePair<ulong, string> kv in KnownAttackers)
                if (kv.Key == id) return true;
            return false;
        }

        /// <summary>
        /// Decides whether a connecting peer is refused before the game's approval response is sent.
        /// </summary>
        /// <param name="id">Steam id of the connecting peer (0 when not a Steam client).</param>
        /// <param name="sessionBanned">In the live session ban set.</param>
        /// <param name="exempt">Config-exempt (never auto-banned, never fused).</param>
        public static bool RejectAtConnect(ulong id, bool sessionBanned, bool exempt)
            => id != 0 && (sessionBanned || (!exempt && IsKnownAttacker(id)));

        /// <summary>
        /// Reads the SteamID a client claims in the second comma-separated field of its payload.
        /// </summary>
        public static bool TryParseClaimedSteamId(string payload, out ulong id)
        {
            id = 0;
            if (string.IsNullOrEmpty(payload)) return false;
            string[] parts = payload.Split(',');
            // Only the second field is read. For "x,76561190000000000,y" the id is
            // 76561190000000000; fields after it are ignored.
            return parts.Length >= 2 && TryParseSteamId(parts[1], out id);
        }

        // ---------- SteamIDs ----------

        /// <summary>Exactly 17 digits starting with 7656119.</summary>
        public static bool TryParseSteamId(string s, out ulong id)
        {
            id = 0;
            if (s == null) return false;
            s = s.Trim();
            // The length and prefix checks leave room only for digits that ulong.TryParse accepts,
            // and any 17-digit value fits in a ulong.
            return s.Length == 17 && s.StartsWith("7656119", StringComparison.Ordinal)
                && ulong.TryParse(s, out id);
        }

        // ---------- file format ----------

        public static string FormatTime(DateTime utc)
            => utc.ToUniversalTime().ToString(TimeFormat, CultureInfo.InvariantCulture);

        /// <summary>UTC, with or without the Z.</summary>
        public static bool TryParseTime(string s, out DateTime utc)
        {
            // A null or empty string stays empty, so TryParseExact fails on it and it never parses
            // as a time.
            s = (s ?? "").Trim();
            // A Z is appended when missing, so the single format string also accepts hand-written
            // times without one.
            if (s.Length > 0 && !s.EndsWith("Z", StringComparison.OrdinalIgnoreCase)) s += "Z";
            if (!DateTime.TryParseExact(s, TimeFormat, CultureInfo.InvariantCulture,
                                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out utc))
                return false;
            // Forces the Kind to Utc, so comparisons with UTC "now" values are not shifted.
            utc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
            return true;
        }

        /// <summary>
        /// Keeps a note on one line, so writing it out cannot split an entry into two file lines.
        /// </summary>
        internal static string OneLine(string s) => (s ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();

        /// <summary>
        /// Lines: SteamID [until=yyyy-MM-ddTHH:mmZ] [# note]; a leading ! makes it immunity.
        /// Blank and # lines are comments, bad lines are dropped by the caller (it logs them).
        /// </summary>
        public static bool TryParseLine(string line, out BanEntry entry)
        {
            entry = null;
            if (string.IsNullOrWhiteSpace(line)) return false;
            line = line.Trim();
            if (line.StartsWith("#", StringComparison.Ordinal)) return false;

            var e = new BanEntry { Note = "" };
            // The ! comes before the id. "!76561190000000000" is an immunity entry for that id.
            if (line.StartsWith("!", StringComparison.Ordinal)) { e.Exempt = true; line = line.Substring(1); }

            // The first # starts the note, so a note may itself contain #.
            int hash = line.IndexOf('#');
            string body = hash >= 0 ? line.Substring(0, hash) : line;
            if (hash >= 0) e.Note = line.Substring(hash + 1).Trim();

            var toks = body.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (toks.Length == 0 || !TryParseSteamId(toks[0], out e.Id)) return false;
            for (int i = 1; i < toks.Length; i++) {
                // Any token other than until= rejects the whole line. If until= appears twice, the
                // last one wins.
                if (!toks[i].StartsWith("until=", StringComparison.OrdinalIgnoreCase)) return false;
                if (!TryParseTime(toks[i].Substring("until=".Length), out var u)) return false;
                e.UntilUtc = u;
            }
            entry = e;
            return true;
        }

        public static string FormatLine(BanEntry e)
        {
            string note = OneLine(e.Note);
            // Immunity entries never write until=, even when one was read, so a saved immunity has
            // no expiry.
            string until = !e.Exempt && e.UntilUtc.HasValue ? " until=" + FormatTime(e.UntilUtc.Value) : "";
            return (e.Exempt ? "!" : "") + e.Id.ToString(CultureInfo.InvariantCulture) + until
                + (note.Length > 0 ? " # " + note : "");
        }

        /// <summary>Immunity never bans; a ban past its time is history.</summary>
        public static bool IsActive(BanEntry e, DateTime nowUtc)
            => e != null && !e.Exempt && (!e.UntilUtc.HasValue || e.UntilUtc.Value > nowUtc);

        /// <summary>
        /// Reapplying a ban keeps the longer one: permanent never shrinks, and a timed ban
        /// never replaces a permanent one.
        /// </summary>
        public static DateTime? MergeUntil(DateTime? existingUntil, bool existingPermanent,
                                           DateTime? incomingUntil)
        {
            // Null means permanent. A permanent existing ban, or a permanent incoming one, makes
            // the result permanent.
            if (existingPermanent || !incomingUntil.HasValue) return null; // either side permanent
            if (!existingUntil.HasValue) return incomingUntil;             // nothing to compare against
            // Example: an existing ban of one day and an incoming one of a week keep the week.
            return existingUntil.Value > incomingUntil.Value ? existingUntil : incomingUntil;
        }

        // ---------- commands ----------

        /// <summary>
        /// "/kick name" "/ban name | reason" "/unban name|SteamID|last" "/bans" "/recent". Anything else is not a command.
        /// </summary>
        public static ChatCommand ParseCommand(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            text = text.Trim();
            if (!text.StartsWith("/", StringComparison.Ordinal)) return null;
            int sp = text.IndexOf(' ');
            // Only the verb is lowercased; the target and reason keep their case.
            string verb = (sp < 0 ? text.Substring(1) : text.Substring(1, sp - 1)).ToLowerInvariant();
            string rest = sp < 0 ? "" : text.Substring(sp + 1).Trim();

            switch (verb) {
                case "bans":
                case "recent": return new ChatCommand { Name = verb, Target = "", Reason = "" };
                case "kick":   return new ChatCommand { Name = verb, Target = rest, Reason = "" };
                case "unban":  return new ChatCommand { Name = verb, Target = rest, Reason = "" };
                case "ban": {
                    // Only the first bar splits, so a reason may contain more bars.
                    int bar = rest.IndexOf('|');
                    return new ChatCommand { Name = verb,
                                             Target = (bar < 0 ? rest : rest.Substring(0, bar)).Trim(),
                                             Reason = bar < 0 ? "" : rest.Substring(bar + 1).Trim() };
                }
                default: return null;
            }
        }

        /// <summary>Usage line shown on a bad command.</summary>
        public const string Usage = "Commands: /kick <name>, /ban <name or SteamID> [| reason], /unban <name, SteamID or last>, /bans, /recent";

        // ---------- targets ----------

        // Returned instead of an index, kept negative so it can never clash with a real one.
        // The caller must not act on either: acting on the wrong one is the whole risk.
        public const int TargetNotFound = -1;
        public const int TargetAmbiguous = -2;

        /// <summary>"#3" uses the slot number, anything else matches names: exact, then prefix, then contains.</summary>
        public static int ResolveTarget(string target, IList<string> names)
        {
            if (string.IsNullOrWhiteSpace(target) || names == null) return TargetNotFound;
            target = target.Trim();
            // "#3" picks slot 3. "#x" is not a number, so it falls through to name matching as the
            // text "#x".
            if (target.StartsWith("#", StringComparison.Ordinal)
                && int.TryParse(target.Substring(1), out int slot)) {
                // An empty (null) slot counts as not found rather than as a player.
                return slot >= 0 && slot < names.Count && names[slot] != null ? slot : TargetNotFound;
            }
            // A tier with exactly one match wins. Ambiguity inside a tier returns TargetAmbiguous
            // at once, without trying a looser tier.
            int found = Match(target, names, (n, t) => string.Equals(n, t, StringComparison.OrdinalIgnoreCase));
            if (found != TargetNotFound) return found;
            found = Match(target, names, (n, t) => n.StartsWith(t, StringComparison.OrdinalIgnoreCase));
            if (found != TargetNotFound) return found;
            return Match(target, names, (n, t) => n.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Finds the active ban whose note names the given target. Matches the player name stored
        /// before " | " in the note, so /unban works whether or not the player is still in the lobby.
        /// </summary>
        public static int ResolveBanned(string target, IEnumerable<BanEntry> bans, DateTime nowUtc, out BanEntry found)
        {
            found = null;
            // Slot numbers belong to the lobby, not the ban list, so "#" targets are refused here.
            if (string.IsNullOrWhiteSpace(target) || target.Trim().StartsWith("#", StringComparison.Ordinal))
                return TargetNotFound;
            var candidates = new List<BanEntry>();
            var names = new List<string>();
            foreach (var e in bans) {
                if (!IsActive(e, nowUtc) || string.IsNullOrWhiteSpace(e.Note)) continue;
                int cut = e.Note.IndexOf(" | ", StringComparison.Ordinal);
                // Candidates and names are filled in step, so an index from ResolveTarget points
                // to the matching entry.
                candidates.Add(e);
                // For a note of "Bob | spam", the name matched is "Bob"; a note with no " | " is
                // matched whole.
                names.Add((cut >= 0 ? e.Note.Substring(0, cut) : e.Note).Trim());
            }
            int i = ResolveTarget(target, names);
            // Passes TargetNotFound or TargetAmbiguous through unchanged; 0 means found is set.
            if (i < 0) return i;
            found = candidates[i];
            return 0;
        }

        static int Match(string target, IList<string> names, Func<string, string, bool> match)
        {
            int at = TargetNotFound;
            for (int i = 0; i < names.Count; i++) {
                if (names[i] == null || !match(names[i], target)) continue;
                // A second match is enough to return ambiguity; the remaining names are not
                // checked.
                if (at != TargetNotFound) return TargetAmbiguous;
                at = i;
            }
            return at;
        }
    }

    /// <summary>
    /// One /kick or /ban that can be undone.
    /// </summary>
    internal sealed class UndoEntry
    {
        public ulong SteamId { get; set; }
        public string Name { get; set; }
        public BanLength Length { get; set; }
        // An auto-ban wrote a strike too.
        public bool Auto { get; set; }
    }

    /// <summary>Undo stack for /kick and /ban, newest on top, capped at <see cref="Capacity"/>.</summary>
    internal sealed class BanUndo
    {
        public const int Capacity = 50;
        public int Count => _stack.Count;

        public void Push(UndoEntry e)
        {
            _stack.Add(e);
            // Pushing a 51st entry drops the oldest.
            if (_stack.Count > Capacity) _stack.RemoveAt(0);
        }

        /// <summary>The newest entry whose ban still stands (manual or auto, which wrote a strike too).</summary>
        public UndoEntry PopUndoable(System.Func<ulong, bool> isBanned, System.Func<ulong, bool> hasStrike)
            => Pop(e => isBanned(e.SteamId) || (e.Auto && hasStrike(e.SteamId)));

        /// <summary>
        /// Only the ban itself counts here; a strike left by an auto-ban does not keep the entry.
        /// </summary>
        public UndoEntry PopActive(System.Func<ulong, bool> isStillBanned) => Pop(e => isStillBanned(e.SteamId));

        private UndoEntry Pop(System.Func<UndoEntry, bool> keep)
        {
            // Entries that fail the test are removed for good, not put back on the stack.
            while (_stack.Count > 0) {
                var e = _stack[_stack.Count - 1];
                _stack.RemoveAt(_stack.Count - 1);
                if (keep(e)) return e;
            }
            return null;
        }

        private readonly System.Collections.Generic.List<UndoEntry> _stack
            = new System.Collections.Generic.List<UndoEntry>();
    }
}
