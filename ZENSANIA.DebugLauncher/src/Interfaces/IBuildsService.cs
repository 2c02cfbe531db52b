using ZENSANIA.DataTransfer.DTO.Common;
using ZENSANIA.DebugLauncher.Models;

namespace ZENSANIA.DebugLauncher.Interfaces;

/// <summary>
/// Service for managing builds
/// </summary>
public interface IBuildsService
{
    /// <summary>
    /// Loads build versions from the local builds directory
    /// </summary>
    /// <returns>Result containing list of build versions or error</returns>
    Task<Result<List<RemoteVersion>>> LoadLocalBuildsAsync();

    /// <summary>
    /// Loads local version directories and the runnable build components they contain.
    /// </summary>
    /// <returns>Result containing list of local builds or error</returns>
    Task<Result<List<BuildConfiguration>>> LoadLocalVersionsAsync();

    /// <summary>
    /// Loads remote build versions from the configured GitHub repository without filtering out
    /// versions that already exist locally. Local presence is resolved lazily when needed.
    /// </summary>
    /// <returns>Result containing list of remote builds or error</returns>
    Task<Result<List<RemoteVersion>>> LoadRemoteBuildsAsync();

    /// <summary>
    /// Copies remote build to local builds directory. The remote item carries the source of its
    /// asset, so callers do not pass an external-settings display DTO across namespaces.
    /// </summary>
    /// <param name="buildVersion">Remote version containing its source artifact or release asset</param>
    /// <param name="configuration">Build configuration</param>
    /// <param name="progressCallback">Optional callback for progress updates (progress 0-100, message)</param>
    /// <returns>Result indicating success or failure</returns>
    Task<Result> CopyRemoteBuildToLocalAsync(BuildVersion buildVersion, BuildConfiguration configuration, Action<double, string>? progressCallback = null);

    /// <summary>
    /// Deletes a local build version directory
    /// </summary>
    /// <param name="buildVersion">Version to delete</param>
    /// <param name="configuration">Build configuration</param>
    /// <returns>Result indicating success or failure</returns>
    Task<Result> DeleteLocalVersionAsync(BuildVersion buildVersion, BuildConfiguration configuration);

    /// <summary>
    /// Gets the full path to the main launcher executable for a local build.
    /// </summary>
    /// <param name="buildVersion">Build version</param>
    /// <param name="configuration">Build configuration</param>
    /// <returns>Result containing full path to executable or error</returns>
    Result<string> GetLauncherExePath(BuildVersion buildVersion, BuildConfiguration configuration);

    /// <summary>
    /// Gets the full path to the LB executable for a build version and configuration.
    /// </summary>
    /// <param name="buildVersion">Build version</param>
    /// <param name="configuration">Build configuration</param>
    /// <returns>Result containing the full executable path or an error</returns>
    Result<string> GetLbExePath(BuildVersion buildVersion, BuildConfiguration configuration);

    /// <summary>
    /// Cleans up old version directories, keeping only those used by IB and IBs
    /// </summary>
    /// <param name="configuration">Build configuration</param>
    /// <returns>Result containing cleanup summary or error</returns>
    Task<Result<string>> CleanupOldVersionsAsync(BuildConfiguration configuration);

    /// <summary>
    /// Cleans up all build versions based on the specified criteria
    /// </summary>
    /// <param name="maxVersionsPerConfig">Maximum number of versions per configuration to keep</param>
    /// <param name="daysThreshold">Keep versions used within this many days</param>
    /// <param name="configurations">List of build configurations</param>
    /// <param name="progressCallback">Optional callback for progress updates</param>
    /// <returns>Result containing cleanup results or error</returns>
    Task<Result<CleanupResult>> CleanupAllBuildsAsync(
        int maxVersionsPerConfig,
        int daysThreshold,
        List<BuildConfiguration> configurations,
        Action<double, string>? progressCallback = null);

    /// <summary>
    /// Completely deletes all local build version directories.
    /// </summary>
    /// <param name="configurations">List of build configurations</param>
    /// <param name="progressCallback">Progress callback with progress percentage and message</param>
    /// <returns>Result containing cleanup results or error</returns>
    Task<Result<CleanupResult>> CleanupAllBuildsCompletelyAsync(
        List<BuildConfiguration> configurations,
        Action<double, string>? progressCallback = null);
}
