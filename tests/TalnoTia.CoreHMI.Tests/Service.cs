using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using TalnoTia.CoreHMI.Logging;

namespace TalnoTia.CoreHMI.Tests;

/// <summary>
/// The real program started on a test server, with its content root (logs, extracts, the cycle
/// library file) in a folder of its own.
/// </summary>
public sealed class Service : IDisposable
{
    private readonly bool _ownsRoot;

    public Service(string? root = null)
    {
        _ownsRoot = root is null;
        Root = root ?? Directory.CreateTempSubdirectory("corehmi-").FullName;
        // The diagnostic log is flushed only as the service stops, so no timer flush is still
        // writing the file when a test reads it.
        Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.UseContentRoot(Root)
            .UseSetting(DiagnosticOptions.SectionName + ":FlushIntervalMilliseconds", "600000"));
        Client = Factory.CreateClient();
    }

    public string Root { get; }
    public WebApplicationFactory<Program> Factory { get; }
    public HttpClient Client { get; }

    public static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    /// <summary>Posts a command and returns its acknowledgement.</summary>
    public async Task<JsonElement> Command(string json)
    {
        using var response = await Client.PostAsync("/api/cmd", Json(json));
        Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>Posts a command and returns its outcome, followed by its reason when rejected.</summary>
    public async Task<string> Send(string json)
    {
        var ack = await Command(json);
        var reason = ack.GetProperty("reason");
        return ack.GetProperty("outcome").GetString() + (reason.ValueKind == JsonValueKind.Null ? "" : " " + reason.GetString());
    }

    public Task<JsonElement> Get(string path) => Client.GetFromJsonAsync<JsonElement>(path);

    public Task<JsonElement> State() => Get("/api/state");

    public static string[] Engaged(JsonElement state) =>
        [.. state.GetProperty("steps").EnumerateArray()
            .Where(s => s.GetProperty("condition").GetString() == "engaged")
            .Select(s => s.GetProperty("tag").GetString()!)];

    /// <summary>Closes the diagnostic log, flushing it as stopping the service does, and reads it.</summary>
    public JsonElement[] DiagnosticLog()
    {
        CloseLog();
        return [.. File.ReadLines(Path.Combine(Root, "logs", "diagnostic.jsonl")).Select(l => JsonDocument.Parse(l).RootElement)];
    }

    // The program disposes its host on its own thread, after the factory has returned; closing the
    // sink here flushes it now, and nothing writes under the root afterwards.
    private void CloseLog() => ((IDisposable)Factory.Services.GetRequiredService<IDiagnosticSink>()).Dispose();

    public void Dispose()
    {
        CloseLog();
        Client.Dispose();
        Factory.Dispose();
        if (_ownsRoot)
        {
            Directory.Delete(Root, recursive: true);
        }
    }
}
