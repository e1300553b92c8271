using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace BoxCar.Engine.Windows.Relay;

/// <summary>
/// The boxcar engine's presence on the host side of the hypervisor boundary: accepts named-pipe
/// connections and relays each one over a <see cref="IRelayTransport"/> to the in-guest relay.
///
/// Access control: full control for the current user and LocalSystem, plus read-write for an
/// optional granted group (group name resolution is best-effort and tolerated missing).
/// </summary>
public sealed class PipeRelayServer : IDisposable
{
    public const string DefaultPipeName = "boxcar";

    /// <summary>Concurrent pending server instances, so a new [docker.exe] can connect while another
    /// is mid-handshake. Each waiting instance listens on the same name independently.</summary>
    private const int PendingInstances = 4;

    /// <summary>The pipe stream buffer and the relay pump's buffer size (64KB).</summary>
    private const int BufferSize = 65536;

    private readonly CancellationTokenSource _cts = new();
    private readonly List<Task> _acceptLoops = [];
    private readonly string _pipeName;
    private readonly string? _grantedGroup;
    private readonly Func<IRelayTransport> _transportProvider;

    public event EventHandler<Exception>? ConnectionFailed;

    /// <summary>How long an accepted connection retries through engine unreachability before
    /// failing — the boot window, during which the engine's own distro may still be coming up
    /// (the pipe exists before its target does).</summary>
    private static readonly TimeSpan BootGrace = TimeSpan.FromSeconds(15);

    /// <param name="transportProvider">
    /// Supplies the transport per connection rather than holding one: a transport (the
    /// [StdioMuxTransport]'s wsl.exe process is the motivating case) can die and be replaced
    /// under a running boxcar, and a server that captured an instance would keep dialing the
    /// dead one — leaving every new engine connection hanging on a process that has exited.
    /// </param>
    public PipeRelayServer(Func<IRelayTransport> transportProvider, string pipeName = DefaultPipeName,
        string? grantedGroup = null)
    {
        _transportProvider = transportProvider;
        _pipeName = pipeName;
        _grantedGroup = grantedGroup;
    }

    public void Start()
    {
        // Each iteration starts its own accept loop, so up to PendingInstances listeners wait on
        // the pipe name at once; calling Start twice doubles the loops, since nothing here guards
        // against it.
        for (var i = 0; i < PendingInstances; i++)
            _acceptLoops.Add(Task.Run(() => AcceptLoopAsync(_cts.Token)));
    }

    private NamedPipeServerStream CreateServerStream()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException();

