namespace BoxCar.Core.Prerequisites;

/// <summary>The result of one elevated install pass.</summary>
public sealed record PrerequisiteInstallOutcome(
    bool Success,
    bool RestartRequired = false,
    string Summary = "",
    string? RestartInstruction = null)
{
    /// <summary>Nothing was installed, or there was nothing to install — and that is a success.</summary>
    public static PrerequisiteInstallOutcome Nothing { get; } =
        new(Success: true, Summary: "nothing to install");
}
