/*
 * Base class for one framed feed connection: derived classes supply connect, close, send and
 * receive, and this class runs the shared logic on two background tasks. After StartServer or a
 * successful ConnectAsync, IncomingProcessor loops on Receive and hands each batch to the events
 * receiver. Monitoring closes the connection after a failed send, after 10 seconds without
 * authorization since construction, or, once authorized, after 10 seconds without incoming
 * messages. Outgoing data goes through SendChunks under one lock, either one chunk at a time or as
 * a batch queued by AddTickToFlush and sent by FlushTickComplete. Only batches feed the delay,
 * queue-size and ticks-per-second statistics, which are published about every 5 seconds.
 */
using System.Runtime.CompilerServices;
using Braritro.Feed.Client.Messages;
using Braritro.Shared;
using Braritro.Shared.Concurrent;

namespace Braritro.Feed.Client
{
    public abstract class ClientConnection : IDisposable
    {
        /// <summary>
        /// Hosts the two background loops started by StartServer or ConnectAsync.
        /// </summary>
        private readonly TaskPool backgroundTasks;

        /// <summary>
        /// Refreshed after every non-empty received batch; Monitoring measures the 10-second idle
        /// limit of an authorized connection from it.
        /// </summary>
        private readonly ConcurrentVariable<DateTime> lastReceiveTime;
        private readonly ConcurrentVariable<bool> authorized;
        private readonly ConcurrentVariable<string?> login;
        private readonly ConcurrentVariable<string?> brokerCode;
        private readonly ConcurrentVariable<double?> pingMs;
        private readonly ConcurrentVariable<int> maxSubscriptions;
        public List<string> SymbolRestrictions;

        private readonly ConcurrentVariable<double?> tps;
        private readonly ConcurrentVariable<double?> maximumTicksDelayMs;
        private readonly ConcurrentVariable<DateTime?> lastTickTime;
        private readonly ConcurrentVariable<int> maximumQueueSize;

        /// <summary>
        /// Batch collected by AddTickToFlush; it has 65536 slots while the count stops growing at
        /// 65000, so every write stays inside the array.
        /// </summary>
        private ClientConnectionChunk[] flushings;
        /// <summary>
        /// Reused single-slot array so Send(chunk) can call SendChunks without allocating a new
        /// array each time.
        /// </summary>
        private ClientConnectionChunk[] onechunk;
        private int flushings_count;

        /// <summary>
        /// Construction time; the 10-second authorization deadline in Monitoring is measured from
        /// here, not from the moment the transport connects.
        /// </summary>
        private DateTime startTime;
        /// <summary>
        /// Statistics window state used inside SendChunks under senderLocker; ticksCounter is also
        /// increased by FlushTickComplete.
        /// </summary>
        private DateTime lastTpsTime;
        private long ticksCounter;
        private double maxDelayMs;
        private int maxQueueSize;
        /// <summary>
        /// Set when the transport Send throws; Monitoring polls it and closes the connection.
        /// </summary>
        private bool alarmExit;

        /// <summary>
        /// Serializes every call to the abstract Send, so one batch is written completely before
        /// another starts.
        /// </summary>
        private object senderLocker;
        protected IClientConnectionEventsReceiver? receiver;

        /// <summary>
        /// Everything starts unset: not authorized, no login, no statistics, and nothing runs until
        /// StartServer or ConnectAsync.
        /// </summary>
        protected ClientConnection(string connectionId, string ipAddress)
        {
            ConnectionId = connectionId;
            IPAddress = ipAddress;
            backgroundTasks = new TaskPool();
            lastReceiveTime = new ConcurrentVariable<DateTime>(DateTime.UtcNow);
            authorized = new ConcurrentVariable<bool>(false);
            login = new ConcurrentVariable<string?>(null);
            brokerCode = new ConcurrentVariable<string?>(null);
            pingMs = new ConcurrentVariable<double?>(null);
            maxSubscriptions = new ConcurrentVariable<int>(0);
            tps = new ConcurrentVariable<double?>(null);
            maximumTicksDelayMs = new ConcurrentVariable<double?>(null);
            lastTickTime = new ConcurrentVariable<DateTime?>(null);
            maximumQueueSize = new ConcurrentVariable<int>(0);
            SymbolRestrictions = new List<string>();

            flushings = new ClientConnectionChunk[65536];
            onechunk = new ClientConnectionChunk[1];
            startTime = DateTime.UtcNow;
            lastTpsTime = DateTime.UtcNow;

            senderLocker = new object();
        }

