/*
 * Downloads and lists build outputs from a GitHub repository: workflow artifacts through Octokit's
 * Actions API, and release assets through the Releases API plus a plain HttpClient stream. Each
 * public method picks its settings the same way. It takes the explicit repository argument, or
 * else the GitHubSettings from ISettingsService, and runs them through ValidateSettings before
 * creating a client. The download methods fetch metadata first, create the target directory, then
 * copy the remote stream to the file in chunks, reporting a percentage and a byte-size message
 * through the optional callback. The list methods walk pages of 100, filter and map items into
 * version models, and sort newest first. Failures, including thrown exceptions, come back as an
 * Error result instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using ZENSANIA.DataTransfer.DTO.Common;
using ZENSANIA.DebugLauncher.Interfaces;
using ZENSANIA.DebugLauncher.Models;
using Octokit;

namespace ZENSANIA.DebugLauncher.Services
{
    public class GitHubArtifactsService : IGitHubArtifactsService
    {
        /// <summary>
        /// Items requested per page by both list methods. A page shorter than this is taken as the
        /// last one, so the loop stops without another request.
        /// </summary>
        private const int PageSize = 100;

        /// <summary>
        /// Supplies the default GitHubSettings, read at the start of each call when no repository
        /// argument is given.
        /// </summary>
        private readonly ISettingsService _settingsService;

        public GitHubArtifactsService(ISettingsService settingsService)
        {
            _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        }

        public async Task<Result> DownloadArtifactToFileAsync(long artifactId, string destinationFilePath, Action<double, string>? progressCallback = null, GitHubSettings? repository = null)
        {
            try
            {
                // Ids are checked before any settings or network work, so an invalid call fails
                // without contacting GitHub.
                if (artifactId <= 0)
                {
                    return new Error("GitHub artifact id must be greater than zero.");
                }

                if (string.IsNullOrWhiteSpace(destinationFilePath))
                {
                    return new Error("Destination file path cannot be empty.");
                }

                // An explicit repository overrides the settings service, so callers can target
                // another repository for one call.
                var settings = repository ?? _settingsService.Settings.GitHubSettings;

                // Validation reports only the first missing field. Its ShortMessage is passed
                // through, with a generic fallback when that message is null.
                var validationResult = ValidateSettings(settings);
                if (!validationResult.Successful)
                {
                    return new Error(validationResult.ShortMessage ?? "GitHub settings are invalid.");
                }

                var client = CreateClient(settings);
                // Metadata is fetched before any file is created, so an expired artifact is
                // rejected without leaving an empty file behind.
                var artifact = await client.Actions.Artifacts.GetArtifact(settings.RepositoryOwner, settings.RepositoryName, artifactId);

                if (artifact.Expired)
                {
                    return new Error($"GitHub artifact '{artifact.Name}' has expired and can no longer be downloaded.");
                }

                // GetDirectoryName gives null or empty for a bare file name such as "build.zip".
                // In that case no folder is created and the file lands in the current directory.
                var destinationDirectory = Path.GetDirectoryName(destinationFilePath);
                if (!string.IsNullOrWhiteSpace(destinationDirectory))
                {
                    Directory.CreateDirectory(destinationDirectory);
                }

                var normalizedArtifactName = NormalizeArtifactName(artifact.Name);
                // Clamped to at least 1 so the percentage division never divides by zero. An
                // artifact reporting 0 bytes then shows 100 after its first chunk, because
                // Math.Min caps the value.
                var totalBytes = Math.Max(artifact.SizeInBytes, 1);
                progressCallback?.Invoke(0, $"Downloading GitHub artifact '{normalizedArtifactName}'... (0 B/{FormatByteSize(totalBytes)})");

                // Octokit returns the artifact as a zip archive stream. File.Create truncates any
                // existing file at the destination. Both streams are disposed asynchronously when
                // the method leaves scope.
                await using var fileStream = await client.Actions.Artifacts.DownloadArtifact(settings.RepositoryOwner, settings.RepositoryName, artifactId, "zip");
                await using var targetStream = File.Create(destinationFilePath);
                long transferredBytes = 0;
                // 80 KiB buffer. Each loop pass copies one read, so the callback fires once per
                // chunk.
                var buffer = new byte[81920];

                while (true)
                {
                    var bytesRead = await fileStream.ReadAsync(buffer);
                    // A zero-byte read marks the end of the stream. It is the loop's only exit
                    // apart from an exception.
                    if (bytesRead == 0)
                    {
                        break;
                    }

                    await targetStream.WriteAsync(buffer.AsMemory(0, bytesRead));
                    transferredBytes += bytesRead;
                    // Example: 40960 of 163840 bytes gives 25. The value is capped at 100 in case
                    // the stream delivers more than the reported size.
                    var progressPercentage = Math.Min(100d, transferredBytes * 100d / totalBytes);
                    progressCallback?.Invoke(progressPercentage, $"Downloading GitHub artifact '{normalizedArtifactName}'... ({FormatByteSize(transferredBytes)}/{FormatByteSize(totalBytes)})");
                }

                // Sent after every completed copy, even when the reported size was wrong, so a
                // caller's progress ends at 100.
                progressCallback?.Invoke(100, $"GitHub artifact '{normalizedArtifactName}' downloaded. ({FormatByteSize(transferredBytes)}/{FormatByteSize(totalBytes)})");

                return new Ok();
            }
            catch (Exception ex)
            {
                // Exceptions from Octokit, the network or the file system are returned as an
                // Error, so callers only inspect the Result.
                return new Error(ex);
            }
        }

        /// <summary>
        /// assetName only changes the name shown in progress messages and falls back to the asset's
        /// own name. Unlike the artifact download, this method streams through a separate
        /// HttpClient built by CreateDownloadClient rather than through Octokit.
        /// </summary>
        public async Task<Result> DownloadReleaseAssetToFileAsync(
            int releaseAssetId,
            string destinationFilePath,
            string? assetName = null,
            Action<double, string>? progressCallback = null,
            GitHubSettings? repository = null)
        {
            try
            {
                if (releaseAssetId <= 0)
                {
                    return new Error("GitHub release asset id must be greater than zero.");
                }

                if (string.IsNullOrWhiteSpace(destinationFilePath))
                {
                    return new Error("Destination file path cannot be empty.");
                }

                var settings = repository ?? _settingsService.Settings.GitHubSettings;

                var validationResult = ValidateSettings(settings);
                if (!validationResult.Successful)
                {
                    return new Error(validationResult.ShortMessage ?? "GitHub settings are invalid.");
                }

                var client = CreateClient(settings);
                // Asset metadata supplies the URL that is requested. It also gives the size used
                // when the response carries no Content-Length.
                var releaseAsset = await client.Repository.Release.GetAsset(settings.RepositoryOwner, settings.RepositoryName, releaseAssetId);
                var normalizedAssetName = NormalizeArtifactName(assetName ?? releaseAsset.Name);

                var destinationDirectory = Path.GetDirectoryName(destinationFilePath);
                if (!string.IsNullOrWhiteSpace(destinationDirectory))
                {
                    Directory.CreateDirectory(destinationDirectory);
                }

                using var httpClient = CreateDownloadClient(settings);
                using var request = new HttpRequestMessage(HttpMethod.Get, releaseAsset.Url);
                // ResponseHeadersRead returns once headers arrive, so the body streams into the
                // file instead of being buffered in memory. EnsureSuccessStatusCode turns an HTTP
                // error status into an exception that the catch below converts.
                using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();

                // The response's Content-Length is preferred over the metadata size. The floor of
                // 1 guards the division as in the artifact download.
                var totalBytes = Math.Max(response.Content.Headers.ContentLength ?? releaseAsset.Size, 1);
                progressCallback?.Invoke(0, $"Downloading GitHub release '{normalizedAssetName}'... (0 B/{FormatByteSize(totalBytes)})");

                await using var sourceStream = await response.Content.ReadAsStreamAsync();
                await using var targetStream = File.Create(destinationFilePath);
                long transferredBytes = 0;
                var buffer = new byte[81920];

                while (true)
                {
                    var bytesRead = await sourceStream.ReadAsync(buffer);
                    if (bytesRead == 0)
                    {
                        break;
                    }

                    await targetStream.WriteAsync(buffer.AsMemory(0, bytesRead));
                    transferredBytes += bytesRead;
                    var progressPercentage = Math.Min(100d, transferredBytes * 100d / totalBytes);
                    progressCallback?.Invoke(progressPercentage, $"Downloading GitHub release '{normalizedAssetName}'... ({FormatByteSize(transferredBytes)}/{FormatByteSize(totalBytes)})");
                }

                progressCallback?.Invoke(100, $"GitHub release '{normalizedAssetName}' downloaded. ({FormatByteSize(transferredBytes)}/{FormatByteSize(totalBytes)})");

                return new Ok();
            }
            catch (Exception ex)
            {
                return new Error(ex);
            }
        }

        /// <summary>
        /// Gathers non-expired artifacts from every page whose normalized name passes
        /// settings.MatchesArtifactName. Example: 250 artifacts come as pages of 100, 100 and 50,
        /// and the short third page ends the loop. Exactly 200 needs a third request, which returns
        /// an empty page.
        /// </summary>
        public async Task<Result<List<GitHubArtifactVersion>>> ListArtifactsAsync(GitHubSettings? repository = null)
        {
            try
            {
                var settings = repository ?? _settingsService.Settings.GitHubSettings;

                var validationResult = ValidateSettings(settings);
                if (!validationResult.Successful)
                {
                    return new Error<List<GitHubArtifactVersion>>(validationResult.ShortMessage ?? "GitHub settings are invalid.");
                }

                var client = CreateClient(settings);
                var artifacts = new List<GitHubArtifactVersion>();
                var page = 1;

                while (true)
                {
                    var request = new ListArtifactsRequest
                    {
                        Page = page,
                        PerPage = PageSize
                    };

                    var response = await client.Actions.Artifacts.ListArtifacts(settings.RepositoryOwner, settings.RepositoryName, request);
                    if (response.Artifacts.Count == 0)
                    {
                        break;
                    }

                    // The name is normalized before matching and before storing, so "app.zip" is
                    // matched and listed as "app". HeadBranch and HeadSha stay null when the
                    // artifact has no workflow run.
                    artifacts.AddRange(response.Artifacts
                        .Where(artifact => !artifact.Expired)
                        .Where(artifact => settings.MatchesArtifactName(NormalizeArtifactName(artifact.Name)))
                        .Select(artifact => new GitHubArtifactVersion
                        {
                            ArtifactId = artifact.Id,
                            ArtifactName = NormalizeArtifactName(artifact.Name),
                            CreatedAt = artifact.CreatedAt,
                            HeadBranch = artifact.WorkflowRun?.HeadBranch,
                            HeadSha = artifact.WorkflowRun?.HeadSha,
                            SizeInBytes = artifact.SizeInBytes
                        }));

                    if (response.Artifacts.Count < PageSize)
                    {
                        break;
                    }

                    page++;
                }

                // Sorting happens after all pages are gathered: newest CreatedAt first, with ties
                // broken by name.
                return new Ok<List<GitHubArtifactVersion>>(artifacts
                    .OrderByDescending(artifact => artifact.CreatedAt)
                    .ThenBy(artifact => artifact.ArtifactName)
                    .ToList());
            }
            catch (Exception ex)
            {
                return new Error<List<GitHubArtifactVersion>>(ex);
            }
        }

        /// <summary>
        /// Collects assets of non-draft releases across all pages, using the same stop rules as
        /// ListArtifactsAsync.
        /// </summary>
        public async Task<Result<List<GitHubReleaseAssetVersion>>> ListReleaseAssetsAsync(GitHubSettings? repository = null)
        {
            try
            {
                var settings = repository ?? _settingsService.Settings.GitHubSettings;

                var validationResult = ValidateSettings(settings);
                if (!validationResult.Successful)
                {
                    return new Error<List<GitHubReleaseAssetVersion>>(validationResult.ShortMessage ?? "GitHub settings are invalid.");
                }

                var client = CreateClient(settings);
                var releaseAssets = new List<GitHubReleaseAssetVersion>();
                var page = 1;

                while (true)
                {
                    // PageCount 1 with StartPage makes Octokit fetch exactly one page per call, so
                    // this loop controls paging and stopping itself.
                    var releases = await client.Repository.Release.GetAll(
                        settings.RepositoryOwner,
                        settings.RepositoryName,
                        new ApiOptions
                        {
                            PageCount = 1,
                            PageSize = PageSize,
                            StartPage = page
                        });

                    if (releases.Count == 0)
                    {
                        break;
                    }

                    foreach (var release in releases.Where(release => !release.Draft))
                    {
                        // A null Assets collection counts as empty, and only assets in state
                        // "uploaded" (any case) are kept. The raw asset name is matched, while the
                        // stored AssetName drops a trailing .zip. CreatedAt is the release's
                        // publish time, or the asset's update time when that is absent, taken as
                        // UTC. A blank release name becomes null.
                        releaseAssets.AddRange((release.Assets ?? Array.Empty<ReleaseAsset>())
                            .Where(asset => asset.State.Equals("uploaded", StringComparison.OrdinalIgnoreCase))
                            .Where(asset => settings.MatchesReleaseAssetName(asset.Name))
                            .Select(asset => new GitHubReleaseAssetVersion
                            {
                                AssetName = NormalizeArtifactName(asset.Name),
                                CreatedAt = (release.PublishedAt ?? asset.UpdatedAt).UtcDateTime,
                                ReleaseAssetId = asset.Id,
                                ReleaseName = string.IsNullOrWhiteSpace(release.Name) ? null : release.Name,
                                ReleaseTagName = release.TagName,
                                SizeInBytes = asset.Size
                            }));
                    }

                    if (releases.Count < PageSize)
                    {
                        break;
                    }

                    page++;
                }

                // Ordered newest first, then by tag and asset name, which keeps assets of the same
                // release together in a fixed order.
                return new Ok<List<GitHubReleaseAssetVersion>>(releaseAssets
                    .OrderByDescending(asset => asset.CreatedAt)
                    .ThenBy(asset => asset.ReleaseTagName)
                    .ThenBy(asset => asset.AssetName)
                    .ToList());
            }
            catch (Exception ex)
            {
                return new Error<List<GitHubReleaseAssetVersion>>(ex);
            }
        }

        /// <summary>
        /// Points Octokit at settings.ApiAddress. new Uri throws on a missing or malformed address,
        /// and the caller's catch turns that into an Error. Without a token the client sends
        /// unauthenticated requests.
        /// </summary>
        private static GitHubClient CreateClient(GitHubSettings settings)
        {
            var client = new GitHubClient(new ProductHeaderValue("ZENSANIA.DebugLauncher"), new Uri(settings.ApiAddress));
            if (!string.IsNullOrWhiteSpace(settings.PersonalAccessToken))
            {
                client.Credentials = new Credentials(settings.PersonalAccessToken);
            }

            return client;
        }

        /// <summary>
        /// A new HttpClient per download, disposed by the caller's using. The octet-stream Accept
        /// header asks the asset URL for the binary content rather than its JSON description. A set
        /// token is sent with the "token" authorization scheme.
        /// </summary>
        private static HttpClient CreateDownloadClient(GitHubSettings settings)
        {
            var client = new HttpClient();
            client.DefaultRequestHeaders.UserAgent.Add(new System.Net.Http.Headers.ProductInfoHeaderValue("ZENSANIA.DebugLauncher", "1.0"));
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/octet-stream"));

            if (!string.IsNullOrWhiteSpace(settings.PersonalAccessToken))
            {
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("token", settings.PersonalAccessToken);
            }

            return client;
        }

        /// <summary>
        /// Strips one trailing .zip of any case. For example, "Build.ZIP" becomes "Build" and
        /// "a.zip.zip" becomes "a.zip". Null, empty or whitespace names become an empty string.
        /// </summary>
        private static string NormalizeArtifactName(string artifactName)
        {
            if (string.IsNullOrWhiteSpace(artifactName))
            {
                return string.Empty;
            }

            return artifactName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                ? artifactName[..^4]
                : artifactName;
        }

        /// <summary>
        /// Divides by 1024 until the value drops below 1024 or the unit reaches TB. Example: 1536
        /// becomes 1.5 and prints "1.5 KB", while 1023 stays "1023 B" with no decimal. Negative
        /// counts print as 0 B, and the decimal separator follows the current culture.
        /// </summary>
        private static string FormatByteSize(long byteCount)
        {
            string[] suffixes = ["B", "KB", "MB", "GB", "TB"];
            double value = Math.Max(byteCount, 0);
            var suffixIndex = 0;

            while (value >= 1024 && suffixIndex < suffixes.Length - 1)
            {
                value /= 1024;
                suffixIndex++;
            }

            return suffixIndex == 0
                ? $"{value:0} {suffixes[suffixIndex]}"
                : $"{value:0.0} {suffixes[suffixIndex]}";
        }

        /// <summary>
        /// Checks the fields in a fixed order and returns only the first failure. ArtifactPrefix is
        /// required for every caller, including the release asset methods.
        /// </summary>
        private static Result ValidateSettings(GitHubSettings? settings)
        {
            if (settings == null)
            {
                return new Error("GitHub settings are not available.");
            }

            if (string.IsNullOrWhiteSpace(settings.RepositoryOwner))
            {
                return new Error("GitHub repository owner is required.");
            }

            if (string.IsNullOrWhiteSpace(settings.RepositoryName))
            {
                return new Error("GitHub repository name is required.");
            }

            if (string.IsNullOrWhiteSpace(settings.ArtifactPrefix))
            {
                return new Error("GitHub artifact prefix is required.");
            }

            return new Ok();
        }
    }
}
