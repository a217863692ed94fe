using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace TalnoTia.CoreHMI.Logging;

/// <summary>
/// The app's own <see cref="ILogger"/>. Adapts each record to a
/// <see cref="DiagnosticEntry"/> and hands it to the <see cref="IDiagnosticSink"/>.
/// </summary>
public sealed class DiagnosticLogger : ILogger
{
    private readonly string _category;
    private readonly IDiagnosticSink _sink;
    private readonly IOptionsMonitor<DiagnosticOptions> _options;
    private readonly Func<DateTimeOffset> _clock;

    public DiagnosticLogger(
        string category,
        IDiagnosticSink sink,
        IOptionsMonitor<DiagnosticOptions> options,
        Func<DateTimeOffset>? clock = null)
    {
        _category = category;
        _sink = sink;
        _options = options;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>Scopes are not modelled; structured state is carried per record instead.</summary>
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel)
    {
        // LogLevel.None is never enabled; without this it would fall through Map to Information.
        if (logLevel == LogLevel.None)
        {
            return false;
        }

        return Map(logLevel) >= EffectiveMinimum();
    }

    public void Log<TState>(
        LogLevel logLevel,
        EventId eventId,
        TState state,
        Exception? exception,
        Func<TState, Exception?, string> formatter)
    {
        try
        {
            // IsEnabled is re-checked here because callers may invoke Log directly without
            // checking first.
            if (!IsEnabled(logLevel))
            {
                return;
            }

            var entry = new DiagnosticEntry(
                _clock(),
                LogStream.Diagnostic,
                _category,
                Map(logLevel),
                ResolveEventCode(eventId),
                formatter(state, exception),
                exception?.ToString(),
                ExtractFields(state));

            // Formatting, field extraction and the sink write all sit inside the try, so a
            // throwing formatter is swallowed too.
            _sink.Write(entry);
        }
        catch
        {
            // Deliberately swallowed: a logging fault must never crash the host.
        }
    }

    private DiagnosticLevel EffectiveMinimum()
    {
        DiagnosticOptions opts = _options.CurrentValue;
        DiagnosticLevel min = opts.MinimumLevel;

        // Longest category-prefix match wins.
        int best = -1;
        foreach (KeyValuePair<string, DiagnosticLevel> pair in opts.Categories)
        {
            // Prefix matching is ordinal and case-sensitive; e.g. keys "App" and "App.Io" both
            // match "App.Io.Port", and "App.Io" wins as the longer one.
            if (_category.StartsWith(pair.Key, StringComparison.Ordinal) && pair.Key.Length > best)
            {
                best = pair.Key.Length;
                min = pair.Value;
            }
        }

        return min;
    }

    /// <summary>
    /// Any level not listed, including out-of-range values, maps to Information.
    /// </summary>
    private static DiagnosticLevel Map(LogLevel level) => level switch
    {
        LogLevel.Trace => DiagnosticLevel.Trace,
        LogLevel.Debug => DiagnosticLevel.Debug,
        LogLevel.Warning => DiagnosticLevel.Warning,
        LogLevel.Error => DiagnosticLevel.Error,
        LogLevel.Critical => DiagnosticLevel.Critical,
        _ => DiagnosticLevel.Information,
    };

    private static string ResolveEventCode(EventId eventId)
    {
        // A named event id takes precedence over its number; id 0 with no name becomes
        // "UNSPECIFIED".
        if (!string.IsNullOrWhiteSpace(eventId.Name))
        {
            return eventId.Name;
        }

        return eventId.Id != 0 ? eventId.Id.ToString(CultureInfo.InvariantCulture) : "UNSPECIFIED";
    }

    /// <summary>
    /// Lifts structured message-template arguments into the record's fields bag,
    /// dropping the synthetic <c>{OriginalFormat}</c> entry.
    /// </summary>
    private static IReadOnlyDictionary<string, object?>? ExtractFields<TState>(TState state)
    {
        // Only state exposed as a list of key/value pairs yields fields; other state types produce
        // null.
        if (state is not IReadOnlyList<KeyValuePair<string, object?>> pairs)
        {
            return null;
        }

        Dictionary<string, object?>? fields = null;
        foreach (KeyValuePair<string, object?> pair in pairs)
        {
            if (string.Equals(pair.Key, "{OriginalFormat}", StringComparison.Ordinal))
            {
                continue;
            }

            // The dictionary is created lazily, so a template with no arguments yields null rather
            // than an empty bag.
            fields ??= new Dictionary<string, object?>(StringComparer.Ordinal);
            // Plain values are kept as they are and anything else as its text, since one value the
            // serializer cannot write (a Type, say) would lose the whole batch it is flushed in.
            fields[pair.Key] = pair.Value is null or string or bool or IFormattable ? pair.Value : pair.Value.ToString();
        }

        return fields;
    }
}

/// <summary>
/// Factory for <see cref="DiagnosticLogger"/> instances, cached per category.
/// </summary>
[ProviderAlias("Diagnostic")]
public sealed class DiagnosticLoggerProvider : ILoggerProvider, IDisposable
{
    private readonly IDiagnosticSink _sink;
    private readonly IOptionsMonitor<DiagnosticOptions> _options;
    private readonly ConcurrentDictionary<string, DiagnosticLogger> _loggers = new(StringComparer.Ordinal);

    public DiagnosticLoggerProvider(IDiagnosticSink sink, IOptionsMonitor<DiagnosticOptions> options)
    {
        _sink = sink;
        _options = options;
    }

    /// <summary>
    /// One logger per category name, so repeated requests for a category share a single instance.
    /// </summary>
    public ILogger CreateLogger(string categoryName)
        => _loggers.GetOrAdd(categoryName, name => new DiagnosticLogger(name, _sink, _options));

    public void Dispose()
    {
        // Clear only the per-category cache; the sink is not owned here.
        _loggers.Clear();
    }
}
