namespace BoxCar.Core;

/// <summary>
/// The disk and socket layout of BoxCar's own engine: <see cref="User"/> for the engine the app
/// runs for one account, <see cref="Machine"/> for the system service. Reading a layout touches
/// nothing on disk; <see cref="EnsureCreated"/> does.
/// </summary>
public sealed record EngineLayout
{
    public enum Os { Windows, MacOS, Linux, Mac = MacOS }

    public EngineScope Scope { get; private init; }
    public bool IsSystem => Scope == EngineScope.System;
    public string DataRoot { get; private init; } = "";
    public string VmDir => Path.Combine(DataRoot, "vm");
    public string LogsDir => Path.Combine(DataRoot, "logs");
    public string SocketDir { get; private init; } = "";
    public string DockerSocketPath => Path.Combine(SocketDir, "docker.sock");
    /// <summary>JSON {installedAtUtc, account, endpoint}, written by the service install.</summary>
    public string ServiceMarkerFile => Path.Combine(DataRoot, "service.json");
    public Uri DockerHost { get; private init; } = null!;

    public static Os CurrentOs() =>
        OperatingSystem.IsWindows() ? Os.Windows : OperatingSystem.IsMacOS() ? Os.MacOS : Os.Linux;

    public static EngineLayout User
    {
        get
        {
            var sockets = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".boxcar");
            return new EngineLayout
            {
                Scope = EngineScope.User,
                DataRoot = AppPaths.Root,
                SocketDir = sockets,
                DockerHost = CurrentOs() == Os.Windows
                    ? new Uri("npipe://./pipe/boxcar")
                    : new Uri("unix://" + Path.Combine(sockets, "docker.sock")),
            };
        }
    }

    public static EngineLayout Machine => CurrentOs() switch
    {
        Os.Windows => new EngineLayout
        {
            Scope = EngineScope.System,
            DataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BoxCar", "Engine"),
            SocketDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BoxCar", "Engine"),
            DockerHost = new Uri("npipe://./pipe/boxcar-engine"),
        },
        Os.MacOS => new EngineLayout
        {
            Scope = EngineScope.System,
            DataRoot = "/Library/Application Support/BoxCar/Engine",
            SocketDir = "/var/run/boxcar",
            DockerHost = new Uri("unix:///var/run/boxcar/docker.sock"),
        },
        // Linux has no BoxCar service: the system engine is the distribution's dockerd.
        _ => new EngineLayout
        {
            Scope = EngineScope.System,
            DataRoot = "/var/lib/boxcar",
            SocketDir = "/var/run",
            DockerHost = new Uri("unix:///var/run/docker.sock"),
        },
    };

    /// <summary>True once the engine service's install marker is in place.</summary>
    public static bool IsSystemServiceInstalled() => File.Exists(Machine.ServiceMarkerFile);

    public void EnsureCreated()
    {
        Directory.CreateDirectory(DataRoot);
        Directory.CreateDirectory(VmDir);
        Directory.CreateDirectory(LogsDir);
    }
}
