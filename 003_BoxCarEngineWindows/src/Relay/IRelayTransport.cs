namespace BoxCar.Engine.Windows.Relay;

/// <summary>
/// A byte stream to the Docker engine.
///
/// This layer discovers nothing. It carries bytes to a socket and reports whether that worked;
/// a failure is for the caller to act on.
/// </summary>
public interface IRelayTransport : IDisposable
{
    /// <summary>Prefixed onto a failure message caused by this transport.</summary>
    string Name { get; }

    /// <summary>
    /// Opens a byte stream to the engine. Throws on failure, with a message identifying this
    /// transport.
    /// </summary>
    Task<RelayDuplexStream> ConnectAsync(CancellationToken ct);
}
