/*
 * Adds a config command with list, get, set and path subcommands to the root command. Setting keys
 * come from reflection over the public readable-and-writable properties of UserSettings, and KeyOf
 * turns each name into kebab-case. Find accepts either form of a key. List and get reload the
 * settings on each run and print JSON with raw values, or text through Format. Set resolves the
 * key, converts the text with Parse, checks engine sizing and engine choice, then writes through
 * ctx.Settings.Update and reports a failed save as an error.
 */
using System.CommandLine;
using System.Globalization;
using System.Reflection;
using System.Text;
using BoxCar.Core;
using BoxCar.Core.Operations;

namespace BoxCar.Cli.Commands;

/// <summary>
/// Reading and changing the settings BoxCar itself reads. Keys are the <c>UserSettings</c> property names in
/// kebab-case (<c>mcp-verify-tools</c>), discovered by reflection so a new setting needs no
/// CLI change to be reachable.
/// </summary>
internal static class ConfigCommands
{
    public static void AddTo(RootCommand root, CliContext ctx)
    {
        // The description embeds AppPaths.SettingsFile as it stands when the command tree is
        // built.
        var config = new Command("config",
            $"Read and change BoxCar's settings ({AppPaths.SettingsFile}). Changes are picked up by a running app and MCP server without a restart.");
        config.Subcommands.Add(List(ctx));
        config.Subcommands.Add(Get(ctx));
        config.Subcommands.Add(Set(ctx));
        config.Subcommands.Add(Path(ctx));
        root.Subcommands.Add(config);
    }

