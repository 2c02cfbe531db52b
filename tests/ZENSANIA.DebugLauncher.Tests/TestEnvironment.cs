using System.Runtime.CompilerServices;
using System.Text.Json;
using ZENSANIA.DebugLauncher.Models;
using ZENSANIA.DebugLauncher.Services;

namespace ZENSANIA.DebugLauncher.Tests;

/// <summary>
/// Points the application-data folder at a temp folder before any service reads it, and joins
/// the services as the launcher's start does.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string AppData = Path.Combine(Path.GetTempPath(), "zensania-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(AppData);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
    }

    public static string NewFolder()
    {
        var path = Path.Combine(AppData, "data-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static SettingsService Settings(Action<LauncherSettings>? configure = null)
    {
        var settingsService = new SettingsService();
        settingsService.Settings.LocalDataPath = NewFolder();
        configure?.Invoke(settingsService.Settings);
        return settingsService;
    }

    public static BuildsService Builds(SettingsService settingsService) =>
        new(settingsService, new AppSettingsLocalService(settingsService), new EspApiService(settingsService), new GitHubArtifactsService(settingsService));

    public static void WriteJson(string path, object value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(value));
    }
}
