/*
 * Keeps named appsettings.local.json profiles as subdirectories under a profiles root and copies
 * them into a version folder's desktop or web application layout. A profile exists when its
 * directory does. Its type and the default profile for each type are stored in the shared settings
 * service. Create and delete change the disk first and then save a modified copy of the settings.
 * Each JSON write goes through SaveJsonFileAsync, which parses the text, requires an object at the
 * root and writes the parsed value back out. Most failures come back as Result errors instead of
 * exceptions.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ZENSANIA.DataTransfer.DTO.Common;
using ZENSANIA.DebugLauncher.Helpers;
using ZENSANIA.DebugLauncher.Interfaces;
using ZENSANIA.DebugLauncher.Models;
using ZENSANIA.SerializeHelper.Serializers;
using JsonSerializer = ZENSANIA.SerializeHelper.Serializers.JsonSerializer;

namespace ZENSANIA.DebugLauncher.Services;

public class AppSettingsLocalService : IAppSettingsLocalService
{
    /// <summary>
    /// The same file name is used inside each profile directory and at every version target, so
    /// copying a profile never renames the file.
    /// </summary>
    private const string AppSettingsFileName = "appsettings.local.json";
    /// <summary>
    /// Only ASCII letters, digits, '-' and '_' are allowed. Since the name becomes a directory
    /// name, it cannot hold separators or dots and always maps to one folder directly under the
    /// root.
    /// </summary>
    private static readonly Regex ProfileNameRegex = new("^[A-Za-z0-9_-]+$", RegexOptions.Compiled);

    private readonly ISettingsService _settingsService;
    /// <summary>
    /// When this is null or blank, GetProfilesRootDirectory falls back to a folder under the user's
    /// ApplicationData.
    /// </summary>
    private readonly string? _profilesRootPath;

    /// <summary>
    /// The Desktop default has its own setting instead of an entry in DefaultAppSettingsProfiles. A
    /// blank value here reads as null, meaning no default.
    /// </summary>
    public string? DefaultProfileName => string.IsNullOrWhiteSpace(_settingsService.Settings.DefaultAppSettingsLocalProfileName) ? null : _settingsService.Settings.DefaultAppSettingsLocalProfileName;

    public AppSettingsLocalService(ISettingsService settingsService, string? profilesRootPath = null)
    {
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _profilesRootPath = profilesRootPath;
    }

    /// <summary>
    /// The checks run in order: type, then name, then a duplicate scan of the existing directories.
    /// Only then are the directory and an empty object file created and the type recorded in the
    /// settings.
    /// </summary>
    public async Task<Result<AppSettingsLocalProfile>> CreateProfileAsync(string profileName, AppSettingsProfileType type = AppSettingsProfileType.Desktop)
    {
        // IsDefined rejects integers cast to the enum that match no member, such as
        // (AppSettingsProfileType)99.
        if (!Enum.IsDefined(type))
        {
            return new Error<AppSettingsLocalProfile>("A valid profile type is required.");
        }

        var nameValidation = ValidateProfileName(profileName);
        if (!nameValidation.Successful)
        {
            return new Error<AppSettingsLocalProfile>(nameValidation);
        }

        // Validation trims too, so " dev " passes and is stored as "dev". The trimmed form is used
        // from here on.
        var normalizedProfileName = profileName.Trim();
        var profilesResult = await LoadProfilesAsync();
        if (!profilesResult.Successful)
        {
            return new Error<AppSettingsLocalProfile>(profilesResult);
        }

        // The comparison ignores case, so creating "Dev" fails when "dev" already exists.
        if (profilesResult.Value.Any(profile => string.Equals(profile.Name, normalizedProfileName, StringComparison.OrdinalIgnoreCase)))
        {
            return new Error<AppSettingsLocalProfile>($"A profile named '{normalizedProfileName}' already exists.");
        }

        Directory.CreateDirectory(GetProfileDirectoryPath(normalizedProfileName));
        // "{}" passes SaveJsonFileAsync's root-object check and gives the new profile a file that
        // later loads can read.
        var saveResult = await SaveJsonFileAsync(GetProfileFilePath(normalizedProfileName), "{}");
        if (!saveResult.Successful)
        {
            return new Error<AppSettingsLocalProfile>(saveResult);
        }

        // A copy is changed and saved as a whole instead of editing the live Settings object that
        // other members read.
        var settings = _settingsService.GetSettingsCopy();
        settings.AppSettingsProfileTypes[normalizedProfileName] = type;
        await _settingsService.SaveSettingsAsync(settings);

        return new Ok<AppSettingsLocalProfile>(new AppSettingsLocalProfile
        {
            Name = normalizedProfileName,
            Type = type,
            FilePath = GetProfileFilePath(normalizedProfileName),
            IsDefault = string.Equals(DefaultProfileName, normalizedProfileName, StringComparison.OrdinalIgnoreCase)
        });
    }

    public async Task<Result> DeleteProfileAsync(string profileName)
    {
        var validation = ValidateProfileName(profileName);
        if (!validation.Successful)
        {
            return validation;
        }

        var normalizedProfileName = profileName.Trim();
        var profileDirectoryPath = GetProfileDirectoryPath(normalizedProfileName);
        // Existence here means the directory is present, even if it has no settings file.
        if (!Directory.Exists(profileDirectoryPath))
        {
            return new Error($"The profile '{normalizedProfileName}' does not exist.");
        }

        Directory.Delete(profileDirectoryPath, recursive: true);

        var settings = _settingsService.GetSettingsCopy();
        settings.AppSettingsProfileTypes.Remove(normalizedProfileName);
        // Each type's default slot is checked, because the deleted name is cleared from any slot
        // that still points at it. The Desktop slot is a separate property, hence the branch.
        foreach (var type in Enum.GetValues<AppSettingsProfileType>())
        {
            if (!string.Equals(GetDefaultProfileName(type), normalizedProfileName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (type == AppSettingsProfileType.Desktop)
            {
                settings.DefaultAppSettingsLocalProfileName = null;
            }
            else
            {
                settings.DefaultAppSettingsProfiles.Remove(type);
            }
        }

        await _settingsService.SaveSettingsAsync(settings);
        return new Ok();
    }

    public async Task<Result> DeployDefaultProfileToVersionAsync(string versionRootPath, AppSettingsProfileType type = AppSettingsProfileType.Desktop)
    {
        var defaultProfileName = GetDefaultProfileName(type);
        // When no default is set for the type, nothing is copied and the result is still Ok.
        if (string.IsNullOrWhiteSpace(defaultProfileName))
        {
            return new Ok();
        }

        return await CopyProfileToVersionAsync(defaultProfileName, versionRootPath, type);
    }

    /// <summary>
    /// The work is synchronous and returned as an already completed Task. Creating the root first
    /// makes a first run return an empty list instead of failing. Every subdirectory is listed,
    /// ordered by name without regard to case. A name with no recorded type gets the enum's default
    /// value.
    /// </summary>
    public Task<Result<List<AppSettingsLocalProfile>>> LoadProfilesAsync()
    {
        try
        {
            var profilesRootDirectory = GetProfilesRootDirectory();
            Directory.CreateDirectory(profilesRootDirectory);

            var profiles = Directory.EnumerateDirectories(profilesRootDirectory)
                .Select(directory => Path.GetFileName(directory))
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => name!)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .Select(name => new AppSettingsLocalProfile
                {
                    Name = name,
                    Type = GetProfileType(name),
                    FilePath = GetProfileFilePath(name),
                    IsDefault = string.Equals(GetDefaultProfileName(GetProfileType(name)), name, StringComparison.OrdinalIgnoreCase)
                })
                .ToList();

            return Task.FromResult<Result<List<AppSettingsLocalProfile>>>(new Ok<List<AppSettingsLocalProfile>>(profiles));
        }
        catch (Exception exception)
        {
            return Task.FromResult<Result<List<AppSettingsLocalProfile>>>(new Error<List<AppSettingsLocalProfile>>(exception));
        }
    }

    public Task<Result<string>> LoadProfileJsonAsync(string profileName)
    {
        var validation = ValidateProfileName(profileName);
        if (!validation.Successful)
        {
            return Task.FromResult<Result<string>>(new Error<string>(validation));
        }

        // A missing profile file is an error here. The version loader below returns "{}" in that
        // case.
        return LoadJsonFileAsync(GetProfileFilePath(profileName.Trim()), returnEmptyWhenMissing: false);
    }

    public async Task<Result<string>> LoadVersionJsonAsync(string versionRootPath, AppSettingsProfileType type = AppSettingsProfileType.Desktop)
    {
        try
        {
            // GetVersionFilePath throws for a blank root or an unresolved web layout. The catch
            // turns that into an Error result.
            return await LoadJsonFileAsync(GetVersionFilePath(versionRootPath, type), returnEmptyWhenMissing: true);
        }
        catch (Exception exception)
        {
            return new Error<string>(exception);
        }
    }

    public async Task<Result> CopyProfileToVersionAsync(string profileName, string versionRootPath, AppSettingsProfileType type = AppSettingsProfileType.Desktop)
    {
        // The recorded type is checked before any file is read. The JSON is then parsed again by
        // SaveJsonFileAsync when it is written to the target.
        if (GetProfileType(profileName) != type)
        {
            return new Error("The profile type does not match the target application.");
        }

        var profileJsonResult = await LoadProfileJsonAsync(profileName);
        if (!profileJsonResult.Successful)
        {
            return new Error(profileJsonResult);
        }

        return await SaveVersionJsonAsync(versionRootPath, profileJsonResult.Value!, type);
    }

    public async Task<Result> SaveProfileJsonAsync(string profileName, string jsonContent)
    {
        var validation = ValidateProfileName(profileName);
        if (!validation.Successful)
        {
            return validation;
        }

        return await SaveJsonFileAsync(GetProfileFilePath(profileName.Trim()), jsonContent);
    }

    public async Task<Result> SaveVersionJsonAsync(string versionRootPath, string jsonContent, AppSettingsProfileType type = AppSettingsProfileType.Desktop)
    {
        try
        {
            // The try exists for the exceptions GetVersionFilePath throws. File errors are already
            // returned as results.
            return await SaveJsonFileAsync(GetVersionFilePath(versionRootPath, type), jsonContent);
        }
        catch (Exception exception)
        {
            return new Error(exception);
        }
    }

    /// <summary>
    /// A null or blank name clears the default for the type. Any other name must have an existing
    /// settings file and a recorded type equal to the requested one.
    /// </summary>
    public async Task<Result> SetDefaultProfileAsync(string? profileName, AppSettingsProfileType type = AppSettingsProfileType.Desktop)
    {
        if (!string.IsNullOrWhiteSpace(profileName))
        {
            var validation = ValidateProfileName(profileName!);
            if (!validation.Successful)
            {
                return validation;
            }

            if (!File.Exists(GetProfileFilePath(profileName!.Trim())))
            {
                return new Error($"The profile '{profileName.Trim()}' does not exist.");
            }

            if (GetProfileType(profileName.Trim()) != type)
            {
                return new Error("The default profile must match the selected type.");
            }
        }

        var settings = _settingsService.GetSettingsCopy();
        if (type == AppSettingsProfileType.Desktop)
        {
            settings.DefaultAppSettingsLocalProfileName = string.IsNullOrWhiteSpace(profileName) ? null : profileName.Trim();
        }
        else if (string.IsNullOrWhiteSpace(profileName))
        {
            settings.DefaultAppSettingsProfiles.Remove(type);
        }
        else
        {
            settings.DefaultAppSettingsProfiles[type] = profileName.Trim();
        }

        await _settingsService.SaveSettingsAsync(settings);
        return new Ok();
    }

    /// <summary>
    /// Loads the WebApi version file, where a missing file reads as "{}". Sets the default
    /// connection string under ConnectionStrings and writes the whole object back through
    /// SaveVersionJsonAsync. Existing key spellings are kept. For example,
    /// {"connectionStrings":{"Default":"a"}} becomes
    /// {"connectionStrings":{"Default":"&lt;new&gt;"}} instead of gaining new keys.
    /// </summary>
    public async Task<Result> SetWebDatabaseConnectionAsync(string versionRootPath, string connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return new Error("A database connection string is required.");
        }

        try
        {
            var jsonResult = await LoadVersionJsonAsync(versionRootPath, AppSettingsProfileType.WebApi);
            if (!jsonResult.Successful)
            {
                return new Error(jsonResult);
            }

            // Deserializing to JsonObject fails or yields null for roots such as arrays or
            // literals, which are both reported as invalid.
            var rootResult = await JsonSerializer.DeserializeAsync<JsonObject>(System.Text.Encoding.UTF8.GetBytes(jsonResult.Value!));
            if (!rootResult.Successful || rootResult.Value is null)
            {
                return new Error("The API's local settings must contain a valid JSON object.");
            }

            var root = rootResult.Value;
            // With no match, FirstOrDefault returns a default pair whose Key is null, so the ??
            // supplies the canonical spelling.
            var connectionStringsProperty = root.FirstOrDefault(property => string.Equals(property.Key, "ConnectionStrings", StringComparison.OrdinalIgnoreCase)).Key ?? "ConnectionStrings";
            // A missing key and an explicit JSON null both read as null and are allowed. A string,
            // number or array under this key is rejected.
            if (root[connectionStringsProperty] is not null and not JsonObject)
            {
                return new Error("The API's ConnectionStrings setting must be a JSON object.");
            }

            var connectionStrings = root[connectionStringsProperty] as JsonObject ?? new JsonObject();
            // The new object is attached only when the slot was empty, so an existing object is
            // edited in place.
            if (root[connectionStringsProperty] is null)
            {
                root[connectionStringsProperty] = connectionStrings;
            }

            var defaultPropertyName = connectionStrings.FirstOrDefault(property => string.Equals(property.Key, "default", StringComparison.OrdinalIgnoreCase)).Key ?? "default";
            connectionStrings[defaultPropertyName] = connectionString;

            var serializeResult = await JsonSerializer.SerializeToStringAsync(root);
            if (!serializeResult.Successful)
            {
                return new Error("The API's database configuration could not be serialized.");
            }

            return await SaveVersionJsonAsync(versionRootPath, serializeResult.Value!, AppSettingsProfileType.WebApi);
        }
        catch
        {
            return new Error("The API's database configuration could not be saved.");
        }
    }

    /// <summary>
    /// The resulting path is &lt;root&gt;/&lt;profileName&gt;/appsettings.local.json, with no
    /// trimming here. Callers pass names that are already trimmed.
    /// </summary>
    private string GetProfileFilePath(string profileName)
    {
        return Path.Combine(GetProfileDirectoryPath(profileName), AppSettingsFileName);
    }

    private string GetProfileDirectoryPath(string profileName)
    {
        return Path.Combine(GetProfilesRootDirectory(), profileName);
    }

    private string GetProfilesRootDirectory()
    {
        if (!string.IsNullOrWhiteSpace(_profilesRootPath))
        {
            return _profilesRootPath!;
        }

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZENSANIA", "ZENSANIA.DebugLauncher", "appsettings");
    }

    /// <summary>
    /// Desktop targets resolve to &lt;versionRoot&gt;/Binaries/bin. Other types resolve through
    /// WebBuildLayout. WebApi uses the config subfolder only when a file already exists there, so a
    /// first save lands in the application directory itself.
    /// </summary>
    private static string GetVersionFilePath(string versionRootPath, AppSettingsProfileType type)
    {
        if (string.IsNullOrWhiteSpace(versionRootPath))
        {
            throw new ArgumentException("Version root path must not be empty.", nameof(versionRootPath));
        }

        if (type == AppSettingsProfileType.Desktop)
        {
            return Path.Combine(versionRootPath, "Binaries", "bin", AppSettingsFileName);
        }

        var applicationDirectoryResult = WebBuildLayout.ResolveApplicationDirectory(versionRootPath, type);
        if (!applicationDirectoryResult.Successful)
        {
            // Throwing instead of returning a result lets the public callers' catch blocks report
            // the layout failure as an Error.
            throw new InvalidOperationException(applicationDirectoryResult.ShortMessage);
        }

        var subdirectoryPath = Path.Combine(applicationDirectoryResult.Value!, "config", AppSettingsFileName);
        if (type == AppSettingsProfileType.WebApi && File.Exists(subdirectoryPath))
        {
            return subdirectoryPath;
        }

        return Path.Combine(applicationDirectoryResult.Value!, AppSettingsFileName);
    }

    /// <summary>
    /// The key lookup ignores case, matching how names are compared elsewhere. An unknown name
    /// yields the enum's default value, not an error.
    /// </summary>
    private AppSettingsProfileType GetProfileType(string name)
    {
        return _settingsService.Settings.AppSettingsProfileTypes
            .FirstOrDefault(entry => string.Equals(entry.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
    }

    /// <summary>
    /// GetValueOrDefault returns null for a type with no stored default, so callers treat that as
    /// no default.
    /// </summary>
    private string? GetDefaultProfileName(AppSettingsProfileType type)
    {
        return type == AppSettingsProfileType.Desktop
            ? DefaultProfileName
            : _settingsService.Settings.DefaultAppSettingsProfiles.GetValueOrDefault(type);
    }

    /// <summary>
    /// An empty or whitespace-only file is returned as "{}", so callers always get text that parses
    /// as an object.
    /// </summary>
    private static async Task<Result<string>> LoadJsonFileAsync(string filePath, bool returnEmptyWhenMissing)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return returnEmptyWhenMissing ? new Ok<string>("{}") : new Error<string>($"The file does not exist: {filePath}");
            }

            var content = await File.ReadAllTextAsync(filePath);
            return new Ok<string>(string.IsNullOrWhiteSpace(content) ? "{}" : content);
        }
        catch (Exception exception)
        {
            return new Error<string>(exception);
        }
    }

    /// <summary>
    /// The content is parsed into a JsonElement and checked before anything touches the disk. The
    /// parsed value is what gets written, so the file's formatting follows the serializer, not the
    /// caller's text.
    /// </summary>
    private static async Task<Result> SaveJsonFileAsync(string filePath, string? jsonContent)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return new Error("File path must not be empty.");
        }

        if (string.IsNullOrWhiteSpace(jsonContent))
        {
            return new Error("JSON content must not be empty.");
        }

        try
        {
            var parsed = await JsonSerializer.DeserializeAsync<JsonElement>(System.Text.Encoding.UTF8.GetBytes(jsonContent));
            // Undefined is checked as well, because a successful result can still carry a default
            // JsonElement.
            if (!parsed.Successful || parsed.Value.ValueKind == JsonValueKind.Undefined)
            {
                return new Error($"Invalid JSON: {parsed.ShortMessage}");
            }

            if (parsed.Value.ValueKind != JsonValueKind.Object)
            {
                return new Error("appsettings.local.json must contain a JSON object at the root.");
            }

            // GetDirectoryName can be null or empty for a bare file name. In that case no
            // directory is created and the file goes to the working directory.
            var directoryPath = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            return await JsonSerializer.SerializeToFileAsync(parsed.Value, filePath);
        }
        catch (Exception exception)
        {
            return new Error(exception);
        }
    }

    /// <summary>
    /// The check runs on the trimmed name, but callers trim separately before building paths.
    /// </summary>
    private static Result ValidateProfileName(string? profileName)
    {
        if (string.IsNullOrWhiteSpace(profileName))
        {
            return new Error("Profile name is required.");
        }

        var normalized = profileName.Trim();
        if (!ProfileNameRegex.IsMatch(normalized))
        {
            return new Error("Profile names may only contain letters, numbers, '-' and '_'.");
        }

        return new Ok();
    }
}
