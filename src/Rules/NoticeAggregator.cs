using System;
using System.Collections.Generic;
using System.Linq;

namespace LethalGuardPlus.Rules
{
    // Chat notices are coalesced per (player, rule): the first hit is sent at
    // once, further hits only count, and the running sum goes out once the
    // window expires — chat sends are packets too, and one flood would
    // otherwise flood the notice channel as well.
    //
    // A second, global cap bounds the total rate: at most MaxLinesPerWindow
    // notice lines per WindowSec across ALL rules and senders; lines beyond the
    // cap are counted and announced in one "+N" line when the window rotates.
    // Pure (timestamps injected) so it is drillable with no game runtime.
    internal sealed class NoticeAggregator
    {
        private sealed class Entry
        {
            public string Name;
            public string Rule;
            public bool Trusted;
            public double WindowEnd;
            public int Count;      // Suppressed notices pending a summary line.
            public long Seq;       // Insertion order, so flush output is deterministic.
        }

        private readonly object _lock = new object();
        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>();
        private double _globalEnd = double.NegativeInfinity;

        public const double WindowSec = 5.0;
        public const int MaxLinesPerWindow = 6;

        private long _seq;
        private int _linesInWindow;
        private int _hidden;

        // Lines to chat right now: the first notice of a rule (immediately), or
        // a "×N" summary once the entry's window has expired.
        public List<string> Record(string playerKey, string name, string rule, bool trusted, double nowSec)
        {
            lock (_lock)
            {
                // Flushing comes first, so expired summaries and the "+N hidden" line come before
                // this record's line.
                var output = FlushLocked(nowSec);
                // Entries are keyed on player and rule together, so one player hitting two rules
                // gets two entries.
                var key = playerKey + "|" + rule;
                if (_entries.TryGetValue(key, out var e))
                {
                    e.Count++;
                    // The latest name and trust state replace the stored ones, so a summary shows
                    // the current values.
                    e.Name = name;
                    e.Trusted = trusted;
                }
                else
                {
                    // The first hit sets the window but leaves Count at 0; only later hits within
                    // the window are summarised.
                    e = new Entry { Name = name, Rule = rule, Trusted = trusted, WindowEnd = nowSec + WindowSec, Seq = _seq++ };
                    _entries[key] = e;
                    // Even this first line can be hidden by the global cap.
                    Emit(output, Line(e, null), nowSec);
                }
                return output;
            }
        }

        // Summaries whose window has expired. Called from Record and from a
        // frame pump, so a player who stops triggering is announced without waiting
        // for their next notice.
        public List<string> Flush(double nowSec)
        {
            lock (_lock) return FlushLocked(nowSec);
        }

        public void Clear()
        {
            lock (_lock)
            {
                _entries.Clear();
                _globalEnd = double.NegativeInfinity;   // The next Record opens a fresh cap window.
                _linesInWindow = 0;
                _hidden = 0;
            }
        }

        private List<string> FlushLocked(double nowSec)
        {
            // A hidden notice is announced on the new window's first output — flush or Record.
            var output = new List<string>();
            RotateGlobal(output, nowSec);
            // Keys are snapshot before iterating: a window's last entry is removed inside the loop.
            foreach (var kv in _entries.Where(kv => nowSec >= kv.Value.WindowEnd)
                                       .OrderBy(kv => kv.Value.Seq).ToList())
            {
                var e = kv.Value;
                // A window that ends with no further hits retires its entry, so the next hit is
                // announced at once again.
                if (e.Count == 0) { _entries.Remove(kv.Key); continue; }
                Emit(output, Line(e, e.Count), nowSec);
                e.Count = 0;
                e.WindowEnd = nowSec + WindowSec;   // Reopen: the next run of this rule is fresh.
            }
            return output;
        }

        private void RotateGlobal(List<string> output, double nowSec)
        {
            if (nowSec < _globalEnd) return;
            _globalEnd = nowSec + WindowSec;
            _linesInWindow = 0;
            if (_hidden > 0)
            {
                // Inserted at the front, so the hidden count is read before the new window's
                // lines.
                output.Insert(0, NoticeFormat.Info($"{_hidden} more notices hidden · see LethalGuardPlus.log"));
                _hidden = 0;
            }
        }

        private void Emit(List<string> output, string line, double nowSec)
        {
            RotateGlobal(output, nowSec);
            // The 7th line in a window is hidden and counted, and it is announced only when the
            // next window opens.
            if (_linesInWindow < MaxLinesPerWindow) { output.Add(line); _linesInWindow++; }
            else _hidden++;
        }

        private static string Line(Entry e, int? count) =>
            NoticeFormat.Blocked(e.Name, e.Rule, count, e.Trusted);
    }
}
