namespace BoxCar.Core;

// One discovered Engine endpoint: where the daemon listens, what product lives
// behind it, and whether it answered a live probe.
public sealed record DiscoveredEngine(DockerEndpoint Endpoint, EngineProduct Product, bool IsLive)
{
    /// <summary>
    /// Derived on each read from Product, so it always matches the record's current product.
    /// </summary>
    public string ProductName => EngineProducts.DisplayName(Product);
}
