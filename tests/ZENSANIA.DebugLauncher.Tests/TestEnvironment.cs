/*
 * Redirects the app-data folder to a per-run temp folder before any code in the test assembly
 * runs, and offers helpers that build services and write folders, JSON files and zips. Settings
 * and Builds wire the services so that they share one SettingsService. The other helpers lay out
 * remote, share and local builds as the services expect to find them.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;
using ZENSANIA.DataTransfer.DTO.Releaser;
using ZENSANIA.DebugLauncher.Models;
using ZENSANIA.DebugLauncher.Services;

// The services share the application-data folder, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZENSANIA.DebugLauncher.Tests;

/// <summary>
/// Points the application-data folder at a temp folder before any service reads it, and joins
/// the services as the launcher's start does.
/// </summary>
internal static class TestEnvironment
{
    /// <summary>
    /// A new Guid per run keeps parallel or leftover runs in separate temp folders.
    /// </summary>
    public static readonly string AppData = Path.Combine(Path.GetTempPath(), "zensania-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(AppData);
        // On Unix, .NET resolves the ApplicationData special folder from XDG_CONFIG_HOME, which is
        // how every service ends up under AppData.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
    }

    public static string NewFolder()
    {
        var path = Path.Combine(AppData, "data-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Each call gets a fresh SettingsService with its own local data folder, and configure runs
    /// after that folder is set.
    /// </summary>
    public static SettingsService Settings(Action<LauncherSettings>? configure = null)
    {
        var settingsService = new SettingsService();
        settingsService.Settings.LocalDataPath = NewFolder();
        configure?.Invoke(settingsService.Settings);
        return settingsService;
    }

    /// <summary>
    /// All four services get the same SettingsService, so changes made through one are seen by the
    /// others.
    /// </summary>
    public static BuildsService Builds(SettingsService settingsService) =>
        new(settingsService, new AppSettingsLocalService(settingsService), new EspApiService(settingsService), new GitHubArtifactsService(settingsService));

    public static void WriteJson(string path, object value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(value));
    }

    public static void WriteFile(string path, string content = "x")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    /// <summary>A zip holding the given files, by path inside the archive.</summary>
    public static void WriteZip(string path, params (string Name, string Content)[] files)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, content) in files)
        {
            // Each entry's writer is disposed before the next entry is created, since a zip in
            // Create mode allows only one open entry stream at a time.
            using var writer = new StreamWriter(archive.CreateEntry(name).Open());
            writer.Write(content);
        }
    }

    /// <summary>A build on the network share: &lt;share&gt;/&lt;category&gt;/&lt;config&gt;/BuildInfo.json with its zip under AnyCPU.</summary>
    public static string ShareBuild(string share, string category, string name, string version, DateTime created, params (string Name, string Content)[] files)
    {
        var path = Path.Combine(share, category, name);
        WriteJson(Path.Combine(path, "BuildInfo.json"), new BuildInfo { Name = name, Version = version, Created = created });
        // With no files given, the zip holds one default launcher exe under Binaries.
        WriteZip(Path.Combine(path, "AnyCPU", name + ".zip"), files.Length > 0 ? files : [("Binaries/LeegooBuilderG3Launcher.exe", "exe")]);
        return path;
    }

    /// <summary>Turns a listed remote build into a configuration and version as the main view model does.</summary>
    public static (BuildConfiguration Configuration, BuildVersion Version) FromRemote(RemoteVersion remoteVersion)
    {
        // Carries every GitHub id and the source type over, so a copy can fetch the same asset the
        // listing found.
        var version = new BuildVersion
        {
            BuildInfo = remoteVersion.BuildInfo,
            GitHubAssetName = remoteVersion.GitHubAssetName,
            GitHubArtifactId = remoteVersion.GitHubArtifactId,
            GitHubReleaseAssetId = remoteVersion.GitHubReleaseAssetId,
            GitHubFrontendAssetId = remoteVersion.GitHubFrontendAssetId,
            GitHubRepository = remoteVersion.GitHubRepository,
            GitHubSourceType = remoteVersion.GitHubSourceType,
            RemotePath = remoteVersion.Path
        };
        var configuration = new BuildConfiguration
        {
            Name = remoteVersion.Name,
            Product = remoteVersion.Product,
            RepositoryOwner = remoteVersion.GitHubRepository?.RepositoryOwner,
            RepositoryName = remoteVersion.GitHubRepository?.RepositoryName,
            IsLocal = false,
            BuildVersions = { version },
            BuildCategory = remoteVersion.BuildCategory,
            Path = remoteVersion.Path
        };
        return (configuration, version);
    }

    /// <summary>A local version folder of a configuration, as the copy leaves it.</summary>
    public static BuildVersion LocalVersion(BuildConfiguration configuration, DateTime created)
    {
        // The folder name has one-second resolution, so two versions created in the same second
        // share a folder.
        var path = Path.Combine(configuration.Path!, created.ToString("yyyyMMdd-HHmmss"));
        WriteJson(Path.Combine(path, "BuildInfo.json"), new BuildInfo { Name = configuration.Name, Version = "1.0.0", Created = created });
        var version = new BuildVersion { BuildInfo = new BuildInfo { Created = created }, IsLocal = true, LocalPath = path };
        configuration.BuildVersions.Add(version);
        return version;
    }

    public static BuildConfiguration LocalConfiguration(SettingsService settings, string name)
    {
        var configuration = new BuildConfiguration
        {
            Name = name,
            BuildCategory = new BuildCategory { Name = "Branches" },
            IsLocal = true,
            Path = Path.Combine(settings.Settings.LocalDataPath!, "Branches-" + name)
        };
        // Configuration.json holds only the name; the Branches category and path exist only on the
        // returned object.
        WriteJson(Path.Combine(configuration.Path, "Configuration.json"), new { Name = name });
        return configuration;
    }
}
