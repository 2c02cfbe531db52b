namespace ZENSANIA.FileManagementHelper.Model;

public class DeCompressorSettings
{
    /// <summary>Replace files that already exist in the destination.</summary>
    public bool OverwriteOnExtract { get; set; }

    /// <summary>Called as the extraction advances, each time the whole percentage changes.</summary>
    public Action<DeCompressorProgress>? OnPercentCompleted { get; set; }
}

public class DeCompressorProgress
{
    public int Percent { get; init; }

    public long CurrentMegaByte { get; init; }

    public long MegaByteTotal { get; init; }
}
