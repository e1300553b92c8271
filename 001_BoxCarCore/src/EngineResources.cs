/*
 * Turns user engine settings and the host's CPU and memory counts into the CPU, memory and disk
 * the engine gets. Resolve takes the automatic value for any setting of 0 or less and clamps any
 * other value. Validate and the two TryParse methods check and read raw settings text. FormatGb
 * and Describe turn values back into display text. The memory cap keeps HostReserveMb for the host
 * unless that would drop it below MinMemoryMb.
 */
using System.Globalization;

namespace BoxCar.Core;

/// <summary>CPU, memory and disk given to the engine, resolved from user settings and host capacity.</summary>
public sealed record EngineResources(int Cpus, int MemoryMb, int DiskGb)
{
    public const int MinMemoryMb = 1024;
    public const int HostReserveMb = 1024;
    public const int MinDiskGb = 8;
    public const int MaxDiskGb = 4096;
    public const int LegacyMemoryMb = 4096;
    public const int DefaultDiskGb = 64;

    /// <summary>
    /// The cast to long happens before the shift by 30 (×1024³), so 64 GB gives 68,719,476,736
    /// bytes instead of overflowing an int.
    /// </summary>
    public long DiskBytes => (long)DiskGb << 30;

    /// <summary>Half the host's CPUs, kept between 2 and 4 where the host has that many.</summary>
    public static int AutomaticCpus(HostCapacity host)
    {
        // A host reporting 0 or fewer CPUs counts as 1. For example, 1 CPU gives clamp(0,1,1)=1, 3
        // give clamp(1,2,3)=2, 6 give 3, and 16 give clamp(8,2,4)=4. The lower bound never exceeds
        // the upper, so Math.Clamp cannot throw.
        var cpus = Math.Max(1, host.Cpus);
        return Math.Clamp(cpus / 2, Math.Min(2, cpus), Math.Min(4, cpus));
    }

    /// <summary>
    /// Half the host memory, raised to at least LegacyMemoryMb, then capped. A 16384 MB host gives
    /// 8192, a 4096 MB host gives 4096 capped to 3072, and a 1536 MB host gives 1024.
    /// </summary>
    public static int AutomaticMemoryMb(HostCapacity host) =>
        Math.Clamp(Math.Max(host.MemoryMb / 2, LegacyMemoryMb), MinMemoryMb, MaxMemoryMb(host));

    /// <summary>
    /// Never below MinMemoryMb, so it is always a valid upper bound for the clamps. A 2048 MB host
    /// gets 1024.
    /// </summary>
    public static int MaxMemoryMb(HostCapacity host) =>
        Math.Max(MinMemoryMb, host.MemoryMb - HostReserveMb);

    /// <summary>
    /// automaticDiskGb is used unclamped, here and in Resolve; only a user-set disk size is held to
    /// MinDiskGb..MaxDiskGb.
    /// </summary>
    public static EngineResources Automatic(HostCapacity host, int automaticDiskGb = DefaultDiskGb) =>
        new(AutomaticCpus(host), AutomaticMemoryMb(host), automaticDiskGb);

    /// <summary>Settings of 0 (or less) mean automatic; other values are clamped to what the host allows.</summary>
    public static EngineResources Resolve(UserSettings settings, HostCapacity host, int automaticDiskGb = DefaultDiskGb) =>
        new(
            settings.EngineCpus <= 0
                ? AutomaticCpus(host)
                : Math.Clamp(settings.EngineCpus, 1, Math.Max(1, host.Cpus)),
            settings.EngineMemoryMb <= 0
                ? AutomaticMemoryMb(host)
                : Math.Clamp(settings.EngineMemoryMb, MinMemoryMb, MaxMemoryMb(host)),
            settings.EngineDiskGb <= 0
                ? automaticDiskGb
                : Math.Clamp(settings.EngineDiskGb, MinDiskGb, MaxDiskGb));

    public static bool IsResourceSetting(string propertyName) =>
        propertyName is "EngineCpus" or "EngineMemoryMb" or "EngineDiskGb";

    /// <summary>Error text for an out-of-range setting, or null when the value is acceptable.</summary>
    public static string? Validate(string propertyName, int value, HostCapacity host)
    {
        // 0 means automatic and always passes. Negative values fail the range checks below, and
        // unlisted property names return null.
        if (value == 0)
        {
            return null;
        }
        switch (propertyName)
        {
            case "EngineCpus" when value < 1 || value > host.Cpus:
                return $"CPUs must be between 1 and {host.Cpus} (this machine has {host.Cpus}), or 0 for automatic.";
            case "EngineMemoryMb" when value < MinMemoryMb || value > MaxMemoryMb(host):
                return $"Memory must be between {MinMemoryMb} and {MaxMemoryMb(host)} MB "
                    + $"(this machine has {host.MemoryMb} MB and keeps {HostReserveMb} MB for itself), or 0 for automatic.";
            case "EngineDiskGb" when value < MinDiskGb || value > MaxDiskGb:
                return $"Disk must be between {MinDiskGb} and {MaxDiskGb} GB, or 0 for automatic.";
            default:
                return null;
        }
    }

    /// <summary>Blank text counts as 0 (automatic); negative numbers are rejected.</summary>
    public static bool TryParseCount(string? text, out int value)
    {
        value = 0;
        // Blank or null text succeeds as 0 (automatic). Invariant parsing allows surrounding
        // spaces and a sign, so "-2" parses but fails the >= 0 test, and values beyond int range
        // fail.
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }
        return int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
            && value >= 0;
    }

    /// <summary>Parses a gigabyte amount (either decimal separator) into whole megabytes.</summary>
    public static bool TryParseGigabytesToMb(string? text, out int mb)
    {
        mb = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }
        // Commas become dots, so "1,5" reads as 1.5 GB, but "1,024.5" fails. Parsing can yield NaN
        // or infinity, hence the explicit checks. The upper bound keeps gb*1024 within int range.
        if (!double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var gb)
            || gb < 0d
            || double.IsNaN(gb)
            || double.IsInfinity(gb)
            || gb > int.MaxValue / 1024d)
        {
            return false;
        }
        // Rounds to the nearest megabyte: 1.5 gives 1536 and 0.001 gives 1.
        mb = (int)Math.Round(gb * 1024d);
        return true;
    }

    public static string FormatGb(int mb)
    {
        // Whole gigabytes print without decimals (8192 gives "8"). Other values get up to two
        // decimals with a dot, so 1536 gives "1.5" and 1000 gives "0.98".
        if (mb % 1024 != 0)
        {
            return (mb / 1024d).ToString("0.##", CultureInfo.InvariantCulture);
        }
        return (mb / 1024).ToString(CultureInfo.InvariantCulture);
    }

    public string Describe() =>
        $"{Cpus} CPU{(Cpus == 1 ? "" : "s")}, {FormatGb(MemoryMb)} GB memory, {DiskGb} GB disk";
}
