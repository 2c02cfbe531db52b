using ZENSANIA.DataTransfer.DTO.Releaser;
using ZENSANIA.DebugLauncher.Models;
using ZENSANIA.DebugLauncher.Services;
using static ZENSANIA.DebugLauncher.Tests.TestEnvironment;

namespace ZENSANIA.DebugLauncher.Tests;

public class BuildsServiceTests
{
    [Fact]
    public async Task LoadLocalVersions_ListsConfigurationsWithTheirVersions()
    {
        var settings = Settings();
        var configurationPath = Path.Combine(settings.Settings.LocalDataPath!, "Branches", "main");
        WriteJson(Path.Combine(configurationPath, "Configuration.json"),
            new { Name = "main", BuildCategory = new { Name = "Branches" }, Product = BuildProduct.Desktop });
        WriteJson(Path.Combine(configurationPath, "20240131-142500", "BuildInfo.json"),
            new BuildInfo { Name = "main", Version = "5.3.1", Created = new DateTime(2024, 1, 31, 14, 25, 0) });
        WriteFile(Path.Combine(configurationPath, "no-build-info", "file.txt"));

        var result = await Builds(settings).LoadLocalVersionsAsync();

        Assert.True(result.Successful, result.ShortMessage);
        var configuration = Assert.Single(result.Value!);
        Assert.Equal("main", configuration.Name);
        Assert.True(configuration.IsLocal);
        var version = Assert.Single(configuration.BuildVersions);
        Assert.Equal("5.3.1", version.BuildInfo.Version);
        Assert.Equal(Path.Combine(configurationPath, "20240131-142500"), version.LocalPath);
    }

    [Fact]
    public async Task LoadRemoteBuilds_ListsShareBuildsWithTheirCategory()
    {
        var share = NewFolder();
        ShareBuild(share, "Branches", "main", "5.3.0", new DateTime(2024, 1, 1));
        ShareBuild(share, "rel", "Release-5.2", "5.2.0", new DateTime(2023, 6, 1));
        WriteJson(Path.Combine(share, "rel", "BuildCategory.json"), new { Name = "Releases", Description = "Release builds" });
        var settings = Settings(s => { s.LocalBuildsEnabled = true; s.RemoteBuildsLocation = share; });

        var result = await Builds(settings).LoadRemoteBuildsAsync();

        Assert.True(result.Successful, result.ShortMessage);
        Assert.Collection(result.Value!,
            main =>
            {
                Assert.Equal("main", main.Name);
                Assert.Equal("Branches", main.BuildCategory.Name);
                Assert.Equal(Path.Combine(share, "Branches", "main"), main.Path);
            },
            release =>
            {
                Assert.Equal("Release-5.2", release.Name);
                Assert.Equal("Releases", release.BuildCategory.Name);
                Assert.Equal("Release builds", release.BuildCategory.Description);
            });
    }

    [Fact]
    public async Task LoadRemoteBuilds_ReportsMissingShareAfterRetriesAndTimeout()
    {
        var missing = Settings(s => { s.LocalBuildsEnabled = true; s.RemoteBuildsLocation = Path.Combine(NewFolder(), "gone"); s.RemoteBuildsRetryCount = 1; });
        var timedOut = Settings(s => { s.LocalBuildsEnabled = true; s.RemoteBuildsLocation = NewFolder(); s.RemoteBuildsTimeoutSeconds = 0; s.RemoteBuildsRetryCount = 1; });
        var empty = Settings(s => { s.LocalBuildsEnabled = true; s.RemoteBuildsLocation = NewFolder(); s.RemoteBuildsRetryCount = 1; });

        var missingResult = await Builds(missing).LoadRemoteBuildsAsync();
        var timedOutResult = await Builds(timedOut).LoadRemoteBuildsAsync();
        var emptyResult = await Builds(empty).LoadRemoteBuildsAsync();

        Assert.False(missingResult.Successful);
        Assert.StartsWith("Remote builds location does not exist", missingResult.ShortMessage);
        Assert.False(timedOutResult.Successful);
        Assert.Contains("All 2 attempts failed", timedOutResult.ShortMessage);
        Assert.True(emptyResult.Successful);
        Assert.Empty(emptyResult.Value!);
    }

