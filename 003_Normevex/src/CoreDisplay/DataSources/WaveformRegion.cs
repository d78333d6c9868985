using Normevex.Core;
using System;
using System.Collections.Generic;
using Normevex.Core.Domain;

namespace Normevex.CoreDisplay.DataSources
{

    public class WaveformRegion
    {
        /// <summary>
        /// TimestampIndexInterval defaults to 1 and TimestampIndexSubInterval to 0 when callers
        /// omit them.
        /// </summary>
        public WaveformRegion(DateTime startTime, DateTime endTime, IList<NormevexValue> timestamps, int waveformPackageCount, bool isSingle, int timestampIndexInterval = 1, int timestampIndexSubInterval = 0)
        {
            StartTime = startTime;
            EndTime = endTime;
            // The list is stored by reference, so later changes made by the caller are visible
            // through Timestamps.
            Timestamps = timestamps;
            // The constructor argument waveformPackageCount is stored as
            // MaxWaveformsBeforeSending; the two names refer to the same value.
            MaxWaveformsBeforeSending = waveformPackageCount;
            TimestampIndexInterval = timestampIndexInterval;
            TimestampIndexSubInterval = timestampIndexSubInterval;
            // CurrentIndex always starts at 0, so a new region begins fetching from the first
            // entry of Timestamps.
            CurrentIndex = 0;
            IsSingleWaveform = isSingle;
        }

        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }

        //Used for requesting direct time fetch
        public IList<NormevexValue> Timestamps { get; }
        public int TimestampIndexInterval { get; }
        public int TimestampIndexSubInterval { get; }

        //Count where sending took over while fetching
        public int CurrentIndex { get; set; }

        //Count of waveforms to be send before sending over
        public int MaxWaveformsBeforeSending { get; }

        //Find direct peak time to get waveform
        public bool IsSingleWaveform { get; }

    }
}
