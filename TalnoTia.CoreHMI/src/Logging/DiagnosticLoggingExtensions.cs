using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace TalnoTia.CoreHMI.Logging;

/// <summary>
/// Wires the diagnostic facility into the web application builder: options from configuration,
/// the asynchronous file sink and the <c>ILogger</c> consumer.
/// </summary>
public static class DiagnosticLoggingExtensions
{
    /// <summary>
    /// Registers the diagnostic logging chain for an already-constructed builder and returns it
    /// for chaining.
    /// </summary>
    public static WebApplicationBuilder AddDiagnosticLogging(this WebApplicationBuilder builder)
    {
        // Binding without validation: a missing section leaves every property at its default, so
        // the sink still starts.
        builder.Services.AddOptions<DiagnosticOptions>()
            .Bind(builder.Configuration.GetSection(DiagnosticOptions.SectionName));

        // Captured once here so the factories below resolve relative directories against the
        // content root, not the working directory.
        string contentRootPath = builder.Environment.ContentRootPath;

        // TryAdd keeps any sink registered earlier, so a test can substitute its own before this
        // runs.
        builder.Services.TryAddSingleton<IDiagnosticSink>(provider =>
            new DiagnosticFileSink(
                provider.GetRequiredService<IOptionsMonitor<DiagnosticOptions>>(),
                contentRootPath));

        // Plain Add, not TryAdd: several logger providers may coexist, and each call adds another
        // consumer.
        builder.Services.AddSingleton<ILoggerProvider>(provider =>
            new DiagnosticLoggerProvider(
                provider.GetRequiredService<IDiagnosticSink>(),
                provider.GetRequiredService<IOptionsMonitor<DiagnosticOptions>>()));

        return builder;
    }

    /// <summary>
    /// Registers the protected-record stores. Audit and alarm history use the same append-only
    /// store with different named options.
    /// </summary>
    public static WebApplicationBuilder AddProtectedTelemetry(this WebApplicationBuilder builder)
    {
        string contentRootPath = builder.Environment.ContentRootPath;

        // A blank file name falls back to the store's own default name.
        builder.Services.AddOptions<ProtectedStoreOptions>(ProtectedStoreOptions.AuditSectionName)
            .Bind(builder.Configuration.GetSection(ProtectedStoreOptions.AuditSectionName))
            .Configure(o => o.FileName = string.IsNullOrWhiteSpace(o.FileName) ? "audit" : o.FileName);
        // Same pattern as audit, so each store keeps to monthly files of its own name.
        builder.Services.AddOptions<ProtectedStoreOptions>(ProtectedStoreOptions.AlarmSectionName)
            .Bind(builder.Configuration.GetSection(ProtectedStoreOptions.AlarmSectionName))
            .Configure(o => o.FileName = string.IsNullOrWhiteSpace(o.FileName) ? "alarm" : o.FileName);

        // Requires a TimeProvider registration; resolving the trust throws if none exists.
        builder.Services.TryAddSingleton<IClockTrust>(sp => new SaneClockTrust(sp.GetRequiredService<TimeProvider>()));

        // Each store wraps the shared monitor in a named view, so it sees only its own section and
        // its own change notifications.
        builder.Services.AddSingleton(provider => new AppendOnlyStore<AuditEntry>(
            new NamedOptionsMonitor<ProtectedStoreOptions>(
                provider.GetRequiredService<IOptionsMonitor<ProtectedStoreOptions>>(),
                ProtectedStoreOptions.AuditSectionName),
            contentRootPath,
            provider.GetRequiredService<IClockTrust>(),
            entry => entry.TimestampUtc));

        builder.Services.AddSingleton(provider => new AppendOnlyStore<AlarmHistoryEntry>(
            new NamedOptionsMonitor<ProtectedStoreOptions>(
                provider.GetRequiredService<IOptionsMonitor<ProtectedStoreOptions>>(),
                ProtectedStoreOptions.AlarmSectionName),
            contentRootPath,
            provider.GetRequiredService<IClockTrust>(),
            entry => entry.TimestampUtc));

        // These resolve the stores above; registering them before the stores is fine because
        // resolution happens at first use.
        builder.Services.AddSingleton<IAuditLog, AuditLog>();
        builder.Services.AddSingleton<IAlarmHistory, AlarmHistory>();

        return builder;
    }
}
