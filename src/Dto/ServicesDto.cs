/*
 * Read-only JSON object holding one Tcp integer, set only by its constructor.
 */
using System.Text.Json.Serialization;

namespace Braritro.Feed.Client.Dto;

public class ServicesDto
{
    [JsonInclude] public int Tcp { get; }

    public ServicesDto(int tcp)
    {
        Tcp = tcp;
    }
}
