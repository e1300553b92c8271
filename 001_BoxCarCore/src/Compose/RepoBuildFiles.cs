namespace BoxCar.Core.Compose;

/// <summary>
/// One service in a compose file, as far as the editor needs to see it.
/// <see cref="Image"/> is what the deployment will *pull* — or, alongside a
/// <see cref="BuildContext"/>, the image it tags locally. Doesn't validate any of it.
/// </summary>
public sealed record ComposeServiceEntry(string Name, string? Image, string? BuildContext);

/// <summary>
/// A compose file found in the repo: where it is and the services it declares.
/// <see cref="Error"/> is set instead when the file (or its YAML) couldn't be read.
/// </summary>
public sealed record ComposeFileEntry(string RelativePath, IReadOnlyList<ComposeServiceEntry> Services, string? Error);

/// <summary>
/// Result of scanning a repository for build files. <see cref="Empty"/> covers a repo with
/// none.
/// </summary>
public sealed record RepoBuildFiles(IReadOnlyList<DockerfileEntry> Dockerfiles, IReadOnlyList<ComposeFileEntry> ComposeFiles)
{
    /// <summary>A repo with no build files at all.</summary>
    public static RepoBuildFiles Empty { get; } = new(Array.Empty<DockerfileEntry>(), Array.Empty<ComposeFileEntry>());
}
