using System;
using System.Collections.Generic;

namespace LethalGuardPlus.Rules
{
    // Confidence grade of each rule: the basis of the KickLevel ladder and the notice
    // cutoff. Rules without a row answer Suspect.
    internal static class RuleGrades
    {
        /// <summary>
        /// Grade order matters: KickPolicy and ShouldNotify compare the grades as integers, Certain
        /// lowest.
        /// </summary>
        private static readonly Dictionary<string, Grade> Table = new Dictionary<string, Grade>(StringComparer.Ordinal) {
            // Certain: the data cannot be a legitimate game message.
            {"FURNITURE-IDENTITY", Grade.Certain},
            {"ENDGAME-IDENTITY", Grade.Certain},
            {"FURNITURE-STORE-IDENTITY", Grade.Certain},
            {"KILL-IDENTITY", Grade.Certain},
            {"ENEMY-ATTACK-IDENTITY", Grade.Certain},
            {"CHAT-IDENTITY", Grade.Certain},
            {"SHOP-INDEX", Grade.Certain},
            {"RPC-OVERSIZE", Grade.Certain},
            {"JOIN-IDENTITY", Grade.Certain},
            {"DEBUG-RPC", Grade.Certain},
            {"STORAGE-INDEX", Grade.Certain},
            {"NET-CRASH-PACKET", Grade.Certain},
            {"LEVER-START-EARLY", Grade.Certain},

            // Likely: no legitimate client sends this rate.
            {"MESSAGE-FLOOD", Grade.Likely},
            {"CHAT-RATE", Grade.Likely},
            {"TERMINAL-RATE", Grade.Likely},
            {"SHIP-CONTROL-RATE", Grade.Likely},
            {"FURNITURE-RATE", Grade.Likely},
            {"CUSTOM-MESSAGE-OVERSIZE", Grade.Likely},
            {"TERMINAL-AUDIO-INDEX", Grade.Likely},
            {"ITEM-SLOT-INDEX", Grade.Likely},
            {"FAKE-LENGTH", Grade.Likely},

            // Possible: the shape is illegitimate, yet it trusts local state.
            {"CREDIT-FREE", Grade.Possible},
            {"CREDIT-OVERSPEND", Grade.Possible},
            {"TERMINAL-FAR", Grade.Possible},
            {"TERMINAL-DEAD", Grade.Possible},
            {"SHIP-CONTROL-DEAD", Grade.Possible},
            {"ITEM-DELETE-HELD", Grade.Possible},
            {"ITEM-DELETE-SLOT", Grade.Possible},
            {"ITEM-REMOTE-GRAB", Grade.Possible},
            {"ITEM-NOT-HELD", Grade.Possible},
            {"BAG-REMOTE-ADD", Grade.Possible},
            {"ITEM-THROW-FAR", Grade.Possible},
            {"GIFT-REPEAT", Grade.Possible},
            {"GIFT-NOT-HOLDER", Grade.Possible},
            {"MASK-REPEAT", Grade.Possible},
            {"MASK-NOT-HOLDER", Grade.Possible},
            {"KILL-REPEAT", Grade.Possible},
            {"ENEMY-DESPAWN", Grade.Possible},
            {"VOTE-ALIVE", Grade.Possible},
            {"VOTE-REPEAT", Grade.Possible},
            {"FURNITURE-DEAD", Grade.Possible},
            {"FURNITURE-NOT-IDLE", Grade.Possible},
            {"FURNITURE-ANGLE", Grade.Possible},
            {"FURNITURE-DISTANCE", Grade.Possible},
            {"FURNITURE-TERMINAL-ROOM", Grade.Possible},
            {"RPC-UNKNOWN-OBJECT", Grade.Possible},
            {"RPC-MALFORMED", Grade.Possible},
            {"SPOOFED-VOICE", Grade.Possible},
            {"SPOOFED-TEXT", Grade.Possible},
            {"SPOOFED-PLAYER", Grade.Possible},
            {"DELTA-SPOOFED-PLAYER", Grade.Possible},
            {"RELAY-CONTENT", Grade.Possible},
            {"RELAY-TARGETS", Grade.Possible},
            {"HANDSHAKE-CODEC", Grade.Possible},
            {"HANDSHAKE-NAME", Grade.Possible},
            {"CLIENTSTATE-CODEC", Grade.Possible},
            {"CLIENTSTATE-NAME", Grade.Possible},
            {"CLIENTSTATE-ROOM", Grade.Possible},
            {"DELTA-ROOM", Grade.Possible},
            {"MALFORMED-PACKET", Grade.Possible},
            {"UNREADABLE-PACKET", Grade.Possible},

            // Suspect: harassment-shaped, but a legitimate client can reach it.
            {"RATE-LIMIT", Grade.Suspect},
            {"LEVER-STATE", Grade.Suspect},
            {"LEVER-WATCHDOG", Grade.Suspect},
            {"RPC-UNKNOWN-SENDER", Grade.Suspect},
        };

        // All rules the grade table knows.
        public static IEnumerable<string> AllRules => Table.Keys;

        // Suspect for rules not in the table.
        public static Grade Of(string rule) => rule != null && Table.TryGetValue(rule, out var g) ? g : Grade.Suspect;

        /// <summary>
        /// Unlike Of, this is false for a rule missing from the table; ParseRules relies on this to
        /// reject typos.
        /// </summary>
        public static bool IsKnown(string rule) => rule != null && Table.ContainsKey(rule);

        // Voice and voice-relay rules: KickLevel never covers them, except FAKE-LENGTH;
        // the Always list still does (see KickPolicy.ShouldKick).
        private static readonly HashSet<string> Voice = new HashSet<string>(StringComparer.Ordinal) {
            "FAKE-LENGTH", "UNREADABLE-PACKET", "MALFORMED-PACKET", "HANDSHAKE-CODEC",
            "HANDSHAKE-NAME", "CLIENTSTATE-NAME", "CLIENTSTATE-CODEC", "CLIENTSTATE-ROOM", "SPOOFED-PLAYER",
            "DELTA-SPOOFED-PLAYER", "DELTA-ROOM", "RELAY-TARGETS", "RELAY-CONTENT",
            "SPOOFED-VOICE", "SPOOFED-TEXT", "RATE-LIMIT",
        };
        public static bool IsVoice(string rule) => rule != null && Voice.Contains(rule);

        // Whether KickLevel may decide this rule at all: false for the voice family
        // except FAKE-LENGTH.
        public static bool IsKickable(string rule) =>
            !IsVoice(rule) || rule == "FAKE-LENGTH";

        // Display words for the grades.
        public static string Label(Grade g)
        {
            switch (g)
            {
                case Grade.Certain: return "certain";
                case Grade.Likely: return "likely";
                case Grade.Possible: return "possible";
                // Any grade not listed here also reads as "suspect".
                default: return "suspect";
            }
        }
    }
}
