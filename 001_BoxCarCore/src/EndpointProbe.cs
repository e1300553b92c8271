/*
 * Checks whether anything answers at a Docker endpoint URI without speaking the Docker protocol.
 * It uses a socket connect for unix and TCP-style schemes and a pipe-name lookup for npipe. Any
 * exception during a probe counts as not answering.
 */
using System.IO.Pipes;
using System.Net.Sockets;

namespace BoxCar.Core;

public static class EndpointProbe
{
    /// <summary>
    /// Whether something answers at the endpoint: a unix socket must accept a
    /// connection, a TCP endpoint must connect within the timeout, and a pipe
    /// must exist.
    /// </summary>
    public static bool Answers(Uri endpoint, TimeSpan? timeout = null)
    {
        var wait = timeout ?? DefaultTimeout;
        try
        {
            switch (endpoint.Scheme)
            {
                case "unix":
                    var path = DockerEndpoint.UnixSocketPath(endpoint);
                    // A missing socket file returns false without a connect attempt. The timeout
                    // does not apply to unix sockets, whose connect is synchronous.
                    if (!File.Exists(path)) return false;
                    using (var sock = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP))
                    {
                        sock.Connect(new UnixDomainSocketEndPoint(path));
                        return true;
                    }

                case "npipe":
                    return PipeExists(PipeName(endpoint));

                case "tcp" or "http" or "https":
                {
                    using var tcp = new TcpClient();
                    var port = endpoint.IsDefaultPort
                        ? (endpoint.Scheme == "https" ? 2376 : 2375)
                        : endpoint.Port;
                    // With no explicit port, https uses 2376 and the other schemes use 2375. Only
                    // the wait is bounded by the timeout (500 ms by default); disposing the client
                    // ends an unfinished connect.
                    return tcp.ConnectAsync(endpoint.Host, port).Wait(wait) && tcp.Connected;
                }

                default:
                    return false;
            }
        }
        catch { return false; }
    }

    public static Task<bool> AnswersAsync(Uri endpoint, CancellationToken ct = default)
        => Task.Run(() => Answers(endpoint), ct);

    /// <summary>Pipe name component of an npipe:// endpoint — npipe://./pipe/name or npipe:///name.</summary>
    public static string PipeName(Uri endpoint)
    {
        var path = endpoint.AbsolutePath.TrimStart('/');
        if (path.StartsWith("./", StringComparison.Ordinal)) path = path[2..];
        if (path.StartsWith("pipe/", StringComparison.OrdinalIgnoreCase)) path = path[5..];
        return path;
    }

    private static bool PipeExists(string name)
    {
        // Off Windows, npipe endpoints never answer. On Windows, the pipe directory is scanned for
        // a case-insensitive name match.
        if (!OperatingSystem.IsWindows()) return false;
        foreach (var pipe in Directory.EnumerateFiles("\\\\.\\pipe\\"))
            if (string.Equals(Path.GetFileName(pipe), name, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromMilliseconds(500);
}
