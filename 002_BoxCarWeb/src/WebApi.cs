using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using BoxCar.Core;
using BoxCar.Core.Models;
using BoxCar.Core.Operations;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace BoxCar.Web;

/// <summary>
/// The routes under /api that the page drives. A container reference is an id, a short id or a
/// name, resolved by EngineOperations, so the backend always gets the full id. Streams (logs,
/// stats, events, pull progress) are newline-delimited JSON read with fetch, which the page's
/// <c>connect-src 'self'</c> allows; one value per line, flushed as it comes.
/// </summary>
public static class WebApi
{
    /// <summary>
    /// Web defaults (camelCase) with enums as their names. The host copies the converters into its
    /// HTTP JSON options, and the stream frames are written with these same options.
    /// </summary>
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    public static void Map(WebApplication app)
    {
        var api = app.MapGroup("/api");

        api.MapGet("/engine", async (WebEngine engine, CancellationToken ct) =>
            new EngineDto(engine.Endpoint, engine.Kind, engine.IsMock, await engine.Backend.PingAsync(ct), WebServerHost.Version));

        // Containers, grouped by compose project the way the desktop sidebar shows them.
        api.MapGet("/containers", async (EngineOperations ops, CancellationToken ct) =>
            ContainerGrouping.Build(await ops.ListContainersAsync(ct)).Select(GroupDto.From));
        api.MapPost("/containers/{id}/start", async (string id, EngineOperations ops, CancellationToken ct) =>
            new { id = await ops.StartAsync(id, ct) });
        api.MapPost("/containers/{id}/stop", async (string id, EngineOperations ops, CancellationToken ct) =>
            new { id = await ops.StopAsync(id, ct) });
        api.MapPost("/containers/{id}/restart", async (string id, EngineOperations ops, CancellationToken ct) =>
            new { id = await ops.RestartAsync(id, ct) });
        api.MapDelete("/containers/{id}", async (string id, bool? force, EngineOperations ops, WebEngine engine, CancellationToken ct) =>
        {
            await engine.Backend.RemoveContainerAsync(await ops.ResolveAsync(id, ct), force ?? false, ct);
            return Results.NoContent();
        });
        api.MapGet("/containers/{id}/inspect", async (string id, EngineOperations ops, CancellationToken ct) =>
            Results.Text(await ops.InspectAsync(id, ct), "application/json"));
        api.MapGet("/containers/{id}/logs", (string id, int? tail, bool? follow, EngineOperations ops, HttpContext http) =>
            Stream(http, ops.LogsAsync(id, tail ?? 500, follow ?? true, http.RequestAborted), LogDto.From));
        api.MapGet("/containers/{id}/stats", async (string id, EngineOperations ops, WebEngine engine, HttpContext http) =>
            await Stream(http, Ticks(engine.Backend.StreamStatsAsync(await ops.ResolveAsync(id, http.RequestAborted), http.RequestAborted)), StatsDto.From));
        api.MapGet("/events", (EngineOperations ops, HttpContext http) =>
            Stream(http, ops.WatchEventsAsync(http.RequestAborted), EventDto.From));

        // Images, volumes and networks, each with the containers that use it.
        api.MapGet("/images", async (WebEngine engine, CancellationToken ct) =>
        {
            var containers = await engine.Backend.ListContainersAsync(ct);
            return (await engine.Backend.ListImagesAsync(ct)).Select(i => new ImageDto(
                i.Id, i.ShortId, i.DisplayName, i.RepoTags, i.Size, i.Created, ResourceUsage.ContainersUsingImage(i, containers)));
        });
        api.MapPost("/images/pull", (PullRequestDto pull, WebEngine engine, HttpContext http) =>
            Stream(http, PullAsync(engine.Backend, pull.Reference, http.RequestAborted), p => new PullProgressDto(p.Status, p.Id, p.Current, p.Total)));
        api.MapDelete("/images/{id}", async (string id, bool? force, WebEngine engine, CancellationToken ct) =>
        {
            await engine.Backend.RemoveImageAsync(id, force ?? false, ct);
            return Results.NoContent();
        });
        api.MapGet("/volumes", async (WebEngine engine, CancellationToken ct) =>
        {
            var containers = await engine.Backend.ListContainersAsync(ct);
            return (await engine.Backend.ListVolumesAsync(ct)).Select(v => new VolumeDto(
                v.Name, v.Driver, v.Mountpoint, v.Created, ResourceUsage.ContainersUsingVolume(v.Name, containers)));
        });
        api.MapDelete("/volumes/{name}", async (string name, WebEngine engine, CancellationToken ct) =>
        {
            await engine.Backend.RemoveVolumeAsync(name, ct);
            return Results.NoContent();
        });
        api.MapGet("/networks", async (WebEngine engine, CancellationToken ct) =>
        {
            var containers = await engine.Backend.ListContainersAsync(ct);
            return (await engine.Backend.ListNetworksAsync(ct)).Select(n => new NetworkDto(
                n.Id, n.Name, n.Driver, n.Scope, n.IsBuiltIn, ResourceUsage.ContainersOnNetwork(n.Name, containers)));
        });
        api.MapDelete("/networks/{id}", async (string id, WebEngine engine, CancellationToken ct) =>
        {
            await engine.Backend.RemoveNetworkAsync(id, ct);
            return Results.NoContent();
        });

        api.MapPost("/prune/images", (WebEngine engine, CancellationToken ct) => Pruned(engine.Backend.PruneImagesAsync(ct)));
        api.MapPost("/prune/volumes", (WebEngine engine, CancellationToken ct) => Pruned(engine.Backend.PruneVolumesAsync(ct)));
        api.MapPost("/prune/networks", (WebEngine engine, CancellationToken ct) => Pruned(engine.Backend.PruneNetworksAsync(ct)));
    }

