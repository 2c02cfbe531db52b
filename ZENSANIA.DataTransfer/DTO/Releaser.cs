using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZENSANIA.DataTransfer.DTO.Releaser;

/// <summary>Metadata of one build, kept in its BuildInfo.json.</summary>
public class BuildInfo
{
    public string? Name { get; set; }

    public string? Version { get; set; }

    public string? ReleaserConfiguration { get; set; }

    public string? WindowsUser { get; set; }

    public string? WorkstationName { get; set; }

    public DateTime? Created { get; set; }

    public List<FileInfo>? Files { get; set; }

    public List<NugetPackageVersion>? NugetPackageVersions { get; set; }
}

/// <summary>A file entry of a build; its data is kept as it was read.</summary>
public class FileInfo
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Data { get; set; }
}

/// <summary>A NuGet package entry of a build; its data is kept as it was read.</summary>
public class NugetPackageVersion
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Data { get; set; }
}

/// <summary>A dotted numeric version of two to four parts, e.g. "3.12.4".</summary>
public class ModuleVersion
{
    private readonly int[] _parts;

    public ModuleVersion(string version)
    {
        var parts = (version ?? throw new ArgumentNullException(nameof(version))).Trim().Split('.');
        if (parts.Length is < 2 or > 4)
        {
            throw new FormatException($"'{version}' must have two to four dotted parts.");
        }

        _parts = parts.Select(part => part.Length > 0 && part.All(char.IsAsciiDigit) && part.Length <= 4
            ? int.Parse(part)
            : throw new FormatException($"'{version}' has a part that is not a number of up to four digits.")).ToArray();
    }

    /// <summary>
    /// Packs the parts into one int that keeps their order, two decimal digits per part after the
    /// major (major*1000000 + minor*10000 + build*100 + revision, each capped at 99). The licence
    /// server's own encoding is not visible in this code; this one is an assumption.
    /// </summary>
    public int ToEspVersionInt()
    {
        var value = _parts[0];
        for (var i = 1; i < 4; i++)
        {
            value = value * 100 + Math.Min(i < _parts.Length ? _parts[i] : 0, 99);
        }
        return value;
    }

    public override string ToString() => string.Join('.', _parts);
}
