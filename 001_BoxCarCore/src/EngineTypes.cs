/*
 * Declares seven small enums: container file kind, engine kind, product and scope, health-check
 * result, health tone and prune target. Every member has an explicit integer value.
 */
namespace BoxCar.Core;

public enum ContainerFileKind
{
    File = 0,
    Directory = 1,
    Symlink = 2,
    Other = 3,
}

public enum EngineKind
{
    Mock = 0,
    Service = 1,
    Bundled = 2,
    External = 3,
}

public enum EngineProduct
{
    OrbStack = 0,
    Colima = 1,
    DockerDesktop = 2,
    RancherDesktop = 3,
    Podman = 4,
    SystemDockerd = 5,
    Unknown = 6,
}

public enum EngineScope
{
    User = 0,
    System = 1,
}

public enum HealthCheck
{
    /// <summary>
    /// None is the zero value, so a default HealthCheck means no health check.
    /// </summary>
    None = 0,
    Starting = 1,
    Healthy = 2,
    Unhealthy = 3,
}

public enum HealthTone
{
    Idle = 0,
    Success = 1,
    Warning = 2,
    Danger = 3,
}

public enum PruneKind
{
    Images = 0,
    Volumes = 1,
    Networks = 2,
}
