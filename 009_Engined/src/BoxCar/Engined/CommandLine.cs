namespace BoxCar.Engined;

/// <summary>One subcommand's value-taking options and boolean flags (spec §D3).</summary>
internal sealed class CommandLine
{
    /// <summary>
    /// Options are checked against the same sets for every subcommand, so any subcommand accepts
    /// all four without complaint.
    /// </summary>
    private static readonly HashSet<string> Flags = ["--system", "--purge"];

    private static readonly HashSet<string> Valued = ["--user", "--account"];

    private readonly HashSet<string> _flags = [];

    private readonly Dictionary<string, string> _values = [];

    /// <summary>Whether <paramref name="flag"/> (`--system`, `--purge`) was given.</summary>
    public bool Has(string flag) => _flags.Contains(flag);

    /// <summary>The value of a value-taking option (`--user`, `--account`), if given.</summary>
    public string? Get(string option) => _values.GetValueOrDefault(option);

    /// <summary>Tokenise a subcommand's arguments into flags and their values.</summary>
    /// <exception cref="ArgumentException">An option the subcommand does not take, or a value-taking option left without its value.</exception>
    public static CommandLine Parse(IEnumerable<string> args)
    {
        var options = new CommandLine();
        using var tokens = args.GetEnumerator();
        while (tokens.MoveNext())
        {
            var token = tokens.Current;
            // A value-taking option consumes the next token as its value, even if that token looks
            // like an option; "--user --purge" sets the user to "--purge".
            if (Valued.Contains(token))
            {
                if (!tokens.MoveNext())
                    throw new ArgumentException(token + " needs a value");
                // A repeated option keeps its last value rather than failing.
                options._values[token] = tokens.Current;
            }
            else if (Flags.Contains(token))
            {
                options._flags.Add(token);
            }
            else
            {
                // The hint lists every known option sorted, e.g. "--account, --purge, --system,
                // --user".
                throw new ArgumentException($"unknown option '{token}' (options: {string.Join(", ", Flags.Concat(Valued).Order())})");
            }
        }
        return options;
    }
}
