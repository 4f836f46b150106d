/*
 * One price update for a symbol code, where Bid and Ask may be null. It is mutable so
 * TcpClientConnection can reuse instances from its ticks pool: the parameterless constructor feeds
 * the pool, and Initialize refills each reused object in place.
 */
using System.Text.Json.Serialization;

namespace Braritro.Feed.Client.Messages
{
    public class TickMessage : Message
    {
        public const byte MessageType = 40;
        /// <summary>
        /// GetMessageType returns MessageType, not this value.
        /// </summary>
        public const byte MessageTypeEx = 41;

        public TickMessage() { }

        [JsonInclude]
        public string Code { get; private set; }

        [JsonInclude]
        public double? Bid { get; private set; }

        [JsonInclude]
        public double? Ask { get; private set; }

        [JsonInclude]
        public long StampNs { get; private set; }

        public void Initialize(string code, double? bid, double? ask, long stampNs)
        {
            Code = code;
            Bid = bid;
            Ask = ask;
            StampNs = stampNs;
        }

        public override byte GetMessageType() => MessageType;
    }
}
