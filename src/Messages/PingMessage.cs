/*
 * Keep-alive sent every 2.5 seconds; a PongMessage with the same RequestId completes the round
 * trip, and LastMeasuredPingMs reports the previous round trip, null before any pong.
 */
using System.Text.Json.Serialization;

namespace Braritro.Feed.Client.Messages
{
    public class PingMessage : Message
    {
        public const byte MessageType = 100;

        public PingMessage(string requestId, double? lastMeasuredPingMs)
        {
            RequestId = requestId;
            LastMeasuredPingMs = lastMeasuredPingMs;
        }

        [JsonInclude]
        public string RequestId { get; }

        [JsonInclude]
        public double? LastMeasuredPingMs { get; }

        public override byte GetMessageType() => MessageType;
    }
}
