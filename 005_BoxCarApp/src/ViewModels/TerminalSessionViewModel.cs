using System.IO;
using System.Reactive;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using Iciclecreek.Terminal;
using Avalonia.VisualTree;
using ReactiveUI;

namespace BoxCar.App.ViewModels;

/// <summary>
/// One terminal session, live or exited. Owns its xterm.js control: the control
/// is created on the first view and kept across repo switches, so a busy session
/// keeps rendering even while its view is hidden.
/// </summary>
public sealed class TerminalSessionViewModel : ViewModelBase
{
    private string? _command;
    private Iciclecreek.Terminal.TerminalControl? _control;
    private bool _launched;
    private bool _isExited;
    private bool _isActive;
    private string _tooltip;
    private string _statusText = "";

    private readonly string? _processPath;
    private readonly IReadOnlyList<string>? _processArgs;

    /// <param name="processPath">
    /// Program to launch directly instead of a shell. <paramref name="processArgs"/>
    /// are its arguments, passed to the executable as-is with no shell involved;
    /// <paramref name="command"/> then only describes what the session runs.
    /// </param>
    public TerminalSessionViewModel(string key, string title, string workingDirectory,
        string? repoPath, string? command,
        Action<TerminalSessionViewModel> activate, Action<TerminalSessionViewModel> close,
        string? processPath = null, IReadOnlyList<string>? processArgs = null)
    {
        Key = key;
        Title = title;
        WorkingDirectory = workingDirectory;
        RepoPath = repoPath;
        _command = command;
        _processPath = processPath;
        _processArgs = processArgs;
        _tooltip = DescribeCommand(command, workingDirectory);

        ActivateCommand = ReactiveCommand.Create(() => activate(this));
        CloseCommand = ReactiveCommand.Create(() => close(this));
    }

    public string Key { get; }
    public string Title { get; }
    public string WorkingDirectory { get; }
    public string? RepoPath { get; }
    public bool CanClose => RepoPath != null;

    /// <summary>
    /// The header shows the folder, so the tooltip leads with what actually runs
    /// there. Sessions get reused, so this updates when the command does.
    /// </summary>
    public string Tooltip
    {
        get => _tooltip;
        private set => this.RaiseAndSetIfChanged(ref _tooltip, value);
    }

    public string RestartLabel => _command != null ? "Restart" : "New shell";

    public ReactiveCommand<Unit, Unit> ActivateCommand { get; }
    public ReactiveCommand<Unit, Unit> CloseCommand { get; }

    /// <summary>Records a new command for a session that already exists, so the tooltip stays true.</summary>
    public void SetCommand(string? command)
    {
        _command = command;
        Tooltip = DescribeCommand(command, WorkingDirectory);
        this.RaisePropertyChanged(nameof(RestartLabel));
    }

    private static string DescribeCommand(string? command, string workingDirectory)
        => command == null ? workingDirectory : $"{Shorten(command)} — {workingDirectory}";

    private static string Shorten(string command)
        => command.Length <= 80 ? command : command[..80] + "…";

    /// <summary>True once the shell process has exited — the control stays up to show its output.</summary>
    public bool IsExited
    {
        get => _isExited;
        private set
        {
            this.RaiseAndSetIfChanged(ref _isExited, value);
            this.RaisePropertyChanged(nameof(IsLive));
            this.RaisePropertyChanged(nameof(ShowRestart));
        }
    }

    /// <summary>A control exists and the process has not exited — touching the slot makes sense.</summary>
    public bool IsLive => _control != null && !_isExited;

    public bool IsActive
    {
        get => _isActive;
        internal set => this.RaiseAndSetIfChanged(ref _isActive, value);
    }

    /// <summary>
    /// Transient advisory line above the terminal. Used for a relaunch we passed
    /// on (brief written, live process left alone) and for control/process
    /// failures. Not a modal — the user can keep typing.
    /// </summary>
    public string StatusText
    {
        get => _statusText;
        private set
        {
            this.RaiseAndSetIfChanged(ref _statusText, value);
            this.RaisePropertyChanged(nameof(HasStatus));
            this.RaisePropertyChanged(nameof(ShowRestart));
        }
    }

