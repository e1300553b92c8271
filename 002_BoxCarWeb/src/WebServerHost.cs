using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using BoxCar.Core.Backends;
using BoxCar.Core.Operations;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BoxCar.Web
{
    /// <summary>
    /// The Kestrel host and its pipeline.
    /// </summary>
    public static class WebServerHost
    {
        const string ContentSecurityPolicy =
            "default-src 'self'; img-src 'self' data:; object-src 'none'; base-uri 'none'; " +
            "form-action 'self'; frame-ancestors 'none'";

        /// <summary>
        /// Loads a PEM certificate and its key. On Windows the pair is re-loaded through PKCS#12 before it is handed to
        /// Kestrel; everywhere else the pair can be handed straight over.
        /// </summary>
        internal static X509Certificate2 LoadPemPair(string certPath, string keyPath)
        {
            var pair = X509Certificate2.CreateFromPemFile(certPath, keyPath);
            if (!OperatingSystem.IsWindows()) return pair;

            // The PEM-built pair keeps its private key only in memory, and Windows TLS will not
            // use such a key. Round-tripping through a PFX export gives a certificate whose key it
            // accepts. The intermediate pair is disposed once the copy exists.
            using (pair)
                return X509CertificateLoader.LoadPkcs12(pair.Export(X509ContentType.Pfx), password: null);
        }

        /// <summary>
        /// The whole server, started and wired but not yet listening.
        /// </summary>
        public static WebApplication Build(WebServerOptions options, WebEngine engine, IWebAuthPolicy? policy = null)
        {
            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
            {
                ApplicationName = typeof(WebServerHost).Assembly.GetName().Name,
                ContentRootPath = AppContext.BaseDirectory,
            });

            builder.Logging.ClearProviders();
            builder.Logging.AddSimpleConsole(o => o.SingleLine = true);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);

            builder.WebHost.ConfigureKestrel(kestrel =>
            {
                kestrel.Listen(options.ListenAddress, options.Port, listen =>
                {
                    if (options.UseTls)
                        listen.UseHttps(LoadPemPair(options.TlsCertPath!, options.TlsKeyPath!));
                });
            });

            builder.Services.ConfigureHttpJsonOptions(o =>
            {
                foreach (var converter in WebApi.Json.Converters)
                    o.SerializerOptions.Converters.Add(converter);
            });

            builder.Services.AddSingleton(options);
            builder.Services.AddSingleton(engine);
            builder.Services.AddSingleton(new EngineOperations(engine.Backend));
            builder.Services.AddSingleton(policy ?? new TokenAuthPolicy(options.Token));

            var app = builder.Build();

            // Order matters here. Headers runs first, so every response, including error mappings
            // and authentication rejections, carries the security headers.
            app.Use(Headers);
            // Error mapping wraps authentication, static files and the API, so exceptions from all
            // of them are mapped.
            app.Use(ErrorMapping.InvokeAsync);
            // Authentication sits before the files and the API, so nothing below it is served to a
            // request the policy rejects.
            app.UseMiddleware<WebAuthMiddleware>();

            var files = new ManifestEmbeddedFileProvider(typeof(WebServerHost).Assembly, "wwwroot");
            // Default files must come before static files. It rewrites "/" to the default page,
            // and static files then serves that page.
            app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = files });
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = files,
                OnPrepareResponse = c => c.Context.Response.Headers.CacheControl = "no-cache",
            });

            WebApi.Map(app);
            return app;

            Task Headers(HttpContext http, RequestDelegate next)
            {
                // No CSP hash to maintain: anything that looks scriptable in a log, a title or an image URL arrives
                // here as data and is exactly what this blocks.
                var headers = http.Response.Headers;
                headers.ContentSecurityPolicy = ContentSecurityPolicy;
                headers.XContentTypeOptions = "nosniff";
                headers.XFrameOptions = "DENY";
                headers["Referrer-Policy"] = "no-referrer";
                return next(http);
            }
        }

        /// <summary>
        /// Serves until <paramref name="ct"/> cancels, then shuts down cleanly. Returns the process exit code.
        /// </summary>
        public static async Task<int> RunAsync(WebServerOptions options, HeadlessBackend headless, TextWriter output, TextWriter error, CancellationToken ct)
        {
            if (options.Validate() is { } problem)
            {
                error.WriteLine(problem);
                return 1;
            }

            // A mock engine has no endpoint, so it gets a readable label instead. A real engine
            // with no endpoint shows as "unknown".
            var engine = new WebEngine(headless.Backend, headless.IsMock ? "mock engine" : headless.Endpoint?.Uri.ToString() ?? "unknown",
                headless.Kind.ToString(), headless.IsMock);
            var app = Build(options, engine);

            try
            {
                // Only start-up failures are caught here. A port that is already taken surfaces as
                // an IOException and becomes exit code 1 rather than a crash.
                try
                {
                    await app.StartAsync(ct).ConfigureAwait(false);
                }
                catch (IOException e)
                {
                    error.WriteLine($"Cannot listen on {options.Listen}:{options.Port}: {e.Message}");
                    error.WriteLine("Pick another port with --port.");
                    return 1;
                }

                // Links are printed after StartAsync, because only then is the bound port known.
                foreach (var link in SignInLinks(app, options))
                    output.WriteLine(link);
                if (options.IsLoopback)
                    output.WriteLine($"From another machine: ssh -L {BoundPort(app, options)}:localhost:{BoundPort(app, options)} <user>@{Environment.MachineName}, then open the link there.");
                output.WriteLine($"Engine: {engine.Endpoint}. Ctrl+C stops the server.");
                output.Flush();

                // Cancelling ct ends the wait by throwing. That is the normal way out, so it is
                // swallowed.
                try { await app.WaitForShutdownAsync(ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { }

                // StopAsync gets a fresh token, because ct is usually already cancelled here and
                // would cut the graceful stop short.
                await app.StopAsync(CancellationToken.None).ConfigureAwait(false);
                return 0;
            }
            finally
            {
                // This runs on every exit path, including the early return when the port is taken.
                await app.DisposeAsync();
            }
        }

        /// <summary>
        /// The port Kestrel actually got. Differs from the request when that asked for port 0 (any free port), which is
        /// what the tests do.
        /// </summary>
        internal static int BoundPort(WebApplication app, WebServerOptions options)
        {
            var address = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
                .Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault();

            return address != null && Uri.TryCreate(address.Replace("[::]", "localhost").Replace("0.0.0.0", "localhost"),
                    UriKind.Absolute, out var uri)
                ? uri.Port
                : options.Port;
        }

        /// <summary>
        /// The links a signer-in clicks, with the token in the query string.
        /// For a server bound to every interface there is no single right host to print, so the machine name is a guess
        /// the reader can correct; loopback answers the moment the SSH forward is up.
        /// </summary>
        internal static IEnumerable<string> SignInLinks(WebApplication app, WebServerOptions options)
        {
            var scheme = options.UseTls ? "https" : "http";
            // For loopback, print localhost. For a wildcard bind, print the machine name. For an
            // IPv6 literal, add brackets, so "2001:db8::5" becomes "[2001:db8::5]".
            var host = options.IsLoopback
              ? "localhost"
              : options.ListenAddress.Equals(IPAddress.Any) || options.ListenAddress.Equals(IPAddress.IPv6Any)
              ? Environment.MachineName
              : options.Listen.Contains(':') ? $"[{options.Listen}]" : options.Listen;

            yield return $"BoxCar is serving at {scheme}://{host}:{BoundPort(app, options)}/?token={options.Token}";
        }

        /// <summary>
        /// The build's version, without any build-metadata suffix.
        /// </summary>
        public static string Version { get; } =
            typeof(WebServerHost).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            .Split('+')[0] ?? "dev";
    }
}
