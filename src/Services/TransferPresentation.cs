namespace DownloadManager.UI.Services;

/// <summary>
/// Keeps the visible One Speed value on the Render thread: the async IPC poll only
/// updates this display-owned state, and this gently smooths checkpoint cadence
/// while preserving a true zero-speed decay.
/// </summary>
public sealed class TransferPresentation
{
    private double _lastTime = double.NaN;
    private double _lastAdvance;
    private long _lastBytes;

    public double Speed { get; private set; }

    /// <summary>
    /// Returns the smoothed speed in bytes/s; not receiving resets state so the next sample starts
    /// fresh.
    /// </summary>
    public double Update(long bytes, long reportedSpeed, bool receiving, double seconds)
    {
        bytes = Math.Max(0, bytes);
        if (!receiving)
        {
            Reset();
            return 0;
        }

        // A first sample, a clock going backwards or bytes shrinking all restart from the reported
        // speed instead of blending with stale history.
        if (double.IsNaN(_lastTime) || seconds < _lastTime || bytes < _lastBytes)
        {
            // Real Seconds is a service-monotonicity marker. Adopt it and require
            // exact byte progress after a display resume/pause/service replacement;
            // never create a credited-bytes/elapsed-seconds average from equal raw
            // timestamps or from progress recorded before this transfer appeared.
            Speed = Math.Max(0, reportedSpeed);
            _lastAdvance = seconds;
        }
        else
        {
            if (bytes > _lastBytes) _lastAdvance = seconds;
            var elapsed = seconds - _lastTime;
            // Time-based smoothing weight: after 1.25 s of gap alpha is about 0.63, after 0.5 s
            // about 0.33, so irregular poll gaps blend consistently.
            var alpha = 1 - Math.Exp(-elapsed / 1.25);
            // From zero, the first real byte progress jumps straight to the reported speed instead
            // of ramping up.
            Speed = Speed <= 0 && bytes > _lastBytes
                ? Math.Max(0, reportedSpeed)
                : Speed + alpha * (Math.Max(0, reportedSpeed) - Speed);
            // Two seconds with no byte progress forces zero, whatever speed the service still
            // reports.
            if (seconds - _lastAdvance >= 2) Speed = 0;
        }
        _lastBytes = bytes;
        _lastTime = seconds;
        return Speed;
    }

    public void Reset()
    {
        _lastTime = double.NaN;
        Speed = 0;
    }

    public static string Remaining(long total, long downloaded, double speed)
    {
        if (total <= 0 || speed <= 0 || !double.IsFinite(speed)) return "Estimating…";
        if (downloaded >= total) return "Finalizing…";
        // Example: 10,000,000 bytes left at 100,000 bytes/s gives 100 s, rounded up to 100 and
        // shown as "About 1 min 40 sec".
        var seconds = Math.Ceiling(Math.Max(0d, (double)total - downloaded) / speed);
        if (!double.IsFinite(seconds) || seconds > TimeSpan.MaxValue.TotalSeconds)
            return "Estimating…";
        if (seconds < 60) return $"About {Math.Max(1, seconds):0} sec";
        // Past a minute, time rounds up to 5-second steps so the text doesn't flicker each poll.
        seconds = Math.Ceiling(seconds / 5) * 5;
        var h = Math.Floor(seconds / 3600);
        var m = Math.Floor((seconds % 3600) / 60);
        return h >= 1 ? $"About {h:0} hr {m:0} min" : $"About {m:0} min {seconds % 60:0} sec";
    }
}
