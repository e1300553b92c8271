namespace BoxCar.Engine.Windows.Relay;

/// <summary>
/// One connection to the engine as a full-duplex byte stream whose send direction can be closed
/// on its own: the client's end of request reaches the engine while the response still flows
/// back. Not seekable; flushing is a no-op because every write is sent as it is made.
/// </summary>
public abstract class RelayDuplexStream : Stream
{
    /// <summary>Half-close: tells the engine no more bytes follow. Reading goes on.</summary>
    public abstract void ShutdownSend();

    public override bool CanRead => true;

    public override bool CanWrite => true;

    public override bool CanSeek => false;

    public override long Length => throw new NotSupportedException();

    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    public override void Flush() { }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();

    // The array overloads go to the memory ones, so a copy loop never blocks a pool thread.
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
        ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
        WriteAsync(buffer.AsMemory(offset, count), ct).AsTask();
}