        public string ConnectionId { get; }
        public string IPAddress { get; }

        public double? Tps => tps.Value;

        public double? MaximumTicksDelayMs => maximumTicksDelayMs.Value;

        public DateTime? LastTickTime => lastTickTime.Value;

        public int MaximumQueueSize => maximumQueueSize.Value;

        /// <summary>
        /// For a connection whose transport is already open: both loops start at once, with no
        /// connect step.
        /// </summary>
        public void StartServer(IClientConnectionEventsReceiver receiver)
        {
            this.receiver = receiver;

            backgroundTasks.Run(IncomingProcessor);
            backgroundTasks.Run(Monitoring);
        }

        /// <summary>
        /// Any failure or exception from the transport connect yields false, leaving receiver unset
        /// and no loops running; the receiver is stored before the loops start so the first
        /// received batch can reach it.
        /// </summary>
        public async Task<bool> ConnectAsync(string host, int port, IClientConnectionEventsReceiver receiver, CancellationToken cancellationToken)
        {
            try
            {
                if(!await ConnectAsync(host, port, cancellationToken).ConfigureAwait(false))return false;
            }
            catch
            {
                return false;
            }

            this.receiver = receiver;

            backgroundTasks.Run(IncomingProcessor);
            backgroundTasks.Run(Monitoring);
            return true;
        }

        protected abstract Task<bool> ConnectAsync(string host, int port, CancellationToken cancellationToken);
        protected abstract void Close();
        protected abstract void Send(ClientConnectionChunk[] chunks, int count);
        protected abstract void Receive(List<Message> output);

        /// <summary>
        /// Can only be switched on: assigning false is ignored, and true goes to Change with a
        /// predicate that holds only while the stored value is false. Once true, Monitoring swaps
        /// the login deadline for the idle check.
        /// </summary>
        public bool Authorized
        {
            get => authorized.Value;
            set
            {
                if (value)
                {
                    authorized.Change(x => !x, true);
                }
            }
        }

        /// <summary>
        /// Change gets a predicate that holds only while no login is stored; BrokerCode below uses
        /// the same predicate.
        /// </summary>
        public string? Login
        {
            get => login.Value;
            set => login.Change(x => x is null, value);
        }

        /// <summary>
        /// Empty string instead of null while no login has been set.
        /// </summary>
        public string LoginForSearch => login.Value ?? string.Empty;

        public string? BrokerCode
        {
            get => brokerCode.Value;
            set => brokerCode.Change(x => x is null, value);
        }

        public double? PingMs
        {
            get => pingMs.Value;
            set => pingMs.Value = value;
        }

        public int MaxSubscriptions
        {
            get => maxSubscriptions.Value;
            set => maxSubscriptions.Value = value;
        }

        /// <summary>
        /// Not locked; the slot at the current count is written, and the count stops growing at
        /// 65000.
        /// </summary>
        public void AddTickToFlush(ClientConnectionChunk chunk)
        {
            flushings[flushings_count] = chunk;
            if(flushings_count < 65000)flushings_count++;
        }

