/*
 * Manages locally cached builds: it lists remote builds from a network share and from GitHub
 * pull-request artifacts and release assets, copies one into the local data folder, reloads cached
 * configurations, and prunes or deletes cached versions. Under the expanded LocalDataPath setting,
 * each configuration folder holds a Configuration.json and timestamp-named version folders, each
 * with a BuildInfo.json. CopyRemoteBuildToLocalAsync drives the main flow: it downloads or
 * extracts by source, writes Configuration.json, applies Desktop licence and CustomerId changes
 * and default local settings, moves Web staging into place, updates the models, then prunes. The
 * loaders rebuild those models from the same files.
 */
using ZENSANIA.DataTransfer.DTO.Common;
using ZENSANIA.DebugLauncher.Helpers;
using ZENSANIA.DebugLauncher.Interfaces;
using ZENSANIA.DebugLauncher.Models;
using ZENSANIA.DebugLauncher;
using ZENSANIA.FileManagementHelper;
using ZENSANIA.FileManagementHelper.Model;
using ZENSANIA.SerializeHelper.Serializers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Wpf.Ui.Controls;
using DataTransferDto = ZENSANIA.DataTransfer.DTO.Releaser;
using ModelFileInfo = ZENSANIA.DataTransfer.DTO.Releaser.FileInfo;
using System.Text.RegularExpressions;

namespace ZENSANIA.DebugLauncher.Services
{
    /// <summary>
    /// Holds no per-call state of its own. Besides the four injected services it keeps only two
    /// fixed arrays used for zip probing, and it reads settings afresh on each call, so a changed
    /// LocalDataPath or version limit applies on the next call. The BuildConfiguration and
    /// BuildVersion objects passed in are changed in place by the copy and delete methods.
    /// </summary>
    public class BuildsService : IBuildsService
    {
        /// <summary>
        /// Prunes one configuration down to the newest MaxVersionsPerConfiguration local versions.
        /// The work runs synchronously on the caller's thread and is then wrapped with
        /// Task.FromResult, so awaiting it adds no asynchrony. CopyRemoteBuildToLocalAsync calls it
        /// last, after registering the new version, and the configuration's BuildVersions list and
        /// IsLocal flag are updated in place.
        /// </summary>
        public Task<Result<string>> CleanupOldVersionsAsync(BuildConfiguration configuration)
        {
            try
            {
                // The check runs before any deletion, so a null list leaves the disk untouched.
                if (configuration?.BuildVersions == null)
                {
                    // A null configuration or list gives an Error result instead of an exception.
                    return Task.FromResult<Result<string>>(new Error<string>("Configuration or build versions is null"));
                }

                // Read on each call. For example, with a limit of 3 and five local versions, the
                // two oldest are chosen for deletion.
                var maxVersions = _settingsService.Settings.MaxVersionsPerConfiguration;
                
                // Get all local versions ordered by date (newest first)
                var localVersions = configuration.BuildVersions
                    .Where(v => v.IsLocal && !string.IsNullOrEmpty(v.LocalPath))
                    .OrderByDescending(v => v.BuildInfo?.Created ?? DateTime.MinValue)
                    .ToList();

                // With a limit of zero, every local version is deleted unless there are none. A
                // negative limit makes Skip return all versions, with the same effect.
                if (localVersions.Count <= maxVersions)
                {
                    // This is a success result, so callers can tell it apart from an actual
                    // cleanup only by the message text.
                    return Task.FromResult<Result<string>>(new Result<string>("No cleanup needed"));
                }

                // Keep the newest maxVersions, delete the rest
                var versionsToDelete = localVersions.Skip(maxVersions).ToList();
                // Counts only folders that were found and removed, so it can be lower than the
                // number of versions chosen.
                int deletedCount = 0;

                // The loop walks versionsToDelete, which is a separate list, so removing entries
                // from configuration.BuildVersions inside it does not disturb the enumeration.
                foreach (var version in versionsToDelete)
                {
                    try
                    {
                        if (Directory.Exists(version.LocalPath))
                        {
                            Directory.Delete(version.LocalPath, recursive: true);
                            // A version is removed from the list only when its folder existed and
                            // was deleted. Versions whose folder is already gone, or whose delete
                            // failed, stay listed.
                            configuration.BuildVersions.Remove(version);
                            deletedCount++;
                        }
                    }
                    catch
                    {
                        // Continue with next version if this one fails
                    }
                }

                // Update IsLocal status
                configuration.IsLocal = configuration.BuildVersions.Any(x => x.IsLocal);

                // Reported as success even when some deletions failed, because those failures are
                // swallowed inside the loop.
                return Task.FromResult<Result<string>>(new Result<string>($"Cleaned up {deletedCount} old versions"));
            }
            catch (Exception exception)
            {
                // Exceptions outside the per-version loop, for example from reading settings or
                // from sorting, end up here as an Error result.
                return Task.FromResult<Result<string>>(new Error<string>(exception, false));
            }
        }
        /// <summary>
        /// Used only to deploy default appsettings.local.json profiles into a freshly copied
        /// version.
        /// </summary>
        private readonly IAppSettingsLocalService _appSettingsLocalService;
        /// <summary>
        /// Used only by the licence step, for the login and the licence generation.
        /// </summary>
        private readonly IEspApiService _espApiService;
        /// <summary>
        /// Lists GitHub artifacts and release assets and downloads them to files in the temp
        /// folder.
        /// </summary>
        private readonly IGitHubArtifactsService _gitHubArtifactsService;
        /// <summary>
        /// Source of every path, limit, timeout and feature switch. It is read on each use rather
        /// than cached here.
        /// </summary>
        private readonly ISettingsService _settingsService;
        /// <summary>
        /// Extra zip file names tried during network probing, after "&lt;configuration&gt;.zip", in
        /// each probe directory.
        /// </summary>
        private readonly string[] _additionalZipFilenames = { "LeegooBuilderG3-Main.zip" };
        /// <summary>
        /// Probe directories in the order they are tried. The empty entry stands for the version
        /// root itself.
        /// </summary>
        private readonly string[] _probingDirectories = { "AnyCPU", "x64", "" };

        public BuildsService(
            ISettingsService settingsService,
            IAppSettingsLocalService appSettingsLocalService,
            IEspApiService espApiService,
            IGitHubArtifactsService gitHubArtifactsService)
        {
            // Every dependency is required, and a missing one fails at construction time instead
            // of on first use.
            _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
            _appSettingsLocalService =
                appSettingsLocalService ?? throw new ArgumentNullException(nameof(appSettingsLocalService));
            _espApiService = espApiService ?? throw new ArgumentNullException(nameof(espApiService));
            _gitHubArtifactsService =
                gitHubArtifactsService ?? throw new ArgumentNullException(nameof(gitHubArtifactsService));
        }

        /// <summary>
        /// Copies one remote build into the local cache and registers it on the passed models.
        /// Progress is reported on a 0–100 scale: the source-specific copy takes about 10–85, the
        /// settings and licence steps 90–99, and 100 marks the end. Failures come back as a Result
        /// rather than an exception. IsLocal, LocalPath and the configuration's IsLocal and Path
        /// are set only after every copy step has succeeded.
        /// </summary>
        public async Task<Result> CopyRemoteBuildToLocalAsync(
            BuildVersion buildVersion,
            BuildConfiguration configuration,
            Action<double, string> progressCallback = null)
        {
            // Stays null for Desktop builds. For Web it also tells the finally block whether a
            // staging folder still needs removing.
            string stagingPath = null;
            try
            {
                if (buildVersion?.BuildInfo == null)
                {
                    return new Error("Build version or build info is null");
                }

                // The category is required here even though the Web folder name does not use it.
                if (configuration?.BuildCategory == null)
                {
                    return new Error("Configuration or build category is null");
                }

                // Environment references in the setting, such as %LOCALAPPDATA%, are expanded
                // before any path is built.
                var localDataPath = Environment.ExpandEnvironmentVariables(_settingsService.Settings.LocalDataPath);
                // The version folder is named from the build's creation time, for example
                // "20240131-142500" style digits. Builds without a Created value all map to
                // "Unknown" and so share one folder.
                var date = buildVersion.BuildInfo.Created?.ToString("yyyyMMdd-HHmmss") ?? "Unknown";
                // Web and Desktop builds use different folder naming, chosen in
                // GetConfigurationDirectoryPath.
                var configurationDirectory =
                    GetConfigurationDirectoryPath(localDataPath, buildVersion, configuration);
                // Built from the configuration before any of its fields are changed below. This
                // snapshot is what Configuration.json will contain.
                var persistedConfiguration =
                    CreatePersistedLocalConfiguration(buildVersion, configuration, configurationDirectory);

                if (string.IsNullOrWhiteSpace(localDataPath))
                {
                    return new Error("Local data path is empty.");
                }

                try
                {
                    // Creating a folder that already exists does no harm, so this also covers the
                    // normal case where the data path is already there.
                    Directory.CreateDirectory(localDataPath);
                }
                catch (Exception creationException)
                {
                    return new Error(
                        $"Failed to create local data path '{localDataPath}': {creationException.Message}");
                }

                // All versions of one configuration sit side by side in its configuration folder,
                // one subfolder per creation time. Two builds created in the same second map to
                // the same folder.
                var finalDestinationPath = Path.Combine(configurationDirectory, date);
                // A Web version already present is refused rather than overwritten. The Desktop
                // path below instead deletes and recreates an existing version folder.
                if (configuration.Product == BuildProduct.Web && Directory.Exists(finalDestinationPath))
                {
                    return new Error(
                        "This Web build is already cached. Refresh the available instances to use it.");
                }

                if (configuration.Product == BuildProduct.Web)
                {
                    // The staging folder sits under the local data path, not the system temp
                    // folder, which keeps it on the same volume as the final folder.
                    // Directory.Move needs that. The "N" Guid format gives a 32-character hex name
                    // without hyphens.
                    stagingPath = Path.Combine(localDataPath, ".downloads", Guid.NewGuid().ToString("N"));
                }

                // Every copy step below writes to this path: the staging folder for Web and the
                // final version folder for Desktop.
                var destinationPath = stagingPath ?? finalDestinationPath;

                progressCallback?.Invoke(5, "Creating destination directory...");

                // Delete destination if exists
                if (Directory.Exists(destinationPath))
                {
                    // For Desktop this wipes any earlier copy of the same version folder, so
                    // extraction starts empty. For Web it only affects the fresh staging folder.
                    Directory.Delete(destinationPath, recursive: true);
                }

                // The folder is created empty so the extractors and copy helpers can write into
                // it.
                Directory.CreateDirectory(destinationPath);

                progressCallback?.Invoke(10, "Preparing to extract zip file...");

                // A GitHubSourceType of None means the build lives on the network share. The
                // network path needs a configuration name to guess the zip file name, so a null
                // name falls back to "Unknown", which makes "Unknown.zip" the first guess.
                var copyResult = buildVersion.GitHubSourceType != GitHubRemoteSourceType.None
                    ? await CopyGitHubRemoteBuildToLocalAsync(
                        buildVersion,
                        configuration,
                        destinationPath,
                        progressCallback)
                    : await CopyNetworkBuildToLocalAsync(buildVersion, configuration.Name ?? "Unknown", destinationPath,
                        progressCallback);

                if (!copyResult.Successful)
                {
                    // The copy error is passed back unchanged. For Web, the finally block then
                    // removes the staging folder.
                    return copyResult;
                }

                if (configuration.Product == BuildProduct.Web)
                {
                    // Both the API and the frontend parts must give start information from
                    // WebBuildLayout.CreateStartInfoAsync, run against the staging folder. The
                    // first failure ends the call before Configuration.json is written.
                    foreach (var profileType in new[]
                             {
                                 AppSettingsProfileType.WebApi,
                                 AppSettingsProfileType.WebFrontend
                             })
                    {
                        var startInfoResult =
                            await WebBuildLayout.CreateStartInfoAsync(destinationPath, profileType);
                        if (!startInfoResult.Successful)
                        {
                            return new Error(startInfoResult);
                        }
                    }
                }

                progressCallback?.Invoke(90, "Creating configuration file...");

                // Create local Configuration.json file
                var configFilePath = Path.Combine(configurationDirectory, "Configuration.json");
                // For Web builds the version folder is still in staging, so the configuration
                // folder may not exist yet when Configuration.json is written.
                Directory.CreateDirectory(configurationDirectory);

                // The snapshot taken at the start is written, not the live configuration object.
                // LoadLocalVersionsAsync later reads this file back and rediscovers the versions
                // from the folders beside it.
                var serializeResult =
                    await JsonSerializer.SerializeToFileAsync(persistedConfiguration, configFilePath);
                if (!serializeResult.Successful)
                {
                    return new Error($"Failed to serialize configuration: {serializeResult.ShortMessage}");
                }

                // These two steps run only for Desktop, the licence first and then the CustomerId.
                // Neither can fail the copy: their errors are shown in dialogs and the copy
                // carries on.
                if (configuration.Product == BuildProduct.Desktop)
                {
                    await TryDownloadLicenseAsync(buildVersion, configuration, destinationPath, progressCallback);
                }

                if (configuration.Product == BuildProduct.Desktop)
                {
                    await TryAddCustomerIdToAppSettingsAsync(configuration, destinationPath, progressCallback);
                }

                // Runs for both products. For Web it writes into the staging folder, so the
                // deployed settings travel with the move below.
                await TryDeployDefaultAppSettingsLocalAsync(destinationPath, configuration.Product, progressCallback);

                // Only Web builds use a staging folder. It is moved into its final place only
                // after extraction, start-info checks and settings deployment have all succeeded,
                // so a half-built Web version never appears under its final name. Nulling
                // stagingPath keeps the finally block from deleting the moved folder.
                if (stagingPath != null)
                {
                    // Directory.Move throws when the target already exists. Such a throw is caught
                    // below, and the finally block then removes the staging folder.
                    Directory.Move(stagingPath, finalDestinationPath);
                    stagingPath = null;
                    destinationPath = finalDestinationPath;
                }

                progressCallback?.Invoke(100, "Copy completed successfully!");

                // Update the build version's local path
                buildVersion.IsLocal = true;
                // This is set after the move, so for Web it points at the final folder and not the
                // deleted staging path.
                buildVersion.LocalPath = destinationPath;
                configuration.IsLocal = true;
                // Path now points at the configuration folder, which the cleanup methods prefer
                // when they locate it.
                configuration.Path = configurationDirectory;

                // Pruning runs after the new version is registered. The new version is ranked by
                // its Created date like any other, so a download older than the newest
                // MaxVersionsPerConfiguration local versions is deleted again here.
                var cleanupResult = await CleanupOldVersionsAsync(configuration);
                if (!cleanupResult.Successful)
                {
                    // A failing cleanup turns the whole call into a failure, although the new
                    // version is already copied and registered.
                    return new Result(cleanupResult);
                }

                return new Ok();
            }
            catch (Exception exception)
            {
                return new Error(exception);
            }
            finally
            {
                // stagingPath is still set here only when a Web copy ended before the move, either
                // by an early return or by an exception.
                if (stagingPath != null)
                {
                    try
                    {
                        if (Directory.Exists(stagingPath))
                        {
                            Directory.Delete(stagingPath, true);
                        }
                    }
                    catch
                    {
                        // Ignore cleanup errors for staging path.
                    }
                }
            }
        }

