using System.IO;
using System.Text.Json;
using ZENSANIA.DataTransfer.DTO.Common;
using ZENSANIA.DebugLauncher.Interfaces;
using ZENSANIA.DebugLauncher.Models;

namespace ZENSANIA.DebugLauncher.Services;

/// <summary>
/// Keeps the application state as JSON in ApplicationState.json, beside LauncherSettings.json.
/// </summary>
public class ApplicationStateService : IApplicationStateService
{
    private readonly string _stateFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ZENSANIA",
        "ZENSANIA.DebugLauncher",
        "ApplicationState.json");

    public ApplicationState CurrentApplicationState { get; private set; } = new();

    /// <summary>
    /// A missing file keeps the default state; a file that cannot be read is reported and the
    /// default state kept.
    /// </summary>
    public async Task<Result> LoadStateAsync()
    {
        try
        {
            if (File.Exists(_stateFilePath))
            {
                await using var stream = File.OpenRead(_stateFilePath);
                CurrentApplicationState = await JsonSerializer.DeserializeAsync<ApplicationState>(stream) ?? new ApplicationState();
            }
            return new Ok();
        }
        catch (Exception exception)
        {
            return new Error(exception);
        }
    }

    public async Task<Result> SaveStateAsync()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_stateFilePath)!);
            await using var stream = File.Create(_stateFilePath);
            await JsonSerializer.SerializeAsync(stream, CurrentApplicationState, new JsonSerializerOptions { WriteIndented = true });
            return new Ok();
        }
        catch (Exception exception)
        {
            return new Error(exception);
        }
    }
}
