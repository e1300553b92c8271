using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Serialization;
using BoxCar.Core.Models;

namespace BoxCar.Engine.Mac.Vm;

/// <summary>
/// Keeps gvproxy's host port forwards in step with the containers' published ports: public
/// port P on the host goes to the guest's P, where the guest's dockerd publishes it. Talks to
/// gvproxy's HTTP API on its unix socket; calls are serialized, so overlapping reconciles from
/// a timer and a container change cannot interleave.
/// </summary>
public sealed class GvproxyPortForwarder : IDisposable
{
    private readonly HttpClient _http;
    private readonly string _guestIp;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public GvproxyPortForwarder(string apiSocketPath, string guestIp)
    {
        _guestIp = guestIp;
        _http = new HttpClient(new SocketsHttpHandler
        {
            ConnectCallback = async (_, ct) =>
            {
                var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                try
                {
                    await socket.ConnectAsync(new UnixDomainSocketEndPoint(apiSocketPath), ct).ConfigureAwait(false);
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch
                {
                    socket.Dispose();
                    throw;
                }
            },
        })
        {
            BaseAddress = new Uri("http://gvproxy/services/forwarder/"),
        };
    }

    /// <summary>Exposes what is published and not yet forwarded; unexposes guest forwards no container publishes.</summary>
    public async Task ReconcileAsync(IReadOnlyList<ContainerInfo> containers, CancellationToken ct = default)
    {
        var wanted = Desired(containers, _guestIp);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var current = await _http.GetFromJsonAsync<List<Forward>>("all", ct).ConfigureAwait(false) ?? [];
            // Only forwards into the guest are BoxCar's to remove.
            foreach (var stale in current.Where(f => f.Remote.StartsWith(_guestIp + ":", StringComparison.Ordinal) && !wanted.Contains(f)))
            {
                using var response = await _http.PostAsJsonAsync("unexpose", new { local = stale.Local, protocol = stale.Protocol }, ct)
                    .ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
            }
            foreach (var missing in wanted.Except(current))
            {
                using var response = await _http.PostAsJsonAsync("expose", missing, ct).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// One forward per published tcp/udp port. A port bound to one IPv4 address stays on it;
    /// all interfaces and IPv6 bindings listen on every host interface (":P").
    /// </summary>
    internal static HashSet<Forward> Desired(IEnumerable<ContainerInfo> containers, string guestIp) =>
        containers.SelectMany(c => c.Ports)
            .Where(p => p.PublicPort is not null && p.Protocol is "tcp" or "udp")
            .Select(p => new Forward(
                (IPAddress.TryParse(p.HostIp, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork && !ip.Equals(IPAddress.Any)
                    ? p.HostIp : "") + ":" + p.PublicPort,
                guestIp + ":" + p.PublicPort,
                p.Protocol))
            .ToHashSet();

    /// <summary>gvproxy's forward as its API reads and writes it.</summary>
    internal sealed record Forward(
        [property: JsonPropertyName("local")] string Local,
        [property: JsonPropertyName("remote")] string Remote,
        [property: JsonPropertyName("protocol")] string Protocol);

    public void Dispose()
    {
        _http.Dispose();
        _gate.Dispose();
    }
}
