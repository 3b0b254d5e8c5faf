/*
 * Sends hand-built message batches through ClientWire to test the plugin's network checks. These
 * cover overrunning or cut batches, messages from unapproved senders, bad proxy target counts and
 * connection request lengths, RPCs that are misaddressed, oversize or malformed, oversize custom
 * messages and message floods. Said holds the chat lines that got through, so an empty or
 * unchanged Said shows a message was dropped, while Reported, Log and SessionLog show which rule
 * fired. The last two tests call ConnectionRules and BatchRules directly on byte arrays to pin
 * down how declared counts and sizes are read.
 */
using System;
using System.Linq;
using System.Text;
using LethalGuardPlus.Rules;
using StandIn;
using Xunit;

namespace LethalGuardPlus.Tests
{
    public class NetworkTests : LobbyTest
    {
        /// <summary>
        /// Wire bytes of a server RPC to the HUD's text-message method. Text that gets through
        /// shows up in Said.
        /// </summary>
        byte[] TextRpc(string text) => ClientWire.Rpc(Host.Hud, "AddTextMessageServerRpc", text);

        /// <summary>
        /// Wraps a single message of the given type in a batch.
        /// </summary>
        static byte[] Batch(uint type, byte[] body) => ClientWire.Batch((type, body));

        [Fact]
        public void BatchesThatOverrunAreDroppedAndReported()
        {
            var client = Join();
            // A well-formed batch comes first, to show that this path does deliver text.
            var good = Batch(ClientWire.ServerRpc, TextRpc("hello"));
            client.SendBatch(good);
            Assert.Equal(new[] { "[Crewmate] hello" }, Said);

            // Cloned so the good batch stays intact for the host-id case below.
            var overrun = (byte[])good.Clone();
            overrun[17] = 0xF9; // the message size's packed byte now claims 31 bytes
            client.SendBatch(overrun);
            // Keeps only the first 17 bytes, stopping right where the size byte patched above
            // would begin. The batch length at offset 4 is then rewritten to match, so the batch
            // ends inside the message header.
            var cut = Batch(ClientWire.ServerRpc, new byte[0]).Take(17).ToArray();
            BitConverter.GetBytes(cut.Length).CopyTo(cut, 4);
            var other = Join();
            other.SendBatch(cut);
            // Only the first "hello" reached chat; neither bad batch got through.
            Assert.Single(Said);
            Assert.True(Reported(client, "NET-CRASH-PACKET"));
            Assert.True(Reported(other, "NET-CRASH-PACKET"));
            Assert.Contains(Log, l => l.Contains("packet ends early"));

            // From the host's own client id a batch is dropped and only sampled; once the host
            // has left, a bad batch is only observed.
            Host.Receive(0, good);
            Assert.Single(Said);
            Assert.Contains("NET-DEAD-PACKET", SessionLog);
            GameNetworkManager.Instance.Disconnect();
            Host.Receive(4240, overrun);
            Assert.Contains(Log, l => l.Contains("NET-CRASH-PACKET") && l.Contains("observed only"));
        }

        [Fact]
        public void ConnectionChecksDropStrangersAndBadLengths()
        {
            var stranger = TextRpc("from nowhere");
            // Client id 4242 never connected, so the RPC is expected to be dropped as unapproved.
            Host.Receive(4242, Batch(ClientWire.ServerRpc, stranger));
            Assert.Empty(Said);
            Assert.Contains("NET-UNAPPROVED", SessionLog);

            var client = Join();
            var badProxy = ClientWire.ProxyBody(new ulong[] { 0 }, TextRpc("proxied"));
            badProxy[0] = 9; // nine targets declared, one sent
            client.SendBatch(Batch(ClientWire.Proxy, badProxy));
            Assert.Empty(Said);
            Assert.True(Reported(client, "NET-BAD-LENGTH"));
            // The same proxy with a matching count goes through, so only the count was at fault.
            client.SendBatch(Batch(ClientWire.Proxy, ClientWire.ProxyBody(new ulong[] { 0 }, TextRpc("proxied"))));
            Assert.Equal(new[] { "[Crewmate] proxied" }, Said);

            // Connects without finishing the join, so the connection request below can be sent by
            // hand.
            var pending = Host.Connect(NewSteamId(), "Pending");
            var request = ClientWire.ConnectionRequestBody("73," + pending.SteamId);
            request[8] = 200; // a connection data length past the request's end
            pending.SendBatch(Batch(ClientWire.ConnectionRequest, request));
            Assert.True(Reported(pending, "NET-BAD-LENGTH"));
            // A request carrying more than 70000 characters of data is expected to be flagged as
            // large, and the pending client never becomes connected.
            pending.SendBatch(Batch(ClientWire.ConnectionRequest, ClientWire.ConnectionRequestBody("73," + new string('9', 70000))));
            Assert.Contains("NET-LARGE-REQUEST", SessionLog);
            Assert.False(pending.Connected);
        }

