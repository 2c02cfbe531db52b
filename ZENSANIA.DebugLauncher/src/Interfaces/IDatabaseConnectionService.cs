using ZENSANIA.DataTransfer.DTO.Common;
using ZENSANIA.DebugLauncher.Models;

namespace ZENSANIA.DebugLauncher.Interfaces;

/// <summary>
/// Resolves launcher database connections and runs the existing LB executable.
/// </summary>
public interface IDatabaseConnectionService
{
    /// <summary>
    /// Creates the ADO.NET connection string used by Web API config/appsettings.local.json.
    /// </summary>
    Result<string> CreateWebConnectionString(DataTransfer.DTO.Launcher.ConnectionFavourite connection);

    /// <summary>
    /// Loads the available database connections.
    /// </summary>
    Task<Result<List<DataTransfer.DTO.Launcher.ConnectionFavourite>>> LoadDatabaseConnectionsAsync();

    /// <summary>
    /// Checks whether the database of a connection is reachable.
    /// </summary>
    Task<Result<bool>> CheckConnectionAccessibilityAsync(DataTransfer.DTO.Launcher.ConnectionFavourite connection, CancellationToken cancellationToken = default);

    /// <summary>
    /// Loads information about the database of a connection.
    /// </summary>
    Task<Result<LeegooInformation>> GetLeegooInformationAsync(DataTransfer.DTO.Launcher.ConnectionFavourite connection, CancellationToken cancellationToken = default);

    /// <summary>
    /// Starts the existing LB executable with the supplied database identifiers.
    /// </summary>
    Task<Result> StartLBApplicationAsync(DataTransfer.DTO.Launcher.ConnectionFavourite connection, string executablePath);
}
