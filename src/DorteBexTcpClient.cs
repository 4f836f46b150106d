/*
 * Keeps one TcpClientConnection to a feed server alive, logs in, forwards subscriptions and
 * measures round-trip time. A single background loop owns the connection: it reconnects with
 * growing delays, asks the server's REST services endpoint for the TCP port, sends the login, then
 * handles queued commands and sends a ping every 2.5 seconds. The connection's receive thread
 * calls back into Received and Disconnected, which pass ticks straight to the receiver but route
 * login results and disconnects through the same queue, so connection state changes only on the
 * background loop. Subscribe and Unsubscribe only enqueue.
 */
using System.Net;
using Braritro.Feed.Client.Dto;
using Braritro.Feed.Client.Messages;
using Braritro.Shared;
using Braritro.Shared.Concurrent;

namespace Braritro.Feed.Client
{
    public class DorteBexTcpClient : IDisposable, IClientConnectionEventsReceiver
    {
        public enum ConnectionState
        {
            Disconnected,
            Connected
        }

        public ConnectionState State => state.Value;
        public double? PingMs => pingMs.Value;

        private readonly TaskPool backgroundTasks = new TaskPool();
        private readonly IWPFeedTcpClientEventsReceiver receiver;
        private readonly ConcurrentVariable<ConnectionState> state = new ConcurrentVariable<ConnectionState>(ConnectionState.Disconnected);
        /// <summary>
        /// Holds Subscribe and Unsubscribe requests together with LoginResultMessage and
        /// ConnectionFailedNotification items from the connection callbacks; only
        /// BackgroundProcessor consumes them.
        /// </summary>
        private readonly ConcurrentQueue<object> commands = new ConcurrentQueue<object>();
        private readonly string email;
        private readonly string password;
        private readonly string brokerCode;
        private readonly string serverAddress;
        /// <summary>
        /// Server address without scheme and port, used for the TCP connect, while serverAddress
        /// itself goes to the REST client.
        /// </summary>
        private readonly string hostName;
        /// <summary>
        /// When false, the loop ends instead of making a second attempt in a row without a
        /// successful login in between.
        /// </summary>
        private readonly bool allowReconnect;
        private readonly ConcurrentVariable<double?> pingMs = new ConcurrentVariable<double?>(null);
        /// <summary>
        /// Send time of the latest ping; both the 2.5-second ping interval and the round trip
        /// computed in Received are measured from it.
        /// </summary>
        private readonly ConcurrentVariable<DateTime> lastPingTime = new ConcurrentVariable<DateTime>(DateTime.UtcNow);
        /// <summary>
        /// Id of the latest ping; pongs carrying any other id are ignored.
        /// </summary>
        private readonly ConcurrentVariable<string> pingRequestId = new ConcurrentVariable<string>(string.Empty);

        public DorteBexTcpClient(string serverAddress, string email, string password, string brokerCode, IWPFeedTcpClientEventsReceiver receiver, bool allowReconnect)
        {
            this.allowReconnect = allowReconnect;
            this.serverAddress = serverAddress;
            this.hostName = serverAddress;
            var index = this.serverAddress.IndexOf("://");
            if (index > 0)
            {
                this.hostName = this.serverAddress.Substring(3 + index, this.serverAddress.Length - 3 - index);
            }

            index = this.hostName.IndexOf(':');
            if (index > 0)
            {
                this.hostName = this.hostName.Substring(0, index);
            }

            this.email = email;
            this.password = password;
            this.brokerCode = brokerCode;
            this.backgroundTasks.Run(BackgroundProcessor);
            this.receiver = receiver;
        }

        /// <summary>
        /// One REST call per invocation; a non-OK status, a missing body or an empty group list all
        /// give an empty list rather than null.
        /// </summary>
        public async Task<IReadOnlyList<SymbolsGroupDto>> GetSymbolGroupsAsync()
        {
            var rest = new RestClient(serverAddress);
            var resp = await rest.GetAsync<SymbolsGroupsDto>($"api/symbols/{brokerCode}", CancellationToken.None);
            if (resp.StatusCode == HttpStatusCode.OK && resp.Response is not null && resp.Response.SymbolsGroups.Count > 0)
            {
                return resp.Response.SymbolsGroups;
            }
            else
            {
                return new List<SymbolsGroupDto>();
            }
        }

