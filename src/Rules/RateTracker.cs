namespace LethalGuardPlus.Rules
{
    // Sender-keyed minimum-interval tracker for rpcs that are fine at low rate but useless
    // at high rate. `now` is injected so the rule drills without a clock.
    internal class RateTracker
    {
        private readonly System.Collections.Generic.Dictionary<ulong, double> _lastAccepted
            = new System.Collections.Generic.Dictionary<ulong, double>();

        public bool TooSoon(ulong sender, double now, double minInterval)
        {
            // A sender never accepted is never too soon. Only Accept updates the time, so rejected
            // calls do not push the window out.
            return _lastAccepted.TryGetValue(sender, out var last) && now - last < minInterval;
        }

        public void Accept(ulong sender, double now)
        {
            _lastAccepted[sender] = now;
        }

        public void Clear()
        {
            _lastAccepted.Clear();
        }
    }
}
