namespace LethalGuardPlus.Rules
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Pure chat and placeholder decisions, no Unity or Harmony types in signatures.
    /// </summary>
    internal static class ChatRules
    {
        /// <summary>
        /// Verdict of <see cref="ClassifySystem"/>: what a relayed system message is, so the host's
        /// own join, leave and lever lines can be told apart from forged text. Foreign is any text
        /// the host does not send on its own.
        /// </summary>
        public enum SystemKind
        {
            /// <summary>
            /// The default (0) kind, so an unset verdict is treated as foreign text.
            /// </summary>
            Foreign,    // unknown or client supplied
            Joined,     // the host's own "Name joined the ship." string
            LeftBehind, // "Name was left behind.", only while the host sees the player dead
            StartedShip, // the host's own "[playerNumN] started the ship." string
            Hidden,    // a <size=0> hidden message
        }

        public const string Joined = " joined the ship.";
        public const string LeftBehind = " was left behind.";

        /// <summary>Every kind but Hidden is relayed.</summary>
        public static bool Relays(SystemKind kind) => kind != SystemKind.Hidden;

        /// <summary>
        /// Every chat character is the sender's: a peer may not write as the host or another player.
        /// </summary>
        public static string CheckPlayerChat(int senderIndex, int playerId)
            => playerId == senderIndex ? null : "CHAT-IDENTITY";

        /// <summary>
        /// Removes tags: walks a stack of open '&lt;' positions and cuts each closed one out, so nested
        /// tags go too. Never touches backslashes.
        /// </summary>
        public static string StripTags(string s)
        {
            // Input with no '<' is returned as the same instance.
            if (string.IsNullOrEmpty(s) || s.IndexOf('<') < 0) return s;
            var sb = new StringBuilder(s.Length);
            var stack = new Stack<int>();
            foreach (char c in s) {
                // A '<' that is never closed stays as text: "a<b" is kept whole, while "a<b<c>d>e"
                // becomes "ae".
                if (c == '<') { stack.Push(sb.Length); sb.Append(c); }
                else if (c == '>' && stack.Count > 0) sb.Length = stack.Pop(); // real tag: removed
                else sb.Append(c);
            }
            return sb.ToString();
        }

        // Control characters plus the Unicode line separator, paragraph separator and format categories.
        static bool IsBreaking(char c)
        {
            // Covers tab, newline, NUL and the other C0 and C1 controls.
            if (char.IsControl(c)) return true;
            var cat = char.GetUnicodeCategory(c);
            return cat == System.Globalization.UnicodeCategory.LineSeparator
                || cat == System.Globalization.UnicodeCategory.ParagraphSeparator
                || cat == System.Globalization.UnicodeCategory.Format;
        }

        static bool IsEscapeLetter(char c) => c == 'n' || c == 'r' || c == 't' || c == 'v' || c == 'u' || c == 'U';

        static bool NeedsFlatten(string s)
        {
            for (int i = 0; i < s.Length; i++) {
                if (IsBreaking(s[i])) return true;
                // A literal backslash followed by an escape letter counts as well, since it could
                // later be read as an escape.
                if (s[i] == '\\' && i + 1 < s.Length && IsEscapeLetter(s[i + 1])) return true;
            }
            return false;
        }

        /// <summary>
        /// Neutralizes layout breaks: control, format, line and paragraph characters become spaces,
        /// and a backslash before an escape letter gets a space after it, so no escape sequence is
        /// read out of the text later.
        /// </summary>
        public static string FlattenControl(string s)
        {
            if (string.IsNullOrEmpty(s) || !NeedsFlatten(s)) return s;  // clean inputs keep no copy
            var sb = new StringBuilder(s.Length + 8);
            for (int i = 0; i < s.Length; i++) {
                char c = s[i];
                if (IsBreaking(c)) sb.Append(' ');
                else {
                    sb.Append(c);
                    // The text "\n" (backslash, n) becomes "\ n", which no longer reads as an
                    // escape.
                    if (c == '\\' && i + 1 < s.Length && IsEscapeLetter(s[i + 1])) sb.Append(' ');
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Stops sender text from being re-read by the game and by other plugins as a placeholder.
        /// Repeats until nothing changes.
        /// </summary>
        public static string NeutralizePlaceholders(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            string prev;
            // Repeats until the text stops changing, so the result holds no "[playerNum" at all.
            do { prev = s; s = s.Replace("[playerNum", "[player Num"); }
            while (s != prev);
            return s;
        }

        /// <summary>Player chat cleaned of tags, layout breaks and placeholders.</summary>
        public static string CleanPlayerChat(string message)
            => NeutralizePlaceholders(FlattenControl(StripTags(message)));

        /// <summary>
        /// Recognises the host's own system messages. A client may fake the text, so anything that
        /// does not match exactly is Foreign.
        /// </summary>
        public static SystemKind ClassifySystem(string message, int senderIndex, bool joinedAlready,
                                                bool hostSeesDead, int shipStarter = -1)
        {
            if (IsHidden(message)) return SystemKind.Hidden;
            // The check runs on tag-stripped text, so a break hidden inside a tag still marks the
            // message as foreign.
            if (string.IsNullOrEmpty(message) || message.Length > MaxSystemLength
                || NeedsFlatten(StripTags(message)))
                return SystemKind.Foreign;
            var m = StartedShip.Match(message);
            // Up to three digits; for "[playerNum2] started the ship." n is 2.
            if (m.Success) // accepted only for the sender or the recorded ship starter
                return int.TryParse(m.Groups[1].Value, out int n)
                    && (n == senderIndex || (shipStarter >= 0 && n == shipStarter))
                    ? SystemKind.StartedShip : SystemKind.Foreign;
            // The length check requires at least one character before the suffix. Once the player
            // has joined, the line no longer counts.
            if (!joinedAlready && message.EndsWith(Joined, StringComparison.Ordinal)
                && message.Length > Joined.Length) return SystemKind.Joined;
            if (hostSeesDead && message.EndsWith(LeftBehind, StringComparison.Ordinal)
                && message.Length > LeftBehind.Length) return SystemKind.LeftBehind;
            return SystemKind.Foreign;
        }

        /// <summary>
        /// Exact hidden-message shape: the open and close tags, and nothing between them contains a tag
        /// or a character FlattenControl changes.
        /// </summary>
        static bool IsHidden(string message)
        {
            // The open and close tags must enclose at least one character.
            if (message == null || message.Length > MaxHiddenLength
                || message.Length <= HiddenOpen.Length + HiddenClose.Length
                || !message.StartsWith(HiddenOpen, StringComparison.Ordinal)
                || !message.EndsWith(HiddenClose, StringComparison.Ordinal)) return false;
            string inner = message.Substring(HiddenOpen.Length, message.Length - HiddenOpen.Length - HiddenClose.Length);
            return inner.IndexOf('<') < 0 && !NeedsFlatten(inner);
        }

        /// <summary>
        /// Reads a minimap mod's version reply inside its hidden wrapper.
        /// </summary>
        public static bool TryParseMinimapVersion(string message, out string version)
        {
            version = null;
            if (message == null) return false;
            var m = MinimapVersionResp.Match(message);
            if (!m.Success) return false;
            version = m.Groups[1].Value;
            return true;
        }

        /// <summary>
        /// Verdict to display text. StartedShip goes out exactly as sent; the other known kinds are
        /// cleaned of tags, breaks and placeholders; Foreign is cleaned, cut to
        /// <see cref="MaxSystemLength"/> and bannered with its sender's name ("?" when there is none).
        /// </summary>
        public static string RewriteSystem(string message, SystemKind kind, string senderName)
        {
            // Only text that matched the exact StartedShip pattern reaches this line, so it is
            // passed on unchanged.
            if (kind == SystemKind.StartedShip) return message;      // the host's own text, byte for byte
            string inner = StripTags(message ?? "");
            if (kind != SystemKind.Foreign)
                return NeutralizePlaceholders(FlattenControl(inner));
            // Strip, flatten and neutralize first, so the cut counts the characters shown.
            inner = NeutralizePlaceholders(FlattenControl(inner));
            // The 120-character cut applies to the message text only; the "[name] " banner is
            // added on top of it.
            if (inner.Length > MaxSystemLength) inner = inner.Substring(0, MaxSystemLength);
            string who = NeutralizePlaceholders(FlattenControl(StripTags(senderName)));
            return "[" + (!string.IsNullOrEmpty(who) ? who : "?") + "] " + inner;
        }

        /// <summary>Max length of any displayed system text, so none of them can flood the chat box.</summary>
        public const int MaxSystemLength = 120;

        static readonly Regex StartedShip = new Regex(
            @"^\[playerNum(\d{1,3})\] started the ship\.\z",
            RegexOptions.CultureInvariant);

        public const int MaxHiddenLength = 512;
        const string HiddenOpen = "<size=0>";
        const string HiddenClose = "</size>";

        /// <summary>
        /// A minimap mod's hidden version reply; group 1 is the version.
        /// </summary>
        static readonly Regex MinimapVersionResp = new Regex(
            @"^<size=0>Tyzeron\.Minimap/\d{1,3}/VersionResp/([0-9A-Za-z.+\-]{1,16})</size>\z",
            RegexOptions.CultureInvariant);
    }
}
