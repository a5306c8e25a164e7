using System;

namespace SelvaFen.Core.Running;

/// <summary>
/// Remembers how long the tool has been continuously active, so scheduled runs know which missed
/// triggers happened while it was actually running (catch up) rather than before it was ever
/// started - e.g. days earlier on a personal computer that is switched off.
///
/// A jump between ticks means the machine slept or was suspended; the clock then restarts so that
/// time spent asleep never counts as catch up time.
/// </summary>
public sealed class ScheduleClock
{
    public static readonly TimeSpan MaxGap = TimeSpan.FromMinutes(2);

    private DateTime _lastTickUtc;

    public ScheduleClock(DateTime nowUtc)
    {
        WatchedSinceUtc = _lastTickUtc = nowUtc;
    }

    public DateTime WatchedSinceUtc { get; private set; }

    public void Tick(DateTime nowUtc)
    {
        // Only a forward gap longer than MaxGap restarts the watch, so ticks must come more often
        // than every two minutes.
        if (nowUtc - _lastTickUtc > MaxGap)
        {
            WatchedSinceUtc = nowUtc;
        }

        // Updated even after a restart, so the next gap is measured from this tick.
        _lastTickUtc = nowUtc;
    }
}
