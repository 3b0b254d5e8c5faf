/*
 * Replaces the server's receive handler for Dissonance messages: the prefix reads the
 * length-prefixed payload itself, runs Check, reports through Offenders and then either drops the
 * packet or passes it on by calling NetworkReceivedPacket directly. The prefix returns false on
 * every path, so the original handler never runs and the forwarding call is the only way a packet
 * reaches Dissonance. Check applies a per-connection rate limit, then parses the header with
 * Packet and dispatches to one checker per message type. The checkers compare claimed player ids
 * and names against the server's own client record, fetched by reflection in TryGetOwner.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Dissonance.Networking;
using Dissonance.Integrations.Unity_NFGO;
using HarmonyLib;
using Unity.Netcode;

namespace LethalGuardPlus
{
    // Host side. NfgoServer.NamedMessageHandler(ulong sender, FastBufferReader stream) is
    // where every Dissonance packet from a client enters. The ulong sender is the connection
    // ID the transport provides; the checks compare the packet's own claimed player ID
    // against the one the server has on record for that connection.
    [HarmonyPatch(typeof(NfgoServer), "NamedMessageHandler")]
    internal static class ServerGuard
    {
        // The payload is read here into the server's own receive buffer, checked, and then
        // handed to the original receive path from there.
        private static readonly AccessTools.FieldRef<NfgoServer, byte[]> ReceiveBuffer =
            AccessTools.FieldRefAccess<NfgoServer, byte[]>("_receiveBuffer");

        // BaseServer._clients maps a player ID to its record, which holds the connection.
        // The field is private, so it is read through reflection.
        private static readonly FieldInfo ClientsField =
            AccessTools.Field(typeof(BaseServer<NfgoServer, NfgoClient, NfgoConn>), "_clients");

        /// <summary>
        /// Resolved once from the runtime type of the clients object on the first lookup, then
        /// reused.
        /// </summary>
        private static MethodInfo _findByConnection;

        private class Rate
        {
            public long WindowStart;
            public int Count;
        }
        private static readonly Dictionary<ulong, Rate> Rates = new Dictionary<ulong, Rate>();

        [HarmonyPrefix]
        private static bool Prefix(NfgoServer __instance, ulong sender, FastBufferReader stream)
        {
            ArraySegment<byte> data;
            try
            {
                // A packet shorter than the 4-byte prefix makes this read throw, which the catch
                // below reports as UNREADABLE-PACKET.
                stream.ReadValueSafe(out uint length);
                int available = stream.Length - stream.Position;
                // a declared length beyond what arrived is itself an attack
                if (length > available)
                {
                    Offenders.Report(sender, "FAKE-LENGTH", $"declared={length} bytes, actual={available} bytes");
                    if (Plugin.BlockPackets.Value)
                    {
                        return false;
                    }
                    // With blocking off, the read is clamped to what arrived, e.g. declared 5000
                    // with 300 available reads 300.
                    length = (uint)available;
                }

                // A ref to the server's field, so replacing the array here also replaces it in the
                // server. Example: a null buffer and length 40 gives a 1024-byte array; a
                // 1024-byte buffer and length 4000 gives 4000.
                ref byte[] buffer = ref ReceiveBuffer(__instance);
                if (buffer == null || buffer.Length < length)
                {
                    buffer = new byte[Math.Max(1024u, length)];
                }
                stream.ReadBytesSafe(ref buffer, (int)length);
                // Only the first length bytes form the packet; older bytes left in a reused buffer
                // lie outside the segment.
                data = new ArraySegment<byte>(buffer, 0, (int)length);
            }
            catch (Exception e)
            {
                Offenders.Report(sender, "UNREADABLE-PACKET", e.Message);
                // A packet that cannot be read is dropped whatever BlockPackets says, since there
                // is nothing to forward.
                return false;
            }

            string bad = Check(__instance, sender, data, out string rule);
            if (bad != null)
            {
                Offenders.Report(sender, rule, bad);
                if (Plugin.BlockPackets.Value)
                {
                    return false;
                }
            }

            // hand the checked packet to the original receive path
            __instance.NetworkReceivedPacket(new NfgoConn(sender), data);
            // False here too, so the packet already forwarded is not handled a second time by the
            // original.
            return false;
        }

        // Returns null when the packet is fine.
        private static string Check(NfgoServer server, ulong sender, ArraySegment<byte> data, out string rule)
        {
            // Preset for the rate check; each later step overwrites rule before it can return a
            // reason, and Offenders skips kicks for this value.
            rule = "RATE-LIMIT";
            // Counted before parsing, so malformed and headerless packets use up the budget as
            // well.
            int perSecond = CountPacket(sender);
            if (perSecond > Plugin.MaxPacketsPerSecond.Value)
            {
                return $"{perSecond} packets per second (limit {Plugin.MaxPacketsPerSecond.Value})";
            }

            var packet = new Packet(data);
            try
            {
                // Header fails on fewer than 3 bytes or a wrong magic value, and such packets are
                // forwarded unchecked.
                if (!packet.Header(out MsgType type))
                {
                    // no magic: left to the original handler
                    return null;
                }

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
                        // other message types are passed through unchecked
                        return null;
                }
            }
            catch (MalformedPacketException e)
            {
                rule = "MALFORMED-PACKET";
                return $"unreadable: {e.Message}";
            }
        }

        private static string CheckHandshake(ref Packet p, out string rule)
        {
            // Codec is checked before the name, so a bad codec report can still show the name.
            p.Codec(out byte codec, out uint frameSize, out int sampleRate);
            string playerName = p.Str();
            rule = "HANDSHAKE-CODEC";
            string bad = Validate.Codec(codec, frameSize, sampleRate);
            if (bad != null) { return $"{bad} name={Validate.Short(playerName)}"; }
            rule = "HANDSHAKE-NAME";
            return Validate.Name(playerName);
        }

        private static string CheckClientState(NfgoServer server, ulong sender, ref Packet p, out string rule)
        {
            // The leading uint is read only to move past it.
            p.U32();
            string name = p.Str();
            ushort id = p.U16();
            p.Codec(out byte codec, out uint frameSize, out int sampleRate);

            rule = "CLIENTSTATE-NAME";
            string bad = Validate.Name(name);
            if (bad != null) { return bad; }
            rule = "CLIENTSTATE-CODEC";
            bad = Validate.Codec(codec, frameSize, sampleRate);
            if (bad != null) { return $"{bad} name={Validate.Short(name)}"; }

            // the claimed id and name must be the ones registered for this connection
            rule = "SPOOFED-PLAYER";
            // No record for the connection means it has not completed a handshake yet.
            if (!TryGetOwner(server, sender, out ushort realId, out string realName))
            {
                return $"sent ClientState before handshake (id={id} name={Validate.Short(name)})";
            }
            // Both must match, e.g. a connection owning id 3 that sends id 3 with a different name
            // is still rejected.
            if (id != realId || name != realName)
            {
                return $"claims another identity: id={id} name={Validate.Short(name)} (own: id={realId} name={Validate.Short(realName)})";
            }

            // Rooms are parsed only after the identity check passes, so spoofed packets are not
            // read further.
            ushort roomCount = p.U16();
            rule = "CLIENTSTATE-ROOM";
            if (roomCount > Plugin.MaxRooms.Value)
            {
                return $"{roomCount} rooms (limit {Plugin.MaxRooms.Value})";
            }
            for (int i = 0; i < roomCount; i++)
            {
                // Each Str throws MalformedPacketException when the packet holds fewer bytes than
                // it declares, which Check turns into MALFORMED-PACKET.
                string room = p.Str();
                // A null room (length prefix 0) is accepted.
                if (room != null && room.Length > Plugin.MaxRoomNameLength.Value)
                {
                    return $"room name is {room.Length} characters: {Validate.Short(room)}";
                }
            }
            return null;
        }

        private static string CheckDelta(NfgoServer server, ulong sender, ref Packet p, out string rule)
        {
            p.U32();
            p.U8();
            ushort peer = p.U16();
            string room = p.Str();

            rule = "DELTA-SPOOFED-PLAYER";
            if (!TryGetOwner(server, sender, out ushort realId, out _))
            {
                return $"sent DeltaChannelState before handshake (peer={peer})";
            }
            if (peer != realId)
            {
                return $"changing another player's rooms: peer={peer} (own id={realId})";
            }
            rule = "DELTA-ROOM";
            if (room != null && room.Length > Plugin.MaxRoomNameLength.Value)
            {
                return $"room name is {room.Length} characters: {Validate.Short(room)}";
            }
            return null;
        }

        private static string CheckRelay(NfgoServer server, ulong sender, ref Packet p, out string rule)
        {
            p.U32();
            // The count is a single byte, so it ranges 0 to 255 and a limit above 255 never trips.
            int count = p.U8();
            rule = "RELAY-TARGETS";
            if (count > Plugin.MaxRelayDestinations.Value)
            {
                return $"{count} destinations (limit {Plugin.MaxRelayDestinations.Value})";
            }

            for (int i = 0; i < count; i++)
            {
                // Destination ids are read only to reach the inner packet after them.
                p.U16();
            }

            // this is a whole Dissonance packet with its own header, id and data
            var inner = new Packet(p.Segment());
            rule = "RELAY-CONTENT";
            if (!inner.Header(out MsgType type))
            {
                // no magic: nothing to check here
                return null;
            }
            switch (type)
            {
                case MsgType.HandshakeP2P:
                    return null;

                case MsgType.VoiceData:
                case MsgType.TextData:
                    break;

                default:
                    // Any other type, including server-only messages, is refused inside a relay.
                    return $"packet type not allowed inside relay: {type}";
            }

            inner.U32();
            if (type == MsgType.TextData)
            {
                // TextData carries one extra byte before the sender id, so it is read and skipped.
                inner.U8();
            }
            ushort claimedId = inner.U16();

            // the declared sender of relayed voice or text must be the connection's own player
            rule = type == MsgType.VoiceData ? "SPOOFED-VOICE" : "SPOOFED-TEXT";
            if (!TryGetOwner(server, sender, out ushort realId, out _))
            {
                return $"relaying {type} before handshake (sender id={claimedId})";
            }
            if (claimedId != realId)
            {
                return $"{type} on behalf of another player: sender id={claimedId} (own id={realId})";
            }
            return null;
        }

        // Per-connection packet counter with a 1s tumbling window
        private static int CountPacket(ulong sender)
        {
            // TickCount is an int that wraps; casting the difference back to int keeps it right,
            // e.g. a window at 2147483000 and now at -2147483296 gives 1000.
            long now = Environment.TickCount;
            if (!Rates.TryGetValue(sender, out Rate rate))
            {
                // A new sender starts a window at now with count 0, so its first packet returns 1.
                Rates[sender] = rate = new Rate { WindowStart = now };
            }
            if ((int)(now - rate.WindowStart) >= 1000)
            {
                rate.WindowStart = now;
                rate.Count = 0;
            }
            // Includes this packet, so with the default limit of 200 the 201st packet within one
            // window is the first to be reported.
            return ++rate.Count;
        }

        private static bool TryGetOwner(NfgoServer server, ulong sender, out ushort id, out string name)
        {
            id = 0;
            name = null;
            // ClientsField is null when the field was not found, and then every lookup fails.
            object clients = ClientsField?.GetValue(server);
            if (clients == null) { return false; }
            if (_findByConnection == null)
            {
                _findByConnection = AccessTools.Method(clients.GetType(), "TryFindClientByConnection");
            }
            // The second slot receives the out argument of TryFindClientByConnection after Invoke.
            object[] args = { new NfgoConn(sender), null };
            // Succeeds only when the call returns true and the out value is a ClientInfo for this
            // connection type.
            if (_findByConnection == null || !(bool)_findByConnection.Invoke(clients, args) || !(args[1] is ClientInfo<NfgoConn> record))
            {
                return false;
            }
            id = record.PlayerId;
            name = record.PlayerName;
            return true;
        }
    }
}
