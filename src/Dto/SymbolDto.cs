/*
 * Read-only JSON record for one symbol: its code, name, digit count and tick points, all fixed by
 * the single constructor, whose parameter names match the properties for deserialization.
 */
using System.Text.Json.Serialization;

namespace Braritro.Feed.Client.Dto;

public class SymbolDto
{
    [JsonInclude] public string Code { get; }
    [JsonInclude] public string Name { get; }
    [JsonInclude] public int Digits { get; }
    [JsonInclude] public int TickPoints { get; }

    public SymbolDto(string code, string name, int digits, int tickPoints)
    {
        Code = code;
        Name = name;
        Digits = digits;
        TickPoints = tickPoints;
    }
}