        [Fact]
        public void RpcsAndCustomMessagesAreCheckedForTargetSizeAndShape()
        {
            var client = Join();
            int unnamed = 0;
            // Counts unnamed custom messages that reach the handler. The oversize one below must
            // not.
            Host.Network.CustomMessagingManager.OnUnnamedMessage += (id, reader) => unnamed++;
            // The two metadata calls differ only in their first argument, 999 versus 0. The
            // asserts expect RPC-UNKNOWN-OBJECT, and no RPC-BEFORE-SPAWN from either.
            client.SendBatch(Batch(ClientWire.ServerRpc, ClientWire.Concat(ClientWire.RpcMetadata(999, 0, 1302), ClientWire.Values("x"))));
            client.SendBatch(Batch(ClientWire.ServerRpc, ClientWire.Concat(ClientWire.RpcMetadata(0, 0, 1302), ClientWire.Values("x"))));
            client.SendBatch(Batch(ClientWire.ServerRpc, new byte[] { 0x09, 1 }));
            // 70000 zero bytes sent as an unnamed message. It stays out of the handler, so the
            // count stays at 0.
            client.SendBatch(Batch(ClientWire.Unnamed, new byte[70000]));
            // Certain: the sender is kicked too, so this comes last.
            client.SendBatch(Batch(ClientWire.ServerRpc, TextRpc(new string('A', 40000))));

            Assert.Empty(Said);
            Assert.Equal(0, unnamed);
            Assert.True(Reported(client, "RPC-UNKNOWN-OBJECT"));
            Assert.DoesNotContain(Log, l => l.Contains("RPC-BEFORE-SPAWN"));
            Assert.True(Reported(client, "RPC-OVERSIZE"));
            Assert.True(Reported(client, "RPC-MALFORMED"));
            Assert.True(Reported(client, "CUSTOM-MESSAGE-OVERSIZE"));
        }

        [Fact]
        public void AMessageFloodIsCutAtTheLimit()
        {
            var client = Join();
            int unnamed = 0;
            Host.Network.CustomMessagingManager.OnUnnamedMessage += (id, reader) => unnamed++;
            // The per-second setting times five. For example, a setting of 10 gives 50 messages,
            // of which 48 reach the handler before the rest are cut.
            int limit = Plugin.MaxNetMessagesPerSecond.Value * 5;
            // Joining took two messages: the connection request and the player's values.
            var messages = Enumerable.Repeat((ClientWire.Unnamed, new byte[] { 1 }), limit).ToArray();
            client.SendBatch(ClientWire.Batch(messages));
            Assert.Equal(limit - 2, unnamed);
            Assert.True(Reported(client, "MESSAGE-FLOOD"));
        }

        [Fact]
        public void WithMessageGuardOffOnlyTheConnectionChecksStay()
        {
            using (Setting.Of(Plugin.MessageGuard, false))
            {
                var client = Join();
                client.SendBatch(Batch(ClientWire.ServerRpc, TextRpc(new string('A', 40000))));
                Host.Receive(4243, Batch(ClientWire.ServerRpc, TextRpc("from nowhere")));
                // With MessageGuard off the oversize text isn't dropped and shows in chat cut to
                // 120 characters. The message from unapproved id 4243 is still dropped, because
                // the connection check stays on.
                Assert.Equal(new[] { "[Crewmate] " + new string('A', 120) }, Said);
            }
        }

