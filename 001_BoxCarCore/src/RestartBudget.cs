using System.Threading;

namespace BoxCar.Core;

/// <summary>
/// Counts restart attempts inside a time window, so a container that keeps crashing can be
/// recognised as a crash loop. When an attempt falls outside the current window, a new window
/// starts and the count begins again.
/// </summary>
public sealed class RestartBudget
{
    /// <summary>The default number of attempts allowed inside the window.</summary>
    public const int DefaultLimit = 3;

    private readonly int _limit;
    private readonly TimeSpan _window;
    private int _count;
    private readonly Lock _gate = new();
    /// <summary>
    /// Starting at MinValue makes the first attempt always open a fresh window.
    /// </summary>
    private DateTime _windowStart = DateTime.MinValue;

    public RestartBudget(int limit = DefaultLimit, TimeSpan? window = null)
    {
        // A limit below one would report every attempt as over budget.
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
        _limit = limit;
        _window = window ?? DefaultWindow;
    }

    /// <summary>The attempts recorded inside the current window.</summary>
    public int AttemptCount
    {
        get { lock (_gate) return _count; }
    }

    /// <summary>Record one attempt at <paramref name="now"/> and report whether the container is
    /// still within budget. False means the limit has been exceeded: the container is in a crash
    /// loop and should not be restarted again.</summary>
    public bool TryBegin(DateTime now)
    {
        lock (_gate)
        {
            // The window is fixed from its first attempt, not sliding; an attempt exactly one
            // window later still counts in the old one.
            if (now - _windowStart > _window)
            {
                _windowStart = now;
                _count = 0;
            }

            // The attempt is counted even when it goes over the limit, so AttemptCount can exceed
            // the limit.
            _count++;
            return _count <= _limit;
        }
    }

    /// <summary>The clockless overload uses UTC.</summary>
    public bool TryBegin() => TryBegin(DateTime.UtcNow);

    /// <summary>Forget the recorded attempts.</summary>
    public void Reset()
    {
        // The window start is kept, so attempts after a reset still fall in the same window until
        // it expires.
        lock (_gate) _count = 0;
    }

    /// <summary>The default length of the counting window.</summary>
    public static readonly TimeSpan DefaultWindow = TimeSpan.FromMinutes(5);
}
