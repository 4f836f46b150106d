/*
 * Reply to PingMessage; only a pong whose PingRequestId equals the latest ping's id updates the
 * measured round trip.
 */
using System.Text.Json.Serialization;

namespace Braritro.Feed.Client.Messages
{
    public class PongMessage : Message
    {
        public const byte MessageType = 110;

        public PongMessage(string pingRequestId)
        {
            PingRequestId = pingRequestId;
        }

        [JsonInclude]
        public string PingRequestId { get; }

        public override byte GetMessageType() => MessageType;
    }
}
