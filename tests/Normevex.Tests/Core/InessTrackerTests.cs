using System;
using Normevex.Core.Adaptive;
using Xunit;

namespace Normevex.Tests.Core
{
    /// <summary>
    /// Iness adaptive thresholds: the tracker raises a channel's threshold while readings exceed
    /// it and lets it decay back, never below the configured value.
    /// </summary>
    public class InessTrackerTests
    {
        private static readonly long Second = TimeSpan.TicksPerSecond;

        [Fact]
        public void ThresholdRisesTowardHighReadingsAndDecaysBackToConfigured()
        {
            var tracker = new InessTracker(Guid.NewGuid(), Guid.NewGuid(), 1, 1f, 1);

            Assert.True(tracker.Update(3f, 10 * Second));
            Assert.Equal(1.1f, tracker.InessThreshold, 3);

            for (var i = 0; i < 40; i++)
            {
                tracker.Update(3f, (20 + i * 10) * Second);
            }
            Assert.Equal(3f, tracker.InessThreshold, 3);

            tracker.LastSentIness = 3f;
            for (var i = 0; i < 40; i++)
            {
                tracker.Update(0.2f, (1000 + i * 10) * Second);
            }
            Assert.Equal(1f, tracker.InessThreshold, 3);
        }

        [Fact]
        public void ReadingInsideTheDeadbandLeavesTheThreshold()
        {
            var tracker = new InessTracker(Guid.NewGuid(), Guid.NewGuid(), 1, 5f, 1);

            Assert.False(tracker.Update(5.05f, 10 * Second));
            Assert.Equal(5f, tracker.InessThreshold, 3);
        }
    }
}