    [Fact]
    public async Task CopyRemoteBuild_FromShareZipBecomesLocalVersion()
    {
        var share = NewFolder();
        var created = new DateTime(2024, 3, 5, 6, 7, 8);
        ShareBuild(share, "Branches", "main", "5.3.0", created, ("Binaries/LeegooBuilderG3Launcher.exe", "exe"), ("Binaries/bin/appsettings.json", "{}"));
        var settings = Settings(s => { s.LocalBuildsEnabled = true; s.RemoteBuildsLocation = share; });
        var builds = Builds(settings);
        var (configuration, version) = FromRemote(Assert.Single((await builds.LoadRemoteBuildsAsync()).Value!));
        var progress = new List<double>();

        var result = await builds.CopyRemoteBuildToLocalAsync(version, configuration, (value, _) => progress.Add(value));

        Assert.True(result.Successful, result.ShortMessage);
        Assert.True(version.IsLocal);
        Assert.Equal("20240305-060708", Path.GetFileName(version.LocalPath));
        Assert.True(File.Exists(Path.Combine(version.LocalPath!, "Binaries", "LeegooBuilderG3Launcher.exe")));
        Assert.Equal(100, progress[^1]);
        var local = Assert.Single((await builds.LoadLocalVersionsAsync()).Value!);
        Assert.Equal("main", local.Name);
        Assert.Equal("5.3.0", Assert.Single(local.BuildVersions).BuildInfo.Version);
    }

    [Fact]
    public async Task CopyRemoteBuild_DeploysDefaultProfileAndPrunesToMaximum()
    {
        var share = NewFolder();
        var sharePath = ShareBuild(share, "Branches", "dev", "1.0.0", new DateTime(2024, 1, 1));
        var settings = Settings(s => { s.LocalBuildsEnabled = true; s.RemoteBuildsLocation = share; s.MaxVersionsPerConfiguration = 1; });
        var profiles = new AppSettingsLocalService(settings);
        var profileName = "Deploy-" + Guid.NewGuid().ToString("N")[..8];
        await profiles.CreateProfileAsync(profileName);
        await profiles.SaveProfileJsonAsync(profileName, """{ "Feature": true }""");
        await profiles.SetDefaultProfileAsync(profileName);
        var builds = Builds(settings);
        var (configuration, oldVersion) = FromRemote(Assert.Single((await builds.LoadRemoteBuildsAsync()).Value!));
        Assert.True((await builds.CopyRemoteBuildToLocalAsync(oldVersion, configuration)).Successful);
        WriteJson(Path.Combine(sharePath, "BuildInfo.json"), new BuildInfo { Name = "dev", Version = "1.0.1", Created = new DateTime(2024, 2, 1) });
        var newVersion = new BuildVersion { BuildInfo = new BuildInfo { Name = "dev", Version = "1.0.1", Created = new DateTime(2024, 2, 1) }, RemotePath = sharePath };
        configuration.BuildVersions.Add(newVersion);

        var result = await builds.CopyRemoteBuildToLocalAsync(newVersion, configuration);

        Assert.True(result.Successful, result.ShortMessage);
        Assert.Contains("Feature", File.ReadAllText(Path.Combine(newVersion.LocalPath!, "Binaries", "bin", "appsettings.local.json")));
        Assert.False(Directory.Exists(oldVersion.LocalPath));
        Assert.Equal(newVersion, Assert.Single(configuration.BuildVersions, v => v.IsLocal));
    }

    [Fact]
    public async Task CopyRemoteBuild_ReportsMissingZip()
    {
        var share = NewFolder();
        var path = Path.Combine(share, "Branches", "empty");
        WriteJson(Path.Combine(path, "BuildInfo.json"), new BuildInfo { Name = "empty", Created = new DateTime(2024, 1, 1) });
        var settings = Settings(s => { s.LocalBuildsEnabled = true; s.RemoteBuildsLocation = share; });
        var builds = Builds(settings);
        var (configuration, version) = FromRemote(Assert.Single((await builds.LoadRemoteBuildsAsync()).Value!));

        var result = await builds.CopyRemoteBuildToLocalAsync(version, configuration);

        Assert.False(result.Successful);
        Assert.StartsWith("Zip file not found", result.ShortMessage);
    }

