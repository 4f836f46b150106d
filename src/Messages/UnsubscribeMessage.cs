/*
 * Asks the server to stop ticks for the listed codes; DorteBexTcpClient sends one code per message
 * and only while authorized.
 */
using System.Text.Json.Serialization;

namespace Braritro.Feed.Client.Messages
{
    public class UnsubscribeMessage : Message
    {
        public const byte MessageType = 50;

        public UnsubscribeMessage(IReadOnlyList<string> codes)
        {
            Codes = codes;
        }

        [JsonInclude]
        public IReadOnlyList<string> Codes { get; }

        public override byte GetMessageType() => MessageType;
    }
}
