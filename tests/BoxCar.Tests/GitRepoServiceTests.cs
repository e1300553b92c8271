using BoxCar.Core.Git;

namespace BoxCar.Tests;

public class GitRepoServiceTests
{
    [Fact]
    public async Task A_manual_repo_reports_its_branch_dirty_count_and_last_commit()
    {
        var repo = TestEnvironment.NewGitRepo(("README.md", "hi"));
        File.WriteAllText(Path.Combine(repo, "new.txt"), "x");
        File.AppendAllText(Path.Combine(repo, "README.md"), "!");

        var info = Assert.Single(await new GitRepoService().RefreshAsync([], [repo]));

        Assert.True(info.IsManual);
        Assert.Equal(("main", 2, "first"), (info.Branch, info.DirtyCount, info.LastCommitSubject));
        Assert.Null(info.Error);
    }
}