        /// <summary>
        /// Sends the whole pending batch in one SendChunks call, counts it toward ticks per second,
        /// and passes the last chunk so its creation time measures delivery delay; with nothing
        /// pending it does nothing.
        /// </summary>
        public void FlushTickComplete()
        {
            if(flushings_count > 0)
            {
                ticksCounter += flushings_count;
                SendChunks(flushings, flushings_count, flushings[flushings_count-1]);
                // Reset even when the send failed, because SendChunks swallows the exception; the
                // batch is not resent.
                flushings_count = 0;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void SendChunks(ClientConnectionChunk[] chunks, int chunksCount, ClientConnectionChunk? lastTick)
        {
            lock (senderLocker)
            {
                if (chunksCount > 0)
                {
                    try
                    {
                        Send(chunks, chunksCount);
                    }
                    catch
                    {
                        // The exception is not rethrown; alarmExit lets Monitoring close the
                        // connection within about 100 ms, and the statistics below are skipped for
                        // this batch.
                        alarmExit = true;
                        return;
                    }

                    var nowTime = DateTime.UtcNow;

                    // Only a batch whose last chunk carries a creation time updates the
                    // statistics; single sends pass null.
                    if (lastTick is not null)
                    {
                        var tickCreationTimeUtc = lastTick.TickCreationTimeUtc;
                        if (tickCreationTimeUtc is not null)
                        {
                            lastTickTime.Value = nowTime;

                            // Latency of the newest chunk in the batch: a chunk created 35 ms
                            // before nowTime gives a delay of 35.
                            var delay = (nowTime - tickCreationTimeUtc.Value).TotalMilliseconds;
                            if(delay > maxDelayMs) maxDelayMs = delay;
                            if(chunksCount > maxQueueSize) maxQueueSize = chunksCount;

                            var perfsec = (nowTime - lastTpsTime).TotalSeconds;
                            // The window closes only on a timed batch at least 5 seconds after the
                            // previous one: 10,000 ticks over 5.2 s gives a tps of about 1923, and
                            // the maxima restart from zero.
                            if (perfsec >= 5)
                            {
                                maximumTicksDelayMs.Value = maxDelayMs;
                                maximumQueueSize.Value = maxQueueSize;
                                tps.Value = ticksCounter / perfsec;
                                lastTpsTime = nowTime;
                                ticksCounter = 0;
                                maxDelayMs = 0;
                                maxQueueSize = 0;
                            }
                        }
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Send(ClientConnectionChunk chunk)
        {
            // Control messages go one at a time with a null last tick and without touching
            // ticksCounter, so they do not affect the statistics.
            onechunk[0] = chunk;
            SendChunks(onechunk, 1, null);
        }

        /// <summary>
        /// Runs until Receive yields an empty batch or throws; the list is cleared and refilled
        /// each pass, so the receiver cannot rely on its contents after Received returns.
        /// </summary>
        private Task IncomingProcessor(ITaskPool pool)
        {
            lastReceiveTime.Value = DateTime.UtcNow;

            List<Message> messages = new List<Message>(256);
            while (true)
            {
                try
                {
                    messages.Clear();
                    Receive(messages);
                    if (messages.Count > 0)
                    {
                        receiver?.Received(this, messages);
                        lastReceiveTime.Value = DateTime.UtcNow;
                    }
                    else
                    {
                        break;
                    }
                }
                catch
                {
                    break;
                }
            }

            // Disconnected is reported only while pool.Active is still true.
            if (pool.Active)
            {
                receiver?.Disconnected(this);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Polls every 100 ms; an unauthorized connection keeps looping until its 10-second
        /// deadline, an authorized one until 10 seconds pass without received messages.
        /// </summary>
        private Task Monitoring(ITaskPool pool)
        {
            while(pool.Active)
            {
                Thread.Sleep(100);

                if(alarmExit)
                {
                    break;
                }
                else if(!authorized.Value)
                {
                    var t = DateTime.UtcNow - startTime;
                    if(t.TotalSeconds >= 10)
                    {
                        break;
                    }
                    continue;
                }
                else
                {
                    var t = DateTime.UtcNow - lastReceiveTime.Value;
                    if(t.TotalSeconds >= 10)
                    {
                        break;
                    }
                }
            }

            try
            {
                // Runs on every way out of the loop, including pool.Active turning false; errors
                // from closing are swallowed.
                Close();
            }
            catch
            {
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// The final chunk goes out through the normal lock while the transport is still open,
        /// before the background tasks and shared variables are disposed.
        /// </summary>
        public void Dispose()
        {
            Send(MessagesParser.CreateFinalChunk());

            backgroundTasks.Dispose();
            lastReceiveTime.Dispose();
            authorized.Dispose();
            login.Dispose();
            brokerCode.Dispose();
            pingMs.Dispose();
            maxSubscriptions.Dispose();
            tps.Dispose();
            maximumQueueSize.Dispose();
            maximumTicksDelayMs.Dispose();
            lastTickTime.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
