namespace BoxCar.Core;

/// <summary>What this machine can give an owned engine VM: logical CPUs and memory in MB.</summary>
public sealed record HostCapacity(int Cpus, int MemoryMb)
{
    public static HostCapacity Current =>
        new(Environment.ProcessorCount, (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024)));
}
