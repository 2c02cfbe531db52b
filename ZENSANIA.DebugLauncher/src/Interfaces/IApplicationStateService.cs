using ZENSANIA.DataTransfer.DTO.Common;
using ZENSANIA.DebugLauncher.Models;

namespace ZENSANIA.DebugLauncher.Interfaces;

/// <summary>
/// Service for managing application state
/// </summary>
public interface IApplicationStateService
{
    /// <summary>
    /// Gets the current application state
    /// </summary>
    ApplicationState CurrentApplicationState { get; }

    /// <summary>
    /// Loads the application state from storage
    /// </summary>
    /// <returns>Result indicating success or failure</returns>
    Task<Result> LoadStateAsync();

    /// <summary>
    /// Saves the current application state to storage
    /// </summary>
    /// <returns>Result indicating success or failure</returns>
    Task<Result> SaveStateAsync();
}
