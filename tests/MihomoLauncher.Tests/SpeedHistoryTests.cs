/*
 * Tests SpeedHistory, which folds rate samples for a tile into per-minute buckets. Each sample is
 * weighted by its seconds and added to its minute's down and up totals, seconds, sample count and
 * peak. GetTotal sums every bucket from the earliest minute on, and Clear removes both the buckets
 * and the total. The tile name is made unique because the store is reached through static members.
 */
using System;
using MihomoLauncher.Services;
using Xunit;

namespace MihomoLauncher.Tests
{
    public class SpeedHistoryTests
    {
        [Fact]
        public void SamplesFoldIntoMinuteBucketsAndTotals()
        {
            string tile = "speed-" + Guid.NewGuid().ToString("N");
            var now = DateTime.UtcNow;
            SpeedHistory.Add(tile, now.AddMinutes(-2), 500, 50, 1);
            SpeedHistory.Add(tile, now, 1000, 100, 1);
            SpeedHistory.Add(tile, now, 3000, 100, 2);

            // A two-minute window covers the current minute but not the sample from two minutes
            // ago; the later ten-minute window covers both.
            var recent = SpeedHistory.Get(tile, 2);
            var b = Assert.Single(recent);
            Assert.Equal(SpeedHistory.MinuteOf(now), b.Minute);
            // Rates are multiplied by their seconds: down is 1000*1 + 3000*2 = 7000, and up is
            // 100*1 + 100*2 = 300.
            Assert.Equal(1000 + 3000 * 2, b.Down);
            Assert.Equal(100 + 100 * 2, b.Up);
            Assert.Equal(3, b.Secs);
            Assert.Equal(2, b.Count);
            // The peak is the highest rate seen in the minute, not a weighted total.
            Assert.Equal(3000, b.PeakDown);
            Assert.Equal(2, SpeedHistory.Get(tile, 10).Count);

            var total = SpeedHistory.GetTotal(tile);
            // 500*1 from the older minute plus 7000 from the current one.
            Assert.Equal(500 + 7000, total.Down);
            Assert.Equal(SpeedHistory.MinuteOf(now.AddMinutes(-2)), total.Since);
            // TimeOf followed by MinuteOf has to land on the same minute again.
            Assert.Equal(SpeedHistory.MinuteOf(now), SpeedHistory.MinuteOf(SpeedHistory.TimeOf(SpeedHistory.MinuteOf(now))));

            SpeedHistory.Clear(tile);
            Assert.Empty(SpeedHistory.Get(tile, 10));
            Assert.Null(SpeedHistory.GetTotal(tile));
        }
    }
}
