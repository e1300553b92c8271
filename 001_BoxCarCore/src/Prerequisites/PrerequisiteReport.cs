namespace BoxCar.Core.Prerequisites;
/// <summary>
/// Snapshot of one prerequisite pass; every list is computed once in the constructor, so the report
/// does not follow later changes to the items.
/// </summary>
public sealed class PrerequisiteReport
{
    public static readonly PrerequisiteReport Empty = new(Array.Empty<Prerequisite>());

    public PrerequisiteReport(IReadOnlyList<Prerequisite> items)
    {
        Items = items;
        // Blocking is taken from Blocks alone, even for satisfied items, so IsBlocked depends on
        // that flag rather than on IsSatisfied.
        Blocking = [.. items.Where(i => i.Blocks)];
        // Unmet and Installable are ordered by Importance; Blocking and SilentlyFixable keep input
        // order.
        Unmet = [.. items.Where(i => !i.IsSatisfied).OrderBy(i => i.Importance)];
        Installable = [.. items.Where(i => !i.IsSatisfied && i.CanInstall).OrderBy(i => i.Importance)];
        SilentlyFixable = [.. items.Where(i => !i.IsSatisfied && i.SilentlyFixable)];
    }

    public IReadOnlyList<Prerequisite> Items { get; }
    /// <summary>Items that block use.</summary>
    public IReadOnlyList<Prerequisite> Blocking { get; }
    public IReadOnlyList<Prerequisite> Unmet { get; }

    /// <summary>
    /// An empty report, such as Empty, is never blocked, so RestartPending and CanClearGate are
    /// false for it.
    /// </summary>
    public bool IsBlocked => Blocking.Count > 0;

    /// <summary>True if every blocker is just waiting on a reboot.</summary>
    public bool RestartPending => IsBlocked && Blocking.All(i => i.State == PrerequisiteState.NeedsRestart);

    /// <summary>True if any blocker can't be installed and isn't waiting on a reboot.</summary>
    public bool HasUnfixableBlocker => Blocking.Any(i => !i.CanInstall && i.State != PrerequisiteState.NeedsRestart);
    /// <summary>Unmet items that can be installed, ordered by importance.</summary>
    public IReadOnlyList<Prerequisite> Installable { get; }

    /// <summary>Unmet items that can be fixed without any user interaction.</summary>
    public IReadOnlyList<Prerequisite> SilentlyFixable { get; }

    /// <summary>True if every blocker can be installed.</summary>
    public bool CanClearGate => IsBlocked && Blocking.All(i => i.CanInstall);
}
