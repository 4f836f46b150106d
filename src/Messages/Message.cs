/*
 * Common base for feed messages, each identifying itself with a type byte.
 */
namespace Braritro.Feed.Client.Messages
{
    public abstract class Message
    {
        public abstract byte GetMessageType();
    }
}
