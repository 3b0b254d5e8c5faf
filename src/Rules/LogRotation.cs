using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LethalGuardPlus.Rules
{
    // Cuts the session log down at startup: keeps the newest sessions (each
    // headed by its session marker) under the file cap.
    internal static class LogRotation
    {
        public const string SessionMarker = "===== Session started";

        public const int MaxSessions = 10;
        public const long MaxBytesAtStart = 6_000_000;
        public const long MaxBytesPerSession = 2_000_000;
        public const long HardBytesPerSession = 3_000_000;

        // Startup trim of an existing file; a failed read is swallowed (best
        // effort). read is injectable so this is drillable without file IO.
        public static void TrimFile(string path, Func<string, string[]> read)
        {
            if (!File.Exists(path)) return;
            string[] lines;
            try { lines = read(path); } catch { return; }
            // The file is rewritten even when nothing was cut.
            File.WriteAllLines(path, TrimSessions(lines, MaxSessions, MaxBytesAtStart));
        }

        // Keeps the newest maxSessions - 1 sessions, then drops the oldest of what
        // is left until the kept lines (line bytes + newline) fit in maxBytes.
        // The newest remaining session is never dropped by size.
        public static List<string> TrimSessions(IReadOnlyList<string> lines, int maxSessions, long maxBytes)
        {
            var sessions = new List<List<string>>();
            foreach (var line in lines)
            {
                // Lines before the first marker form their own leading session.
                if (sessions.Count == 0 || line.StartsWith(SessionMarker))
                    sessions.Add(new List<string>());
                sessions[sessions.Count - 1].Add(line);
            }
            // One slot is left for the session that is about to start, so MaxSessions 10 keeps 9
            // old ones. A zero or negative maxSessions keeps none.
            var max = maxSessions - 1;
            if (max < 0) max = 0;
            if (sessions.Count > max) sessions.RemoveRange(0, sessions.Count - max);

            var sizes = new List<long>();
            long total = 0;
            foreach (var s in sessions)
            {
                long bytes = 0;
                // Each line counts as its UTF-8 bytes plus 2 for the newline.
                foreach (var l in s) bytes += Encoding.UTF8.GetByteCount(l) + 2; // CRLF
                sizes.Add(bytes);
                total += bytes;
            }
            var drop = 0;
            while (drop < sessions.Count - 1 && total > maxBytes) total -= sizes[drop++];
            var kept = new List<string>();
            for (var i = drop; i < sessions.Count; i++) kept.AddRange(sessions[i]);
            return kept;
        }
    }
}
