namespace BoxCar.Core.Prerequisites;

/// <summary>
/// Severity of a prerequisite. Required rows make engine startup unsafe; recommended rows
/// are advisory.
/// </summary>
public enum PrerequisiteImportance
{
    /// <summary>
    /// Required = 0 makes Required the default importance, so an unset row blocks.
    /// </summary>
    Required = 0,
    Recommended = 1,
}

public enum PrerequisiteState
{
    /// <summary>Neither the checker nor an action has currently established the row's state.</summary>
    Unknown = 0,

    /// <summary>Absent or durably stopped.</summary>
    Missing = 1,

    /// <summary>Installed, but the current login session has not observed its effect.</summary>
    NeedsRestart = 2,

    /// <summary>The checker explicitly declared the row unavailable.</summary>
    Blocked = 3,

    /// <summary>
    /// Satisfied is the only state that counts as fully met.
    /// </summary>
    Satisfied = 4,
}

/// <summary>
/// Whether a gate may continue to engine startup. Recommended rows are
/// advisory; required rows block.
/// </summary>
public enum GateDecision
{
    /// <summary>
    /// Advisory continues like Proceed but carries warnings from recommended rows.
    /// </summary>
    Proceed = 0,
    Blocking = 1,
    Advisory = 2,
}

public enum SocketReachability
{
    /// <summary>
    /// Missing = 0 is the default, so an unchecked socket reads as absent.
    /// </summary>
    Missing = 0,
    PermissionDenied = 1,
    Refused = 2,
    /// <summary>
    /// The only state in which the socket can be used.
    /// </summary>
    Reachable = 3,
}
