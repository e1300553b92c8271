using System.Buffers.Binary;

namespace BoxCar.Engine.Windows.Relay;

/// <summary>
/// The 9-byte frame header the guest's --stdio-mux mode and BoxCar.Relay share: bytes 0..3 the
/// stream id (big-endian; the relay's one session per connection sends 0), byte 4 the op, bytes
/// 5..8 the payload length as a big-endian uint32.
/// </summary>
internal static class MuxProtocol
{
    public const int HeaderSize = 9;

    /// <summary>
    /// The largest payload accepted from the guest, the same 1 MiB cap the relay applies. A longer
    /// length means the byte stream is corrupt, and allocating it would be unbounded.
    /// </summary>
    public const int MaxFrameLength = 1024 * 1024;

    /// <exception cref="InvalidDataException">The length is over <see cref="MaxFrameLength"/>.</exception>
    public static (uint StreamId, byte Op, int Length) ReadHeader(ReadOnlySpan<byte> header)
    {
        var length = BinaryPrimitives.ReadUInt32BigEndian(header[5..HeaderSize]);
        if (length > MaxFrameLength)
            throw new InvalidDataException($"mux frame of {length} bytes is over the {MaxFrameLength}-byte limit");
        return (BinaryPrimitives.ReadUInt32BigEndian(header), header[4], (int)length);
    }

    public static void WriteHeader(Span<byte> header, uint streamId, byte op, int length)
    {
        BinaryPrimitives.WriteUInt32BigEndian(header, streamId);
        header[4] = op;
        BinaryPrimitives.WriteUInt32BigEndian(header[5..HeaderSize], checked((uint)length));
    }
}
