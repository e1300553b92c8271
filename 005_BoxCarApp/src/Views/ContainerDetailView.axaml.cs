/*
 * Code-behind for a container detail view that keeps a log list scrolled to its newest lines while
 * following is on, and hosts the terminal control of the view model's session. Attaching the log
 * list subscribes to the view model's log collection and schedules a scroll to the end, and
 * detaching removes both that subscription and the one on the list's ScrollViewer. Scroll work is
 * posted at Loaded priority so it runs after layout has settled. The terminal control moves
 * between Border hosts inside a BeginReparent and EndReparent pair.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using BoxCar.App.ViewModels;
using Iciclecreek.Terminal;
using Avalonia.Data.Converters;

namespace BoxCar.App.Views;

public partial class ContainerDetailView : UserControl
{
    /// <summary>
    /// Starts true so a newly shown list jumps to its last line, and ScrollLogsToEnd sets it back
    /// to true after each jump.
    /// </summary>
    private bool _followLogs = true;
    private ScrollViewer? _logScroll;
    private INotifyCollectionChanged? _logLines;

    public ContainerDetailView()
    {
        InitializeComponent();
    }

    private void OnLogListAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (DataContext is ContainerDetailViewModel vm)
        {
            _logLines = vm.LogLines;
            _logLines.CollectionChanged += OnLogLinesChanged;
        }

        if (_followLogs)
        {
            Dispatcher.UIThread.Post(ScrollLogsToEnd, DispatcherPriority.Loaded);
        }
    }

    private void OnLogListDetached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (_logScroll is not null)
        {
            _logScroll.ScrollChanged -= OnLogScrollChanged;
        }

        _logScroll = null;

        if (_logLines is not null)
        {
            _logLines.CollectionChanged -= OnLogLinesChanged;
        }

        _logLines = null;
    }

    /// <summary>
    /// The first ScrollViewer inside LogList is looked up once and cached, and ScrollChanged is
    /// subscribed only on that first find. Detaching clears the cache so the next attach subscribes
    /// again, and a failed lookup is retried on the next call.
    /// </summary>
    private ScrollViewer? LogScroll()
    {
        if (_logScroll is not null)
        {
            return _logScroll;
        }

        _logScroll = LogList.GetVisualDescendants()
            .OfType<ScrollViewer>()
            .FirstOrDefault();

        if (_logScroll is not null)
        {
            _logScroll.ScrollChanged += OnLogScrollChanged;
        }

        return _logScroll;
    }

    private void OnLogScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (sender is not ScrollViewer scroll)
        {
            return;
        }

        _followLogs = BoxCar.Core.LogFollow.AfterScroll(
            scroll.Offset.Y,
            scroll.Extent.Height,
            scroll.Viewport.Height);
    }

    private void OnLogLinesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Only added lines can trigger a scroll, while removals and resets are ignored.
        if (e.Action != NotifyCollectionChangedAction.Add || !BoxCar.Core.LogFollow.ShouldScrollOnAppend(_followLogs))
        {
            return;
        }

        Dispatcher.UIThread.Post(ScrollLogsToEnd, DispatcherPriority.Loaded);
    }

    private void ScrollLogsToEnd()
    {
        LogScroll()?.ScrollToEnd();
        _followLogs = true;
    }

    private void OnTerminalHostAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (DataContext is not ContainerDetailViewModel vm)
        {
            return;
        }

        vm.EnsureTerminalSession();
        var session = vm.TerminalSession;
        if (session is null)
        {
            return;
        }

        var control = session.GetOrCreateControl();
        // Reparenting is needed only when the control is not already this host's child.
        if (TerminalHost.Child != control)
        {
            // A control can have only one parent, so it is detached from its previous Border host
            // first.
            if (control.Parent is Border oldHost)
            {
                control.BeginReparent();
                oldHost.Child = null;
            }

            TerminalHost.Child = control;
            control.EndReparent();
        }

        session.EnsureLaunched();
        control.Focus();
        Dispatcher.UIThread.Post(session.ReapplyTheme, DispatcherPriority.Loaded);
    }

    private void OnTerminalHostDetached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // EndReparent is not called here; the next attach calls it after placing the control in a
        // host.
        if (TerminalHost.Child is TerminalControl control)
        {
            control.BeginReparent();
            TerminalHost.Child = null;
        }
    }

    private void OnFileActivated(object? sender, TappedEventArgs e)
    {
        if (FileList.SelectedItem is ContainerFileRowViewModel row)
        {
            // The observable returned by Execute is subscribed so that the command's work starts.
            row.OpenCommand.Execute().Subscribe();
        }
    }
}
