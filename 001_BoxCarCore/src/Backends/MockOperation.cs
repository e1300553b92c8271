namespace BoxCar.Core.Backends;

/// <summary>An operation the mock backend recorded instead of performing it.</summary>
public readonly record struct MockOperation(string Name, string? Subject = null);
