/*
 * Decides which Docker engine BoxCar connects to and checks the text stored as the engine choice.
 * A choice is 'bundled', 'auto' or an absolute endpoint URI, and Validate rejects anything else.
 * Apply stores a choice and keeps the UseBundledMacEngine flag in step, so Effective reads it back
 * the same way. Resolve walks a fixed order of overrides, reusing Effective and Validate, and ends
 * in DockerEndpointLocator's detection when nothing earlier applies.
 */
namespace BoxCar.Core;

public sealed record EngineSelectionResult(EngineKind Kind, DockerEndpoint? Endpoint);

/// <summary>Which Docker engine to talk to: the bundled one, auto-detection, or an explicit endpoint.</summary>
public static class EngineSelection
{
    public const string Bundled = "bundled";
    public const string Auto = "auto";

    public static string? Validate(string? value) => Validate(value, DiscoveryHost.Current);

    /// <summary>
    /// Checks run in this order and the first failure's message is returned: blank, keyword, URI
    /// parse, supported scheme, unix path, then BoxCar's own socket. Keywords match only in lower
    /// case, after trimming.
    /// </summary>
    internal static string? Validate(string? value, DiscoveryHost host)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "Choose 'bundled', 'auto', or an endpoint such as unix:///path/docker.sock.";
        }
        var choice = value.Trim();
        if (choice is Bundled or Auto)
        {
            return null;
        }
        if (!Uri.TryCreate(choice, UriKind.Absolute, out var uri))
        {
            return "'" + choice + "' is not an endpoint. Use unix:///path/to/docker.sock, npipe://./pipe/name or tcp://host:port.";
        }
        if (!DockerEndpointLocator.IsSupportedScheme(uri))
        {
            if (uri.Scheme != "ssh")
            {
                return "'" + uri.Scheme + "://' is not a Docker endpoint BoxCar can use. Use unix://, npipe:// or tcp://.";
            }
            return "ssh:// endpoints are not supported. Forward the remote socket and use unix:// or tcp:// instead.";
        }
        if (uri.Scheme == "unix" && uri.AbsolutePath.Length <= 1)
        {
            return "A unix:// endpoint needs the socket's full path, e.g. unix:///var/run/docker.sock.";
        }
        if (DockerEndpointLocator.IsBoxCarOwned(uri, host))
        {
            return "That is BoxCar's own engine. Choose 'bundled' instead.";
        }
        return null;
    }

    /// <summary>The stored choice, falling back to the older bundled-engine switch when none is stored.</summary>
    public static string Effective(UserSettings settings)
    {
        var choice = settings.EngineChoice;
        if (string.IsNullOrEmpty(choice))
        {
            // Null or empty means nothing is stored, so the bundled flag decides.
            return settings.UseBundledMacEngine ? Bundled : Auto;
        }
        return choice.Trim();
    }

    public static void Apply(UserSettings settings, string choice)
    {
        settings.EngineChoice = choice.Trim();
        // Keeps the flag equal to "choice is bundled", so Effective gives the same answer even if
        // EngineChoice is cleared later.
        settings.UseBundledMacEngine = settings.EngineChoice == Bundled;
    }

    public static DockerEndpoint BundledEndpoint(DiscoveryHost? host = null)
    {
        host ??= DiscoveryHost.Current;
        return new DockerEndpoint(
            host.BundledDockerHost,
            host.IsWindows ? "BoxCar engine (WSL 2)" : "BoxCar engine (vfkit VM)");
    }

    public static EngineSelectionResult Resolve(UserSettings settings, bool bundledAvailable) =>
        Resolve(settings, bundledAvailable, DiscoveryHost.Current, EngineLayout.IsSystemServiceInstalled);

    /// <summary>
    /// Mock mode, then the installed system service, then a DOCKER_HOST override, then the user's
    /// choice (which the VM switch can force), and finally auto-detection.
    /// </summary>
    public static EngineSelectionResult Resolve(
        UserSettings settings,
        bool bundledAvailable,
        DiscoveryHost host,
        Func<bool> isSystemServiceInstalled)
    {
        if (host.IsOn("MOCK"))
        {
            return new EngineSelectionResult(EngineKind.Mock, null);
        }
        if (isSystemServiceInstalled())
        {
            return new EngineSelectionResult(
                EngineKind.Service,
                new DockerEndpoint(EngineLayout.Machine.DockerHost, "BoxCar engine service"));
        }
        var dockerHost = host.Get("DOCKER_HOST");
        // A DOCKER_HOST value that is not an absolute URI is ignored, and resolution continues.
        if (!string.IsNullOrEmpty(dockerHost) && Uri.TryCreate(dockerHost, UriKind.Absolute, out var envUri))
        {
            return new EngineSelectionResult(
                EngineKind.External,
                new DockerEndpoint(envUri, "environment (BOXCAR_DOCKER_HOST)"));
        }
        // VM=1 forces bundled. VM=0 turns a bundled choice into auto but leaves an explicit
        // endpoint alone. Any other value uses the stored choice.
        var choice = host.Get("VM") switch
        {
            "1" => Bundled,
            "0" when Effective(settings) == Bundled => Auto,
            _ => Effective(settings),
        };
        // A bundled choice with no bundled engine available also fails the next test, so it drops
        // to detection.
        if (choice == Bundled && bundledAvailable)
        {
            return new EngineSelectionResult(EngineKind.Bundled, BundledEndpoint(host));
        }
        // The stored endpoint is re-validated against the same host. One that now fails, such as
        // BoxCar's own socket, falls through to detection instead of producing an error.
        if (choice is not (Bundled or Auto)
            && Validate(choice, host) is null
            && Uri.TryCreate(choice, UriKind.Absolute, out var chosenUri))
        {
            return new EngineSelectionResult(EngineKind.External, new DockerEndpoint(chosenUri, "chosen in Settings"));
        }
        return new EngineSelectionResult(EngineKind.External, DockerEndpointLocator.Locate(host));
    }
}
