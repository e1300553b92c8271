namespace BoxCar.Core;

/// <summary>
/// The follow-tail decision for the logs pane, kept free of UI types so it is unit-testable.
/// Whether to stay pinned to the newest line is a pure function of the scroll offset.
/// </summary>
public static class LogFollow
{
    /// <summary>How far above the bottom the view may sit and still count as "at the bottom".</summary>
    public const double BottomTolerance = 8;

    /// <summary>True when a viewport of <paramref name="viewportHeight"/> scrolled to
    /// <paramref name="offsetY"/> inside content of <paramref name="extentHeight"/> shows the tail.</summary>
    public static bool IsAtBottom(double offsetY, double extentHeight, double viewportHeight)
    {
        // Content no taller than the viewport gives zero or a negative range; that case is handled
        // below so a short log always counts as following.
        var scrollable = extentHeight - viewportHeight;
        if (scrollable <= 0)
        {
            return true; // nothing to scroll, so nothing to leave
        }
        // With extent 1000 and viewport 400 the bottom offset is 600, so any offset from 592 up
        // still counts as the tail.
        return offsetY >= scrollable - BottomTolerance;
    }

    /// <summary>The decision after the user scrolls: follow when the view is at the tail, stop
    /// following once scrolled away from it.</summary>
    public static bool AfterScroll(double offsetY, double extentHeight, double viewportHeight)
        => IsAtBottom(offsetY, extentHeight, viewportHeight);

    /// <summary>Whether an appended line should scroll the pane to the newest entry.</summary>
    public static bool ShouldScrollOnAppend(bool isFollowing) => isFollowing;
}
