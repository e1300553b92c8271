using System.Text.RegularExpressions;

using YamlDotNet.RepresentationModel;

namespace BoxCar.Core.Compose;

/// <summary>
/// Finds the build files in a repository so the deployment editor can show what's there and
/// bind services to repos. It reads files; it doesn't parse Dockerfiles into a
/// typed AST or decide why a build failed.
/// </summary>
/// <remarks>
/// Walks the repo depth-limited, pruning the bulky directories
/// (<c>node_modules</c>, <c>bin</c>, <c>obj</c>, <c>vendor</c>, …) and stopping at per-kind
/// caps. Reparse points are never followed.
/// </remarks>
public static class RepoBuildFileScanner
{
    const int MaxDepth = 8;
    const int MaxFilesPerKind = 200;

    // Bigger than this and it isn't a build file worth reading.
    const long MaxComposeBytes = 1 << 20;

    // The bulk of a real repo, and never where a build file belongs.
    static readonly HashSet<string> SkippedDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        "node_modules", "bin", "obj", "dist", "build", "out", "target", "vendor",
        "packages", "venv", "__pycache__", "coverage", "TestResults",
    };

    // `Dockerfile`, `Dockerfile.dev`, `Containerfile` / `Containerfile.dev`, and the fused
    // form the variants ship under, `app.Dockerfile`. The suffix is a flavour, not a stage
    // name — see DockerfileEntry.
    static readonly Regex DockerfileVariant = new(
        @"^(?:(?:dockerfile|containerfile)(?:\.(?<suffix>[\w.-]+))?|(?<prefix>[\w.-]+)\.(?:dockerfile|containerfile))$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // `compose.yml`, `docker-compose.yaml`, the override files compose layers on, and a
    // prefixed form such as `app.compose.yml`.
    static readonly Regex ComposeName = new(
       @"^(?:[\w.-]+\.)?(?:docker-)?compose(?:\.[\w.-]+)?\.ya?ml$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Multiline lets ^ and $ match at each line. Only a FROM with an AS clause yields a stage, and
    /// leading flags are skipped. For example, "FROM --platform=x node AS build" gives "build".
    /// </summary>
    static readonly Regex StageLine = new(
        @"^\s*FROM\s+(?:--\S+\s+)*\S+\s+AS\s+(?<stage>[\w.-]+)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matched against the suffix or prefix, so `Dockerfile.dockerignore` is rejected even though
    /// the pattern accepts it.
    /// </summary>
    static readonly HashSet<string> NotVariants = new(StringComparer.OrdinalIgnoreCase) { "dockerignore" };

    /// <summary>
    /// Skipping reparse points keeps symlinks and junctions from leading the walk outside the repo
    /// or into a cycle.
    /// </summary>
    static readonly EnumerationOptions OneLevel = new()
    {
        IgnoreInaccessible = true,
        RecurseSubdirectories = false,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };

    /// <summary>
    /// Scans the checkout at <paramref name="repoRoot"/>, or returns <see cref="RepoBuildFiles.Empty"/>
    /// when there is none. Individual unreadable directories are skipped rather than failing the
    /// whole scan — this is read-only and best-effort.
    /// </summary>
    /// <param name="repoRoot">Absolute path to the repo working directory.</param>
    public static RepoBuildFiles Scan(string repoRoot)
    {
        if (!Directory.Exists(repoRoot))
        {
            return RepoBuildFiles.Empty;
        }

        string root = Path.GetFullPath(repoRoot);
        // The trailing separator is trimmed first, because GetFileName of a path ending in one is
        // empty. For example, "/src/repo/" gives "repo".
        string repoName = Path.GetFileName(root.TrimEnd(Path.DirectorySeparatorChar));

        List<DockerfileEntry> dockerfiles = new();
        List<ComposeFileEntry> composeFiles = new();
        Walk(root, root, 0, repoName, dockerfiles, composeFiles);

        // Grouped by project, the plain Dockerfile ahead of its variants, then by variant and path.
        List<DockerfileEntry> ordered = [];
        // The 0/1 key sorts a null Environment (the plain Dockerfile) ahead of every named variant
        // within a project, before the variants are ordered by name.
        ordered.AddRange(dockerfiles.OrderBy(d => d.Project, StringComparer.OrdinalIgnoreCase)
            .ThenBy(d => d.Environment is null ? 0 : 1)
            .ThenBy(d => d.Environment, StringComparer.OrdinalIgnoreCase)
            .ThenBy(d => d.RelativePath, StringComparer.Ordinal));

        IReadOnlyList<DockerfileEntry> dockerfileItems = [.. ordered];

        List<ComposeFileEntry> composeOrdered = [];
        composeOrdered.AddRange(composeFiles.OrderBy(c => c.RelativePath, StringComparer.OrdinalIgnoreCase));

        IReadOnlyList<ComposeFileEntry> composeItems = [.. composeOrdered];

        return new RepoBuildFiles(dockerfileItems, composeItems);
    }

    static void Walk(
        string root,
        string dir,
        int depth,
        string repoName,
        List<DockerfileEntry> dockerfiles,
        List<ComposeFileEntry> composeFiles)
    {
        // Listed up front, so a directory that can't be read is skipped rather than
        // failing the whole scan.
        List<string> files;
        List<string> directories;
        try
        {
            // ToList forces both listings inside the try, so errors raised during enumeration are
            // caught here rather than in the loops below.
            files = Directory.EnumerateFiles(dir, "*", OneLevel).ToList();
            directories = Directory.EnumerateDirectories(dir, "*", OneLevel).ToList();
        }
        catch (IOException)
        {
            return;
        }
        catch (UnauthorizedAccessException)
        {
            return;
        }

        foreach (string file in files)
        {
            string name = Path.GetFileName(file);
            // The Dockerfile check runs first, so a name matching both patterns is listed only as
            // a Dockerfile. Each cap is tested before the file is read, so nothing is opened for a
            // kind that is already full.
            if (dockerfiles.Count < MaxFilesPerKind && ReadDockerfile(root, file, name, repoName) is { } dockerfile)
            {
                dockerfiles.Add(dockerfile);
            }
            else if (composeFiles.Count < MaxFilesPerKind && ComposeName.IsMatch(name))
            {
                composeFiles.Add(ReadCompose(root, file));
            }
        }

        // Files at MaxDepth are still read; only the descent stops there. The root is depth 0, so
        // directories up to eight levels below it are scanned.
        if (depth >= MaxDepth)
        {
            return;
        }

        foreach (string childOrder in directories)
        {
            string child = Path.GetFileName(childOrder);
            if (SkippedDirs.Contains(child))
            {
                continue;
            }

            // Hidden directories are tool state — except .devcontainer, which may hold
            // compose files.
            if (!child.StartsWith('.') || child.Equals(".devcontainer", StringComparison.OrdinalIgnoreCase))
            {
                Walk(root, childOrder, depth + 1, repoName, dockerfiles, composeFiles);
            }
        }
    }

    // The stage list is only a hint, so an enormous Dockerfile is listed without stages
    // rather than read for its sake — and `Dockerfile.dockerignore` is not a variant.
    internal static DockerfileEntry? ReadDockerfile(string root, string file, string name, string repoName)
    {
        Match match = DockerfileVariant.Match(name);
        if (!match.Success)
        {
            return null;
        }

        // The suffix comes from whichever form matched and becomes the entry's Environment:
        // `Dockerfile.dev` gives "dev", `app.Dockerfile` gives "app", and a plain `Dockerfile`
        // gives null.
        string? suffix = match.Groups["suffix"].Success ? match.Groups["suffix"].Value : match.Groups["prefix"].Success ? match.Groups["prefix"].Value : null;
        if (suffix is not null && NotVariants.Contains(suffix))
        {
            return null;
        }

        string directory = Path.GetRelativePath(root, Path.GetDirectoryName(file)!);
        // The project is the name of the directory holding the file, so `services/api/Dockerfile`
        // gives "api". A file at the root takes the repo name instead, because the relative
        // directory there is ".".
        string project = directory is "." ? repoName : Path.GetFileName(directory);

        IReadOnlyList<string> stages = Array.Empty<string>();

        try
        {
            if (new FileInfo(file).Length <= MaxComposeBytes)
            {
                stages = [.. StageLine.Matches(File.ReadAllText(file)).Select(m => m.Groups["stage"].Value)];
            }
        }

        // The name is the entry; being unable to read the contents shouldn't hide
        // a build file the deployment can still point a service at.
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        return new DockerfileEntry(project, suffix, Relative(root, file), stages);
    }

    // A compose file that can't be read says which file failed and why, and leaves the
    // rest of the list standing. YamlDotNet's exceptions name a position along with the
    // problem, hence first-line only.
    internal static ComposeFileEntry ReadCompose(string root, string file)
    {
        string relative = Relative(root, file);
        try
        {
            // The limit is 1 << 20 = 1,048,576 bytes. The same limit decides whether a
            // Dockerfile's stages are read.
            return new FileInfo(file).Length > MaxComposeBytes
                ? new ComposeFileEntry(relative, Array.Empty<ComposeServiceEntry>(), "Too large to read (over 1 MB).")
                : new ComposeFileEntry(relative, ParseServices(File.ReadAllText(file)), null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or YamlDotNet.Core.YamlException or InvalidOperationException)
        {
            return new ComposeFileEntry(relative, Array.Empty<ComposeServiceEntry>(), "Couldn't read it as compose YAML: " + FirstLine(ex.Message));
        }
    }

    // The services part of a compose file, and nothing else: each service's name, image
    // and build context.
    internal static IReadOnlyList<ComposeServiceEntry> ParseServices(string yaml)
    {
        YamlStream stream = new();
        stream.Load(new StringReader(yaml));

        // Only the first YAML document is looked at. Empty text has no documents and yields no
        // services, as does a file without a `services` mapping.
        if (stream.Documents.Count == 0 || stream.Documents[0].RootNode is not YamlMappingNode root
            || !root.Children.TryGetValue(new YamlScalarNode("services"), out YamlNode? services)
            || services is not YamlMappingNode mapping)
        {
            return Array.Empty<ComposeServiceEntry>();
        }

        List<ComposeServiceEntry> entries = [];
        foreach ((YamlNode key, YamlNode value) in mapping.Children)
        {
            // Keys that are not scalars, or are empty, are skipped, so the Name passed below is
            // never null or empty.
            if (key is not YamlScalarNode keyScalar || string.IsNullOrEmpty(keyScalar.Value))
            {
                continue;
            }

            string? image = null;
            string? context = null;
            if (value is YamlMappingNode definition)
            {
                image = Scalar(definition, "image");
                if (definition.Children.TryGetValue(new YamlScalarNode("build"), out YamlNode? build))
                {
                    // `build: ./app` and `build: { context: ./app, dockerfile: … }`
                    context = build switch
                    {
                        YamlScalarNode shorthand => shorthand.Value,
                        YamlMappingNode long_ => Scalar(long_, "context") ?? ".",
                        _ => null,
                    };
                }
            }

            entries.Add(new ComposeServiceEntry(keyScalar.Value!, image, context));
        }

        return entries;
    }

    static string? Scalar(YamlMappingNode node, string key)
    {
        // An empty scalar, such as `image:` with no value, counts as absent and gives null.
        return node.Children.TryGetValue(new YamlScalarNode(key), out YamlNode? value)
            && value is YamlScalarNode scalar && !string.IsNullOrEmpty(scalar.Value)
                ? scalar.Value
                : null;
    }

    /// <summary>
    /// Separators are normalised to '/', so the same file produces the same path on every platform
    /// and sorts consistently.
    /// </summary>
    static string Relative(string root, string file) => Path.GetRelativePath(root, file).Replace(Path.DirectorySeparatorChar, '/');

    /// <summary>
    /// Trim also removes a '\r' left over when the message uses CRLF line breaks.
    /// </summary>
    static string FirstLine(string message) => message.Split('\n')[0].Trim();
}
