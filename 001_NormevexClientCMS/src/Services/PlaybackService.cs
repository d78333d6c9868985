/*
 * Drives replay of a historic time range. Start starts the poller and gives it PlaybackUpdate as
 * its loop body. On each tick while IsPlaying is true, PlaybackUpdate reads the cursor time and
 * range from the time service, adds the step chosen through Skip and raises SetCursor on the UI.
 * StartPlayback, StopPlayback and Skip only change IsPlaying or the frame speed, and the poller
 * keeps looping either way.
 */
using System;
using System.Linq;
using System.Windows.Threading;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Client.CMS.Commands;
using Normevex.CoreDisplay.Services;
using Normevex.CoreDisplay.ViewModels;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.Client.CMS.Services
{
    /// <summary>
    /// Replays historic time by moving the plot cursor one frame per poll tick while IsPlaying is
    /// set, and drops back to Running mode at the start of the range once the next frame leaves the
    /// time range.
    /// </summary>
    public  sealed class PlaybackService : IPlaybackService, IClientService
    {
        /// <summary>
        /// Milliseconds. It is the step for DefaultPlayback and also the grid that sub-second steps
        /// are floored to.
        /// </summary>
        public const int DefaultInterval = 100;


        private readonly IPoller playbackPoller;
        private readonly ITimeService timeService;
        private readonly IStore editStore;
        /// <summary>
        /// Starts at DefaultPlayback, so frames advance by 100 ms until Skip picks another speed.
        /// </summary>
        private PlaybackIntervals playbackFrameInterval = PlaybackIntervals.DefaultPlayback; 

        public bool IsPlaying { get; private set; }
	

		public PlaybackService(IPoller playbackPoller, ITimeService timeService, IStore editStore)
		{
			this.playbackPoller = playbackPoller;
			this.timeService = timeService;
            IsPlaying = false;
            this.editStore = editStore;
        }

        public void Start()
        {
            if (playbackPoller != null)
            {
                playbackPoller.Start();
                playbackPoller.Loop(PlaybackUpdate);
                // Playback only starts on its own when the "Plot Time" setting is already
                // Historical; Running mode leaves the poller looping with IsPlaying false.
                if (GetPlaybackTimeMode() == TimeSeriesMode.Historical) StartPlayback();
            }
        }


        /// <summary>
        /// Falls back to Running when there is no edit store, no "Plot Time" entry (matched ignoring
        /// case) or the store query throws.
        /// </summary>
        private TimeSeriesMode GetPlaybackTimeMode()
        {
            var result = TimeSeriesMode.Running;
            try
            {
                if (editStore != null)
                {
                    var plotTimeSource = editStore.All(new TimeAndModeSetting()).FirstOrDefault(r => string.Compare(r.TimeSourceName, "Plot Time", true) == 0);
                    if (plotTimeSource != null)
                    {
                        result = plotTimeSource.Mode;
                    }
                }
            }
            catch (Exception)
            {

            }
            return result;
        }

        /// <summary>
        /// Maps the selected speed to the step added per tick. Paused and any unlisted value give
        /// zero, which makes each tick floor the cursor to 100 ms without moving it further.
        /// </summary>
        private TimeSpan Interval
        {
            get
            {
                TimeSpan result;
                switch (playbackFrameInterval)
                {
                    case PlaybackIntervals.DefaultPlayback:
                       result = TimeSpan.FromMilliseconds(DefaultInterval);
                        break;
                    case PlaybackIntervals.FastPlayback:
                        result = TimeSpan.FromSeconds(1);
                        break;
                    case PlaybackIntervals.FastFastPlayback:
                        result = TimeSpan.FromSeconds(5);
                        break;
                    case PlaybackIntervals.PausedPlayback:
                        result = TimeSpan.FromSeconds(0);
                        break;
                    default:
                        result = TimeSpan.FromSeconds(0);
                        break;
                }

                return result;
            }
        }
        private void PlaybackUpdate()
        {
            if (IsPlaying)
            {
               var time = timeService.GetTime(CacheId.Empty);

               // Example: a cursor at 10:00:00.237 floors to .200 and becomes .300 under
               // DefaultPlayback. Under FastPlayback it floors to 10:00:00 and becomes 10:00:01.
               // Frames therefore land on whole 100 ms or whole-second marks.
               var playbackTime = Interval < TimeSpan.FromSeconds(1) ? Floor(time.Item1, TimeSpan.FromMilliseconds(DefaultInterval))+Interval : Floor(time.Item1, TimeSpan.FromSeconds(1))+Interval;
                // In-range frames only move the cursor, and the time mode is left untouched.
                if (playbackTime.IsInRange(time.Item2.Start, time.Item2.End))
                {
                    Log.AtDebug("Playback time update "+playbackTime.ToString("hh:mm:ss.ff tt"));
                    UI.Update(() => UI.RaiseCommandHandlersSync(CmsCommands .SetCursor, playbackTime));
                }
                else
                {
                    // IsPlaying is cleared first so later ticks do nothing. Then the time service
                    // is reset to the range start in Running mode, and the cursor is moved to that
                    // same start.
                    IsPlaying = false;
                    timeService.SetTimeAndMode(time.Item2.Start, time.Item2, TimeSeriesMode.Running);
                    UI.Update(() => UI.RaiseCommandHandlersSync(CmsCommands.SetCursor, time.Item2.Start));
                }

            }
        }
        /// <summary>
        /// Subtracts the remainder of the ticks modulo the interval, so 237 ms with a 100 ms
        /// interval loses 37 ms. The interval must be non-zero, or the modulo throws.
        /// </summary>
        private static DateTime Floor(DateTime dateTime, TimeSpan interval)
        {
            return dateTime.AddTicks(-(dateTime.Ticks % interval.Ticks));
        }

        public void StartPlayback()
        {
            if (!IsPlaying)
            {
               var time = timeService.GetTime(CacheId.Empty);
               

               // This step is not floored. It is only used to test whether the first frame fits in
               // the range.
               var playbackTime = time.Item1 + Interval;

                // An unset time, or a first frame outside the range (checked with the extra false
                // argument), rewinds the cursor to the range start. Otherwise the cursor stays put
                // and the next tick advances it.
                if (playbackTime == DateTime.MinValue || !playbackTime.IsInRange(time.Item2.Start, time.Item2.End,false))
                {
                    playbackTime = time.Item2.Start;
                    UI.Update(() => UI.RaiseCommandHandlersSync(CmsCommands.SetCursor, playbackTime));
                }
                IsPlaying = true;
            }

        }

        public void StopPlayback()
        {
            IsPlaying = false;
        }

        public void Skip(PlaybackIntervals interval)
        {
            // Pausing also stops playback. Any other speed only changes the step, takes effect on
            // the next tick and does not start playback.
            if (interval == PlaybackIntervals.PausedPlayback) IsPlaying = false;
            playbackFrameInterval = interval;
        }
    }
}
