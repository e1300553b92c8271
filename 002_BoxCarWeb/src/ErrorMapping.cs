using System.Net.Sockets;
using System.Text.Json;
using BoxCar.Core.Operations;
using Docker.DotNet;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BoxCar.Web;

/// <summary>
/// Turns what the files and the API throw into a JSON <c>{error}</c> reply, the same shape
/// WebAuthMiddleware refuses with. A reference that names no container (OperationException) is a
/// 404, a refusal the engine itself gives (a running container, an image in use) keeps the
/// engine's 4xx and its own words, an engine that can't be reached is a 503, anything else a 500. No stack trace
/// reaches the page; a 500 logs it instead.
/// </summary>
internal static class ErrorMapping
{
    public static async Task InvokeAsync(HttpContext http, RequestDelegate next)
    {
        try
        {
            await next(http);
        }
        catch (Exception) when (http.RequestAborted.IsCancellationRequested)
        {
            // The page went away mid-request, usually a stream it stopped reading. No one is left
            // to answer.
        }
        catch (Exception e) when (!http.Response.HasStarted)
        {
            // Once a stream has sent its first frame the status is gone; the exception then
            // propagates and Kestrel cuts the stream, which the page sees as its end.
            var (status, message) = e switch
            {
                OperationException => (StatusCodes.Status404NotFound, e.Message),
                DockerApiException api => ((int)api.StatusCode is >= 400 and < 500 ? (int)api.StatusCode : StatusCodes.Status500InternalServerError,
                    EngineMessage(api)),
                HttpRequestException or IOException or SocketException or TimeoutException =>
                    (StatusCodes.Status503ServiceUnavailable, $"The Docker engine is not reachable: {e.Message}"),
                _ => (StatusCodes.Status500InternalServerError, e.Message),
            };
            if (status == StatusCodes.Status500InternalServerError)
                http.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(ErrorMapping)).LogError(e, "{Path} failed", http.Request.Path);

            http.Response.StatusCode = status;
            await http.Response.WriteAsJsonAsync(new { error = message });
        }
    }

    /// <summary>
    /// The engine puts its reason in a <c>{"message": ...}</c> body; the exception's own message
    /// wraps that body in a status line.
    /// </summary>
    private static string EngineMessage(DockerApiException api)
    {
        try
        {
            return JsonDocument.Parse(api.ResponseBody).RootElement.GetProperty("message").GetString() ?? api.Message;
        }
        catch (Exception)
        {
            return api.Message;
        }
    }
}
