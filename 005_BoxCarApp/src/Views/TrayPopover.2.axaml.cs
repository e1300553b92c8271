/*
 * Builds the tray popover window entirely in code: window chrome, two theme resources, a large set
 * of class-based styles, and a docked layout of header, stale-engine banner, footer, quick links
 * and a scrolling list of groups. Each part reads its data through bindings by property name
 * against the window's DataContext and its colours through dynamic resource keys, so values and
 * themes can change without rebuilding the tree. BuildLayout runs the steps in order: window
 * properties, resources, AddStyles, then the parts, and finally a name scope for the shell border.
 * Groups are shown as TrayGroupView instances whose rows come from TemplateBuilders.BuildRow.
 * TrayGroupView forwards its menu open and close events to the popover that hosts it.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using BoxCar.App.Controls;
using BoxCar.App.ViewModels;

namespace BoxCar.App.Views;

public partial class TrayPopover : Avalonia.Controls.Window
{
    /// <summary>
    /// Wraps a resource key as a dynamic resource, which can be given to Bind or used as a Setter
    /// value; the target is looked up from the tree's resources and follows later changes to that
    /// key, such as a theme switch, instead of copying the value once.
    /// </summary>
    private static DynamicResourceExtension Resource(string key) => new DynamicResourceExtension(key);

    /// <summary>
    /// Sets up the whole window; AddStyles runs before any part is built, so the styles are in
    /// place when the parts are added and attached.
    /// </summary>
    private void BuildLayout()
    {
        Title = "BoxCar";
        // Fixed width; only the height follows the content, capped in practice by the group list's
        // MaxHeight of 480.
        Width = 460.0;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        Topmost = true;
        WindowDecorations = WindowDecorations.None;
        // Asks for a transparent window first and falls back to no transparency; with the
        // transparent Background below, only the rounded, shadowed Shell border is drawn, and the
        // margin around it leaves room for the shadow.
        TransparencyLevelHint = new[]
        {
            WindowTransparencyLevel.Transparent,
            WindowTransparencyLevel.None
        };
        Background = Brushes.Transparent;

        // AddDeferred runs each factory on the first request for its key, not now; lookups of the
        // two short keys then resolve to the themes stored under the longer keys.
        var resources = (ResourceDictionary)Resources;
        resources.AddDeferred("TrayGroupToggle", _ => CreateGroupToggleResource());
        resources.AddDeferred("TrayDisclosure", _ => CreateDisclosureResource());

        AddStyles();

        // The outer frame; its margin, corner radius, shadow and background come from the
        // Name("Shell") styles rather than being set here, so the translucent and flat classes can
        // replace them.
        var shell = new Border
        {
            Name = "Shell",
            BorderThickness = new Thickness(1.0),
            ClipToBounds = true
        };
        // Brush resources are bound instead of assigned so they follow theme changes.
        shell.Bind(Border.BorderBrushProperty, Resource("Brush.Border"));

        // DockPanel places children in the order they are added: header and banner at the top in
        // that order, footer at the very bottom with the quick links just above it, and the last
        // child, the group list, fills what is left. Changing the add order moves the parts, and a
        // part added after the group list would take the fill instead.
        var dockPanel = new DockPanel { LastChildFill = true };
        dockPanel.Children.Add(BuildHeader());
        dockPanel.Children.Add(BuildEngineBanner());
        dockPanel.Children.Add(BuildFooter());
        dockPanel.Children.Add(BuildOpenInSection());
        dockPanel.Children.Add(BuildGroupList());
        shell.Child = dockPanel;

        Content = shell;

        // Registering the shell under its name in this window's scope lets name lookups on the
        // window find it; Complete marks the scope finished.
        var nameScope = new NameScope();
        nameScope.Register("Shell", shell);
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>The two themes come from TrayPopover.axaml, which keeps them under their own keys.</summary>
    private ControlTheme CreateGroupToggleResource() => (ControlTheme)Resources["TrayGroupToggleTheme"]!;

    /// <summary>
    /// Same pattern as the group toggle theme: the deferred key is an alias that reads the stored
    /// theme on first use.
    /// </summary>
    private ControlTheme CreateDisclosureResource() => (ControlTheme)Resources["TrayDisclosureTheme"]!;

    /// <summary>One group (TrayPopover.2.axaml) whose rows are built by BuildRow.</summary>
    private Control CreateGroupItem() => new TrayGroupView
    {
        DataTemplates = { new FuncDataTemplate<TrayRowViewModel>((_, _) => TemplateBuilders.BuildRow(this)) },
    };

    /// <summary>
    /// Styles are added in order, and where two matching styles set the same property the later one
    /// wins; each variant therefore follows its base style, e.g. the settings size after tray-glyph
    /// and the destructive hover after the plain ghost hover.
    /// </summary>
    private void AddStyles()
    {
        // With the window 460 wide, the 14 px side margins leave the shell 432 px wide; the 20 px
        // bottom margin is the largest, leaving room for the shadow below.
        Styles.Add(new Style(x => x.OfType<Border>().Name("Shell"))
        {
            Setters =
            {
                new Setter(Layoutable.MarginProperty, new Thickness(14.0, 6.0, 14.0, 20.0)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(14.0)),
                new Setter(Border.BoxShadowProperty, Resource("Shadow.Popover")),
                new Setter(Border.BackgroundProperty, Resource("Brush.Surface"))
            }
        });
        // A shell with the translucent class keeps the base margin and shape and swaps only its
        // background brush.
        Styles.Add(new Style(x => x.OfType<Border>().Name("Shell").Class("translucent"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("Brush.Popover.Background"))
            }
        });
        // The flat class removes the margin, rounding and shadow so the shell fills the window
        // edge to edge.
        Styles.Add(new Style(x => x.OfType<Border>().Name("Shell").Class("flat"))
        {
            Setters =
            {
                new Setter(Layoutable.MarginProperty, new Thickness(0.0)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(0.0)),
                new Setter(Border.BoxShadowProperty, BoxShadows.Parse("none"))
            }
        });
        // Every Button in the window fades changes to its own background, border and text brushes
        // over 200 ms.
        Styles.Add(new Style(x => x.OfType<Button>())
        {
            Setters =
            {
                new Setter(Animatable.TransitionsProperty, new Transitions
                {
                    new BrushTransition { Property = TemplatedControl.BackgroundProperty, Duration = TimeSpan.FromMilliseconds(200) },
                    new BrushTransition { Property = TemplatedControl.BorderBrushProperty, Duration = TimeSpan.FromMilliseconds(200) },
                    new BrushTransition { Property = TemplatedControl.ForegroundProperty, Duration = TimeSpan.FromMilliseconds(200) }
                })
            }
        });

        // Small outlined chip buttons: transparent fill, border brush and muted text until
        // hovered.
        Styles.Add(new Style(x => x.OfType<Button>().Class("tray-chip"))
        {
            Setters =
            {
                new Setter(TemplatedControl.FontSizeProperty, 11.5),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10.0, 5.0, 10.0, 5.0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6.0)),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1.0)),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("Brush.Border")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("Brush.Text.Muted")),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))
            }
        });
        // Hover colours are set on the ContentPresenter inside the button's template, the element
        // that draws its background, border and content, rather than on the Button itself.
        Styles.Add(new Style(x => x.OfType<Button>().Class("tray-chip").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("Brush.Accent.Subtle")),
                new Setter(ContentPresenter.BorderBrushProperty, Resource("Brush.Accent")),
                new Setter(ContentPresenter.ForegroundProperty, Resource("Brush.Text.Primary"))
            }
        });

        // Compact 24 px high power button; its hover foreground uses the bright accent where the
        // chip uses primary text.
        Styles.Add(new Style(x => x.OfType<Button>().Class("tray-power"))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 24.0),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(9.0, 0.0, 9.0, 0.0)),
                new Setter(TemplatedControl.FontSizeProperty, 10.5),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6.0)),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1.0)),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("Brush.Border")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("Brush.Text.Muted")),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))
            }
        });
        // Same template-level hover as the chip, with the bright accent as text colour.
        Styles.Add(new Style(x => x.OfType<Button>().Class("tray-power").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("Brush.Accent.Subtle")),
                new Setter(ContentPresenter.BorderBrushProperty, Resource("Brush.Accent")),
                new Setter(ContentPresenter.ForegroundProperty, Resource("Brush.Accent.Bright"))
            }
        });

        // Square icon buttons of 24 by 24 with no padding and a transparent border, so only the
        // centred glyph shows until hover.
        Styles.Add(new Style(x => x.OfType<Button>().Class("tray-glyph"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 24.0),
                new Setter(Layoutable.HeightProperty, 24.0),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0.0)),
                new Setter(TemplatedControl.FontSizeProperty, 13.0),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6.0)),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1.0)),
                new Setter(TemplatedControl.BorderBrushProperty, Brushes.Transparent),
                new Setter(TemplatedControl.ForegroundProperty, Resource("Brush.Text.Muted")),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))
            }
        });
        // Buttons with both tray-glyph and settings grow to 26 by 26; BuildHeader gives the
        // settings button both classes.
        Styles.Add(new Style(x => x.OfType<Button>().Class("tray-glyph").Class("settings"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 26.0),
                new Setter(Layoutable.HeightProperty, 26.0)
            }
        });
        // On hover the glyph gets a surface background and a visible border, turning the icon into
        // a framed button.
        Styles.Add(new Style(x => x.OfType<Button>().Class("tray-glyph").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("Brush.Surface.Hover")),
                new Setter(ContentPresenter.BorderBrushProperty, Resource("Brush.Border")),
                new Setter(ContentPresenter.ForegroundProperty, Resource("Brush.Text.Primary"))
            }
        });

        // Filled accent button with no border, the only button style here with an accent
        // background at rest.
        Styles.Add(new Style(x => x.OfType<Button>().Class("tray-debug"))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 25.0),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10.0, 0.0, 10.0, 0.0)),
                new Setter(TemplatedControl.FontSizeProperty, 11.0),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6.0)),
                new Setter(TemplatedControl.BackgroundProperty, Resource("Brush.Accent")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("Brush.Text.OnAccent")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0.0)),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))
            }
        });
        // The glow shadow sits on the template's presenter, so it shows at rest as well as on
        // hover.
        Styles.Add(new Style(x => x.OfType<Button>().Class("tray-debug").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BoxShadowProperty, Resource("Shadow.Accent.Glow"))
            }
        });
        // Hover only swaps the fill to the accent hover brush and keeps the text brush on the
        // accent colour.
        Styles.Add(new Style(x => x.OfType<Button>().Class("tray-debug").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("Brush.Accent.Hover")),
                new Setter(ContentPresenter.ForegroundProperty, Resource("Brush.Text.OnAccent"))
            }
        });

        // Full-width, left-aligned monospace button on a raised surface.
        Styles.Add(new Style(x => x.OfType<Button>().Class("tray-prompt"))
        {
            Setters =
            {
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10.0, 8.0, 10.0, 8.0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8.0)),
                new Setter(TemplatedControl.FontFamilyProperty, Resource("Font.Mono")),
                new Setter(TemplatedControl.FontSizeProperty, 11.0),
                new Setter(TemplatedControl.BackgroundProperty, Resource("Brush.Surface.Hover")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1.0)),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("Brush.Border")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("Brush.Text.Primary")),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))
            }
        });
        // Same accent hover as the chip.
        Styles.Add(new Style(x => x.OfType<Button>().Class("tray-prompt").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("Brush.Accent.Subtle")),
                new Setter(ContentPresenter.BorderBrushProperty, Resource("Brush.Accent")),
                new Setter(ContentPresenter.ForegroundProperty, Resource("Brush.Text.Primary"))
            }
        });

        // Outlined, semi-bold footer button; BuildFooter uses it for the open button.
        Styles.Add(new Style(x => x.OfType<Button>().Class("tray-footer"))
        {
            Setters =
            {
                new Setter(TemplatedControl.FontSizeProperty, 12.0),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(11.0, 7.0, 11.0, 7.0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8.0)),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1.0)),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("Brush.Border")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("Brush.Text.Primary")),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))
            }
        });
        // Same accent hover as the chip and prompt styles.
        Styles.Add(new Style(x => x.OfType<Button>().Class("tray-footer").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("Brush.Accent.Subtle")),
                new Setter(ContentPresenter.BorderBrushProperty, Resource("Brush.Accent")),
                new Setter(ContentPresenter.ForegroundProperty, Resource("Brush.Text.Primary"))
            }
        });

        // Borderless, transparent text button for low-emphasis actions; BuildFooter uses it for
        // both quit buttons.
        Styles.Add(new Style(x => x.OfType<Button>().Class("tray-ghost"))
        {
            Setters =
            {
                new Setter(TemplatedControl.FontSizeProperty, 12.0),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10.0, 7.0, 10.0, 7.0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8.0)),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0.0)),
                new Setter(TemplatedControl.ForegroundProperty, Resource("Brush.Text.Muted")),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))
            }
        });
        // Plain ghost hover: surface background with primary text.
        Styles.Add(new Style(x => x.OfType<Button>().Class("tray-ghost").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("Brush.Surface.Hover")),
                new Setter(ContentPresenter.ForegroundProperty, Resource("Brush.Text.Primary"))
            }
        });
        // Ghost buttons that also carry destructive show error colours on hover; this style comes
        // after the plain ghost hover so its brushes win.
        Styles.Add(new Style(x => x.OfType<Button>().Class("tray-ghost").Class("destructive").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("Brush.Status.Error.Subtle")),
                new Setter(ContentPresenter.ForegroundProperty, Resource("Brush.Status.Error"))
            }
        });

        // Row backgrounds are transparent at rest and fade over 200 ms; the transition is on the
        // Border itself, which is the element the hover style changes.
        Styles.Add(new Style(x => x.OfType<Border>().Class("tray-row"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Brushes.Transparent),
                new Setter(Animatable.TransitionsProperty, new Transitions
                {
                    new BrushTransition { Property = Border.BackgroundProperty, Duration = TimeSpan.FromMilliseconds(200) }
                })
            }
        });
        // Hover sets the row's own background, so the transition above animates it.
        Styles.Add(new Style(x => x.OfType<Border>().Class("tray-row").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("Brush.Surface.Hover"))
            }
        });
        // A wash layer is invisible by default.
        Styles.Add(new Style(x => x.OfType<Border>().Class("tray-wash"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0.0)
            }
        });
        // With the failed class the wash shows as an error tint at 7% opacity.
        Styles.Add(new Style(x => x.OfType<Border>().Class("tray-wash").Class("failed"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("Brush.Status.Error")),
                new Setter(Visual.OpacityProperty, 0.07)
            }
        });
        // The edge strip is transparent unless failed, and then solid error colour, unlike the
        // faint wash.
        Styles.Add(new Style(x => x.OfType<Border>().Class("tray-edge"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Brushes.Transparent)
            }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("tray-edge").Class("failed"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("Brush.Status.Error"))
            }
        });
        // Accent and warning washes are always visible at 8% opacity; BuildEngineBanner uses the
        // warning one behind its text.
        Styles.Add(new Style(x => x.OfType<Border>().Class("accent-wash"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("Brush.Accent")),
                new Setter(Visual.OpacityProperty, 0.08)
            }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("warning-wash"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("Brush.Status.Warning")),
                new Setter(Visual.OpacityProperty, 0.08)
            }
        });

        // Small, widely spaced monospace label; the quick-links heading uses it.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("kicker"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, Resource("Font.Mono")),
                new Setter(TextBlock.FontSizeProperty, 9.5),
                new Setter(TextBlock.LetterSpacingProperty, 1.5),
                new Setter(TextBlock.ForegroundProperty, Resource("Brush.Text.Muted"))
            }
        });

        // Pill-shaped badge, outlined and transparent in its neutral state.
        Styles.Add(new Style(x => x.OfType<Border>().Class("tray-badge"))
        {
            Setters =
            {
                new Setter(Border.CornerRadiusProperty, new CornerRadius(11.0)),
                new Setter(Decorator.PaddingProperty, new Thickness(9.0, 3.0, 9.0, 3.0)),
                new Setter(Border.BorderThicknessProperty, new Thickness(1.0)),
                new Setter(Border.BorderBrushProperty, Resource("Brush.Border")),
                new Setter(Border.BackgroundProperty, Brushes.Transparent)
            }
        });
        // The badge's text colour is set from the badge's classes through a child selector, so the
        // child TextBlock needs no classes of its own.
        Styles.Add(new Style(x => x.OfType<Border>().Class("tray-badge").Child().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource("Brush.Text.Muted"))
            }
        });
        // success, warning and danger each recolour both the border and fill of the badge and, in
        // the next style, its text; BuildHeader binds these three classes to view-model flags.
        Styles.Add(new Style(x => x.OfType<Border>().Class("tray-badge").Class("success"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, Resource("Brush.Status.Running")),
                new Setter(Border.BackgroundProperty, Resource("Brush.Status.Running.Subtle"))
            }
        });
        // Text colour for a success badge, matching its border.
        Styles.Add(new Style(x => x.OfType<Border>().Class("tray-badge").Class("success").Child().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource("Brush.Status.Running"))
            }
        });
        // Warning badge border and fill.
        Styles.Add(new Style(x => x.OfType<Border>().Class("tray-badge").Class("warning"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, Resource("Brush.Status.Warning")),
                new Setter(Border.BackgroundProperty, Resource("Brush.Status.Warning.Subtle"))
            }
        });
        // Text colour for a warning badge.
        Styles.Add(new Style(x => x.OfType<Border>().Class("tray-badge").Class("warning").Child().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource("Brush.Status.Warning"))
            }
        });
        // Danger badge border and fill.
        Styles.Add(new Style(x => x.OfType<Border>().Class("tray-badge").Class("danger"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, Resource("Brush.Status.Error")),
                new Setter(Border.BackgroundProperty, Resource("Brush.Status.Error.Subtle"))
            }
        });
        // Text colour for a danger badge.
        Styles.Add(new Style(x => x.OfType<Border>().Class("tray-badge").Class("danger").Child().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource("Brush.Status.Error"))
            }
        });

        // Row status text is muted unless a warning or danger class raises it to a status colour.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("row-status"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource("Brush.Text.Muted"))
            }
        });
        // Warning colour for row status text.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("row-status").Class("warning"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource("Brush.Status.Warning"))
            }
        });
        // Error colour for row status text.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("row-status").Class("danger"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource("Brush.Status.Error"))
            }
        });
        // Group summary text is muted unless it carries danger.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("group-summary"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource("Brush.Text.Muted"))
            }
        });
        // Error colour for a group summary with danger.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("group-summary").Class("danger"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource("Brush.Status.Error"))
            }
        });
    }

    /// <summary>
    /// Top bar: brand tile, title with engine status line, summary badge and settings button, with
    /// a 1 px rule under it.
    /// </summary>
    private Control BuildHeader()
    {
        var header = new Border
        {
            Padding = new Thickness(16.0, 13.0, 16.0, 13.0),
            BorderThickness = new Thickness(0.0, 0.0, 0.0, 1.0)
        };
        DockPanel.SetDock(header, Dock.Top);
        header.Bind(Border.BorderBrushProperty, Resource("Brush.Border"));

        // Columns: brand tile, title area taking the spare width, badge, settings button; only the
        // title area shrinks when space runs short.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };

        var brandTile = new Border
        {
            Width = 26.0,
            Height = 26.0,
            CornerRadius = new CornerRadius(7.0),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0.0, 0.0, 10.0, 0.0),
            BorderThickness = new Thickness(1.0)
        };
        Grid.SetColumn(brandTile, 0);
        brandTile.Bind(Border.BackgroundProperty, Resource("Brush.Brand.Tile"));
        brandTile.Bind(Border.BorderBrushProperty, Resource("Brush.Brand.Tile.Border"));

        // The mark is drawn on an 81 by 55 canvas and scaled by the Viewbox. Inside the 26 px
        // tile, the 1 px border and 3 px margin leave 18 by 18, so the uniform scale is min(18/81,
        // 18/55) ≈ 0.222 and the mark renders about 18 by 12.
        var canvas = new Canvas { Width = 81.0, Height = 55.0 };
        // Three full-opacity bars all end at the canvas's right edge, since 33+48, 27+54 and 37+44
        // each give 81, and the last bottom is 40+15 = 55; the three smaller half-opacity bars sit
        // to their left.
        canvas.Children.Add(BrandBar(33.0, 0.0, 48.0, 15.0, 4.0, 1.0));
        canvas.Children.Add(BrandBar(27.0, 20.0, 54.0, 15.0, 4.0, 1.0));
        canvas.Children.Add(BrandBar(37.0, 40.0, 44.0, 15.0, 4.0, 1.0));
        canvas.Children.Add(BrandBar(4.0, 4.0, 22.0, 6.0, 3.0, 0.5));
        canvas.Children.Add(BrandBar(0.0, 24.0, 22.0, 6.0, 3.0, 0.5));
        canvas.Children.Add(BrandBar(8.0, 44.0, 22.0, 6.0, 3.0, 0.5));

        brandTile.Child = new Viewbox
        {
            Margin = new Thickness(3.0),
            Stretch = Stretch.Uniform,
            Child = canvas
        };
        grid.Children.Add(brandTile);

        var titleStack = new StackPanel
        {
            Spacing = 2.0,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(titleStack, 1);

        var title = new TextBlock
        {
            Text = "BoxCar",
            FontSize = 13.0,
            FontWeight = FontWeight.Bold,
            LetterSpacing = -0.13
        };
        title.Bind(TextBlock.ForegroundProperty, Resource("Brush.Text.Primary"));
        titleStack.Children.Add(title);

        // Status dot in an Auto column and text in the remaining width, so a long status is cut
        // rather than pushing the dot away.
        var statusGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };

        var statusDot = new StatusDot { DotSize = 7.0 };
        Grid.SetColumn(statusDot, 0);
        // The dot's tone is bound to the view model's EngineTone.
        statusDot.Bind(StatusDot.ToneProperty, new Binding("EngineTone"));
        statusGrid.Children.Add(statusDot);

        var statusText = new TextBlock
        {
            Margin = new Thickness(6.0, 0.0, 0.0, 0.0),
            FontSize = 10.5,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(statusText, 1);
        // The same text feeds the tooltip, so the full status stays readable when the ellipsis
        // trims it.
        statusText.Bind(TextBlock.TextProperty, new Binding("EngineStatusText"));
        statusText.Classes.Add("mono");
        statusText.Bind(ToolTip.TipProperty, new Binding("EngineStatusText"));
        statusText.Bind(TextBlock.ForegroundProperty, Resource("Brush.Text.Muted"));
        statusGrid.Children.Add(statusText);

        titleStack.Children.Add(statusGrid);
        grid.Children.Add(titleStack);

        var badge = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8.0, 0.0, 8.0, 0.0)
        };
        Grid.SetColumn(badge, 2);
        badge.Classes.Add("tray-badge");
        // Each class is switched on and off by its own boolean binding; the three are independent,
        // so the view model decides which of them are true at once.
        badge.BindClass("success", new Binding("SummarySuccess"), null!);
        badge.BindClass("warning", new Binding("SummaryWarning"), null!);
        badge.BindClass("danger", new Binding("SummaryDanger"), null!);

        var badgeText = new TextBlock { FontSize = 11.0 };
        badgeText.Bind(TextBlock.TextProperty, new Binding("RunningSummary"));
        badgeText.Classes.Add("mono");
        badge.Child = badgeText;
        grid.Children.Add(badge);

        // The settings and tray-glyph classes together make this a 26 by 26 glyph button.
        var settingsButton = new Button
        {
            Content = "⚙",
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(settingsButton, 3);
        settingsButton.Classes.Add("tray-glyph");
        settingsButton.Classes.Add("settings");
        ToolTip.SetTip(settingsButton, "Settings");
        settingsButton.Bind(Button.CommandProperty, new Binding("OpenSettingsCommand"));
        grid.Children.Add(settingsButton);

        header.Child = grid;
        return header;
    }

    /// <summary>
    /// Makes one rounded bar of the brand mark at the given canvas position, size, corner radius
    /// and opacity, filled from the bound brand brush so the mark follows theme changes.
    /// </summary>
    private static Rectangle BrandBar(double left, double top, double width, double height, double radius, double opacity)
    {
        var bar = new Rectangle
        {
            Width = width,
            Height = height,
            Opacity = opacity,
            RadiusX = radius,
            RadiusY = radius
        };
        Canvas.SetLeft(bar, left);
        Canvas.SetTop(bar, top);
        bar.Bind(Shape.FillProperty, Resource("Brush.Brand.Mark"));
        return bar;
    }

    /// <summary>
    /// Warning strip under the header, shown only while the bound IsStale value is true.
    /// </summary>
    private Control BuildEngineBanner()
    {
        var banner = new Border { BorderThickness = new Thickness(0.0, 0.0, 0.0, 1.0) };
        DockPanel.SetDock(banner, Dock.Top);
        banner.Bind(Visual.IsVisibleProperty, new Binding("IsStale"));
        banner.Bind(Border.BorderBrushProperty, Resource("Brush.Status.Warning.Subtle"));

        // A Panel stacks its children in the same space, so the wash added first lies behind the
        // text grid and tints the whole banner.
        var panel = new Panel();

        var wash = new Border();
        wash.Classes.Add("warning-wash");
        panel.Children.Add(wash);

        // Text takes the spare width and wraps; the start button keeps its natural width on the
        // right.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(16.0, 12.0, 16.0, 12.0)
        };

        var textStack = new StackPanel
        {
            Spacing = 2.0,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(textStack, 0);

        var bannerTitle = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold
        };
        bannerTitle.Bind(TextBlock.TextProperty, new Binding("StaleTitle"));
        bannerTitle.Bind(TextBlock.ForegroundProperty, Resource("Brush.Status.Warning"));
        textStack.Children.Add(bannerTitle);

        var bannerDetail = new TextBlock
        {
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap
        };
        bannerDetail.Bind(TextBlock.TextProperty, new Binding("StaleDetail"));
        bannerDetail.Bind(TextBlock.ForegroundProperty, Resource("Brush.Text.Muted"));
        textStack.Children.Add(bannerDetail);

        grid.Children.Add(textStack);

        // The primary class is not styled in this file.
        var startButton = new Button
        {
            Content = "Start engine",
            FontSize = 12.0,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10.0, 0.0, 0.0, 0.0)
        };
        Grid.SetColumn(startButton, 1);
        startButton.Classes.Add("primary");
        startButton.Bind(Button.CommandProperty, new Binding("StartEngineCommand"));
        grid.Children.Add(startButton);

        panel.Children.Add(grid);
        banner.Child = panel;
        return banner;
    }

    /// <summary>
    /// Bottom bar with the open button on the left and the quit buttons on the right.
    /// </summary>
    private Control BuildFooter()
    {
        var footer = new Border
        {
            Padding = new Thickness(16.0, 10.0, 16.0, 10.0),
            BorderThickness = new Thickness(0.0, 1.0, 0.0, 0.0)
        };
        DockPanel.SetDock(footer, Dock.Bottom);
        footer.Bind(Border.BorderBrushProperty, Resource("Brush.Border"));

        // The empty star column between the two Auto columns pushes the quit buttons to the right
        // edge.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        var openButton = new Button();
        Grid.SetColumn(openButton, 0);
        openButton.Classes.Add("tray-footer");
        // Opening the app shows the main window on its roster, the Containers section.
        openButton.Content = "Open BoxCar";
        openButton.CommandParameter = "Containers";
        openButton.Bind(Button.CommandProperty, new Binding("OpenSectionCommand"));
        grid.Children.Add(openButton);

        var quitStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2.0
        };
        Grid.SetColumn(quitStack, 2);

        // Quit leaves the engine running, as its tooltip says; the second button is marked
        // destructive so its hover turns to error colours.
        var quitButton = new Button { Content = "Quit" };
        quitButton.Classes.Add("tray-ghost");
        ToolTip.SetTip(quitButton, "Quit BoxCar and leave the engine running");
        quitButton.Bind(Button.CommandProperty, new Binding("QuitCommand"));
        quitStack.Children.Add(quitButton);

        var quitAndStopButton = new Button { Content = "Quit and stop engine" };
        quitAndStopButton.Classes.Add("tray-ghost");
        quitAndStopButton.Classes.Add("destructive");
        quitAndStopButton.Bind(Button.CommandProperty, new Binding("QuitAndStopEngineCommand"));
        quitStack.Children.Add(quitAndStopButton);

        grid.Children.Add(quitStack);
        footer.Child = grid;
        return footer;
    }

    /// <summary>
    /// Quick-links section docked above the footer, with a rule on its top edge.
    /// </summary>
    private Control BuildOpenInSection()
    {
        var section = new Border
        {
            Padding = new Thickness(16.0, 11.0, 16.0, 9.0),
            BorderThickness = new Thickness(0.0, 1.0, 0.0, 0.0)
        };
        DockPanel.SetDock(section, Dock.Bottom);
        section.Bind(Border.BorderBrushProperty, Resource("Brush.Border"));

        var stack = new StackPanel { Spacing = 8.0 };

        var kicker = new TextBlock { Text = "OPEN IN BOXCAR" };
        kicker.Classes.Add("kicker");
        stack.Children.Add(kicker);

        // Items are strings from the bound Sections list; the template ignores both factory
        // arguments, and each created item gets its string as DataContext through its item
        // container.
        var links = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(CreateQuickLinksPanel),
            ItemTemplate = new FuncDataTemplate<string>((_, _) => CreateQuickLinkItem())
        };
        links.Bind(ItemsControl.ItemsSourceProperty, new Binding("Sections"));
        stack.Children.Add(links);

        section.Child = stack;
        return section;
    }

    /// <summary>
    /// Fills the space the DockPanel leaves; MaxHeight 480 stops the window growing past that
    /// point, and longer lists scroll.
    /// </summary>
    private Control BuildGroupList()
    {
        // Horizontal scrolling is disabled so rows are laid out to the popover's width instead of
        // being measured with unlimited width.
        var scrollViewer = new ScrollViewer
        {
            MaxHeight = 480.0,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        // The whole list's opacity follows ListOpacity from the view model.
        scrollViewer.Bind(Visual.OpacityProperty, new Binding("ListOpacity"));

        // One TrayGroupView is created per TrayGroupViewModel in the bound Groups list, each with
        // its own row template that passes this popover to the row builder.
        var groups = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<TrayGroupViewModel>((_, _) => CreateGroupItem())
        };
        groups.Bind(ItemsControl.ItemsSourceProperty, new Binding("Groups"));

        scrollViewer.Content = groups;
        return scrollViewer;
    }
}

/// <summary>A group of the tray popover: its header with the power button and group menu, over its rows.</summary>
public partial class TrayGroupView : UserControl
{
    /// <summary>
    /// Loads the group view's markup; the two handlers below are wired from that markup.
    /// </summary>
    public TrayGroupView() => InitializeComponent();

    // The group menu holds the popover open just as a row menu does.
    private void OnRowMenuOpened(object? sender, EventArgs e) =>
        (TopLevel.GetTopLevel(this) as TrayPopover)?.OnRowMenuOpened(sender, e);

    /// <summary>
    /// Forwards the close to the popover like the open; when the view is not hosted in a
    /// TrayPopover the cast gives null and neither handler does anything.
    /// </summary>
    private void OnRowMenuClosed(object? sender, EventArgs e) =>
        (TopLevel.GetTopLevel(this) as TrayPopover)?.OnRowMenuClosed(sender, e);
}
