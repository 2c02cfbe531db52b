/*
 * Persisted launcher settings as a data contract. They cover build locations, app-settings
 * profiles, how many versions to keep, remote timeout and retries, UI preferences, and the ESP and
 * GitHub configuration. Initializer defaults apply when the object is constructed.
 * DataContractSerializer does not run initializers when it reads, so members missing from stored
 * data stay null or zero in that case.
 */
using System.Runtime.Serialization;

namespace ZENSANIA.DebugLauncher.Models;

[Serializable]
[DataContract]
public class LauncherSettings
{
    [DataMember(Order = 10)]
    public string? RemoteBuildsLocation { get; set; }

    [DataMember(Order = 15)]
    public bool LocalBuildsEnabled { get; set; }

    [DataMember(Order = 20)]
    public string? LocalDataPath { get; set; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZENSANIA", "ZENSANIA.DebugLauncher", "Builds");

    [DataMember(Order = 25)]
    public string? DefaultAppSettingsLocalProfileName { get; set; }

    /// <summary>
    /// Maps a profile name to its type, while DefaultAppSettingsProfiles maps the other way, from a
    /// type to one default profile name.
    /// </summary>
    [DataMember(Order = 26)]
    public Dictionary<string, AppSettingsProfileType>? AppSettingsProfileTypes { get; set; } = new();

    [DataMember(Order = 27)]
    public Dictionary<AppSettingsProfileType, string>? DefaultAppSettingsProfiles { get; set; } = new();

    [DataMember(Order = 30)]
    public int MaxVersionsPerConfiguration { get; set; } = 3;

    [DataMember(Order = 35)]
    public int RemoteBuildsTimeoutSeconds { get; set; } = 30;

    [DataMember(Order = 36)]
    public int RemoteBuildsRetryCount { get; set; } = 2;

    [DataMember(Order = 40)]
    public bool CloseLauncherAfterSuccessfulLaunch { get; set; }

    [DataMember(Order = 45)]
    public AppTheme Theme { get; set; }

    [DataMember(Order = 50)]
    public string? DatabaseSelectorSortColumn { get; set; }

    [DataMember(Order = 51)]
    public string? DatabaseSelectorSortDirection { get; set; }

    [DataMember(Order = 52)]
    public bool EnableDatabaseVersionMismatchWarning { get; set; }

    [DataMember(Order = 60)]
    public EspSettings? EspSettings { get; set; } = new();

    [DataMember(Order = 70)]
    public GitHubSettings? GitHubSettings { get; set; } = new();

    /// <summary>
    /// Repositories in addition to GitHubSettings, each with its own product and name filters.
    /// </summary>
    [DataMember(Order = 71)]
    public List<GitHubSettings>? AdditionalGitHubRepositories { get; set; } = new();
}
