/*
 * Serves a throwaway folder of zips through a separate local HTTP process shaped like the GitHub
 * REST API. The tests check that the remote-build services list, page through and copy what it
 * serves. The GitHubStandIn constructor builds the tree, picks a free port, starts the process and
 * blocks until it answers. xUnit shares that one instance across GitHubTests and disposes it after
 * the last test.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using ZENSANIA.DebugLauncher.Models;
using ZENSANIA.DebugLauncher.Services;
using static ZENSANIA.DebugLauncher.Tests.TestEnvironment;

namespace ZENSANIA.DebugLauncher.Tests;

/// <summary>
/// The GitHub API stand-in (stubs/GitHubApi), started on 127.0.0.1 over a folder of zips made
/// here: a Desktop and a Web repository, and one with more artifacts than fit on a page.
/// </summary>
public sealed class GitHubStandIn : IDisposable
{
    private readonly Process _process;

    public GitHubStandIn()
    {
        // Each fixture gets a fresh, empty folder laid out as owner/repo/artifacts for
        // pull-request zips and owner/repo/releases/tag for release assets.
        var root = NewFolder();
        var desktop = Path.Combine(root, "acme", "desktop");
        // Entries sit under one top folder named like the zip; the copy test finds Binaries
        // directly under the local path, so the copy drops that folder.
        WriteZip(Path.Combine(desktop, "artifacts", "lb-desktop-pr-42.zip"), ("lb-desktop-pr-42/Binaries/LeegooBuilderG3Launcher.exe", "pr 42"));
        WriteZip(Path.Combine(desktop, "artifacts", "lb-desktop-pr-7.zip"), ("Binaries/old.exe", "expired"));
        // Dated 100 days back; the expected listing leaves PR-7 out, so of the desktop artifacts
        // only PR-42 remains.
        File.SetLastWriteTimeUtc(Path.Combine(desktop, "artifacts", "lb-desktop-pr-7.zip"), DateTime.UtcNow.AddDays(-100));
        WriteZip(Path.Combine(desktop, "artifacts", "coverage-report.zip"), ("index.html", "report"));
        WriteZip(Path.Combine(desktop, "releases", "v5.3.0", "lb-desktop-5.3.0.zip"), ("Binaries/LeegooBuilderG3Launcher.exe", "5.3.0"));
        WriteZip(Path.Combine(desktop, "releases", "v5.4.0", "lb-desktop-5.4.0.zip"), ("Binaries/LeegooBuilderG3Launcher.exe", "draft"));
        // An empty marker file named draft beside the v5.4.0 asset; only Release-5.3.0 is
        // expected, so this release is skipped.
        WriteFile(Path.Combine(desktop, "releases", "v5.4.0", "draft"));

        var web = Path.Combine(root, "acme", "web");
        WriteZip(Path.Combine(web, "artifacts", "lb-web-pr-9-publish.zip"), ("publish/API/Lb.Api.runtimeconfig.json", "{}"), ("publish/API/Lb.Api.dll", "api"),
            ("publish/BlazorServer/Lb.Web.runtimeconfig.json", "{}"), ("publish/BlazorServer/Lb.Web.dll", "web"));
        // Same prefix and PR number as the publish zip but without a publish layout; only
        // lb-web-pr-9-publish is expected as PR-9.
        WriteZip(Path.Combine(web, "artifacts", "lb-web-pr-9.zip"), ("other.txt", "not a publish artifact"));
        WriteZip(Path.Combine(web, "releases", "v2.1.0", "lb-web-api-2.1.0.zip"), ("Lb.Api.runtimeconfig.json", "{}"), ("Lb.Api.dll", "api"));
        WriteZip(Path.Combine(web, "releases", "v2.1.0", "lb-web-blazor-server-2.1.0.zip"), ("Lb.Web.runtimeconfig.json", "{}"), ("Lb.Web.dll", "web"));
        // An API asset with no blazor-server asset of its version; the listing drops it, while the
        // paired 2.1.0 API asset is listed with its frontend id.
        WriteZip(Path.Combine(web, "releases", "v2.1.0", "lb-web-api-2.2.0.zip"), ("Lb.Api.dll", "api without frontend"));

        // 101 zips are one more than the 100 items a GitHub list page holds at most, so reading
        // them all takes a second page.
        for (var i = 0; i < 101; i++)
        {
            WriteZip(Path.Combine(root, "acme", "busy", "artifacts", $"lb-desktop-pr-{i}.zip"), ("file.txt", i.ToString()));
        }

        // Port 0 lets the OS choose a free port; the listener stops at once so the server process
        // can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        ApiAddress = $"http://127.0.0.1:{port}/";
        _process = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(AppContext.BaseDirectory, "GitHubApi.dll"), root, port.ToString() }, RedirectStandardOutput = true })!;

        using var client = new HttpClient();
        // Up to 100 tries, 100 ms apart, give startup about ten seconds before the constructor
        // throws.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            try
            {
                // Any response counts as started, even an error status, since GetAsync throws
                // HttpRequestException only when no response arrives.
                client.GetAsync(ApiAddress + "repos/acme/desktop/releases").GetAwaiter().GetResult();
                return;
            }
            catch (HttpRequestException)
            {
                Thread.Sleep(100);
            }
        }
        throw new InvalidOperationException("The GitHub API stand-in did not start.");
    }

    public string ApiAddress { get; }

    public GitHubSettings Repository(string name, string prefix, BuildProduct product) =>
        new() { Enabled = true, RepositoryOwner = "acme", RepositoryName = name, ArtifactPrefix = prefix, Product = product, ApiAddress = ApiAddress };

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }
}

/// <summary>
/// IClassFixture makes xUnit build one GitHubStandIn for the class and pass it to each test, so all
/// tests read the same tree.
/// </summary>
public class GitHubTests(GitHubStandIn gitHub) : IClassFixture<GitHubStandIn>
{
    private SettingsService TwoRepositories() => Settings(s =>
    {
        s.GitHubSettings = gitHub.Repository("desktop", "lb-desktop-", BuildProduct.Desktop);
        s.AdditionalGitHubRepositories = [gitHub.Repository("web", "lb-web-", BuildProduct.Web)];
    });

    [Fact]
    public async Task LoadRemoteBuilds_ListsArtifactsAndReleaseAssetsOfEveryRepository()
    {
        var result = await Builds(TwoRepositories()).LoadRemoteBuildsAsync();

        Assert.True(result.Successful, result.ShortMessage);
        // Reduces each build to repository, source type, name and asset name and sorts the result,
        // so the order in which repositories or pages are fetched does not matter.
        var builds = result.Value!.Select(b => $"{b.GitHubRepository!.RepositoryName} {b.GitHubSourceType} {b.Name} {b.GitHubAssetName}").Order().ToList();
        Assert.Equal([
            "desktop PullRequestArtifact PR-42 lb-desktop-pr-42",
            "desktop ReleaseAsset Release-5.3.0 lb-desktop-5.3.0",
            "web PullRequestArtifact PR-9 lb-web-pr-9-publish",
            "web ReleaseAsset Release-2.1.0 lb-web-api-2.1.0"], builds);
        // The web release must carry the asset id of its paired blazor-server zip as well as its
        // own.
        var webRelease = result.Value!.Single(b => b.Product == BuildProduct.Web && b.GitHubSourceType == GitHubRemoteSourceType.ReleaseAsset);
        Assert.NotNull(webRelease.GitHubFrontendAssetId);
        var artifact = result.Value!.Single(b => b.GitHubAssetName == "lb-desktop-pr-42");
        Assert.Equal(7, artifact.BuildInfo.Version!.Length);
    }

    [Fact]
    public async Task CopyRemoteBuild_FromArtifactAndWebReleaseBecomeLocalVersions()
    {
        var settings = TwoRepositories();
        var builds = Builds(settings);
        var remote = (await builds.LoadRemoteBuildsAsync()).Value!;
        var (artifactConfiguration, artifactVersion) = FromRemote(remote.Single(b => b.GitHubAssetName == "lb-desktop-pr-42"));
        var (releaseConfiguration, releaseVersion) = FromRemote(remote.Single(b => b.GitHubAssetName == "lb-web-api-2.1.0"));

        var artifactCopy = await builds.CopyRemoteBuildToLocalAsync(artifactVersion, artifactConfiguration);
        var releaseCopy = await builds.CopyRemoteBuildToLocalAsync(releaseVersion, releaseConfiguration);

        Assert.True(artifactCopy.Successful, artifactCopy.ShortMessage);
        Assert.True(releaseCopy.Successful, releaseCopy.ShortMessage);
        // The text written for PR 42 proves the artifact zip was unpacked with its top folder
        // dropped.
        Assert.Equal("pr 42", File.ReadAllText(Path.Combine(artifactVersion.LocalPath!, "Binaries", "LeegooBuilderG3Launcher.exe")));
        Assert.True(File.Exists(Path.Combine(releaseVersion.LocalPath!, "API", "Lb.Api.dll")));
        Assert.True(File.Exists(Path.Combine(releaseVersion.LocalPath!, "BlazorServer", "Lb.Web.dll")));
        var local = (await builds.LoadLocalVersionsAsync()).Value!;
        Assert.Equal(2, local.Count);
        Assert.Contains(local, c => c.GitHubPullRequestNumber == 42 && c.BuildVersions.Single().GitHubSourceType == GitHubRemoteSourceType.PullRequestArtifact);
        Assert.Contains(local, c => c.Product == BuildProduct.Web && c.BuildVersions.Single().GitHubSourceType == GitHubRemoteSourceType.ReleaseAsset);
    }

    [Fact]
    public async Task ListArtifacts_PagesPastOnePage()
    {
        var service = new GitHubArtifactsService(Settings());

        var result = await service.ListArtifactsAsync(gitHub.Repository("busy", "lb-desktop-", BuildProduct.Desktop));

        Assert.True(result.Successful, result.ShortMessage);
        // Counting distinct ids shows that both pages were read and that no artifact came twice.
        Assert.Equal(101, result.Value!.Select(a => a.ArtifactId).Distinct().Count());
    }

    [Fact]
    public async Task LoadRemoteBuilds_ReportsAFailingRepository()
    {
        var settings = TwoRepositories();
        settings.Settings.AdditionalGitHubRepositories!.Add(gitHub.Repository("missing", "lb-", BuildProduct.Desktop));

        var result = await Builds(settings).LoadRemoteBuildsAsync();

        Assert.False(result.Successful);
        // One failing repository fails the whole load although the other two succeed, and the
        // message gives the status and owner/name.
        Assert.Equal("Not Found: acme/missing", result.ShortMessage);
    }
}
