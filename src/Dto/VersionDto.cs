/*
 * Version description for JSON, built either from explicit numbers or from an assembly's version;
 * Fill sets the three numbers and the dotted Version string together, so they always agree.
 */
using System.Reflection;
using System.Text.Json.Serialization;

namespace Braritro.Feed.Client.Dto;

public class VersionDto
{
    [JsonInclude]
    public string? Version { get; protected set; }
    [JsonInclude]
    public int Major { get; protected set; }
    [JsonInclude]
    public int Minor { get; protected set; }
    [JsonInclude]
    public int Build { get; protected set; }

    [JsonConstructor]
    public VersionDto(int major, int minor, int build)
    {
        Fill(major, minor, build);
    }

    public VersionDto(Assembly assembly)
    {
        Version? version = assembly.GetName().Version;
        // If the assembly reports no version, Fill is skipped: the numbers stay 0 and Version
        // stays null.
        if (version != null)
            Fill(version.Major, version.Minor, version.Build);
    }

    private void Fill(int major, int minor, int build)
    {
        Major = major;
        Minor = minor;
        Build = build;

        Version = $"{Major}.{Minor}.{Build}";
    }
}
