namespace BoxCar.Core.Models;

/// <summary>One line (or chunk) of container log output.</summary>
public sealed record LogLine(string Text, bool IsStdErr, DateTimeOffset? Timestamp = null);

/// <summary>Result of executing a command inside a container.</summary>
public sealed record ExecResult(int? ExitCode, string Output, bool TimedOut, bool Truncated);

/// <summary>
/// A point-in-time resource sample for a container. CPU is a percentage
/// (0-100*cores, same as <c>docker stats</c>); memory values are bytes. The network and
/// disk counters are daemon-reported *cumulative* byte totals — use
/// <see cref="StatsRates.Between"/> to turn two samples into per-second rates.
/// </summary>
public sealed record StatsSample(
    DateTimeOffset Time,
    double CpuPercent,
    ulong MemUsageBytes,
    ulong MemLimitBytes,
    ulong NetRxBytes = 0,
    ulong NetTxBytes = 0,
    ulong BlkReadBytes = 0,
    ulong BlkWriteBytes = 0)
{
    /// <summary>
    /// A zero limit returns 0 rather than dividing by zero. Example: 256 MiB used of a 1 GiB limit
    /// gives 25.
    /// </summary>
    public double MemPercent => MemLimitBytes == 0 ? 0 : 100.0 * MemUsageBytes / MemLimitBytes;
}

/// <summary>
/// Per-second network and disk throughput derived from the cumulative counters on two
/// consecutive <see cref="StatsSample"/>s (see <see cref="Between"/>). All values are
/// bytes per second; counter resets (a value that went backwards) read as zero.
/// </summary>
public readonly record struct StatsRates(
    double NetRxBytesPerSecond,
    double NetTxBytesPerSecond,
    double DiskReadBytesPerSecond,
    double DiskWriteBytesPerSecond)
{
    /// <summary>
    /// Shared all-zero result, used when the time gap is not positive.
    /// </summary>
    public static readonly StatsRates Zero = new(0, 0, 0, 0);

    public static StatsRates Between(StatsSample previous, StatsSample current)
    {
        // Subtracting only when to > from keeps the ulong difference from wrapping to a huge
        // value; a backwards counter gives 0. Example: 1,000 to 4,000 bytes over 2 s gives 1,500
        // B/s.
        double Rate(ulong from, ulong to, double seconds) => to > from ? (to - from) / seconds : 0;
        var seconds = (current.Time - previous.Time).TotalSeconds;
        // Equal or out-of-order timestamps would divide by zero or give negative rates, so they
        // read as no traffic at all.
        if (seconds <= 0)
            return Zero;
        return new StatsRates(
            Rate(previous.NetRxBytes, current.NetRxBytes, seconds),
            Rate(previous.NetTxBytes, current.NetTxBytes, seconds),
            Rate(previous.BlkReadBytes, current.BlkReadBytes, seconds),
            Rate(previous.BlkWriteBytes, current.BlkWriteBytes, seconds));
    }
}

/// <summary>Progress for an image pull: per-layer status plus byte counts.</summary>
public sealed record PullProgress(string Status, string Id, long Current, long Total);

/// <summary>What a image/volume/builder prune reclaimed.</summary>
public sealed record PruneResult(IReadOnlyList<string> Removed, ulong SpaceReclaimed)
{
    /// <summary>
    /// Shared empty result with no names and zero bytes reclaimed.
    /// </summary>
    public static readonly PruneResult Nothing = new(Array.Empty<string>(), 0);
}
