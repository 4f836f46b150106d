// Stand-in for the feed server, which cannot be had here: the settings of stubs/FeedServer.
using Braritro.Feed.Client.Dto;

namespace Braritro.Feed.Stubs
{
    /// <summary>
    /// The ports on 127.0.0.1, the accounts that may log in and each broker's symbol groups.
    /// </summary>
    public record FeedSettings(int HttpPort, int TcpPort, IReadOnlyList<FeedAccount> Accounts, IReadOnlyDictionary<string, IReadOnlyList<SymbolsGroupDto>> Brokers);

    public record FeedAccount(string Email, string Password, string BrokerCode);
}
