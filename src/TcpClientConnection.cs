/*
 * TCP transport for ClientConnection using length-prefixed frames. Each incoming frame is a 4-byte
 * length followed by that many payload bytes, parsed into messages with pooled TickMessage
 * objects, and outgoing chunks are packed into frames by TrainEncoder. The parameterless
 * constructor connects later through ConnectAsync, while the other wraps an already-open client,
 * which suits StartServer.
 */
using System.Net.Sockets;
using Braritro.Feed.Client.Messages;
using Braritro.Shared;
using Braritro.Shared.Storages.Details;

namespace Braritro.Feed.Client
{
    public class TcpClientConnection : ClientConnection
    {
        private readonly TcpClient tcpClient;
        private NetworkStream? networkStream;
        /// <summary>
        /// Reused across sends; ClientConnection's sender lock keeps two sends from using it at
        /// once.
        /// </summary>
        private readonly TrainEncoder encoder = new TrainEncoder(32768);
        private readonly byte[] readLenBuffer = new byte[4];
        /// <summary>
        /// Every incoming payload must be shorter than this buffer.
        /// </summary>
        private readonly byte[] readDataBuffer = new byte[65536];
        private readonly ObjectPool<TickMessage> ticksPool = new ObjectPool<TickMessage>(65536, () => new TickMessage());

        /// <summary>
        /// Outgoing side: the network stream exists only after ConnectAsync succeeds.
        /// </summary>
        public TcpClientConnection()
            : base("*", "*")
        {
            tcpClient = new TcpClient() { NoDelay = true };
        }

        public TcpClientConnection(TcpClient acceptedTcpClient, string acceptedIpAddress)
            : base(Guid.NewGuid().ToString("N"), acceptedIpAddress)
        {
            tcpClient = acceptedTcpClient;
            tcpClient.NoDelay = true;
            networkStream = acceptedTcpClient.GetStream();
        }

        /// <summary>
        /// Each step has its own guard, so a failure closing the stream still lets the client be
        /// closed and disposed.
        /// </summary>
        protected override void Close()
        {
            try
            {
                networkStream!.Close();
            }
            catch
            {
            }
            try
            {
                tcpClient.Close();
            }
            catch
            {
            }
            try
            {
                tcpClient.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Failures are swallowed and reported as false.
        /// </summary>
        protected override async Task<bool> ConnectAsync(string host, int port, CancellationToken cancellationToken)
        {
            try
            {
                await tcpClient.ConnectAsync(host, port, cancellationToken).ConfigureAwait(false);
                networkStream = tcpClient.GetStream();
                return true;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Anything but a complete frame throws: a short read of length or payload, or a length of
        /// zero or of 65536 and above. The receive loop treats that as the end of the connection;
        /// for example, length 300 reads and parses 300 bytes, while length 70000 throws at once.
        /// </summary>
        protected override void Receive(List<Message> output)
        {
            if (Read(readLenBuffer, 4) == 4)
            {
                var len = FastBitConverter.ReadInt(readLenBuffer, 0);
                if (len < readDataBuffer.Length && len > 0)
                {
                    if (Read(readDataBuffer, len) == len)
                    {
                        MessagesParser.Parse(readDataBuffer, 0, len, output, ticksPool);
                        return;
                    }
                }
                else
                {
                    throw new InvalidOperationException();
                }
            }
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Loops because a stream read may return fewer bytes than asked; a zero-byte read means
        /// the peer closed, and the shortfall shows in the returned count.
        /// </summary>
        private int Read(byte[] destination, int size)
        {
            int nextOffset = 0;
            int restSize = size;

            while (restSize > 0)
            {
                int readed = networkStream!.Read(destination, nextOffset, restSize);
                if (readed > 0)
                {
                    restSize -= readed;
                    nextOffset += readed;
                }
                else
                {
                    break;
                }
            }

            return nextOffset;
        }

        /// <summary>
        /// Writes each frame the encoder produces, then flushes once; Buffer is read after every
        /// Next because the encoder may have replaced it with a larger array.
        /// </summary>
        protected override void Send(ClientConnectionChunk[] chunks, int count)
        {
            encoder.BeginCreate(chunks, count);
            int len;
            while ((len = encoder.Next()) > 0)
            {
                networkStream!.Write(encoder.Buffer, 0, len);
            }
            networkStream!.Flush();
        }
    }
}
