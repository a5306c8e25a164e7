using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SelvaFen.Core.Service;

/// <summary>
/// A Windows waitable timer armed with "resume", so a sleeping or hibernating computer wakes up at the set instant.
/// </summary>
public sealed class WakeTimer : IDisposable
{
    private const int ErrorNotSupported = 50;
    private const uint TimerAllAccess = 0x1F0003;

    /// <summary>
    /// flags 0 and a null name make an unnamed auto-reset timer that no other process can open by
    /// name.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeWaitHandle CreateWaitableTimerExW(nint attributes, string? name, uint flags, uint access);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetWaitableTimer(SafeWaitHandle timer, in long dueTime, int period, nint completion,
        nint argument, bool resume);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CancelWaitableTimer(SafeWaitHandle timer);

    private readonly SafeWaitHandle _timer;

    /// <exception cref="Win32Exception">No timer can be made here (also on every system other than Windows).</exception>
    public WakeTimer()
    {
        // Checked before any P/Invoke, so other systems get a Win32Exception rather than a
        // missing-library error.
        if (!OperatingSystem.IsWindows())
        {
            throw new Win32Exception(ErrorNotSupported, "Wake timers exist only on Windows.");
        }

        _timer = CreateWaitableTimerExW(0, null, 0, TimerAllAccess);
        if (_timer.IsInvalid)
        {
            throw new Win32Exception();
        }
    }

    /// <summary>The instant the timer is armed for (UTC), or null when it is off.</summary>
    public DateTime? ArmedUtc { get; private set; }

    /// <summary>Arms the timer for <paramref name="utc"/>, or turns it off for null.</summary>
    public void Set(DateTime? utc)
    {
        // Period 0 makes the timer fire once, and no completion routine is queued. A date before
        // 1601 makes ToFileTimeUtc throw before the timer is touched.
        var done = utc is { } at
            ? SetWaitableTimer(_timer, at.ToFileTimeUtc(), 0, 0, 0, resume: true)   // positive: an absolute instant
            : CancelWaitableTimer(_timer);
        // On failure ArmedUtc keeps its old value, so it only ever reports a state the system
        // accepted.
        if (!done)
        {
            throw new Win32Exception();
        }

        ArmedUtc = utc;
    }

    /// <summary>Closing the timer also cancels the wake-up.</summary>
    public void Dispose() => _timer.Dispose();
}
