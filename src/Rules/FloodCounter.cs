using System.Collections.Generic;

namespace LethalGuardPlus.Rules
{
    // Fixed-window counter shared by the channel rate limiters: each key
    // counts hits in a window of WindowMs that restarts once it has run out.
    internal class FloodCounter
    {
        /// <summary>
        /// One lock guards every key, so a limiter may be shared across threads.
        /// </summary>
        private readonly object _lock = new object();
        private readonly Dictionary<string, (int windowStart, int count)> _windows
            = new Dictionary<string, (int windowStart, int count)>();

        public const int WindowMs = 5000;

        // Per-second rates scale with the window: limit/second × 5s. This is
        // the same check IsOverWindow makes with maxPerWindow = limit×5.
        public bool IsFlood(string key, int nowMs, int perSecondLimit)
        {
            // A limit of 4 per second allows 20 hits per 5000 ms window.
            return IsOverWindow(key, nowMs, perSecondLimit * 5);
        }

        // For limits that are already per-window: this packet is over when it
        // pushes the key past maxPerWindow.
        public bool IsOverWindow(string key, int nowMs, int maxPerWindow)
        {
            lock (_lock)
            {
                // A missing key, or a window at least WindowMs old, starts a fresh window at nowMs
                // with count 0.
                if (!_windows.TryGetValue(key, out var c) || nowMs - c.windowStart >= WindowMs)
                    c = (nowMs, 0);
                c.count++;
                _windows[key] = c;
                // With maxPerWindow 10, the 11th hit inside one window is the first to report
                // true; every later hit in that window does too.
                return c.count > maxPerWindow;
            }
        }

        public void Remove(string key)
        {
            lock (_lock) { _windows.Remove(key); }
        }

        public void Clear()
        {
            lock (_lock) { _windows.Clear(); }
        }

        public int CountOf(string key)
        {
            lock (_lock)
                return _windows.TryGetValue(key, out var c) ? c.count : 0;
        }
    }
}
