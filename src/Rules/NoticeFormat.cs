/*
 * Builds the chat lines for the notice channel. Blocked and Removed turn a player name and rule
 * code into a sentence, taking the event words from Describe, and hand it to Line. Line adds a
 * bold [LG+] tag and colour tags, then appends the rule code in its own colour. Info goes through
 * the same Line path with no code. NoticeAggregator calls Blocked for first hits and summaries,
 * and Info for its hidden-count line.
 */
using System;
using System.Collections.Generic;

namespace LethalGuardPlus.Rules
{
    // Chat wording for the notice channel: a natural sentence per event, with the
    // rule code last in muted text as the copyable anchor, so a player can describe
    // the problem without transcribing all-caps strings. Pure: the chat call and
    // name lookup live elsewhere. Colors are inline rich text.
    internal static class NoticeFormat
    {
        /// <summary>
        /// The three tag colours for the [LG+] prefix: Blocked uses Orange, Removed uses Red and
        /// Info uses Grey.
        /// </summary>
        private const string Orange = "#ff9a1f";
        private const string Red = "#ff4a4a";
        private const string Grey = "#b5b5b5";
        /// <summary>
        /// Text colours every body sentence, and Code colours the trailing rule code.
        /// </summary>
        private const string Text = "#f2f2f2";
        private const string Code = "#8a8a8a";

        // count adds the notice coalescer's "(N×)".
        public static string Blocked(string name, string rule, int? count, bool trusted)
        {
            // A count of 3 gives " (3×)", while null gives nothing: the aggregator passes null for
            // an immediate first notice. A count of 0 would still print " (0×)", but the
            // aggregator skips zero-count entries.
            var agg = count.HasValue ? $" ({count.Value}×)" : "";
            var badge = trusted ? " (trusted)" : "";
            // Worked example: name P1, rule CHAT-RATE, count 3, trusted true gives "P1 — chat spam
            // blocked (3×) (trusted)", followed by CHAT-RATE in the Code colour.
            return Line(Orange, $"{name} — {Describe(rule)} blocked{agg}{badge}", rule);
        }

        // second / banLength / undo come from the kick and ban pipelines (undo points at the
        // /unban last shortcut).
        public static string Removed(string name, string rule, bool second, string banLength, bool undo)
        {
            // There are three wordings. The first removal ignores banLength. A repeat with a null
            // banLength says "removed again". A repeat with a banLength shows it and marks the
            // rule "(2nd)".
            string body;
            if (!second)
                body = $"{name} removed — {Describe(rule)}";
            else if (banLength == null)
                body = $"{name} removed again — {Describe(rule)}";
            else
                body = $"{name} banned {banLength} — {Describe(rule)} (2nd)";
            // The undo hint is appended to the body, so it takes the body colour and sits before
            // the rule code.
            if (undo) body += " · /unban last";
            return Line(Red, body, rule);
        }

        // Protection's own announcements: no rule, no code.
        public static string Info(string text) => Line(Grey, text, null);

        // Event words for known rules; anything else is a generic "suspicious request".
        public static string Describe(string rule) =>
            rule != null && Descriptions.TryGetValue(rule, out var d) ? d : "suspicious request";

        // Whether a rule has a dedicated event word.
        public static bool HasDescription(string rule) => rule != null && Descriptions.ContainsKey(rule);

        /// <summary>
        /// Shared wrapper for all three notice kinds. A null rule drops the code suffix, which is
        /// how Info lines stay code-free.
        /// </summary>
        private static string Line(string tagColor, string body, string rule)
        {
            var text = $"<color={tagColor}><b>[LG+]</b></color> <color={Text}>{body}</color>";
            // The code is appended verbatim and in muted colour even when Describe fell back to
            // the generic wording, so an unlisted rule is still identifiable.
            return rule == null ? text : $"{text} <color={Code}>{rule}</color>";
        }

