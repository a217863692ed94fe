namespace TalnoTia.CoreHMI.Logging;

/// <summary>
/// One record of the diagnostic stream, written as one line by <see cref="DiagnosticLogJson"/>.
/// </summary>
public sealed class DiagnosticEntry
{
    public DiagnosticEntry(
        DateTimeOffset timestampUtc,
        LogStream stream,
        string source,
        DiagnosticLevel level,
        string code,
        string message,
        string? details,
        IReadOnlyDictionary<string, object?>? properties)
    {
        TimestampUtc = timestampUtc;
        Stream = stream;
        Source = source;
        Level = level;
        Code = code;
        Message = message;
        Details = details;
        Properties = properties;
    }

    public DateTimeOffset TimestampUtc { get; }
    public LogStream Stream { get; }

    /// <summary>The logger category the record came from.</summary>
    public string Source { get; }
    public DiagnosticLevel Level { get; }

    /// <summary>The event code: the event name, else its number.</summary>
    public string Code { get; }
    public string Message { get; }

    /// <summary>The exception text, when there was one.</summary>
    public string? Details { get; }

    /// <summary>The structured arguments of the record.</summary>
    public IReadOnlyDictionary<string, object?>? Properties { get; }
}
