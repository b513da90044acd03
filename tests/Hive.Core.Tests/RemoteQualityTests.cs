using Hive.Core;

namespace Hive.Core.Tests;

public class RemoteQualityTests
{
    /// <summary>
    /// Timestamps come from the public Now field rather than the system clock, so tests move time
    /// by hand.
    /// </summary>
    sealed class ManualClock : TimeProvider
    {
        public long Now;
        /// <summary>
        /// A frequency of ticks per second lets Now advance by TimeSpan ticks, as the step-up test
        /// does.
        /// </summary>
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
        public override long GetTimestamp() => Now;
    }

    static readonly TimeSpan Fast = TimeSpan.FromMilliseconds(50), Slow = TimeSpan.FromMilliseconds(700);

    [Fact]
    public void StartsBalancedAndStepsDownAfterTwoSlowFramesInARow()
    {
        var quality = new AdaptiveScreenQuality(new ManualClock());
        Assert.Equal("Balanced", quality.Current.Name);
        quality.Observe(Slow, Fast, 1000);
        quality.Observe(Fast, Fast, 1000);
        // The fast frame breaks the run of slow ones, so Balanced (id 2) holds until two slow
        // frames arrive in a row.
        quality.Observe(Slow, Fast, 1000);
        Assert.Equal(2, quality.Current.Id);
        quality.Observe(Slow, Fast, 1000);
        Assert.Equal(1, quality.Current.Id);
    }

    [Fact]
    public void OneVerySlowOrLargeFrameStepsDownAtOnce()
    {
        var quality = new AdaptiveScreenQuality(new ManualClock());
        quality.Observe(TimeSpan.FromMilliseconds(1501), Fast, 1000);
        Assert.Equal(1, quality.Current.Id);
        quality.Observe(Fast, Fast, 900_001);
        Assert.Equal(0, quality.Current.Id);
        Assert.Throws<ArgumentOutOfRangeException>(() => quality.Observe(Fast, Fast, -1));
    }

    [Fact]
    public void TenFastFramesStepUpOnlyFiveSecondsAfterTheLastChange()
    {
        var clock = new ManualClock();
        var quality = new AdaptiveScreenQuality(clock);
        // The clock stays put, so ten fast frames leave id 2. After five seconds, one more fast
        // frame moves the level to 3.
        for (var i = 0; i < 10; i++) quality.Observe(Fast, Fast, 1000);
        Assert.Equal(2, quality.Current.Id);
        clock.Now += TimeSpan.FromSeconds(5).Ticks;
        quality.Observe(Fast, Fast, 1000);
        Assert.Equal(3, quality.Current.Id);
    }
}
