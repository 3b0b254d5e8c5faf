/*
 * Harmony prefix that takes over the Dissonance NFGO server's named-message handler. It reads the
 * length-prefixed payload into the server's own receive buffer, runs Check, and then passes the
 * data to NetworkReceivedPacket itself, always returning false so the original handler is skipped.
 * Check applies a per-sender rate limit and then dispatches on message type to validators that
 * compare a claimed player id and name with the server's client list, which LookupOwner reads
 * through reflection. Rate state lives in one shared FloodCounter keyed by the sender's id, and
 * Forget removes a sender's count.
 */
using System;
using System.Reflection;
using Dissonance.Integrations.Unity_NFGO;
using Dissonance.Networking;
using HarmonyLib;
using LethalGuardPlus.Rules;
using Unity.Netcode;

namespace LethalGuardPlus
{
    // Reads every voice packet the Dissonance server receives, checks it, and then hands it on.
    // With VoiceGuard off a refused packet is only recorded; with it on the packet is dropped
    // and the sender reported.
    [HarmonyPatch(typeof(NfgoServer), "NamedMessageHandler")]
    internal static class ServerGuard
    {
        /// <summary>
        /// Unavailable means the client list could not be read, so identity checks are skipped
        /// instead of failing the packet.
        /// </summary>
        enum Owner
        {
            Found,
            NotRegistered,
            Unavailable
        }

        /// <summary>
        /// FieldRef gives by-reference access, so assigning a new array below replaces the server's
        /// field itself.
        /// </summary>
        static readonly AccessTools.FieldRef<NfgoServer, byte[]> ReceiveBuffer =
            AccessTools.FieldRefAccess<NfgoServer, byte[]>("_receiveBuffer");
        static readonly FieldInfo ClientsField =
            AccessTools.Field(typeof(BaseServer<NfgoServer, NfgoClient, NfgoConn>), "_clients");
        static readonly FloodCounter Packets = new FloodCounter();

        /// <summary>
        /// Resolved once from the first readable client list and reused for every later lookup.
        /// </summary>
        static MethodInfo _findByConnection;
        /// <summary>
        /// Keeps the unreadable-list warning to one log line per process.
        /// </summary>
        static bool _lookupWarned;

        internal static void Forget(ulong clientId)
        {
            // The key is the decimal form of the client id, the same key Check uses.
            Packets.Remove(clientId.ToString());
        }

        [HarmonyPrefix]
        static bool Prefix(NfgoServer __instance, ulong sender, FastBufferReader stream)
        {
            ArraySegment<byte> data;
            try
            {
                stream.ReadValueSafe(out uint declared, default(FastBufferWriter.ForPrimitives));
                int actual = stream.Length - stream.Position;
                // For example, a declared 5000 bytes with 300 remaining breaks FAKE-LENGTH.
                if (declared > actual)
                {
                    string detail = string.Format("declared={0} bytes, actual={1} bytes", declared, actual);
                    if (Plugin.VoiceGuard.Value)
                    {
                        Offenders.Report(sender, "FAKE-LENGTH", detail);
                        return false;
                    }
                    Offenders.Observe(sender, "FAKE-LENGTH", detail);
                    // With VoiceGuard off the read is cut to the bytes present, so it stays within
                    // the stream.
                    declared = (uint)actual;
                }

                ref byte[] buffer = ref ReceiveBuffer(__instance);
                if (buffer == null || buffer.Length < declared)
                    buffer = new byte[Math.Max(1024u, declared)];
                stream.ReadBytesSafe(ref buffer, (int)declared);
                data = new ArraySegment<byte>(buffer, 0, (int)declared);
            }
            catch (Exception e)
            {
                if (Plugin.VoiceGuard.Value)
                    Offenders.Report(sender, "UNREADABLE-PACKET", e.Message);
                else
                    Offenders.Observe(sender, "UNREADABLE-PACKET", e.Message);
                // A packet that cannot be read is never forwarded, whatever the setting.
                return false;
            }

            string rule;
            string reason = Check(__instance, sender, data, out rule);
            // Packets from a sender not yet registered are neither reported nor observed; with
            // VoiceGuard on they are dropped, and otherwise forwarded.
            if (reason != null && rule == "BEFORE-HANDSHAKE")
            {
                if (Plugin.VoiceGuard.Value) return false;
            }
            else if (reason != null)
            {
                if (Plugin.VoiceGuard.Value)
                {
                    Offenders.Report(sender, rule, reason);
                    return false;
                }
                Offenders.Observe(sender, rule, reason);
            }

            // Forwarding happens here instead of in the original handler, which the false return
            // skips.
            __instance.NetworkReceivedPacket(new NfgoConn(sender), data);
            return false;
        }

