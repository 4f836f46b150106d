/*
 * Each test gets a new FeedServer with one account and one broker, DEMO, which holds one FX group
 * of two symbols. RecordingReceiver queues connection events and errors apart from ticks, so the
 * tests assert the exact order of events. xUnit builds a new instance per test and disposes it
 * afterwards, so no server outlives its test.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Braritro.Feed.Client.Dto;
using Braritro.Feed.Client.Messages;
using Braritro.Feed.Stubs;
using Xunit;

namespace Braritro.Feed.Client.Tests
{
    /// <summary>
    /// Each job of the client, against the stand-in feed server started on free loopback ports.
    /// </summary>
    public class DorteBexTcpClientTests : IDisposable
    {
        private readonly FeedSettings settings;
        /// <summary>
        /// Not readonly, because DroppedConnection_IsReconnected replaces it with a new server on
        /// the same ports, and Dispose must stop whichever server is current.
        /// </summary>
        private FeedServer server;
        private readonly RecordingReceiver receiver = new RecordingReceiver();

        public DorteBexTcpClientTests()
        {
            var groups = new List<SymbolsGroupDto>
            {
                new SymbolsGroupDto("FX", "Forex", new List<SymbolDto> { new SymbolDto("EURUSD", "Euro", 5, 1), new SymbolDto("GBPUSD", "Pound", 5, 2) })
            };
            settings = new FeedSettings(FreePort(), FreePort(),
                new List<FeedAccount> { new FeedAccount("trader@example.com", "secret", "DEMO") },
                new Dictionary<string, IReadOnlyList<SymbolsGroupDto>> { ["DEMO"] = groups });
            server = new FeedServer(settings);
        }

        /// <summary>
        /// The client gets only the HTTP address; the TCP port reaches it through the server's
        /// api/services answer.
        /// </summary>
        private string Address => $"http://127.0.0.1:{settings.HttpPort}";

        /// <summary>
        /// Binding port 0 lets the OS pick an unused port, which is read and released at once so
        /// the server can bind it.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Waits up to 15 seconds for Connected before returning, so a test starts only after
        /// login; any other first event fails here.
        /// </summary>
        private DorteBexTcpClient Connect(bool allowReconnect = false)
        {
            var client = new DorteBexTcpClient(Address, "trader@example.com", "secret", "DEMO", receiver, allowReconnect);
            Assert.Equal("Connected", receiver.Next());
            return client;
        }

        [Fact]
        public void LogIn_SucceedsOrReportsWhy()
        {
            Connect().Dispose();
            Assert.Equal("Disconnected", receiver.Next());

            // A wrong password must be reported as this exact error text, and disposing must still
            // raise Disconnected.
            using (new DorteBexTcpClient(Address, "trader@example.com", "wrong", "DEMO", receiver, false))
            {
                Assert.Equal("Login error InvalidCredentials", receiver.Next());
            }
            Assert.Equal("Disconnected", receiver.Next());

            // The port was just freed, so nothing answers HTTP there and the client must report
            // the server as unavailable; nothing after this is checked.
            using (new DorteBexTcpClient($"http://127.0.0.1:{FreePort()}", "trader@example.com", "secret", "DEMO", receiver, false))
            {
                Assert.Equal("Datafeed server is not available", receiver.Next());
            }
        }

        [Fact]
        public async Task SymbolGroups_AreTheBrokersOrEmpty()
        {
            using var client = new DorteBexTcpClient(Address, "trader@example.com", "secret", "DEMO", receiver, false);
            var group = Assert.Single(await client.GetSymbolGroupsAsync());
            Assert.Equal(("FX", "Forex"), (group.Code, group.Name));
            Assert.Equal(new[] { ("EURUSD", "Euro", 5, 1), ("GBPUSD", "Pound", 5, 2) }, group.Symbols.Select(x => (x.Code, x.Name, x.Digits, x.TickPoints)));

            // Broker OTHER has no entry, so the server answers 404 and the client must return an
            // empty list rather than throw.
            using var unknown = new DorteBexTcpClient(Address, "trader@example.com", "secret", "OTHER", receiver, false);
            Assert.Empty(await unknown.GetSymbolGroupsAsync());
        }

        [Fact]
        public void SubscribedTicksArrive_UntilUnsubscribed()
        {
            using var client = Connect();
            client.Subscribe("EURUSD", false);
            // Nanoseconds since 1970, the unit SendTick stamps in; it is read before sending, so
            // the tick's stamp must fall between this and the time read after arrival.
            var before = (DateTime.UtcNow - DateTime.UnixEpoch).Ticks * 100;
            // NextTick resends every 100 ms, because the subscription may reach the server after
            // the first SendTick.
            var tick = receiver.NextTick(() => server.SendTick("EURUSD", 1.0841, 1.0843));
            Assert.Equal(("EURUSD", (double?)1.0841, (double?)1.0843), (tick.Code, tick.Bid, tick.Ask));
            Assert.InRange(tick.StampNs, before, (DateTime.UtcNow - DateTime.UnixEpoch).Ticks * 100);

            // The server takes the commands in order, so once a GBPUSD tick comes the EURUSD
            // subscription is gone, and a EURUSD tick sent before the last GBPUSD one never comes.
            client.Unsubscribe("EURUSD");
            client.Subscribe("GBPUSD", false);
            // Extra EURUSD ticks from the resends above may still arrive first; the loop skips
            // them until a GBPUSD tick comes.
            while (receiver.NextTick(() => server.SendTick("GBPUSD", 1.25, 1.26)).Code != "GBPUSD")
            {
            }
            // The server has dropped EURUSD for this client by now, so this tick must never
            // arrive; the GBPUSD tick with bid 1.27 marks where to stop looking.
            server.SendTick("EURUSD", 1.0850, 1.0852);
            server.SendTick("GBPUSD", 1.27, 1.28);
            do
            {
                // Sends nothing more; queued 1.25 ticks from the resends above are passed over
                // until bid 1.27.
                tick = receiver.NextTick(() => { });
                Assert.Equal("GBPUSD", tick.Code);
            }
            while (tick.Bid != 1.27);
        }

        [Fact]
        public void PingMs_IsMeasured()
        {
            using var client = Connect();
            var deadline = DateTime.UtcNow.AddSeconds(10);
            // Polls for up to 10 seconds, because the client measures the ping in the background
            // at a time the test does not control.
            while (client.PingMs is null && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(50);
            }
            Assert.NotNull(client.PingMs);
        }

        [Fact]
        public void DroppedConnection_IsReconnected()
        {
            var client = Connect(allowReconnect: true);
            // Stopping the server drops the TCP link; a new server on the same ports lets the
            // client log in again, which must show as Disconnected and then Connected.
            server.Dispose();
            server = new FeedServer(settings);
            Assert.Equal("Disconnected", receiver.Next());
            Assert.Equal("Connected", receiver.Next());

            // Not in a using block, because the client is disposed here to check that one more
            // Disconnected follows the reconnect.
            client.Dispose();
            Assert.Equal("Disconnected", receiver.Next());
        }

        public void Dispose()
        {
            server.Dispose();
        }

        private class RecordingReceiver : IWPFeedTcpClientEventsReceiver
        {
            private readonly BlockingCollection<string> events = new BlockingCollection<string>();
            private readonly BlockingCollection<TickMessage> ticks = new BlockingCollection<TickMessage>();

            public void Connected() => events.Add("Connected");

            public void Tick(TickMessage tick) => ticks.Add(tick);

            public void Error(string message) => events.Add(message);

            public void Disconnected() => events.Add("Disconnected");

            /// <summary>
            /// Returns text instead of throwing on timeout, so a missing event fails Assert.Equal
            /// with a readable message.
            /// </summary>
            public string Next() => events.TryTake(out var next, 15000) ? next : "nothing within 15 s";

            /// <summary>
            /// Sends until a tick comes, as the server may not yet have taken the subscription.
            /// </summary>
            public TickMessage NextTick(Action send)
            {
                // At most 100 tries of 100 ms each, about 10 seconds.
                for (var tries = 0; tries < 100; tries++)
                {
                    send();
                    if (ticks.TryTake(out var tick, 100)) return tick;
                }
                throw new TimeoutException("No tick came");
            }
        }
    }
}
