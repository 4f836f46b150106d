/*
 * Asks the server to start sending ticks for the listed codes; DorteBexTcpClient sends one code
 * per message, with the caller's InterProcess flag.
 */
using System.Text.Json.Serialization;

namespace Braritro.Feed.Client.Messages
{
    public class SubscribeMessage : Message
    {
        public const byte MessageType = 20;

        public SubscribeMessage(IReadOnlyList<string> codes, bool interProcess)
        {
            Codes = codes;
            InterProcess = interProcess;
        }

        [JsonInclude]
        public IReadOnlyList<string> Codes { get; }

        [JsonInclude]
        public bool InterProcess { get; }

        public override byte GetMessageType() => MessageType;
    }
}
