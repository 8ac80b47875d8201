/*
 * Checks SpeedHistory's sample window: a time earlier than the last sample clears the old samples,
 * a sample under half a second after the last one is dropped, and samples more than thirty seconds
 * older than the newest are removed.
 */
using DownloadManager.UI.Services;

namespace DownloadManager.UI.Tests;

public sealed class SpeedHistoryTests
{
    [Fact]
    public void A_clock_going_back_clears_the_old_samples()
    {
        var history = new SpeedHistory();
        history.Add(10, 100);
        history.Add(11, 200);

        // 5 is earlier than 11, so both older samples go and only (5, 300) remains.
        history.Add(5, 300);

        Assert.Equal([(5d, 300d)], history.Samples);
    }

    [Fact]
    public void Samples_under_half_a_second_apart_are_dropped()
    {
        var history = new SpeedHistory();
        history.Add(10, 100);

        history.Add(10.4, 200);
        Assert.Single(history.Samples);

        history.Add(10.5, 300);
        Assert.Equal(2, history.Samples.Count);
    }

    [Fact]
    public void Only_the_last_thirty_seconds_are_kept()
    {
        var history = new SpeedHistory();
        history.Add(0, 1);
        history.Add(10, 2);

        // At 31 the sample from 0 is 31 seconds old and goes, while the one from 10 is 21 seconds
        // old and stays.
        history.Add(31, 3);

        Assert.Equal([(10d, 2d), (31d, 3d)], history.Samples);
    }
}
