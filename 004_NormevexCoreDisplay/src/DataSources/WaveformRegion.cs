using Normevex.Core;
using System;
using System.Collections.Generic;
using Normevex.Core.Domain;

namespace Normevex.CoreDisplay.DataSources
{      
    /// <summary>
    /// Summary of a waveform data pull that includes the start and endTime as well as all of the timestamps involved
    /// </summary>
    public class WaveformRegion
    {
        /// <summary>
        /// Holds a waveform request and its progress; the constructor stores the timestamps list as
        /// given, so later changes to that list show up here.
        /// </summary>
        public WaveformRegion(DateTime startTime, DateTime endTime, IList<NormevexValue> timestamps, int waveformPackageCount, bool isSingle)
        {
            StartTime = startTime;
            EndTime = endTime;
            Timestamps = timestamps;
            // The package count passed in becomes the per-stream limit on waveforms gathered
            // before a package is sent.
            MaxWaveformsBeforeSending = waveformPackageCount;
            // Progress starts at interval 1, sub-interval 0 and package 0, so a fresh region
            // always begins at the front of its timestamps.
            TimestampIndexInterval = 1;
            TimestampIndexSubInterval = 0;
            CurrentIndex = 0;
            // Set by the caller to tell a single recalled waveform apart from a whole range.
            IsSingleWaveform = isSingle;
        }

        /// <summary>
        /// The first timestamp occurring in the data
        /// </summary>
        public DateTime StartTime { get; set; }
        /// <summary>
        /// The last timestamp to occur in the data
        /// </summary>
        public DateTime EndTime { get; set; }
        /// <summary>
        /// A list of the timestamps which occur in the waveform
        /// </summary>
        public IList<NormevexValue> Timestamps { get; set; }
        /// <summary>
        /// The index of the current timestamp in the list of timestamps which this data is following
        /// </summary>
        public int TimestampIndexInterval { get; set; }
        /// <summary>
        /// The index of the current waveform within all timestamps which will be pulled
        /// Determines which waveform is currently being retrieved
        /// </summary>
        public int TimestampIndexSubInterval { get; set; }
        /// <summary>
        /// The current count of this package out of the total
        /// Ex: 3 / 22 when the 3rd package of 22 total packages is being prepared for sending
        /// </summary>
        public int CurrentIndex { get; set; }
        /// <summary>
        /// The maximum amount of waveform we will get for a given stream without sending a package
        /// This is determined by a hard-coded value + the amount of waveform currently in a package
        /// </summary>
        public int MaxWaveformsBeforeSending { get; set; }
        /// <summary>
        /// Used to determine whether a single waveform was recalled or an entire range
        /// </summary>
        public bool IsSingleWaveform { get; set; }
    }
}