    /// <summary>The readable and writable properties of <c>UserSettings</c>, ordered by name.</summary>
    internal static IReadOnlyList<PropertyInfo> Keys { get; } =
        typeof(UserSettings).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite)
            .OrderBy(p => p.Name, StringComparer.Ordinal)
            .ToList();

    internal static string KeyOf(PropertyInfo p)
    {
        // ExitOnReconcileFailure → exit-on-reconcile-failure: every capital after the first starts a new word.
        var sb = new StringBuilder();
        var name = p.Name;
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            // The sb.Length check keeps a leading capital from getting a hyphen. Consecutive
            // capitals each start a word, so "McpURL" becomes "mcp-u-r-l". Digits and lowercase
            // letters pass through unchanged.
            if (char.IsUpper(c) && sb.Length > 0)
            {
                sb.Append('-');
            }

            sb.Append(char.ToLowerInvariant(c));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Both comparisons ignore case, so "mcp-verify-tools", "MCP-VERIFY-TOOLS" and "McpVerifyTools"
    /// all resolve to the same property. KeyOf is recomputed on each comparison. An unknown key
    /// throws and lists every known kebab key.
    /// </summary>
    private static PropertyInfo Find(string key) =>
        Keys.FirstOrDefault(p => string.Equals(KeyOf(p), key, StringComparison.OrdinalIgnoreCase)
                                 || string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase))
        ?? throw new OperationException(
            $"Unknown setting '{key}'. Known keys: {string.Join(", ", Keys.Select(KeyOf))}.");

    /// <summary>
    /// Null prints as an empty string. A double uses the invariant culture, so 0.5 prints as "0.5"
    /// and never "0,5". A string is not an IEnumerable&lt;string&gt;, so it falls to the last arm.
    /// String lists are joined with bare commas, the same form Parse splits.
    /// </summary>
    internal static string Format(object? value) => value switch
    {
        null => "",
        bool b => b ? "true" : "false",
        double d => d.ToString(CultureInfo.InvariantCulture),
        IEnumerable<string> many => string.Join(",", many),
        _ => value.ToString() ?? "",
    };

    /// <summary>
    /// Turns a command-line value into the property's type: booleans, whole numbers, numbers,
    /// strings and comma-separated string lists. Any other type cannot be set from the command line.
    /// </summary>
    internal static object Parse(PropertyInfo p, string raw)
    {
        var type = p.PropertyType;
        if (type == typeof(bool))
        {
            // Matching ignores case, so "YES" or "On" give true. Anything outside the eight listed
            // words is rejected.
            return raw.ToLowerInvariant() switch
            {
                "true" or "on" or "yes" or "1" => true,
                "false" or "off" or "no" or "0" => false,
                _ => throw new OperationException($"'{raw}' is not a boolean (true/false)."),
            };
        }

        if (type == typeof(int))
        {
            // Integer style allows surrounding whitespace and a leading sign but no thousands
            // separators. A value beyond int's range fails TryParse and gives the same error.
            return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)
                ? i
                : throw new OperationException($"'{raw}' is not a whole number.");
        }

        if (type == typeof(double))
        {
            // Float style accepts a decimal point and an exponent, so "1e3" parses as 1000.
            return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
                ? d
                : throw new OperationException($"'{raw}' is not a number.");
        }

        if (type == typeof(string))
        {
            return raw;
        }

        if (type == typeof(List<string>))
        {
            // Only exactly List<string> is handled. " a, ,b " becomes ["a","b"], and an empty
            // value clears the list.
            return raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }

        // Any other property type, such as an enum, ends here.
        throw new OperationException($"'{KeyOf(p)}' cannot be set from the command line.");
    }

    private static Command List(CliContext ctx)
    {
        var list = new Command("list", "Every setting and its current value.");
        list.SetAction((_, _) => CliApp.Guard(ctx, () =>
        {
            var settings = ctx.Settings.Reload();
            if (ctx.Json)
            {
                // JSON keeps each value's own type (bool, number, list) under its kebab key. The
                // text table goes through Format instead.
                Output.WriteJson(ctx.Out,
                    Keys.ToDictionary(KeyOf, p => p.GetValue(settings)));
                return Task.CompletedTask;
            }

            Output.WriteTable(ctx.Out, new[] { "KEY", "VALUE" },
                Keys.Select(p => (IReadOnlyList<string>)new[] { KeyOf(p), Format(p.GetValue(settings)) }).ToList());
            return Task.CompletedTask;
        }));
        return list;
    }

    private static Command Get(CliContext ctx)
    {
        var cmd = new Command("get", "Print one setting.");
        var key = new Argument<string>("key") { Description = "Setting name, e.g. mcp-verify-tools." };
        cmd.Arguments.Add(key);
        cmd.SetAction((r, _) => CliApp.Guard(ctx, () =>
        {
            // An unknown key throws before the settings are reloaded.
            var p = Find(r.GetRequiredValue(key));
            var value = p.GetValue(ctx.Settings.Reload());
            if (ctx.Json)
            {
                Output.WriteJson(ctx.Out, new Dictionary<string, object?> { [KeyOf(p)] = value });
            }
            else
            {
                ctx.Out.WriteLine(Format(value));
            }

            return Task.CompletedTask;
        }));
        return cmd;
    }

    private static Command Set(CliContext ctx)
    {
        var cmd = new Command("set",
            "Change one setting. Booleans take true/false, lists are comma-separated; engine sizing "
            + "(engine-cpus, engine-memory-mb, engine-disk-gb) takes 0 for automatic and applies on the "
            + "next engine start; engine-choice takes bundled, auto or an endpoint (unix://…, npipe://…, "
            + "tcp://…) and applies when BoxCar next starts.");
        var key = new Argument<string>("key") { Description = "Setting name, e.g. mcp-verify-tools." };
        var value = new Argument<string>("value") { Description = "The new value." };
        cmd.Arguments.Add(key);
        cmd.Arguments.Add(value);
        cmd.SetAction((r, _) => CliApp.Guard(ctx, () =>
        {
            var p = Find(r.GetRequiredValue(key));
            var parsed = Parse(p, r.GetRequiredValue(value));
            // Only int values of settings that EngineResources treats as resource sizes are
            // checked against the host. Validate returns null when the value is acceptable and a
            // message otherwise.
            if (parsed is int rs && EngineResources.IsResourceSetting(p.Name))
            {
                // Engine sizing must stay within what the host can give.
                var why = EngineResources.Validate(p.Name, rs, HostCapacity.Current);
                if (why != null)
                {
                    throw new OperationException(why);
                }
            }

            if (p.Name == nameof(UserSettings.EngineChoice))
            {
                // The trimmed choice is validated before it is stored.
                parsed = ((string)parsed).Trim();
                var why = EngineSelection.Validate((string)parsed);
                if (why != null)
                {
                    throw new OperationException(why);
                }
            }

            // The callback changes the settings inside Update. EngineChoice and
            // UseBundledMacEngine go through EngineSelection.Apply, not a direct SetValue.
            var saved = ctx.Settings.Update(s =>
            {
                if (p.Name == nameof(UserSettings.EngineChoice))
                {
                    EngineSelection.Apply(s, (string)parsed!);
                }
                else if (p.Name == nameof(UserSettings.UseBundledMacEngine))
                {
                    // The legacy two-state setting maps onto the same engine choice.
                    EngineSelection.Apply(s, (bool)parsed! ? "bundled" : "auto");
                }
                else
                {
                    p.SetValue(s, parsed);
                }
            });
            // A false result means the write failed. The message shows the innermost exception
            // from LastSaveError, or nothing after the colon if none was recorded.
            if (!saved)
            {
                throw new OperationException(
                    $"Could not write {ctx.Settings.FilePath}: {ctx.Settings.LastSaveError?.GetBaseException().Message}");
            }

            // The output echoes the parsed value rather than re-reading the file. For
            // UseBundledMacEngine it shows the bool that was given, even though Apply stored an
            // engine choice.
            if (ctx.Json)
            {
                Output.WriteJson(ctx.Out, new Dictionary<string, object?> { [KeyOf(p)] = parsed });
            }
            else
            {
                ctx.Out.WriteLine($"{KeyOf(p)} = {Format(parsed)}");
            }

            return Task.CompletedTask;
        }));
        return cmd;
    }

    private static Command Path(CliContext ctx)
    {
        var cmd = new Command("path", "Where the settings file lives (relocatable with BOXCAR_DATA_DIR).");
        // The action only prints the path and does not run inside CliApp.Guard.
        cmd.SetAction(_ => ctx.Out.WriteLine(AppPaths.SettingsFile));
        return cmd;
    }
}
