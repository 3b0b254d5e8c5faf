namespace LethalGuardPlus.Rules
{
    // Single-site checks with no dispatch peers.
    internal static class MiscRules
    {
        // Storage unlock id: valid indices are 0..count-1.
        public static string CheckStorageIndex(int unlockableId, int unlockableCount)
        {
            // A count of 0 makes every id invalid.
            return unlockableId < 0 || unlockableId >= unlockableCount ? "STORAGE-INDEX" : null;
        }
    }
}
