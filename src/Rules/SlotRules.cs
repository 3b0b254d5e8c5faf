using System.Collections.Generic;

namespace LethalGuardPlus.Rules
{
    /// <summary>
    /// Minimal server-side slot checks.
    /// </summary>
    internal static class SlotRules
    {
        /// <summary>
        /// Returns the lowest player slot index in [1, slotCount) that is not taken, -1 otherwise.
        /// </summary>
        public static int FindFreeSlot(int slotCount, ICollection<int> taken)
        {
            // The search starts at 1, so slot 0 is never offered. A slotCount of 1 or less always
            // gives -1.
            for (int i = 1; i < slotCount; i++)
                if (!taken.Contains(i))
                    return i;
            return -1;
        }
    }
}
