using System;
using System.Diagnostics;
using System.Threading;
using Normevex.Client.CMS.Services;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Service;
using Normevex.Core.Threading;
using Normevex.CoreDisplay.DataSources;
using Normevex.CoreDisplay.Interfaces;
using Xunit;

namespace Normevex.Tests.Client
{
    /// <summary>
    /// Playback over the "Plot Time" source, created as CMSModule creates it (a 100 ms playback
    /// poller over the plot time service): once the next frame leaves the time range, playback stops
    /// and the plot time goes back to running over the range from its start.
    /// </summary>
    public class PlaybackTests
    {
        [Fact]
        public void PlaybackStopsAtTheEndOfTheRangeAndPlotTimeRunsFromItsStart()
        {
            var start = new DateTime(2026, 1, 5, 10, 0, 0, DateTimeKind.Local);
            var range = new Range<DateTime>(start, start.AddMilliseconds(150));
            // The data reaches the end of the range; running time follows the data's latest time.
            var dataTime = new RemoteDataTime();
            dataTime.SetLatestTime(range.End);
            var plotTime = new TimeAndModeService(TimeSources.Plot, null, null, null, null, null, "Plot Time", dataTime);
            plotTime.SetTimeAndMode(start, range, TimeSeriesMode.Historical);

            var playback = new PlaybackService(new Poller(100, "Playback poller"), plotTime, null);
            playback.Start();
            Assert.False(playback.IsPlaying);

            playback.StartPlayback();
            Assert.True(playback.IsPlaying);

            // One-second frames: the next frame, 10:00:01, lies past the 150 ms range.
            playback.Skip(PlaybackIntervals.FastPlayback);
            var watch = Stopwatch.StartNew();
            // The poller clears IsPlaying just before it sets the mode back to Running.
            while ((playback.IsPlaying || plotTime.GetTime(CacheId.Empty).Item3 != TimeSeriesMode.Running) && watch.ElapsedMilliseconds < 5000)
                Thread.Sleep(20);

            Assert.False(playback.IsPlaying);
            var time = plotTime.GetTime(CacheId.Empty);
            Assert.Equal(TimeSeriesMode.Running, time.Item3);
            Assert.Equal(range.Start, time.Item2.Start);
            Assert.Equal(range.End, time.Item2.End);
        }

        [Fact]
        public void PausingStopsPlayback()
        {
            var start = new DateTime(2026, 1, 5, 10, 0, 0, DateTimeKind.Local);
            var plotTime = new TimeAndModeService(TimeSources.Plot, null, null, null, null, null, "Plot Time");
            plotTime.SetTimeAndMode(start, new Range<DateTime>(start, start.AddMinutes(1)), TimeSeriesMode.Historical);
            var playback = new PlaybackService(null, plotTime, null);

            playback.StartPlayback();
            playback.Skip(PlaybackIntervals.FastFastPlayback);
            Assert.True(playback.IsPlaying);
            playback.Skip(PlaybackIntervals.PausedPlayback);
            Assert.False(playback.IsPlaying);
        }
    }
}
