/*
 * Collects rule violations from the host and client checks, turns them into rate-limited log
 * lines, and on the host can kick the offending connection. Report and ReportVoicePlayer build a
 * key from the offender and the rule and pass it to Emit, which counts repeats under a shared lock
 * and writes at most one line per key every five seconds to the BepInEx log and to a file. Init
 * must run first to set the file path; before that, lines still reach the BepInEx log but not the
 * file. Report then calls TryKick, which, on a server, disconnects each client id at most once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Unity.Netcode;

namespace LethalGuardPlus
{
    internal static class Offenders
    {
        private static readonly object Lock = new object();
        /// <summary>
        /// Keyed by "clientId|rule" or "v:name|rule", so one offender breaking two rules gets two
        /// independent summaries.
        /// </summary>
        private static readonly Dictionary<string, Counter> Counters = new Dictionary<string, Counter>();
        /// <summary>
        /// Client ids already kicked this session; entries are only added, so a repeat offender is
        /// not kicked twice.
        /// </summary>
        private static readonly HashSet<ulong> Kicked = new HashSet<ulong>();
        private static string _logFile;

        public static void Init(string bepinexRoot)
        {
            _logFile = Path.Combine(bepinexRoot, "LethalGuardPlus.log");
            WriteFile($"===== Session started {DateTime.Now:yyyy-MM-dd HH:mm:ss} =====");
        }

        public static void Report(ulong clientId, string rule, string detail)
        {
            // Logging happens before the kick attempt, so the line is written even when kicking is
            // off or fails.
            Emit($"{clientId}|{rule}", $"[HOST] {rule} | {Describe(clientId)} | {detail}");
            TryKick(clientId, rule);
        }

        // client side: offenders are only known by their Dissonance name, which is
        // shortened for the log line
        public static void ReportVoicePlayer(string dissonanceName, string rule, string detail)
        {
            Emit($"v:{dissonanceName}|{rule}", $"[CLIENT] {rule} | dissonance={Validate.Short(dissonanceName)} | {detail}");
        }

        private class Counter
        {
            /// <summary>
            /// Calls since the last written line, including the one that triggers the next write.
            /// </summary>
            public int Pending;
            public long Total;
            public DateTime LastLog;
        }

        // one line per (offender, rule) every 5 seconds, with a repeat count, a client spamming
        // 200 malformed packets per second still only produces one log line
        private const double SummaryIntervalSec = 5;

        private static void Emit(string key, string line)
        {
            bool flush;
            int repeats = 0;
            string text;
            lock (Lock)
            {
                if (!Counters.TryGetValue(key, out Counter c))
                {
                    // LastLog starts at MinValue, so the first violation for a key is always
                    // written at once.
                    Counters[key] = c = new Counter { LastLog = DateTime.MinValue };
                }
                c.Total++;
                c.Pending++;

                DateTime now = DateTime.UtcNow;
                // Example: a line written at t=0, then 999 more calls, then a call at t=5.1s;
                // Pending is 1000 on that call, so it writes the line with "(+999 repeats in last
                // 5s)".
                flush = (now - c.LastLog).TotalSeconds >= SummaryIntervalSec;
                if (flush)
                {
                    // Minus one because the current call is the one being printed; calls that are
                    // never followed by a later write stay counted but are not printed.
                    repeats = c.Pending - 1;
                    c.Pending = 0;
                    c.LastLog = now;
                }
            }

            // The text is built and written outside the lock, so the lock is held only for the
            // counter update.
            if (!flush) { return; }
            text = repeats > 0 ? $"{line} (+{repeats} repeats in last {SummaryIntervalSec:0}s)" : line;
            Plugin.Log.LogWarning(text);
            WriteFile($"[{DateTime.Now:HH:mm:ss.fff}] {text}");
        }

        public static string Describe(ulong clientId)
        {
            // Any failure while looking at game objects is swallowed so that logging can never
            // throw into the packet path.
            try
            {
                StartOfRound round = StartOfRound.Instance;
                if (round != null && round.allPlayerScripts != null)
                {
                    foreach (GameNetcodeStuff.PlayerControllerB player in round.allPlayerScripts)
                    {
                        // A slot whose id matches but is neither controlled nor dead is passed
                        // over and falls through to the id-only text.
                        if (player != null && player.actualClientId == clientId &&
                            (player.isPlayerControlled || player.isPlayerDead))
                        {
                            return $"clientId={clientId} steamId={player.playerSteamId} name=\"{player.playerUsername}\"";
                        }
                    }
                }
            }
            catch
            {
            }
            // packets can arrive before the sender has a player object, so only the id is known
            return $"clientId={clientId} steamId=?";
        }

        private static void TryKick(ulong clientId, string rule)
        {
            if (!Plugin.KickOffender.Value) { return; }
            // A rate limit trip is not worth a disconnect: dropping the packets already contains it.
            if (rule == "RATE-LIMIT") { return; }
            NetworkManager netManager = NetworkManager.Singleton;
            // Only a server kicks, and the host's own client id is excluded so it never
            // disconnects itself.
            if (netManager == null || !netManager.IsServer || clientId == netManager.LocalClientId) { return; }

            lock (Lock)
            {
                // Add returns false for an id already in the set, which stops a second kick while
                // the first is still in progress.
                if (!Kicked.Add(clientId)) { return; }
            }
            Plugin.Log.LogWarning($"[KICK] {Describe(clientId)} rule={rule}");
            WriteFile($"[{DateTime.Now:HH:mm:ss.fff}] [KICK] {Describe(clientId)} rule={rule}");

            StartOfRound round = StartOfRound.Instance;
            if (round != null)
            {
                // KickPlayer takes the slot index, so the matching slot is searched; when no slot
                // matches, the plain transport disconnect below is used instead.
                for (int i = 0; i < round.allPlayerScripts.Length; i++)
                {
                    if (round.allPlayerScripts[i].actualClientId == clientId)
                    {
                        round.KickPlayer(i);
                        return;
                    }
                }
            }
            netManager.DisconnectClient(clientId);
        }

        private static void WriteFile(string line)
        {
            if (_logFile == null) { return; }
            try
            {
                lock (Lock)
                {
                    // Same lock as the counters, so concurrent lines are appended whole; any I/O
                    // error is dropped so logging never breaks the caller.
                    File.AppendAllText(_logFile, line + Environment.NewLine);
                }
            }
            catch
            {
            }
        }
    }
}
