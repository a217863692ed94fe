/*
 * Snapshot schema version; as a const, callers embed it when compiled.
 */
namespace TalnoTia.Contracts;

public static class SnapshotContract
{
    public const string SchemaVersion = "2.4.0";
}