        // Returns null when the packet is acceptable, otherwise a short reason for the log.
        static string Check(NfgoServer server, ulong sender, ArraySegment<byte> data, out string rule)
        {
            // Set first so a rate-limit refusal carries this name; each later check overwrites it.
            rule = "RATE-LIMIT";
            string key = sender.ToString();
            int limit = Plugin.MaxVoicePacketsPerSecond.Value;
            if (Packets.IsFlood(key, Environment.TickCount, limit))
                return string.Format("{0} packets in {1}s (limit {2}/s average)", Packets.CountOf(key), 5, limit);

            var packet = new Packet(data);
            try
            {
                MsgType type;
                // When Header returns false the packet is accepted without further checks.
                if (!packet.Header(out type)) return null;
                switch (type)
                {
                    case MsgType.HandshakeRequest:
                        return CheckHandshake(ref packet, out rule);
                    case MsgType.ClientState:
                        return CheckClientState(server, sender, ref packet, out rule);
                    case MsgType.DeltaChannelState:
                        return CheckDelta(server, sender, ref packet, out rule);
                    case MsgType.ServerRelayReliable:
                    case MsgType.ServerRelayUnreliable:
                        return CheckRelay(server, sender, ref packet, out rule);
                    default:
                        return null;
                }
            }
            catch (MalformedPacketException e)
            {
                rule = "MALFORMED-PACKET";
                return "unreadable: " + e.Message;
            }
        }

        static string CheckHandshake(ref Packet p, out string rule)
        {
            byte codec;
            uint frameSize;
            int sampleRate;
            p.Codec(out codec, out frameSize, out sampleRate);
            // Fields are read in wire order before anything is checked, so a short packet fails as
            // malformed before any rule is applied.
            string name = p.Str();

            rule = "HANDSHAKE-CODEC";
            string reason = Validate.Codec(codec, frameSize, sampleRate);
            // The handshake checks the codec before the name; ClientState checks the name first.
            if (reason != null) return reason + " name=" + Validate.Short(name);

            rule = "HANDSHAKE-NAME";
            return Validate.Name(name);
        }

        static string CheckClientState(NfgoServer server, ulong sender, ref Packet p, out string rule)
        {
            // Read only to move past a field that is not checked.
            p.U32();
            string name = p.Str();
            ushort playerId = p.U16();
            byte codec;
            uint frameSize;
            int sampleRate;
            p.Codec(out codec, out frameSize, out sampleRate);

            rule = "CLIENTSTATE-NAME";
            string reason = Validate.Name(name);
            if (reason != null) return reason;

            rule = "CLIENTSTATE-CODEC";
            reason = Validate.Codec(codec, frameSize, sampleRate);
            if (reason != null) return reason + " name=" + Validate.Short(name);

            rule = "SPOOFED-PLAYER";
            ushort ownId;
            string ownName;
            Owner owner = LookupOwner(server, sender, out ownId, out ownName);
            // The sender has no client entry yet; when the list is Unavailable this check is
            // skipped and the room checks still run.
            if (owner == Owner.NotRegistered)
            {
                rule = "BEFORE-HANDSHAKE";
                return "ClientState";
            }
            // Both the id and the name must match the sender's own entry.
            if (owner == Owner.Found && (playerId != ownId || name != ownName))
                return string.Format("claims another identity: id={0} name={1} (own: id={2} name={3})",
                    playerId, Validate.Short(name), ownId, Validate.Short(ownName));

            ushort rooms = p.U16();
            rule = "CLIENTSTATE-ROOM";
            // The count is checked before the loop, so an oversized count never drives that many
            // reads.
            if (rooms > Limits.MaxRooms) return string.Format("{0} rooms (limit {1})", rooms, Limits.MaxRooms);
            for (int i = 0; i < rooms; i++)
            {
                string room = p.Str();
                // The first name that is too long ends the check.
                if (room != null && room.Length > Limits.MaxRoomNameLength)
                    return string.Format("room name is {0} characters: {1}", room.Length, Validate.Short(room));
            }
            return null;
        }

