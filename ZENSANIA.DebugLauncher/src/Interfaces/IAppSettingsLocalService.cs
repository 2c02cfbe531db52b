/*
 * Declares the operations on named appsettings.local.json profiles: creating, loading, saving and
 * deleting them, and choosing a default. It also covers the copies of those settings placed in a
 * version root, either from a profile, from the default profile, or as raw JSON, and setting a Web
 * database connection string there. Every operation reports its outcome through a Result.
 */
using ZENSANIA.DataTransfer.DTO.Common;
using ZENSANIA.DebugLauncher.Models;

namespace ZENSANIA.DebugLauncher.Interfaces;

/// <summary>
/// Manages user-level appsettings.local.json profiles and their versioned deployment.
/// </summary>
public interface IAppSettingsLocalService
{
    Task<Result> SetWebDatabaseConnectionAsync(string versionRootPath, string connectionString);
    string DefaultProfileName { get; }
    /// <summary>
    /// The type parameter defaults to Desktop here and on the other members that take one, so Web
    /// callers must pass WebFrontend or WebApi explicitly.
    /// </summary>
    Task<Result<AppSettingsLocalProfile>> CreateProfileAsync(string profileName, AppSettingsProfileType type = AppSettingsProfileType.Desktop);
    Task<Result> DeleteProfileAsync(string profileName);
    Task<Result> DeployDefaultProfileToVersionAsync(string versionRootPath, AppSettingsProfileType type = AppSettingsProfileType.Desktop);
    Task<Result<List<AppSettingsLocalProfile>>> LoadProfilesAsync();
    Task<Result<string>> LoadProfileJsonAsync(string profileName);
    Task<Result<string>> LoadVersionJsonAsync(string versionRootPath, AppSettingsProfileType type = AppSettingsProfileType.Desktop);
    Task<Result> CopyProfileToVersionAsync(string profileName, string versionRootPath, AppSettingsProfileType type = AppSettingsProfileType.Desktop);
    Task<Result> SaveProfileJsonAsync(string profileName, string jsonContent);
    Task<Result> SaveVersionJsonAsync(string versionRootPath, string jsonContent, AppSettingsProfileType type = AppSettingsProfileType.Desktop);
    Task<Result> SetDefaultProfileAsync(string profileName, AppSettingsProfileType type = AppSettingsProfileType.Desktop);
}
