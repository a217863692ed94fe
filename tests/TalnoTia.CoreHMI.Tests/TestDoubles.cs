using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using TalnoTia.CoreHMI.Services;

namespace TalnoTia.CoreHMI.Tests;

/// <summary>A clock that moves only when a test moves it.</summary>
public sealed class TestClock : TimeProvider
{
    public DateTimeOffset Now { get; private set; } = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);

    public override DateTimeOffset GetUtcNow() => Now;

    public void Advance(TimeSpan by) => Now += by;
}

/// <summary>A noise source that always gives the same value.</summary>
public sealed class FixedRandom(double value) : IRandomSource
{
    public double NextCentered() => value;
}

public static class TestOptions
{
    /// <summary>An options monitor over one configured instance.</summary>
    public static IOptionsMonitor<T> Monitor<T>(Action<T> configure) where T : class =>
        new ServiceCollection().Configure(configure).BuildServiceProvider().GetRequiredService<IOptionsMonitor<T>>();
}
