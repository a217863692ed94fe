/*
 * Drives the running service end to end: each test starts a fresh service, then talks to it over
 * HTTP or through its registered services. The tests cover endpoint mapping and the tick, the
 * state read and the event stream, each kind of command and its refusals, replay of a repeated
 * command id, the cycle library file, panel logging, the diagnostic log and the record streams.
 * Tests that need files seed them under the service root and read back what lands there.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using TalnoTia.Contracts;
using TalnoTia.CoreHMI.Logging;
using TalnoTia.CoreHMI.Services;

namespace TalnoTia.CoreHMI.Tests;

/// <summary>One test a job of the service, each through the real start and over HTTP.</summary>
public sealed class JobTests
{
    [Fact]
    public async Task Start_MapsEveryEndpointAndPublishesTicks()
    {
        using var service = new Service();
        // Route endpoints are read from the endpoint data source. Distinct folds a pattern mapped
        // for more than one HTTP method into one entry; for example, /api/cycles is read with GET
        // and replaced with PUT.
        var routes = service.Factory.Services.GetRequiredService<EndpointDataSource>().Endpoints
            .OfType<RouteEndpoint>().Select(e => e.RoutePattern.RawText).Distinct().Order();
        Assert.Equal(
            ["/api/cmd", "/api/cycles", "/api/log", "/api/records", "/api/records/extract", "/api/state", "/api/state/stream"],
            routes);

        using var subscription = service.Factory.Services.GetRequiredService<ISnapshotBroadcaster>().Subscribe();
        // The span is measured from the first snapshot this subscription receives, so any wait
        // before the tick starts does not count.
        var first = await subscription.Reader.ReadAsync();
        MachineSnapshot last = first;
        for (int tick = 0; tick < 4; tick++)
        {
            last = await subscription.Reader.ReadAsync();
        }
        // Four more publishes at 250 ms apiece; a late first tick may shorten the span a little.
        Assert.True(last.TimestampUtc - first.TimestampUtc >= TimeSpan.FromMilliseconds(700));
    }

    [Fact]
    public async Task ReadState_ReturnsTheWholeSnapshot()
    {
        using var service = new Service();
        // The figures come from the machine definition registered at start: 43 steps, 5215 kW and
        // 3451 kvar installed, and 415 V. The service starts in step mode with the panel holding
        // control. groupsTotal counts the distinct cabinets among the steps, so these steps sit in
        // six cabinets.
        var state = await service.State();
        Assert.Equal("step", state.GetProperty("mode").GetString());
        Assert.Equal(43, state.GetProperty("steps").GetArrayLength());
        Assert.Equal(5215, state.GetProperty("load").GetProperty("installedKw").GetInt32());
        Assert.Equal(3451, state.GetProperty("load").GetProperty("installedKvar").GetInt32());
        Assert.Equal(415, state.GetProperty("electrical").GetProperty("operatingVoltage").GetDouble());
        Assert.Equal("Panel", state.GetProperty("control").GetProperty("holder").GetString());
        Assert.Equal(6, state.GetProperty("fan").GetProperty("groupsTotal").GetInt32());
    }

    [Fact]
    public async Task StreamState_SendsRetryThenCurrentThenPublishedSnapshots()
    {
        using var service = new Service();
        // ResponseHeadersRead returns once the headers arrive; the default would buffer the whole
        // body, which never ends for an event stream.
        using var response = await service.Client.GetAsync("/api/state/stream", HttpCompletionOption.ResponseHeadersRead);
        Assert.Equal("text/event-stream", response.Content.Headers.ContentType?.MediaType);
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync());

        // The stream opens with a server-sent-events retry field of 1000 ms, closed by a blank
        // line. Each snapshot then comes as one data line followed by a blank line.
        Assert.Equal("retry: 1000", await reader.ReadLineAsync());
        Assert.Equal("", await reader.ReadLineAsync());
        for (int frame = 0; frame < 2; frame++)
        {
            var line = await reader.ReadLineAsync();
            Assert.StartsWith("data: ", line);
            // [6..] cuts the six characters of 'data: ', leaving the snapshot JSON.
            var snapshot = JsonSerializer.Deserialize<MachineSnapshot>(line![6..], SnapshotJson.Options)!;
            Assert.Equal(43, snapshot.Steps.Count);
            Assert.Equal("", await reader.ReadLineAsync());
        }
    }

    [Fact]
    public async Task MasterAndShed_ShedEveryStep()
    {
        using var service = new Service();
        // Master goes on first so that steps can be engaged; shedAllLoad then leaves no step
        // engaged.
        Assert.Equal("accepted", await service.Send("""{"$type":"setMaster","commandId":"m1","master":true}"""));
        await service.Send("""{"$type":"applySteps","commandId":"a1","tags":["R13","L16"]}""");
        Assert.Equal("accepted", await service.Send("""{"$type":"shedAllLoad","commandId":"s1"}"""));
        Assert.Empty(Service.Engaged(await service.State()));

        // With steps applied again, switching master off on its own also leaves none engaged, and
        // the master flag reads false.
        await service.Send("""{"$type":"applySteps","commandId":"a2","tags":["R13","L16"]}""");
        Assert.Equal("accepted", await service.Send("""{"$type":"setMaster","commandId":"m2","master":false}"""));
        var state = await service.State();
        Assert.False(state.GetProperty("master").GetBoolean());
        Assert.Empty(Service.Engaged(state));
    }

    [Fact]
    public async Task Mode_ChangesUnloadedAndIsRefusedUnderLoadOrUndefined()
    {
        using var service = new Service();
        // With nothing loaded, the mode changes at once.
        Assert.Equal("accepted", await service.Send("""{"$type":"setMode","commandId":"1","mode":"manual"}"""));
        Assert.Equal("manual", (await service.State()).GetProperty("mode").GetString());

        await service.Send("""{"$type":"setMaster","commandId":"2","master":true}""");
        await service.Send("""{"$type":"setLoad","commandId":"3","kw":300,"kvar":0}""");
        // Master on and 300 kW set put the machine under load, so a mode change is refused as
        // requiresStopped.
        Assert.Equal("rejected requiresStopped", await service.Send("""{"$type":"setMode","commandId":"4","mode":"step"}"""));
        // JsonStringEnumConverter accepts numbers by default, so 99 reaches the command as a mode
        // with no named value. The refusal comes as modeNotLegal in the ack, not as a bad request.
        Assert.Equal("rejected modeNotLegal", await service.Send("""{"$type":"setMode","commandId":"5","mode":99}"""));
    }

    [Fact]
    public async Task SetLoad_EngagesClampsRateLimitsAndNeedsMaster()
    {
        using var service = new Service();
        await service.Send("""{"$type":"setMode","commandId":"1","mode":"manual"}""");
        // Master is still off, so even in manual mode the load is refused as
        // interlocksNotSatisfied.
        Assert.Equal("rejected interlocksNotSatisfied", await service.Send("""{"$type":"setLoad","commandId":"2","kw":100,"kvar":0}"""));

        await service.Send("""{"$type":"setMaster","commandId":"3","master":true}""");
        // 9000 kW is above the 5215 kW installed, so the ack is clamped and gives the figures
        // applied: kW is cut to 5215 and kvar 100 is kept. The state shows the same achieved load
        // right away.
        var ack = await service.Command("""{"$type":"setLoad","commandId":"4","kw":9000,"kvar":100}""");
        Assert.Equal("clamped", ack.GetProperty("outcome").GetString());
        Assert.Equal(5215, ack.GetProperty("kw").GetDouble());
        Assert.Equal(100, ack.GetProperty("kvar").GetDouble());
        var load = (await service.State()).GetProperty("load");
        Assert.Equal(5215, load.GetProperty("achievedKw").GetInt32());
        Assert.Equal(100, load.GetProperty("achievedKvar").GetInt32());

        // A second setLoad right after the first is refused as rateLimited.
        Assert.Equal("rejected rateLimited", await service.Send("""{"$type":"setLoad","commandId":"5","kw":100,"kvar":0}"""));
    }

    [Fact]
    public async Task ApplySteps_EngagesExactlyTheTagsOrNothingOnAnUnknownTag()
    {
        using var service = new Service();
        await service.Send("""{"$type":"setMaster","commandId":"1","master":true}""");
        Assert.Equal("accepted", await service.Send("""{"$type":"applySteps","commandId":"2","tags":["R13","L16"]}"""));
        Assert.Equal(["R13", "L16"], Service.Engaged(await service.State()));

        // NOPE is not a step tag, so the whole list is refused as unknownStep and R17 is not
        // engaged either; the earlier pair stays as it was.
        Assert.Equal("rejected unknownStep", await service.Send("""{"$type":"applySteps","commandId":"3","tags":["R17","NOPE"]}"""));
        Assert.Equal(["R13", "L16"], Service.Engaged(await service.State()));
    }

    [Fact]
    public async Task Cycle_RunsItsStagesUntilTicksEndIt()
    {
        using var service = new Service();
        // The library is replaced with two cycles. hold has one 600 s stage of 500 kW, which
        // outlasts the pause and stop below. quick has two 0.5 s stages, which the tick can run to
        // their end.
        using var put = await service.Client.PutAsync("/api/cycles", Service.Json(
            """
            [{"id":"hold","name":"Hold","stages":[{"kw":500,"kvar":0,"durationSeconds":600}]},
             {"id":"quick","name":"Quick","stages":[{"kw":500,"kvar":0,"durationSeconds":0.5},{"kw":1000,"kvar":0,"durationSeconds":0.5}]}]
            """));
        await service.Send("""{"$type":"setMaster","commandId":"1","master":true}""");
        await service.Send("""{"$type":"setMode","commandId":"2","mode":"cycle"}""");
        // In cycle mode with no cycle started, both pause and stop are refused.
        Assert.Equal("rejected noCycleRunning", await service.Send("""{"$type":"pauseCycle","commandId":"3"}"""));
        Assert.Equal("rejected noCycleRunning", await service.Send("""{"$type":"stopCycle","commandId":"4"}"""));
        Assert.Equal("rejected unknownCycle", await service.Send("""{"$type":"startCycle","commandId":"5","cycleId":"nope"}"""));

        Assert.Equal("accepted", await service.Send("""{"$type":"startCycle","commandId":"6","cycleId":"hold"}"""));
        Assert.Equal("accepted", await service.Send("""{"$type":"pauseCycle","commandId":"7"}"""));
        var paused = await service.State();
        // While paused, the cycle keeps its stage load, so 500 kW is still achieved, and once
        // stopped the state's cycle is null.
        Assert.True(paused.GetProperty("cycle").GetProperty("paused").GetBoolean());
        Assert.Equal(500, paused.GetProperty("load").GetProperty("achievedKw").GetInt32());
        Assert.Equal("accepted", await service.Send("""{"$type":"resumeCycle","commandId":"8"}"""));
        Assert.Equal("accepted", await service.Send("""{"$type":"stopCycle","commandId":"9"}"""));
        Assert.Equal(JsonValueKind.Null, (await service.State()).GetProperty("cycle").ValueKind);

        // The loop polls every 50 ms, keeping the last stepIndex seen while a cycle runs, and
        // stops once the cycle is null or 10 s have passed. The state is assigned in the loop
        // condition, so afterwards it holds the last read.
        await service.Send("""{"$type":"startCycle","commandId":"10","cycleId":"quick"}""");
        int lastStage = -1;
        var deadline = DateTime.UtcNow.AddSeconds(10);
        JsonElement state;
        while ((state = await service.State()).GetProperty("cycle").ValueKind != JsonValueKind.Null && DateTime.UtcNow < deadline)
        {
            lastStage = state.GetProperty("cycle").GetProperty("stepIndex").GetInt32();
            await Task.Delay(50);
        }
        // Seeing index 1 shows the second stage ran. The null check separates a natural end from
        // the deadline, and a finished cycle leaves 0 kW achieved.
        Assert.Equal(1, lastStage);
        Assert.Equal(JsonValueKind.Null, state.GetProperty("cycle").ValueKind);
        Assert.Equal(0, state.GetProperty("load").GetProperty("achievedKw").GetInt32());
    }

    [Fact]
    public async Task Control_IsHandedOverOnlyToThePendingRequester()
    {
        using var service = new Service();
        // A request by Remote is accepted and leaves a request pending.
        Assert.Equal("accepted", await service.Send("""{"$type":"requestControl","commandId":"1","requesterName":"Remote"}"""));
        Assert.True((await service.State()).GetProperty("control").GetProperty("requestPending").GetBoolean());
        // A grant naming anyone other than the pending requester is refused as noPendingRequest.
        Assert.Equal("rejected noPendingRequest",
            await service.Send("""{"$type":"grantControl","commandId":"2","requesterName":"Other","granted":true}"""));

        // A grant naming Remote hands control over: Remote holds it, the panel no longer does, and
        // no request is pending.
        Assert.Equal("accepted", await service.Send("""{"$type":"grantControl","commandId":"3","requesterName":"Remote","granted":true}"""));
        var control = (await service.State()).GetProperty("control");
        Assert.Equal("Remote", control.GetProperty("holder").GetString());
        Assert.False(control.GetProperty("panelHasControl").GetBoolean());
        Assert.False(control.GetProperty("requestPending").GetBoolean());
    }

    [Fact]
    public async Task CommandReceipt_ReplaysARepeatedIdAndRefusesBadBodies()
    {
        using var service = new Service();
        Assert.Equal("accepted", await service.Send("""{"$type":"setMaster","commandId":"same","master":true}"""));
        // The repeated id 'same', sent with master false, is still answered accepted, yet master
        // stays true. The repeat got the recorded ack and was not run again.
        Assert.Equal("accepted", await service.Send("""{"$type":"setMaster","commandId":"same","master":false}"""));
        Assert.True((await service.State()).GetProperty("master").GetBoolean());

        // JSON null, cut-off JSON, a missing $type and an unknown $type are each answered 400.
        foreach (var body in new[] { "null", "{", """{"commandId":"x"}""", """{"$type":"nope","commandId":"x"}""" })
        {
            using var response = await service.Client.PostAsync("/api/cmd", Service.Json(body));
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        }
    }

    [Fact]
    public async Task CycleLibrary_ServesSeedValidatesStoresAndReloads()
    {
        // Each run gets its own temp root, deleted in finally; cycle-library.json is the file name
        // Program uses when no path is configured.
        var root = Directory.CreateTempSubdirectory("corehmi-").FullName;
        var file = Path.Combine(root, "cycle-library.json");
        var seedIds = CycleSeed.Default(new R256874MachineDefinition()).Select(c => c.Id).ToArray();
        static string[] Ids(JsonElement cycles) => [.. cycles.EnumerateArray().Select(c => c.GetProperty("id").GetString()!)];
        try
        {
            using (var service = new Service(root))
            {
                Assert.Equal(seedIds, Ids(await service.Get("/api/cycles")));

                // A zero duration fails validation with a 400 whose body names the problem key,
                // and the served list stays the seed.
                using var invalid = await service.Client.PutAsync("/api/cycles", Service.Json(
                    """[{"id":"a","name":"A","stages":[{"kw":1,"kvar":0,"durationSeconds":0}]}]"""));
                Assert.Equal(HttpStatusCode.BadRequest, invalid.StatusCode);
                Assert.Contains("[0].stages[0].durationSeconds", await invalid.Content.ReadAsStringAsync());
                Assert.Equal(seedIds, Ids(await service.Get("/api/cycles")));

                // A valid list is answered 200 with itself and is written to the file.
                using var valid = await service.Client.PutAsync("/api/cycles", Service.Json(
                    """[{"id":"a","name":"A","stages":[{"kw":1,"kvar":0,"durationSeconds":5}]}]"""));
                Assert.Equal(HttpStatusCode.OK, valid.StatusCode);
                Assert.Equal(["a"], Ids(JsonDocument.Parse(await valid.Content.ReadAsStringAsync()).RootElement));
                Assert.True(File.Exists(file));
            }

            // A fresh service on the same root serves the stored list.
            using (var service = new Service(root))
            {
                Assert.Equal(["a"], Ids(await service.Get("/api/cycles")));
            }

            // Unparseable JSON and a list that fails validation both make a fresh service fall
            // back to the seed, and the file is left exactly as written.
            foreach (var bad in new[] { "{ not json", """[{"id":"","name":"A","stages":[]}]""" })
            {
                File.WriteAllText(file, bad);
                using var service = new Service(root);
                Assert.Equal(seedIds, Ids(await service.Get("/api/cycles")));
                Assert.Equal(bad, File.ReadAllText(file));
            }
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public async Task PanelLog_WritesAtMostAHundredClampedEntries()
    {
        using var service = new Service();
        // The batch holds 101 entries with 3000-character messages, one over the count kept and
        // longer than the length kept.
        var entries = Enumerable.Range(0, 101).Select(i => new
        {
            category = "Ui",
            level = "warning",
            eventCode = "PANEL_" + i,
            message = new string('x', 3000),
        });
        using var response = await service.Client.PostAsync("/api/log", Service.Json(JsonSerializer.Serialize(new { entries })));
        Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);

        // Panel entries land in the diagnostic log with the source 'Panel.' plus their category,
        // and only 100 of the 101 are written.
        var panel = service.DiagnosticLog().Where(e => e.GetProperty("source").GetString() == "Panel.Ui").ToList();
        Assert.Equal(100, panel.Count);
        Assert.Equal("warning", panel[0].GetProperty("level").GetString());
        Assert.Equal("PANEL_0", panel[0].GetProperty("code").GetString());
        // The first entry keeps its level and code, has its message cut to 2000 characters, and
        // carries origin 'panel' among its properties.
        Assert.Equal(2000, panel[0].GetProperty("message").GetString()!.Length);
        Assert.Equal("panel", panel[0].GetProperty("properties").GetProperty("origin").GetString());
    }

    [Fact]
    public async Task DiagnosticLog_StartsWithTheSessionHeaderAndHoldsTheServiceLog()
    {
        using var service = new Service();
        // A published snapshot shows the tick has started, and so has logged its start.
        using (var subscription = service.Factory.Services.GetRequiredService<ISnapshotBroadcaster>().Subscribe())
        {
            await subscription.Reader.ReadAsync();
        }

        var codes = service.DiagnosticLog().Select(e => e.GetProperty("code").GetString()).ToList();
        // The session header is the log's first record; the tick's start record comes somewhere
        // after it.
        Assert.Equal(SessionHeader.EventCode, codes[0]);
        Assert.Contains("SIMULATION_TICK_STARTED", codes);
    }

    [Fact]
    public async Task Records_ReportBothStreamsAndTheClock()
    {
        using var service = new Service();
        // One raise and one clear of the same alarm go into the alarm-history file before the
        // records are read.
        WriteEntries(service.Root, "alarm-202601.jsonl",
            new AlarmHistoryEntry(new DateTimeOffset(2026, 1, 5, 0, 0, 0, TimeSpan.Zero), LogStream.AlarmHistory, "OVERTEMP", AlarmTier.Fault, AlarmTransition.Raised),
            new AlarmHistoryEntry(new DateTimeOffset(2026, 1, 6, 0, 0, 0, TimeSpan.Zero), LogStream.AlarmHistory, "OVERTEMP", AlarmTier.Fault, AlarmTransition.Cleared));

        var status = await service.Get("/api/records");
        var streams = status.GetProperty("streams");
        // Streams come Audit first, then AlarmHistory. Nothing was written to audit and its
        // extraction is not due. The alarm count of 2 comes from the file written above, and the
        // clock reads as trusted.
        Assert.Equal("Audit", streams[0].GetProperty("stream").GetString());
        Assert.False(streams[0].GetProperty("extractionDue").GetBoolean());
        Assert.Equal("AlarmHistory", streams[1].GetProperty("stream").GetString());
        Assert.Equal(2, streams[1].GetProperty("entryCount").GetInt32());
        Assert.True(status.GetProperty("clockTrusted").GetBoolean());
    }

    [Fact]
    public async Task ExtractRecords_MovesOldEntriesOutAndAuditsTheTrim()
    {
        using var service = new Service();
        var january = new DateTimeOffset(2026, 1, 5, 0, 0, 0, TimeSpan.Zero);
        var march = new DateTimeOffset(2026, 3, 5, 0, 0, 0, TimeSpan.Zero);
        WriteEntries(service.Root, "audit-202601.jsonl",
            new AuditEntry(january, LogStream.Audit, "op", "SET_LOAD", "load", "0", "100", "ACCEPTED", null));
        WriteEntries(service.Root, "audit-202603.jsonl",
            new AuditEntry(march, LogStream.Audit, "op", "SET_LOAD", "load", "100", "0", "ACCEPTED", null));
        WriteEntries(service.Root, "alarm-202601.jsonl",
            new AlarmHistoryEntry(january, LogStream.AlarmHistory, "OVERTEMP", AlarmTier.Fault, AlarmTransition.Raised),
            new AlarmHistoryEntry(january.AddDays(10), LogStream.AlarmHistory, "OVERTEMP", AlarmTier.Fault, AlarmTransition.Cleared));
        // The cutoff falls between the two months used: the earlier audit entry and both alarm
        // entries are before it, and the later audit entry is after it.
        const string cutoff = "\"olderThanUtc\":\"2026-02-01T00:00:00Z\"";

        // Only the earlier audit entry moves: the count is 1, it is deleted from the store, and it
        // is written to a file under extracts.
        var audit = await Extract(service, "{\"stream\":\"Audit\"," + cutoff + "}");
        Assert.Equal(1, audit.GetProperty("entryCount").GetInt32());
        Assert.True(audit.GetProperty("deleted").GetBoolean());
        var destination = audit.GetProperty("destination").GetString()!;
        Assert.StartsWith(Path.Combine(service.Root, "extracts"), destination);
        Assert.Contains("\"actor\":\"op\"", File.ReadAllText(destination));
        // The audit logs keep the later entry plus one line recording the trim, so 2 lines remain.
        var left = Directory.GetFiles(Path.Combine(service.Root, "logs"), "audit-*.jsonl").SelectMany(File.ReadLines).ToList();
        Assert.Equal(2, left.Count);
        Assert.Contains(left, l => l.Contains(AuditLog.TrimAction));

        // Two extractions in a row each keep a file of their own.
        var first = await Extract(service, "{\"stream\":\"AlarmHistory\",\"olderThanUtc\":\"2026-01-10T00:00:00Z\"}");
        // The first call, with an earlier cutoff, takes only the raise; the later cutoff then
        // takes the clear, which is ten days after it.
        var alarms = await Extract(service, "{\"stream\":\"AlarmHistory\"," + cutoff + "}");
        Assert.True(alarms.GetProperty("deleted").GetBoolean());
        Assert.Contains("\"raised\"", File.ReadAllText(first.GetProperty("destination").GetString()!));
        Assert.Contains("\"cleared\"", File.ReadAllText(alarms.GetProperty("destination").GetString()!));
        // Nothing is left before the cutoff, yet the answer is still 200, with reason
        // NOTHING_IN_RANGE.
        var again = await Extract(service, "{\"stream\":\"AlarmHistory\"," + cutoff + "}");
        Assert.Equal("NOTHING_IN_RANGE", again.GetProperty("reason").GetString());

        // Stream names are matched with their case, so lower-case audit is a 400.
        using var unknown = await service.Client.PostAsync("/api/records/extract", Service.Json("{\"stream\":\"audit\"," + cutoff + "}"));
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
    }

    /// <summary>
    /// Posts an extraction, requires a 200 and returns the parsed result.
    /// </summary>
    private static async Task<JsonElement> Extract(Service service, string body)
    {
        using var response = await service.Client.PostAsync("/api/records/extract", Service.Json(body));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>
    /// Writes one JSON object per line under root/logs, creating the folder, using the options the
    /// diagnostic log is written with.
    /// </summary>
    private static void WriteEntries<T>(string root, string name, params T[] entries)
    {
        Directory.CreateDirectory(Path.Combine(root, "logs"));
        File.WriteAllLines(Path.Combine(root, "logs", name),
            entries.Select(e => JsonSerializer.Serialize(e, DiagnosticLogJson.Options)));
    }
}
