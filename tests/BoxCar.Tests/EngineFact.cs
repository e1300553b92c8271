namespace BoxCar.Tests;

/// <summary>A test against the real Docker engine that tests/run.sh starts; skipped where none runs.</summary>
public sealed class EngineFactAttribute : FactAttribute
{
    public static string? Host => Environment.GetEnvironmentVariable("BOXCAR_DOCKER_HOST");

    public EngineFactAttribute()
    {
        if (Host is null) Skip = "no Docker engine here (BOXCAR_DOCKER_HOST is unset)";
    }
}
