/*
 * Relays each connection accepted on a Unix listening socket to a second Unix socket. Client bytes
 * are wrapped in 9-byte-header frames on the way out, and frames coming back are unwrapped. The
 * top-level code binds the listener and hands each accepted client to HandleClientAsync on the
 * thread pool. That method retries the framed connection until a grace deadline, runs two pumps
 * concurrently, and disposes both sockets once both pumps end. Byte 4 of a header is the op and
 * bytes 5–8 are the big-endian payload length; bytes 0–3 are written as zero and ignored on
 * receipt.
 */
using System.Buffers.Binary;
using System.Net.Sockets;

const int RetryDelayMilliseconds = 50;
const int MaxFrameLength = 1024 * 1024;
const byte Data = 2, SessionClose = 3, Abort = 4;

var bootGrace = TimeSpan.FromSeconds(15);
// The flag counts only as the third argument; three arguments without it fall through to the usage
// message.
var groupAccess = args.Length == 3 && args[2] == "--group-access";
if (args.Length != 2 && !groupAccess)
{
    Console.Error.WriteLine("usage: BoxCar.Relay <listen-socket> <framed-vsock-socket> [--group-access]");
    return 2;
}

var listenPath = args[0];
var framedPath = args[1];
Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(listenPath))!);
// Removes a leftover socket file so Bind can reuse the path.
File.Delete(listenPath);
var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
try
{
    listener.Bind(new UnixDomainSocketEndPoint(listenPath));
    listener.Listen(16);
    // The mode is applied after Bind creates the file, limiting it to the owner, or to the owner
    // and group.
    if (OperatingSystem.IsMacOS() || OperatingSystem.IsLinux())
        File.SetUnixFileMode(listenPath, groupAccess ? UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.GroupWrite : UnixFileMode.UserRead | UnixFileMode.UserWrite);
    Console.WriteLine($"relay: {listenPath} -> framed {framedPath}");

    while (true)
    {
        Socket client;
        try { client = await listener.AcceptAsync(); }
        catch (Exception e) { Console.Error.WriteLine($"accept: {e.Message}"); continue; }
        // Not awaited, so the accept loop keeps serving new clients while this one runs.
        _ = Task.Run(() => HandleClientAsync(client));
    }
}
finally
{
    listener.Dispose();
}

async Task HandleClientAsync(Socket client)
{
    // The grace period runs per client; at 50 ms between attempts, 15 s allows about 300 connects.
    var deadline = DateTime.UtcNow + bootGrace;
    Socket guest;
    while (true)
    {
        // A fresh socket each attempt, since a failed one is disposed.
        guest = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try
        {
            await guest.ConnectAsync(new UnixDomainSocketEndPoint(framedPath));
            break;
        }
        catch (Exception e)
        {
            guest.Dispose();
            if (DateTime.UtcNow >= deadline)
            {
                Console.Error.WriteLine($"vsock unavailable at {framedPath}: {e.Message}");
                try { client.Shutdown(SocketShutdown.Both); } catch { }
                client.Dispose();
                return;
            }
        }
        await Task.Delay(RetryDelayMilliseconds);
    }

    var toGuest = PumpClientToGuest(client, guest);
    var toClient = PumpGuestToClient(guest, client);
    try
    {
        var finished = await Task.WhenAny(toGuest, toClient);
        // Waits for the second pump too, so disposal cannot cut off a direction that is still
        // sending.
        await (finished == toGuest ? toClient : toGuest);
    }
    catch { }
    finally { guest.Dispose(); client.Dispose(); }
}

async Task PumpClientToGuest(Socket client, Socket guest)
{
    var buffer = new byte[65536];
    var header = new byte[9];
    try
    {
        while (true)
        {
            var count = await client.ReceiveAsync(buffer);
            // A zero-byte read is the client's end of stream, sent on as an empty SessionClose.
            if (count == 0) { await SendFrame(guest, SessionClose, ReadOnlyMemory<byte>.Empty, header); return; }
            await SendFrame(guest, Data, buffer.AsMemory(0, count), header);
        }
    }
    catch
    {
        // Any failure becomes an Abort, with its own catch because the guest may already be gone.
        try { await SendFrame(guest, Abort, ReadOnlyMemory<byte>.Empty, header); } catch { }
    }
}

async Task PumpGuestToClient(Socket guest, Socket client)
{
    var header = new byte[9];
    try
    {
        while (true)
        {
            await ReceiveExactly(guest, header);
            var op = header[4];
            var length = (int)BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(5, 4));
            // A length above int.MaxValue casts to a negative number, for example 0x80000000 to
            // -2147483648, so both bounds are checked.
            if (length is < 0 or > MaxFrameLength) break;
            if (length > 0)
            {
                var payload = new byte[length];
                await ReceiveExactly(guest, payload);
                // Payloads of other ops are still read to keep the stream aligned, then dropped.
                if (op == Data) await client.SendAsync(payload);
            }
            // A half-close: the client sees end of stream but can still send.
            if (op == SessionClose) { client.Shutdown(SocketShutdown.Send); return; }
            if (op == Abort) break;
        }
    }
    catch { }
    // An abort, an oversized frame or a dropped guest ends the session for the client too: it sees
    // the end, and the client-to-guest pump wakes.
    try { client.Shutdown(SocketShutdown.Both); } catch { }
}

async Task SendFrame(Socket socket, byte op, ReadOnlyMemory<byte> payload, byte[] header)
{
    // The header buffer is reused for every frame, so stale bytes are cleared.
    Array.Clear(header);
    header[4] = op;
    BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(5, 4), (uint)payload.Length);
    await socket.SendAsync(header);
    if (payload.Length > 0) await socket.SendAsync(payload);
}

async Task ReceiveExactly(Socket socket, Memory<byte> buffer)
{
    var received = 0;
    while (received < buffer.Length)
    {
        var count = await socket.ReceiveAsync(buffer[received..]);
        // Zero bytes mid-frame is an early close; the pump's catch ends the session.
        if (count == 0) throw new IOException("guest connection closed");
        received += count;
    }
}
