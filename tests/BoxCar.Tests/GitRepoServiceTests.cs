/*
 * Tests GitRepoService and the git helpers against real repositories made with the git CLI, and
 * tests cloning against a local HTTP listener. RefreshAsync is called with an empty first list and
 * the repository path in its second list, and it reports that repository as manual.
 */
using System.Net;
using System.Net.Sockets;
using BoxCar.Core.Git;
using BoxCar.Core.Git.Providers;

namespace BoxCar.Tests;

public class GitRepoServiceTests
{
    [Fact]
    public async Task A_manual_repo_reports_its_branch_dirty_count_and_last_commit()
    {
        var repo = TestEnvironment.NewGitRepo(("README.md", "hi"));
        File.WriteAllText(Path.Combine(repo, "new.txt"), "x");
        // One untracked file plus one modified tracked file give the dirty count of 2.
        File.AppendAllText(Path.Combine(repo, "README.md"), "!");

        var info = Assert.Single(await new GitRepoService().RefreshAsync([], [repo]));

        Assert.True(info.IsManual);
        Assert.Equal(("main", 2, "first"), (info.Branch, info.DirtyCount, info.LastCommitSubject));
        Assert.Null(info.Error);
    }

    [Fact]
    public async Task A_repo_in_a_folder_with_a_quote_is_found_and_every_folder_is_within_the_root()
    {
        // The folder name holds an apostrophe and double quotes, and it must still reach git
        // intact.
        var repo = Path.Combine(Directory.CreateTempSubdirectory("boxcar-quote").FullName, "it's \"here\"");
        Directory.CreateDirectory(repo);
        TestEnvironment.Git(repo, "init", "-q", "-b", "main");

        Assert.Equal("main", Assert.Single(await new GitRepoService().RefreshAsync([], [repo])).Branch);
        // The root / contains every absolute path.
        Assert.True(GitParsing.PathIsWithin("/", repo));
    }

    [Fact]
    public void A_remote_in_scp_form_needs_no_user()
    {
        var url = RemoteUrl.Parse("github.com:owner/repo.git")!;
        // A host:path remote with no user@ part still counts as SSH, and the full name drops the
        // .git suffix.
        Assert.Equal(("github.com", "owner/repo", true), (url.Host, url.FullName, url.IsSsh));
        Assert.True(GitClone.LooksLikeUrl("github.com:owner/repo.git"));
    }

    [Fact]
    public async Task A_clone_sends_its_header_to_the_remote_on_its_own_port()
    {
        // Binding to port 0 gets a free port from the OS, which is released again so that
        // HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        server.Start();
        var request = server.GetContextAsync();
        // The clone is awaited only after the listener has answered, so the header check happens
        // while git waits on the non-default port.
        var clone = GitClone.RunAsync(new CloneRequest($"http://127.0.0.1:{port}/repo.git", Directory.CreateTempSubdirectory("boxcar-into").FullName, "repo")
        {
            AuthorizationHeader = "Bearer secret",
        });

        var context = await request.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal("Bearer secret", context.Request.Headers["Authorization"]);
        // A 404 makes the clone fail and end, so no real repository is needed.
        context.Response.StatusCode = 404;
        context.Response.Close();
        Assert.False((await clone).Success);
    }
}