        /// <summary>
        /// Prunes all given configurations by age and by count in one pass. Failures for single
        /// versions or configurations are collected in result.Errors instead of ending the run. The
        /// returned result is a success unless something outside those inner handlers throws.
        /// </summary>
        public Task<Result<CleanupResult>> CleanupAllBuildsAsync(
            int maxVersionsPerConfig,
            int daysThreshold,
            List<BuildConfiguration> configurations,
            Action<double, string> progressCallback = null)
        {
            // The whole pass runs on a thread-pool thread, so the configurations and their
            // BuildVersions lists are changed off the UI thread.
            return Task.Run(() =>
            {
                try
                {
                    var result = new CleanupResult();
                    // Local time is used here. With daysThreshold 30, anything created more than
                    // 30 days before now is deleted.
                    var cutoffDate = DateTime.Now.AddDays(-daysThreshold);

                    progressCallback?.Invoke(0, "Starting cleanup process...");

                    // Configurations are processed one after another, in list order.
                    for (int i = 0; i < configurations.Count; i++)
                    {
                        var configuration = configurations[i];
                        // Counted even when the configuration is skipped below for having no list
                        // or no local versions.
                        result.ConfigurationsProcessed++;

                        // Per-configuration progress is scaled into 0–90 so the final 100 stays
                        // for completion. For example, with 4 configurations, the second reports
                        // (2/4)·100·0.9 = 45.
                        double overallProgress = ((i + 1) / (double)configurations.Count) * 100;
                        progressCallback?.Invoke(overallProgress * 0.9, $"Processing {configuration.Name}...");

                        try
                        {
                            if (configuration?.BuildVersions == null)
                            {
                                result.Errors.Add($"Configuration '{configuration?.Name ?? "Unknown"}' has no build versions");
                                continue;
                            }

                            // Get all local versions ordered by date (newest first)
                            var localVersions = configuration.BuildVersions
                                .Where(v => v.IsLocal && !string.IsNullOrEmpty(v.LocalPath))
                                .OrderByDescending(v => v.BuildInfo?.Created ?? DateTime.MinValue)
                                .ToList();

                            // With nothing local, the folder cleanup further down is skipped for
                            // this configuration as well.
                            if (localVersions.Count == 0)
                            {
                                continue;
                            }

                            // Determine which versions to delete
                            // Delete versions that are:
                            // 1. Older than daysThreshold days, OR
                            // 2. Beyond the maxVersionsPerConfig (keeping newest ones)
                            var versionsToDelete = new List<BuildVersion>();

                            // Both rules are checked for each version, and either one is enough
                            // for deletion. For example, with daysThreshold 30 and a limit of 3,
                            // the three newest survive only if none of them is more than 30 days
                            // old.
                            for (int j = 0; j < localVersions.Count; j++)
                            {
                                var version = localVersions[j];
                                // A version without a Created date counts as DateTime.MinValue and
                                // is therefore always older than the cutoff.
                                bool isTooOld = (version.BuildInfo?.Created ?? DateTime.MinValue) < cutoffDate;
                                // Index j is the rank in newest-first order. For example, with
                                // maxVersionsPerConfig 3, indexes 3 and above are deleted whatever
                                // their age.
                                bool isBeyondLimit = j >= maxVersionsPerConfig;

                                if (isTooOld || isBeyondLimit)
                                {
                                    versionsToDelete.Add(version);
                                }
                            }

                            // Delete the identified versions
                            foreach (var version in versionsToDelete)
                            {
                                try
                                {
                                    // A version whose folder is already gone is not deleted,
                                    // counted or reported, and it stays in BuildVersions.
                                    if (Directory.Exists(version.LocalPath))
                                    {
                                        var dirInfo = new DirectoryInfo(version.LocalPath);
                                        // The size is measured before deletion, because it cannot
                                        // be read afterwards. Only files count, so empty folders
                                        // add nothing to SpaceFreedBytes.
                                        long sizeBytes = dirInfo.EnumerateFiles("*", SearchOption.AllDirectories)
                                            .Sum(file => file.Length);

                                        Directory.Delete(version.LocalPath, recursive: true);
                                        // The version is removed from the list only after its
                                        // folder was deleted, so a failed delete leaves it
                                        // registered.
                                        configuration.BuildVersions.Remove(version);

                                        result.VersionsDeleted++;
                                        // The size was measured before deletion. If that
                                        // measurement throws, the version is reported as failed
                                        // and its folder is left alone.
                                        result.SpaceFreedBytes += sizeBytes;
                                    }
                                }
                                catch (Exception deleteException)
                                {
                                    result.Errors.Add($"Failed to delete version '{version.BuildInfo?.Name}' from '{configuration.Name}': {deleteException.Message}");
                                }
                            }

                            // Update configuration local status
                            configuration.IsLocal = configuration.BuildVersions.Any(x => x.IsLocal);

                            // If configuration has no more local versions, delete the folder
                            if (!configuration.IsLocal)
                            {
                                try
                                {
                                    // Read inside the loop, once for each configuration that has
                                    // become empty.
                                    var localDataPath = Environment.ExpandEnvironmentVariables(_settingsService.Settings.LocalDataPath);
                                    var category = configuration.BuildCategory?.Name ?? "Unknown";
                                    var configName = configuration.Name ?? "Unknown";
                                    // The recorded Path is preferred. Otherwise the folder name is
                                    // rebuilt as "<category>-<name>" with each part sanitised.
                                    // This matches the Desktop naming in
                                    // GetConfigurationDirectoryPath, but not the "GitHub-lb-web-…"
                                    // Web naming.
                                    var configPath = !string.IsNullOrWhiteSpace(configuration.Path) &&
                                                     Directory.Exists(configuration.Path)
                                        ? configuration.Path
                                        : Path.Combine(
                                            localDataPath,
                                            $"{SanitizePathSegment(category)}-{SanitizePathSegment(configName)}");

                                    if (Directory.Exists(configPath))
                                    {
                                        var configFile = Path.Combine(configPath, "Configuration.json");
                                        if (File.Exists(configFile))
                                        {
                                            File.Delete(configFile);
                                        }

                                        // Only Configuration.json is removed. The folder itself is
                                        // deleted non-recursively and only when nothing else is
                                        // left in it.
                                        if (!Directory.EnumerateFileSystemEntries(configPath).Any())
                                        {
                                            Directory.Delete(configPath, recursive: false);
                                        }
                                    }
                                }
                                catch (Exception configCleanupException)
                                {
                                    // The configuration's IsLocal is already false at this point.
                                    // Only the tidying of its folder failed.
                                    result.Errors.Add($"Failed to cleanup configuration folder for '{configuration.Name}': {configCleanupException.Message}");
                                }
                            }
                        }
                        catch (Exception configException)
                        {
                            // Any other failure for this configuration is recorded, and the next
                            // configuration is still processed.
                            result.Errors.Add($"Error processing configuration '{configuration.Name}': {configException.Message}");
                        }
                    }

                    progressCallback?.Invoke(100, "Cleanup completed!");
                    // Success is reported even when Errors is not empty, so callers must read
                    // CleanupResult.Errors.
                    return new Result<CleanupResult>(result);
                }
                catch (Exception exception)
                {
                    return new Error<CleanupResult>(exception, false);
                }
            });
        }

        /// <summary>
        /// Deletes every local version of every given configuration, then tidies each configuration
        /// folder. It follows the same structure, progress scale and error collection as
        /// CleanupAllBuildsAsync, but without age or count rules.
        /// </summary>
        public Task<Result<CleanupResult>> CleanupAllBuildsCompletelyAsync(
            List<BuildConfiguration> configurations,
            Action<double, string> progressCallback = null)
        {
            return Task.Run(() =>
            {
                try
                {
                    var result = new CleanupResult();

                    progressCallback?.Invoke(0, "Starting complete cleanup...");

                    for (int i = 0; i < configurations.Count; i++)
                    {
                        var configuration = configurations[i];
                        result.ConfigurationsProcessed++;

                        // Same 0–90 scaling as in CleanupAllBuildsAsync, with 100 kept for
                        // completion.
                        double overallProgress = ((i + 1) / (double)configurations.Count) * 100;
                        progressCallback?.Invoke(overallProgress * 0.9, $"Deleting all versions of {configuration.Name}...");

                        try
                        {
                            if (configuration?.BuildVersions == null)
                            {
                                result.Errors.Add($"Configuration '{configuration?.Name ?? "Unknown"}' has no build versions");
                                continue;
                            }

                            // No ordering is needed here, because every local version is deleted.
                            var localVersions = configuration.BuildVersions
                                .Where(v => v.IsLocal && !string.IsNullOrEmpty(v.LocalPath))
                                .ToList();

                            // Delete every local version of this configuration
                            foreach (var version in localVersions)
                            {
                                try
                                {
                                    // As in the pruning pass, a missing folder is skipped silently
                                    // and its version stays listed.
                                    if (Directory.Exists(version.LocalPath))
                                    {
                                        var dirInfo = new DirectoryInfo(version.LocalPath);
                                        long sizeBytes = dirInfo.EnumerateFiles("*", SearchOption.AllDirectories)
                                            .Sum(file => file.Length);

                                        Directory.Delete(version.LocalPath, recursive: true);
                                        configuration.BuildVersions.Remove(version);

                                        result.VersionsDeleted++;
                                        result.SpaceFreedBytes += sizeBytes;
                                    }
                                }
                                catch (Exception deleteException)
                                {
                                    result.Errors.Add($"Failed to delete version '{version.BuildInfo?.Name}' from '{configuration.Name}': {deleteException.Message}");
                                }
                            }

                            // This is set to false regardless of whether every version folder was
                            // actually deleted. Failures only show up in result.Errors.
                            configuration.IsLocal = false;

                            try
                            {
                                // The configuration folder is located as in CleanupAllBuildsAsync:
                                // the recorded Path first, then a rebuilt Desktop-style name.
                                var localDataPath = Environment.ExpandEnvironmentVariables(_settingsService.Settings.LocalDataPath);
                                var category = configuration.BuildCategory?.Name ?? "Unknown";
                                var configName = configuration.Name ?? "Unknown";
                                var configPath = !string.IsNullOrWhiteSpace(configuration.Path) &&
                                                 Directory.Exists(configuration.Path)
                                    ? configuration.Path
                                    : Path.Combine(
                                        localDataPath,
                                        $"{SanitizePathSegment(category)}-{SanitizePathSegment(configName)}");

                                if (Directory.Exists(configPath))
                                {
                                    var configFile = Path.Combine(configPath, "Configuration.json");
                                    if (File.Exists(configFile))
                                    {
                                        File.Delete(configFile);
                                    }

                                    // Only an empty folder is deleted, so any version folder that
                                    // failed to delete keeps the configuration folder in place.
                                    if (!Directory.EnumerateFileSystemEntries(configPath).Any())
                                    {
                                        Directory.Delete(configPath, recursive: false);
                                    }
                                }
                            }
                            catch (Exception configCleanupException)
                            {
                                result.Errors.Add($"Failed to cleanup configuration folder for '{configuration.Name}': {configCleanupException.Message}");
                            }
                        }
                        catch (Exception configException)
                        {
                            result.Errors.Add($"Error processing configuration '{configuration.Name}': {configException.Message}");
                        }
                    }

                    progressCallback?.Invoke(100, "Complete cleanup finished!");
                    // Returned as success whatever Errors holds.
                    return new Result<CleanupResult>(result);
                }
                catch (Exception exception)
                {
                    return new Error<CleanupResult>(exception, false);
                }
            });
        }

