using System.Diagnostics;
using System.Threading.Channels;

namespace BoxCar.Engine.Windows.Relay;

/// <summary>
/// Relay transport that speaks the guest's --stdio-mux protocol over one long-lived wsl.exe
/// process's stdin/stdout, multiplexing all guest connections as framed streams.
/// </summary>
public sealed class StdioMuxTransport : IRelayTransport, IDisposable
{
    /// <summary>The guest-side binary [Start] spawns under its stdio-mux mode.</summary>
    public const string DefaultGuestBinary = "/usr/local/bin/boxcar-guest";

    /// <summary>
    /// A frame header is 9 bytes, encoded and decoded by MuxProtocol, and carries a stream id, an
    /// op code and a payload length.
    /// </summary>
    private const int HeaderSize = 9;
    /// <summary>
    /// Larger writes are split into several data frames; 150000 bytes go out as frames of 65536,
    /// 65536 and 18928.
    /// </summary>
    private const int MaxPayload = 65536;
    private const byte OpConnect = 1;
    private const byte OpData = 2;
    private const byte OpShutdownSend = 3;
    private const byte OpClose = 4;

    /// <summary>The WSL distro [Start] spawns it into; the host sets this to its engine distro.</summary>
    public string DistroName { get; set; }

    /// <summary>The guest binary path [Start] spawns under its stdio-mux mode.</summary>
    public string GuestBinary { get; set; } = DefaultGuestBinary;
    public string Name => "stdio-mux";
    public event EventHandler? Exited;

    private readonly Lock _gate = new();
    private readonly Dictionary<uint, MuxStream> _streams = [];
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private Process? _process;
    private MuxEndpoint? _endpoint;
    private uint _nextStreamId;
    private volatile bool _disposed;

    public StdioMuxTransport(string distroName = "boxcar-engine")
    {
        DistroName = distroName;
    }

    public bool IsRunning
    {
        get { var e = _endpoint; return e is not null && !e.HasExited(); }
    }

