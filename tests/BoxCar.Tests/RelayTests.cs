/*
 * Runs the BoxCar.Relay process between a Unix socket for plain clients and a second socket,
 * played here by the test, that carries framed traffic to the guest. Each client connection makes
 * the relay dial the guest listener once. Hand-built frames then check data in both directions,
 * half-close and abort. SendFrame and ReadFrame share a 9-byte header: byte 4 holds the op and
 * bytes 5 to 8 hold the payload length, big-endian.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

namespace BoxCar.Tests;

public class RelayTests
{
    [Fact]
    public async Task Relays_bytes_both_ways_keeps_the_other_direction_after_a_half_close_and_ends_the_client_on_a_guest_abort()
    {
        var dir = Directory.CreateTempSubdirectory("relay").FullName;
        var listen = Path.Combine(dir, "listen.sock");
        var framed = Path.Combine(dir, "framed.sock");
        using var guestListener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        guestListener.Bind(new UnixDomainSocketEndPoint(framed));
        guestListener.Listen(1);
        // The listen socket is given as a bare file name in the relay's own folder.
        using var relay = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "BoxCar.Relay.dll"), "listen.sock", framed])
        {
            RedirectStandardOutput = true,
            WorkingDirectory = dir,
        })!;
        try
        {
            // The relay prints a line starting with "relay:" when it is ready, so the test waits
            // for that line before connecting.
            Assert.StartsWith("relay:", await relay.StandardOutput.ReadLineAsync());
            using var client = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            await client.ConnectAsync(new UnixDomainSocketEndPoint(listen));
            // Accepted only after the client connects, because the relay opens one guest
            // connection for each new client.
            using var guest = await guestListener.AcceptAsync();

            await client.SendAsync(Encoding.ASCII.GetBytes("hello"));
            // The client's raw bytes reach the guest as one frame with op 2 and the same text.
            Assert.Equal((2, "hello"), await ReadFrame(guest));

            await SendFrame(guest, 2, "world");
            Assert.Equal("world", await ReadText(client, 5));

            // The client stops sending: the guest gets SessionClose, and can still answer.
            client.Shutdown(SocketShutdown.Send);
            Assert.Equal((3, ""), await ReadFrame(guest));
            await SendFrame(guest, 2, "late");
            Assert.Equal("late", await ReadText(client, 4));

            // The guest's SessionClose ends the client's read side.
            await SendFrame(guest, 3, "");
            // A zero-byte receive means the client's read side has reached end of stream.
            Assert.Equal(0, await client.ReceiveAsync(new byte[1]));

            // A guest that aborts a session ends it for its client too.
            using var aborted = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            await aborted.ConnectAsync(new UnixDomainSocketEndPoint(listen));
            using var abortingGuest = await guestListener.AcceptAsync();
            await SendFrame(abortingGuest, 4, "");
            // The five-second limit makes the test fail, rather than hang, if the abort is not
            // passed on.
            Assert.Equal(0, await aborted.ReceiveAsync(new byte[1]).WaitAsync(TimeSpan.FromSeconds(5)));
        }
        finally
        {
            relay.Kill();
        }
    }

    private static async Task SendFrame(Socket socket, byte op, string text)
    {
        var payload = Encoding.ASCII.GetBytes(text);
        var header = new byte[9];
        header[4] = op;
        // For example, "world" is 5 bytes, so bytes 5 to 8 become 00 00 00 05 and bytes 0 to 3
        // stay zero.
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(5), (uint)payload.Length);
        await socket.SendAsync(header.Concat(payload).ToArray());
    }

    private static async Task<(int Op, string Text)> ReadFrame(Socket socket)
    {
        var header = await ReadExactly(socket, 9);
        var length = (int)BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(5));
        // Empty frames such as SessionClose have length 0, and ReadExactly returns an empty array
        // for them without receiving.
        return (header[4], Encoding.ASCII.GetString(await ReadExactly(socket, length)));
    }

    private static async Task<string> ReadText(Socket socket, int count) =>
        Encoding.ASCII.GetString(await ReadExactly(socket, count));

    private static async Task<byte[]> ReadExactly(Socket socket, int count)
    {
        var buffer = new byte[count];
        for (var read = 0; read < count;)
            read += await socket.ReceiveAsync(buffer.AsMemory(read)) is > 0 and var n ? n : throw new IOException("closed");
        return buffer;
    }
}
