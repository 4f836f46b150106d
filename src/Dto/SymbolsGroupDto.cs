/*
 * Read-only JSON objects for symbols arranged in named groups: SymbolsGroupsDto holds the list of
 * groups, and each SymbolsGroupDto holds its code, name and own list of SymbolDto entries.
 */
using System.Text.Json.Serialization;

namespace Braritro.Feed.Client.Dto;

public class SymbolsGroupDto
{
    [JsonInclude] public string Code { get; }
    [JsonInclude] public string Name { get; }
    [JsonInclude] public IReadOnlyList<SymbolDto> Symbols { get; }

    public SymbolsGroupDto(string code, string name, IReadOnlyList<SymbolDto> symbols)
    {
        Code = code;
        Name = name;
        Symbols = symbols;
    }
}

public class SymbolsGroupsDto
{
    [JsonInclude] public IReadOnlyList<SymbolsGroupDto> SymbolsGroups { get; }

    public SymbolsGroupsDto(IReadOnlyList<SymbolsGroupDto> symbolsGroups)
    {
        SymbolsGroups = symbolsGroups;
    }
}
