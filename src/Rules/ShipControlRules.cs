namespace LethalGuardPlus.Rules
{
    /// <summary>
    /// Ship control rpcs can be replayed quickly; a burst above (count, window) from one
    /// sender means someone is spamming them.
    /// </summary>
    internal static class ShipControlRules
    {
        /// <summary>Allowed (count, windowSec) per replicated control kind.</summary>
        public static (int Count, double Window) Limit(ShipControl c)
            => c == ShipControl.Doors ? (12, 5.0)
             : c == ShipControl.Lights ? (15, 5.0)
             : c == ShipControl.Magnet ? (6, 5.0)
             : c == ShipControl.Teleporter ? (4, 5.0)
             : (4, 3.0);

        /// <summary>Non-null reason when the sender is dead or over the rate limit.</summary>
        public static string Check(bool dead, bool overRate)
        {
            // A dead sender is reported first, so a dead player who is also spamming is logged as
            // dead, not as rate.
            if (dead) return "SHIP-CONTROL-DEAD";
            if (overRate) return "SHIP-CONTROL-RATE";
            return null;
        }
    }
}
