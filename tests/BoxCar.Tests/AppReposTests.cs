using System.Reactive.Linq;
using BoxCar.App;
using BoxCar.App.ViewModels;

namespace BoxCar.Tests;

/// <summary>The desktop app's Repos jobs and its Clone dialog, through their view models.</summary>
public sealed class AppReposTests : IDisposable
{
    private readonly AppServices _services = new();
    private readonly ReposViewModel _repos;
    private readonly string _project = "boxcar-repos-" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// The three callbacks do nothing; these tests read the view model's state instead.
    /// </summary>
    public AppReposTests() => _repos = new ReposViewModel(_services, (_, _) => { }, (_, _) => { }, (_, _) => { });

    public void Dispose()
    {
        if (EngineFactAttribute.Host is not null) EngineCli.RemoveLabelled($"com.docker.compose.project={_project}");
        _services.Dispose();
    }

    private async Task<RepoRowViewModel> RowFor(string path, Func<RepoRowViewModel, bool>? ready = null)
    {
        // Up to 100 tries, 100 ms apart (about ten seconds). With no ready condition, any row for
        // the path counts.
        for (var i = 0; i < 100; i++, await Task.Delay(100))
            if (_repos.Rows.ToList().FirstOrDefault(r => r.Info.Path == path) is { } row && (ready?.Invoke(row) ?? true))
                return row;
        throw new TimeoutException("the Repos list never showed " + path);
    }