        /// <summary>
        /// Deletes one cached version and, when it was the last local one, its configuration
        /// folder. Unlike the bulk cleanups it is strict: a non-local version, an empty LocalPath
        /// or a missing folder is reported as an error, and nothing is changed.
        /// </summary>
        public Task<Result> DeleteLocalVersionAsync(BuildVersion buildVersion, BuildConfiguration configuration)
        {
            try
            {
                if (buildVersion?.BuildInfo == null)
                {
                    return Task.FromResult<Result>(new Error("Build version or build info is null"));
                }

                if (configuration?.BuildCategory == null)
                {
                    return Task.FromResult<Result>(new Error("Configuration or build category is null"));
                }

                if (!buildVersion.IsLocal)
                {
                    return Task.FromResult<Result>(new Error("Build version is not local, cannot delete"));
                }

                if (string.IsNullOrEmpty(buildVersion.LocalPath))
                {
                    return Task.FromResult<Result>(new Error("Build version local path is not set"));
                }

                var localPath = buildVersion.LocalPath;

                // A missing folder is an error here, and the version then stays in BuildVersions.
                if (!Directory.Exists(localPath))
                {
                    return Task.FromResult<Result>(
                        new Error($"Local build version directory does not exist: {localPath}"));
                }

                // Delete the entire version directory
                Directory.Delete(localPath, recursive: true);

                // Remove from build versions collection
                configuration.BuildVersions.Remove(buildVersion);

                // Update local state
                var hasLocalVersions = configuration.BuildVersions.Any(x => x.IsLocal);
                // Any other version still listed with IsLocal keeps the configuration marked
                // local.
                configuration.IsLocal = hasLocalVersions;

                // If no local versions remain, clean up the configuration folder
                if (!hasLocalVersions && !string.IsNullOrEmpty(configuration.Path) &&
                    Directory.Exists(configuration.Path))
                {
                    // Check if the configuration directory is empty (only contains Configuration.json)
                    var remainingFiles = Directory.GetFiles(configuration.Path);
                    // Only direct children are inspected, so any subfolder, such as a version
                    // folder that is not in the list, prevents the deletion.
                    var remainingDirectories = Directory.GetDirectories(configuration.Path);

                    // If only Configuration.json remains or directory is empty, delete the whole directory
                    if (remainingDirectories.Length == 0 &&
                        (remainingFiles.Length == 0 ||
                         (remainingFiles.Length == 1 &&
                          Path.GetFileName(remainingFiles[0]) == "Configuration.json")))
                    {
                        // A recursive delete is used because Configuration.json may still be
                        // inside. The bulk cleanups instead delete that file first and then the
                        // folder non-recursively.
                        Directory.Delete(configuration.Path, recursive: true);
                    }
                }

                return Task.FromResult<Result>(new Ok());
            }
            catch (Exception exception)
            {
                return Task.FromResult<Result>(new Error(exception));
            }
        }

        /// <summary>
        /// Resolves the launcher executable of a local version. The path is only checked for
        /// existence, not started, and failures come back as an Error result.
        /// </summary>
        public Result<string> GetLauncherExePath(BuildVersion buildVersion, BuildConfiguration configuration)
        {
            // A non-local version is refused even when LocalPath happens to be set.
            if (buildVersion == null || configuration == null || !buildVersion.IsLocal)
            {
                return new Error<string>("Please select a local version.");
            }

            try
            {
                var localPath = buildVersion.LocalPath;
                if (string.IsNullOrWhiteSpace(localPath))
                {
                    // Used only when LocalPath is blank. It rebuilds
                    // "<data>/<category>-<name>/<yyyyMMdd-HHmmss>" from the raw category and
                    // configuration names, for example "Releases-Main/20240131-142500" under the
                    // data path.
                    var localDataPath = Environment.ExpandEnvironmentVariables(_settingsService.Settings.LocalDataPath);
                    var category = configuration.BuildCategory?.Name ?? "Unknown";
                    var configName = configuration.Name ?? "Unknown";
                    var versionFolder = buildVersion.BuildInfo?.Created?.ToString("yyyyMMdd-HHmmss") ?? "Unknown";
                    localPath = Path.Combine(localDataPath, $"{category}-{configName}", versionFolder);
                }

                // The launcher sits directly in the Binaries folder of the version folder.
                var exePath = Path.Combine(localPath, "Binaries", "LeegooBuilderG3Launcher.exe");

                if (!File.Exists(exePath))
                {
                    return new Error<string>($"Launcher executable not found at: {exePath}");
                }

                return new Ok<string>(exePath);
            }
            catch (Exception exception)
            {
                return new Error<string>(exception);
            }
        }

        /// <summary>
        /// Resolves the path in the same way as GetLauncherExePath, but for the client shell
        /// executable under Binaries/bin. That folder also receives license.json and the
        /// appsettings.json change.
        /// </summary>
        public Result<string> GetLbExePath(BuildVersion buildVersion, BuildConfiguration configuration)
        {
            if (buildVersion == null || configuration == null || !buildVersion.IsLocal)
            {
                return new Error<string>("Please select a local version.");
            }

            try
            {
                var localPath = buildVersion.LocalPath;
                if (string.IsNullOrWhiteSpace(localPath))
                {
                    var localDataPath = Environment.ExpandEnvironmentVariables(_settingsService.Settings.LocalDataPath);
                    var category = configuration.BuildCategory?.Name ?? "Unknown";
                    var configName = configuration.Name ?? "Unknown";
                    var versionFolder = buildVersion.BuildInfo?.Created?.ToString("yyyyMMdd-HHmmss") ?? "Unknown";
                    localPath = Path.Combine(localDataPath, $"{category}-{configName}", versionFolder);
                }

                var exePath = Path.Combine(localPath, "Binaries", "bin", "ZENSANIA.LeegooBuilder.Client.GUI.Shell.exe");

                if (!File.Exists(exePath))
                {
                    return new Error<string>($"LB executable not found at: {exePath}");
                }

                return new Ok<string>(exePath);
            }
            catch (Exception exception)
            {
                return new Error<string>(exception);
            }
        }

        /// <summary>
        /// Builds the object saved as Configuration.json. BuildVersions and IsLocal are not set
        /// here, because LoadLocalVersionsAsync sets IsLocal and rebuilds the versions from the
        /// version folders. The name and category come from the same helpers that name a Desktop
        /// folder, so file and folder agree.
        /// </summary>
        private static BuildConfiguration CreatePersistedLocalConfiguration(
            BuildVersion buildVersion,
            BuildConfiguration configuration,
            string configurationDirectory)
        {
            return new BuildConfiguration
            {
                ID = configuration.ID,
                Name = GetLocalConfigurationName(buildVersion, configuration),
                Path = configurationDirectory,
                Product = configuration.Product,
                BuildCategory = GetLocalBuildCategory(buildVersion, configuration),
                RepositoryOwner = configuration.RepositoryOwner,
                RepositoryName = configuration.RepositoryName,
                GitHubPullRequestNumber =
                    buildVersion.GitHubSourceType == GitHubRemoteSourceType.PullRequestArtifact
                        ? configuration.GitHubPullRequestNumber
                        : null,
                Settings = configuration.Settings
            };
        }

        /// <summary>
        /// Chooses the configuration folder under the data path. Web folders start with
        /// "GitHub-lb-web-", followed by owner, repository and a source segment. Desktop folders
        /// are "&lt;category&gt;-&lt;configuration name&gt;". Each segment goes through
        /// SanitizePathSegment, so the result is a single folder name.
        /// </summary>
        private static string GetConfigurationDirectoryPath(
            string localDataPath,
            BuildVersion buildVersion,
            BuildConfiguration configuration)
        {
            if (configuration.Product == BuildProduct.Web)
            {
                // The repository recorded on the version takes precedence over the configuration's
                // own owner and repository name.
                var owner = buildVersion.GitHubRepository?.RepositoryOwner ?? configuration.RepositoryOwner ?? "Unknown";
                var repository = buildVersion.GitHubRepository?.RepositoryName ?? configuration.RepositoryName ??
                    "Unknown";
                var ownerSegment = SanitizePathSegment(owner);
                var repositorySegment = SanitizePathSegment(repository);
                string sourceDirectory;
                // Web caches get one folder per source. For example, a pull-request artifact for
                // owner "acme" and repository "web" becomes "GitHub-lb-web-acme-web-pr-42". The PR
                // number comes from the asset name, or from the configuration name when the asset
                // name is missing.
                if (buildVersion.GitHubSourceType == GitHubRemoteSourceType.PullRequestArtifact &&
                    BuildConfiguration.TryParseGitHubPullRequestNumber(
                        buildVersion.GitHubAssetName ?? configuration.Name,
                        out var pullRequestNumber))
                {
                    sourceDirectory = $"pr-{pullRequestNumber}";
                }
                else if (buildVersion.GitHubSourceType == GitHubRemoteSourceType.ReleaseAsset)
                {
                    // A null release name leaves an empty gap in the folder name, as in
                    // "release--<asset>-api-…".
                    var releaseName = buildVersion.BuildInfo?.ReleaserConfiguration ?? buildVersion.BuildInfo?.Version;
                    var assetName = Path.GetFileNameWithoutExtension(
                        buildVersion.GitHubAssetName ?? buildVersion.BuildInfo?.Name ?? "Unknown");
                    // Missing ids become "Unknown" rather than failing.
                    var apiAssetId = buildVersion.GitHubReleaseAssetId?.ToString() ?? "Unknown";
                    var frontendAssetId = buildVersion.GitHubFrontendAssetId?.ToString() ?? "Unknown";
                    // Both asset ids are part of a release folder's name, so a re-uploaded API or
                    // frontend asset gets a separate cache folder.
                    sourceDirectory = $"release-{releaseName}-{assetName}-api-{apiAssetId}-frontend-{frontendAssetId}";
                }
                else
                {
                    // Covers pull-request artifacts whose number cannot be parsed, and any other
                    // source. The asset name is preferred.
                    sourceDirectory = buildVersion.GitHubAssetName ?? configuration.Name ?? "Unknown";
                }

                return Path.Combine(
                    localDataPath,
                    $"GitHub-lb-web-{ownerSegment}-{repositorySegment}-{SanitizePathSegment(sourceDirectory)}");
            }

            // Desktop caches use "<category>-<configuration name>", with release assets always
            // grouped under "Releases".
            var category = SanitizePathSegment(GetLocalBuildCategory(buildVersion, configuration).Name ?? "Unknown");
            var configurationName = SanitizePathSegment(GetLocalConfigurationName(buildVersion, configuration));
            // For example, category "Nightly" and name "Main" give "Nightly-Main", and a release
            // asset with Version "2.3.1" gives "Releases-Release-2.3.1".
            return Path.Combine(localDataPath, $"{category}-{configurationName}");
        }

        /// <summary>
        /// Returns a new BuildCategory on each call, so later changes to it never touch the
        /// configuration's own category. Release assets get the fixed "Releases" name and "GitHub
        /// Release" description, which the load-time normalisers look for.
        /// </summary>
        private static BuildCategory GetLocalBuildCategory(BuildVersion buildVersion, BuildConfiguration configuration)
        {
            if (buildVersion.GitHubSourceType == GitHubRemoteSourceType.ReleaseAsset)
            {
                return new BuildCategory
                {
                    Description = "GitHub Release",
                    Icon = configuration.BuildCategory?.Icon,
                    Name = "Releases"
                };
            }

            return new BuildCategory
            {
                Description = configuration.BuildCategory?.Description,
                Icon = configuration.BuildCategory?.Icon,
                Name = configuration.BuildCategory?.Name
            };
        }

