/*
 * Callbacks a ClientConnection uses to hand over a batch of parsed messages and to report
 * disconnection.
 */
using Braritro.Feed.Client.Messages;

namespace Braritro.Feed.Client;

public interface IClientConnectionEventsReceiver
{
    void Received(ClientConnection sender, IReadOnlyList<Message> messages);
    void Disconnected(ClientConnection sender);
}
