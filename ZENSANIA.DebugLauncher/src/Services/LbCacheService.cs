/*
 * Builds a cache folder path under the user's roaming application data, checks whether a named
 * shell process is running, and deletes that folder recursively. Each method turns exceptions into
 * an Error result instead of throwing, and clearing reuses the path lookup.
 */
using System.Diagnostics;
using System.IO;
using ZENSANIA.DataTransfer.DTO.Common;
using ZENSANIA.DebugLauncher.Interfaces;
using Error = ZENSANIA.DataTransfer.DTO.Common.Error;
using Ok = ZENSANIA.DataTransfer.DTO.Common.Ok;
using Result = ZENSANIA.DataTransfer.DTO.Common.Result;

namespace ZENSANIA.DebugLauncher.Services;

public class LbCacheService : ILbCacheService
{
    private const string LbNetDirectoryName = "LB.Net";
    private const string LeegooBuilderCacheDirectoryName = "LeegooBuilder.LAC";
    private const string LeegooBuilderClientGuiShellProcessName = "ZENSANIA.LeegooBuilder.Client.GUI.Shell";

    public Result<string> GetLeegooBuilderCachePath()
    {
        try
        {
            // ApplicationData is the roaming profile folder, such as AppData\Roaming on Windows.
            var rootFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var cachePath = Path.Combine(rootFolderPath, LbNetDirectoryName, LeegooBuilderCacheDirectoryName);

            return new Ok<string>(cachePath);
        }
        catch (Exception ex)
        {
            return new Error<string>(ex);
        }
    }

    public Result<bool> IsLeegooBuilderClientGuiShellRunning()
    {
        try
        {
            var processes = Process.GetProcessesByName(LeegooBuilderClientGuiShellProcessName);
            // Process names are matched without the .exe extension, and any match yields true.
            return new Ok<bool>(processes is not null && processes.Length > 0);
        }
        catch (Exception ex)
        {
            return new Error<bool>(ex);
        }
    }

    public async Task<Result> ClearLeegooBuilderCacheAsync()
    {
        try
        {
            var cachePathResult = GetLeegooBuilderCachePath();
            if (!cachePathResult.Successful)
            {
                // Passes the failed path result's error on to the caller as a non-generic Result.
                return new Result(cachePathResult);
            }

            var cachePath = cachePathResult.Value;

            if (string.IsNullOrWhiteSpace(cachePath))
            {
                return new Error("Cache folder path is empty");
            }

            if (!Directory.Exists(cachePath))
            {
                // A missing folder counts as success, so clearing twice still succeeds.
                return new Ok("Cache folder not found. Nothing to delete.");
            }

            // The recursive delete runs on a thread-pool thread; locked files raise an exception
            // that the catch below returns as Error.
            await Task.Run(() =>
            {
                Directory.Delete(cachePath, true);
            });

            return new Ok($"Deleted cache folder: {cachePath}");
        }
        catch (Exception ex)
        {
            return new Error(ex);
        }
    }
}