        /// <summary>
        /// Chooses the name stored in Configuration.json and used in Desktop folder names. A
        /// pull-request artifact takes its asset name. A release asset with a version becomes
        /// "Release-&lt;version&gt;", for example "Release-2.3.1". Anything else keeps the
        /// configuration name.
        /// </summary>
        private static string GetLocalConfigurationName(BuildVersion buildVersion, BuildConfiguration configuration)
        {
            if (buildVersion.GitHubSourceType == GitHubRemoteSourceType.PullRequestArtifact)
            {
                return buildVersion.GitHubAssetName ?? configuration.Name ?? "Unknown";
            }

            if (buildVersion.GitHubSourceType == GitHubRemoteSourceType.ReleaseAsset &&
                !string.IsNullOrWhiteSpace(buildVersion.BuildInfo?.Version))
            {
                return $"Release-{buildVersion.BuildInfo.Version}";
            }

            return configuration.Name ?? "Unknown";
        }

        /// <summary>
        /// Replaces characters that are invalid in file names, and both directory separators, with
        /// '-', then trims spaces and dots from the ends. For example, "feature/x." becomes
        /// "feature-x". Null, empty or whitespace input becomes "Unknown".
        /// </summary>
        private static string SanitizePathSegment(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "Unknown";
            }

            // Built on every call from the platform's invalid file-name characters plus both
            // separators. Distinct drops the separators where the list already contains them.
            var invalidCharacters = Path.GetInvalidFileNameChars()
                .Concat(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar })
                .Distinct()
                .ToHashSet();

            // Characters are swapped one for one, so the length stays the same before trimming.
            // Input made only of dots and spaces, such as "..", trims to an empty string, not to
            // "Unknown".
            var sanitized = new string(value
                .Select(character => invalidCharacters.Contains(character) ? '-' : character)
                .ToArray())
                .Trim(' ', '.');

