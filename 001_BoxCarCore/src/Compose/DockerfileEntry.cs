/*
 * Immutable record of project, environment, relative path and stage names.
 */
namespace BoxCar.Core.Compose;

public sealed record DockerfileEntry(
    string Project,
    string Environment,
    string RelativePath,
    IReadOnlyList<string> Stages);
