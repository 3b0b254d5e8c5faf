using System;
using System.Text;
using Dissonance.Audio.Codecs;

namespace LethalGuardPlus
{
    // Dissonance message type bytes
    internal enum MsgType : byte
    {
        /// <summary>
        /// These values must match Dissonance's on-wire type bytes exactly, or the checks misroute
        /// packets.
        /// </summary>
        ClientState = 1,
        VoiceData = 2,
        TextData = 3,
        HandshakeRequest = 4,
        HandshakeResponse = 5,
        ErrorWrongSession = 6,
        ServerRelayReliable = 7,
        ServerRelayUnreliable = 8,
        DeltaChannelState = 9,
        RemoveClient = 10,
        HandshakeP2P = 11
    }

    // Thrown whenever a packet tells us it holds more data than it carries.
    internal class MalformedPacketException : Exception
    {
        public MalformedPacketException(string what) : base(what) { }
    }

    // A string is sent as ushort (byte count + 1), then that many UTF-8 bytes. 0 means null.
    internal struct Packet
    {
        /// <summary>
        /// Read big-endian by U16, so the bytes on the wire are 0x8B, 0xC7.
        /// </summary>
        public const ushort Magic = 0x8BC7;
        /// <summary>
        /// Reads stay within _end, which is the segment end and not the array end.
        /// </summary>
        private readonly byte[] _buf;
        private readonly int _end;
        private int _pos;

        public Packet(ArraySegment<byte> seg)
        {
            _buf = seg.Array;
            _pos = seg.Offset;
            _end = seg.Offset + seg.Count;
        }

        public int Remaining => _end - _pos;

        private void Need(int n, string what)
        {
            // a negative count is rejected, an exact fit is accepted
            if (n < 0 || _end - _pos < n) { throw new MalformedPacketException(what); }
        }

        public byte U8()
        {
            Need(1, "byte"); return _buf[_pos++];
        }

        public ushort U16()
        {
            Need(2, "ushort");
            // Big-endian: the first byte is the high byte.
            ushort v = (ushort)((_buf[_pos] << 8) | _buf[_pos + 1]);
            _pos += 2; return v;
        }

        public uint U32()
        {
            Need(4, "uint");
            uint v = ((uint)_buf[_pos] << 24) | ((uint)_buf[_pos + 1] << 16) | ((uint)_buf[_pos + 2] << 8) | _buf[_pos + 3];
            _pos += 4; return v;
        }

        // the prefix is the byte count plus one, so Need checks the byte count
        public string Str()
        {
            ushort raw = U16();
            if (raw == 0) { return null; }
            // For example, raw 6 means 5 bytes. A raw value of 1 gives an empty string.
            int len = raw - 1;
            Need(len, "string");
            string s = Encoding.UTF8.GetString(_buf, _pos, len);
            _pos += len; return s;
        }

        public ArraySegment<byte> Segment()
        {
            ushort len = U16();
            // A ushort cannot be negative, so at most 65535 bytes are ever claimed.
            Need(len, "byte[]");
            var seg = new ArraySegment<byte>(_buf, _pos, len);
            _pos += len; return seg;
        }

        // header: Magic, TypeByte
        public bool Header(out MsgType type)
        {
            type = 0;
            // Requires at least 3 bytes: 2 for the magic and 1 for the type. A mismatched magic
            // consumes the 2 bytes, but callers do not reuse the packet after that.
            if (Remaining < 3 || U16() != Magic) { return false; }
            // The type byte is not range-checked. Unknown values fall to the default cases of the
            // callers.
            type = (MsgType)U8();
            return true;
        }

        // codec settings: byte Codec, UInt32 FrameSize, Int32 SampleRate
        public void Codec(out byte codec, out uint frameSize, out int sampleRate)
        {
            // Field order matches the wire layout, so it must not be reordered.
            codec = U8();
            frameSize = U32();
            // Read as unsigned and reinterpreted, so values at or above 2^31 become negative and
            // then fail the sample-rate list.
            sampleRate = (int)U32();
        }
    }
}
