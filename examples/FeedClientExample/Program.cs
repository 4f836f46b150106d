/*
 * Takes the server address, login and broker code from the command line, prints the library
 * version and the symbol groups the client fetches, then reads commands line by line until quit or
 * end of input. Ticks, connection changes and errors reach PrintingReceiver through calls the
 * client makes itself. The input loop only sends subscribe and unsubscribe requests and reads
 * State and PingMs.
 */
using Braritro.Feed.Client.Dto;
using Braritro.Feed.Client.Messages;

namespace Braritro.Feed.Client.Example
{
    /// <summary>
    /// Logs in to a feed server, prints its symbol groups, then subscribes, unsubscribes and pings
    /// as typed on standard input.
    /// </summary>
    public static class Program
    {
        private const string Commands = "Commands: subscribe CODE, unsubscribe CODE, ping, quit";

        public static async Task Main(string[] args)
        {
            // Exactly four arguments are required, in this order; any other count prints the usage
            // line and exits without connecting.
            if (args.Length != 4)
            {
                Console.WriteLine("Usage: FeedClientExample SERVER_ADDRESS EMAIL PASSWORD BROKER_CODE");
                return;
            }

            Console.WriteLine($"Library version {new VersionDto(typeof(DorteBexTcpClient).Assembly).Version}");
            // The final true is the value the tests pass as allowReconnect; with it, a dropped
            // connection is expected to report Disconnected and then Connected again.
            var client = new DorteBexTcpClient(args[0], args[1], args[2], args[3], new PrintingReceiver(), true);

            foreach (var group in await client.GetSymbolGroupsAsync())
            {
                // For example, EURUSD named Euro with 5 digits and 1 tick point prints as "EURUSD
                // (Euro, 5 digits, 1 tick points)".
                var symbols = group.Symbols.Select(x => $"{x.Code} ({x.Name}, {x.Digits} digits, {x.TickPoints} tick points)");
                Console.WriteLine($"Group {group.Code} {group.Name}: {string.Join(", ", symbols)}");
            }
            Console.WriteLine(Commands);

            string? line;
            while ((line = Console.ReadLine()) is not null)
            {
                // Removing empty entries lets extra spaces pass, but commands are case-sensitive,
                // and a blank line falls through to the else branch and reprints the command list.
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2 && parts[0] == "subscribe")
                {
                    client.Subscribe(parts[1], false);
                }
                else if (parts.Length == 2 && parts[0] == "unsubscribe")
                {
                    client.Unsubscribe(parts[1]);
                }
                else if (parts.Length == 1 && parts[0] == "ping")
                {
                    // This sends nothing; it prints the last measured PingMs, which the tests
                    // expect to become non-null within seconds of connecting.
                    Console.WriteLine($"State {client.State}, PingMs {client.PingMs}");
                }
                else if (parts.Length == 1 && parts[0] == "quit")
                {
                    break;
                }
                else
                {
                    Console.WriteLine(Commands);
                }
            }

            // Reached both on quit and at end of input, so the client is disposed either way.
            client.Dispose();
        }

        private class PrintingReceiver : IWPFeedTcpClientEventsReceiver
        {
            public void Connected() => Console.WriteLine("Connected");

            /// <summary>
            /// Uses the invariant culture so prices print with a dot whatever the locale; a zero
            /// price arrives as null and prints as nothing, and StampNs is nanoseconds since 1970.
            /// </summary>
            public void Tick(TickMessage tick) => Console.WriteLine(FormattableString.Invariant($"{tick.Code} {tick.Bid} {tick.Ask} {tick.StampNs}"));

            public void Error(string message) => Console.WriteLine(message);

            public void Disconnected() => Console.WriteLine("Disconnected");
        }
    }
}
