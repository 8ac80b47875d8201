namespace DownloadManager.UI.Services;

/// <summary>Timestamped speed samples (bytes/s) for the sparkline.</summary>
public sealed class SpeedHistory
{
    private readonly List<(double Seconds, double Speed)> _samples = new();

    public IReadOnlyList<(double Seconds, double Speed)> Samples => _samples;

    public void Add(double seconds, double speed)
    {
        if (!double.IsFinite(seconds) || !double.IsFinite(speed)) return;
        // Time going backwards means the service restarted, so old samples are dropped.
        if (_samples.Count > 0 && seconds < _samples[^1].Seconds)
        {
            // Service UptimeSeconds is an independent monotonic clock; a smaller
            // value means the service restarted. Stale high-water samples would
            // otherwise erase reconnected traffic for 30 s.
            _samples.Clear();
        }
        // Samples closer than half a second to the last one are ignored, which caps the 30-second
        // window at about 61 points; the count trim below enforces that bound.
        if (_samples.Count > 0 && seconds - _samples[^1].Seconds < 0.5) return;
        _samples.Add((seconds, Math.Max(0, speed)));
        _samples.RemoveAll(sample => sample.Seconds < seconds - 30);
        if (_samples.Count > 61) _samples.RemoveRange(0, _samples.Count - 61);
    }
}
