using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;

namespace BoxCar.Web;

/// <summary>
/// Single-token auth: the `boxcar_web` value cookie, or - for whatever is driving it - a
/// `Bearer` header.
///
/// Clicking the launch link primes a first-party cookie and redirects, so the URL stops
/// carrying the token: no nav bar, no Referer. The cookie is `HttpOnly` - the page and its
/// fetches carry it on their own; nothing reads it back - and `SameSite=Strict`, so another
/// site's page can't make the browser send it. The caller's listener is loopback-only and
/// rebinding is checked separately.
/// </summary>
public sealed class TokenAuthPolicy(string token) : IWebAuthPolicy
{
    public const string CookieName = "boxcar_web";

    private readonly byte[] _token = Encoding.UTF8.GetBytes(token);

    public bool IsAuthenticated(HttpContext http) =>
        Matches(http.Request.Cookies[CookieName]) || Matches(BearerToken(http.Request));

    public bool TrySignIn(HttpContext http)
    {
        var request = http.Request;
        // Only a GET carrying `token` counts as a sign-in attempt. Returning false leaves the
        // request to the normal cookie or Bearer check.
        if (!HttpMethods.IsGet(request.Method) || !request.Query.TryGetValue("token", out var offered))
            return false;

        // A wrong token still returns true, meaning "handled". The middleware reads the 401 status
        // to show the sign-in page instead of the app.
        if (!Matches(offered.ToString()))
        {
            http.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return true;
        }

        // The cookie holds the token itself, so IsAuthenticated compares it the same way as a
        // Bearer value.
        http.Response.Cookies.Append(CookieName, Encoding.UTF8.GetString(_token), new CookieOptions
        {
            HttpOnly = true,
            SameSite = SameSiteMode.Strict,
            Secure = request.IsHttps,
            Path = "/",
            IsEssential = true,
        });

        // The redirect keeps every other query pair and drops only `token`, e.g. `/x?token=..&a=1`
        // becomes `/x?a=1`.
        var to = new QueryBuilder(request.Query.Where(q => q.Key != "token")).ToQueryString();
        http.Response.Redirect($"{request.PathBase}{request.Path}{to}");
        return true;
    }

    internal static string? BearerToken(HttpRequest request)
    {
        var authorization = request.Headers.Authorization.ToString();
        // "Bearer " is 7 characters, so the slice starts right after the space. Scheme case is
        // ignored.
        return authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? authorization[7..].Trim()
            : null;
    }

    /// <summary>
    /// Empty or missing values never match. FixedTimeEquals also returns false when the lengths
    /// differ.
    /// </summary>
    private bool Matches(string? offered) =>
        offered is { Length: > 0 } &&
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(offered), _token);
}
