namespace LethalGuardPlus.Rules
{
    // One-shot deadline for a lever pull: arming is ignored while already armed,
    // and the sender of the first arm is reported once the deadline passes.
    internal class LeverWatchdog
    {
        private double? _deadline;
        private ulong _sender;

        public bool Armed => _deadline.HasValue;

        public void Arm(ulong sender, double now, double seconds)
        {
            // Arming again while armed keeps the first deadline and sender.
            if (_deadline.HasValue) return;
            _deadline = now + seconds;
            _sender = sender;
        }

        public void Disarm() => _deadline = null;

        // True exactly once, when the armed deadline has passed without a Disarm.
        public bool Expired(double now, out ulong sender)
        {
            // sender is always set, even when the result is false.
            sender = _sender;
            // The deadline itself counts as expired, because the check is now < deadline.
            if (!_deadline.HasValue || now < _deadline.Value) return false;
            _deadline = null;
            return true;
        }
    }
}
