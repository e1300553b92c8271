/*
 * Takes the first argument as the command, defaulting to "help", parses the remaining arguments
 * into options, and dispatches to the engine daemon or the service installer, returning that
 * command's exit code. An exception from parsing or from a command is printed with an "engined:"
 * prefix and yields exit code 1.
 */
using BoxCar.Engined;

// The BoxCar engine's supervisor service (§D3).
var command = args.Length > 0 ? args[0] : "help";

try
{
    // Options are parsed before the command is matched, so an unknown option exits with 1 even
    // when the command is also unknown.
    var options = CommandLine.Parse(args.Skip(1));

    // "help" and any unrecognised command fall through to Usage; run chooses the machine layout
    // only when --system is present.
    return command switch
    {
        "run" => await EngineDaemon.RunAsync(options.Has("--system") ? BoxCar.Core.EngineLayout.Machine : BoxCar.Core.EngineLayout.User),
        "install" => await ServiceInstaller.InstallAsync(options),
        "uninstall" => await ServiceInstaller.UninstallAsync(options),
        "status" => await ServiceInstaller.StatusAsync(),
        _ => Usage(),
    };
}
catch (Exception ex)
{
    Console.Error.WriteLine("engined: " + ex.Message);
    return 1;
}

// Exit code 2 marks a usage error, apart from 1 for a failed command and 3 for `run` on Linux.
static int Usage()
{
    Console.Error.WriteLine(
        """
        usage: BoxCar.Engined <command>
          run [--system]                       run the engine in the foreground (--system: machine-wide layout)
          install [--user NAME] [--account A]  install the engine service (root / administrator)
                                               --user:    who may use the engine (default: the invoking user)
                                               --account: Windows account the engine runs as (default: you)
          uninstall [--purge]                  remove the service; --purge also deletes the engine's disks
          status                               is the service installed, and does the engine answer?
        """);
    return 2;
}
