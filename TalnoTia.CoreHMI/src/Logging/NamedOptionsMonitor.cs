using Microsoft.Extensions.Options;

namespace TalnoTia.CoreHMI.Logging;

/// <summary>
/// Exposes one named options instance as an <see cref="IOptionsMonitor{TOptions}"/>, which is what
/// a store needs when an options name distinguishes, say, the audit directory from the
/// alarm directory. The plain monitor only sees the default name.
/// </summary>
public sealed class NamedOptionsMonitor<T> : IOptionsMonitor<T>
{
    private readonly IOptionsMonitor<T> _inner;
    private readonly string _name;

    /// <summary>Wraps <paramref name="inner"/> so only the options instance named <paramref name="name"/> is visible.</summary>
    public NamedOptionsMonitor(IOptionsMonitor<T> inner, string name)
    {
        // No null check: a null inner monitor fails at first use, not here.
        _inner = inner;
        _name = name;
    }

    /// <inheritdoc />
    public T CurrentValue => _inner.Get(_name);

    /// <inheritdoc />
    public T Get(string name) => _inner.Get(_name);

    /// <inheritdoc />
    public IDisposable? OnChange(Action<T, string> listener) => _inner.OnChange((value, name) =>
    {
        // A null change name is treated as the default name, so the default-named view also
        // receives unnamed notifications.
        if (string.Equals(name ?? Options.DefaultName, _name, StringComparison.Ordinal))
        {
            // Only changes for this view's name reach the listener; others are filtered out.
            listener(value, name!);
        }
    });
}
