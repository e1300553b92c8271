using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BoxCar.App.ViewModels;

namespace BoxCar.App.Views;

/// <summary>
/// The tray's main surface: the container roster as a popup window.
/// Row menus are flyouts, so the popover stays open while one of them
/// holds focus.
/// </summary>
public partial class TrayPopover : Window
{
    private const int ScreenMargin = 8;

    /// <summary>
    /// The transparency hint from before the blur was requested. Null when
    /// no blur was requested or when fitting it to the shell failed.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<WindowTransparencyLevel>?
        _withoutBlur;

    internal DateTime HiddenAt { get; private set; } = DateTime.MinValue;

    /// <summary>The rounded surface inside the window that carries the roster.</summary>
    private Border? Shell => this.FindControl<Border>("Shell");

    public TrayPopover() {
        InitializeComponent();
        BuildLayout();
        RequestBlur();
        ApplyTransparency();
        Deactivated += OnDeactivated;
    }

    protected override void OnOpened(EventArgs e) {
        base.OnOpened(e);
        FitBlur();
        ApplyTransparency();
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change) {
        base.OnPropertyChanged(change);
        if (change.Property == ActualTransparencyLevelProperty)
            ApplyTransparency();
        // Once hidden, no row menu can still be holding the popover open.
        if (change.Property == IsVisibleProperty && !change.GetNewValue<bool>())
            (DataContext as TrayPopoverViewModel)?.MenuGate.ReleaseAll();
    }

    /// <summary>Subscribed to each row's MenuFlyout; see MenuGate.</summary>
    internal void OnRowMenuOpened(object? sender, EventArgs e) {
        if (sender != null)
            (DataContext as TrayPopoverViewModel)?.MenuGate.Hold(sender);
    }

    internal void OnRowMenuClosed(object? sender, EventArgs e) {
        if (sender != null)
            (DataContext as TrayPopoverViewModel)?.MenuGate.Release(sender);
    }

    /// <summary>
    /// Requests the blurred backdrop, on macOS only and only when the
    /// window is backed by an NSWindow.
    /// </summary>
    private void RequestBlur() {
        if (!OperatingSystem.IsMacOS()) return;
        if (TryGetPlatformHandle() is not { HandleDescriptor: "NSWindow" }) return;
        // The earlier hint is kept so FitBlur can fall back to it; a non-null value also tells
        // FitBlur that a blur was requested.
        _withoutBlur = TransparencyLevelHint;
        TransparencyLevelHint = [
            WindowTransparencyLevel.AcrylicBlur,
            WindowTransparencyLevel.Transparent,
            WindowTransparencyLevel.None,
        ];
    }

    /// <summary>
    /// Fits the native blur to the shell's margin and corner radius; if
    /// that fails, the earlier transparency hint is restored.
    /// </summary>
    private void FitBlur() {
        // Runs in OnOpened because the native blur can only be fitted to a window that has been
        // opened.
        if (_withoutBlur == null || !OperatingSystem.IsMacOS()) return;
        if (TryGetPlatformHandle() is not { HandleDescriptor: "NSWindow" } handle) return;
        if (!MacPanelBlur.Fit(handle.Handle, Shell.Margin, Shell.CornerRadius.TopLeft)) {
            TransparencyLevelHint = _withoutBlur;
            _withoutBlur = null;
        }
    }

    void OnRowPressed(object? sender, PointerPressedEventArgs e) {
        if ((sender as Control)?.DataContext is TrayRowViewModel row)
            row.OpenCommand.Execute().Subscribe();
    }

    /// <summary>
    /// Marks the shell translucent while a blur is in effect and flat
    /// when the window has no transparency.
    /// </summary>
    private void ApplyTransparency() {
        // The constructor's call can run before Shell exists, so it does nothing then; OnOpened
        // and later level changes apply it again.
        if (Shell == null) return;
        var actual = ActualTransparencyLevel;
        Shell.Classes.Set("translucent",
            actual == WindowTransparencyLevel.AcrylicBlur || actual == WindowTransparencyLevel.Blur);
        Shell.Classes.Set("flat", actual == WindowTransparencyLevel.None);
    }

    private void OnDeactivated(object? sender, EventArgs e) {
        // Flyout menus take focus without the roster being dismissed.
        DispatcherTimer.RunOnce(() => {
            if (!IsActive && !HasOpenFlyout())
                Hide();
        }, TimeSpan.FromMilliseconds(120));
    }

    private bool HasOpenFlyout()
        => this.GetVisualDescendants().OfType<Button>()
               .Any(b => b.Flyout is {IsOpen: true});

    protected override void OnClosing(WindowClosingEventArgs e) {
        // Closing counts as hiding too, so HiddenAt is stamped whether or not the window was
        // visible.
        HiddenAt = DateTime.UtcNow;
        base.OnClosing(e);
    }

    /// <summary>
    /// Stamps HiddenAt when a visible popover is hidden.
    /// </summary>
    public new void Hide() {
        // Only a real visible-to-hidden change moves HiddenAt; hiding an already hidden popover
        // keeps the earlier time.
        if (IsVisible)
            HiddenAt = DateTime.UtcNow;
        base.Hide();
    }

    protected override void OnKeyDown(KeyEventArgs e) {
        if (e.Key == Key.Escape) {
            Hide();
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }

    /// <summary>
    /// The anchor is in physical pixels. Without one, or when it lies on
    /// no screen, the popover is placed again once shown, on the screen
    /// it opened on.
    /// </summary>
    public void ShowAt(PixelRect? anchor = null) {
        var screen = anchor is {} rect
            ? Screens.ScreenFromPoint(rect.Center) : null;
        // An anchor that lies on no screen is dropped so it cannot push the popover off every
        // screen.
        if (screen == null)
            anchor = null;
        Place(anchor, screen);
        Show();
        // Before Show there is no screen for the window, so placement falls back to the primary
        // screen; once shown, it is placed again on the screen it actually opened on.
        if (anchor == null)
            Place(null, Screens.ScreenFromWindow(this));
        Activate();
    }

    private void Place(PixelRect? anchor, Screen? screen) {
        screen ??= Screens.Primary;
        if (screen == null) return;
        var area = screen.WorkingArea;
        // Measured width, or the set Width before the first layout, in physical pixels.
        int width = (int)((Bounds.Width > 0 ? Bounds.Width : Width) * DesktopScaling);
        int maxRight = area.X + area.Width - width - ScreenMargin;
        // Centred under the anchor but clamped so the right edge stays ScreenMargin inside the
        // working area; without an anchor the popover sits flush right. E.g. area 0..1920, width
        // 400: maxRight = 1512.
        int x = anchor is {} r ? Math.Min(r.Center.X - width / 2, maxRight) : maxRight;
        int top = anchor is {} r2 ? Math.Max(area.Y, r2.Bottom) : area.Y;
        // The left clamp runs after the right one, so a popover wider than the working area keeps
        // its left edge on screen and overflows to the right.
        Position = new PixelPoint(Math.Max(area.X, x), top + ScreenMargin);
    }
}
