using UnityEngine;

namespace LethalGuardPlus.Rules
{
    // The first-load "you're protected" notice: shown once, after a delay. Pure —
    // ShouldShow holds the once-and-delay state machine (first call stamps `now`,
    // later calls count from there).
    internal sealed class ProtectedNotice
    {
        private bool _shown;
        /// <summary>
        /// -1 means unstamped; a real time is assumed to be nonnegative.
        /// </summary>
        private float _firstSeen = -1f;
        private const float DelaySec = 3f;

        public bool ShouldShow(float now, bool noticesOff)
        {
            // While notices are off, the first call is not stamped, so the delay counts from the
            // first call made with notices on.
            if (_shown || noticesOff) return false;
            if (_firstSeen < 0f) _firstSeen = now;
            // With the first call at 10s, the next call at 12.9s still returns false, and a call
            // at 13s shows the notice.
            if (now - _firstSeen < DelaySec) return false;
            _shown = true;
            return true;
        }

        public static string Text(string name, string version) => $"You're protected by {name} {version}. Only you can see this.";
    }
}
