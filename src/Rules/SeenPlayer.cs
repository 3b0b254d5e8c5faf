using System;

namespace LethalGuardPlus.Rules
{
    // One player who has joined a session, with the join time and, once they
    // have left, the leave time.
    internal sealed class SeenPlayer
    {
        public ulong SteamId;
        public string Name;
        public DateTime JoinedUtc;
        /// <summary>
        /// A null value means the player is still in the session.
        /// </summary>
        public DateTime? LeftUtc;
    }
}
