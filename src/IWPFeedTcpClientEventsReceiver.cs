/*
 * Callbacks for a feed TCP client: connected, each tick, error text and disconnected.
 */
using Braritro.Feed.Client.Messages;

namespace Braritro.Feed.Client;

public interface IWPFeedTcpClientEventsReceiver
{
    void Connected();
    void Tick(TickMessage tick);
    void Error(string message);
    void Disconnected();
}
