using System.Text.Json;
using Microsoft.Extensions.Logging;
using TalnoTia.Contracts;

namespace TalnoTia.CoreHMI.Services;

/// <summary>
/// The kiosk's cycle library, kept on the writable volume as a JSON file and seeded from the
/// read-only table on first run.
/// </summary>
/// <remarks>
/// The lock holds the reference, not the collection — the same discipline
/// <see cref="InMemoryCycleLibrary"/> uses — and the mutation sits under that lock as well as in
/// front of the write, so two edits cannot interleave their file writes out of order.
/// <para>
/// A bad file never takes the console with it. Missing means first run: the seed is handed back and
/// nothing is written. Malformed or failing the model's own validation means logged and falling back
/// to the seed in memory, the file left exactly as it was so it can be read and repaired off the
/// volume. A library that will not load is not an empty library; the operator is not shown an empty
/// one in its place.
/// </para>
/// </remarks>
public sealed class JsonCycleLibrary : ICycleLibrary
{
    // Indented because this is a file a person may open and fix by hand, and the bodies inside
    // are authored there. Nothing reads it at load speed.
    private static readonly JsonSerializerOptions FileJson = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _path;
    private readonly IReadOnlyList<CycleDefinition> _seed;
    private readonly ILogger<JsonCycleLibrary> _logger;
    private readonly Lock _gate = new();
    private List<CycleDefinition> _cycles;

    /// <param name="path">The file the library is kept in, on the writable volume.</param>
    /// <param name="seed">
    /// What is served until the first edit, and what the console runs on when the file cannot be
    /// used. The checked-in <c>cycle-library.json</c> in development; the baked-in table in a shipped
    /// image, where there is no source tree beside the binary.
    /// </param>
    public JsonCycleLibrary(string path, IReadOnlyList<CycleDefinition> seed, ILogger<JsonCycleLibrary> logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(seed);
        ArgumentNullException.ThrowIfNull(logger);

        _path = path;
        _seed = seed;
        _logger = logger;
        // Load never throws for a bad or unreadable file, so construction succeeds and serves the
        // seed when the file cannot be used.
        _cycles = [.. Load()];
    }

    public IReadOnlyList<CycleDefinition> GetAll()
    {
        lock (_gate)
        {
            return _cycles.ToList();
        }
    }

    public void Replace(IReadOnlyList<CycleDefinition> cycles)
    {
        ArgumentNullException.ThrowIfNull(cycles);

        // The write happens while the lock is held, because two editors can both clear their own
        // validation at the same time and the file write is the only place their order is decided.
        // Whoever holds the lock last is what the volume ends up saying.
        lock (_gate)
        {
            // Memory is updated before the write, so a failed Save still leaves the edit live
            // until restart.
            _cycles = [.. cycles];
            // Save catches its own I/O errors, so Replace does not report a failed write to the
            // caller.
            Save(_cycles);
        }
    }

    private IReadOnlyList<CycleDefinition> Load()
    {
        // Only a missing file counts as first run; an empty file reaches the parser and falls back
        // through the catch.
        if (!File.Exists(_path))
        {
            // The expected first-run shape, not an error — so nothing is written here.
            return _seed;
        }

        try
        {
            var text = File.ReadAllText(_path);

            // System.Text.Json reads any object as a JsonElement for object-typed members without
            // being asked, so a nested profile survives this load as the object it was authored as —
            // no converter needed here.
            var cycles = JsonSerializer.Deserialize<List<CycleDefinition>>(text, FileJson);
            // A file holding the JSON literal null deserialises to null rather than throwing, so
            // it needs its own check.
            if (cycles is null)
            {
                _logger.LogError(
                    "Cycle library at {Path} parsed to nothing; serving the seed and leaving the file untouched.",
                    _path);
                return _seed;
            }

            // Validation failure rejects the whole file; there is no partial load of the cycles
            // that did pass.
            var problems = CycleLibraryValidator.Validate(cycles);
            if (problems.Count > 0)
            {
                _logger.LogError(
                    "Cycle library at {Path} is not valid ({ProblemCount} problems); serving the seed and leaving the file untouched.",
                    _path,
                    problems.Count);
                return _seed;
            }

            // The parsed list is returned as is; the constructor copies it into the field.
            return cycles;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            _logger.LogError(ex,
                "Cycle library at {Path} could not be read; serving the seed and leaving the file untouched.",
                _path);
            return _seed;
        }
    }

    private void Save(IReadOnlyList<CycleDefinition> cycles)
    {
        try
        {
            // A bare file name has no directory part, so nothing is created and the file is
            // written beside the working directory.
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Into a temp file and then over the top, so a power cut mid-write leaves the old file
            // whole rather than half-written.
            var tempPath = _path + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(cycles, FileJson));
            // The overwrite move replaces the old file in one step; a temp file left by an earlier
            // failure is simply overwritten next time.
            File.Move(tempPath, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The in-memory copy is updated either way; the next boot loads whatever did make it to
            // the volume, which is the durability this file has and nothing more.
            _logger.LogError(ex, "Cycle library could not be written to {Path}.", _path);
        }
    }
}
