using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Threading;
using Microsoft.Extensions.Options;

namespace TalnoTia.CoreHMI.Logging;

/// <summary>
/// Diagnostic sink: buffers entries in memory and flushes JSON Lines to a
/// size-rotated file under the content root. <see cref="IDiagnosticSink.Write"/> only
/// touches the disk when the buffer is full, and any file-system failure is swallowed
/// instead of propagating.
/// </summary>
public sealed class DiagnosticFileSink : IDiagnosticSink, IDisposable
{
    private readonly IOptionsMonitor<DiagnosticOptions> _options;
    private readonly Func<DateTimeOffset> _clock;
    private readonly string _contentRoot;
    private readonly Lock _gate = new();
    // Serialises disk work (flush, rotate, compress) between the timer and Dispose.
    private readonly Lock _ioGate = new();

    private readonly List<DiagnosticEntry> _buffer = new();
    private Timer? _timer;
    private bool _disposed;
    // Not readonly: rotation sets it false so a fresh header lands in the new file.
    private bool _headerWritten;

    public DiagnosticFileSink(
        IOptionsMonitor<DiagnosticOptions> options,
        string contentRoot,
        Func<DateTimeOffset>? clock = null)
    {
        _options = options;
        _contentRoot = contentRoot;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);

        // Intervals below 100 ms are raised to 100, so a zero or negative setting cannot make the
        // timer spin.
        int interval = Math.Max(100, _options.CurrentValue.FlushIntervalMilliseconds);
        _timer = new Timer(_ => Flush(), null, interval, interval);
    }

    /// <summary>Absolute path of the file entries are currently written to.</summary>
    public string CurrentFilePath => Path.Combine(ResolveDirectory(), _options.CurrentValue.FileName + ".jsonl");

    /// <inheritdoc />
    public void Write(DiagnosticEntry entry)
    {
        try
        {
            List<DiagnosticEntry>? overflow = null;
            // Only the buffer swap happens under _gate; disk work runs outside it so Write callers
            // never wait on file I/O while holding the lock.
            using (_gate.EnterScope())
            {
                if (_disposed)
                {
                    return;
                }

                _buffer.Add(entry);
                // The threshold is read on each call and clamped to at least 1, so a zero or
                // negative setting flushes on every entry.
                if (_buffer.Count >= Math.Max(1, _options.CurrentValue.MaxBufferedEntries))
                {
                    overflow = new List<DiagnosticEntry>(_buffer);
                    _buffer.Clear();
                }
            }

            if (overflow is not null)
            {
                // Disk work happens on the writing thread, not the timer, so a full buffer costs
                // that caller one file append.
                WriteToDisk(overflow);
            }
        }
        catch
        {
            // Deliberately swallowed: diagnostics must never destabilise the main process.
        }
    }

    /// <inheritdoc />
    public void Flush()
    {
        try
        {
            List<DiagnosticEntry> pending;
            using (_gate.EnterScope())
            {
                // An empty buffer writes nothing, so an idle timer never creates or rotates the
                // file.
                if (_buffer.Count == 0)
                {
                    return;
                }

                pending = new List<DiagnosticEntry>(_buffer);
                _buffer.Clear();
            }

            WriteToDisk(pending);
        }
        catch
        {
            // Deliberately swallowed: see Write.
        }
    }

    public void Dispose()
    {
        try
        {
            Timer? timer;
            using (_gate.EnterScope())
            {
                if (_disposed)
                {
                    return;
                }

                // The timer is detached under the lock so a second Dispose sees it already gone
                // and does not dispose it twice.
                timer = _timer;
                _timer = null;
            }

            timer?.Dispose();
            // Flush runs before _disposed is set, so entries buffered up to this point still reach
            // disk.
            Flush();

            using (_gate.EnterScope())
            {
                _disposed = true;
                // Entries written between the final flush and this point are dropped.
                _buffer.Clear();
            }
        }
        catch
        {
            // Deliberately swallowed: shutdown must stay clean.
        }
    }

    private string ResolveDirectory()
    {
        string dir = _options.CurrentValue.Directory;
        if (string.IsNullOrWhiteSpace(dir))
        {
            dir = "logs";
        }

        // A relative directory (including the "logs" fallback) is placed under the content root; a
        // rooted one is used as is.
        return Path.IsPathRooted(dir) ? dir : Path.Combine(_contentRoot, dir);
    }

    /// <summary>Serialised disk work so the timer flush and Dispose never interleave writes or compression.</summary>
    private void WriteToDisk(IReadOnlyList<DiagnosticEntry> entries)
    {
        using (_ioGate.EnterScope())
        {
            WriteToDiskCore(entries);
        }
    }

    private void WriteToDiskCore(IReadOnlyList<DiagnosticEntry> entries)
    {
        string dir = ResolveDirectory();
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, _options.CurrentValue.FileName + ".jsonl");

        // Rotation runs before the header check, so a file just moved away lets the new file
        // receive a header.
        RotateIfNeeded(path);

        var sb = new StringBuilder();
        // The header is added only when the file does not yet exist, so restarting onto an
        // existing file does not insert a second header mid-file.
        if (!_headerWritten && !File.Exists(path))
        {
            sb.Append(DiagnosticLogJson.ToLine(SessionHeader.Create(_clock(), false)));
            sb.Append('\n');
            _headerWritten = true;
        }

        foreach (DiagnosticEntry entry in entries)
        {
            sb.Append(DiagnosticLogJson.ToLine(entry));
            sb.Append('\n');
        }

        // UTF-8 without a byte-order mark keeps every line, including the first, parseable as
        // plain JSON.
        File.AppendAllText(path, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }

    /// <summary>
    /// When the current file reaches <see cref="DiagnosticOptions.MaxFileBytes"/>,
    /// renames it with a timestamp suffix, optionally gzips it, then prunes the oldest
    /// rotated files beyond <see cref="DiagnosticOptions.MaxFileCount"/>.
    /// </summary>
    private void RotateIfNeeded(string path)
    {
        DiagnosticOptions opts = _options.CurrentValue;
        if (!File.Exists(path))
        {
            return;
        }

        long size = new FileInfo(path).Length;
        // Sizes below 1024 bytes are raised to 1024, so a zero or tiny limit cannot rotate on
        // every write.
        if (size < Math.Max(1024L, opts.MaxFileBytes))
        {
            return;
        }

        // Fixed-width UTC stamp, e.g. 20250101T120000123Z, so ordinal name order matches rotation
        // order in Trim.
        string stamp = _clock().UtcDateTime.ToString("yyyyMMdd'T'HHmmssfff'Z'", CultureInfo.InvariantCulture);
        string directory = Path.GetDirectoryName(path) ?? ResolveDirectory();
        string rotated = Path.Combine(directory, opts.FileName + "-" + stamp + ".jsonl");
        // overwrite guards against two rotations in the same millisecond producing the same name.
        File.Move(path, rotated, overwrite: true);
        _headerWritten = false; // the next file gets a fresh header line

        if (opts.CompressRotatedFiles)
        {
            Compress(rotated);
        }

        Trim(directory, opts);
    }

    private static void Compress(string rotated)
    {
        string archive = rotated + ".gz";
        using (FileStream source = File.OpenRead(rotated))
        using (FileStream target = File.Create(archive))
        using (var gzip = new GZipStream(target, CompressionLevel.Optimal))
        {
            source.CopyTo(gzip);
        }

        // The uncompressed copy is deleted only after the gzip stream has been closed and flushed.
        File.Delete(rotated);
    }

    /// <summary>Deletes rotated files beyond the retention count, oldest first.</summary>
    private static void Trim(string directory, DiagnosticOptions options)
    {
        int keep = Math.Max(1, options.MaxFileCount);
        // The pattern matches both .jsonl and .jsonl.gz rotations; descending ordinal order puts
        // the newest first.
        var rotated = Directory.GetFiles(directory, options.FileName + "-*.jsonl*")
            .OrderByDescending(f => f, StringComparer.Ordinal)
            .ToList();

        // Skips keep - 1 so that, with the live file, keep files remain; e.g. keep 5 leaves 4
        // rotated files.
        foreach (string stale in rotated.Skip(keep - 1))
        {
            try
            {
                File.Delete(stale);
            }
            catch
            {
                // Best-effort housekeeping.
            }
        }
    }
}
