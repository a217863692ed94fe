namespace TalnoTia.CoreHMI.Logging;

/// <summary>
/// Configuration for the CORE.HMI diagnostic file sink. Bound from the CoreHmi:Diagnostics
/// section; every property has a default so the section may be absent.
/// </summary>
public sealed class DiagnosticOptions
{
    /// <summary>The configuration section this type binds from.</summary>
    public const string SectionName = "CoreHmi:Diagnostics";

    /// <summary>Directory the diagnostic files are written under.</summary>
    public string Directory { get; set; } = "logs";

    /// <summary>Base name of the live file.</summary>
    public string FileName { get; set; } = "diagnostic";

    /// <summary>Roll the live file once it reaches this many bytes. Default 10 MB.</summary>
    public long MaxFileBytes { get; set; } = 10 * 1024 * 1024;

    /// <summary>Number of rotated files retained.</summary>
    public int MaxFileCount { get; set; } = 10;

    /// <summary>Gzip rotated files.</summary>
    public bool CompressRotatedFiles { get; set; } = true;

    /// <summary>Periodic flush cadence in milliseconds.</summary>
    public int FlushIntervalMilliseconds { get; set; } = 2000;

    /// <summary>Maximum number of entries held in the buffer.</summary>
    public int MaxBufferedEntries { get; set; } = 512;

    /// <summary>
    /// Minimum <see cref="DiagnosticLevel"/> written to the diagnostic stream and to the
    /// <c>ILogger</c> consumer. Default Information.
    /// </summary>
    public DiagnosticLevel MinimumLevel { get; set; } = DiagnosticLevel.Information;

    /// <summary>Per-category minimum level.</summary>
    public Dictionary<string, DiagnosticLevel> Categories { get; set; } = new();
}
