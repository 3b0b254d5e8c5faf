namespace LethalGuardPlus.Rules
{
    // Item / grabbable-object rules: held-item and slot deletion, remote grab,
    // remote bag add, unheld-item throw, release distance and slot index.
    // No game types — the callers extract holder presence, item flags, distances
    // and possession, then dispatch on the returned token: null = allow, a rule
    // code = would-deny.
    internal static class ItemRules
    {
        /// <summary>
        /// Reach for grabs and bag adds; a distance exactly equal to it is allowed.
        /// </summary>
        public const float MaxReach = 10f;
        public const float MaxReleaseDistance = 50f;
        // A sentinel slot index accepted besides the real slots 0..count-1.
        public const int ItemOnlySlotIndex = 50;

        // Deleting a held item: flagged when there is an item, it is vanilla, and it
        // is not a key.
        public static string CheckDespawnHeld(bool hasItem, bool isVanilla, bool isKey)
        {
            // Keys are exempt, so a held key may be deleted without a flag.
            if (hasItem && isVanilla && !isKey) return "ITEM-DELETE-HELD";
            return null;
        }

        public static string CheckDestroySlot(bool hasItem, bool isVanilla, bool isAmmo)
        {
            // Ammo is exempt, so spending ammo from a slot is never flagged.
            if (hasItem && isVanilla && !isAmmo) return "ITEM-DELETE-SLOT";
            return null;
        }

        // Grabbing a loose object from beyond reach.
        public static string CheckGrab(float distance)
        {
            return distance <= MaxReach ? null : "ITEM-REMOTE-GRAB";
        }

        // The sender must be the one who actually holds the item.
        public static string CheckThrow(bool possesses)
        {
            return possesses ? null : "ITEM-NOT-HELD";
        }

        // Adding to a bag: the actor must be in reach of it.
        public static string CheckBagAdd(float distance)
        {
            return distance <= MaxReach ? null : "BAG-REMOTE-ADD";
        }

        // Releasing an item: it must land within MaxReleaseDistance.
        public static string CheckReleaseTarget(float distance)
        {
            return distance <= MaxReleaseDistance ? null : "ITEM-THROW-FAR";
        }

        // Valid slots are 0..count-1 plus the ItemOnlySlotIndex sentinel.
        public static string CheckSlotIndex(int slot, int slotCount)
        {
            // The sentinel passes even when slotCount is below 50; with slotCount 4, slots 0..3
            // and 50 pass and 4 or -1 fail.
            return slot != ItemOnlySlotIndex && (slot < 0 || slot >= slotCount) ? "ITEM-SLOT-INDEX" : null;
        }
    }
}
