namespace BoxCar.Core;

// A live Docker-compatible daemon the app could talk to.
public sealed record DockerEndpoint(Uri Uri, string Description)
{
    /// <summary>
    /// Anything not unix, such as an npipe endpoint, is treated as having no socket path.
    /// </summary>
    public bool IsUnixSocket => Uri.Scheme == "unix";

    // The unix socket's filesystem path, or null for a named pipe.
    public string SocketPath => IsUnixSocket ? UnixSocketPath(Uri) : null;

    internal static string UnixSocketPath(Uri uri)
    {
        // Percent-escapes in the path are decoded so the result is a usable filesystem path.
        var path = Uri.UnescapeDataString(uri.AbsolutePath);

        // unix://C:/... (Docker Desktop's own socket on Windows) parses past the drive:
        // "/C:/...". Re-root it, or every probe of that socket fails.
        return path.Length >= 3 && path[2] == ':' && OperatingSystem.IsWindows()
            ? Path.GetFullPath(path[1..])
            : path;
    }
}
