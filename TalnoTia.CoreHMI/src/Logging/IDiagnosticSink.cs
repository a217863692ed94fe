namespace TalnoTia.CoreHMI.Logging;

/// <summary>
/// Where diagnostics go.
/// </summary>
public interface IDiagnosticSink
{
    /// <summary>
    /// Writes may be buffered; only a later flush promises they are on disk.
    /// </summary>
    void Write(DiagnosticEntry entry);

    /// <summary>Waits until everything written before now is on disk.</summary>
    void Flush();
}
