using System.Net.Sockets;

namespace BoxCar.Core.Prerequisites;

/// <summary>Whether a unix docker socket is there, and whether this account may connect to it.</summary>
public static class DockerSocketProbe
{
    public static async Task<SocketReachability> ProbeAsync(string socketPath, CancellationToken ct = default)
    {
        if (!File.Exists(socketPath)) return SocketReachability.Missing;
        using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try
        {
            await socket.ConnectAsync(new UnixDomainSocketEndPoint(socketPath), ct).ConfigureAwait(false);
            return SocketReachability.Reachable;
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AccessDenied)
        {
            return SocketReachability.PermissionDenied;
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AddressNotAvailable)
        {
            // The file went away between the check and the connect.
            return SocketReachability.Missing;
        }
        catch (SocketException)
        {
            // ECONNREFUSED: a stale socket file with no daemon behind it.
            return SocketReachability.Refused;
        }
    }
}
