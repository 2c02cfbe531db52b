using ZENSANIA.DataTransfer.DTO.Common;

namespace ZENSANIA.DebugLauncher.Interfaces;

/// <summary>
/// Manages LeeGooBuilder per-user application data such as supplier and recordset caches.
/// </summary>
public interface ILbCacheService
{
    /// <summary>
    /// Gets the folder of the LeeGooBuilder cache.
    /// </summary>
    Result<string> GetLeegooBuilderCachePath();

    /// <summary>
    /// Checks whether a LeeGooBuilder ClientGuiShell UI process is running.
    /// </summary>
    Result<bool> IsLeegooBuilderClientGuiShellRunning();

    /// <summary>
    /// Deletes the complete LeeGooBuilder cache after terminating all ClientGuiShell UI instances.
    /// </summary>
    Task<Result> ClearLeegooBuilderCacheAsync();
}
