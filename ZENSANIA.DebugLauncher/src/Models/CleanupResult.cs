/*
 * Counts and error messages from a cleanup pass; Errors starts as an empty list rather than null.
 */
namespace ZENSANIA.DebugLauncher.Models;

public class CleanupResult
{
    public int ConfigurationsProcessed { get; set; }
    public int VersionsDeleted { get; set; }
    public long SpaceFreedBytes { get; set; }
    public List<string> Errors { get; set; } = [];
}
