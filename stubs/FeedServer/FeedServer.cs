// Stand-in for the feed server, which cannot be had here: it serves only what the client calls,
// through the project's own server-side code (TcpClientConnection, StartServer, MessagesParser).
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Braritro.Feed.Client;
using Braritro.Feed.Client.Dto;
using Braritro.Feed.Client.Messages;

namespace Braritro.Feed.Stubs
{
    /// <summary>
    /// Answers the REST API over HTTP, logs clients in over TCP, answers their pings, keeps their
    /// subscriptions and sends them ticks, until it is disposed.
    /// </summary>
    public class FeedServer : IClientConnectionEventsReceiver, IDisposable
    {
        public static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        private readonly FeedSettings settings;
        private readonly HttpListener httpListener = new HttpListener();
        private readonly TcpListener tcpListener;
        private readonly Dictionary<ClientConnection, HashSet<string>> subscriptions = new Dictionary<ClientConnection, HashSet<string>>();

        public FeedServer(FeedSettings settings)
        {
            this.settings = settings;
            httpListener.Prefixes.Add($"http://127.0.0.1:{settings.HttpPort}/");
            httpListener.Start();
            tcpListener = new TcpListener(IPAddress.Loopback, settings.TcpPort);
            tcpListener.Start();
            _ = ServeHttpAsync();
            _ = AcceptAsync();
        }

        private async Task ServeHttpAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await httpListener.GetContextAsync();
                }
                catch
                {
                    return;
                }

                var path = context.Request.Url!.AbsolutePath.Trim('/');
                object? answer = null;
                if (path == "api/services")
                {
                    answer = new ServicesDto(settings.TcpPort);
                }
                else if (path.StartsWith("api/symbols/") && settings.Brokers.TryGetValue(path.Substring("api/symbols/".Length), out var groups))
                {
                    answer = new SymbolsGroupsDto(groups);
                }

                context.Response.StatusCode = answer is null ? 404 : 200;
                if (answer is not null)
                {
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(answer, JsonOptions));
                }
                context.Response.Close();
            }
        }

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient tcpClient;
                try
                {
                    tcpClient = await tcpListener.AcceptTcpClientAsync();
                }
                catch
                {
                    return;
                }

                var connection = new TcpClientConnection(tcpClient, ((IPEndPoint)tcpClient.Client.RemoteEndPoint!).Address.ToString());
                lock (subscriptions)
                {
                    subscriptions[connection] = new HashSet<string>();
                }
                connection.StartServer(this);
            }
        }

        public void Received(ClientConnection sender, IReadOnlyList<Message> messages)
        {
            foreach (var message in messages)
            {
                if (message is LoginMessage login)
                {
                    var valid = settings.Accounts.Any(x => x.Email == login.EMail && x.Password == login.Password && x.BrokerCode == login.BrokerCode);
                    if (valid)
                    {
                        sender.Authorized = true;
                        sender.Login = login.EMail;
                        sender.BrokerCode = login.BrokerCode;
                    }
                    sender.Send(MessagesParser.CreateLoginResultChunk(new LoginResultMessage(valid ? LoginResults.Success : LoginResults.InvalidCredentials)));
                }
                else if (message is PingMessage ping)
                {
                    sender.PingMs = ping.LastMeasuredPingMs;
                    sender.Send(MessagesParser.CreatePongChunk(new PongMessage(ping.RequestId)));
                }
                else if (message is SubscribeMessage subscribe)
                {
                    lock (subscriptions)
                    {
                        if (subscriptions.TryGetValue(sender, out var codes)) codes.UnionWith(subscribe.Codes);
                    }
                }
                else if (message is UnsubscribeMessage unsubscribe)
                {
                    lock (subscriptions)
                    {
                        if (subscriptions.TryGetValue(sender, out var codes)) codes.ExceptWith(unsubscribe.Codes);
                    }
                }
            }
        }

        public void Disconnected(ClientConnection sender)
        {
            bool known;
            lock (subscriptions)
            {
                known = subscriptions.Remove(sender);
            }
            if (known) sender.Dispose();
        }

        /// <summary>
        /// Sends the tick, stamped now in nanoseconds since 1970, to each connection subscribed to
        /// its code.
        /// </summary>
        public void SendTick(string code, double bid, double ask)
        {
            var now = DateTime.UtcNow;
            var data = MessagesParser.CreateTickChunkTemplate(code);
            var fields = data.AsSpan(data.Length - 24);
            BinaryPrimitives.WriteDoubleLittleEndian(fields, bid);
            BinaryPrimitives.WriteDoubleLittleEndian(fields.Slice(8), ask);
            BinaryPrimitives.WriteInt64LittleEndian(fields.Slice(16), (now - DateTime.UnixEpoch).Ticks * 100);
            var chunk = new ClientConnectionChunk(data);
            chunk.SetTime(now);

            foreach (var connection in Connections(x => x.Contains(code)))
            {
                connection.AddTickToFlush(chunk);
                connection.FlushTickComplete();
            }
        }

        public IEnumerable<string> Stats()
        {
            return Connections(x => true).Select(x => $"{x.ConnectionId} {x.IPAddress} login={x.Login} broker={x.BrokerCode} ping={x.PingMs} tps={x.Tps} delay={x.MaximumTicksDelayMs} queue={x.MaximumQueueSize} last={x.LastTickTime:O}");
        }

        private ClientConnection[] Connections(Func<HashSet<string>, bool> condition)
        {
            lock (subscriptions)
            {
                return subscriptions.Where(x => condition(x.Value)).Select(x => x.Key).ToArray();
            }
        }

        public void Dispose()
        {
            httpListener.Close();
            tcpListener.Stop();
            ClientConnection[] connections;
            lock (subscriptions)
            {
                connections = subscriptions.Keys.ToArray();
                subscriptions.Clear();
            }
            foreach (var connection in connections)
            {
                connection.Dispose();
            }
        }
    }
}
