/*
 * Exercises the engine layers, mostly without a daemon: the nine-byte mux frame header,
 * StdioMuxTransport talking to a fake guest over in-memory pipes, the pipe relay pump, the launchd
 * plist and Windows task XML, the engined and setup-helper command lines run as child processes,
 * the Mac and Windows prerequisite checkers, and .wslconfig rewriting. ReadFrame and SendFrame
 * play the guest side of the mux protocol. Engined launches a built program with dotnet,
 * optionally inside a private mount namespace. The single EngineFact test runs only where
 * BOXCAR_DOCKER_HOST names a running engine.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Pipelines;
using System.Text;
using System.Xml.Linq;
using BoxCar.Core;
using BoxCar.Core.Prerequisites;
using BoxCar.Engine.Mac;
using BoxCar.Engine.Mac.Prerequisites;
using BoxCar.Engine.Windows;
using BoxCar.Engine.Windows.Prerequisites;
using BoxCar.Engine.Windows.Relay;
using BoxCar.Engine.Windows.Wsl;
using static BoxCar.Core.Prerequisites.PrerequisiteState;
using BindingFlags = System.Reflection.BindingFlags;

namespace BoxCar.Tests;

public class EngineTests
{
    [Fact]
    public void Mux_header_carries_id_op_and_big_endian_length_and_refuses_an_oversized_frame()
    {
        var header = new byte[MuxProtocol.HeaderSize];
        // The header is id (4 bytes, big-endian), op (1 byte), then length (4 bytes, big-endian);
        // 70000 is 0x00011170, hence the trailing bytes 0, 1, 0x11, 0x70.
        MuxProtocol.WriteHeader(header, 0x01020304, 2, 70000);
        Assert.Equal([1, 2, 3, 4, 2, 0, 1, 0x11, 0x70], header);
        Assert.Equal((0x01020304u, (byte)2, 70000), MuxProtocol.ReadHeader(header));
        // Overwrites only the length field at offset 5 with one byte over the limit, so ReadHeader
        // has to reject the frame.
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(5), MuxProtocol.MaxFrameLength + 1);
        Assert.Throws<InvalidDataException>(() => MuxProtocol.ReadHeader(header));
    }

    [Fact]
    public async Task Stdio_mux_connects_streams_carries_data_both_ways_and_passes_half_close_and_close()
    {
        // toGuest carries the transport's frames to the fake guest and fromGuest carries the
        // guest's frames back; disposing guestOut later closes fromGuest, which the transport
        // treats as the guest going away.
        Pipe toGuest = new(), fromGuest = new();
        using var transport = new StdioMuxTransport();
        var lost = new TaskCompletionSource();
        transport.Exited += (_, _) => lost.TrySetResult();
        transport.Attach(new MuxEndpoint(toGuest.Writer.AsStream(), fromGuest.Reader.AsStream(), () => false));
        Stream guestIn = toGuest.Reader.AsStream(), guestOut = fromGuest.Writer.AsStream();

        // Opening a stream announces it to the guest as op 1 with an empty payload, here for id 1.
        var stream = await transport.ConnectAsync(default);
        Assert.Equal((1u, 1, 0), await ReadFrame(guestIn));
        // A 70000-byte write is split into a 65536-byte frame and a 4464-byte frame, both op 2
        // (65536 + 4464 = 70000). The write is awaited only after both frames are read, because
        // the default Pipe back-pressure could otherwise hold it.
        var write = stream.WriteAsync(new byte[70000]).AsTask();
        Assert.Equal((1u, 2, 65536), await ReadFrame(guestIn));
        Assert.Equal((1u, 2, 4464), await ReadFrame(guestIn));
        await write;
        // Data the guest sends as op 2 on id 1 comes out of this stream's reads.
        await SendFrame(guestOut, 1, 2, "pong");
        var buffer = new byte[8];
        Assert.Equal("pong", Encoding.ASCII.GetString(buffer, 0, await stream.ReadAsync(buffer)));

        // Half-closes each way: the guest hears ours, and its own ends our reads.
        stream.ShutdownSend();
        // A send-side half-close reaches the guest as op 3 with no payload.
        Assert.Equal((1u, 3, 0), await ReadFrame(guestIn));
        await SendFrame(guestOut, 1, 3, "");
        // After the guest's own op 3 the stream reads 0, which is end of stream.
        Assert.Equal(0, await stream.ReadAsync(buffer));
        stream.Dispose();
        // Disposing the stream sends op 4 for its id.
        Assert.Equal((1u, 4, 0), await ReadFrame(guestIn));

        // The next stream gets the next id; the guest going away ends the transport.
        await transport.ConnectAsync(default);
        Assert.Equal((2u, 1, 0), await ReadFrame(guestIn));
        await guestOut.DisposeAsync();
        await lost.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // Once Exited has fired, a new connect fails with IOException.
        await Assert.ThrowsAsync<IOException>(() => transport.ConnectAsync(default));
    }

    [Fact]
    public async Task Stdio_mux_forgets_a_cancelled_connect_sends_a_cancelled_write_whole_and_ends_reads_on_dispose()
    {
        // The guest pipe holds at most one unread byte, so every frame waits for the guest to read it.
        Pipe toGuest = new(new PipeOptions(pauseWriterThreshold: 1, resumeWriterThreshold: 1)), fromGuest = new();
        var transport = new StdioMuxTransport();
        transport.Attach(new MuxEndpoint(toGuest.Writer.AsStream(), fromGuest.Reader.AsStream(), () => false));
        var guestIn = toGuest.Reader.AsStream();
        // Reads the private _streams map by reflection to prove that a cancelled connect leaves no
        // entry behind.
        var streams = (System.Collections.IDictionary)typeof(StdioMuxTransport)
            .GetField("_streams", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(transport)!;

        // The token is already cancelled, yet this attempt still uses up id 1, so the next connect
        // is announced as id 2.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => transport.ConnectAsync(new CancellationToken(true)));
        Assert.Empty(streams);

        var connect = transport.ConnectAsync(default);
        Assert.Equal((2u, 1, 0), await ReadFrame(guestIn));
        var stream = await connect;
        // Cancelled while its header waits on the guest, a write still sends the payload that header announces.
        using var cts = new CancellationTokenSource();
        // The write is not awaited; with a pause threshold of 1, its header blocks until the guest
        // reads it, so the cancel lands during that wait.
        _ = stream.WriteAsync(new byte[100], cts.Token).AsTask();
        cts.Cancel();
        // A frame with only part of its 100-byte payload would leave ReadFrame waiting until the
        // five-second timeout.
        Assert.Equal((2u, 2, 100), await ReadFrame(guestIn).WaitAsync(TimeSpan.FromSeconds(5)));

        // Disposing the transport ends a read that waits on the guest.
        var read = stream.ReadAsync(new byte[8]).AsTask();
        transport.Dispose();
        // The pending read fails with IOException instead of returning 0.
        await Assert.ThrowsAsync<IOException>(() => read.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task Pipe_relay_pump_still_ends_its_direction_when_the_destination_breaks()
    {
        // A pipe whose reader has gone: the pump's write fails, and its direction still ends.
        using var broken = new System.IO.Pipes.AnonymousPipeServerStream(System.IO.Pipes.PipeDirection.Out);
        // Releasing the server's copy of the client handle leaves no reader at all, so the first
        // write to broken fails.
        broken.DisposeLocalCopyOfClientHandle();
        var ended = false;
        // PumpAsync is private and static and is invoked with a three-byte source, the broken
        // destination, an end callback and a token. The task must fault with IOException and still
        // run the callback.
        var pump = (Task)typeof(PipeRelayServer).GetMethod("PumpAsync", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [new MemoryStream([1, 2, 3]), broken, (Action)(() => ended = true), CancellationToken.None])!;
        await Assert.ThrowsAsync<IOException>(() => pump);
        Assert.True(ended);
    }

    [Fact]
    public void Service_definitions_run_engined_run_system_at_boot()
    {
        // The path contains a space and an ampersand, so the XML parses only if BuildPlist escapes
        // the path.
        var plist = XDocument.Parse(MacEngineService.BuildPlist("/Apps/Box & Car/BoxCar.Engined", "/var/log/boxcar"));
        // A plist dict alternates key and value elements, so chunks of two map each key's text to
        // its value element.
        var dict = plist.Root!.Element("dict")!.Elements().Chunk(2).ToDictionary(p => p[0].Value, p => p[1]);
        Assert.Equal(MacEngineService.Label, dict["Label"].Value);
        Assert.Equal(["/Apps/Box & Car/BoxCar.Engined", "run", "--system"], dict["ProgramArguments"].Elements().Select(e => e.Value));
        // Plist booleans are empty elements named true or false, so the element names are
        // compared, not their text.
        Assert.Equal(["true", "true"], new[] { dict["RunAtLoad"], dict["KeepAlive"] }.Select(e => e.Name.LocalName));
        Assert.Equal("/var/log/boxcar/engined.log", dict["StandardErrorPath"].Value);
        Assert.True(int.Parse(dict["ExitTimeOut"].Value) > 45, "launchd must wait out the engine's 45 s stop");

        // Task Scheduler XML uses a default namespace, so Value looks names up in the root's
        // namespace; Single fails if a name is absent or repeated.
        var task = XDocument.Parse(WindowsEngineService.BuildTaskXml(@"C:\Program Files\BoxCar\BoxCar.Engined.exe", @"PC\alice"));
        string Value(string name) => task.Descendants(task.Root!.Name.Namespace + name).Single().Value;
        Assert.Equal("true", Value("BootTrigger"));
        Assert.Equal((@"PC\alice", "Password"), (Value("UserId"), Value("LogonType")));
        Assert.Equal((@"C:\Program Files\BoxCar\BoxCar.Engined.exe", "run --system"), (Value("Command"), Value("Arguments")));
        // PT0S is the ISO 8601 zero duration, which Task Scheduler reads as no execution time
        // limit.
        Assert.Equal("PT0S", Value("ExecutionTimeLimit"));
    }

    [Fact]
    public async Task Engined_on_linux_hints_at_run_and_gives_usage_and_option_errors_their_codes()
    {
        // The exit codes are 3 for run on Linux, 2 for help and 1 for an unknown option; the
        // output joins stdout and stderr.
        var (code, output) = await Engined("run");
        Assert.Equal(3, code);
        Assert.Contains("on Linux the engine is the system dockerd", output);
        Assert.Equal(2, (await Engined("help")).Code);
        (code, output) = await Engined("status --bogus");
        Assert.Equal(1, code);
        Assert.Contains("unknown option '--bogus'", output);
    }

    [Fact]
    public async Task Setup_helper_logs_that_its_steps_are_windows_only_and_fails_without_steps()
    {
        var log = Path.GetTempFileName();
        // With only the hvsock step asked for, off Windows the helper exits 1 and logs the reason;
        // the second call leaves out --steps entirely.
        Assert.Equal(1, (await Engined($"--install --steps hvsock --log {log}", program: "BoxCar.FirstRunSetup")).Code);
        Assert.Contains("Windows only", File.ReadAllText(log));
        Assert.Equal(1, (await Engined($"--install --log {log}", program: "BoxCar.FirstRunSetup")).Code);
    }

    [EngineFact]
    public async Task Engined_status_reports_registration_and_whether_the_system_engine_answers()
    {
        // status pings the fixed unix:///var/run/docker.sock, so a private mount namespace puts the
        // test engine's socket there; a systemctl stand-in first on PATH answers is-enabled.
        var bin = Directory.CreateTempSubdirectory("engined-bin").FullName;
        var systemctl = Path.Combine(bin, "systemctl");
        File.WriteAllText(systemctl, "#!/bin/sh\n[ \"$*\" = \"is-enabled docker.service\" ] && echo enabled\n");
        File.SetUnixFileMode(systemctl, (UnixFileMode)0b111_101_101);
        // The host URI is expected to be a unix socket URI, and its path is the socket file that
        // gets linked into the fresh /var/run.
        var socket = new Uri(EngineFactAttribute.Host!).AbsolutePath;

        // The symlink and PATH change exist only inside the unshared shell that then execs the
        // engined.
        var (code, output) = await Engined("status", $"ln -s {socket} /var/run/docker.sock && PATH={bin}:$PATH");
        Assert.Equal(0, code);
        // With the unit enabled and the socket linked, status exits 0 and prints exactly these
        // three lines.
        Assert.Equal(["service:  installed", "endpoint: unix:///var/run/docker.sock", "engine:   answering"], output.Trim().Split('\n'));

        File.WriteAllText(systemctl, "#!/bin/sh\necho disabled; exit 1\n");
        (code, output) = await Engined("status", $"PATH={bin}:$PATH");
        Assert.Equal(1, code);
        Assert.Contains("service:  not installed", output);
        Assert.Contains("engine:   not answering", output);
    }

    [Fact]
    public void Mac_checker_describes_engine_cli_and_rosetta()
    {
        var bundled = MacPrerequisiteChecker.Describe(new MacEngineFacts(true, true, true, RosettaInstalled: false), null,
            SocketReachability.Missing, cliBundled: true, cliLinked: false, cliOnPath: false);
        // The first item is satisfied and the other two are missing, yet nothing blocks; of the
        // missing items, only the CLI is offered for install.
        Assert.Equal([Satisfied, Missing, Missing], bundled.Items.Select(i => i.State));
        Assert.False(bundled.IsBlocked);
        Assert.Equal([MacPrerequisiteChecker.DockerCliId], bundled.Installable.Select(i => i.Id));

        // A service this account may not use blocks, naming the command that admits it.
        var refused = MacPrerequisiteChecker.Describe(new MacEngineFacts(false, true, true, ServiceAttached: true), null,
            SocketReachability.PermissionDenied, false, false, true);
        Assert.Equal(Missing, refused.Items[0].State);
        Assert.Contains("BoxCar.Engined install --user", refused.Items[0].Detail);
        Assert.True(refused.IsBlocked);

        // A stopped Colima BoxCar can start only warns; a host that cannot run BoxCar's engine says why.
        var colima = new DockerEndpoint(new Uri("unix:///Users/a/.colima/default/docker.sock"), "Colima");
        // A detected Colima endpoint that refuses connections turns the first item into a
        // Recommended one, so the report does not block.
        var stopped = MacPrerequisiteChecker.Describe(new MacEngineFacts(false, false, false), colima, SocketReachability.Refused, false, false, true);
        Assert.Equal((PrerequisiteImportance.Recommended, false), (stopped.Items[0].Importance, stopped.IsBlocked));
        var none = MacPrerequisiteChecker.Describe(new MacEngineFacts(true, false, false), null, SocketReachability.Missing, false, false, true);
        Assert.Contains("needs macOS 13", none.Items[0].Detail);
        Assert.True(none.IsBlocked);
    }

    [Fact]
    public void Windows_checker_describes_what_wsl_exe_says()
    {
        var image = Path.GetTempFileName();
        // ParseVersion reads the version text of wsl.exe, and Interpret combines that result with
        // a second command result.
        var modern = WslCli.Interpret(WslCli.ParseVersion("WSL version: 2.5.7.0\r\nKernel version: 6.6.87.2-1\r\n"), new(0, "Default Version: 2", false));
        // With a pending reboot, the fourth item is Blocked for an image path that does not exist;
        // in the last case, given the real temp file, it is Satisfied. Only the hv socket
        // registration is offered for install.
        var report = WindowsPrerequisiteChecker.Describe(modern, rebootPending: true, helperAvailable: true, hvSockRegistered: false, "/gone/rootfs.tar.gz");
        Assert.Equal([Satisfied, Satisfied, Missing, Blocked], report.Items.Select(i => i.State));
        Assert.Equal("WSL 2.5.7.0 is installed", report.Items[0].Detail);
        Assert.Equal([WindowsPrerequisiteChecker.HvSockId], report.Installable.Select(i => i.Id));

        // Features enabled but Windows not yet restarted: only a restart helps.
        var off = WslCli.Interpret(null, new(1, "The Windows Subsystem for Linux optional component is not enabled.", false));
        Assert.Equal((false, WslFault.OptionalComponentMissing), (off.Usable, off.Fault));
        // With the optional component missing and a reboot pending, the report asks for a restart.
        Assert.True(WindowsPrerequisiteChecker.Describe(off, true, true, true, image).RestartPending);

        var kernel = WslCli.Interpret(null, new(1, "WSL 2 requires an update to its kernel component: https://aka.ms/wsl2kernel", false));
        // Without the setup helper the kernel item can't install itself and names wsl --update for
        // the user to run.
        var item = WindowsPrerequisiteChecker.Describe(kernel, false, helperAvailable: false, true, image).Items[0];
        Assert.Equal(("wsl --update", false), (item.ManualCommand, item.CanInstall));
        Assert.Contains("setup helper is missing", item.Detail);

        // The in-box WSL with no distro yet still runs BoxCar's own; only the runtime update is suggested.
        var inbox = WslCli.Interpret(null, new(-1, "Windows Subsystem for Linux has no installed distributions.", false));
        // A -1 result whose message says there are no distributions still counts as usable WSL;
        // only the second item is Missing.
        Assert.Equal([Satisfied, Missing, Satisfied, Satisfied], WindowsPrerequisiteChecker.Describe(inbox, false, true, true, image).Items.Select(i => i.State));
    }

    [Fact]
    public void Wslconfig_gets_cpu_and_memory_in_its_wsl2_section_and_keeps_the_rest()
    {
        // An empty file gains a new [wsl2] section that holds both keys.
        Assert.Equal("[wsl2]\nprocessors=4\nmemory=8192MB\n", WslEngineHost.WithResources("", 4, 8192));
        // Keys match regardless of case and spacing: Memory = 2GB is replaced in place as
        // memory=8192MB, swap is kept, the absent processors is appended before [x], and
        // processors under [user] is left alone.
        Assert.Equal("[user]\nprocessors=9\n[wsl2]\nmemory=8192MB\nswap=0\nprocessors=4\n[x]\n",
            WslEngineHost.WithResources("[user]\nprocessors=9\n[wsl2]\nMemory = 2GB\nswap=0\n[x]\n", 4, 8192));
    }

    /// <summary>Runs the engined; with <paramref name="setup"/>, in a private mount namespace with a fresh /var/run.</summary>
    private static async Task<(int Code, string Output)> Engined(string args, string? setup = null, string program = "BoxCar.Engined")
    {
        var dll = Path.Combine(AppContext.BaseDirectory, program + ".dll");
        // Without setup the args are split on spaces and passed straight to dotnet. With setup, sh
        // runs under unshare -m, mounts a tmpfs over /var/run, runs the setup and then execs
        // dotnet, so the exit code is the program's own.
        string[] argv = setup is null
            ? ["dotnet", dll, .. args.Split(' ')]
            : ["unshare", "-m", "sh", "-c", $"mount -t tmpfs tmpfs /var/run && {setup} && exec dotnet '{dll}' {args}"];
        using var process = Process.Start(new ProcessStartInfo(argv[0], argv[1..]) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Both streams are drained at the same time before waiting for exit, so a full stderr pipe
        // can't stall the child while stdout is being read.
        var output = await Task.WhenAll(process.StandardOutput.ReadToEndAsync(), process.StandardError.ReadToEndAsync());
        await process.WaitForExitAsync();
        // stdout comes first in the joined output, then stderr.
        return (process.ExitCode, string.Concat(output));
    }

    private static async Task<(uint Id, int Op, int Length)> ReadFrame(Stream guest)
    {
        var header = new byte[9];
        await guest.ReadExactlyAsync(header);
        // The length sits big-endian at offset 5, after the 4-byte id and the op byte.
        var length = (int)BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(5));
        // The payload is read and discarded so that the next call starts at a frame boundary.
        await guest.ReadExactlyAsync(new byte[length]);
        return (BinaryPrimitives.ReadUInt32BigEndian(header), header[4], length);
    }

    private static async Task SendFrame(Stream guest, uint id, byte op, string text)
    {
        // ASCII gives one byte per character, so text.Length is both the payload size and the
        // length field.
        var frame = new byte[9 + text.Length];
        BinaryPrimitives.WriteUInt32BigEndian(frame, id);
        frame[4] = op;
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(5), (uint)text.Length);
        Encoding.ASCII.GetBytes(text, frame.AsSpan(9));
        await guest.WriteAsync(frame);
        // The flush pushes the frame through the pipe so the transport's reader receives it.
        await guest.FlushAsync();
    }
}
