using ZENSANIA.DataTransfer.DTO.Common;
using ZENSANIA.DebugLauncher.Models;

namespace ZENSANIA.DebugLauncher.Interfaces;

/// <summary>
/// Service for interacting with GitHub Artifacts API
/// </summary>
public interface IGitHubArtifactsService
{
    /// <summary>
    /// Lists artifacts from the configured repository
    /// </summary>
    /// <returns>Result containing list of GitHub artifact version descriptors or error</returns>
    Task<Result<List<GitHubArtifactVersion>>> ListArtifactsAsync(
        GitHubSettings? repository = null);

    /// <summary>
    /// Downloads a GitHub artifact to a file
    /// </summary>
    /// <param name="artifactId">ID of the artifact to download</param>
    /// <param name="destinationFilePath">Full path to the destination file</param>
    /// <param name="progressCallback">Optional callback for progress updates (progress 0-100, message)</param>
    /// <returns>Result indicating success or failure</returns>
    Task<Result> DownloadArtifactToFileAsync(long artifactId, string destinationFilePath, Action<double, string>? progressCallback = null,
        GitHubSettings? repository = null);

    /// <summary>
    /// Lists GitHub release assets from the GitHub repository configured in a GitHub external server.
    /// </summary>
    /// <returns>Result containing list of GitHub release asset descriptors or error</returns>
    Task<Result<List<GitHubReleaseAssetVersion>>> ListReleaseAssetsAsync(
        GitHubSettings? repository = null);

    /// <summary>
    /// Downloads a GitHub release asset to a file
    /// </summary>
    /// <param name="releaseAssetId">GitHub release asset ID to download</param>
    /// <param name="destinationFilePath">Full path to the destination file</param>
    /// <param name="assetName">Release asset name used as cache key and download fallback</param>
    /// <param name="progressCallback">Optional callback for progress updates (progress 0-100, message)</param>
    /// <returns>Result indicating success or failure</returns>
    Task<Result> DownloadReleaseAssetToFileAsync(
        int releaseAssetId,
        string destinationFilePath,
        string? assetName = null,
        Action<double, string>? progressCallback = null,
        GitHubSettings? repository = null);
}
