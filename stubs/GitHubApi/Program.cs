// Stand-in for the GitHub REST API, for running and testing the launcher without github.com.
// It serves the calls the launcher's Octokit client makes, computed from a folder of zip files:
//   <folder>/<owner>/<repo>/artifacts/<name>.zip          workflow artifacts
//   <folder>/<owner>/<repo>/releases/<tag>/<asset>.zip    release assets; a file named "draft"
//                                                         in the tag folder marks a draft release
// Ids come from the paths, sizes from the files, dates from the files' write times, the head SHA
// from the zip's content; an artifact expires 90 days after it was written, as GitHub's default.
// Start: dotnet run --project stubs/GitHubApi -- <folder> <port>   (listens on 127.0.0.1)
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

var root = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
var port = args.Length > 1 ? int.Parse(args[1]) : 5099;
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"GitHub API stand-in serving {root} on http://127.0.0.1:{port}/");

while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => GitHubApi.Handle(context, root));
}

internal static class GitHubApi
{
    private static readonly TimeSpan ArtifactRetention = TimeSpan.FromDays(90);

    public static void Handle(HttpListenerContext context, string root)
    {
        var response = context.Response;
        try
        {
            var request = context.Request;
            var path = request.Url!.AbsolutePath.TrimEnd('/');
            // Octokit puts a non-github.com address under /api/v3, as for GitHub Enterprise.
            var prefix = path.StartsWith("/api/v3/", StringComparison.Ordinal) ? "/api/v3" : string.Empty;
            var baseUrl = $"http://{request.Url.Authority}{prefix}";
            path = path[prefix.Length..];
            var page = int.TryParse(request.QueryString["page"], out var p) && p > 0 ? p : 1;
            var perPage = int.TryParse(request.QueryString["per_page"], out var pp) && pp > 0 ? Math.Min(pp, 100) : 30;

            var match = Regex.Match(path, @"^/repos/([^/]+)/([^/]+)/(actions/artifacts|releases)(?:/(assets/)?(\d+)(/zip)?)?$");
            if (!match.Success)
            {
                WriteJson(response, 404, new { message = "Not Found" });
                return;
            }

            if (!Directory.Exists(Path.Combine(root, match.Groups[1].Value, match.Groups[2].Value)))
            {
                WriteJson(response, 404, new { message = $"Not Found: {match.Groups[1].Value}/{match.Groups[2].Value}" });
                return;
            }

            var repository = new Repository(root, match.Groups[1].Value, match.Groups[2].Value, baseUrl);
            var id = match.Groups[5].Success ? long.Parse(match.Groups[5].Value) : (long?)null;

            if (match.Groups[3].Value == "actions/artifacts")
            {
                var artifacts = repository.Artifacts();
                if (id == null)
                {
                    SetNextLink(response, request.Url, page, perPage, artifacts.Count);
                    WriteJson(response, 200, new { total_count = artifacts.Count, artifacts = artifacts.Skip((page - 1) * perPage).Take(perPage).Select(a => a.Json) });
                    return;
                }

                var artifact = artifacts.FirstOrDefault(a => a.Id == id);
                if (artifact == null || match.Groups[4].Success)
                {
                    WriteJson(response, 404, new { message = "Not Found" });
                }
                else if (match.Groups[6].Success)
                {
                    WriteFile(response, artifact.File);
                }
                else
                {
                    WriteJson(response, 200, artifact.Json);
                }
                return;
            }

            var releases = repository.Releases();
            if (id == null && !match.Groups[4].Success)
            {
                SetNextLink(response, request.Url, page, perPage, releases.Count);
                WriteJson(response, 200, releases.Skip((page - 1) * perPage).Take(perPage).Select(r => r.Json));
                return;
            }

            var asset = match.Groups[4].Success && !match.Groups[6].Success
                ? releases.SelectMany(r => r.Assets).FirstOrDefault(a => a.Id == id)
                : null;
            if (asset == null)
            {
                WriteJson(response, 404, new { message = "Not Found" });
            }
            else if (request.AcceptTypes?.Any(type => type.StartsWith("application/octet-stream", StringComparison.OrdinalIgnoreCase)) == true)
            {
                WriteFile(response, asset.File);
            }
            else
            {
                WriteJson(response, 200, asset.Json);
            }
        }
        catch (Exception exception)
        {
            WriteJson(response, 500, new { message = exception.Message });
        }
    }

