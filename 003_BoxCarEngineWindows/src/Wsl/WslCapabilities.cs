namespace BoxCar.Engine.Windows.Wsl;

/// <summary>
/// What <c>wsl.exe</c> said about this machine.
/// </summary>
/// <param name="Usable">WSL 2 can run BoxCar's distro (having no distro of its own yet is fine).</param>
/// <param name="HasModernRuntime">The Store-delivered WSL answers <c>--version</c>; the in-box one does not.</param>
/// <param name="RuntimeVersion">That runtime's version, e.g. "2.0.9.0"; null for the in-box WSL.</param>
/// <param name="Fault">Why WSL is not usable; <see cref="WslFault.None"/> when it is.</param>
/// <param name="Diagnostic">WSL's own words when it is not usable, for a fault BoxCar does not recognize.</param>
public sealed record WslCapabilities(
    bool Usable,
    bool HasModernRuntime,
    string? RuntimeVersion,
    WslFault Fault,
    string? Diagnostic);
