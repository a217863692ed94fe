/*
 * Builds the web host, registers the services and the simulated machine, then maps the HTTP
 * endpoints and runs until shutdown. Registration happens on the builder, while endpoint mapping
 * needs the built app.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TalnoTia.Abstractions;
using TalnoTia.CoreHMI.Endpoints;
using TalnoTia.CoreHMI.Logging;
using TalnoTia.CoreHMI.Services;

var builder = WebApplication.CreateBuilder(args);

builder.AddDiagnosticLogging();
builder.Services.AddSingleton(TimeProvider.System);
builder.AddProtectedTelemetry();

// Enums travel as camelCase strings, the rule SnapshotJson writes the stream with.
builder.Services.ConfigureHttpJsonOptions(o =>
    o.SerializerOptions.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase)));

builder.Services.AddSingleton<IMachineDefinition, R256874MachineDefinition>();
builder.Services.AddSingleton<IRandomSource, SystemRandomSource>();
// One library serves /api/cycles and the model, so a stored cycle can be started by id.
builder.Services.AddSingleton<ICycleLibrary>(sp => new JsonCycleLibrary(
    Path.Combine(builder.Environment.ContentRootPath, builder.Configuration["CoreHmi:CycleLibraryPath"] ?? "cycle-library.json"),
    CycleSeed.Default(sp.GetRequiredService<IMachineDefinition>()),
    sp.GetRequiredService<ILogger<JsonCycleLibrary>>()));
builder.Services.AddSingleton<MachineStateModel>();
// Snapshot reads and command execution both resolve to the one MachineStateModel singleton, so
// they work on the same instance.
builder.Services.AddSingleton<ISnapshotProvider>(sp => sp.GetRequiredService<MachineStateModel>());
builder.Services.AddSingleton<ICommandExecutor>(sp => sp.GetRequiredService<MachineStateModel>());
builder.Services.AddSingleton<ISnapshotBroadcaster, SnapshotBroadcaster>();
builder.Services.AddSingleton<IMachineLink, InProcessMachineLink>();
// The tick runs as a hosted service that starts with the host, and the tests wait on the snapshots
// it publishes.
builder.Services.AddHostedService<SimulationTickService>();

var app = builder.Build();

// Each Map call adds its routes to the built app; the tests expect seven distinct route patterns
// in all.
StateEndpoints.Map(app);
StateStreamEndpoints.Map(app);
CommandEndpoints.Map(app);
CycleEndpoints.Map(app);
PanelLogEndpoints.Map(app);
RecordEndpoints.Map(app);

app.Run();
