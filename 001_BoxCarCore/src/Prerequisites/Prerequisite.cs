namespace BoxCar.Core.Prerequisites;

/// <summary>
/// One piece of external software BoxCar depends on.
///
/// <para><see cref="CanInstall"/> is separate from <see cref="NeedsElevation"/>: an item BoxCar can fix
/// may or may not need root to do so.</para>
/// </summary>
public sealed record Prerequisite
{
    /// <summary>
    /// InstallAsync matches this Id against the checker's constants, so changing it breaks
    /// installs.
    /// </summary>
    public required string Id { get; init; }
    public required string Title { get; init; }

    /// <summary><see cref="PrerequisiteImportance.Required"/> blocks; <see cref="PrerequisiteImportance.Recommended"/> never does.</summary>
    public required PrerequisiteImportance Importance { get; init; }

    /// <summary>
    /// Only Satisfied counts as met. Blocks needs Required as well, so a Missing Recommended item
    /// never blocks.
    /// </summary>
    public required PrerequisiteState State { get; init; }

    /// <summary>Shown beside the status icon: what was found, why it matters, or how to get it.</summary>
    public string Detail { get; init; } = "";

    /// <summary>BoxCar has a fix for this it may apply on the user's say-so.</summary>
    public bool CanInstall { get; init; }

    /// <summary>The fix is a system change that needs root and thus a password prompt.</summary>
    public bool NeedsElevation { get; init; }

    /// <summary>The exact command to run by hand.</summary>
    public string? ManualCommand { get; init; }

    /// <summary>Where to go when neither the button nor the command will do it.</summary>
    public string? HelpUrl { get; init; }

    /// <summary>Present or fully usable.</summary>
    public bool IsSatisfied => State is PrerequisiteState.Satisfied;

    /// <summary>A Required item that is not satisfied.</summary>
    public bool Blocks => Importance == PrerequisiteImportance.Required && !IsSatisfied;

    /// <summary>A fix BoxCar can apply without a password prompt.</summary>
    public bool SilentlyFixable => CanInstall && !NeedsElevation;
}
