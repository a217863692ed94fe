namespace TalnoTia.CoreHMI.Logging;

/// <summary>
/// Bounds the panel log endpoint checks before a batch is accepted next to machine records.
/// </summary>
public static class PanelLogLimits
{
    /// <summary>Maximum number of entries in one batch.</summary>
    public const int MaxEntriesPerBatch = 100;

    /// <summary>Maximum length of an entry's message.</summary>
    public const int MaxMessageLength = 2000;

    /// <summary>Keys and category are short tags, not places to land a payload.</summary>
    public const int MaxKeyLength = 128;

    /// <summary>The only category namespace a panel batch may use.</summary>
    public const string CategoryPrefix = "Panel.";

    /// <summary>Oversized text is cut down rather than rejected; blank text becomes <paramref name="fallback"/>.</summary>
    public static string Clamp(string? value, int maximum, string fallback)
    {
        // Whitespace-only text counts as blank, so it also yields the fallback.
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }
        // Cuts by UTF-16 code units, so a limit of 2000 may split a surrogate pair at the
        // boundary.
        return value.Length > maximum ? value[..maximum] : value;
    }
}
