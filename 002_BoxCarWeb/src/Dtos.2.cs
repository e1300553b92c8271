using BoxCar.Core.Models;
using BoxCar.Core.Operations;

namespace BoxCar.Web;

/// <summary>One stats sample with Docker-style delta rates</summary>
public sealed record StatsDto(
    DateTimeOffset Time,
    double CpuPercent,
    ulong MemUsedBytes,
    ulong MemLimitBytes,
    double MemPercent,
    double NetRxPerSecond,
    double NetTxPerSecond,
    double DiskReadPerSecond,
    double DiskWritePerSecond)
{
    /// <summary>
    /// CPU and memory percentages are rounded to two decimals, so 12.3456 is sent as 12.35, while
    /// the network and disk rates pass through unrounded. Sample values come from the tick's Sample
    /// and per-second rates from its Rates.
    /// </summary>
    public static StatsDto From(StatsTick tick) => new(
        tick.Sample.Time,
        Math.Round(tick.Sample.CpuPercent, 2),
        tick.Sample.MemUsageBytes,
        tick.Sample.MemLimitBytes,
        Math.Round(tick.Sample.MemPercent, 2),
        tick.Rates.NetRxBytesPerSecond,
        tick.Rates.NetTxBytesPerSecond,
        tick.Rates.DiskReadBytesPerSecond,
        tick.Rates.DiskWriteBytesPerSecond);
}

/// <summary>A Docker event trimmed to what the UI renders — type, action, id and the name when known</summary>
public sealed record EventDto(string Type, string Action, string Id, string? Name)
{
    /// <summary>
    /// Name is null whenever the event has no name attribute, as for many non-container events, so
    /// the UI must handle a missing name.
    /// </summary>
    public static EventDto From(DockerEvent e) => new(
        e.Type,
        e.Action,
        e.ActorId,
        // container events put the human name in the name attribute
        e.Attributes.TryGetValue("name", out var name) ? name : null);
}

/// <summary>Pull request start payload</summary>
public sealed record PullRequestDto(string Reference);

/// <summary>One pull progress event, as the UI renders it</summary>
public sealed record PullProgressDto(string Status, string? Layer, long Current, long Total);

/// <summary>Result payload for a prune</summary>
public sealed record PruneResultDto(IReadOnlyList<string> Removed, ulong SpaceReclaimed);
