/*
 * Collects every finding and writes it to the BepInEx log and to LethalGuardPlus.log in the
 * BepInEx root. Report, Observe and ReportVoicePlayer all pass through Emit. Emit holds back
 * repeats of one key for five seconds and adds the held-back count to the next line it writes.
 * Sample lines are limited per tag by LogPolicy. Every file write goes through a SessionBudget
 * under the same lock. Init must run first: until it sets the path, WriteFile writes nothing.
 */
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using LethalGuardPlus.AntiGrief;
using LethalGuardPlus.Rules;
using UnityEngine;
using Unity.Netcode;

namespace LethalGuardPlus
{
    internal static class Offenders
    {
        /// <summary>
        /// Guards Counters, SampleCounts, and the budget check together with the file append.
        /// </summary>
        static readonly object Lock = new object();
        /// <summary>
        /// Keys are "clientId|rule" for host findings and "v:name|rule" for client voice findings.
        /// </summary>
        static readonly Dictionary<string, Counter> Counters = new Dictionary<string, Counter>();
        static readonly Dictionary<string, int> SampleCounts = new Dictionary<string, int>();
        static readonly SessionBudget Budget = new SessionBudget(soft: LogRotation.MaxBytesPerSession, hard: LogRotation.HardBytesPerSession);
        /// <summary>
        /// Pending counts events since the last written line; Total counts every event for the key;
        /// LastLog holds the UTC time of the last written line.
        /// </summary>
        class Counter { public int Pending; public long Total; public DateTime LastLog; }
        const double SummaryIntervalSec = 5.0;

        static string _logFile;

        public static void Init(string bepinexRoot)
        {
            // A failed trim is ignored, so the session header is still written to the untrimmed
            // file.
            _logFile = Path.Combine(bepinexRoot, "LethalGuardPlus.log");
            try { LogRotation.TrimFile(_logFile, File.ReadAllLines); } catch { }
            WriteFile($"===== Session started {DateTime.Now:yyyy-MM-dd HH:mm:ss} =====");
            foreach (var line in SessionHeader()) WriteFile(line);
            Plugin.Log.LogInfo("[LG+] For bug reports send: " + Path.GetFullPath(_logFile));
        }

        // The effective settings that can change host behaviour.
        static IEnumerable<string> SessionHeader()
        {
            var lines = new List<string>
            {
                $"{Plugin.Name} {Plugin.Version}",
                $"KickLevel={Plugin.KickLevel.Value} NoticeLevel={Plugin.NoticeLevel.Value} AutoBanDuration={Plugin.AutoBanDuration.Value}",
            };
            var disabled = new List<string>();
            var advanced = new List<string>();
            try
            {
                foreach (var kv in Plugin.Cfg)
                {
                    var def = kv.Key;
                    var entry = kv.Value;
                    // Only bool entries set to false count as disabled; non-bool entries in that
                    // section are skipped.
                    if (def.Section == Plugin.ModulesSection && entry.BoxedValue is bool b && !b) disabled.Add(def.Key);
                    // Equals compares the boxed values, so an entry counts as changed only when
                    // its value differs, not merely when the box is a different object.
                    if (def.Section == Plugin.AdvancedSection && !Equals(entry.BoxedValue, entry.DefaultValue))
                        advanced.Add(LogPolicy.AdvancedLine(def.Key, entry.GetSerializedValue()));
                }
            }
            catch (Exception e) { lines.Add("Config could not be listed: " + e.Message); }
            // Ordinal sorting keeps the header order the same whatever order the config dictionary
            // enumerates in.
            disabled.Sort(StringComparer.Ordinal);
            advanced.Sort(StringComparer.Ordinal);
            lines.Add("Disabled modules: " + (disabled.Count == 0 ? "none" : string.Join(", ", disabled)));
            if (advanced.Count > 0) lines.Add("Advanced: " + string.Join(" ", advanced));
            return lines;
        }

        public static void WriteHeaderTail(IEnumerable<string> lines)
        {
            // These lines are sanitized, unlike the SessionHeader lines that Init writes directly.
            foreach (var line in lines) WriteFile(Sanitize(line));
        }

        // ---- Host side ----------------------------------------------------

        public static void Report(ulong clientId, string rule, string detail)
        {
            // Described before OnReport, which may kick the player and empty its slot.
            var who = Describe(clientId);
            // Called after Describe, because OnReport may kick the player and empty the slot that
            // Describe looks up.
            var kicked = BanGuard.OnReport(clientId, rule, out var notify);
            var grade = RuleGrades.Of(rule);
            // Emit forces the first event of a key to be important in any case; this flag matters
            // for later lines.
            Emit($"{clientId}|{rule}",
                $"[HOST] {rule} ({RuleGrades.Label(grade)}) | {who} | {detail} | kicked={(kicked ? "yes" : "no")}",
                important: kicked || grade == Grade.Certain);
            HostNotice.Notify(clientId, rule, notify);
        }

