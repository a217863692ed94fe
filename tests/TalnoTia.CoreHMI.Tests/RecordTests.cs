/*
 * Exercises the append-only audit store's extract and the diagnostic log file sink against a
 * temporary root that each test instance creates and deletes. Extract is refused when the clock is
 * not trusted, and a write failure leaves the store whole. When it succeeds, it takes entries up
 * to the cutoff inclusively and files the rest again by month. The diagnostic sink writes one JSON
 * line per log record after a session header and rotates into a gzip archive once the size limit
 * is passed.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TalnoTia.CoreHMI.Logging;

namespace TalnoTia.CoreHMI.Tests;

/// <summary>The protected record store and the diagnostic file.</summary>
public sealed class RecordTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("corehmi-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Each call opens a new store on the same audit files, so the trusted store and the untrusted
    /// one see the same entries.
    /// </summary>
    private AppendOnlyStore<AuditEntry> Store(IClockTrust clock) => new(
        TestOptions.Monitor<ProtectedStoreOptions>(o => o.FileName = "audit"), _root, clock, e => e.TimestampUtc);

    /// <summary>
    /// Entries fall at midnight UTC in 2026, so each month's file holds the entries of that month.
    /// </summary>
    private static AuditEntry At(int month, int day) =>
        new(new DateTimeOffset(2026, month, day, 0, 0, 0, TimeSpan.Zero), LogStream.Audit, "op", "A", null, null, null, null, null);

    [Fact]
    public void Extract_IsRefusedOnAnUntrustedClockAndTakesTheCutoffInclusively()
    {
        var store = Store(new UntrustedClock());
        foreach (var entry in new[] { At(1, 5), At(2, 1), At(3, 5) })
        {
            store.Append(entry);
        }
        var destination = Path.Combine(_root, "out.jsonl");

        // The cutoff is the February entry; under the untrusted clock nothing is extracted and all
        // three entries stay.
        var refused = store.Extract(At(2, 1).TimestampUtc, destination);
        Assert.Equal("CLOCK_NOT_TRUSTED", refused.Reason);
        Assert.Equal(3, store.Count());

        // A write error while the kept entry is filed again leaves every entry in the store.
        var trusted = Store(new SaneClockTrust(TimeProvider.System));
        // A directory at the March file's path makes refiling the kept entry fail.
        var blocked = Directory.CreateDirectory(Path.Combine(_root, "logs", "audit-202603.jsonl"));
        Assert.Equal("EXPORT_FAILED", trusted.Extract(At(2, 1).TimestampUtc, destination).Reason);
        Assert.Equal(3, store.Count());
        blocked.Delete();

        // Cutoff of 1 February inclusive: the 5 January and 1 February entries go, giving a count
        // of 2; 5 March stays.
        var result = trusted.Extract(At(2, 1).TimestampUtc, destination);
        Assert.True(result.Deleted);
        Assert.Equal(2, result.EntryCount);
        Assert.Equal([At(3, 5)], store.ReadAll());
        // The kept entry is filed again under its own month.
        Assert.Equal(["audit-202603.jsonl"], Directory.GetFiles(Path.Combine(_root, "logs")).Select(Path.GetFileName));
    }

    [Fact]
    public void DiagnosticFile_WritesEveryValueAndRotatesBySize()
    {
        // The 1024-byte limit lets a single padded record push the file over its size.
        var options = TestOptions.Monitor<DiagnosticOptions>(o => o.MaxFileBytes = 1024);
        using var sink = new DiagnosticFileSink(options, _root);
        var logger = new DiagnosticLoggerProvider(sink, options).CreateLogger("Test");

        // A Type cannot be serialized as it is; it is written as its name, and the batch is kept.
        logger.LogInformation("Wrote {Kind}", typeof(RecordTests));
        logger.LogInformation("Next {Count}", 1);
        sink.Flush();
        var path = Path.Combine(_root, "logs", "diagnostic.jsonl");
        var lines = File.ReadAllLines(path).Select(l => JsonDocument.Parse(l).RootElement).ToList();
        Assert.Equal(SessionHeader.EventCode, lines[0].GetProperty("code").GetString());
        Assert.Equal(typeof(RecordTests).FullName, lines[1].GetProperty("properties").GetProperty("Kind").GetString());
        Assert.Equal("Next 1", lines[2].GetProperty("message").GetString());

        // 1024 characters of padding pass the 1024-byte limit; after the later flushes the test
        // expects one gzip archive and a new file that opens with the session header.
        logger.LogInformation("{Padding}", new string('x', 1024));
        sink.Flush();
        logger.LogInformation("After");
        sink.Flush();
        Assert.Single(Directory.GetFiles(Path.Combine(_root, "logs"), "diagnostic-*.jsonl.gz"));
        Assert.Equal(SessionHeader.EventCode, JsonDocument.Parse(File.ReadLines(path).First()).RootElement.GetProperty("code").GetString());
    }
}
