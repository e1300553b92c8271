namespace BoxCar.Core.Secrets;

/// <summary>Where BoxCar keeps secrets (provider keys, service passwords), by key.</summary>
public interface ISecretStore
{
    /// <summary>Names the store in UI text: "keeps it in the {Description}".</summary>
    string Description { get; }

    Task<string?> GetAsync(string key, CancellationToken ct = default);

    Task SetAsync(string key, string value, CancellationToken ct = default);

    Task DeleteAsync(string key, CancellationToken ct = default);
}
