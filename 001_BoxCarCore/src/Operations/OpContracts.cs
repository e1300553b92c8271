using BoxCar.Core.Models;

namespace BoxCar.Core.Operations;

/// <summary>Display DTOs returned to clients.</summary>
public sealed record ContainerSummary(
    string Id,
    string Name,
    string Image,
    string State,
    string Status,
    IReadOnlyList<string> Ports,
    string? ComposeProject,
    string? ComposeService,
    string? ComposeWorkingDir)
{
    /// <summary>The API/UI surface still projects the daemon <see cref="ContainerInfo"/> through this
    /// stable shape (ID, bare name, rendered "host:container/proto" port strings).</summary>
    public static ContainerSummary From(ContainerInfo c) =>
        new(c.ShortId, c.Name, c.Image, c.State.ToString(), c.Status,
            [.. c.Ports.Select(p => p.Display)], c.ComposeProject, c.ComposeService, c.ComposeWorkingDir);
}

/// <summary>
/// Tags is the image's RepoTags list as given, not a copy or a filtered set.
/// </summary>
public sealed record ImageSummary(string Id, IReadOnlyList<string> Tags, long SizeMb, long Containers)
{
    /// <summary>
    /// Size is integer-divided by 1024*1024, so it truncates toward zero: 157,286,400 bytes gives
    /// 150, and any image under 1 MiB reports 0.
    /// </summary>
    public static ImageSummary From(ImageInfo i) => new(i.Id, i.RepoTags, i.Size / (1024 * 1024), i.Containers);
}

/// <summary>
/// Running counts the project's running containers and Total counts all of them, so Running is at
/// most Total.
/// </summary>
public sealed record ProjectSummary(string Name, string WorkingDir, IReadOnlyList<string> Services, int Running, int Total);

public sealed record StatsPoint(DateTimeOffset Time, double CpuPercent, long MemUsedMb);

/// <summary>
/// MemUsedMb and MemLimitMb are whole megabytes, while CpuPercent and MemPercent are doubles.
/// </summary>
public sealed record StatsSummary(double CpuPercent, long MemUsedMb, long MemLimitMb, double MemPercent, IReadOnlyList<StatsPoint> Samples);

/// <summary>One stats sample enriched with per-poll deltas (not raw cumulatives) for the UI.</summary>
public sealed record StatsTick(StatsSample Sample, StatsRates Rates);
