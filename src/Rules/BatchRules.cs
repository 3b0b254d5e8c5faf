namespace LethalGuardPlus.Rules
{
    /// <summary>
    /// Message batch check, pure so it runs without the game: every message size in a batch must
    /// fit inside the batch.
    /// </summary>
    internal static class BatchRules
    {
        const ushort Magic = 0x1160;                       // 4448
        /// <summary>
        /// The first message starts 16 bytes into the batch; smaller inputs are not read at all.
        /// </summary>
        internal const int HeaderSize = 16;                // bytes before the first message

        /// <summary>
        /// Receive-side check of a batch: magic, message count and total length in the header,
        /// then each message's packed size against the bytes left.
        /// </summary>
        public static BatchVerdict Check(byte[] buffer, int offset, int count, out uint size)
        {
            size = 0;
            // Input this check cannot read is left to the game.
            if (buffer == null || offset < 0 || count < HeaderSize || count > buffer.Length - offset)
                return BatchVerdict.Ok;

            // Header fields are little-endian: 2-byte magic, 2-byte message count, then a 4-byte
            // total length.
            var magic = (ushort)(buffer[offset] | (buffer[offset + 1] << 8));
            int handles = buffer[offset + 2] | (buffer[offset + 3] << 8);
            int total = buffer[offset + 4] | (buffer[offset + 5] << 8) | (buffer[offset + 6] << 16)
                      | (buffer[offset + 7] << 24);
            // The total must equal the bytes received, so a buffer this check would misread is
            // never judged.
            if (magic != Magic || total != count) return BatchVerdict.Ok; // not a batch this check reads

            int p = offset + HeaderSize;
            int end = offset + count;
            for (int i = 0; i < handles; i++) {
                // Each message starts with two packed values. The first is skipped; the second is
                // the message's size.
                if (!ReadPacked(buffer, ref p, end, out _) || !ReadPacked(buffer, ref p, end, out uint n))
                    return BatchVerdict.Truncated;
                // Example: 10 bytes left and a size of 12 gives BadSize, with 12 reported in size.
                if (n > (uint)(end - p)) { size = n; return BatchVerdict.BadSize; }
                p += (int)n;
            }
            return BatchVerdict.Ok;
        }

        /// <summary>Packed unsigned value: the low three bits of the first byte give the token's length in bytes.</summary>
        static bool ReadPacked(byte[] b, ref int pos, int end, out uint value)
        {
            value = 0;
            if (pos >= end) return false;
            // The low three bits hold the token length in bytes, including this first byte.
            int extra = b[pos] & 7;
            if (extra > end - pos) return false;           // the token itself runs past the payload
            switch (extra) {
                // For lengths 1 to 4 the shift drops those three length bits. For length 5 the
                // value is the next four bytes whole.
                case 1: value = (uint)b[pos] >> 3; break;
                case 2: value = (uint)(b[pos] | (b[pos + 1] << 8)) >> 3; break;
                case 3: value = (uint)(b[pos] | (b[pos + 1] << 8) | (b[pos + 2] << 16)) >> 3; break;
                case 4: value = (uint)(b[pos] | (b[pos + 1] << 8) | (b[pos + 2] << 16) | (b[pos + 3] << 24)) >> 3; break;
                case 5: value = (uint)(b[pos + 1] | (b[pos + 2] << 8) | (b[pos + 3] << 16) | (b[pos + 4] << 24)); break;
            }
            pos += extra;
            return true;
        }
    }
}
