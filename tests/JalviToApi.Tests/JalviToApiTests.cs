/*
 * Tests the client library's MessageSender and MessageReader, and the same-named classes reached
 * through the Part001 alias, against a real Gateway over HTTP. xUnit builds a new instance for
 * each test and disposes it afterwards, so every test gets its own gateway on its own port. Each
 * test starts from alice at 10 and bob at 5 with empty queues. Expected values follow the
 * gateway's rules: each accepted send costs 0.05, and message and storage ids come from one
 * counter starting at 1. A requested receipt is queued for the sender.
 */
extern alias Part001;

using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using JalviTo.Api.ReaderApi;
using JalviTo.Api.SenderApi;
using JalviToGateway;
using Xunit;
using MessageReader001 = Part001::JalviTo.Api.ReaderApi.MessageReader;
using MessageSender001 = Part001::JalviTo.Api.SenderApi.MessageSender;

namespace JalviToApi.Tests
{
    /// <summary>
    /// Each job of both parts, run against a fresh stand-in gateway on a free port of 127.0.0.1
    /// with two accounts, alice (balance 10) and bob (balance 5).
    /// </summary>
    public class JalviToApiTests : IDisposable
    {
        /// <summary>
        /// These are the accounts' addresses; the gateway queues a send for whichever account's
        /// address equals DESTADDR.
        /// </summary>
        private const string Alice = "+15550001";
        private const string Bob = "+15550002";

        private readonly Gateway _gateway;
        private readonly string _serverAddress;

        /// <summary>
        /// Starts the stand-in gateway on a free port for one test.
        /// </summary>
        public JalviToApiTests()
        {
            // Port 0 makes the system pick a free port; the probe is stopped so the gateway's
            // HttpListener can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _serverAddress = $"http://127.0.0.1:{port}";
            // Each account is written name:password:address:balance, the format the Gateway
            // constructor splits on ':'.
            _gateway = new Gateway(port, new[] { $"alice:secret:{Alice}:10", $"bob:hunter2:{Bob}:5" });
        }

        /// <summary>
        /// Stops the stand-in gateway.
        /// </summary>
        public void Dispose()
        {
            // Closing the listener makes the gateway's serve loop end, since GetContextAsync fails
            // once it is no longer listening.
            _gateway.Dispose();
        }

        [Fact]
        public async Task SendMessage_IsAcceptedAndLowersTheBalance()
        {
            var sender = Sender("alice", "secret");

            var first = sender.SendMessage(null, Bob, "one");
            var second = await sender.SendMessageAsync(null, Bob, "two");

            Assert.Equal(0u, first.Status);
            Assert.Equal(0u, second.Status);
            // Ids start at 1, so an accepted send never reports 0; refused sends report 0, as
            // checked further down.
            Assert.NotEqual(0u, first.MessageId);
            Assert.NotEqual(first.MessageId, second.MessageId);
            // The balance is reported after the charge: 10 − 0.05 = 9.95, then 9.95 − 0.05 = 9.90.
            Assert.Equal(9.95m, first.Balance);
            Assert.Equal(9.90m, second.Balance);
        }

        [Fact]
        public async Task ReadMessages_GivesTheReceiverTheTextAddressesAndIds()
        {
            // The text mixes &, :, +, = and non-ASCII letters to check that it survives the query
            // string and the XML reply unchanged.
            const string text = "Tom & Jerry: 1+1=2, café über Zürich";
            var sent = Sender("alice", "secret").SendMessage("+15557777", Bob, text);
            var reader = Reader("bob", "hunter2");

            // Reading without acknowledging leaves the entry queued, so the async read sees the
            // same single message.
            var read = reader.ReadMessages(10, false);
            var readAsync = await reader.ReadMessagesAsync(10, false);

            Assert.Equal(200, read.StatusCode);
            Assert.Equal("bob", read.AccountName);
            foreach (var result in new[] { read, readAsync })
            {
                var message = Assert.Single(result.Messages);
                Assert.Equal(text, message.MessageContents);
                Assert.Equal("+15557777", message.SourceAddr);
                Assert.Equal(Bob, message.DestAddr);
                Assert.Equal(sent.MessageId, message.MessageId);
                // For a plain message the gateway uses the message id as the storage id as well,
                // so both equal the id the sender got.
                Assert.Equal(sent.MessageId, message.MbStorageId);
                Assert.False(message.Dlr);
            }
        }

