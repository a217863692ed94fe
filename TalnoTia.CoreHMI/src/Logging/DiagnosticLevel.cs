namespace TalnoTia.CoreHMI.Logging;

/// <summary>
/// How loud an entry is.
/// </summary>
public enum DiagnosticLevel
{
    /// <summary>
    /// Order runs from quietest to loudest, mirroring the framework's own log levels.
    /// </summary>
    Trace,
    Debug,
    Information,
    Warning,
    Error,
    Critical,
}
