/*
 * Server reply to LoginMessage; DorteBexTcpClient accepts only LoginResults.Success and reports
 * any other value as a login error.
 */
using System.Text.Json.Serialization;

namespace Braritro.Feed.Client.Messages
{
    public class LoginResultMessage : Message
    {
        public const byte MessageType = 11;

        public LoginResultMessage(LoginResults result)
        {
            Result = result;
        }

        [JsonInclude]
        public LoginResults Result { get; }

        public override byte GetMessageType() => MessageType;
    }
}
