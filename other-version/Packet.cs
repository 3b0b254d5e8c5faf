/*
 * Reads a length-checked, big-endian binary message from a byte segment, and checks voice codec
 * metadata and player names. Packet keeps a read cursor over the segment. Every reader first calls
 * Need, so a read that would pass the end throws MalformedPacketException instead of reading bytes
 * beyond the segment. Header reads the magic and type. Codec reads the three codec fields, whose
 * values Validate.Codec can then check. The Validate methods return null when the input is
 * acceptable and a short reason string otherwise.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using LethalGuardPlus.Rules;
using Unity.Netcode;
using UnityEngine;

namespace LethalGuardPlus
{
    /// <summary>
    /// Thrown only by Packet.Need; the message names the kind of field that did not fit, such as
    /// "ushort" or "string".
    /// </summary>
    internal class MalformedPacketException : Exception
    {
        public MalformedPacketException(string what) : base(what) { }
    }

    /// <summary>
    /// A mutable struct: a copy carries its own _pos, so reads made on a copy do not advance the
    /// original cursor.
    /// </summary>
    internal struct Packet
    {
        public const ushort Magic = 35783;

        /// <summary>
        /// _pos and _end are absolute indexes into _buf, not offsets within the segment; _end is
        /// exclusive.
        /// </summary>
        readonly byte[] _buf;
        readonly int _end;
        int _pos;

        public Packet(ArraySegment<byte> seg)
        {
            _buf = seg.Array;
            // Reading starts at the segment's Offset, so bytes before it in the shared array are
            // never touched.
            _pos = seg.Offset;
            _end = seg.Offset + seg.Count;
        }

        public int Remaining => _end - _pos;

        void Need(int n, string what)
        {
            // Consuming up to the end is allowed; going past it is not.
            if (n < 0 || _end - _pos < n) throw new MalformedPacketException(what);
        }

        public byte U8()
        {
            Need(1, "byte");
            return _buf[_pos++];
        }

        public ushort U16()
        {
            Need(2, "ushort");
            // Big-endian: the bytes 0x01 0x02 give 258.
            var v = (ushort)((_buf[_pos] << 8) | _buf[_pos + 1]);
            _pos += 2;
            return v;
        }

        public uint U32()
        {
            Need(4, "uint");
            // Each byte is cast to uint before shifting, so a high byte of 0x80 or more cannot
            // produce a negative int.
            var v = ((uint) _buf[_pos] << 24) | ((uint) _buf[_pos + 1] << 16) |
                    ((uint) _buf[_pos + 2] << 8) | _buf[_pos + 3];
            _pos += 4;
            return v;
        }

        public string Str()
        {
            // 0 = null, n+1 = n UTF-8 bytes.
            var prefix = U16();
            // A prefix of 4 means 3 UTF-8 bytes follow; the largest prefix allows 65534 bytes.
            if (prefix == 0) return null;
            var n = prefix - 1;
            Need(n, "string");
            var s = System.Text.Encoding.UTF8.GetString(_buf, _pos, n);
            _pos += n;
            return s;
        }

        public ArraySegment<byte> Segment()
        {
            // Unlike Str, this prefix is the byte count itself, and 0 gives an empty segment, not
            // null.
            var n = U16();
            Need(n, "byte[]");
            // The returned segment points into the same buffer, so it stays valid only while that
            // array is left unchanged.
            var seg = new ArraySegment<byte>(_buf, _pos, n);
            _pos += n;
            return seg;
        }

        public bool Header(out MsgType type)
        {
            type = default;
            // The three-byte check ensures U16 and U8 below cannot throw. A wrong magic still
            // consumes two bytes.
            if (Remaining < 3) return false;
            var magic = U16();
            if (magic != Magic) return false;
            // Any byte value is accepted and cast, even one that matches no named MsgType member.
            type = (MsgType) U8();
            return true;
        }

        public void Codec(out byte codec, out uint frameSize, out int sampleRate)
        {
            codec = U8();
            frameSize = U32();
            // Reads nine bytes in total. In the default unchecked context, values above
            // int.MaxValue become negative here; Validate.Codec then rejects them because they are
            // not in its list.
            sampleRate = (int) U32();
        }
    }

    // CODEC checks shared by the client and the host side.
    internal static class Validate
    {
        /// <summary>
        /// Only these five rates pass Validate.Codec.
        /// </summary>
        static readonly int[] SampleRates = { 8000, 12000, 16000, 24000, 48000 };

        // Null when the metadata is sane, otherwise why it is not.
        public static string Codec(byte codec, uint frameSize, int sampleRate)
        {
            // Codec values 0 and 1 are accepted.
            if (codec > 1) return $"unknown codec={codec}";
            // Accepted frame sizes run from 1 to 5760 inclusive.
            if (frameSize == 0 || frameSize > 2880 * 2) return $"FrameSize={frameSize} (limit {2880 * 2})";
            if (Array.IndexOf(SampleRates, sampleRate) < 0) return $"SampleRate={sampleRate}";
            return null;
        }

        // Null when the name is acceptable, otherwise why it is not.
        public static string Name(string name)
        {
            if (name == null) return "name is null";
            // The limit counts UTF-16 characters (string.Length), not bytes.
            if (name.Length > 64) return $"name is {name.Length} characters (limit {64}): {Short(name)}";
            return null;
        }

        public static string Short(string s)
        {
            if (s == null) return "null";
            // A 50-character string keeps its first 40 characters and gains "…(+10)".
            return s.Length <= 40 ? s : s.Substring(0, 40) + $"…(+{s.Length - 40})";
        }
    }
}
