using System.IO.Compression;
using ZENSANIA.DataTransfer.DTO.Common;
using ZENSANIA.FileManagementHelper.Model;

namespace ZENSANIA.FileManagementHelper;

public static class DeCompressor
{
    private const long MegaByte = 1024 * 1024;

    /// <summary>
    /// Extracts a zip archive into the destination folder, creating it when needed. Entries that
    /// would land outside the folder are refused. Failures come back as an Error.
    /// </summary>
    public static Result DecompressFile(string archiveFilePath, string destinationDirectory, DeCompressorSettings settings)
    {
        try
        {
            using var archive = ZipFile.OpenRead(archiveFilePath);
            var root = Path.GetFullPath(destinationDirectory);
            Directory.CreateDirectory(root);
            var total = Math.Max(1, archive.Entries.Sum(e => e.Length));
            long done = 0;
            var lastPercent = -1;

            foreach (var entry in archive.Entries)
            {
                var target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                if (!target.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                {
                    return new Error($"Archive entry '{entry.FullName}' lies outside the destination folder.");
                }

                if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
                {
                    Directory.CreateDirectory(target);
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, settings.OverwriteOnExtract);
                done += entry.Length;

                var percent = (int)(done * 100 / total);
                if (percent != lastPercent)
                {
                    lastPercent = percent;
                    settings.OnPercentCompleted?.Invoke(new DeCompressorProgress
                    {
                        Percent = percent,
                        CurrentMegaByte = done / MegaByte,
                        MegaByteTotal = total / MegaByte
                    });
                }
            }

            return new Ok();
        }
        catch (Exception exception)
        {
            return new Error(exception);
        }
    }
}