        /// <summary>
        /// Lookup is ordinal and case-sensitive, so callers must pass the exact uppercase codes.
        /// Many codes share the same words, such as every "bad voice packet" entry. The trailing
        /// code from Line is what tells them apart.
        /// </summary>
        private static readonly Dictionary<string, string> Descriptions = new Dictionary<string, string>(StringComparer.Ordinal) {
            {"CHAT-IDENTITY", "fake chat"}, {"CHAT-RATE", "chat spam"},
            {"FURNITURE-IDENTITY", "fake furniture move"}, {"FURNITURE-RATE", "furniture spam"},
            {"FURNITURE-DISTANCE", "furniture moved too far"}, {"FURNITURE-ANGLE", "tilted furniture"},
            {"FURNITURE-DEAD", "furniture move while dead"}, {"FURNITURE-NOT-IDLE", "furniture move mid-action"},
            {"FURNITURE-TERMINAL-ROOM", "furniture blocking terminal"}, {"FURNITURE-STORE-IDENTITY", "fake store furniture"},
            {"ENDGAME-IDENTITY", "fake ship leave"},
            {"LEVER-STATE", "invalid lever pull"}, {"LEVER-WATCHDOG", "invalid lever pull"}, {"LEVER-START-EARLY", "forced game start"},
            {"SHIP-CONTROL-RATE", "ship control spam"}, {"SHIP-CONTROL-DEAD", "ship control while dead"},
            {"TERMINAL-RATE", "terminal spam"}, {"TERMINAL-FAR", "terminal use from afar"},
            {"TERMINAL-DEAD", "terminal use while dead"}, {"TERMINAL-AUDIO-INDEX", "invalid terminal sound"},
            {"ITEM-REMOTE-GRAB", "remote item grab"}, {"BAG-REMOTE-ADD", "remote bag add"},
            {"ITEM-THROW-FAR", "item thrown too far"}, {"ITEM-DELETE-HELD", "deleting held item"},
            {"ITEM-DELETE-SLOT", "invalid item delete"}, {"ITEM-NOT-HELD", "using unheld item"},
            {"ITEM-SLOT-INDEX", "invalid item slot"}, {"STORAGE-INDEX", "invalid storage item"},
            {"GIFT-REPEAT", "gift opened twice"}, {"GIFT-NOT-HOLDER", "gift not held"},
            {"MASK-REPEAT", "mask used twice"}, {"MASK-NOT-HOLDER", "mask not held"},
            {"CREDIT-FREE", "free purchase"}, {"CREDIT-OVERSPEND", "overspend"},
            {"SHOP-INDEX", "invalid shop item"}, {"KILL-IDENTITY", "fake player kill"},
            {"KILL-REPEAT", "repeated player kill"}, {"ENEMY-ATTACK-IDENTITY", "fake enemy attack"},
            {"ENEMY-DESPAWN", "enemy delete"}, {"JOIN-IDENTITY", "fake identity on join"},
            {"VOTE-REPEAT", "double vote"}, {"VOTE-ALIVE", "vote while alive"},
            {"FAKE-LENGTH", "voice crash packet"}, {"SPOOFED-PLAYER", "fake voice identity"},
            {"DELTA-SPOOFED-PLAYER", "fake voice identity"}, {"SPOOFED-VOICE", "fake voice identity"},
            {"SPOOFED-TEXT", "fake voice identity"}, {"UNREADABLE-PACKET", "bad voice packet"},
            {"MALFORMED-PACKET", "bad voice packet"}, {"HANDSHAKE-CODEC", "bad voice packet"},
            {"HANDSHAKE-NAME", "bad voice packet"}, {"CLIENTSTATE-CODEC", "bad voice packet"},
            {"CLIENTSTATE-NAME", "bad voice packet"}, {"CLIENTSTATE-ROOM", "bad voice packet"},
            {"DELTA-ROOM", "bad voice packet"}, {"RELAY-TARGETS", "bad voice packet"},
            {"RELAY-CONTENT", "bad voice packet"}, {"RATE-LIMIT", "voice packet spam"},
            {"NET-CRASH-PACKET", "network crash packet"}, {"MESSAGE-FLOOD", "network spam"},
            {"RPC-OVERSIZE", "oversized request"}, {"CUSTOM-MESSAGE-OVERSIZE", "oversized request"},
            {"RPC-MALFORMED", "broken request"}, {"RPC-UNKNOWN-OBJECT", "broken request"},
            {"RPC-UNKNOWN-SENDER", "broken request"},
            {"DEBUG-RPC", "debug menu use"},
        };
    }
}
