using System.Xml.Linq;

namespace BoxCar.Engine.Windows;

/// <summary>
/// The machine-wide engine on Windows: a Task Scheduler task that runs <c>BoxCar.Engined run
/// --system</c> at boot as a named account (WSL distros belong to an account, so a service
/// under LocalSystem could not run one), serving the engine pipe to a local group.
/// </summary>
public static class WindowsEngineService
{
    /// <summary>The local group whose members may use the engine's pipe.</summary>
    public const string Group = "boxcar";

    public const string TaskName = "BoxCar Engine";

    private static readonly XNamespace Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    /// <summary>
    /// The task definition schtasks /create /xml reads: a boot trigger, the account logged on
    /// with its stored password (so nobody needs to be signed in), no time limit, and restarts
    /// after a crash. Written to disk as UTF-16, as its declaration says.
    /// </summary>
    public static string BuildTaskXml(string enginedPath, string account)
    {
        var task = new XElement(Ns + "Task", new XAttribute("version", "1.2"),
            new XElement(Ns + "RegistrationInfo",
                new XElement(Ns + "Description", "Runs the BoxCar engine whether or not anyone is signed in.")),
            new XElement(Ns + "Triggers",
                new XElement(Ns + "BootTrigger", new XElement(Ns + "Enabled", "true"))),
            new XElement(Ns + "Principals",
                new XElement(Ns + "Principal", new XAttribute("id", "Engine"),
                    new XElement(Ns + "UserId", account),
                    new XElement(Ns + "LogonType", "Password"),
                    new XElement(Ns + "RunLevel", "LeastPrivilege"))),
            new XElement(Ns + "Settings",
                new XElement(Ns + "MultipleInstancesPolicy", "IgnoreNew"),
                new XElement(Ns + "DisallowStartIfOnBatteries", "false"),
                new XElement(Ns + "StopIfGoingOnBatteries", "false"),
                // PT0S: no limit; the default of three days would stop the engine.
                new XElement(Ns + "ExecutionTimeLimit", "PT0S"),
                new XElement(Ns + "RestartOnFailure",
                    new XElement(Ns + "Interval", "PT1M"),
                    new XElement(Ns + "Count", "3")),
                new XElement(Ns + "StartWhenAvailable", "true"),
                new XElement(Ns + "Enabled", "true")),
            new XElement(Ns + "Actions", new XAttribute("Context", "Engine"),
                new XElement(Ns + "Exec",
                    new XElement(Ns + "Command", enginedPath),
                    new XElement(Ns + "Arguments", "run --system"))));
        return "<?xml version=\"1.0\" encoding=\"UTF-16\"?>" + Environment.NewLine + task;
    }
}