    public bool HasStatus => StatusText.Length > 0;

    /// <summary>
    /// The control row is the home of the relaunch button, so it shows for an
    /// exited slot *and* for one carrying a notice.
    /// </summary>
    public bool ShowRestart => IsExited || HasStatus;

    /// <summary>Post an advisory line — "Handed the brief to …" style, not an error.</summary>
    public void Announce(string message) => StatusText = message;

    /// <summary>
    /// Creates the terminal control (and its theming) exactly once, without
    /// launching the process. The caller owns where the control is parked so it
    /// survives being removed from the visual tree.
    /// </summary>
    public TerminalControl GetOrCreateControl()
    {
        // Returning the existing control keeps one control per session for its whole lifetime
        // until Kill clears it.
        if (_control != null) return _control;

        var control = new TerminalControl { BufferSize = 5000 };
        ApplyTheme(control);

        // An explicit process path takes priority over both the Windows and the login-shell
        // branches.
        if (_processPath != null)
        {
            // Runs the program directly, with no shell in between.
            control.Process = _processPath;
            control.ProcessArgs = _processArgs is null
                ? new List<string>()
                : _processArgs.ToList();
        }
        else if (OperatingSystem.IsWindows())
        {
            // With no command on Windows, Process is left unset.
            if (_command != null)
            {
                control.Process = "cmd";
                control.ProcessArgs = new List<string> { "/K", _command };
            }
        }
        else
        {
            // Spawn a login shell (so PATH picks up the user's profile) and hand
            // it the command as its script, then keep an interactive shell open.
            var shell = Environment.GetEnvironmentVariable("SHELL") ?? "/bin/zsh";
            // The shell path is quoted inside the script so a SHELL value with spaces still
            // re-execs as one argument.
            control.Process = shell;
            control.ProcessArgs = _command is null
                ? new List<string> { "-l" }
                : new List<string> { "-l", "-c", $"{_command}; exec \"{shell}\" -l" };
        }

        // A missing working folder falls back to the user's home rather than failing the launch.
        control.StartingDirectory = Directory.Exists(WorkingDirectory)
            ? WorkingDirectory
            : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        // The exit event is marshalled to the UI thread because it sets bound properties. A
        // control killed by a restart exits after it was replaced, and its exit is dropped.
        control.ProcessExited += (_, e) => Dispatcher.UIThread.Post(() =>
        {
            if (_control != control) return;
            IsExited = true;
            StatusText = $"Shell exited (code {e.ExitCode}).";
        });

        _control = control;
        // A fresh control has never launched, so EnsureLaunched must be allowed to run once for
        // it.
        _launched = false;
        this.RaisePropertyChanged(nameof(IsLive));
        return control;
    }

    /// <summary>
    /// Starts the shell process, at most once per control lifetime. This is
    /// what actually runs the command, whether or not the user is watching.
    /// </summary>
    public async void EnsureLaunched()
    {
        var control = _control;
        if (control is null || _launched) return;
        // Set before the await so a second call during launch returns early instead of starting a
        // second process.
        _launched = true;
        try
        {
            await control.LaunchProcess();
        }
        catch (Exception ex)
        {
            // A launch failure is shown like an exit, which brings up the restart row.
            IsExited = true;
            StatusText = $"Shell failed to start: {ex.Message}";
        }
    }

    /// <summary>Re-applies the current theme (mode switch) to this session's control.</summary>
    public void ReapplyTheme()
    {
        if (_control != null) ApplyTheme(_control);
    }

    /// <summary>
    /// User-initiated relaunch: kill the old process and clear its exit state,
    /// so the next view creates and starts a fresh one.
    /// </summary>
    public void ResetSession()
    {
        // Kill drops the control, so the next GetOrCreateControl builds a new one with the current
        // command.
        Kill();
        IsExited = false;              // clears the old exit line before the new process can post one
        StatusText = "";               // and any stale notice with it
    }

    /// <summary>Best-effort kill of the control's process (closing a live session).</summary>
    public void Kill()
    {
        // A failed kill is ignored; the control is dropped either way so the session can be
        // recreated.
        try { _control?.Kill(); } catch { /* already gone */ }
        _control = null;
        _launched = false;
        this.RaisePropertyChanged(nameof(IsLive));
    }

