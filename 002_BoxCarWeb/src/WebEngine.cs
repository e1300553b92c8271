using BoxCar.Core;

namespace BoxCar.Web;

/// <summary>
/// The engine the web host serves: the backend it talks to, plus how it is described on the
/// page. Endpoint is a readable label ("mock engine", the endpoint URI, or "unknown"), not a URI.
/// </summary>
public sealed record WebEngine(IDockerBackend Backend, string Endpoint, string Kind, bool IsMock);