        static string CheckDelta(NfgoServer server, ulong sender, ref Packet p, out string rule)
        {
            // These two reads only move past fields that are not checked.
            p.U32();
            p.U8();
            ushort peer = p.U16();
            string room = p.Str();

            rule = "DELTA-SPOOFED-PLAYER";
            ushort ownId;
            string ownName;
            Owner owner = LookupOwner(server, sender, out ownId, out ownName);
            if (owner == Owner.NotRegistered)
            {
                rule = "BEFORE-HANDSHAKE";
                return "DeltaChannelState";
            }
            if (owner == Owner.Found && peer != ownId)
                return string.Format("changing another player's rooms: peer={0} (own id={1})", peer, ownId);

            rule = "DELTA-ROOM";
            if (room != null && room.Length > Limits.MaxRoomNameLength)
                return string.Format("room name is {0} characters: {1}", room.Length, Validate.Short(room));
            return null;
        }

        static string CheckRelay(NfgoServer server, ulong sender, ref Packet p, out string rule)
        {
            p.U32();
            int destinations = p.U8();
            rule = "RELAY-TARGETS";
            // The destination count is one byte (0 to 255); the destination ids are then read past
            // without being checked.
            if (destinations > Limits.MaxRelayDestinations) return string.Format("{0} destinations (limit {1})", destinations, Limits.MaxRelayDestinations);
            for (int i = 0; i < destinations; i++)
                p.U16();

            // The rest of the relay is read as a nested packet with its own header.
            var inner = new Packet(p.Segment());
            rule = "RELAY-CONTENT";
            MsgType type;
            if (!inner.Header(out type)) return null;
            if (type != MsgType.VoiceData && type != MsgType.TextData)
            {
                // HandshakeP2P passes with no identity check; any type other than voice, text or
                // this one is refused.
                if (type == MsgType.HandshakeP2P) return null;
                return string.Format("packet type not allowed inside relay: {0}", type);
            }

            inner.U32();
            // Text data has one extra byte before the sender id, so it is skipped to reach the
            // same field.
            if (type == MsgType.TextData) inner.U8();
            ushort claimedId = inner.U16();

            rule = type == MsgType.VoiceData ? "SPOOFED-VOICE" : "SPOOFED-TEXT";
            ushort ownId;
            string ownName;
            Owner owner = LookupOwner(server, sender, out ownId, out ownName);
            if (owner == Owner.NotRegistered)
            {
                rule = "BEFORE-HANDSHAKE";
                return type.ToString();
            }
            if (owner == Owner.Found && claimedId != ownId)
                return string.Format("{0} on behalf of another player: sender id={1} (own id={2})", type, claimedId, ownId);
            return null;
        }

        static Owner LookupOwner(NfgoServer server, ulong sender, out ushort id, out string name)
        {
            id = 0;
            name = null;
            // If the field was not found, ClientsField is null and the lookup reports Unavailable.
            object clients = ClientsField?.GetValue(server);
            if (clients != null && _findByConnection == null)
                _findByConnection = AccessTools.Method(clients.GetType(), "TryFindClientByConnection");
            if (clients == null || _findByConnection == null)
            {
                if (!_lookupWarned)
                {
                    _lookupWarned = true;
                    Plugin.Log.LogWarning("Dissonance client list not readable; voice identity checks disabled.");
                }
                return Owner.Unavailable;
            }

            var args = new object[] { new NfgoConn(sender), null };
            // The found client comes back through args[1], the out parameter, and counts only if
            // it is a ClientInfo<NfgoConn>.
            if ((bool)_findByConnection.Invoke(clients, args) && args[1] is ClientInfo<NfgoConn> info)
            {
                id = info.PlayerId;
                name = info.PlayerName;
                return Owner.Found;
            }
            return Owner.NotRegistered;
        }
    }
}
