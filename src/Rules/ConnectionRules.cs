namespace LethalGuardPlus.Rules
{
    /// <summary>
    /// Connection-phase checks, pure so they run without the game: who may send at all, and
    /// whether a declared count or length fits the message that carries it.
    /// </summary>
    internal static class ConnectionRules
    {
        /// <summary>
        /// A connection request starts with the 8-byte config hash; its connection data follows
        /// as a 4-byte length and that many bytes.
        /// </summary>
        private const int ConfigHashSize = 8;

        /// <summary>Only a connected or pending client may send messages.</summary>
        public static bool AllowFromSender(bool connected, bool pending) => connected || pending;

        /// <summary>
        /// Proxy message targets from position: a 4-byte little-endian count, then that many
        /// 8-byte client ids. Bad when the count is negative or the ids run past the data.
        /// </summary>
        public static bool HasBadProxyTargets(byte[] data, int position, out int declared)
        {
            declared = 0;
            // Input this check cannot read is left to the game.
            if (data == null || position < 0 || data.Length - position < 4) return false;
            declared = ReadInt(data, position);
            // Example: 8 ids need 64 bytes after the count; a 40-byte rest is bad.
            return declared < 0 || (long)declared * 8 > data.Length - position - 4;
        }

        /// <summary>
        /// Connection request: the connection data length after the config hash is bad when it is
        /// negative or runs past the data.
        /// </summary>
        public static bool HasBadDataLength(byte[] data, out int declared)
        {
            declared = 0;
            // A request too short to carry a length is left to the game.
            if (data == null || data.Length < ConfigHashSize + 4) return false;
            declared = ReadInt(data, ConfigHashSize);
            return declared < 0 || declared > data.Length - ConfigHashSize - 4;
        }

        private static int ReadInt(byte[] b, int p) => b[p] | (b[p + 1] << 8) | (b[p + 2] << 16) | (b[p + 3] << 24);
    }
}