        [Fact]
        public async Task AckMessages_CountsListsAndRemovesTheEntries()
        {
            var sender = Sender("alice", "secret");
            sender.SendMessage(null, Bob, "one");
            sender.SendMessage(null, Bob, "two");
            sender.SendMessage(null, Bob, "three");
            var reader = Reader("bob", "hunter2");
            // No receipts are requested, so the three sends take ids 1, 2 and 3 and bob's queue
            // holds exactly those.
            var ids = reader.ReadMessages(10, false).Messages.Select(m => m.MbStorageId).ToArray();

            // 999 matches no queued entry, so only the two existing ids are counted and listed.
            var acked = reader.AckMessages(ids[0], ids[1], 999);
            var ackedAsync = await reader.AckMessagesAsync(ids[2]);

            Assert.Equal(200, acked.StatusCode);
            Assert.Equal(2, acked.AckCount);
            Assert.Equal(new[] { ids[0], ids[1] }, acked.AcknowledgedIds);
            Assert.Equal(1, ackedAsync.AckCount);
            Assert.Equal(new[] { ids[2] }, ackedAsync.AcknowledgedIds);
            // The two acknowledgements together removed all three entries.
            Assert.Empty(reader.ReadMessages(10, false).Messages);
        }

        [Fact]
        public async Task Part001_SendsAndReadsWithEachOption()
        {
            var sender = new MessageSender001("alice", "secret") { ServerAddress = _serverAddress };
            // Ids here: "Tom & Jerry" 1 to bob with receipt 2 for alice, "two" 3, then bob's
            // "three" 4 to alice with receipt 5 for bob.
            var sent = sender.SendMessage("+15557777", Bob, "Tom & Jerry: 1+1=2, café", true);
            var sentAsync = await sender.SendMessageAsync(null, Bob, "two");
            new MessageSender001("bob", "hunter2") { ServerAddress = _serverAddress }.SendMessage(null, Alice, "three", true);
            var aliceReader = new MessageReader001("alice", "secret") { ServerAddress = _serverAddress };
            var bobReader = new MessageReader001("bob", "hunter2") { ServerAddress = _serverAddress };

            // The order matters because two of the reads acknowledge. Alice's receipt has DestAddr
            // +15557777, so the Alice filter picks only "three" and removes it. That leaves the
            // receipt alone in alice's queue. Bob's messagesOnly read removes 1 and 3 and keeps
            // receipt 5.
            var receipts = await aliceReader.ReadMessagesAsync(10, false, dlrsOnly: true);
            var toAlice = aliceReader.ReadMessages(10, true, Alice);
            var aliceLeft = aliceReader.ReadMessages(10, false);
            var messages = bobReader.ReadMessages(10, true, messagesOnly: true);
            var bobLeft = bobReader.ReadMessages(10, false);

            Assert.Equal(0u, sent.Status);
            // Alice has sent twice by now, so the balance is 10 − 2 × 0.05.
            Assert.Equal(9.90m, sentAsync.Balance);
            Assert.Equal(sent.MessageId, Assert.Single(receipts.Messages).DlrOriginalMessageId);
            Assert.Equal("three", Assert.Single(toAlice.Messages).MessageContents);
            Assert.True(Assert.Single(aliceLeft.Messages).Dlr);
            Assert.Equal(
                new[] { (sent.MessageId, "+15557777", "Tom & Jerry: 1+1=2, café"), (sentAsync.MessageId, Alice, "two") },
                messages.Messages.Select(m => ((uint)m.MessageId, m.SourceAddr, m.MessageContents)));
            Assert.True(Assert.Single(bobLeft.Messages).Dlr);
        }

