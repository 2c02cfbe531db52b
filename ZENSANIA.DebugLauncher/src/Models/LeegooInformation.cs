/*
 * Holds two optional client version strings: the last one that connected and the minimal one
 * required.
 */
namespace ZENSANIA.DebugLauncher.Models;

public class LeegooInformation
{
    public string? LastConnectedClientVersion { get; set; }

    public string? MinimalRequiredClientVersion { get; set; }
}