        [Fact]
        public void ConnectionRulesReadTheDeclaredCountsAndLengths()
        {
            // Proxy body: two leading bytes, a 4-byte declared count, then 8 bytes for each id.
            byte[] Proxy(int count, int ids) => ClientWire.Concat(new byte[] { 7, 7 }, BitConverter.GetBytes(count), new byte[ids * 8]);
            // A count of 2 with two ids passes. A count of 3 with two ids, a negative count or
            // int.MaxValue each fail, and the declared value is given back even when negative. A
            // body too short to hold a count isn't judged bad.
            Assert.False(ConnectionRules.HasBadProxyTargets(Proxy(2, 2), 2, out int declared));
            Assert.Equal(2, declared);
            Assert.True(ConnectionRules.HasBadProxyTargets(Proxy(3, 2), 2, out _));
            Assert.True(ConnectionRules.HasBadProxyTargets(Proxy(-1, 0), 2, out declared));
            Assert.Equal(-1, declared);
            Assert.True(ConnectionRules.HasBadProxyTargets(Proxy(int.MaxValue, 1), 2, out _));
            Assert.False(ConnectionRules.HasBadProxyTargets(new byte[] { 1, 0 }, 0, out _));

            // Request body: 8 leading bytes, a 4-byte declared length, then the data. 5 against 5
            // passes, 6 or -3 against 5 fail, and 10 bytes, too few for the length field, aren't
            // judged bad.
            byte[] Request(int length, int data) => ClientWire.Concat(new byte[8], BitConverter.GetBytes(length), new byte[data]);
            Assert.False(ConnectionRules.HasBadDataLength(Request(5, 5), out declared));
            Assert.Equal(5, declared);
            Assert.True(ConnectionRules.HasBadDataLength(Request(6, 5), out _));
            Assert.True(ConnectionRules.HasBadDataLength(Request(-3, 5), out _));
            Assert.False(ConnectionRules.HasBadDataLength(new byte[10], out _));

            // The calls differ only in the second argument: true lets the message through, false
            // refuses it.
            Assert.True(ConnectionRules.AllowFromSender(false, true));
            Assert.False(ConnectionRules.AllowFromSender(false, false));
        }

        [Fact]
        public void BatchRulesJudgeOnlyBatchesTheyCanRead()
        {
            // Two unnamed messages of 3 and 200 bytes read cleanly.
            var batch = ClientWire.Batch((ClientWire.Unnamed, new byte[3]), (ClientWire.Unnamed, new byte[200]));
            Assert.Equal(BatchVerdict.Ok, BatchRules.Check(batch, 0, batch.Length, out _));

            // The same batch starting at offset 4 of a larger array is still read correctly, so
            // the start offset is honoured.
            var shifted = ClientWire.Concat(new byte[4], batch);
            Assert.Equal(BatchVerdict.Ok, BatchRules.Check(shifted, 4, batch.Length, out _));
            Assert.Equal(BatchVerdict.Ok, BatchRules.Check(batch, 0, batch.Length - 1, out _));

            var one = ClientWire.Batch((ClientWire.Unnamed, new byte[3]));
            // The size as a whole uint after its length byte: 65535.
            var big = ClientWire.Concat(one.Take(17).ToArray(), new byte[] { 0x05, 0xFF, 0xFF, 0, 0 }, new byte[3]);
            // The batch length at offset 4 is made to match the new bytes, so only the message
            // size is out of range.
            BitConverter.GetBytes(big.Length).CopyTo(big, 4);
            // BadSize also returns the size it read, 65535, far more than the three bytes that
            // follow.
            Assert.Equal(BatchVerdict.BadSize, BatchRules.Check(big, 0, big.Length, out uint size));
            Assert.Equal(65535u, size);

            // Removing the last 202 bytes drops the 200-byte body of the second message and two
            // bytes before it. With the length field fixed up, the verdict is expected to be
            // Truncated.
            var cut = batch.Take(batch.Length - 202).ToArray();
            BitConverter.GetBytes(cut.Length).CopyTo(cut, 4);
            Assert.Equal(BatchVerdict.Truncated, BatchRules.Check(cut, 0, cut.Length, out _));
        }
    }
}