        [Fact]
        public void WrongPassword_IsRefusedBySendReadAndAck()
        {
            // A refused send gets status 1 and msgid 0. Refused reads and acks get a 401 reply
            // holding only StatusCode and StatusMessage. Hence null Messages and an AckCount of 0.
            var sent = Sender("alice", "wrong").SendMessage(null, Bob, "x");
            var read = Reader("alice", "wrong").ReadMessages(10, true);
            var acked = Reader("alice", "wrong").AckMessages(1);
            var sent001 = new MessageSender001("alice", "wrong") { ServerAddress = _serverAddress }.SendMessage(null, Bob, "x");
            var read001 = new MessageReader001("alice", "wrong") { ServerAddress = _serverAddress }.ReadMessages(10, true);

            Assert.NotEqual(0u, sent.Status);
            Assert.Equal(0u, sent.MessageId);
            Assert.Equal(401, read.StatusCode);
            Assert.Null(read.Messages);
            Assert.Equal(401, acked.StatusCode);
            Assert.Equal(0, acked.AckCount);
            Assert.NotEqual(0u, sent001.Status);
            Assert.Equal(401, read001.StatusCode);
        }

        [Fact]
        public void ReadMessages_AppliesDestinationCountTypeAndAckOptions()
        {
            // Alice's queue ends up as receipt 2 (to Alice), bob's message 3 (to Alice) and
            // receipt 5 (to +15559999). A receipt's DestAddr is the source the message was sent
            // from.
            Sender("alice", "secret").SendMessage(null, Bob, "one", true);
            Sender("bob", "hunter2").SendMessage(null, Alice, "two");
            Sender("alice", "secret").SendMessage("+15559999", Bob, "three", true);
            var reader = Reader("alice", "secret");

            // The destination filter picks receipt 5, and acknowledging removes it.
            Assert.Equal(new[] { "receipt to +15559999" }, Entries(reader.ReadMessages(10, true, "+15559999")));
            // A count of 1 without acknowledging gives only the first remaining entry, receipt 2.
            Assert.Equal(new[] { "receipt to " + Alice }, Entries(reader.ReadMessages(1, false)));
            Assert.Equal(new[] { "message to " + Alice }, Entries(reader.ReadMessages(10, false, messagesOnly: true)));
            // This acknowledges receipt 2, so only message 3 is left for the last read.
            Assert.Equal(new[] { "receipt to " + Alice }, Entries(reader.ReadMessages(10, true, dlrsOnly: true)));
            Assert.Equal(new[] { "message to " + Alice }, Entries(reader.ReadMessages(10, false)));
        }

        [Fact]
        public void RequestDlr_GivesTheSenderAReceiptForThatMessage()
        {
            Sender("alice", "secret").SendMessage(null, Bob, "no receipt");
            // Only this send asks for a receipt, so alice's queue holds exactly one entry. Its
            // SourceAddr is the original destination, Bob.
            var sent = Sender("alice", "secret").SendMessage(null, Bob, "receipt", true);

            var receipt = Assert.Single(Reader("alice", "secret").ReadMessages(10, false).Messages);

            Assert.True(receipt.Dlr);
            Assert.Equal(sent.MessageId, receipt.DlrOriginalMessageId);
            Assert.Equal(Bob, receipt.SourceAddr);
        }

        [Fact]
        public void NullSourceAddress_IsLeftOutSoTheReceiverSeesTheSendersAddress()
        {
            // The gateway uses the sender's own address only when SOURCEADDR is absent. So this
            // passes only if a null source is left out of the request.
            Sender("alice", "secret").SendMessage(null, Bob, "x");

            Assert.Equal(Alice, Assert.Single(Reader("bob", "hunter2").ReadMessages(10, false).Messages).SourceAddr);
        }

        /// <summary>
        /// Reduces each entry to its kind and destination, which is enough to tell the queued
        /// entries apart in the option test.
        /// </summary>
        private static string[] Entries(ReadMessagesResult result)
        {
            return result.Messages.Select(m => (m.Dlr ? "receipt to " : "message to ") + m.DestAddr).ToArray();
        }

        private MessageSender Sender(string userName, string password)
        {
            return new MessageSender(userName, password) { ServerAddress = _serverAddress };
        }

        private MessageReader Reader(string userName, string password)
        {
            return new MessageReader(userName, password) { ServerAddress = _serverAddress };
        }
    }
}
