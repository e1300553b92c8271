/*
 * Turns engine error text containing "exec format error" into advice about a CPU architecture
 * mismatch, or null when the text does not match.
 */
namespace BoxCar.Core;

/// <summary>Explains "exec format error" failures caused by an image built for another CPU architecture.</summary>
public static class ExecFormatAdvice
{
    public const string Marker = "exec format error";

    public static bool Matches(string? text) =>
        text is not null && text.Contains(Marker, StringComparison.OrdinalIgnoreCase);

    public static string? For(string? text, string? rosettaInstallCommand)
    {
        if (!Matches(text))
        {
            return null;
        }
        // Without a Rosetta install command the advice stays generic. With one, the command is
        // quoted in backticks in the message.
        if (string.IsNullOrEmpty(rosettaInstallCommand))
        {
            return "This image is built for a different CPU architecture than the engine runs. "
                + "Use an image built for this machine's architecture, or a tag that has one.";
        }
        return "This image is built for Intel (linux/amd64), and this Mac has no Rosetta to run it with. "
            + "Install it with `" + rosettaInstallCommand + "`, restart the engine, then start the container again.";
    }
}
