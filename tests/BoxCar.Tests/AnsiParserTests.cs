using BoxCar.Core;

namespace BoxCar.Tests;

public class AnsiParserTests
{
    [Fact]
    public void Parse_splits_on_sgr_codes_and_strip_drops_every_escape()
    {
        // The 256-colour code 46 becomes #00ff00, and the title (OSC) and erase-line codes leave
        // no text.
        const string line = "\x1b[1;31mERROR\x1b[0m upstream \x1b[38;5;46mok\x1b[39m \x1b]0;title\u0007done\x1b[2K";

        Assert.Equal(
            [new("ERROR", "red", true), new(" upstream "), new("ok", "#00ff00"), new(" "), new("done")],
            AnsiParser.Parse(line));
        Assert.Equal("ERROR upstream ok done", AnsiParser.Strip(line));
    }
}
