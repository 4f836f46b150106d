// Stand-in for the feed server, which cannot be had here: reads feed.json, then ticks and
// commands from standard input.
using System.Globalization;
using System.Text.Json;

namespace Braritro.Feed.Stubs
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var path = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "feed.json");
            var settings = JsonSerializer.Deserialize<FeedSettings>(File.ReadAllText(path), FeedServer.JsonOptions)!;
            using var server = new FeedServer(settings);
            Console.WriteLine($"Feed server on http://127.0.0.1:{settings.HttpPort} and tcp 127.0.0.1:{settings.TcpPort}; type CODE BID ASK, stats, or end the input to stop");

            string? line;
            while ((line = Console.ReadLine()) is not null)
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 1 && parts[0] == "stats")
                {
                    foreach (var stats in server.Stats()) Console.WriteLine(stats);
                }
                else if (parts.Length == 3
                    && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var bid)
                    && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var ask))
                {
                    server.SendTick(parts[0], bid, ask);
                }
                else if (parts.Length > 0)
                {
                    Console.WriteLine($"Malformed line, skipped: {line}");
                }
            }
        }
    }
}