            return sanitized;
        }

        /// <summary>
        /// Downloads a GitHub artifact or release asset into a temp folder unique to this call and
        /// fills destinationPath from it. Download progress takes 0–50, and extraction or copying
        /// takes 52–85. Both branches end by writing BuildInfo.json into destinationPath, which
        /// LoadLocalVersionsAsync needs in order to see the version. The temp folder is removed in
        /// the finally block, whatever the outcome.
        /// </summary>
        private async Task<Result> CopyGitHubRemoteBuildToLocalAsync(
            BuildVersion buildVersion,
            BuildConfiguration configuration,
            string destinationPath,
            Action<double, string> progressCallback)
        {
            // The Guid makes the folder unique per call, so concurrent downloads never share
            // files.
            var tempRootPath = Path.Combine(
                Path.GetTempPath(),
                "ZENSANIA.DebugLauncher",
                "GitHubArtifacts",
                Guid.NewGuid().ToString("N"));
            // Pull-request artifacts and single release assets are saved under this name. Web
            // release parts use their own names.
            var artifactArchivePath = Path.Combine(tempRootPath, "artifact.zip");
            // Only pull-request artifacts are unpacked here. Release assets are extracted straight
            // into destinationPath.
            var artifactContentsPath = Path.Combine(tempRootPath, "artifact");

            try
            {
                Directory.CreateDirectory(tempRootPath);

                if (configuration.Product == BuildProduct.Web &&
                    buildVersion.GitHubSourceType == GitHubRemoteSourceType.ReleaseAsset)
                {
                    // A Web release needs both halves. Each is extracted into its own "API" or
                    // "BlazorServer" subfolder of the version folder.
                    if (buildVersion.GitHubReleaseAssetId == null || buildVersion.GitHubFrontendAssetId == null)
                    {
                        // If either id is missing, the call fails before any download.
                        return new Error("Both API and Blazor Server release assets are required.");
                    }

                    (string ComponentName, int AssetId)[] components =
                    [
                        ("API", buildVersion.GitHubReleaseAssetId.Value),
                        ("BlazorServer", buildVersion.GitHubFrontendAssetId.Value)
                    ];
                    // The API part is handled first, then the frontend. The first failing download
                    // or extraction ends the method with that error.
                    foreach (var component in components)
                    {
                        var archivePath = Path.Combine(tempRootPath, $"{component.ComponentName}.zip");
                        // Here the caller's progress callback is passed on unscaled, unlike the
                        // single-download path below.
                        var downloadResult = await _gitHubArtifactsService.DownloadReleaseAssetToFileAsync(
                            component.AssetId,
                            archivePath,
                            component.ComponentName,
                            progressCallback,
                            buildVersion.GitHubRepository);
                        if (!downloadResult.Successful)
                        {
                            return downloadResult;
                        }

                        // No percent callback is set for these two extractions.
                        var extractResult = DeCompressor.DecompressFile(
                            archivePath,
                            Path.Combine(destinationPath, component.ComponentName),
                            new DeCompressorSettings { OverwriteOnExtract = true });
                        if (!extractResult.Successful)
                        {
                            return new Error(extractResult);
                        }
                    }

                    // The Web release path returns here, so it writes its own BuildInfo.json
                    // instead of reaching the shared write below.
                    return await JsonSerializer.SerializeToFileAsync(
                        CreateGitHubBuildInfo(buildVersion),
                        Path.Combine(destinationPath, "BuildInfo.json"));
                }

                // The when guards start a download only when the matching id is present. The same
                // source type without an id falls to an error arm, and None or any other type
                // falls to the last arm. Download progress is halved and capped at 50, so 80%
                // reports 40.
                Result downloadOperationResult = buildVersion.GitHubSourceType switch
                {
                    GitHubRemoteSourceType.PullRequestArtifact when buildVersion.GitHubArtifactId.HasValue =>
                        await _gitHubArtifactsService.DownloadArtifactToFileAsync(
                            buildVersion.GitHubArtifactId.Value,
                            artifactArchivePath,
                            (progress, message) =>
                                progressCallback?.Invoke(Math.Min(50d, progress * 0.5), message),
                            buildVersion.GitHubRepository),
                    GitHubRemoteSourceType.ReleaseAsset when buildVersion.GitHubReleaseAssetId.HasValue =>
                        await _gitHubArtifactsService.DownloadReleaseAssetToFileAsync(
                            buildVersion.GitHubReleaseAssetId.Value,
                            artifactArchivePath,
                            buildVersion.GitHubAssetName,
                            (progress, message) =>
                                progressCallback?.Invoke(Math.Min(50d, progress * 0.5), message),
                            buildVersion.GitHubRepository),
                    GitHubRemoteSourceType.PullRequestArtifact =>
                        new Error("GitHub artifact id is missing for the selected build version."),
                    GitHubRemoteSourceType.ReleaseAsset =>
                        new Error("GitHub release asset id is missing for the selected build version."),
                    _ =>
                        new Error("The selected build version is not backed by a supported GitHub source.")
                };

                if (!downloadOperationResult.Successful)
                {
                    return downloadOperationResult;
                }

                // A release asset is a plain build zip and is extracted directly into the
                // destination.
                if (buildVersion.GitHubSourceType == GitHubRemoteSourceType.ReleaseAsset)
                {
                    progressCallback?.Invoke(52, "Extracting GitHub release asset...");

                    var settings = new DeCompressorSettings
                    {
                        OverwriteOnExtract = true,
                        OnPercentCompleted = progress =>
                        {
                            // Release extraction is mapped onto 52–85. For example, 50% extracted
                            // reports 52 + 16.5 = 68.5.
                            var overallExtractionProgress = 52 + (progress.Percent * 0.33);
                            progressCallback?.Invoke(
                                overallExtractionProgress,
                                $"Extracting GitHub release asset... {progress.Percent}%");
                        }
                    };

                    var releaseExtractionResult = DeCompressor.DecompressFile(
                        artifactArchivePath,
                        destinationPath,
                        settings);
                    if (!releaseExtractionResult.Successful)
                    {
                        return new Error(
                            "Failed to extract the downloaded GitHub release asset: " +
                            releaseExtractionResult.ShortMessage);
                    }
                }
                else
                {
                    // A pull-request artifact arrives as a container zip, which is first unpacked
                    // into the temp folder.
                    progressCallback?.Invoke(52, "Extracting GitHub artifact container...");

                    var artifactSettings = new DeCompressorSettings
                    {
                        OverwriteOnExtract = true,
                        OnPercentCompleted = progress =>
                        {
                            // The outer container gets 52–65, leaving 66–85 for the inner zip or
                            // the copy step.
                            var overallExtractionProgress = 52 + (progress.Percent * 0.13);
                            progressCallback?.Invoke(
                                overallExtractionProgress,
                                $"Extracting GitHub artifact container... {progress.Percent}%");
                        }
                    };

                    var artifactExtractionResult = DeCompressor.DecompressFile(
                        artifactArchivePath,
                        artifactContentsPath,
                        artifactSettings);
                    if (!artifactExtractionResult.Successful)
                    {
                        return new Error(
                            "Failed to extract the downloaded GitHub artifact: " +
                            artifactExtractionResult.ShortMessage);
                    }

                    // An artifact that already holds both "API" and "BlazorServer" folders, at any
                    // depth and matched case-insensitively, is copied as it is, and no inner zip
                    // is looked for.
                    var hasSplitArtifactComponents = configuration.Product == BuildProduct.Web &&
                                                     Directory.GetDirectories(
                                                             artifactContentsPath,
                                                             "*",
                                                             SearchOption.AllDirectories)
                                                         .Select(Path.GetFileName)
                                                         .Where(name =>
                                                             string.Equals(name, "API",
                                                                 StringComparison.OrdinalIgnoreCase) ||
                                                             string.Equals(name, "BlazorServer",
                                                                 StringComparison.OrdinalIgnoreCase))
                                                         .Distinct(StringComparer.OrdinalIgnoreCase)
                                                         .Count() >= 2;

                    // Otherwise a zip inside the artifact is preferred. Only when none is found is
                    // the extracted content copied directly.
                    var artifactContentZipPath = hasSplitArtifactComponents
                        ? null
                        : ResolveGitHubInnerZipPath(
                            artifactContentsPath,
                            buildVersion.GitHubAssetName,
                            configuration.Name);
                    // A zip found inside the artifact is extracted straight into the destination.
                    if (!string.IsNullOrWhiteSpace(artifactContentZipPath))
                    {
                        progressCallback?.Invoke(66, "Extracting build zip from GitHub artifact...");

                        var innerSettings = new DeCompressorSettings
                        {
                            OverwriteOnExtract = true,
                            OnPercentCompleted = progress =>
                            {
                                // Inner zip extraction is mapped onto 66–85. For example, 100%
                                // reports 66 + 19 = 85.
                                var overallExtractionProgress = 66 + (progress.Percent * 0.19);
                                progressCallback?.Invoke(
                                    overallExtractionProgress,
                                    $"Extracting build zip... {progress.Percent}%");
                            }
                        };

                        var innerExtractionResult = DeCompressor.DecompressFile(
                            artifactContentZipPath,
                            destinationPath,
                            innerSettings);
                        if (!innerExtractionResult.Successful)
                        {
                            return new Error(
                                "Failed to extract build zip from GitHub artifact: " +
                                innerExtractionResult.ShortMessage);
                        }
                    }
                    else
                    {
                        // Without an inner zip, the extracted files are copied over, after
                        // unwrapping a single top-level folder.
                        var artifactContentRootPath = ResolveGitHubArtifactContentRoot(artifactContentsPath);
                        if (string.IsNullOrWhiteSpace(artifactContentRootPath))
                        {
                            return new Error("The downloaded GitHub artifact did not contain any build content.");
                        }

                        progressCallback?.Invoke(66, "Copying extracted GitHub artifact contents...");

                        // Copy progress is mapped onto 66–85, so half the files copied reports
                        // 75.5.
                        var copyResult = CopyDirectoryContents(
                            artifactContentRootPath,
                            destinationPath,
                            (progress, message) =>
                                progressCallback?.Invoke(66 + progress * 0.19, message));
                        if (!copyResult.Successful)
                        {
                            return copyResult;
                        }
                    }
                }

                // GitHub remote copies always get a local BuildInfo.json for history/navigation.
                var buildInfoResult = await JsonSerializer.SerializeToFileAsync(
                    CreateGitHubBuildInfo(buildVersion),
                    Path.Combine(destinationPath, "BuildInfo.json"));
                if (!buildInfoResult.Successful)
                {
                    return new Error(
                        "Failed to persist BuildInfo.json for the GitHub download: " + buildInfoResult.ShortMessage);
                }

                return new Ok();
            }
            catch (Exception exception)
            {
                return new Error(exception);
            }
            finally
            {
                try
                {
                    // The temp root is unique per call, so deleting it recursively removes only
                    // this download's files. A failed delete is ignored and leaves the files in
                    // the temp folder.
                    if (Directory.Exists(tempRootPath))
                    {
                        Directory.Delete(tempRootPath, true);
                    }
                }
                catch
                {
                    // Ignore cleanup errors for temporary GitHub download files.
                }
            }
        }

        /// <summary>
        /// Copies a build from the network share. It locates a zip in the version folder, extracts
        /// it into destinationPath with progress 20–80, then copies BuildInfo.json and
        /// GenerationLog.log when they are present. The work runs synchronously and returns a
        /// completed task.
        /// </summary>
        private Task<Result> CopyNetworkBuildToLocalAsync(
            BuildVersion buildVersion,
            string configurationName,
            string destinationPath,
            Action<double, string> progressCallback)
        {
            try
            {
                // A missing remote path throws here. The catch below turns that into an Error
                // result.
                var remotePath = buildVersion.RemotePath ??
                                 throw new InvalidOperationException("Configuration path is null");

                // Check if remote path exists
                if (!Directory.Exists(remotePath))
                {
                    return Task.FromResult<Result>(new Error($"Remote build path does not exist: {remotePath}"));
                }

                // First try the standard zip file path: [path to Version]/AnyCPU/{Name of Configuration}.zip
                var zipFilePath = Path.Combine(remotePath, "AnyCPU", $"{configurationName}.zip");

                if (!File.Exists(zipFilePath))
                {
                    // Reached only when the default AnyCPU zip is missing.
                    progressCallback?.Invoke(12, "Default zip file not found, probing for alternative filenames and directories...");

                    bool foundZipFile = false;
                    // Probing tries the directories AnyCPU, x64 and then the version root. Within
                    // each directory it tries "<configuration>.zip" before the extra file names.
                    // The first hit wins.
                    var attemptedFiles = new[] { $"{configurationName}.zip" }.Concat(_additionalZipFilenames).ToList();

                    // Probing strategy: try multiple directory/filename combinations
                    foreach (var probeDirectory in _probingDirectories)
                    {
                        foreach (var fileName in attemptedFiles)
                        {
                            // An empty probe directory maps to the version root itself.
                            var testPath = string.IsNullOrWhiteSpace(probeDirectory)
                                ? Path.Combine(remotePath, fileName)
                                : Path.Combine(remotePath, probeDirectory, fileName);

                            if (File.Exists(testPath))
                            {
                                zipFilePath = testPath;
                                foundZipFile = true;
                                progressCallback?.Invoke(15, $"Found zip file: {fileName} in {probeDirectory} directory");
                                break;
                            }
                        }
                        // Leaves the outer loop as soon as the inner loop has found a file.
                        if (foundZipFile) break;
                    }

                    // Last resort: Search for any zip file in the version root directory
                    if (!foundZipFile)
                    {
                        progressCallback?.Invoke(14, "Searching for zip file in version directory...");
                        // As a last resort, the first zip in the root listing is taken. Its order
                        // comes from the file system and is not sorted.
                        var versionRootZips = Directory.GetFiles(remotePath, "*.zip", SearchOption.TopDirectoryOnly);
                        // Only reached when every named guess failed.
                        if (versionRootZips.Length > 0)
                        {
                            zipFilePath = versionRootZips[0];
                            foundZipFile = true;
                            progressCallback?.Invoke(15, $"Found zip file: {Path.GetFileName(zipFilePath)}");
                        }
                    }

                    if (!foundZipFile)
                    {
                        // Lists every guessed path, built from the same directories and names.
                        // With three probe directories and two file names, six paths are listed,
                        // followed by the wildcard search.
                        var allAttemptedPaths = string.Join(", ",
                            _probingDirectories.SelectMany(dir => attemptedFiles.Select(file =>
                                string.IsNullOrWhiteSpace(dir) ? Path.Combine(remotePath, file) : Path.Combine(remotePath, dir, file))));

                        return Task.FromResult<Result>(new Error($"Zip file not found. Attempted paths: {allAttemptedPaths} and any .zip file in {remotePath}"));
                    }
                }

                progressCallback?.Invoke(20, "Zip file found, starting extraction...");

                // Setup extraction settings
                var settings = new DeCompressorSettings
                {
                    OverwriteOnExtract = true,
                    OnPercentCompleted = progress =>
                    {
                        // Calculate overall progress (extraction is 20-80% of total progress)
                        var overallProgress = 20 + (progress.Percent * 0.6);
                        progressCallback?.Invoke(overallProgress,
                            $"Extracting... {progress.Percent}% ({progress.CurrentMegaByte} MB/{progress.MegaByteTotal} MB)");
                    }
                };

                // Extract the remote zip file to the destination directory
                var extractResult = DeCompressor.DecompressFile(zipFilePath, destinationPath, settings);

                if (!extractResult.Successful)
                {
                    return Task.FromResult<Result>(
                        new Error($"Failed to extract zip file: {extractResult.ShortMessage}"));
                }

                progressCallback?.Invoke(85, "Copying additional files...");

                // Copy BuildInfo.json from remote location to local if it exists
                var remoteBuildInfo = Path.Combine(remotePath, "BuildInfo.json");
                if (File.Exists(remoteBuildInfo))
                {
                    // BuildInfo.json is copied next to the extracted build, because
                    // LoadLocalVersionsAsync recognises a version folder only by this file.
                    File.Copy(remoteBuildInfo, Path.Combine(destinationPath, "BuildInfo.json"), true);
                }

                // Copy GenerationLog.log from remote location to local if it exists
                var remoteGenerationLog = Path.Combine(remotePath, "GenerationLog.log");
                if (File.Exists(remoteGenerationLog))
                {
                    // Copied alongside the build, so the local version keeps its generation log.
                    File.Copy(remoteGenerationLog, Path.Combine(destinationPath, "GenerationLog.log"), true);
                }

                return Task.FromResult<Result>(new Ok());
            }
            catch (Exception exception)
            {
                return Task.FromResult<Result>(new Error(exception));
            }
        }

        private static DataTransferDto.BuildInfo CreateGitHubBuildInfo(BuildVersion buildVersion)
        {
            // The version's own BuildInfo object is filled in and returned, not a copy, so the
            // defaults set here also appear on buildVersion.BuildInfo.
            var buildInfo = buildVersion.BuildInfo ?? new DataTransferDto.BuildInfo();
            // Each ??= fills only a missing value, so a BuildInfo that came with the listing keeps
            // its own name, version and markers.
            buildInfo.Name ??= buildVersion.GitHubAssetName ?? "GitHub Build";
            buildInfo.Version ??= buildVersion.GitHubAssetName ?? "GitHub Build";
            buildInfo.ReleaserConfiguration ??= buildVersion.GitHubAssetName ?? string.Empty;
            // These marker strings are read back by GetPersistedGitHubSourceType to tell release
            // assets from pull-request artifacts.
            buildInfo.WindowsUser ??= buildVersion.GitHubSourceType == GitHubRemoteSourceType.ReleaseAsset
                ? "GitHub Releases"
                : "GitHub Actions";
            buildInfo.WorkstationName ??= buildVersion.GitHubSourceType == GitHubRemoteSourceType.ReleaseAsset
                ? "GitHub Releases"
                : "GitHub Actions";
            // Makes sure both lists are non-null in the BuildInfo.json written from this object.
            buildInfo.Files ??= new List<ModelFileInfo>();
            buildInfo.NugetPackageVersions ??= new List<DataTransferDto.NugetPackageVersion>();
            return buildInfo;
        }

        /// <summary>
        /// Finds the build zip inside an extracted pull-request artifact, searching all subfolders.
        /// The asset name is tried first, then the configuration name, each with ".zip" added when
        /// missing and compared by file name only, ignoring case. For example, the asset
        /// "pr-42-web" matches a "PR-42-WEB.zip" at any depth.
        /// </summary>
        private static string ResolveGitHubInnerZipPath(
            string artifactContentsPath,
            string artifactName,
            string configurationName)
        {
            if (!Directory.Exists(artifactContentsPath))
            {
                return null;
            }

            var zipFiles = Directory.GetFiles(artifactContentsPath, "*.zip", SearchOption.AllDirectories);
            if (zipFiles.Length == 0)
            {
                return null;
            }

            // Blank names are dropped, so when both names are missing the search goes straight to
            // the fallback.
            var candidateNames = new[] { artifactName, configurationName }
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? name : name + ".zip")
                .ToList();

            foreach (var candidateName in candidateNames)
            {
                // When several files with the matching name sit in different folders, the first in
                // GetFiles order wins.
                var matchingZipPath = zipFiles.FirstOrDefault(zipFile =>
                    string.Equals(Path.GetFileName(zipFile), candidateName, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrWhiteSpace(matchingZipPath))
                {
                    return matchingZipPath;
                }
            }

            // When no zip matches the artifact or configuration name, the first zip in ordinal
            // path order is used.
            return zipFiles.OrderBy(zipFile => zipFile).FirstOrDefault();
        }

        /// <summary>
        /// Chooses the folder whose contents become the version folder. For example, an artifact
        /// unpacked to "artifact/build/…" with nothing else at the top returns "artifact/build".
        /// Only one level is unwrapped.
        /// </summary>
        private static string ResolveGitHubArtifactContentRoot(string artifactContentsPath)
        {
            if (!Directory.Exists(artifactContentsPath))
            {
                return null;
            }

            var directories = Directory.GetDirectories(artifactContentsPath);
            var files = Directory.GetFiles(artifactContentsPath);

            // A single wrapping folder is treated as the content root
            if (files.Length == 0 && directories.Length == 1)
            {
                return directories[0];
            }

            // An empty artifact yields null, which the caller reports as having no build content.
            if (directories.Length == 0 && files.Length == 0)
            {
                return null;
            }

            // Files at the top level, or several folders, make the extraction folder itself the
            // root.
            return artifactContentsPath;
        }

        /// <summary>
        /// Copies every file under sourceDirectory into destinationDirectory, keeping relative
        /// paths and overwriting existing files. Progress runs from 0 to 100 by file count and is
        /// scaled by the caller. Empty folders are recreated only when the source holds no files at
        /// all.
        /// </summary>
        private static Result CopyDirectoryContents(
            string sourceDirectory,
            string destinationDirectory,
            Action<double, string> progressCallback = null)
        {
            try
            {
                if (!Directory.Exists(sourceDirectory))
                {
                    return new Error($"Source directory does not exist: {sourceDirectory}");
                }

                Directory.CreateDirectory(destinationDirectory);

                // The file list is taken once, up front. Files added later are not copied.
                var files = Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories);
                if (files.Length == 0)
                {
                    // With no files present, only the folder tree is recreated, so empty folders
                    // survive the copy.
                    foreach (var directory in Directory.GetDirectories(sourceDirectory, "*", SearchOption.AllDirectories))
                    {
                        var relativeDirectory = Path.GetRelativePath(sourceDirectory, directory);
                        Directory.CreateDirectory(Path.Combine(destinationDirectory, relativeDirectory));
                    }

                    progressCallback?.Invoke(100, "GitHub artifact contents copied.");
                    return new Ok();
                }

                for (int i = 0; i < files.Length; i++)
                {
                    var sourceFile = files[i];
                    var relativePath = Path.GetRelativePath(sourceDirectory, sourceFile);
                    var destinationFile = Path.Combine(destinationDirectory, relativePath);
                    // Parent folders are created for each file, which rebuilds the nested folder
                    // tree as it goes.
                    var destinationFileDirectory = Path.GetDirectoryName(destinationFile);
                    if (!string.IsNullOrWhiteSpace(destinationFileDirectory))
                    {
                        Directory.CreateDirectory(destinationFileDirectory);
                    }

                    File.Copy(sourceFile, destinationFile, true);

                    // Progress is the share of files copied. For example, file 3 of 12 reports 25.
                    double copyProgress = (i + 1) * 100d / files.Length;
                    progressCallback?.Invoke(copyProgress, $"Copying GitHub artifact contents... {i + 1}/{files.Length}");
                }

                return new Ok();
            }
            catch (Exception exception)
            {
                return new Error(exception);
            }
        }

        /// <summary>
        /// Shows an error dialog on the UI dispatcher. The caller waits only until the dialog has
        /// been started. When there is no current WPF Application, nothing is shown and the message
        /// is dropped.
        /// </summary>
        private void ShowLicenseDownloadError(string errorMessage)
        {
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                var errorDialog = new MessageBox
                {
                    Title = "License Download Failed",
                    Content =
                        $"{errorMessage}\n\nThe installation will continue, but you need to download the license manually from the ESP portal.",
                    PrimaryButtonText = "OK"
                };

                // The dialog is not awaited, so the install keeps going while it is open.
                // Dispatcher.Invoke is used because this may be called off the UI thread.
                _ = errorDialog.ShowDialogAsync();
            });
        }

        /// <summary>
        /// Uses the same dialog pattern. It also reports failures of the appsettings.local.json
        /// deployment.
        /// </summary>
        private void ShowCustomerIdInjectionError(string errorMessage)
        {
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                var errorDialog = new MessageBox
                {
                    Title = "Updating appsettings.json Failed",
                    Content =
                        $"{errorMessage}\n\nThe installation will continue, but the application may not start if CustomerId is required.",
                    PrimaryButtonText = "OK"
                };

                _ = errorDialog.ShowDialogAsync();
            });
        }

        /// <summary>
        /// A version counts as a release when it is a GitHub release asset, or when its
        /// configuration's category is named "Releases" in any letter case.
        /// </summary>
        private static bool IsReleaseBuild(BuildVersion buildVersion, BuildConfiguration configuration)
        {
            if (buildVersion.GitHubSourceType == GitHubRemoteSourceType.ReleaseAsset)
            {
                return true;
            }

            return string.Equals(configuration.BuildCategory?.Name, "Releases", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tries to download a licence into a Desktop version folder. It never throws to its
        /// caller: failures in login, generation or writing, and any exception, are shown in a
        /// dialog, and the copy continues.
        /// </summary>
        private async Task TryDownloadLicenseAsync(
            BuildVersion buildVersion,
            BuildConfiguration configuration,
            string destinationPath,
            Action<double, string> progressCallback)
        {
            try
            {
                // Licences are fetched only for release builds, meaning release assets or the
                // "Releases" category, and only when ESP is enabled and fully configured.
                // Otherwise this returns silently.
                if (!IsReleaseBuild(buildVersion, configuration))
                {
                    return;
                }

                if (!_settingsService.Settings.EspSettings.EnableLicenseDownload)
                {
                    return;
                }

                // All four ESP settings are required. If any is missing, the licence is skipped
                // with no dialog.
                if (string.IsNullOrWhiteSpace(_settingsService.Settings.EspSettings.ApiUrl) ||
                    string.IsNullOrWhiteSpace(_settingsService.Settings.EspSettings.Username) ||
                    string.IsNullOrWhiteSpace(_settingsService.Settings.EspSettings.Password) ||
                    _settingsService.Settings.EspSettings.CustomerId == null)
                {
                    return;
                }

                progressCallback?.Invoke(92, "Downloading license from ESP...");

                var password = _settingsService.Settings.EspSettings.Password;
                // Licence generation is attempted only after this login has succeeded.
                var loginResult = await _espApiService.LoginAsync(_settingsService.Settings.EspSettings.Username, password);
                if (!loginResult.Successful)
                {
                    ShowLicenseDownloadError($"ESP login failed: {loginResult.ShortMessage}");
                    return;
                }

                // Without a build version, the licence is requested for "0.0.0".
                var version = buildVersion.BuildInfo?.Version ?? "0.0.0";
                var licenseResult =
                    await _espApiService.GenerateLicenseForCustomerAsync(
                        _settingsService.Settings.EspSettings.CustomerId.Value,
                        version);
                // A successful call that returns no value is treated as a failure too.
                if (!licenseResult.Successful || licenseResult.Value == null)
                {
                    ShowLicenseDownloadError($"License generation failed: {licenseResult.ShortMessage}");
                    return;
                }

                progressCallback?.Invoke(95, "Saving license file...");
                // The licence goes into Binaries/bin, the folder that holds the client shell
                // executable found by GetLbExePath.
                var licenseTargetPath = Path.Combine(destinationPath, "Binaries", "bin", "license.json");
                var licenseDirectory = Path.GetDirectoryName(licenseTargetPath);
                if (!string.IsNullOrEmpty(licenseDirectory) && !Directory.Exists(licenseDirectory))
                {
                    Directory.CreateDirectory(licenseDirectory);
                }

                var writeResult = await JsonSerializer.SerializeToFileAsync(licenseResult.Value, licenseTargetPath);
                if (!writeResult.Successful)
                {
                    ShowLicenseDownloadError($"Failed to save license file: {writeResult.ShortMessage}");
                    return;
                }

                progressCallback?.Invoke(98, "License downloaded successfully");
            }
            catch (Exception exception)
            {
                ShowLicenseDownloadError($"Unexpected error during license download: {exception.Message}");
            }
        }

        /// <summary>
        /// Adds the configured CustomerId to Binaries/bin/appsettings.json of a Desktop release.
        /// Unmet conditions, including a missing file, skip the step silently. Read or write
        /// failures show a dialog, and the copy continues either way.
        /// </summary>
        private async Task TryAddCustomerIdToAppSettingsAsync(
            BuildConfiguration configuration,
            string destinationPath,
            Action<double, string> progressCallback)
        {
            try
            {
                // This category check is exact and case-sensitive, unlike IsReleaseBuild, so a
                // GitHub release asset whose category is not named "Releases" gets no CustomerId.
                if (configuration.BuildCategory?.Name != "Releases")
                {
                    return;
                }

                if (!_settingsService.Settings.EspSettings.AddCustomerIdToAppSettingsAfterDownload)
                {
                    return;
                }

                var customerId = _settingsService.Settings.EspSettings.CustomerId;
                if (customerId == null)
                {
                    return;
                }

                var appSettingsPath = Path.Combine(destinationPath, "Binaries", "bin", "appsettings.json");
                if (!File.Exists(appSettingsPath))
                {
                    return;
                }

                progressCallback?.Invoke(97, "Updating appsettings.json...");
                // Only top-level keys are inspected. The whole file is read into a dictionary and
                // later written back from it.
                var appSettingsResult =
                    await JsonSerializer.DeserializeAsync<Dictionary<string, object>>(appSettingsPath);

                if (!appSettingsResult.Successful || appSettingsResult.Value == null)
                {
                    ShowCustomerIdInjectionError($"Failed to read appsettings.json: {appSettingsResult.ShortMessage}");
                    return;
                }

                // The copy ignores case, so an existing "customerId" or "CUSTOMERID" key counts as
                // present and is never overwritten.
                var updatedRoot = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var entry in appSettingsResult.Value)
                {
                    updatedRoot[entry.Key] = entry.Value;
                }

                // An existing CustomerId takes precedence, and the file is then left untouched.
                if (updatedRoot.ContainsKey("CustomerId"))
                {
                    return;
                }

                // The Guid is written in its hyphenated "D" form wrapped in braces, giving 38
                // characters in all.
                updatedRoot["CustomerId"] = $"{{{customerId.Value:D}}}";

                // The whole file is rewritten from the dictionary, now with CustomerId added.
                var writeResult = await JsonSerializer.SerializeToFileAsync(updatedRoot, appSettingsPath);
                if (!writeResult.Successful)
                {
                    ShowCustomerIdInjectionError($"Failed to update appsettings.json: {writeResult.ShortMessage}");
                }
            }
            catch (Exception exception)
            {
                ShowCustomerIdInjectionError(
                    $"Unexpected error while updating appsettings.json: {exception.Message}");
            }
        }

        /// <summary>
        /// Deploys the default appsettings.local.json profiles into a new version folder, for both
        /// products. Failures are shown through the appsettings dialog and never fail the copy.
        /// </summary>
        private async Task TryDeployDefaultAppSettingsLocalAsync(
            string destinationPath,
            BuildProduct product,
            Action<double, string> progressCallback)
        {
            try
            {
                progressCallback?.Invoke(99, "Deploying default appsettings.local.json...");

                // Web builds get separate API and frontend profiles, while Desktop gets one. A
                // failure for one profile does not stop the next.
                var profileTypes = product == BuildProduct.Web
                    ? new[]
                    {
                        AppSettingsProfileType.WebApi,
                        AppSettingsProfileType.WebFrontend
                    }
                    : new[] { AppSettingsProfileType.Desktop };

                foreach (var profileType in profileTypes)
                {
                    var deployResult = await _appSettingsLocalService.DeployDefaultProfileToVersionAsync(
                        destinationPath,
                        profileType);
                    if (!deployResult.Successful)
                    {
                        ShowCustomerIdInjectionError(
                            $"Failed to deploy default {profileType} appsettings.local.json: {deployResult.ShortMessage}");
                    }
                }
            }
            catch (Exception exception)
            {
                ShowCustomerIdInjectionError(
                    $"Unexpected error while deploying appsettings.local.json: {exception.Message}");
            }
        }

        /// <summary>
        /// Lists cached builds with the same reader used for the network share. Top-level
        /// configuration folders therefore act as categories, and version folders that hold
        /// BuildInfo.json become entries. A missing data folder gives an empty list, and exceptions
        /// give an Error result.
        /// </summary>
        public async Task<Result<List<RemoteVersion>>> LoadLocalBuildsAsync()
        {
            try
            {
                // Expand environment variables in the local data path
                var localDataPath = Environment.ExpandEnvironmentVariables(_settingsService.Settings.LocalDataPath);

                if (!Directory.Exists(localDataPath))
                {
                    // A missing data folder is not an error. It just means there are no cached
                    // builds yet.
                    return new Ok<List<RemoteVersion>>(new List<RemoteVersion>());
                }

                var remoteVersions = new List<RemoteVersion>();
                // Fills the list passed in.
                await LoadRemoteBuildsFromPathAsync(localDataPath, remoteVersions);

                return new Ok<List<RemoteVersion>>(remoteVersions);
            }
            catch (Exception exception)
            {
                return new Error<List<RemoteVersion>>(exception, false);
            }
        }

        /// <summary>
        /// Rebuilds the cached configurations from disk, one for each folder that holds
        /// Configuration.json. Versions are not taken from that file: they are rediscovered from
        /// subfolders with a readable BuildInfo.json. Pull-request and release names are then
        /// normalised. An unreadable or null Configuration.json is skipped silently.
        /// </summary>
        public async Task<Result<List<BuildConfiguration>>> LoadLocalVersionsAsync()
        {
            try
            {
                // Expand environment variables in the local data path
                var localDataPath = Environment.ExpandEnvironmentVariables(_settingsService.Settings.LocalDataPath);

                if (!Directory.Exists(localDataPath))
                {
                    return new Ok<List<BuildConfiguration>>(new List<BuildConfiguration>());
                }

                var configurations = new List<BuildConfiguration>();

                // Configuration folders may sit directly under the data path or one level deeper.
                // A path found twice, compared ignoring case, is kept once.
                var configurationDirectories = Directory.GetDirectories(localDataPath)
                    .SelectMany(GetConfigurationDirectories)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                foreach (var directory in configurationDirectories)
                {
                    // Look for Configuration.json file
                    var configFile = Path.Combine(directory, "Configuration.json");
                    if (File.Exists(configFile))
                    {
                        var configResult =
                            await JsonSerializer.DeserializeAsync<BuildConfiguration>(configFile);
                        if (configResult.Successful)
                        {
                            var configuration = configResult.Value;

                            // Skip null configurations
                            if (configuration == null)
                            {
                                continue;
                            }

                            // Mark as local since we're loading from local directory
                            configuration.IsLocal = true;
                            // Path is set to the folder where the file was found, replacing
                            // whatever the file stored.
                            configuration.Path = directory;

                            // Clear existing build versions and load them from local directories
                            configuration.BuildVersions.Clear();

                            // Look for version subdirectories with BuildInfo.json
                            var subDirectories = Directory.GetDirectories(directory);
                            // Only direct subfolders count as versions. A subfolder without
                            // BuildInfo.json is ignored.
                            foreach (var subDirectory in subDirectories)
                            {
                                var buildInfoFile = Path.Combine(subDirectory, "BuildInfo.json");
                                if (File.Exists(buildInfoFile))
                                {
                                    var buildInfoResult =
                                        await JsonSerializer.DeserializeAsync<DataTransferDto.BuildInfo>(
                                            buildInfoFile);
                                    if (buildInfoResult.Successful)
                                    {
                                        var buildInfo = buildInfoResult.Value;
                                        if (buildInfo != null)
                                        {
                                            // LocalPath is the version folder, and RemotePath is
                                            // not set here. The GitHub source type comes from the
                                            // WindowsUser marker, so a BuildInfo with neither
                                            // marker loads as None.
                                            var buildVersion = new BuildVersion
                                            {
                                                BuildInfo = buildInfo,
                                                GitHubAssetName = buildInfo.Name,
                                                GitHubSourceType = GetPersistedGitHubSourceType(buildInfo),
                                                IsLocal = true,
                                                LocalPath = subDirectory
                                            };
                                            configuration.BuildVersions.Add(buildVersion);
                                        }
                                    }
                                }
                            }

                            // The pull-request normalisation must run first. It sets
                            // GitHubPullRequestNumber, and the release normalisation skips any
                            // configuration that has one.
                            NormalizeLoadedGitHubPullRequestConfiguration(configuration);
                            NormalizeLoadedGitHubReleaseConfiguration(configuration);
                            configurations.Add(configuration);
                        }
                    }
                }

                return new Ok<List<BuildConfiguration>>(configurations);
            }
            catch (Exception exception)
            {
                return new Error<List<BuildConfiguration>>(exception, false);
            }
        }

        /// <summary>
        /// Combines the network share's builds, when enabled, with those of each enabled GitHub
        /// repository, then sorts them newest first. A failing source makes the whole call fail.
        /// </summary>
        public async Task<Result<List<RemoteVersion>>> LoadRemoteBuildsAsync()
        {
            try
            {
                var remoteVersions = new List<RemoteVersion>();

                if (_settingsService.Settings.LocalBuildsEnabled)
                {
                    var networkBuildsResult = await LoadNetworkRemoteBuildsAsync();
                    if (!networkBuildsResult.Successful)
                    {
                        // A network failure ends the load before any GitHub repository is queried.
                        return networkBuildsResult;
                    }

                    if (networkBuildsResult.Value.Count > 0)
                    {
                        remoteVersions.AddRange(networkBuildsResult.Value);
                    }
                }

                // The main GitHub settings come first, followed by the additional repositories.
                // Disabled ones are skipped.
                var repositories = new[] { _settingsService.Settings.GitHubSettings }
                    .Concat(_settingsService.Settings.AdditionalGitHubRepositories)
                    .Where(repository => repository.Enabled);
                foreach (var repository in repositories)
                {
                    var githubBuildsResult = await LoadGitHubRemoteBuildsAsync(repository);
                    if (!githubBuildsResult.Successful)
                    {
                        // One failing repository aborts the whole load and discards the results of
                        // earlier sources.
                        return githubBuildsResult;
                    }

                    if (githubBuildsResult.Value.Count > 0)
                    {
                        remoteVersions.AddRange(githubBuildsResult.Value);
                    }
                }

                // Newest first. Entries without a Created date have a null key, which sorts last
                // in descending order. Ties are ordered by name.
                return new Ok<List<RemoteVersion>>(remoteVersions
                    .OrderByDescending(remoteVersion => remoteVersion.BuildInfo?.Created)
                    .ThenBy(remoteVersion => remoteVersion.Name)
                    .ToList());
            }
            catch (Exception exception)
            {
                return new Error<List<RemoteVersion>>(exception, false);
            }
        }

        /// <summary>
        /// Builds the BuildInfo shown for a GitHub pull-request artifact in the listing. The branch
        /// fills ReleaserConfiguration and WorkstationName when it is known. WindowsUser carries
        /// the "GitHub Actions" marker that GetPersistedGitHubSourceType reads back after caching.
        /// </summary>
        private static DataTransferDto.BuildInfo CreateGitHubBuildInfo(GitHubArtifactVersion artifactVersion)
        {
            // Keeps the first 7 characters of the commit hash as the version text. For example,
            // "3f9c2a17b0e4…" becomes "3f9c2a1". A hash of 7 characters or fewer is used as it is,
            // and an empty one falls back to the artifact name.
            var shortSha = artifactVersion.HeadSha;
            if (!string.IsNullOrWhiteSpace(shortSha) && shortSha.Length > 7)
            {
                shortSha = shortSha[..7];
            }

            return new DataTransferDto.BuildInfo
            {
                Created = artifactVersion.CreatedAt,
                Files = new List<ModelFileInfo>(),
                Name = artifactVersion.ArtifactName,
                NugetPackageVersions = new List<DataTransferDto.NugetPackageVersion>(),
                ReleaserConfiguration = artifactVersion.HeadBranch ?? artifactVersion.ArtifactName,
                Version = !string.IsNullOrWhiteSpace(shortSha) ? shortSha : artifactVersion.ArtifactName,
                WindowsUser = "GitHub Actions",
                WorkstationName = artifactVersion.HeadBranch ?? "GitHub Actions"
            };
        }

        /// <summary>
        /// Builds the BuildInfo for a GitHub release asset in the listing, marked with "GitHub
        /// Releases" in WindowsUser. The friendly name falls back from release name to tag to asset
        /// name, and the version comes from GetGitHubReleaseVersion.
        /// </summary>
        private static DataTransferDto.BuildInfo CreateGitHubBuildInfo(
            GitHubReleaseAssetVersion releaseAssetVersion,
            bool preferAssetVersion = false)
        {
            var friendlyName = releaseAssetVersion.ReleaseName ??
                               releaseAssetVersion.ReleaseTagName ??
                               releaseAssetVersion.AssetName;
            var friendlyVersion = GetGitHubReleaseVersion(releaseAssetVersion, preferAssetVersion);

            return new DataTransferDto.BuildInfo
            {
                Created = releaseAssetVersion.CreatedAt,
                Files = new List<ModelFileInfo>(),
                Name = releaseAssetVersion.AssetName,
                NugetPackageVersions = new List<DataTransferDto.NugetPackageVersion>(),
                ReleaserConfiguration = releaseAssetVersion.ReleaseTagName ?? friendlyName,
                Version = friendlyVersion,
                WindowsUser = "GitHub Releases",
                WorkstationName = releaseAssetVersion.ReleaseTagName ?? "GitHub Releases"
            };
        }

        /// <summary>
        /// Derives a display version for a release asset. With preferAssetVersion, an API asset's
        /// own file name takes precedence. Otherwise the tag, release name and asset name are
        /// searched for a numeric version, and if none parses, the raw text is returned.
        /// </summary>
        private static string GetGitHubReleaseVersion(
            GitHubReleaseAssetVersion releaseAssetVersion,
            bool preferAssetVersion = false)
        {
            if (preferAssetVersion)
            {
                // Path.GetFileName drops any folder part of the asset name.
                var assetFileName = Path.GetFileName(releaseAssetVersion.AssetName);
                if (assetFileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    // Removes the last four characters, which are the ".zip" extension matched
                    // ignoring case.
                    assetFileName = assetFileName[..^".zip".Length];
                }

                if (assetFileName.StartsWith("lb-web-api-", StringComparison.OrdinalIgnoreCase))
                {
                    // Strips the "lb-web-api-" prefix, which is 11 characters long. For example,
                    // "lb-web-api-2.3.1.zip" has its ".zip" removed above and becomes "2.3.1"
                    // here. Changing the prefix literal without changing this index would cut the
                    // name in the wrong place.
                    return assetFileName[11..];
                }
            }

            // Null or blank candidates are skipped in the loop below.
            var candidates = new[]
            {
                releaseAssetVersion.ReleaseTagName,
                releaseAssetVersion.ReleaseName,
                releaseAssetVersion.AssetName
            };

            foreach (var candidate in candidates)
            {
                if (string.IsNullOrWhiteSpace(candidate))
                {
                    continue;
                }

                // Takes the first run of two to four dot-separated number groups of up to four
                // digits each. For example, "release-3.12.4-rc" yields "3.12.4". Candidates are
                // tried in the order tag, release name, then asset name.
                var versionMatch = Regex.Match(candidate, @"\d{1,4}(?:\.\d{1,4}){1,3}");
                if (versionMatch.Success)
                {
                    try
                    {
                        // ModuleVersion both validates and normalises the match. If its
                        // constructor throws, the next candidate is tried. If no candidate parses,
                        // the raw tag, name or asset name is returned below.
                        return new DataTransferDto.ModuleVersion(versionMatch.Value).ToString();
                    }
                    catch
                    {
                        // Keep scanning candidates until one contains a valid module version.
                    }
                }
            }

            // When no candidate gives a parseable version, the first non-null of tag, name and
            // asset name is returned, so a tag "nightly" stays "nightly".
            return releaseAssetVersion.ReleaseTagName ?? releaseAssetVersion.ReleaseName ?? releaseAssetVersion.AssetName;
        }

        private static GitHubRemoteSourceType GetPersistedGitHubSourceType(DataTransferDto.BuildInfo buildInfo)
        {
            // The source type of a cached build is recovered only from the WindowsUser marker that
            // CreateGitHubBuildInfo writes into BuildInfo.json. Renaming either marker string
            // would make existing caches load as GitHubRemoteSourceType.None.
            if (string.Equals(buildInfo.WindowsUser, "GitHub Releases", StringComparison.OrdinalIgnoreCase))
            {
                return GitHubRemoteSourceType.ReleaseAsset;
            }

            if (string.Equals(buildInfo.WindowsUser, "GitHub Actions", StringComparison.OrdinalIgnoreCase))
            {
                return GitHubRemoteSourceType.PullRequestArtifact;
            }

            return GitHubRemoteSourceType.None;
        }

        private static IEnumerable<string> GetConfigurationDirectories(string directory)
        {
            // A folder holding Configuration.json is a configuration folder itself, and its
            // children are not searched. Otherwise only its direct children are checked, so
            // configurations are found at most two levels below the data path.
            if (File.Exists(Path.Combine(directory, "Configuration.json")))
            {
                yield return directory;
                yield break;
            }

            foreach (var subDirectory in Directory.GetDirectories(directory))
            {
                if (File.Exists(Path.Combine(subDirectory, "Configuration.json")))
                {
                    yield return subDirectory;
                }
            }
        }

        /// <summary>
        /// Gives a pull-request configuration its display name. When a number can be parsed, the
        /// result is "PR-&lt;number&gt;", for example "PR-42". Otherwise it falls back to the
        /// fallback name, then the source, then the fixed "GitHub Pull Request".
        /// </summary>
        private static string GetGitHubPullRequestConfigurationName(
            string? sourceName,
            string? fallbackName = null)
        {
            if (BuildConfiguration.TryParseGitHubPullRequestNumber(sourceName, out var pullRequestNumber))
            {
                return $"PR-{pullRequestNumber}";
            }

            return fallbackName ?? sourceName ?? "GitHub Pull Request";
        }

        /// <summary>
        /// Forms "Release-&lt;version&gt;" from the asset's derived version, with the tag, release
        /// name or asset name as fallback.
        /// </summary>
        private static string GetGitHubReleaseConfigurationName(
            GitHubReleaseAssetVersion releaseAssetVersion,
            bool preferAssetVersion = false)
        {
            return GetGitHubReleaseConfigurationName(
                GetGitHubReleaseVersion(releaseAssetVersion, preferAssetVersion),
                releaseAssetVersion.ReleaseTagName ?? releaseAssetVersion.ReleaseName ?? releaseAssetVersion.AssetName);
        }

        /// <summary>
        /// A blank version uses the fallback name, and a null fallback gives plain "Release".
        /// </summary>
        private static string GetGitHubReleaseConfigurationName(string releaseVersion, string fallbackName)
        {
            if (!string.IsNullOrWhiteSpace(releaseVersion))
            {
                return $"Release-{releaseVersion}";
            }

            return fallbackName ?? "Release";
        }

        /// <summary>
        /// Restores the pull-request identity of a loaded configuration. Release configurations are
        /// left alone. When a number is found, it is stored, and a number parsed from the path, say
        /// 42, renames the configuration "PR-42".
        /// </summary>
        private static void NormalizeLoadedGitHubPullRequestConfiguration(BuildConfiguration configuration)
        {
            if (string.Equals(configuration.BuildCategory?.Name, "Releases", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(configuration.BuildCategory?.Description, "GitHub Release", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The PR number is looked for in the folder path first, then in the stored name.
            if (!BuildConfiguration.TryParseGitHubPullRequestNumber(configuration.Path, out var pullRequestNumber) &&
                !BuildConfiguration.TryParseGitHubPullRequestNumber(configuration.Name, out pullRequestNumber))
            {
                return;
            }

            configuration.GitHubPullRequestNumber = pullRequestNumber;
            // The path is the source and the stored name is the fallback. So when the number was
            // found only in the name, the path parse fails and the name is kept unchanged.
            configuration.Name = GetGitHubPullRequestConfigurationName(configuration.Path, configuration.Name);
        }

        /// <summary>
        /// Restores the release category and the "Release-&lt;version&gt;" name of a loaded
        /// configuration that is not a pull-request one. This happens when all its versions are
        /// release assets or its category already marks it as a release.
        /// </summary>
        private static void NormalizeLoadedGitHubReleaseConfiguration(BuildConfiguration configuration)
        {
            if (configuration.GitHubPullRequestNumber.HasValue)
            {
                return;
            }

            // Every cached version must be a release asset for this to count. An empty list does
            // not count, although the category check below can still apply.
            var hasReleaseBuildVersions = configuration.BuildVersions is { Count: > 0 } &&
                                          configuration.BuildVersions.All(version =>
                                              version.GitHubSourceType == GitHubRemoteSourceType.ReleaseAsset);
            var isReleaseCategory =
                string.Equals(
                    configuration.BuildCategory?.Description,
                    "GitHub Release",
                    StringComparison.OrdinalIgnoreCase) ||
                string.Equals(configuration.BuildCategory?.Name, "Releases", StringComparison.OrdinalIgnoreCase);

            if (!hasReleaseBuildVersions && !isReleaseCategory)
            {
                return;
            }

            // The display name is taken from the first cached version only. For example, version
            // "2.3.1" gives "Release-2.3.1".
            var releaseVersion = configuration.BuildVersions
                .FirstOrDefault()
                ?.BuildInfo
                ?.Version;
            if (string.IsNullOrWhiteSpace(releaseVersion))
            {
                return;
            }

            // The icon is kept, while name and description are reset to the release values.
            configuration.BuildCategory = new BuildCategory
            {
                Description = "GitHub Release",
                Icon = configuration.BuildCategory?.Icon,
                Name = "Releases"
            };
            configuration.Name = GetGitHubReleaseConfigurationName(releaseVersion, configuration.Name);
        }

        /// <summary>
        /// Lists the GitHub builds of one repository. Every artifact becomes a pull-request entry.
        /// Release assets become release entries, paired into API and frontend for Web, and listed
        /// one per asset otherwise. If either listing fails, the whole repository fails.
        /// </summary>
        private async Task<Result<List<RemoteVersion>>> LoadGitHubRemoteBuildsAsync(GitHubSettings settings)
        {
            // Both requests start before either is awaited, so they run concurrently.
            var gitHubArtifactsTask = _gitHubArtifactsService.ListArtifactsAsync(settings);
            var gitHubReleaseAssetsTask = _gitHubArtifactsService.ListReleaseAssetsAsync(settings);

            // Both listings are requested at the same time. If both fail, the artifacts error is
            // the one reported.
            await Task.WhenAll(gitHubArtifactsTask, gitHubReleaseAssetsTask);

            // The task has already finished after WhenAll, so this await returns at once.
            var gitHubArtifactsResult = await gitHubArtifactsTask;
            if (!gitHubArtifactsResult.Successful)
            {
                return new Error<List<RemoteVersion>>(
                    gitHubArtifactsResult.ShortMessage ?? "Failed to load GitHub artifacts.");
            }

            var gitHubReleaseAssetsResult = await gitHubReleaseAssetsTask;
            if (!gitHubReleaseAssetsResult.Successful)
            {
                return new Error<List<RemoteVersion>>(
                    gitHubReleaseAssetsResult.ShortMessage ?? "Failed to load GitHub release assets.");
            }

            var remoteVersions = gitHubArtifactsResult.Value
                .Select(artifactVersion => new RemoteVersion
                {
                    Product = settings.Product,
                    GitHubRepository = settings,
                    BuildCategory = new BuildCategory
                    {
                        Description = "GitHub Pull Request",
                        Name = "GitHub"
                    },
                    BuildInfo = CreateGitHubBuildInfo(artifactVersion),
                    GitHubAssetName = artifactVersion.ArtifactName,
                    GitHubArtifactId = artifactVersion.ArtifactId,
                    GitHubSourceType = GitHubRemoteSourceType.PullRequestArtifact,
                    Name = GetGitHubPullRequestConfigurationName(
                        artifactVersion.ArtifactName,
                        artifactVersion.ArtifactName),
                    Path = $"github://{settings.RepositoryOwner}/{settings.RepositoryName}/artifacts/{artifactVersion.ArtifactId}"
                })
                .ToList();

            var releaseAssetVersions = gitHubReleaseAssetsResult.Value;
            // For Web, only assets whose name starts with the API prefix are walked. Frontend
            // assets appear only as their partners.
            if (settings.Product == BuildProduct.Web)
            {
                foreach (var api in releaseAssetVersions.Where(asset =>
                             asset.AssetName.StartsWith("lb-web-api-", StringComparison.OrdinalIgnoreCase)))
                {
                    // A Web release pairs each API asset with the frontend asset that has the same
                    // suffix under the same tag. For example, "lb-web-api-2.3.1.zip" looks for
                    // "lb-web-blazor-server-2.3.1.zip". An API asset without such a partner is
                    // skipped, so only complete pairs are listed.
                    var frontendName = "lb-web-blazor-server-" + api.AssetName["lb-web-api-".Length..];
                    // Tag names must match exactly and case-sensitively, while the asset name
                    // comparison ignores case.
                    var frontend = releaseAssetVersions.FirstOrDefault(asset =>
                        asset.ReleaseTagName == api.ReleaseTagName &&
                        string.Equals(asset.AssetName, frontendName, StringComparison.OrdinalIgnoreCase));
                    if (frontend == null)
                    {
                        continue;
                    }

                    // One entry carries both ids: the API id as GitHubReleaseAssetId and the
                    // frontend id as GitHubFrontendAssetId, which the Web release download path
                    // requires.
                    remoteVersions.Add(new RemoteVersion
                    {
                        Product = settings.Product,
                        GitHubRepository = settings,
                        GitHubFrontendAssetId = frontend.ReleaseAssetId,
                        BuildCategory = new BuildCategory
                        {
                            Description = "GitHub Release",
                            Name = "Releases"
                        },
                        BuildInfo = CreateGitHubBuildInfo(api, preferAssetVersion: true),
                        GitHubAssetName = api.AssetName,
                        GitHubReleaseAssetId = api.ReleaseAssetId,
                        GitHubSourceType = GitHubRemoteSourceType.ReleaseAsset,
                        Name = GetGitHubReleaseConfigurationName(api, preferAssetVersion: true),
                        Path =
                            $"github://{settings.RepositoryOwner}/{settings.RepositoryName}/releases/assets/{api.ReleaseAssetId}"
                    });
                }
            }
            else
            {
                // Every other product lists each asset of each release as its own entry, with no
                // filtering by name.
                remoteVersions.AddRange(releaseAssetVersions.Select(releaseAssetVersion => new RemoteVersion
                {
                    Product = settings.Product,
                    GitHubRepository = settings,
                    BuildCategory = new BuildCategory
                    {
                        Description = "GitHub Release",
                        Name = "Releases"
                    },
                    BuildInfo = CreateGitHubBuildInfo(releaseAssetVersion),
                    GitHubAssetName = releaseAssetVersion.AssetName,
                    GitHubReleaseAssetId = releaseAssetVersion.ReleaseAssetId,
                    GitHubSourceType = GitHubRemoteSourceType.ReleaseAsset,
                    Name = GetGitHubReleaseConfigurationName(releaseAssetVersion),
                    Path =
                        $"github://{settings.RepositoryOwner}/{settings.RepositoryName}/releases/assets/{releaseAssetVersion.ReleaseAssetId}"
                }));
            }

            return new Ok<List<RemoteVersion>>(remoteVersions);
        }

        /// <summary>
        /// Loads builds from the network share with a timeout on each attempt, and retries. An
        /// empty list and an error are both retried, and on the last attempt they are returned as
        /// they are.
        /// </summary>
        private async Task<Result<List<RemoteVersion>>> LoadNetworkRemoteBuildsAsync()
        {
            var remotePath = _settingsService.Settings.RemoteBuildsLocation;
            var timeoutSeconds = _settingsService.Settings.RemoteBuildsTimeoutSeconds;

            // With a negative retry count, maxAttempts is zero, the loop never runs, and the call
            // returns the fixed "after all retry attempts" error.
            var maxRetries = _settingsService.Settings.RemoteBuildsRetryCount;
            // The retry count does not include the first try. For example, RemoteBuildsRetryCount
            // 2 gives 3 attempts.
            var maxAttempts = maxRetries + 1; // Initial attempt + retries

            Result<List<RemoteVersion>>? result = null;

            // Each attempt starts a fresh load and a fresh timeout. The last result is kept so the
            // fallback below can return it.
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    // The scan runs on the thread pool, so a hung share can be raced against the
                    // timeout instead of blocking this method.
                    var loadTask = Task.Run(async () =>
                    {
                        if (!Directory.Exists(remotePath))
                        {
                            return new Error<List<RemoteVersion>>($"Remote builds location does not exist: {remotePath}");
                        }

                        var remoteVersions = new List<RemoteVersion>();
                        await LoadRemoteBuildsFromPathAsync(remotePath, remoteVersions);
                        return new Ok<List<RemoteVersion>>(remoteVersions);
                    });

                    // A fresh delay is started for each attempt. With a 30-second timeout and 3
                    // attempts, the call waits at most about 90 seconds.
                    var timeoutTask = Task.Delay(TimeSpan.FromSeconds(timeoutSeconds));

                    // WhenAny only stops waiting. A load that times out is not cancelled and keeps
                    // running in the background while the next attempt starts.
                    var completedTask = await Task.WhenAny(loadTask, timeoutTask);

                    if (completedTask == timeoutTask)
                    {
                        result = new Error<List<RemoteVersion>>(
                            $"Loading remote builds timed out after {timeoutSeconds} seconds (attempt {attempt}/{maxAttempts}).");

                        // If this is not the last attempt, continue to next retry
                        if (attempt < maxAttempts)
                        {
                            continue;
                        }

                        // The final timeout returns a longer message that points to the settings.
                        // The per-attempt message stored in result is not returned then.
                        return new Error<List<RemoteVersion>>(
                            $"Loading remote builds timed out after {timeoutSeconds} seconds. All {maxAttempts} attempts failed. The remote location may be unreachable or slow. You can increase the timeout or retry count in Settings.");
                    }

                    // loadTask has already finished, so this only unwraps its result.
                    result = await loadTask;

                    // If we have results, return them
                    if (result.Successful && result.Value != null && result.Value.Count > 0)
                    {
                        return result;
                    }

                    // If no results but this is not the last attempt, retry
                    if (result.Successful && result.Value != null && result.Value.Count == 0 && attempt < maxAttempts)
                    {
                        continue;
                    }

                    // Either success with results, or error - return
                    if (!result.Successful && attempt < maxAttempts)
                    {
                        continue; // Retry on error too
                    }

                    // Reached on the last attempt, or after a success with a null list. An empty
                    // list from the last attempt is therefore returned as a success.
                    return result;
                }
                catch (Exception exception)
                {
                    // An exception is treated like a failed attempt and retried while attempts
                    // remain.
                    result = new Error<List<RemoteVersion>>(exception, false);

                    // If this is not the last attempt, continue to next retry
                    if (attempt < maxAttempts)
                    {
                        continue;
                    }

                    return result;
                }
            }

            // Final fallback
            return result ?? new Error<List<RemoteVersion>>("Failed to load remote builds after all retry attempts.");
        }

        /// <summary>
        /// Reads a two-level tree. Each top-level folder is a category, described by its
        /// BuildCategory.json or named after the folder, and each of its subfolders with a readable
        /// BuildInfo.json becomes one entry. Nothing deeper is searched, and results are appended
        /// to the list passed in.
        /// </summary>
        private static async Task LoadRemoteBuildsFromPathAsync(string path,
            List<RemoteVersion> remoteVersions)
        {
            var topLevelDirectories = Directory.GetDirectories(path);
            foreach (var directory in topLevelDirectories)
            {
                var buildCategoryFile = Path.Combine(directory, "BuildCategory.json");
                BuildCategory category;

                if (File.Exists(buildCategoryFile))
                {
                    var categoryResult =
                        await JsonSerializer.DeserializeAsync<BuildCategory>(buildCategoryFile);
                    // A category folder whose BuildCategory.json cannot be read is skipped
                    // entirely. A folder without that file uses its own name as the category.
                    if (!categoryResult.Successful)
                    {
                        continue;
                    }

                    category = categoryResult.Value;
                }
                else
                {
                    category = new BuildCategory { Name = Path.GetFileName(directory) };
                }

                var subDirectories = Directory.GetDirectories(directory);
                foreach (var subDirectory in subDirectories)
                {
                    var buildInfoFile = Path.Combine(subDirectory, "BuildInfo.json");
                    // Only subfolders with BuildInfo.json are listed as versions. Others are
                    // ignored silently.
                    if (File.Exists(buildInfoFile))
                    {
                        var buildResult =
                            await JsonSerializer.DeserializeAsync<DataTransferDto.BuildInfo>(buildInfoFile);
                        // An unreadable BuildInfo.json skips that folder without reporting an
                        // error.
                        if (buildResult.Successful)
                        {
                            var build = buildResult.Value;
                            // Name and Path are the version folder's own name and full path.
                            // Product and the GitHub fields stay unset.
                            var remoteVersion = new RemoteVersion
                            {
                                BuildCategory = category,
                                BuildInfo = build,
                                Name = Path.GetFileName(subDirectory),
                                Path = subDirectory
                            };

                            var generationLogPath = Path.Combine(subDirectory, "GenerationLog.log");
                            if (File.Exists(generationLogPath))
                            {
                                // A log that cannot be read leaves GenerationLog unset, and the
                                // entry is still added.
                                try
                                {
                                    remoteVersion.GenerationLog =
                                        await File.ReadAllTextAsync(generationLogPath);
                                }
                                catch
                                {
                                }
                            }

                            remoteVersions.Add(remoteVersion);
                        }
                    }
                }
            }
        }
    }
}
