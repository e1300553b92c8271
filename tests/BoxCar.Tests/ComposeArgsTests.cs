using BoxCar.Core.Compose;

namespace BoxCar.Tests;

public class ComposeArgsTests
{
    private static readonly ComposeTarget Target = new("shop", "/src/shop", ["/src/shop/compose.yaml"], ["web", "db"], "/src/shop");

    [Theory]
    [InlineData(ComposeAction.Up, true, "up -d --build --wait web")]
    [InlineData(ComposeAction.RebuildService, false, "up -d --build --force-recreate --no-deps web")]
    [InlineData(ComposeAction.Restart, false, "restart web")]
    [InlineData(ComposeAction.Down, false, "down")]
    public void Each_action_runs_its_compose_verb_against_the_project(ComposeAction action, bool build, string verb)
    {
        Assert.Equal(
            "compose --ansi never --progress plain --project-name shop --project-directory /src/shop -f /src/shop/compose.yaml " + verb,
            string.Join(' ', ComposeArgs.Build(Target, action, ["web"], build)));
    }

    [Fact]
    public void Up_file_lets_compose_name_the_project_from_its_folder()
    {
        Assert.Equal(
            "compose --ansi never --progress plain --project-directory /r -f /r/compose.yaml up -d --wait",
            string.Join(' ', ComposeArgs.BuildUpFile("/r", "/r/compose.yaml", build: false)));
    }
}
