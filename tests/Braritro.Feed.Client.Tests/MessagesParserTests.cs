/*
 * Builds chunks with MessagesParser's own Create methods and parses their bytes back, so each test
 * checks that writing and reading agree. Parse reads the whole array from offset 0 into a new
 * list.
 */
using System.Buffers.Binary;
using Braritro.Feed.Client.Messages;
using Braritro.Shared;
using Xunit;

namespace Braritro.Feed.Client.Tests
{
    public class MessagesParserTests
    {
        /// <summary>
        /// The pool hands its 16 TickMessage objects out in turn, which is enough because each test
        /// parses at most one tick.
        /// </summary>
        private readonly ObjectPool<TickMessage> ticksPool = new ObjectPool<TickMessage>(16, () => new TickMessage());

        private List<Message> Parse(byte[] data)
        {
            var output = new List<Message>();
            MessagesParser.Parse(data, 0, data.Length, output, ticksPool);
            return output;
        }

        [Fact]
        public void JsonChunkParsesBackIntoTheSameMessage()
        {
            var chunk = MessagesParser.CreateLoginChunk(new LoginMessage("trader@example.com", "secret", "DEMO"));

            var login = Assert.IsType<LoginMessage>(Assert.Single(Parse(chunk.Data)));
            Assert.Equal(("trader@example.com", "secret", "DEMO"), (login.EMail, login.Password, login.BrokerCode));
        }

        [Fact]
        public void TickChunkParsesIntoBidAskAndTime_ZeroPriceAsNull()
        {
            var data = MessagesParser.CreateTickChunkTemplate("EURUSD");
            // Only the bid (the first of the three trailing 8-byte fields) and the stamp (the
            // last) are written; the ask stays zero and must parse as null.
            BinaryPrimitives.WriteDoubleLittleEndian(data.AsSpan(data.Length - 24), 1.0841);
            BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(data.Length - 8), 123456789L);

            var tick = Assert.IsType<TickMessage>(Assert.Single(Parse(data)));
            Assert.Equal(("EURUSD", (double?)1.0841, (double?)null, 123456789L), (tick.Code, tick.Bid, tick.Ask, tick.StampNs));
        }

        [Fact]
        public void UnknownTypeIsSkippedAndPartialPacketLeftUnread()
        {
            // The data is an unknown packet, a whole pong and a pong missing its last byte. Only
            // the middle pong may come out: the first must be skipped and the cut-off one left
            // unread, without failing.
            var unknown = new byte[] { 3, 0, 0, 0, 99, 1, 2 };
            var pong = MessagesParser.CreatePongChunk(new PongMessage("ping-1")).Data;
            var data = unknown.Concat(pong).Concat(pong.Take(pong.Length - 1)).ToArray();

            var parsed = Assert.IsType<PongMessage>(Assert.Single(Parse(data)));
            Assert.Equal("ping-1", parsed.PingRequestId);
        }
    }
}