    [Fact]
    public async Task Clone_from_a_local_bare_repository_reports_progress_and_joins_the_repos_list()
    {
        var bare = Directory.CreateTempSubdirectory("boxcar-bare").FullName;
        // A bare repository with main, then a push from a one-file repo, so the clone has objects
        // to receive.
        TestEnvironment.Git(bare, "init", "-q", "--bare", "-b", "main");
        TestEnvironment.Git(TestEnvironment.NewGitRepo(("a.txt", "a")), "push", "-q", bare, "main");
        var clone = _repos.CreateCloneViewModel();
        var steps = new List<string>();
        // Collects each progress step under a lock, since the assertion below reads the same list.
        clone.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(clone.ProgressStep)) lock (steps) steps.Add(clone.ProgressStep); };

        clone.Url = "file://" + bare;
        clone.ParentDirectory = Directory.CreateTempSubdirectory("boxcar-into").FullName;
        Assert.True(await clone.CloneAsync(), clone.ErrorDetail);

        Assert.Equal((ClonePhase.Done, 100d), (clone.Phase, clone.ProgressPercent));
        // "Receiving objects" is a progress phase git itself reports while cloning.
        lock (steps) Assert.Contains("Receiving objects", steps);
        var row = await RowFor(clone.ClonedPath);
        Assert.Equal(("main", true), (row.BranchDisplay, row.Info.IsManual));
    }

    [Fact]
    public async Task A_repo_row_shows_ahead_and_dirty_resolves_a_subfolder_refuses_a_non_repo_and_removes()
    {
        var upstream = TestEnvironment.NewGitRepo(("a.txt", "a"));
        var work = Path.Combine(Directory.CreateTempSubdirectory("boxcar-work").FullName, "work");
        // Cloning upstream and adding an empty commit leaves work one commit ahead. The identity
        // is given with -c so the commit does not depend on git config.
        TestEnvironment.Git(upstream, "clone", "-q", upstream, work);
        TestEnvironment.Git(work, "-c", "user.name=t", "-c", "user.email=t@t", "commit", "-q", "--allow-empty", "-m", "second");
        Directory.CreateDirectory(Path.Combine(work, "sub"));
        // An untracked file in sub makes the repo dirty with one change.
        File.WriteAllText(Path.Combine(work, "sub", "new.txt"), "x");

        // Adding the subfolder must resolve to the repo root, which RowFor(work) then finds.
        Assert.True(await _repos.AddRepoAsync(Path.Combine(work, "sub")));
        var row = await RowFor(work);
        // "↑1 " is one commit ahead and none behind.
        Assert.Equal(("↑1 ", true, "1 changed", false), (row.AheadBehindDisplay, row.HasDirty, row.DirtyDisplay, row.HasLinkedContainers));

        var plain = Directory.CreateTempSubdirectory("boxcar-plain").FullName;
        Assert.False(await _repos.AddRepoAsync(plain));
        Assert.Equal("Not a git repository: " + plain, _repos.AddStatus);

        await row.RemoveCommand.Execute();
        // Removing the row also removes the path from the saved manual repo list.
        Assert.DoesNotContain(work, _services.Settings.Current.ManualRepoPaths);
    }

    [EngineFact]
    public async Task Start_on_a_repo_compose_file_brings_the_project_up_and_links_its_containers()
    {
        var repo = TestEnvironment.NewGitRepo(("compose.yaml",
            $"name: {_project}\nservices:\n  web:\n    image: local/busybox:1\n    command: [sh, -c, \"trap 'exit 0' TERM; sleep 600 & wait\"]\n"));
        Assert.True(await _repos.AddRepoAsync(repo));
        // Waits until the row has found exactly one compose file before using it.
        var compose = (ComposeFileItemViewModel)(await RowFor(repo, r => r.BuildFiles.ComposeFiles.Items.Count == 1))
            .BuildFiles.ComposeFiles.Items[0];
        Assert.Equal(("compose.yaml", "1 service", true), (compose.RelativePath, compose.CountDisplay, compose.CanStart));

        await compose.Run!.StartCommand.Execute();
        Assert.Equal("", compose.Run.Error);
        // Only the web service's container carries the project label.
        Assert.Equal("web", EngineCli.Docker("ps", "--filter", $"label=com.docker.compose.project={_project}", "--format", "{{.Label \"com.docker.compose.service\"}}"));

        await _services.Store.ReconcileAsync();
        // The store is reconciled first so the refresh can link the new container to the repo.
        _repos.RefreshCommand.Execute().Subscribe();
        var row = await RowFor(repo, r => r.HasLinkedContainers);
        Assert.True(Assert.Single(row.LinkedContainers).DotRunning);
    }

    /// <summary>A secret store that takes a moment to answer, as a system keychain can.</summary>
    private sealed class SlowSecrets : BoxCar.Core.Secrets.ISecretStore
    {
        public string Description => "slow store";
        /// <summary>
        /// Waits 200 ms before answering, which leaves a window for the second click while the
        /// token is read.
        /// </summary>
        public async Task<string?> GetAsync(string key, CancellationToken ct = default) { await Task.Delay(200, ct); return "token"; }
        public Task SetAsync(string key, string value, CancellationToken ct = default) => Task.CompletedTask;
        public Task DeleteAsync(string key, CancellationToken ct = default) => Task.CompletedTask;
    }

    [Fact]
    public async Task A_second_clone_click_while_the_provider_token_is_read_starts_no_second_clone()
    {
        var dir = Directory.CreateTempSubdirectory("boxcar-clone").FullName;
        var settings = new BoxCar.Core.SettingsStore(Path.Combine(dir, "settings.json"));
        settings.Update(s => s.GitProviders.Add(new BoxCar.Core.Git.Providers.ProviderConnection { ProviderId = "gitea", Host = "127.0.0.1", Username = "me" }));
        using var providers = new BoxCar.Core.Git.Providers.GitProviderService(settings, new SlowSecrets());
        var clone = new CloneRepoViewModel(settings, providers) { Url = "https://127.0.0.1:9/me/app.git", ParentDirectory = dir };

        var first = clone.CloneAsync();
        // The second call must return false at once, without waiting. The first still fails later,
        // since nothing answers on port 9.
        var second = clone.CloneAsync();
        Assert.True(second.IsCompletedSuccessfully && !second.Result, "the second click started another clone");
        Assert.False(await first);
    }

    [Fact]
    public async Task A_provider_connection_that_cannot_reach_its_host_says_so_and_saves_nothing()
    {
        var clone = _repos.CreateCloneViewModel();
        var github = clone.Providers.Single(p => p.Id == "github");
        clone.ProviderClicked(github);
        var auth = Assert.IsType<AuthSheetViewModel>(clone.Auth);
        auth.Host = "127.0.0.1:9";
        // A host alone is not enough to connect; an API key is needed too.
        Assert.False(auth.CanConnect);
        auth.ApiKey = "ghp_test";

        await auth.ConnectAsync();

        Assert.StartsWith("Couldn't reach 127.0.0.1:9: ", auth.ErrorText);
        Assert.Equal((true, false, false), (clone.HasAuth, auth.IsConnecting, github.IsConnected));
        // A failed connect stores neither the connection nor its secret.
        Assert.DoesNotContain(_services.GitProviders.Connections, c => c.ProviderId == "github");
        Assert.Null(await _services.Secrets.GetAsync(BoxCar.Core.Git.Providers.ProviderConnection.SecretKeyFor("github", "127.0.0.1:9")));
        auth.Cancel();
        Assert.False(clone.HasAuth);
    }
}
