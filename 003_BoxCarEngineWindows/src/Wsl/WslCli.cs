using System.Text;
using System.Text.RegularExpressions;
using BoxCar.Core.Prerequisites;

namespace BoxCar.Engine.Windows.Wsl;

/// <summary>
/// The <c>wsl.exe</c> commands BoxCar runs. wsl.exe writes its own messages as UTF-16, so every
/// call decodes stdout as <see cref="Encoding.Unicode"/>.
/// </summary>
public static partial class WslCli
{
    private const string Exe = "wsl.exe";

    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Importing unpacks the whole engine image, so it gets minutes, not seconds.</summary>
    private static readonly TimeSpan ImportTimeout = TimeSpan.FromMinutes(10);

    /// <summary>
    /// <c>--version</c> tells the Store runtime (and its version) from the in-box WSL, which
    /// does not know the option; <c>--status</c> tells whether WSL 2 works at all.
    /// </summary>
    public static async Task<WslCapabilities> ProbeCapabilitiesAsync(CancellationToken ct = default)
    {
        var version = await RunAsync(["--version"], ProbeTimeout, ct).ConfigureAwait(false);
        var status = await RunAsync(["--status"], ProbeTimeout, ct).ConfigureAwait(false);
        return Interpret(version.Success ? ParseVersion(version.Output) : null, status);
    }

    /// <summary>
    /// Pure: the capabilities from the runtime version and the <c>--status</c> result. No
    /// distribution registered still counts as usable: BoxCar imports its own.
    /// </summary>
    internal static WslCapabilities Interpret(string? runtimeVersion, CommandResult status)
    {
        // wsl.exe that cannot even start means the subsystem is not there.
        var fault = status.Success ? WslFault.None
            : status.DidNotRun ? WslFault.OptionalComponentMissing
            : Classify(status.Output);
        bool usable = fault is WslFault.None or WslFault.NoDistributions;
        return new WslCapabilities(
            usable,
            runtimeVersion is not null,
            runtimeVersion,
            usable ? WslFault.None : fault,
            usable ? null : FirstLine(status.Output));
    }

    /// <summary>
    /// Matches the error codes wsl.exe prints in every language first, then its English words.
    /// </summary>
    internal static WslFault Classify(string output)
    {
        bool Has(params string[] needles) =>
            needles.Any(n => output.Contains(n, StringComparison.OrdinalIgnoreCase));

        if (Has("WSL_E_WSL_OPTIONAL_COMPONENT_REQUIRED", "optional component is not enabled", "has not been enabled"))
            return WslFault.OptionalComponentMissing;
        if (Has("HCS_E_HYPERV_NOT_INSTALLED", "Virtual Machine Platform", "virtualization is enabled"))
            return WslFault.VirtualizationUnavailable;
        if (Has("aka.ms/wsl2kernel", "update to its kernel component"))
            return WslFault.KernelUpdateRequired;
        if (Has("WSL_E_DEFAULT_DISTRO_NOT_FOUND", "no installed distributions"))
            return WslFault.NoDistributions;
        return WslFault.Unknown;
    }

    /// <summary>
    /// The version on <c>--version</c>'s first line ("WSL version: 2.0.9.0", whatever the
    /// label's language), or null when it holds none.
    /// </summary>
    internal static string? ParseVersion(string output) =>
        VersionPattern().Match(FirstLine(output) ?? "") is { Success: true } m ? m.Value : null;

    public static async Task<bool> IsRegisteredAsync(string distro, CancellationToken ct = default)
    {
        var list = await RunAsync(["--list", "--quiet"], ProbeTimeout, ct).ConfigureAwait(false);
        return list.Success && list.Output.Split('\n')
            .Any(line => string.Equals(line.Trim(), distro, StringComparison.OrdinalIgnoreCase));
    }

    public static Task<CommandResult> ImportAsync(string distro, string installDir, string rootfsTarball, CancellationToken ct = default) =>
        RunAsync(["--import", distro, installDir, rootfsTarball, "--version", "2"], ImportTimeout, ct);

    public static Task<CommandResult> TerminateAsync(string distro, CancellationToken ct = default) =>
        RunAsync(["--terminate", distro], ProbeTimeout, ct);

    /// <summary>Deletes the distro and its disk.</summary>
    public static Task<CommandResult> UnregisterAsync(string distro, CancellationToken ct = default) =>
        RunAsync(["--unregister", distro], ImportTimeout, ct);

    /// <summary>Sets the distro's virtual disk size; WSL 2.5 and newer only, with the distro stopped.</summary>
    public static Task<CommandResult> ResizeAsync(string distro, int diskGb, CancellationToken ct = default) =>
        RunAsync(["--manage", distro, "--resize", diskGb + "GB"], ImportTimeout, ct);

    private static async Task<CommandResult> RunAsync(string[] args, TimeSpan timeout, CancellationToken ct)
    {
        var result = await CommandRunner.RunAsync(Exe, args, timeout, Encoding.Unicode, ct).ConfigureAwait(false);
        // stderr is read as UTF-8, so UTF-16 text there has a NUL after each letter; dropping
        // them leaves the words.
        return result with { Output = result.Output.Replace("\0", "") };
    }

    private static string? FirstLine(string output) =>
        output.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);

    [GeneratedRegex(@"\d+(\.\d+)+")]
    private static partial Regex VersionPattern();
}
