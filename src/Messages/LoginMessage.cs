/*
 * Login request sent as soon as the connection opens, carrying the credentials and broker code;
 * JsonInclude marks the get-only properties for System.Text.Json serialization.
 */
using System.Text.Json.Serialization;

namespace Braritro.Feed.Client.Messages
{
    public class LoginMessage : Message
    {
        public const byte MessageType = 10;

        public LoginMessage(string email, string password, string brokerCode)
        {
            EMail = email;
            Password = password;
            BrokerCode = brokerCode;
        }

        [JsonInclude]
        public string EMail { get; }

        [JsonInclude]
        public string Password { get; }

        [JsonInclude]
        public string BrokerCode { get; }

        public override byte GetMessageType() => MessageType;
    }
}
