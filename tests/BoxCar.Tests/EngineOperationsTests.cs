/*
 * Checks EngineOperations against the in-memory MockDockerBackend: lookups by name or id, stop and
 * start, log tails and stats sampling. xUnit builds a new instance of this class for each test, so
 * each test starts from a fresh backend. Within one test, though, every EngineOperations shares
 * that backend, so a stop made through one instance shows up in a later lookup made through
 * another.
 */
using BoxCar.Core.Backends;
using BoxCar.Core.Models;
using BoxCar.Core.Operations;

namespace BoxCar.Tests;

public class EngineOperationsTests
{
    private readonly MockDockerBackend _backend = new();
    /// <summary>
    /// Builds a new EngineOperations on every access, all over the same _backend, so state changes
    /// persist across calls within a test.
    /// </summary>
    private EngineOperations Ops => new(_backend);

    [Fact]
    public async Task Find_takes_a_name_a_short_id_or_a_full_id()
    {
        // A name, a six-character id prefix and a full sixteen-character id all resolve to the
        // same kind of container; ResolveAsync returns the full id string.
        Assert.Equal("a1b2c3d4e5f6a7b8", (await Ops.FindAsync("shop-web-1")).Id);
        Assert.Equal("shop-api-1", (await Ops.FindAsync("b2c3d4")).Name);
        Assert.Equal("c3d4e5f6a7b8c9d0", await Ops.ResolveAsync("c3d4e5f6a7b8c9d0"));
    }

    [Fact]
    public async Task Unknown_reference_throws_for_lookups_and_verbs()
    {
        await Assert.ThrowsAsync<OperationException>(() => Ops.FindAsync("nope"));
        // The mock ignores unknown ids, so only the lookup can refuse this.
        await Assert.ThrowsAsync<OperationException>(() => Ops.StopAsync("nope"));
    }

    [Fact]
    public async Task Stop_and_start_change_state_and_return_the_full_id()
    {
        // A stop that the caller cancels changes nothing.
        using var cancel = new CancellationTokenSource();
        // The stop is started before Cancel is called, and the test still requires it to end as
        // cancelled and to leave the container Running.
        var cancelled = Ops.StopAsync("shop-web-1", cancel.Token);
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled);
        Assert.Equal(ContainerState.Running, (await Ops.FindAsync("shop-web-1")).State);

        Assert.Equal("a1b2c3d4e5f6a7b8", await Ops.StopAsync("shop-web-1"));
        Assert.Equal(ContainerState.Exited, (await Ops.FindAsync("shop-web-1")).State);
        // A short prefix is enough to start the container, and the full id comes back, the same id
        // the stop returned.
        Assert.Equal("a1b2c3d4e5f6a7b8", await Ops.StartAsync("a1b2c3"));
        Assert.Equal(ContainerState.Running, (await Ops.FindAsync("shop-web-1")).State);
    }

    [Fact]
    public async Task Recent_logs_keep_only_the_trailing_lines()
    {
        var all = await Ops.RecentLogsAsync("redis-cache", 2000);
        var tail = await Ops.RecentLogsAsync("redis-cache", 5);
        // The five-line request must equal the last five entries of the larger one, in the same
        // order.
        Assert.Equal(all.TakeLast(5), tail);
    }

    [Fact]
    public async Task Stats_sample_a_running_container_and_are_null_for_a_stopped_one()
    {
        // The second argument is the number of samples; two are asked for and two must come back.
        var stats = await Ops.StatsAsync("shop-db-1", 2);
        Assert.NotNull(stats);
        Assert.Equal(2, stats.Samples.Count);
        Assert.Equal(4096, stats.MemLimitMb);
        // A container that is not running gives null rather than an exception.
        Assert.Null(await Ops.StatsAsync("old-experiment", 3));
    }
}
