using Microsoft.AspNetCore.Http;

namespace BoxCar.Web
{
    /// <summary>
    /// The web server's authentication seam.
    /// </summary>
    public interface IWebAuthPolicy
    {
        /// <summary>True when the request carries whatever this policy demands of one.</summary>
        bool IsAuthenticated(HttpContext http);

        /// <summary>
        /// Attempts to sign <paramref name="http"/>'s request in. Returns false when the request does not carry what this
        /// policy asks of a signer-in.
        /// </summary>
        bool TrySignIn(HttpContext http);
    }
}