    /// <summary>A positive id that stays the same for the same file.</summary>
    private static int StableId(string relativePath) =>
        (int)(BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes(relativePath.Replace('\\', '/')))) & int.MaxValue) | 1;

    private static void SetNextLink(HttpListenerResponse response, Uri url, int page, int perPage, int total)
    {
        if (page * perPage < total)
        {
            var next = new UriBuilder(url) { Query = $"page={page + 1}&per_page={perPage}" };
            response.AddHeader("Link", $"<{next.Uri}>; rel=\"next\"");
        }
    }

    private static void WriteJson(HttpListenerResponse response, int status, object value)
    {
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        var body = JsonSerializer.SerializeToUtf8Bytes(value);
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
        response.Close();
    }

    private static void WriteFile(HttpListenerResponse response, string file)
    {
        response.StatusCode = 200;
        response.ContentType = "application/zip";
        using (var stream = File.OpenRead(file))
        {
            response.ContentLength64 = stream.Length;
            stream.CopyTo(response.OutputStream);
        }
        response.Close();
    }

    private sealed record Artifact(long Id, string File, object Json);

    private sealed record Asset(long Id, string File, object Json);

    private sealed record Release(DateTime PublishedAt, IReadOnlyList<Asset> Assets, object Json);

    private sealed class Repository(string root, string owner, string name, string baseUrl)
    {
        private readonly string _path = Path.Combine(root, owner, name);
        private readonly string _url = $"{baseUrl}/repos/{owner}/{name}";

        /// <summary>Newest first, as GitHub lists them.</summary>
        public List<Artifact> Artifacts()
        {
            var folder = Path.Combine(_path, "artifacts");
            if (!Directory.Exists(folder))
            {
                return [];
            }

            return Directory.GetFiles(folder, "*.zip")
                .Select(file => new FileInfo(file))
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .Select(file =>
                {
                    var id = StableId(Path.GetRelativePath(root, file.FullName));
                    var created = file.LastWriteTimeUtc;
                    return new Artifact(id, file.FullName, new
                    {
                        id,
                        node_id = $"A_{id}",
                        name = Path.GetFileNameWithoutExtension(file.Name),
                        size_in_bytes = file.Length,
                        url = $"{_url}/actions/artifacts/{id}",
                        archive_download_url = $"{_url}/actions/artifacts/{id}/zip",
                        expired = created + ArtifactRetention < DateTime.UtcNow,
                        created_at = created,
                        updated_at = created,
                        expires_at = created + ArtifactRetention,
                        workflow_run = new
                        {
                            id,
                            head_sha = Convert.ToHexStringLower(SHA1.HashData(File.ReadAllBytes(file.FullName)))
                        }
                    });
                })
                .ToList();
        }

        /// <summary>Newest first; a draft has no publication date.</summary>
        public List<Release> Releases()
        {
            var folder = Path.Combine(_path, "releases");
            if (!Directory.Exists(folder))
            {
                return [];
            }

            return Directory.GetDirectories(folder)
                .Select(directory =>
                {
                    var tag = Path.GetFileName(directory);
                    var id = StableId(Path.GetRelativePath(root, directory));
                    var draft = File.Exists(Path.Combine(directory, "draft"));
                    var files = Directory.GetFiles(directory, "*.zip").Select(file => new FileInfo(file)).OrderBy(file => file.Name).ToList();
                    var published = files.Select(file => file.LastWriteTimeUtc).DefaultIfEmpty(Directory.GetLastWriteTimeUtc(directory)).Max();
                    var assets = files.Select(file =>
                    {
                        var assetId = StableId(Path.GetRelativePath(root, file.FullName));
                        return new Asset(assetId, file.FullName, new
                        {
                            url = $"{_url}/releases/assets/{assetId}",
                            id = assetId,
                            node_id = $"RA_{assetId}",
                            name = file.Name,
                            state = "uploaded",
                            content_type = "application/zip",
                            size = file.Length,
                            download_count = 0,
                            created_at = file.LastWriteTimeUtc,
                            updated_at = file.LastWriteTimeUtc,
                            browser_download_url = $"{_url}/releases/assets/{assetId}"
                        });
                    }).ToList();
                    return new Release(published, assets, new
                    {
                        url = $"{_url}/releases/{id}",
                        assets_url = $"{_url}/releases/{id}/assets",
                        id,
                        node_id = $"RE_{id}",
                        tag_name = tag,
                        name = tag,
                        draft,
                        prerelease = false,
                        created_at = published,
                        published_at = draft ? (DateTime?)null : published,
                        assets = assets.Select(asset => asset.Json)
                    });
                })
                .OrderByDescending(release => release.PublishedAt)
                .ToList();
        }
    }
}
