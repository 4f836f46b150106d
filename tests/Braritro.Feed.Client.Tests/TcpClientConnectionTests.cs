/*
 * Pairs a client TcpClientConnection with one accepted on a loopback listener, which acts as the
 * server, and checks what the client receives. The test class is the client's events receiver and
 * queues each parsed message into received; the tests read it with a 5-second timeout. xUnit
 * builds a new instance per test, so each test has its own client, disposed afterwards.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Braritro.Feed.Client.Messages;
using Xunit;

namespace Braritro.Feed.Client.Tests
{
    public class TcpClientConnectionTests : IClientConnectionEventsReceiver, IDisposable
    {
        private readonly BlockingCollection<Message> received = new BlockingCollection<Message>();
        private readonly TcpClientConnection client = new TcpClientConnection();

        public void Dispose() => client.Dispose();

        private async Task<TcpClientConnection> ConnectServerAsync()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The client connects first; the pending connection waits in the listener's backlog
            // until it is accepted below, and the listener is then stopped because no other
            // connection is needed.
            Assert.True(await client.ConnectAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, this, CancellationToken.None));
            var server = new TcpClientConnection(await listener.AcceptTcpClientAsync(), "127.0.0.1");
            listener.Stop();
            return server;
        }

        void IClientConnectionEventsReceiver.Received(ClientConnection sender, IReadOnlyList<Message> messages)
        {
            foreach (var message in messages) received.Add(message);
        }

        void IClientConnectionEventsReceiver.Disconnected(ClientConnection sender)
        {
        }

        [Fact]
        public async Task FlushedTicksLargerThanOnePacketAllArriveInOrder()
        {
            using var server = await ConnectServerAsync();

            // 2000 ticks flushed at once are more than one packet of data; each bid carries its
            // index, so the order on arrival can be checked.
            for (var i = 1; i <= 2000; i++)
            {
                var data = MessagesParser.CreateTickChunkTemplate("EURUSD");
                BinaryPrimitives.WriteDoubleLittleEndian(data.AsSpan(data.Length - 24), i);
                server.AddTickToFlush(new ClientConnectionChunk(data));
            }
            server.FlushTickComplete();

            for (var i = 1; i <= 2000; i++)
            {
                Assert.True(received.TryTake(out var message, 5000));
                Assert.Equal(i, ((TickMessage)message).Bid);
            }
        }

        [Fact]
        public async Task AChunkLargerThanTheEncoderBufferAndATickFlushedBeforeTheFinalChunkArrive()
        {
            using var server = await ConnectServerAsync();
            // 4000 eight-character codes make one subscribe chunk larger than the encoder buffer,
            // and it must still arrive intact as a single SubscribeMessage.
            var codes = Enumerable.Range(0, 4000).Select(i => $"CODE{i:D4}").ToList();
            server.Send(MessagesParser.CreateSubscribeChunk(new SubscribeMessage(codes, false)));
            Assert.True(received.TryTake(out var subscribe, 5000));
            Assert.Equal(codes, ((SubscribeMessage)subscribe).Codes);

            server.AddTickToFlush(new ClientConnectionChunk(MessagesParser.CreateTickChunkTemplate("EURUSD")));
            // The final chunk follows the tick in the same flush, and the tick must still be
            // delivered.
            server.AddTickToFlush(MessagesParser.CreateFinalChunk());
            server.FlushTickComplete();
            Assert.True(received.TryTake(out var tick, 5000));
            Assert.Equal("EURUSD", ((TickMessage)tick).Code);
        }

        [Fact]
        public void AuthorizedLoginAndBrokerCodeAreSetOnlyOnce()
        {
            using var connection = new TcpClientConnection();
            connection.Authorized = true;
            connection.Authorized = false;
            connection.Login = "first@example.com";
            connection.Login = "second@example.com";
            connection.BrokerCode = "DEMO";
            connection.BrokerCode = "OTHER";

            Assert.Equal((true, "first@example.com", "DEMO"), (connection.Authorized, connection.Login, connection.BrokerCode));
        }
    }
}
