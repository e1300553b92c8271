using BoxCar.Engine.Windows.Prerequisites;

// The elevated setup helper. WindowsPrerequisiteChecker starts it as
// `--install --steps <ids, comma-separated> --log <file>`, tails the log while it runs and reads
// its exit code.
if (args is not ["--install", "--steps", var steps, "--log", var logPath])
{
    Console.Error.WriteLine("usage: BoxCar.FirstRunSetup --install --steps <ids, comma-separated> --log <file>");
    return WindowsSetupSteps.ExitFailed;
}

// Each line is written through at once, and the file stays open to the checker's reads.
using var log = new StreamWriter(new FileStream(logPath, FileMode.Append, FileAccess.Write,
    FileShare.ReadWrite | FileShare.Delete)) { AutoFlush = true };
if (OperatingSystem.IsWindows() && !Environment.IsPrivilegedProcess)
{
    log.WriteLine("Setup is not running as administrator; nothing was changed.");
    return WindowsSetupSteps.ExitAccessDenied;
}

var outcome = await WindowsSetupSteps.RunAsync(steps.Split(',', StringSplitOptions.RemoveEmptyEntries), new LogLines(log));
log.WriteLine(outcome.Summary);
// A restart owed is reported even beside a failed step, as RunAsync marks it.
return outcome.RestartRequired ? WindowsSetupSteps.ExitRebootRequired
    : outcome.Success ? WindowsSetupSteps.ExitSuccess
    : WindowsSetupSteps.ExitFailed;

sealed class LogLines(StreamWriter log) : IProgress<string>
{
    public void Report(string line) => log.WriteLine(line);
}
