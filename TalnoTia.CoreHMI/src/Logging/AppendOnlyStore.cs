/*
 * Keeps entries as JSON lines in files named by a configured prefix and a UTC year-month, under an
 * options directory resolved against the content root. All file work runs under one lock, so
 * appends, reads and extractions never interleave. Append writes to the current month's file and
 * swallows any error, and reads merge every matching file in ordinal name order. Extraction runs
 * only with a trusted clock: it exports entries at or before the cutoff, counts the exported
 * lines, and only on a match rewrites the store with the rest.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace TalnoTia.CoreHMI.Logging;

/// <summary>
/// Append-only JSON-lines store split into monthly files. Entries leave it only by
/// extraction: exported, verified against the export, and only then removed.
/// </summary>
public sealed class AppendOnlyStore<T> where T : class
{
    private readonly IOptionsMonitor<ProtectedStoreOptions> _options;
    private readonly string _contentRoot;
    private readonly IClockTrust _clockTrust;
    /// <summary>
    /// Gives each entry's time: extraction compares it with the cutoff, and Retain uses its UTC
    /// month to pick the file the entry is rewritten into.
    /// </summary>
    private readonly Func<T, DateTimeOffset> _timestampOf;
    private readonly Lock _gate = new();

    public AppendOnlyStore(
        IOptionsMonitor<ProtectedStoreOptions> options,
        string contentRoot,
        IClockTrust clockTrust,
        Func<T, DateTimeOffset> timestampOf)
    {
        _options = options;
        _contentRoot = contentRoot;
        _clockTrust = clockTrust;
        _timestampOf = timestampOf;
    }

    /// <summary>
    /// Counts by reading and deserializing every file. The threshold is floored at 1, so with a
    /// setting of 0 or less, 2 entries make extraction due.
    /// </summary>
    public bool ExtractionDue => Count() > Math.Max(1, _options.CurrentValue.ExtractionDueAtEntries);

    public void Append(T entry)
    {
        try
        {
            lock (_gate)
            {
                // The file is picked by the current UTC month at write time, not by the entry's
                // own timestamp.
                var path = CurrentFilePath();
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var line = JsonSerializer.Serialize(entry, DiagnosticLogJson.Options) + "\n";

                using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
                using var writer = new StreamWriter(stream, new UTF8Encoding(false));
                writer.Write(line);
                writer.Flush();
                // Flush(true) asks the OS to push the bytes to disk before the lock is released.
                stream.Flush(true);
            }
        }
        catch
        {
            // Recording must never take the HMI down.
        }
    }

    public IReadOnlyList<T> ReadAll()
    {
        lock (_gate)
        {
            return ReadAllUnlocked();
        }
    }

    public int Count() => ReadAll().Count;

    public ExtractionResult Extract(DateTimeOffset olderThanUtc, string destination)
    {
        lock (_gate)
        {
            // Checked before anything is read, so with an untrusted clock no entry is exported or
            // removed.
            if (!_clockTrust.IsTrusted)
            {
                return new ExtractionResult(0, destination, false, "CLOCK_NOT_TRUSTED");
            }

            var all = ReadAllUnlocked();
            // The cutoff is inclusive, and the kept set below uses the strict opposite, so each
            // entry falls on exactly one side.
            var extracted = all.Where(e => _timestampOf(e) <= olderThanUtc).ToList();
            if (extracted.Count == 0)
            {
                return new ExtractionResult(0, destination, false, "NOTHING_IN_RANGE");
            }

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination) ?? _contentRoot);
                var lines = extracted.Select(e => JsonSerializer.Serialize(e, DiagnosticLogJson.Options)).ToList();
                // Any existing file at the destination is replaced.
                File.WriteAllLines(destination, lines, new UTF8Encoding(false));

                // Only non-blank lines are counted against the exported entries; their content is
                // not compared.
                var written = File.ReadAllLines(destination).Count(l => !string.IsNullOrWhiteSpace(l));
                if (written != extracted.Count)
                {
                    return new ExtractionResult(extracted.Count, destination, false, "EXPORT_VERIFICATION_FAILED");
                }

                // The store is rewritten only after verification. If the rewrite throws, the result
                // reports EXPORT_FAILED and the store's files hold every entry still.
                Retain(all.Where(e => _timestampOf(e) > olderThanUtc).ToList());
                // Deleted is true only here, and AlarmHistory audits only on that flag.
                return new ExtractionResult(extracted.Count, destination, true, null);
            }
            catch
            {
                return new ExtractionResult(extracted.Count, destination, false, "EXPORT_FAILED");
            }
        }
    }

    private string CurrentFilePath()
    {
        var options = _options.CurrentValue;
        var month = DateTimeOffset.UtcNow.ToString("yyyyMM", CultureInfo.InvariantCulture);
        return Path.Combine(ResolveDirectory(), options.FileName + "-" + month + ".jsonl");
    }

    private string ResolveDirectory()
    {
        var directory = _options.CurrentValue.Directory;
        if (string.IsNullOrWhiteSpace(directory))
        {
            directory = "logs";
        }

        return Path.IsPathRooted(directory) ? directory : Path.Combine(_contentRoot, directory);
    }

    private List<T> ReadAllUnlocked()
    {
        var directory = ResolveDirectory();
        var entries = new List<T>();
        if (!Directory.Exists(directory))
        {
            return entries;
        }

        var files = Directory.GetFiles(directory, _options.CurrentValue.FileName + "-*.jsonl")
            .OrderBy(f => f, StringComparer.Ordinal);

        foreach (var file in files)
        {
            foreach (var line in File.ReadLines(file))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;

                // A literal null line gives null and is skipped; malformed JSON throws out of the
                // read.
                var entry = JsonSerializer.Deserialize<T>(line, DiagnosticLogJson.Options);
                if (entry is not null)
                {
                    entries.Add(entry);
                }
            }
        }

        return entries;
    }

    private void Retain(IReadOnlyList<T> keep)
    {
        var directory = ResolveDirectory();
        var fileName = _options.CurrentValue.FileName;

        // Entries are regrouped by their own UTC month and written beside the store first, so a
        // write error leaves every monthly file as it was.
        var rewritten = new List<string>();
        // Example: kept entries from March and May give two temp files, and an April file, if
        // present, is then deleted.
        foreach (var month in keep.GroupBy(e => _timestampOf(e).UtcDateTime.ToString("yyyyMM", CultureInfo.InvariantCulture)))
        {
            var path = Path.Combine(directory, fileName + "-" + month.Key + ".jsonl");
            File.WriteAllLines(
                path + ".tmp",
                month.Select(e => JsonSerializer.Serialize(e, DiagnosticLogJson.Options)),
                new UTF8Encoding(false));
            rewritten.Add(path);
        }

        // Each rewritten month then replaces its file; months with no kept entries lose theirs.
        foreach (var path in rewritten)
        {
            File.Move(path + ".tmp", path, overwrite: true);
        }
        foreach (var file in Directory.GetFiles(directory, fileName + "-*.jsonl").Except(rewritten))
        {
            File.Delete(file);
        }
    }
}
