/*
 * Checks TransferPresentation's shown speed and remaining-time text. Update takes a byte count, a
 * reported speed, a receiving flag and a time in seconds, and returns the speed to show, which
 * depends on the earlier calls on the same instance.
 */
using DownloadManager.UI.Services;

namespace DownloadManager.UI.Tests;

public sealed class TransferPresentationTests
{
    [Fact]
    public void The_first_sample_takes_the_reported_speed()
    {
        var presentation = new TransferPresentation();

        Assert.Equal(5000, presentation.Update(100, 5000, receiving: true, seconds: 10));
    }

    [Fact]
    public void Two_seconds_without_byte_progress_give_zero()
    {
        var presentation = new TransferPresentation();
        presentation.Update(100, 5000, receiving: true, seconds: 10);

        // One second with the byte count unchanged still shows the reported speed, and at two
        // seconds the shown speed drops to 0.
        Assert.Equal(5000, presentation.Update(100, 5000, receiving: true, seconds: 11));
        Assert.Equal(0, presentation.Update(100, 5000, receiving: true, seconds: 12));
    }

    [Fact]
    public void Not_receiving_resets_so_the_next_sample_starts_fresh()
    {
        var presentation = new TransferPresentation();
        presentation.Update(100, 5000, receiving: true, seconds: 10);

        // Not receiving gives 0 and resets, so half a second later the next sample again takes its
        // reported speed, 800.
        Assert.Equal(0, presentation.Update(100, 5000, receiving: false, seconds: 11));
        Assert.Equal(800, presentation.Update(200, 800, receiving: true, seconds: 11.5));
    }

    /// <summary>
    /// Seconds left are remaining bytes over speed: 10,000 at 1000 per second gives 10 sec, and
    /// 7,260,000 gives 7,260 sec, shown as 2 hr 1 min; a zero total shows Estimating, and a
    /// finished download shows Finalizing.
    /// </summary>
    [Theory]
    [InlineData(0, 0, 1000, "Estimating…")]
    [InlineData(1000, 1000, 1000, "Finalizing…")]
    [InlineData(10_000, 0, 1000, "About 10 sec")]
    [InlineData(61_000, 0, 1000, "About 1 min 5 sec")]
    [InlineData(7_260_000, 0, 1000, "About 2 hr 1 min")]
    public void Remaining_time_text(long total, long downloaded, double speed, string expected)
    {
        Assert.Equal(expected, TransferPresentation.Remaining(total, downloaded, speed));
    }
}
