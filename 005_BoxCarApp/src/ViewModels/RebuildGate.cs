namespace BoxCar.App.ViewModels;

/// <summary>
/// Lets a surface hold off a live re-render of the state it draws from.
///
/// <para>Log pages are the first caller. They <see cref="Hold"/> after the first page
/// loads, because the event log and the shared service log are capped and FIFO: both
/// are constantly replaced as containers churn, and re-deriving a surface that was
/// already loaded is what throws its position away.</para>
///
/// <para>The surface stays wired to the same collections, so what is deferred is the
/// <i>rebuild</i>, not any data: the latest rebuild is replayed in full when the last
/// holder leaves.</para>
///
/// <para>It is a reference-counted set rather than a flag, because more than one surface
/// can be live at once, and a flag would release both when the first one left.</para>
/// </summary>
public sealed class RebuildGate
{
    // Reference identity, not equals: the holders are view-model instances, and two
    // equal-looking ones must not count as one hold.
    private readonly HashSet<object> _holders =
        new(ReferenceEqualityComparer.Instance);

    private Action? _deferred;

    public bool IsHeld => _holders.Count > 0;

    /// <summary>
    /// Runs the rebuild now, or remembers it until the gate is released.
    ///
    /// <para>Only the most recent rebuild is kept, so replaying on release rebuilds the
    /// surface once rather than once for every change that came in while held.</para>
    /// </summary>
    public void Run(Action rebuild)
    {
        // Later calls overwrite earlier ones, so with three changes while held only the third
        // rebuild survives and runs once on release.
        if (IsHeld)
        {
            _deferred = rebuild;
            return;
        }

        rebuild();
    }

    public void Hold(object holder) => _holders.Add(holder);

    public void Release(object holder)
    {
        // A holder that never held, or already released, does nothing: releasing twice cannot
        // flush early or drop another holder's count.
        if (!_holders.Remove(holder))
        {
            return;
        }

        if (!IsHeld)
        {
            Flush();
        }
    }

    /// <summary>For when the surfaces holding the gate are themselves going away.</summary>
    public void ReleaseAll()
    {
        // With no holders nothing can be deferred, since Run executes directly when not held, so
        // there is nothing to flush.
        if (_holders.Count == 0)
        {
            return;
        }

        _holders.Clear();
        Flush();
    }

    private void Flush()
    {
        // The deferred action is cleared before it runs, so a rebuild that calls Run again, or
        // throws, cannot leave it queued to replay twice.
        var deferred = _deferred;
        _deferred = null;
        deferred?.Invoke();
    }
}