    [Fact]
    public async Task CopyRemoteBuild_OfReleaseAddsCustomerIdWithoutLogin()
    {
        var share = NewFolder();
        ShareBuild(share, "Releases", "Release-5.3", "5.3.0", new DateTime(2024, 1, 1), ("Binaries/bin/appsettings.json", """{ "Logging": { "Level": "Info" } }"""));
        var customerId = Guid.NewGuid();
        var settings = Settings(s => { s.LocalBuildsEnabled = true; s.RemoteBuildsLocation = share; s.EspSettings!.CustomerId = customerId; });
        var builds = Builds(settings);
        var (configuration, version) = FromRemote(Assert.Single((await builds.LoadRemoteBuildsAsync()).Value!));

        var result = await builds.CopyRemoteBuildToLocalAsync(version, configuration);

        Assert.True(result.Successful, result.ShortMessage);
        var appSettings = File.ReadAllText(Path.Combine(version.LocalPath!, "Binaries", "bin", "appsettings.json"));
        Assert.Contains($"{{{customerId:D}}}", appSettings);
        Assert.Contains("Logging", appSettings);
        Assert.False(File.Exists(Path.Combine(version.LocalPath!, "Binaries", "bin", "license.json")));
    }

    [Fact]
    public async Task DeleteLocalVersion_RemovesConfigurationFolderWithItsLastVersion()
    {
        var settings = Settings();
        var configuration = LocalConfiguration(settings, "feature");
        var first = LocalVersion(configuration, new DateTime(2024, 1, 1));
        var second = LocalVersion(configuration, new DateTime(2024, 1, 2));
        var builds = Builds(settings);

        var firstResult = await builds.DeleteLocalVersionAsync(first, configuration);
        Assert.True(firstResult.Successful, firstResult.ShortMessage);
        Assert.True(Directory.Exists(configuration.Path));
        var secondResult = await builds.DeleteLocalVersionAsync(second, configuration);

        Assert.True(secondResult.Successful, secondResult.ShortMessage);
        Assert.False(Directory.Exists(configuration.Path));
        Assert.False(configuration.IsLocal);
        Assert.False((await builds.DeleteLocalVersionAsync(second, configuration)).Successful);
    }

    [Fact]
    public void ExePaths_ResolveInsideTheLocalVersion()
    {
        var settings = Settings();
        var configuration = LocalConfiguration(settings, "exe");
        var version = LocalVersion(configuration, new DateTime(2024, 1, 1));
        var builds = Builds(settings);
        Assert.False(builds.GetLauncherExePath(version, configuration).Successful);
        WriteFile(Path.Combine(version.LocalPath!, "Binaries", "LeegooBuilderG3Launcher.exe"));
        WriteFile(Path.Combine(version.LocalPath!, "Binaries", "bin", "ZENSANIA.LeegooBuilder.Client.GUI.Shell.exe"));

        Assert.Equal(Path.Combine(version.LocalPath!, "Binaries", "LeegooBuilderG3Launcher.exe"), builds.GetLauncherExePath(version, configuration).Value);
        Assert.Equal(Path.Combine(version.LocalPath!, "Binaries", "bin", "ZENSANIA.LeegooBuilder.Client.GUI.Shell.exe"), builds.GetLbExePath(version, configuration).Value);
        Assert.False(builds.GetLbExePath(new BuildVersion { IsLocal = false }, configuration).Successful);
    }

    [Fact]
    public async Task CleanupAllBuilds_KeepsNewestAndRecentVersions()
    {
        var settings = Settings();
        var aged = LocalConfiguration(settings, "aged");
        var agedVersions = new[] { DateTime.Now, DateTime.Now.AddDays(-30) }.Select(d => LocalVersion(aged, d)).ToList();
        var busy = LocalConfiguration(settings, "busy");
        var busyVersions = new[] { DateTime.Now, DateTime.Now.AddHours(-1), DateTime.Now.AddHours(-2) }.Select(d => LocalVersion(busy, d)).ToList();

        var result = await Builds(settings).CleanupAllBuildsAsync(2, 7, [aged, busy]);

        Assert.True(result.Successful, result.ShortMessage);
        Assert.Equal(2, result.Value!.VersionsDeleted);
        Assert.Equal([true, false], agedVersions.Select(v => Directory.Exists(v.LocalPath)));
        Assert.Equal([true, true, false], busyVersions.Select(v => Directory.Exists(v.LocalPath)));
    }

    [Fact]
    public async Task CleanupAllBuildsCompletely_DeletesEveryVersionAndConfigurationFolder()
    {
        var settings = Settings();
        var configuration = LocalConfiguration(settings, "all");
        LocalVersion(configuration, DateTime.Now);
        LocalVersion(configuration, DateTime.Now.AddDays(-1));

        var result = await Builds(settings).CleanupAllBuildsCompletelyAsync([configuration]);

        Assert.True(result.Successful, result.ShortMessage);
        Assert.Equal(2, result.Value!.VersionsDeleted);
        Assert.False(Directory.Exists(configuration.Path));
    }
}