    private static async Task<PruneResultDto> Pruned(Task<PruneResult> prune)
    {
        var result = await prune;
        return new PruneResultDto(result.Removed, result.SpaceReclaimed);
    }

    /// <summary>
    /// Writes each item as one JSON line. The status line goes out with the first frame, so a
    /// reference that fails to resolve still gets its error status from ErrorMapping.
    /// </summary>
    private static async Task Stream<T, TDto>(HttpContext http, IAsyncEnumerable<T> items, Func<T, TDto> shape)
    {
        http.Response.ContentType = "application/x-ndjson";
        await foreach (var item in items)
        {
            await JsonSerializer.SerializeAsync(http.Response.Body, shape(item), Json, http.RequestAborted);
            await http.Response.Body.WriteAsync("\n"u8.ToArray(), http.RequestAborted);
            await http.Response.Body.FlushAsync(http.RequestAborted);
        }
    }

    /// <summary>
    /// Pairs each sample with the rates since the one before, as the desktop detail pane does; the
    /// first sample has no predecessor, so its rates are zero.
    /// </summary>
    private static async IAsyncEnumerable<StatsTick> Ticks(IAsyncEnumerable<StatsSample> samples)
    {
        StatsSample? previous = null;
        await foreach (var sample in samples)
        {
            yield return new StatsTick(sample, previous is null ? StatsRates.Zero : StatsRates.Between(previous, sample));
            previous = sample;
        }
    }

    /// <summary>
    /// The backend reports pull progress through a callback; a channel turns it into a stream in
    /// the order it was reported. A failed pull rethrows once the progress so far has been sent.
    /// </summary>
    private static async IAsyncEnumerable<PullProgress> PullAsync(IDockerBackend backend, string reference,
        [EnumeratorCancellation] CancellationToken ct)
    {
        var channel = Channel.CreateUnbounded<PullProgress>();
        var pull = Run();
        await foreach (var progress in channel.Reader.ReadAllAsync(ct))
            yield return progress;
        await pull;

        async Task Run()
        {
            try { await backend.PullImageAsync(reference, new Frames(channel.Writer), ct); }
            finally { channel.Writer.Complete(); }
        }
    }

    private sealed class Frames(ChannelWriter<PullProgress> writer) : IProgress<PullProgress>
    {
        public void Report(PullProgress value) => writer.TryWrite(value);
    }
}