        // Same line as Report, but the event is only recorded.
        public static void Observe(ulong clientId, string rule, string detail)
        {
            // Uses the same key as Report, so observed and reported events for one client and rule
            // share one repeat counter.
            Emit($"{clientId}|{rule}",
                $"[HOST] {rule} ({RuleGrades.Label(RuleGrades.Of(rule))}) | {Describe(clientId)} | {detail} | observed only",
                important: false);
        }

        // Measurement lines, written only as LogPolicy allows (LogSamples).
        public static void Sample(string tag, string detail)
        {
            lock (Lock)
            {
                SampleCounts.TryGetValue(tag, out var seen);
                // seen is 0 the first time a tag appears.
                if (!LogPolicy.ShouldWriteSample(tag, Plugin.LogSamples.Value, seen)) return;
                SampleCounts[tag] = seen + 1;
            }
            // A null tag makes the ?? yield false, so the line is marked important.
            WriteFile($"[{DateTime.Now:HH:mm:ss.fff}] [SAMPLE] {tag} | {Sanitize(detail)}", important: !(tag?.EndsWith("-SAMPLE") ?? false));
        }

        // One-line rendering for lines written from other classes.
        public static string Clean(string s) => Validate.Short(Sanitize(s));

        // A control character in a player name or code string could be used
        // to look like a new log line (or clear the screen in a tailing
        // window). Replaced, not removed, so what happened stays visible;
        // the caller's own "…" truncation is left as it is.
        static string Sanitize(string s)
        {
            if (s == null) return null;
            // The builder is created only when a control character is found; a clean string is
            // returned as is. Example: "a\nb" becomes "a?b".
            StringBuilder b = null;
            for (int i = 0; i < s.Length; i++)
                if (s[i] < 32 || s[i] == 127)
                {
                    if (b == null) b = new StringBuilder(s);
                    b[i] = '?';
                }
            return b?.ToString() ?? s;
        }

        public static void ReportVoicePlayer(string dissonanceName, string rule, string detail)
        {
            // A null name concatenates as empty, giving the key "v:|rule". The detail is not
            // sanitized here because Emit sanitizes the whole line.
            Emit("v:" + dissonanceName + "|" + rule,
                $"[CLIENT] {rule} | dissonance={Validate.Short(dissonanceName)} | {detail}",
                important: false);
        }

        static void Emit(string key, string line, bool important)
        {
            bool logIt;
            int suppressed = 0;
            lock (Lock)
            {
                if (!Counters.TryGetValue(key, out var c))
                    Counters[key] = c = new Counter { LastLog = DateTime.MinValue };
                c.Total++;
                if (c.Total == 1) important = true; // the first of a kind is never summarised away
                c.Pending++;
                var now = DateTime.UtcNow;
                // Events at 0 s, 1 s, 2 s and 6 s: the event at 0 s is written, the events at 1 s
                // and 2 s are held, and the event at 6 s is written with "(+2 repeats…)". Held
                // repeats wait for the next event of the same key; nothing writes them out on a
                // timer.
                logIt = (now - c.LastLog).TotalSeconds >= SummaryIntervalSec;
                if (logIt) { suppressed = c.Pending - 1; c.Pending = 0; c.LastLog = now; }
            }
            if (!logIt) return;
            var full = Sanitize(suppressed > 0 ? line + $" (+{suppressed} repeats in last {SummaryIntervalSec:0}s)" : line);
            Plugin.Log.LogWarning(full);
            // The file timestamp uses local time, while the repeat interval is measured in UTC.
            WriteFile($"[{DateTime.Now:HH:mm:ss.fff}] {full}", important);
        }

        public static string Describe(ulong clientId)
        {
            try
            {
                var round = StartOfRound.Instance;
                if (round != null && round.allPlayerScripts != null)
                {
                    foreach (var p in round.allPlayerScripts)
                    {
                        if (p == null || p.actualClientId != clientId) continue;
                        // Skips slots that are neither controlled nor dead, so an unused slot that
                        // still holds the id is not named.
                        if (!p.isPlayerControlled && !p.isPlayerDead) continue;
                        return $"clientId={clientId} steamId={p.playerSteamId} name=\"{Clean(p.playerUsername)}\"";
                    }
                }
            }
            catch { }
            // Used both when no slot matches and when the lookup throws.
            return $"clientId={clientId} steamId=?";
        }

        static void WriteFile(string line, bool important = true)
        {
            if (_logFile == null) return;
            try
            {
                lock (Lock)
                {
                    // Whatever Take returns is appended; null means nothing is written for this
                    // line.
                    var extra = Budget.Take(line + Environment.NewLine, important, DateTime.Now.ToString("HH:mm:ss.fff"));
                    if (extra != null) File.AppendAllText(_logFile, extra);
                }
            }
            catch { }
        }
    }
}
