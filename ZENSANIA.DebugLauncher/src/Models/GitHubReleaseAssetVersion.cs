/*
 * Holds metadata for one GitHub release asset: its name, identifier, creation time, release name
 * and tag, and size in bytes.
 */
namespace ZENSANIA.DebugLauncher.Models;

public class GitHubReleaseAssetVersion
{
    public string AssetName { get; set; } = string.Empty;

    public int ReleaseAssetId { get; set; }

    public DateTime CreatedAt { get; set; }

    public string? ReleaseName { get; set; }

    public string? ReleaseTagName { get; set; }

    public int SizeInBytes { get; set; }
}