    /// <summary>
    /// Points the control and xterm.js at the theme's color tokens, so the
    /// Avalonia-side colors and the browser-side theme cannot drift apart.
    /// Both the control's brushes and <c>XTerm.Options.Theme</c> are set.
    /// </summary>
    private static void ApplyTheme(TerminalControl control)
    {
        var background = new SolidColorBrush(TokenColor("Brush.Background"));
        var foreground = new SolidColorBrush(TokenColor("Brush.Text.Primary"));
        var selection = new SolidColorBrush(TokenColor("Brush.Accent.Subtle"));
        control.Background = background;
        control.Foreground = foreground;
        control.SelectionBrush = selection;

        // Creates options when the control has none, so the palette is always set somewhere.
        var options = control.Options ??= new XTerm.Options.TerminalOptions();
        Retheme(options);

        // Terminal views below the control get the same brushes, and their own
        // options are rethemed when they are not the control's.
        foreach (var popoutView in control.GetVisualDescendants().OfType<TerminalView>())
        {
            popoutView.Background = background;
            popoutView.Foreground = foreground;
            popoutView.SelectionBrush = selection;
            var popoutOptions = popoutView.Terminal?.Options;
            // Skips options shared with the control, which were rethemed just above.
            if (popoutOptions is not null && !ReferenceEquals(popoutOptions, options))
                Retheme(popoutOptions);
        }
    }

    /// <summary>Writes the xterm.js palette from the theme's color tokens.</summary>
    private static void Retheme(XTerm.Options.TerminalOptions options)
    {
        // Asks xterm.js to raise text contrast toward 4.5:1 against its background.
        options.MinimumContrastRatio = 4.5;
        options.Theme = new XTerm.Options.ThemeOptions
        {
            // Default fg/bg, cursor and selection.
            Foreground = Hex("Brush.Text.Primary"),
            Background = Hex("Brush.Background"),
            Cursor = Hex("Brush.Accent"),
            CursorAccent = Hex("Brush.Background"),
            Selection = Hex("Brush.Accent.Subtle"),
            SelectionInactive = Hex("Brush.Surface.Hover"),

            // The eight base ANSI colors.
            Black = Hex("Brush.Ansi.Black"),
            Red = Hex("Brush.Ansi.Red"),
            Green = Hex("Brush.Ansi.Green"),
            Yellow = Hex("Brush.Ansi.Yellow"),
            Blue = Hex("Brush.Ansi.Blue"),
            Magenta = Hex("Brush.Ansi.Magenta"),
            Cyan = Hex("Brush.Ansi.Cyan"),
            White = Hex("Brush.Ansi.White"),
            // Bright black and bright white use text tokens; the other brights
            // reuse their base color.
            BrightBlack = Hex("Brush.Text.Muted"),
            BrightRed = Hex("Brush.Ansi.Red"),
            BrightGreen = Hex("Brush.Ansi.Green"),
            BrightYellow = Hex("Brush.Ansi.Yellow"),
            BrightBlue = Hex("Brush.Ansi.Blue"),
            BrightMagenta = Hex("Brush.Ansi.Magenta"),
            BrightCyan = Hex("Brush.Ansi.Cyan"),
            BrightWhite = Hex("Brush.Text.Primary"),
        };
    }

    /// <summary>The resource color behind <paramref name="tokenKey"/> in the active theme, else a neutral fallback.</summary>
    private static Color TokenColor(string tokenKey)
    {
        var application = Application.Current;
        if (application is not null
            && application.TryGetResource(tokenKey, application.ActualThemeVariant, out object? value)
            && value is ISolidColorBrush brush)
            return brush.Color;
        // Gray is used when there is no application or the token is not a solid-color brush.
        return Colors.Gray;
    }

    /// <summary>#RRGGBB for a theme token, for xterm.js's string-typed palette.</summary>
    private static string Hex(string tokenKey)
    {
        var color = TokenColor(tokenKey);
        // Alpha is dropped; e.g. a color with R=255, G=128, B=0 gives "#FF8000".
        return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
    }
}