    /// <summary>Spawns the guest in stdio-mux mode under the configured <see cref="DistroName"/> and
    /// attaches the transport to its pipes. The process is killed when the transport is disposed.</summary>
    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        using var scope = _gate.EnterScope();
        if (IsRunning)
            return;
        var psi = new ProcessStartInfo("wsl.exe")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        psi.ArgumentList.Add("-d");
        psi.ArgumentList.Add(DistroName);
        psi.ArgumentList.Add("-u");
        psi.ArgumentList.Add("root");
        psi.ArgumentList.Add(GuestBinary);
        psi.ArgumentList.Add("--stdio-mux");
        var process = Process.Start(psi)
            ?? throw new IOException("failed to start wsl.exe");
        process.EnableRaisingEvents = true;
        var endpoint = new MuxEndpoint(
            process.StandardInput.BaseStream,
            process.StandardOutput.BaseStream,
            () => process.HasExited);
        // The handler captures its own endpoint, so a late exit from a replaced process is ignored
        // by the identity check in OnEndpointLost.
        process.Exited += (_, _) => OnEndpointLost(endpoint);
        // A restart replaces the exited process, whose handles are released here.
        _process?.Dispose();
        _process = process;
        Attach(endpoint);
        // Standard error is redirected but never read elsewhere, so it is drained to keep a full
        // pipe from blocking the guest process.
        _ = process.StandardError.ReadToEndAsync(); // drain stderr so the pipe never fills
    }

    /// <summary>Attaches to the hosting harness's pipes instead of spawning; starts the read loop.
    /// Only valid while detached.</summary>
    internal void Attach(MuxEndpoint endpoint)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        using (_gate.EnterScope())
        {
            if (IsRunning)
                throw new InvalidOperationException("the transport is already attached");
            _endpoint = endpoint;
        }
        // The read loop is bound to this endpoint instance, so a loop outliving a reattach reports
        // loss only for the endpoint it read.
        _ = Task.Run(() => ReadLoopAsync(endpoint));
    }

    private void OnEndpointLost(MuxEndpoint lost)
    {
        List<MuxStream> streams;
        using (_gate.EnterScope())
        {
            // Only the current endpoint may clear state; both the Exited event and the read loop
            // can report the same loss, and the second call returns here.
            if (!ReferenceEquals(_endpoint, lost))
                return; // a stale process' exit; the slot has since been refilled
            _endpoint = null;
            streams = [.. _streams.Values];
            _streams.Clear();
        }
        foreach (var stream in streams)
            stream.CompleteInbound(error: true);
        if (!_disposed) Exited?.Invoke(this, EventArgs.Empty);
    }

    public async Task<RelayDuplexStream> ConnectAsync(CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        using (_gate.EnterScope())
            if (!IsRunning)
                throw new IOException("stdio-mux guest process is not running");
        // The stream is registered before the connect frame is sent, so a guest reply arriving
        // immediately finds it in the table.
        var id = Interlocked.Increment(ref _nextStreamId);
        var stream = new MuxStream(this, id);
        using (_gate.EnterScope())
            _streams[id] = stream;
        // If this write throws or is cancelled, the stream leaves the table again.
        try
        {
            await WriteFrameAsync(id, OpConnect, default, ct).ConfigureAwait(false);
        }
        catch
        {
            RemoveStream(id);
            throw;
        }
        return stream;
    }

    private async Task ReadLoopAsync(MuxEndpoint endpoint)
    {
        var stdout = endpoint.FromGuest;
        var header = new byte[HeaderSize];
        try
        {
            while (true)
            {
                // Frames are read as a whole header and then a whole payload; a short read at EOF
                // throws and ends the loop.
                await stdout.ReadExactlyAsync(header).ConfigureAwait(false);
                var (streamId, op, length) = MuxProtocol.ReadHeader(header);
                byte[]? payload = null;
                if (length > 0)
                {
                    payload = new byte[length];
                    await stdout.ReadExactlyAsync(payload).ConfigureAwait(false);
                }
                MuxStream? stream;
                using (_gate.EnterScope())
                    _streams.TryGetValue(streamId, out stream);
                // Frames for unknown ids are dropped, but their payload was already read, so the
                // byte stream stays aligned to frame boundaries.
                if (stream is null)
                    continue; // stream already torn down locally
                switch (op)
                {
                    case OpData:
                        if (payload is not null)
                            stream.EnqueueInbound(payload);
                        break;
                    case OpShutdownSend:
                        // A guest half-close ends only inbound reads; the stream stays registered
                        // so host writes can still be sent.
                        stream.CompleteInbound(error: false);
                        break;
                    case OpClose:
                        stream.CompleteInbound(error: false);
                        RemoveStream(streamId);
                        break;
                }
            }
        }
        catch
        {
            // EOF or pipe death — a process exit also fires OnEndpointLost via the Exited event
        }
        OnEndpointLost(endpoint);
    }

    private void RemoveStream(uint id)
    {
        using var _ = _gate.EnterScope();
        _streams.Remove(id);
    }

    private async Task WriteFrameAsync(uint id, byte op, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        MuxEndpoint? endpoint;
        using (_gate.EnterScope()) endpoint = _endpoint;
        if (endpoint is null || endpoint.HasExited())
            throw new IOException("stdio-mux guest process exited");
        // One writer at a time, so a header and its payload from different streams never
        // interleave on stdin. The header and payload writes ignore the token, since a header
        // without its payload would break the framing for every stream.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var stdin = endpoint.ToGuest;
            var header = new byte[HeaderSize];
            MuxProtocol.WriteHeader(header, id, op, payload.Length);
            await stdin.WriteAsync(header, CancellationToken.None).ConfigureAwait(false);
            if (payload.Length > 0)
                await stdin.WriteAsync(payload, CancellationToken.None).ConfigureAwait(false);
            await stdin.FlushAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public void Dispose()
    {
        // Set before killing the process so the exit this causes does not raise Exited.
        _disposed = true;
        MuxEndpoint? endpoint;
        using (_gate.EnterScope())
        {
            try { _process?.Kill(entireProcessTree: true); } catch { }
            _process?.Dispose();
            _process = null;
            endpoint = _endpoint;
        }
        // Clearing the endpoint as a loss also completes the open streams, so pending reads end.
        if (endpoint is not null) OnEndpointLost(endpoint);
        _writeLock.Dispose();
    }

    /// <summary>A mux stream: inbound frames buffered via a channel (the read loop must never block),
    /// outbound writes serialized through the transport's write lock.</summary>
    private sealed class MuxStream(StdioMuxTransport transport, uint id) : RelayDuplexStream
    {
        private readonly Channel<byte[]> _inbound = Channel.CreateUnbounded<byte[]>(
            new UnboundedChannelOptions { SingleReader = true, SingleWriter = true });
        private byte[]? _current;
        private int _currentOffset;

        /// <summary>
        /// The channel is unbounded, so TryWrite does not block the read loop; after completion it
        /// fails and the payload is dropped.
        /// </summary>
        internal void EnqueueInbound(byte[] payload) => _inbound.Writer.TryWrite(payload);

        internal void CompleteInbound(bool error) =>
            _inbound.Writer.TryComplete(error ? new IOException("mux transport lost") : null);

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            if (_current is null || _currentOffset >= _current.Length)
            {
                try
                {
                    if (!await _inbound.Reader.WaitToReadAsync(ct).ConfigureAwait(false))
                        return 0; // EOF (peer shut down its send half, or the transport died)
                    if (!_inbound.Reader.TryRead(out _current))
                        return 0;
                    _currentOffset = 0;
                }
                catch (ChannelClosedException)
                {
                    return 0;
                }
            }
            // A frame larger than the caller's buffer is handed out across several reads, tracked
            // by the current offset.
            var count = Math.Min(buffer.Length, _current.Length - _currentOffset);
            _current.AsMemory(_currentOffset, count).CopyTo(buffer);
            _currentOffset += count;
            return count;
        }

        public override int Read(byte[] buffer, int offset, int count) =>
            ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
        {
            // Chunk to the maximum frame payload.
            var sent = 0;
            while (sent < buffer.Length)
            {
                var chunk = Math.Min(MaxPayload, buffer.Length - sent);
                await transport.WriteFrameAsync(id, OpData, buffer.Slice(sent, chunk), ct)
                    .ConfigureAwait(false);
                sent += chunk;
            }
        }

        public override void Write(byte[] buffer, int offset, int count) =>
            WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

        public override void ShutdownSend()
        {
            try
            {
                transport.WriteFrameAsync(id, OpShutdownSend, default, CancellationToken.None)
                    .GetAwaiter().GetResult();
            }
            catch (IOException)
            {
                // transport already gone; the half-close has nothing to announce
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    // Sends the close before removing the stream, so frames that arrive in between
                    // are dropped by the read loop instead of being buffered.
                    transport.WriteFrameAsync(id, OpClose, default, CancellationToken.None)
                        .GetAwaiter().GetResult();
                }
                catch (IOException)
                {
                    // transport already gone
                }
                transport.RemoveStream(id);
                _inbound.Writer.TryComplete();
            }
            base.Dispose(disposing);
        }
    }
}

/// <summary>Byte pipes over a spawned guest process (StdioMuxTransport's default mode) or over
/// hand-connected pipes a harness attaches after spawning the process itself.</summary>
internal sealed record MuxEndpoint(Stream ToGuest, Stream FromGuest, Func<bool> HasExited);
