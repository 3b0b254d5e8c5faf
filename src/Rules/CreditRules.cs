namespace LethalGuardPlus.Rules
{
    /// <summary>
    /// Pure credit-spend decision, no Unity types in signatures.
    /// </summary>
    internal static class CreditRules
    {
        /// <summary>
        /// Null when legal, else the diagnostic. A negative spend would raise the credits, which no
        /// purchase does; a spend of zero is only legal when the purchase may be free.
        /// </summary>
        public static string CheckSpend(int spent, int maxPrice, bool mayBeFree)
        {
            if (spent < 0) return "CREDIT-FREE";
            if (spent == 0 && !mayBeFree) return "CREDIT-FREE";
            // Spending exactly the maximum price is allowed.
            return spent > maxPrice ? "CREDIT-OVERSPEND" : null;
        }

        /// <summary>
        /// An index held to its array bound before it is used.
        /// </summary>
        public static bool InRange(int index, int count) => index >= 0 && index < count;
    }
}
