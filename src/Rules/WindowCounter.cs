using System.Collections.Generic;

namespace LethalGuardPlus.Rules
{
    /// <summary>
    /// Sliding window counter. Over(key) returns true when a key gets more
    /// hits in the window than allowed.
    /// </summary>
    internal class WindowCounter
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, Queue<double>> _hits = new Dictionary<string, Queue<double>>();

        /// <summary>Records a hit and reports whether the key exceeded max hits within windowSec.</summary>
        public bool Over(string key, double nowSec, int max, double windowSec)
        {
            lock (_lock)
            {
                if (!_hits.TryGetValue(key, out var q))
                    _hits[key] = q = new Queue<double>();
                // Hits exactly windowSec old still count, because only older hits are removed.
                while (q.Count > 0 && nowSec - q.Peek() > windowSec)
                    q.Dequeue();
                // A hit is recorded even when it is rejected, so a sender who keeps spamming stays
                // over the limit.
                q.Enqueue(nowSec);
                // The queue is kept short at max plus 64. This is enough for the Count > max test
                // to stay true, and bounds memory.
                while (q.Count > max + 64)
                    q.Dequeue();
                return q.Count > max;
            }
        }

        public void Clear()
        {
            lock (_lock)
                _hits.Clear();
        }
    }
}
