using System.Net;
using Microsoft.AspNetCore.Http;

namespace BoxCar.Web;

/// <summary>
/// The shell's guard. Three checks:
///
///   - rebinding: the listener answers on loopback only, so another machine can't reach it,
///     but DNS rebinding can - a page on another site points its own name at 127.0.0.1 and
///     may then read the responses. The `Host` check is the defence against that.
///     Skipped when the server is not bound to loopback.
///
///   - cross-site: the page authenticates with the cookie. The cookie is SameSite=Strict,
///     but another site's page can still send a request - a simple cross-origin POST needs
///     no preflight - so it carries the browser's own `Origin` (and `Sec-Fetch-Site`) and we
///     refuse the ones that don't name this host. Bearer requests credential nothing
///     automatic, so they skip it - that keeps scripts usable.
///
///   - the link: a GET `?token=` has to match, or it's a 401 page instead of the app.
///
/// Kept off the routes - endpoint files each open-coding `if (!authorized)
/// return Results.Unauthorized()` is the shape that rots, and a minimal API can still expose
/// something the author forgot to gate.
/// </summary>
internal sealed class WebAuthMiddleware(RequestDelegate next, IWebAuthPolicy policy, WebServerOptions options)
{
    public async Task InvokeAsync(HttpContext http)
    {
        // The Host check runs before anything else, so a rebound name gets no sign-in page and no
        // cookie.
        if (options.IsLoopback)
            if (!IsLoopbackHost(http.Request.Host.Host))
            {
                await Refuse(http, StatusCodes.Status421MisdirectedRequest, "This server answers on localhost only.");
                return;
            }

        // Bearer callers skip the Origin check, but only by presenting the header. A wrong Bearer
        // value still fails at IsAuthenticated below.
        if (IsUnsafe(http.Request.Method) && TokenAuthPolicy.BearerToken(http.Request) is null && !IsSameOrigin(http.Request))
        {
            await Refuse(http, StatusCodes.Status403Forbidden, "Cross-origin request refused.");
            return;
        }

        // A true result means the response is already set: either a redirect, or a 401 that still
        // needs its page body.
        if (policy.TrySignIn(http))
        {
            if (http.Response.StatusCode == StatusCodes.Status401Unauthorized)
                await SignInPage(http, "That link's token is not this server's. Open the link `boxcar web serve` printed when it started.");
            return;
        }

        if (!policy.IsAuthenticated(http))
        {
            // API paths get JSON errors for fetch callers. Everything else gets the readable HTML
            // page.
            if (http.Request.Path.StartsWithSegments("/api"))
                await Refuse(http, StatusCodes.Status401Unauthorized, "Sign in with the link `boxcar web serve` printed.");
            else
                await SignInPage(http, "Open the link `boxcar web serve` printed when it started. It carries this launch's token.");

            return;
        }

        await next(http);
    }

    /// <summary>
    /// IPv6 hosts arrive bracketed, e.g. `[::1]`, so the brackets are trimmed before parsing.
    /// </summary>
    internal static bool IsLoopbackHost(string host) =>
        host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
        (IPAddress.TryParse(host.Trim('[', ']'), out var ip) && IPAddress.IsLoopback(ip));

    private static bool IsUnsafe(string method) =>
        !HttpMethods.IsGet(method) && !HttpMethods.IsHead(method) && !HttpMethods.IsOptions(method);

    /// <summary>
    /// Only unsafe methods are checked: an `<img>` or navigation legitimately comes from
    /// another origin, and the cookie is SameSite=Strict.
    /// </summary>
    private static bool IsSameOrigin(HttpRequest request)
    {
        var origin = request.Headers.Origin.ToString();
        // Non-browser clients send neither header and pass here. Their request still has to
        // authenticate afterwards.
        if (origin.Length == 0)
            // No `Origin`: only browsers send `Sec-Fetch-Site`, so a missing one or a
            // same-origin / user-initiated one passes.
            return request.Headers["Sec-Fetch-Site"].ToString() is "" or "same-origin" or "none";

        return Uri.TryCreate(origin, UriKind.Absolute, out var uri) &&
            uri.Scheme == request.Scheme &&
            string.Equals(uri.Authority, request.Host.Value, StringComparison.OrdinalIgnoreCase);
    }

    private static Task Refuse(HttpContext http, int status, string message)
    {
        http.Response.StatusCode = status;
        return http.Response.WriteAsJsonAsync(new { error = message });
    }

    private static Task SignInPage(HttpContext http, string message)
    {
        http.Response.StatusCode = StatusCodes.Status401Unauthorized;
        http.Response.ContentType = "text/html; charset=utf-8";
        // The page loads nothing and allows only inline styles, and it can't be framed by another
        // site.
        http.Response.Headers.ContentSecurityPolicy = "default-src 'none'; style-src 'unsafe-inline'; frame-ancestors 'none'";

        var html = "<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><title>BoxCar</title>\r\n" +
            "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\r\n" +
            "<style>body{margin:0;min-height:100vh;display:grid;place-items:center;background:#0a0a0f;color:#e8e8ed;font:15px/1.6 system-ui,sans-serif}\r\n" +
            "main{max-width:460px;padding:24px}h1{font-size:1.2rem;margin:0 0 8px}p{color:#8888a0;margin:0}</style></head>\r\n" +
            $"<body><main><h1>BoxCar needs this launch's link</h1><p>{WebUtility.HtmlEncode(message)}</p></main></body></html>";
        return http.Response.WriteAsync(html);
    }
}