        var security = new PipeSecurity();
        var currentUser = WindowsIdentity.GetCurrent().User!;
        security.AddAccessRule(new PipeAccessRule(currentUser, PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        if (_grantedGroup is not null)
        {
            var group = TryResolveGroup(_grantedGroup);
            if (group is not null)
                security.AddAccessRule(new PipeAccessRule(
                    group,
                    PipeAccessRights.ReadWrite | PipeAccessRights.ReadAttributes |
                        PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes |
                        PipeAccessRights.WriteAttributes | PipeAccessRights.ReadPermissions |
                        PipeAccessRights.Synchronize,
                    AccessControlType.Allow));
        }

        // The instance limit is the system maximum so the pending listeners plus every connection
        // still being relayed can all share one pipe name without creation failing.
        return NamedPipeServerStreamAcl.Create(_pipeName, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, BufferSize, BufferSize, security);
    }

    /// <summary>
    /// Any failure to translate the name, such as a group that does not exist on this machine,
    /// yields null and the pipe is created without that group's rule.
    /// </summary>
    private static SecurityIdentifier? TryResolveGroup(string name)
    {
        if (!OperatingSystem.IsWindows())
            return null;
        try
        {
            return (SecurityIdentifier)new NTAccount(name).Translate(typeof(SecurityIdentifier));
        }
        catch
        {
            return null;
        }
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? server = null;
            try
            {
                server = CreateServerStream();
                await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                // Hand the connection off and immediately arm the next listener, so a second `docker`
                // invocation never waits on the first one's relay lifetime.
                var client = server;
                // Clearing the local before the handoff keeps the finally block from disposing the
                // stream the client handler now owns.
                server = null;
                _ = Task.Run(() => HandleClientAsync(client, ct), ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // A failed create or accept is reported and retried after 250ms; without the delay
                // a persistent failure would spin this loop at full speed.
                ConnectionFailed?.Invoke(this, ex);
                await Task.Delay(250, ct).ConfigureAwait(false);
            }
            finally
            {
                // Only disposes a stream that never reached a client, because a connected one was
                // handed off and the local was cleared.
                server?.Dispose();
            }
        }
    }

    private async Task HandleClientAsync(NamedPipeServerStream client, CancellationToken ct)
    {
        await using var _ = client.ConfigureAwait(false);
        RelayDuplexStream? guest = null;
        try
        {
            // The engine gets a bounded grace window to become reachable before the
            // connection is given up.
            guest = await ConnectWithGraceAsync(ct).ConfigureAwait(false);
            await using var guestHandle = guest.ConfigureAwait(false);

            // Full-duplex pump: independent reader/writer tasks, so a request body can flow
            // while the response streams back. Client EOF (the CLI shut its send half)
            // propagates as a guest write-half FIN; guest EOF tears the connection down.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Client EOF sends a half-close to the guest instead of cancelling, so the response
            // direction keeps running until the guest finishes.
            var toGuest = PumpAsync(client, guest,
                onSourceEof: () => guest.ShutdownSend(), linked.Token);
            var toClient = PumpAsync(guest, client,
                onSourceEof: () =>
                {
                    try { client.Flush(); } catch { /* pipe already gone */ }
                    // Guest EOF cancels the linked token, which ends the client-to-guest pump even
                    // if the client is still blocked in a read.
                    linked.Cancel();
                }, linked.Token);
            await Task.WhenAll(toGuest, toClient).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // shutdown
        }
        catch (Exception ex)
        {
            ConnectionFailed?.Invoke(this, ex);
        }
    }

    /// <summary>Connect, retrying any connect failure (the WSL instance hasn't booted / the
    /// relay hasn't landed yet) every 250ms up to <see cref="BootGrace"/>; cancellation ends the
    /// wait. After the grace period the last failure is wrapped in an <see cref="IOException"/>.</summary>
    private async Task<RelayDuplexStream> ConnectWithGraceAsync(CancellationToken ct)
    {
        // With a 15s grace and a 250ms delay the loop tries about 60 times, fewer when each
        // attempt itself takes time before failing.
        var deadline = DateTime.UtcNow + BootGrace;
        Exception? last = null;
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // The provider is called on every attempt, so a transport that was replaced
                // between retries is picked up at once.
                return await _transportProvider().ConnectAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                last = ex;
                // Cancellation during the delay throws OperationCanceledException, which the
                // client handler treats as shutdown rather than a failure.
                await Task.Delay(250, ct).ConfigureAwait(false);
            }
        }
        throw new IOException("engine did not become reachable within the boot grace period", last);
    }

    private static async Task PumpAsync(Stream source, Stream destination, Action onSourceEof, CancellationToken ct)
    {
        var buffer = new byte[BufferSize];
        try
        {
            while (true)
            {
                int read;
                try
                {
                    read = await source.ReadAsync(buffer, ct).ConfigureAwait(false);
                }
                catch (IOException)
                {
                    // A read IOException is treated like EOF, so a broken source still runs
                    // onSourceEof and the paired direction is told to stop.
                    break;
                }
                if (read == 0)
                    break;
                await destination.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                // Flushing after every chunk keeps interactive output from sitting in the pipe
                // buffer.
                await destination.FlushAsync(ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // shutdown or the paired direction finished
        }
        catch (ObjectDisposedException)
        {
            // pipe torn down mid-copy
        }
        finally
        {
            // Runs on every exit path, including cancellation, disposal and a failed write, so the
            // half-close or teardown always reaches the other side.
            onSourceEof();
        }
    }

    public void Dispose()
    {
        // The token cancels accept waits and in-flight relays alike, because each relay's linked
        // token comes from it.
        _cts.Cancel();
        _cts.Dispose();
        // Accept loops wind down on cancellation; in-flight relays finish or die with the process.
    }
}
