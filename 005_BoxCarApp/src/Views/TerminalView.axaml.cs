using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using BoxCar.App.ViewModels;
using Iciclecreek.Terminal;

namespace BoxCar.App.Views;

public partial class TerminalView : UserControl
{
    public TerminalView()
    {
        InitializeComponent();
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);

        // Active-tab selection lives on the shared view model, so swap the
        // hosted control whenever it changes — not only when this view is
        // re-attached. (One terminal per repo; switching tabs swaps the host.)
        if (DataContext is TerminalViewModel vm)
        {
            // Subscribed on attach and removed on detach, so a parked view holds no handler on the
            // shared view model.
            vm.PropertyChanged += OnViewModelPropertyChanged;
        }
        AttachActiveControl();
    }

    protected override void OnDetachedFromVisualTree(
        Avalonia.VisualTreeAttachmentEventArgs e)
    {
        if (DataContext is TerminalViewModel vm)
        {
            vm.PropertyChanged -= OnViewModelPropertyChanged;
        }
        // Park (don't dispose) so navigating away keeps the shell
        // alive and scrollback intact.
        ParkHostedControl();
        base.OnDetachedFromVisualTree(e);
    }

    private void OnViewModelPropertyChanged(object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(TerminalViewModel.ActiveSession))
        {
            AttachActiveControl();
        }
    }

    private void ParkHostedControl()
    {
        if (Host.Child is TerminalControl current)
        {
            // BeginReparent precedes clearing Child so the control is released as a move; it stays
            // parked, not disposed, until EndReparent when re-adopted.
            current.BeginReparent();
            Host.Child = null;
        }
    }

    private void AttachActiveControl()
    {
        if (DataContext is not TerminalViewModel vm)
        {
            return;
        }
        var session = vm.ActiveSession;
        // GetOrCreateControl returns the same control on re-attach, which is how scrollback and
        // the running shell survive navigation.
        var control = session.GetOrCreateControl();
        if (!ReferenceEquals(Host.Child, control))
        {
            ParkHostedControl();
            // If the control still sits inside another border (e.g. after a
            // restart it's the "new shell" control momentarily parented by the
            // host it just left), detach it properly before parenting it here.
            if (control.Parent is Border oldHost)
            {
                control.BeginReparent();
                oldHost.Child = null;
            }
            Host.Child = control;
            // Re-adoption is bracketed: BeginReparent before the old host lets go, EndReparent
            // only once this host holds the control, so it is never parented by two borders.
            control.EndReparent();
        }
        // Launch happens after parenting so the shell starts with the control already in the
        // visual tree; EnsureLaunched is called on every attach.
        session.EnsureLaunched();
        // Posted: on the view's own attach the host's children are not in the tree yet, and a
        // control outside the tree cannot take focus.
        Dispatcher.UIThread.Post(() => control.Focus(), DispatcherPriority.Loaded);
        // Control was just (re-)attached: the terminal may not have realized the
        // size/theme yet. Re-apply once layout has finished.
        Dispatcher.UIThread.Post(session.ReapplyTheme,
            DispatcherPriority.Loaded);
    }

    private void OnRestartClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not TerminalViewModel vm)
        {
            return;
        }
        // Clearing the host first means AttachActiveControl's ReferenceEquals test cannot match
        // the old control, so the swap path always runs after a restart.
        Host.Child = null;                 // drop the dead shell's control
        vm.ActiveSession.ResetSession();   // mark this session "not launched"
        AttachActiveControl();             // launch a fresh one
    }

    // "+" opens a brand-new terminal (new tab) rooted at a connected repo.
    // Uses a context-menu flyout anchored at the button — robust in a dense
    // header, no platform-specific picker API involved.
    private void OnNewTerminalClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not TerminalViewModel vm || sender is not Control anchor)
        {
            return;
        }
        vm.RefreshRepoChoices();

        var flyout = new MenuFlyout();
        // With no repos the flyout still opens, showing one disabled hint item rather than
        // nothing.
        if (vm.RepoChoices.Count == 0)
        {
            flyout.Items.Add(new MenuItem
            {
                Header = "No connected repos yet — add one on the Repos page",
                IsEnabled = false
            });
        }
        else
        {
            foreach (var choice in vm.RepoChoices)
            {
                var item = new MenuItem { Header = choice.Name, Command = choice.OpenCommand };
                ToolTip.SetTip(item, choice.Path);
                flyout.Items.Add(item);
            }
        }
        flyout.ShowAt(anchor);
    }
}
