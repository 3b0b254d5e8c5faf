/*
 * Builds Dissonance voice packets byte by byte and feeds them through the test lobby to check the
 * server-side filter and the client-side voice checks. Voice assembles each packet with chained
 * big-endian writers. VoiceServerTests sends these packets from joined clients and counts what
 * reaches Host.Voice. VoiceClientTests drives the patched event queue and speech stream directly.
 * Findings are checked through Reported and the shared Log, and Setting.Of turns VoiceGuard off
 * for a block to show observe-only behaviour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dissonance.Audio.Codecs;
using Dissonance.Audio.Playback;
using Dissonance.Integrations.Unity_NFGO;
using Dissonance.Networking;
using Dissonance.Networking.Client;
using Unity.Collections;
using Unity.Netcode;
using StandIn;
using Xunit;

namespace LethalGuardPlus.Tests
{
    // Dissonance packets as a client builds them: big-endian, after the magic and a type byte.
    internal sealed class Voice
    {
        /// <summary>
        /// Every packet starts with the two magic bytes, so each factory only appends the type byte
        /// and the fields that follow.
        /// </summary>
        readonly List<byte> _bytes = new List<byte> { 0x8B, 0xC7 };

        Voice(byte type) => _bytes.Add(type);

        public static Voice Handshake(string name, byte codec = 1, uint frameSize = 960, int sampleRate = 48000) =>
            new Voice(4).Codec(codec, frameSize, sampleRate).Str(name);

        public static Voice ClientState(ushort id, string name, params string[] rooms)
        {
            // Layout is type 1, the fixed 7, the name, the player id, the codec, the room count,
            // then each room name.
            var p = new Voice(1).U32(7).Str(name).U16(id).Codec(1, 960, 48000).U16((ushort)rooms.Length);
            foreach (var room in rooms) p.Str(room);
            return p;
        }

        public static Voice Delta(ushort peer, string room) => new Voice(9).U32(7).U8(1).U16(peer).Str(room);

        public static Voice VoiceData(ushort sender) => new Voice(2).U32(7).U16(sender).U16(1).U8(0);

        public static Voice TextData(ushort sender) => new Voice(3).U32(7).U8(0).U16(sender).Str("hi");

        /// <summary>
        /// Wraps an inner packet as type 7: the fixed 7, a destination count byte, that many ids
        /// counting from 0, then the inner packet's length and its bytes.
        /// </summary>
        public static Voice Relay(Voice inner, int destinations = 1)
        {
            var p = new Voice(7).U32(7).U8((byte)destinations);
            for (int i = 0; i < destinations; i++) p.U16((ushort)i);
            var bytes = inner.Bytes;
            p.U16((ushort)bytes.Length);
            p._bytes.AddRange(bytes);
            return p;
        }

        public byte[] Bytes => _bytes.ToArray();

        // The packet cut short by count bytes.
        public byte[] Cut(int count) => _bytes.Take(_bytes.Count - count).ToArray();

        Voice U8(byte v) { _bytes.Add(v); return this; }
        /// <summary>
        /// Writes the high byte first, so 0x1234 becomes 12 34; U32 calls it twice, so 7 becomes 00
        /// 00 00 07.
        /// </summary>
        Voice U16(ushort v) { _bytes.Add((byte)(v >> 8)); _bytes.Add((byte)v); return this; }
        Voice U32(uint v) { U16((ushort)(v >> 16)); return U16((ushort)v); }
        Voice Codec(byte codec, uint frameSize, int sampleRate) => U8(codec).U32(frameSize).U32((uint)sampleRate);

        /// <summary>
        /// The length prefix is one more than the UTF-8 byte count and null writes only 0, so "hi"
        /// becomes 00 03 68 69 while a null name gives 00 00.
        /// </summary>
        Voice Str(string s)
        {
            if (s == null) return U16(0);
            var bytes = Encoding.UTF8.GetBytes(s);
            U16((ushort)(bytes.Length + 1));
            _bytes.AddRange(bytes);
            return this;
        }
    }

    public class VoiceServerTests : LobbyTest
    {
        // Packets that reached the voice server from this client.
        int Reached(RemoteClient client) => Host.Voice.Received.Count(r => r.Source.ClientId == client.ClientId);

        /// <summary>
        /// Joins and sends a valid handshake, which itself counts as one packet reached, so later
        /// counts start from 1.
        /// </summary>
        RemoteClient Handshaken(string name)
        {
            var client = Join(name);
            client.SendVoice(Voice.Handshake(name).Bytes);
            return client;
        }

        [Fact]
        public void HonestPacketsReachTheServerAndForgedOnesAreDroppedAndReported()
        {
            var client = Handshaken("Alice");
            client.SendVoice(Voice.ClientState(0, "Alice", "Global").Bytes);
            client.SendVoice(Voice.Relay(Voice.VoiceData(0)).Bytes);
            // Three arrived: the handshake, the matching client state and the relay whose sender
            // is this client's id 0.
            Assert.Equal(3, Reached(client));

            // Sender 5 is not this client, so the relay is dropped and the count stays at 3.
            client.SendVoice(Voice.Relay(Voice.VoiceData(5)).Bytes);
            Assert.Equal(3, Reached(client));
            Assert.True(Reported(client, "SPOOFED-VOICE"));
        }

        [Fact]
        public void EachForgeryIsDroppedUnderItsRule()
        {
            var longName = new string('n', 65);
            // Each case builds its forged packet from the sending client's id, so the spoofing
            // cases use id + 1 to claim another player.
            var cases = new (string Rule, Func<ushort, byte[]> Packet)[]
            {
                ("HANDSHAKE-CODEC", id => Voice.Handshake("x", frameSize: 0).Bytes),
                ("HANDSHAKE-CODEC", id => Voice.Handshake("x", frameSize: 5761).Bytes),
                ("HANDSHAKE-CODEC", id => Voice.Handshake("x", codec: 2).Bytes),
                ("HANDSHAKE-CODEC", id => Voice.Handshake("x", sampleRate: 44100).Bytes),
                ("HANDSHAKE-NAME", id => Voice.Handshake(longName).Bytes),
                ("MALFORMED-PACKET", id => Voice.Handshake("x").Cut(2)),
                ("CLIENTSTATE-NAME", id => Voice.ClientState(id, null).Bytes),
                ("SPOOFED-PLAYER", id => Voice.ClientState((ushort)(id + 1), "Bob").Bytes),
                ("SPOOFED-PLAYER", id => Voice.ClientState(id, "Mallory").Bytes),
                ("CLIENTSTATE-ROOM", id => Voice.ClientState(id, "Bob", Enumerable.Repeat("r", 33).ToArray()).Bytes),
                ("CLIENTSTATE-ROOM", id => Voice.ClientState(id, "Bob", new string('r', 129)).Bytes),
                ("DELTA-SPOOFED-PLAYER", id => Voice.Delta((ushort)(id + 1), "Global").Bytes),
                ("DELTA-ROOM", id => Voice.Delta(id, new string('r', 129)).Bytes),
                ("RELAY-TARGETS", id => Voice.Relay(Voice.VoiceData(id), 65).Bytes),
                ("RELAY-CONTENT", id => Voice.Relay(Voice.ClientState(id, "Bob")).Bytes),
                ("SPOOFED-TEXT", id => Voice.Relay(Voice.TextData((ushort)(id + 1))).Bytes),
            };
            for (ushort id = 0; id < cases.Length; id++)
            {
                var (rule, packet) = cases[id];
                // Each client's handshake registers it under the next player id.
                var client = Handshaken("Bob");
                client.SendVoice(packet(id));
                // A count of 1 means only the handshake got through and the forged packet was
                // dropped.
                Assert.True(Reached(client) == 1, rule + " reached the server");
                Assert.True(Reported(client, rule), rule + " was not reported");
            }
        }

        [Fact]
        public void LengthsThatCannotBeReadAreDroppedEvenWithVoiceGuardOff()
        {
            var client = Handshaken("Carol");
            // The prefix claims 100 bytes but only the 19-byte handshake follows, while the
            // two-byte payload below is too short to hold a length at all.
            var fake = ClientWire.Concat(ClientWire.Values(100u), Voice.Handshake("Carol").Bytes);
            SendNamed(client, fake);
            SendNamed(client, new byte[] { 1, 2 });
            // Only the handshake counts; both raw payloads are dropped.
            Assert.Equal(1, Reached(client));
            Assert.True(Reported(client, "FAKE-LENGTH"));
            Assert.True(Reported(client, "UNREADABLE-PACKET"));

            using (Setting.Of(Plugin.VoiceGuard, false))
            {
                var observer = Handshaken("Dave");
                SendNamed(observer, fake);
                SendNamed(observer, new byte[] { 1, 2 });
                observer.SendVoice(Voice.Relay(Voice.VoiceData(9)).Bytes);
                // The fake length is cut to the bytes present and passed on, like the spoofed
                // relay; the unreadable packet is still dropped.
                Assert.Equal(3, Reached(observer));
                Assert.Contains(Log, l => l.Contains("FAKE-LENGTH") && l.Contains("observed only"));
            }
        }

        [Fact]
        public void StateBeforeTheHandshakeIsDroppedSilently()
        {
            var client = Join("Erin");
            client.SendVoice(Voice.ClientState(0, "Erin").Bytes);
            client.SendVoice(Voice.Delta(0, "Global").Bytes);
            // Join skips the handshake, so neither state packet reaches the server, and neither
            // produces a BEFORE-HANDSHAKE report.
            Assert.Equal(0, Reached(client));
            Assert.DoesNotContain(Log, l => l.Contains("BEFORE-HANDSHAKE"));
        }

        [Fact]
        public void AFloodIsCutAtTheRateLimitAndForgottenWhenTheClientLeaves()
        {
            var client = Handshaken("Frank");
            int limit = Plugin.MaxVoicePacketsPerSecond.Value * 5;
            var packet = Voice.Relay(Voice.VoiceData(0)).Bytes;
            // Starting at 1 counts the handshake toward the limit, so limit + 8 relays are sent
            // and exactly limit packets arrive in total.
            for (int i = 1; i < limit + 10; i++) client.SendVoice(packet);
            Assert.Equal(limit, Reached(client));
            Assert.True(Reported(client, "RATE-LIMIT"));

            client.Leave();
            // The client's counters are cleared on leaving, so one more length-prefixed packet fed
            // straight to the handler is accepted, raising the count to limit + 1.
            Host.Voice.NamedMessageHandler(client.ClientId, new FastBufferReader(ClientWire.Concat(ClientWire.Values((uint)packet.Length), packet), Allocator.Temp));
            Assert.Equal(limit + 1, Reached(client));
        }

        /// <summary>
        /// Sends the payload as given under the Dissonance message name, so the caller chooses the
        /// length prefix, as fake does.
        /// </summary>
        static void SendNamed(RemoteClient client, byte[] payload) =>
            client.SendBatch(ClientWire.Batch((ClientWire.Named, ClientWire.NamedBody(NfgoServer.MessageName, payload))));
    }

    public class VoiceClientTests : LobbyTest
    {
        /// <summary>
        /// A zero frame size, which the checks below expect to be replaced or flagged.
        /// </summary>
        static readonly CodecSettings Broken = new CodecSettings(Codec.Opus, 0, 48000);

        [Fact]
        public void SuspiciousSpeakersGetSaneCodecsAndTheirFramesAreDropped()
        {
            var queue = new EventQueue();
            var stream = new SpeechSessionStream();
            string longName = new string('L', 70);
            queue.EnqueuePlayerJoined(longName, new CodecSettings(Codec.Opus, 960, 48000));
            queue.EnqueuePlayerJoined("Grace", Broken);
            queue.EnqueuePlayerJoined("Heidi", new CodecSettings(Codec.Opus, 960, 48000));
            stream.ReceiveFrame(new VoicePacket(longName));
            stream.ReceiveFrame(new VoicePacket("Grace"));
            stream.ReceiveFrame(new VoicePacket("Heidi"));

            // Index 1 is Grace, whose zero frame size was replaced with 960; frames from Grace and
            // from the 70-character name are both dropped.
            Assert.Equal(960u, queue.PlayersJoined[1].Codec.FrameSize);
            Assert.Equal(new[] { "Heidi" }, stream.Frames.Select(f => f.SenderPlayerId));
            Assert.Contains(Log, l => l.Contains("[CLIENT] CLIENT-LONG-NAME"));
            Assert.Contains(Log, l => l.Contains("[CLIENT] CLIENT-CODEC | dissonance=Grace"));
            Assert.Contains(Log, l => l.Contains("[CLIENT] CLIENT-SUSPICIOUS-VOICE | dissonance=Grace"));
        }

        [Fact]
        public void AFrameFloodIsDroppedPastTheLimit()
        {
            var stream = new SpeechSessionStream();
            int limit = Plugin.MaxVoiceFramesPerSecond.Value * 5;
            // Five more frames than the limit are sent, and only the first limit frames are kept.
            for (int i = 0; i < limit + 5; i++) stream.ReceiveFrame(new VoicePacket("Ivan"));
            Assert.Equal(limit, stream.Frames.Count);
            Assert.Contains(Log, l => l.Contains("[CLIENT] CLIENT-VOICE-FLOOD | dissonance=Ivan"));
        }

        [Fact]
        public void WithVoiceGuardOffFindingsAreLoggedAndStillPlayed()
        {
            using (Setting.Of(Plugin.VoiceGuard, false))
            {
                var queue = new EventQueue();
                var stream = new SpeechSessionStream();
                queue.EnqueuePlayerJoined("Judy", Broken);
                stream.ReceiveFrame(new VoicePacket("Judy"));
                // With the guard off, the zero frame size is left as is and Judy's frame still
                // plays; only the log records the finding.
                Assert.Equal(0u, queue.PlayersJoined[0].Codec.FrameSize);
                Assert.Single(stream.Frames);
                Assert.Contains(Log, l => l.Contains("[CLIENT] CLIENT-SUSPICIOUS-VOICE | dissonance=Judy"));
            }
        }
    }
}
