using System.Text;
using System.Text.Json;
using TalnoTia.Contracts;
using TalnoTia.CoreHMI.Services;

namespace TalnoTia.CoreHMI.Endpoints;

/// <summary>
/// Server-Sent Events stream of machine snapshots: the current snapshot first,
/// then every snapshot the broadcaster publishes.
/// </summary>
public static class StateStreamEndpoints
{
    /// <summary>Client reconnect hint.</summary>
    public const int RetryMilliseconds = 1000;

    public static void Map(WebApplication app)
    {
        app.MapGet("/api/state/stream", (HttpContext context, ISnapshotBroadcaster broadcaster,
                ISnapshotProvider provider, CancellationToken cancellationToken) =>
                Stream(context, broadcaster, provider, cancellationToken))
            .WithName("StreamState")
            .WithSummary("Streams machine snapshots as Server-Sent Events.");
    }

    private static async Task Stream(
        HttpContext context, ISnapshotBroadcaster broadcaster, ISnapshotProvider provider,
        CancellationToken cancellationToken)
    {
        // Headers must be set before the first write, since that write starts the response.
        context.Response.ContentType = "text/event-stream";
        context.Response.Headers.CacheControl = "no-cache";
        context.Response.Headers.Connection = "keep-alive";
        // Asks a buffering reverse proxy to pass frames through at once rather than hold them.
        context.Response.Headers["X-Accel-Buffering"] = "no";

        await context.Response.WriteAsync($"retry: {RetryMilliseconds}\n\n", cancellationToken)
            .ConfigureAwait(false);

        // Subscribing before the initial frame is written means a snapshot published in between is
        // queued, not lost; the client may then see it twice.
        using var subscription = broadcaster.Subscribe();

        // Initial frame comes from the provider, not the channel, so a late
        // subscriber gets the current snapshot even if the writer is idle.
        await WriteFrame(context, provider.GetSnapshot(), cancellationToken).ConfigureAwait(false);

        try
        {
            // Cancellation ends the loop by throwing, which is caught below so a disconnect
            // finishes the request quietly.
            await foreach (var snapshot in subscription.Reader.ReadAllAsync(cancellationToken)
                .ConfigureAwait(false))
            {
                await WriteFrame(context, snapshot, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Client disconnected or host shutting down.
        }
    }

    private static async Task WriteFrame(
        HttpContext context, MachineSnapshot snapshot, CancellationToken cancellationToken)
    {
        string json = JsonSerializer.Serialize(snapshot, SnapshotJson.Options);
        // Eight is the length of "data: " plus the two closing newlines, so the builder needs no
        // resize.
        string frame = new StringBuilder(8 + json.Length).Append("data: ").Append(json).Append("\n\n")
            .ToString();
        await context.Response.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
        // Flushing per frame keeps each snapshot from sitting in the server's buffer until more
        // data arrives.
        await context.Response.Body.FlushAsync(cancellationToken).ConfigureAwait(false);
    }
}
