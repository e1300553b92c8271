/*
 * Starts the browser mode's web server in process through WebServerHost.Build and drives it over
 * HTTP. The nested Server starts the app on an OS-chosen port, exposes the sign-in token and the
 * cookie built from it, and sends requests with or without that cookie. Most tests use
 * MockDockerBackend to check sign-in, container grouping, stop and start, 404 replies and log
 * streaming. The engine test uses the docker CLI to create, inspect and remove a real container
 * around its API calls.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using BoxCar.Core;
using BoxCar.Core.Backends;
using BoxCar.Web;
using Microsoft.AspNetCore.Builder;

namespace BoxCar.Tests;

/// <summary>The browser mode's server through WebServerHost.Build on a free loopback port.</summary>
public class WebTests
{
    private sealed class Server(WebApplication app, WebServerOptions options) : IAsyncDisposable
    {
        /// <summary>
        /// Redirects are not followed, so the sign-in redirect and its Set-Cookie stay visible.
        /// Cookies are not stored, so a request is signed in only when SendAsync adds the header.
        /// The base address is read in the constructor, which runs after StartAsync, so it holds
        /// the address actually bound.
        /// </summary>
        public readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        {
            BaseAddress = new Uri(app.Urls.First()),
        };
        /// <summary>
        /// Read from the same options object that was passed to Build.
        /// </summary>
        public string Token => options.Token;
        public string Cookie => $"{TokenAuthPolicy.CookieName}={Token}";

        public static async Task<Server> StartAsync(IDockerBackend backend)
        {
            // Port 0 lets the operating system pick a free port.
            var options = new WebServerOptions { Port = 0 };
            var app = WebServerHost.Build(options, new WebEngine(backend, "test", "Mock", true));
            await app.StartAsync();
            return new Server(app, options);
        }

        /// <summary>
        /// The signedIn flag alone decides whether the Cookie header is sent.
        /// </summary>
        public Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, bool signedIn = true)
        {
            var request = new HttpRequestMessage(method, path);
            if (signedIn) request.Headers.Add("Cookie", Cookie);
            return Http.SendAsync(request);
        }

        public async Task<JsonElement> JsonAsync(HttpMethod method, string path, HttpStatusCode expected = HttpStatusCode.OK)
        {
            // The status is asserted before the body is parsed, so an unexpected status fails here
            // even when the body is valid JSON.
            using var response = await SendAsync(method, path);
            Assert.Equal(expected, response.StatusCode);
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        }

        public async ValueTask DisposeAsync()
        {
            // Disposes the HttpClient first, then stops and disposes the app.
            Http.Dispose();
            await app.DisposeAsync();
        }
    }

    /// <summary>
    /// Searches every group's containers for the name. FirstOrDefault on JsonElement gives a
    /// default element of kind Undefined when nothing matches, and the Object check turns that into
    /// null.
    /// </summary>
    private static string? StateOf(JsonElement groups, string name) =>
        groups.EnumerateArray().SelectMany(g => g.GetProperty("containers").EnumerateArray())
            .FirstOrDefault(c => c.GetProperty("name").GetString() == name) is { ValueKind: JsonValueKind.Object } c
            ? c.GetProperty("state").GetString() : null;

    [Fact]
    public async Task Sign_in_link_sets_the_cookie_that_the_page_and_api_need()
    {
        await using var server = await Server.StartAsync(new MockDockerBackend());
        using var signIn = await server.SendAsync(HttpMethod.Get, $"/?token={server.Token}", signedIn: false);
        // The token link answers with a redirect whose Set-Cookie holds the same name=value pair
        // as Cookie and is marked httponly.
        Assert.Equal(HttpStatusCode.Redirect, signIn.StatusCode);
        Assert.Contains(signIn.Headers.GetValues("Set-Cookie"), c => c.StartsWith(server.Cookie + ";") && c.Contains("httponly"));

        using var wrong = await server.SendAsync(HttpMethod.Get, "/?token=wrong", signedIn: false);
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        Assert.Contains("token is not this server", await wrong.Content.ReadAsStringAsync());

        using var api = await server.SendAsync(HttpMethod.Get, "/api/containers", signedIn: false);
        Assert.Equal(HttpStatusCode.Unauthorized, api.StatusCode);
        // An API call without the cookie gets a JSON body with an error member, not the page's
        // text.
        Assert.Contains("\"error\"", await api.Content.ReadAsStringAsync());

        // Signed in, "/" serves the embedded page and its script.
        using var page = await server.SendAsync(HttpMethod.Get, "/");
        Assert.Contains("app.js", await page.Content.ReadAsStringAsync());
        using var script = await server.SendAsync(HttpMethod.Get, "/app.js");
        Assert.Equal(HttpStatusCode.OK, script.StatusCode);
    }

    [Fact]
    public async Task Containers_list_by_project_and_stop_start_by_name()
    {
        await using var server = await Server.StartAsync(new MockDockerBackend());

        var groups = await server.JsonAsync(HttpMethod.Get, "/api/containers");
        // Groups come in this order: Standalone first, then the project shop.
        Assert.Equal(["Standalone", "shop"], groups.EnumerateArray().Select(g => g.GetProperty("name").GetString()));
        Assert.Equal("Running", StateOf(groups, "shop-web-1"));

        var stopped = await server.JsonAsync(HttpMethod.Post, "/api/containers/shop-web-1/stop");
        Assert.Equal("a1b2c3d4e5f6a7b8", stopped.GetProperty("id").GetString());
        Assert.Equal("Exited", StateOf(await server.JsonAsync(HttpMethod.Get, "/api/containers"), "shop-web-1"));
        // "a1b2c3" is a prefix of the id returned by stop, so start also finds a container by a
        // short id.
        await server.JsonAsync(HttpMethod.Post, "/api/containers/a1b2c3/start");
        Assert.Equal("Running", StateOf(await server.JsonAsync(HttpMethod.Get, "/api/containers"), "shop-web-1"));
    }

    [Fact]
    public async Task Unknown_container_is_a_404_with_the_reason()
    {
        await using var server = await Server.StartAsync(new MockDockerBackend());
        // Stop, remove and logs each answer an unknown name with 404 and an error that quotes the
        // name.
        foreach (var (method, path) in new[] { (HttpMethod.Post, "/api/containers/nope/stop"), (HttpMethod.Delete, "/api/containers/nope"),
                     (HttpMethod.Get, "/api/containers/nope/logs") })
        {
            var error = await server.JsonAsync(method, path, HttpStatusCode.NotFound);
            Assert.Contains("'nope'", error.GetProperty("error").GetString());
        }
    }

    [Fact]
    public async Task Logs_stream_one_json_line_each_with_ansi_colours_as_segments()
    {
        await using var server = await Server.StartAsync(new MockDockerBackend());
        // follow=false lets the response end, so the whole body can be read at once.
        using var response = await server.SendAsync(HttpMethod.Get, "/api/containers/shop-api-1/logs?follow=false");
        Assert.Equal("application/x-ndjson", response.Content.Headers.ContentType?.MediaType);
        var lines = (await response.Content.ReadAsStringAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => JsonDocument.Parse(l).RootElement).ToList();
        Assert.True(lines.Count > 10);
        Assert.Contains(lines, l => l.GetProperty("segments").EnumerateArray().Any(s =>
            s.GetProperty("text").GetString() == "ERROR" && s.GetProperty("color").GetString() == "red"));
        Assert.DoesNotContain(lines, l => l.GetRawText().Contains("\\u001b"));
    }

    [EngineFact]
    public async Task Real_engine_stop_start_and_the_engines_own_refusal()
    {
        var name = "boxcar-web-" + Guid.NewGuid().ToString("N")[..8];
        // The shell traps TERM and exits 0, so stop finishes at once instead of waiting out the
        // engine's stop timeout.
        Docker("run", "-d", "--name", name, "local/busybox:1", "/bin/sh", "-c", "trap 'exit 0' TERM; while true; do sleep 1; done");
        try
        {
            await using var server = await Server.StartAsync(new DockerDotNetBackend(new Uri(EngineFactAttribute.Host!)));
            await server.JsonAsync(HttpMethod.Post, $"/api/containers/{name}/stop");
            // docker inspect reads the state from the engine directly, not from the server's
            // reply.
            Assert.Equal("false", Docker("inspect", "-f", "{{.State.Running}}", name));
            await server.JsonAsync(HttpMethod.Post, $"/api/containers/{name}/start");
            Assert.Equal("true", Docker("inspect", "-f", "{{.State.Running}}", name));

            // The engine refuses to remove a running container; its 409 and reason come through.
            var refusal = await server.JsonAsync(HttpMethod.Delete, $"/api/containers/{name}", HttpStatusCode.Conflict);
            Assert.Contains("running container", refusal.GetProperty("error").GetString());
        }
        finally
        {
            // Runs even after a failed assertion, so the container is always removed.
            Docker("rm", "-f", name);
        }
    }

    private static string Docker(params string[] args)
    {
        // -H aims the CLI at the test engine. This helper returns the trimmed stdout and, unlike
        // the one in the MCP tests, does not check the exit code.
        using var docker = Process.Start(new ProcessStartInfo("docker", ["-H", EngineFactAttribute.Host!, .. args]) { RedirectStandardOutput = true })!;
        var output = docker.StandardOutput.ReadToEnd().Trim();
        docker.WaitForExit();
        return output;
    }
}
