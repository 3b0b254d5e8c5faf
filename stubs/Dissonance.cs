// Stand-in for Dissonance voice chat and its Netcode integration: the host's voice server,
// which receives each client's packets as a named message, and the client side's join and
// voice frame queues. The server keeps what reaches it and registers a client from its
// handshake; the client side keeps what it receives.
using System;
using System.Collections.Generic;
using System.Text;
using Dissonance.Audio.Codecs;
using Dissonance.Networking;
using Unity.Netcode;

namespace Dissonance.Audio.Codecs
{
    public enum Codec : byte
    {
        Identity = 0,
        Opus = 1,
    }
}

namespace Dissonance.Networking
{
    public struct CodecSettings
    {
        public CodecSettings(Codec codec, uint frameSize, int sampleRate)
        {
            Codec = codec;
            FrameSize = frameSize;
            SampleRate = sampleRate;
        }

        public Codec Codec { get; }
        public uint FrameSize { get; }
        public int SampleRate { get; }
    }

    public struct VoicePacket
    {
        public VoicePacket(string senderPlayerId) { SenderPlayerId = senderPlayerId; }

        public string SenderPlayerId { get; }
    }

    public class ClientInfo<TPeer>
    {
        public string PlayerName { get; internal set; }
        public ushort PlayerId { get; internal set; }
        public TPeer Connection { get; internal set; }
    }

    public class ClientCollection<TPeer>
    {
        readonly List<ClientInfo<TPeer>> _clients = new List<ClientInfo<TPeer>>();

        internal ClientInfo<TPeer> Add(TPeer connection, string name)
        {
            var info = new ClientInfo<TPeer> { PlayerName = name, PlayerId = (ushort)_clients.Count, Connection = connection };
            _clients.Add(info);
            return info;
        }

        public bool TryFindClientByConnection(TPeer connection, out ClientInfo<TPeer> info)
        {
            info = _clients.Find(c => EqualityComparer<TPeer>.Default.Equals(c.Connection, connection));
            return info != null;
        }
    }

    public abstract class BaseServer<TServer, TClient, TPeer>
    {
        const ushort Magic = 0x8BC7;
        const byte HandshakeRequest = 4;

        readonly ClientCollection<TPeer> _clients = new ClientCollection<TPeer>();

        // Every packet that reached the server, with its sender.
        public List<(TPeer Source, byte[] Bytes)> Received { get; } = new List<(TPeer, byte[])>();

        // A handshake (magic and type, codec byte, frame size, sample rate, then the name as a
        // length-plus-one and UTF-8 bytes, big-endian) registers its sender under a new player id.
        public void NetworkReceivedPacket(TPeer source, ArraySegment<byte> data)
        {
            var bytes = data.ToArray();
            Received.Add((source, bytes));
            if (bytes.Length < 14 || (bytes[0] << 8 | bytes[1]) != Magic || bytes[2] != HandshakeRequest) return;
            int length = (bytes[12] << 8 | bytes[13]) - 1;
            if (length < 0 || 14 + length > bytes.Length || _clients.TryFindClientByConnection(source, out _)) return;
            _clients.Add(source, Encoding.UTF8.GetString(bytes, 14, length));
        }
    }
}

namespace Dissonance.Networking.Client
{
    // The client side's queue of session events.
    public class EventQueue
    {
        public List<(string Name, CodecSettings Codec)> PlayersJoined { get; } = new List<(string, CodecSettings)>();

        public void EnqueuePlayerJoined(string playerName, CodecSettings codecSettings) =>
            PlayersJoined.Add((playerName, codecSettings));
    }
}

namespace Dissonance.Audio.Playback
{
    // One remote speaker's stream of voice frames.
    public class SpeechSessionStream
    {
        public List<VoicePacket> Frames { get; } = new List<VoicePacket>();

        public void ReceiveFrame(VoicePacket packet) => Frames.Add(packet);
    }
}

namespace Dissonance.Integrations.Unity_NFGO
{
    public struct NfgoConn : IEquatable<NfgoConn>
    {
        public NfgoConn(ulong clientId) { ClientId = clientId; }

        public ulong ClientId { get; }

        public bool Equals(NfgoConn other) => ClientId == other.ClientId;
        public override bool Equals(object obj) => obj is NfgoConn other && Equals(other);
        public override int GetHashCode() => ClientId.GetHashCode();
    }

    public class NfgoClient { }

    // The voice server on the host: clients send it their packets as the named message
    // "DissonanceToServer".
    public class NfgoServer : BaseServer<NfgoServer, NfgoClient, NfgoConn>
    {
        public const string MessageName = "DissonanceToServer";

        byte[] _receiveBuffer = new byte[1024];

        public NfgoServer(NetworkManager manager) =>
            manager.CustomMessagingManager.RegisterNamedMessageHandler(MessageName, NamedMessageHandler);

        // A uint length, then that many bytes: the packet.
        public void NamedMessageHandler(ulong sender, FastBufferReader stream)
        {
            stream.ReadValueSafe(out uint length);
            if (_receiveBuffer.Length < length) _receiveBuffer = new byte[length];
            stream.ReadBytesSafe(ref _receiveBuffer, (int)length);
            NetworkReceivedPacket(new NfgoConn(sender), new ArraySegment<byte>(_receiveBuffer, 0, (int)length));
        }
    }
}