        /// <summary>
        /// Sent only if the command is dequeued while connected and authorized; dequeued at any
        /// other time, it is dropped.
        /// </summary>
        public void Subscribe(string code, bool interProcess)
        {
            commands.Enqueue(new SubscribeCommand(code, interProcess));
        }

        public void Unsubscribe(string code)
        {
            commands.Enqueue(new UnsubscribeCommand(code));
        }

        private async Task BackgroundProcessor(ITaskPool pool)
        {
            int invalidConnectsCount = 0;
            // Delay in seconds indexed by the attempt count: attempt 1 waits 0, then 5, 8, 13, 21,
            // and from attempt 6 on every attempt waits 35.
            var waitSecondsAfterDisconnect = new int[] { 0, 0, 5, 8, 13, 21, 35 };
            TcpClientConnection? connection = null;

            while (true)
            {
                // At most one command per pass; a command taken while disconnected matches nothing
                // below and is discarded.
                var command = commands.TryDequeue(250);

                // This branch handles both the first pass and the pass after a failure: the old
                // connection is disposed before a new one is made, and cancellation ends the loop
                // here.
                if (state.Value == ConnectionState.Disconnected)
                {
                    if (connection != null)
                    {
                        connection.Dispose();
                        connection = null;
                    }

                    if (pool.IsCancellationRequested) break;

                    // Counts attempts since the last successful login, capped at 1000; it is
                    // raised before the delay lookup, so the first attempt uses index 1.
                    if (invalidConnectsCount < 1000) invalidConnectsCount++;
                    if (invalidConnectsCount > 0)
                    {
                        if (!allowReconnect && invalidConnectsCount > 1) break;
                        var secs = invalidConnectsCount >= waitSecondsAfterDisconnect.Length ? waitSecondsAfterDisconnect[waitSecondsAfterDisconnect.Length - 1] : waitSecondsAfterDisconnect[invalidConnectsCount];
                        if (secs > 0)
                        {
                            await pool.DelayAsync(secs * 1000).ConfigureAwait(false);
                        }
                    }

                    // No new connection once the pool is inactive; connection stays null and the
                    // pass ends without connecting.
                    if (pool.Active)
                    {
                        connection = new TcpClientConnection();
                    }

                    if (connection is not null)
                    {
                        // Default port, kept when api/services does not answer OK with a body;
                        // otherwise the reply's Tcp value is used.
                        var port = 2954;

                        var rest = new RestClient(this.serverAddress);
                        var resp = await rest.GetAsync<ServicesDto>("api/services", CancellationToken.None);
                        if (resp.StatusCode == HttpStatusCode.OK && resp.Response is not null)
                        {
                            port = resp.Response.Tcp;
                        }

                        // On success the state turns Connected at once and the login goes out, and
                        // its result arrives later through the queue. On failure the state stays
                        // Disconnected, so the next pass retries after the backoff delay.
                        if (await connection.ConnectAsync(hostName, port, this, pool.CancellationToken).ConfigureAwait(false))
                        {
                            state.Value = ConnectionState.Connected;
                            connection.Send(MessagesParser.CreateLoginChunk(new LoginMessage(email, password, brokerCode)));
                        }
                        else
                        {
                            receiver.Error("Datafeed server is not available");
                        }
                    }
                }
                else
                {
                    // A successful login resets the backoff and marks the connection authorized,
                    // which lets subscriptions and pings through; a failed login only reports the
                    // error, and the connection's 10-second authorization deadline then closes it.
                    if (command is LoginResultMessage loginResult)
                    {
                        if (loginResult.Result == LoginResults.Success)
                        {
                            invalidConnectsCount = 0;
                            if (connection is not null)
                            {
                                connection.Authorized = true;
                            }
                            receiver.Connected();
                        }
                        else
                        {
                            receiver.Error($"Login error {loginResult.Result}");
                        }
                    }
                    else if (command is ConnectionFailedNotification)
                    {
                        // Queued by the connection's receive loop; the Disconnected state makes
                        // the next pass dispose the connection and reconnect.
                        receiver.Disconnected();
                        state.Value = ConnectionState.Disconnected;
                    }
                    else if (command is SubscribeCommand subcmd)
                    {
                        if (connection is not null && connection.Authorized)
                        {
                            connection.Send(MessagesParser.CreateSubscribeChunk(new SubscribeMessage(new List<string> { subcmd.Code }, subcmd.InterProcess)));
                        }
                    }
                    else if (command is UnsubscribeCommand unsubcmd)
                    {
                        if (connection is not null && connection.Authorized)
                        {
                            connection.Send(MessagesParser.CreateUnsubscribeChunk(new UnsubscribeMessage(new List<string> { unsubcmd.Code })));
                        }
                    }

                    // On shutdown the receiver is told once, and the next pass disposes the
                    // connection and leaves the loop.
                    if (pool.IsCancellationRequested)
                    {
                        receiver.Disconnected();
                        state.Value = ConnectionState.Disconnected;
                    }

                    if (connection is not null)
                    {
                        if (connection.Authorized)
                        {
                            var now = DateTime.UtcNow;
                            // Pings every 2.5 seconds while authorized; the pongs count as
                            // received messages, so they keep the connection's 10-second idle
                            // check from closing a quiet feed.
                            if ((now - lastPingTime.Value).TotalSeconds >= 2.5)
                            {
                                lastPingTime.Value = now;
                                pingRequestId.Value = Id.Next16();
                                // Carries the previous measured round trip, which is null before
                                // the first matching pong, and a fresh id from Id.Next16.
                                connection.Send(MessagesParser.CreatePingChunk(new PingMessage(pingRequestId.Value, pingMs.Value)));
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Runs on the connection's receive thread: ticks go straight to the receiver, matching
        /// pongs update pingMs, login results are queued for BackgroundProcessor, and other message
        /// types are ignored.
        /// </summary>
        void IClientConnectionEventsReceiver.Received(ClientConnection sender, IReadOnlyList<Message> messages)
        {
            foreach (var message in messages)
            {
                if (message is TickMessage tick)
                {
                    receiver.Tick(tick);
                }
                else if (message is PongMessage pong)
                {
                    if (pong.PingRequestId == pingRequestId.Value)
                    {
                        // Round trip from the latest ping's send time: a pong arriving 42 ms after
                        // lastPingTime gives 42.
                        pingMs.Value = (DateTime.UtcNow - lastPingTime.Value).TotalMilliseconds;
                    }
                }
                else if (message is LoginResultMessage loginResult)
                {
                    commands.Enqueue(loginResult);
                }
            }
        }

        /// <summary>
        /// Queued rather than acted on here, so the state change happens on BackgroundProcessor's
        /// thread.
        /// </summary>
        void IClientConnectionEventsReceiver.Disconnected(ClientConnection sender)
        {
            commands.Enqueue(new ConnectionFailedNotification());
        }

        public void Dispose()
        {
            backgroundTasks.Dispose();
            state.Dispose();
            commands.Dispose();
            pingMs.Dispose();
            GC.SuppressFinalize(this);
        }

        private class SubscribeCommand
        {
            public SubscribeCommand(string code, bool interProcess)
            {
                Code = code;
                InterProcess = interProcess;
            }

            public string Code { get; }

            public bool InterProcess { get; }
        }

        private class UnsubscribeCommand
        {
            public UnsubscribeCommand(string code)
            {
                Code = code;
            }

            public string Code { get; }
        }

        /// <summary>
        /// Carries no data; its type alone marks a lost connection in the command queue.
        /// </summary>
        private class ConnectionFailedNotification
        {
        }
    }
}
