/*
 * Adds `web serve`, which turns its parsed options into WebServerOptions and rejects invalid
 * combinations through Validate. Otherwise it hands those options, ctx.Headless, the output
 * writers and the cancellation token to WebServerHost.RunAsync, whose task becomes the command's
 * result.
 */
using System.CommandLine;
using BoxCar.Web;

namespace BoxCar.Cli.Commands;

/// <summary>Browser mode: the same host the desktop app uses, served over HTTP.</summary>
internal static class WebCommands
{
    public static void AddTo(RootCommand root, CliContext ctx)
    {
        var web = new Command("web", "BoxCar in a browser, served from this machine.");
        web.Subcommands.Add(Serve(ctx));
        root.Subcommands.Add(web);
    }

    private static Command Serve(CliContext ctx)
    {
        var command = new Command("serve",
            "Serve the web UI until Ctrl+C. Listens on localhost only unless told otherwise; reach it from another machine over `ssh -L`. Prints a sign-in link carrying this launch's token.");

        var port = new Option<int>("--port", "-p") { Description = "Port to listen on.", DefaultValueFactory = _ => 7341 };
        var listen = new Option<string>("--listen") { Description = "Address to bind. Anything but loopback needs --tls-cert and --tls-key.", DefaultValueFactory = _ => "127.0.0.1" };
        var cert = new Option<string?>("--tls-cert") { Description = "PEM certificate to serve HTTPS with." };
        var key = new Option<string?>("--tls-key") { Description = "PEM private key for --tls-cert." };

        command.Options.Add(port);
        command.Options.Add(listen);
        command.Options.Add(cert);
        command.Options.Add(key);

        command.SetAction((r, ct) => CliApp.Guard(ctx, () =>
        {
            var options = new WebServerOptions
            {
                Port = r.GetValue(port),
                Listen = r.GetValue(listen) ?? "127.0.0.1",
                TlsCertPath = r.GetValue(cert),
                TlsKeyPath = r.GetValue(key),
            };

            // Validate returns null when the options are acceptable, otherwise a message that is
            // printed to stderr with exit code 1 before any server starts.
            var invalid = options.Validate();
            if (invalid is not null)
            {
                ctx.Err.WriteLine(invalid);
                return Task.FromResult(1);
            }

            // The server task is returned unawaited, so the command lasts as long as that task
            // does.
            return WebServerHost.RunAsync(options, ctx.Headless, ctx.Out, ctx.Err, ct);
        }));

        return command;
    }
}
