using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;

namespace BoxCar.Web
{
    /// <summary>
    /// How the server is to listen. Everything is decided before Kestrel starts, so the listener is never rebound and a
    /// malformed configuration fails at the command line rather than after the engine has been attached.
    /// </summary>
    public sealed record WebServerOptions
    {
        /// <summary>Where to listen when the command line says nothing.</summary>
        public const int DefaultPort = 7341;

        /// <summary>An IP literal or <c>localhost</c>. Binding to <c>0.0.0.0</c> exposes every interface on the machine,
        /// which is rarely what is wanted when the only user is one SSH forward away.</summary>
        public string Listen { get; init; } = "127.0.0.1";

        /// <summary>
        /// Port 0 passes validation and lets Kestrel pick any free port. BoundPort then reports the
        /// real one.
        /// </summary>
        public int Port { get; init; } = DefaultPort;

        /// <summary>PEM certificate and private key. Without both only a loopback address is accepted, since the token authenticates what happens
        /// to the Docker API and is the one thing that must not cross a network in the clear.</summary>
        public string? TlsCertPath { get; init; }
        public string? TlsKeyPath { get; init; }

        /// <summary>What a signer-in proves they know.</summary>
        public string Token { get; init; } = NewToken();

        /// <summary>
        /// This depends only on the certificate path. Validate makes sure the key path is set
        /// whenever the certificate path is.
        /// </summary>
        public bool UseTls => TlsCertPath != null;

        /// <summary>32 random bytes, url-safe.</summary>
        public static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

        /// <summary>The address Kestrel is told to bind, or null for an address it will not take.</summary>
        public IPAddress? ListenAddress =>
            Listen == "localhost" ? IPAddress.Loopback
          : IPAddress.TryParse(Listen, out var address) ? address
          : null;

        /// <summary>
        /// An unparseable Listen has no address and so never counts as loopback.
        /// </summary>
        public bool IsLoopback => ListenAddress is IPAddress a && IPAddress.IsLoopback(a);

        /// <summary>What is wrong with this configuration, or null when it is sound.</summary>
        public string? Validate()
        {
            // This check comes first because the loopback and TLS checks below depend on a parsed
            // address.
            if (ListenAddress == null)
                return $"--listen takes an IP address (127.0.0.1, ::1, 0.0.0.0, or one of this machine's addresses), not '{Listen}'.";

            if (Port is < 0 or > 65535)
                return $"--port must be between 1 and 65535, not {Port}.";

            // This is true when exactly one of the two paths is given.
            if ((TlsCertPath == null) != (TlsKeyPath == null))
                return "--tls-cert and --tls-key go together: a PEM certificate and its private key.";

            if (TlsCertPath != null && !File.Exists(TlsCertPath))
                return $"No certificate at '{TlsCertPath}'.";
            if (TlsKeyPath != null && !File.Exists(TlsKeyPath))
                return $"No private key at '{TlsKeyPath}'.";

            // This comes last, so both paths are already known to exist when TLS is in use. A
            // non-loopback bind without TLS is refused outright.
            if (!IsLoopback && !UseTls)
                return $"Listening beyond this machine needs TLS (--tls-cert and --tls-key). Anything that can reach this " +
                       $"server controls Docker, which is root on this box. Without a certificate, keep the default " +
                       $"loopback address and reach it over SSH: ssh -L {Port}:localhost:{Port} <this-host>.";

            return null;
        }
    }
}
