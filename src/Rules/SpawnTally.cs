using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LethalGuardPlus.Rules
{
    /// <summary>
    /// Per sender spawn and despawn tally. A flood of them from one client is worth
    /// one observe line per window.
    /// </summary>
    internal class SpawnTally
    {
        private class Window
        {
            public int Start;
            public int Spawns;
            public int Despawns;
            public readonly Dictionary<string, int> Names = new Dictionary<string, int>();
        }

        private readonly int _windowMs;
        private readonly int _threshold;
        private readonly Dictionary<ulong, Window> _windows = new Dictionary<ulong, Window>();

        public SpawnTally(int windowMs, int threshold)
        {
            _windowMs = windowMs;
            _threshold = threshold;
        }

        /// <summary>
        /// Counts one rpc. Returns a summary line when the window just closed while above
        /// the threshold, otherwise null. Start a new window when the old one expired.
        /// </summary>
        public string Record(ulong sender, int now, bool spawn, string name)
        {
            string summary = null;
            if (!_windows.TryGetValue(sender, out var w))
            {
                // A window opens on the sender's first rpc and is only closed by a later rpc from
                // the same sender.
                _windows[sender] = w = new Window { Start = now };
            }
            else if (now - w.Start >= _windowMs)
            {
                // The threshold is strict: with a threshold of 10, at least 11 spawns or 11
                // despawns are needed.
                if (w.Spawns > _threshold || w.Despawns > _threshold)
                    summary = Summarize(w);
                _windows[sender] = w = new Window { Start = now };
            }
            if (spawn) w.Spawns++; else w.Despawns++;
            string key = name ?? "?";
            w.Names.TryGetValue(key, out int c);
            // Up to 16 distinct names are tracked per window. Names that are already tracked keep
            // counting after that, and new ones past the limit go uncounted.
            if (c > 0 || w.Names.Count < 16)
                w.Names[key] = c + 1;
            return summary;
        }

        public void Clear()
        {
            _windows.Clear();
        }

        private string Summarize(Window w)
        {
            var sb = new StringBuilder();
            // Integer division: a 2500 ms window prints as "2s".
            sb.Append($"spawns={w.Spawns} despawns={w.Despawns} in {_windowMs / 1000}s:");
            foreach (var kv in w.Names.OrderByDescending(kv => kv.Value).Take(5))
                sb.Append($" {kv.Key} x{kv.Value}");
            return sb.ToString();
        }
    }
}
