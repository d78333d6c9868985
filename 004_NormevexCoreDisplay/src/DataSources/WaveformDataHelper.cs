using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Domain;

namespace Normevex.CoreDisplay.DataSources   
{
    public class WaveformDataHelper
    {
        #region constants
        public const double MinimumDeltaChange = 0.75;
        public const int MaxWaveformSampleCount = 100000;
        public const int ToleranceForForwardSeekingWaveformInMs = 500;
        private const int TimestampToleranceInMilliseconds = 2; //milliseconds
        private const int InitialWaveformSampleCount = 50000;
        private const int NumberOfWaveformConstantsPerWaveform = 2;
        public const int MinimumTickResolution = 1600;
        #endregion constants

        #region members
        private CacheId waveformId;
        private IList<CacheId> associatedIds;

        #endregion members

        #region properties

        /// <summary>
        ///     Gets the identifier for the waveform.
        /// </summary>
        /// <value>
        ///     The identifier for the waveform.
        /// </value>
        public CacheId Id
        {
            get { return waveformId; }
        }

        /// <summary>
        ///     Gets the associated ids.
        /// </summary>
        /// <value>
        ///     The associated ids.
        /// </value>
        public IList<CacheId> AssociatedIds
        {
            get { return associatedIds; }
        }

        private IDictionary<CacheId, object> waveformInformation;
        /// <summary>
        ///     Gets the waveform information.
        /// </summary>
        /// <value>
        ///     The waveform information.
        /// </value>
        public IDictionary<CacheId, object> WaveformInformation
        {
            get { return waveformInformation; }
        }

        /// <summary>
        ///     Gets or sets the associated values.
        /// </summary>
        /// <value>
        ///     The associated values.
        /// </value>
        public IDictionary<CacheId, List<NormevexValue>> AssociatedValues { get; private set; }

        /// <summary>
        ///     Gets or sets the waveform count.
        /// </summary>
        /// <value>
        ///     The waveform count.
        /// </value>
        public int WaveformCount { get; private set; }

        /// <summary>
        ///     Gets or sets the sent waveform count.
        /// </summary>
        /// <value>
        ///     The sent waveform count.
        /// </value>
        public int SentWaveformCount { get; set; }

        /// <summary>
        ///     Gets or sets the next query time.
        /// </summary>
        /// <value>
        ///     The next query time.
        /// </value>
        public DateTime NextQueryTime { get; set; }

        /// <summary>
        ///     Gets or sets the cancel token.
        /// </summary>
        /// <value>
        ///     The cancel token.
        /// </value>
        public CancellationTokenSource CancelToken { get; set; }

        /// <summary>
        ///     Gets or sets the max waveforms.
        /// </summary>
        /// <value>
        ///     The max waveforms.
        /// </value>
        public int MaxWaveforms { get; private set; }

        /// <summary>
        ///     Gets or sets the size of the query.
        /// </summary>
        /// <value>
        ///     The size of the query.
        /// </value>
        public int QuerySampleCount { get; private set; }

        /// <summary>
        ///     Gets or sets the percent overlap.
        /// </summary>
        /// <value>
        ///     The percent overlap.
        /// </value>
        public float PercentOverlap { get; set; }

        /// <summary>
        ///     Gets or sets the size of the waveform query.
        /// </summary>
        /// <value>
        ///     The size of the waveform query.
        /// </value>
        public int WaveformQuerySize { get; set; }

        /// <summary>
        ///     Gets or sets the raw waveform sample count.
        /// </summary>
        /// <value>
        ///     The raw waveform sample count.
        /// </value>
        public int RawWaveformSampleCount { get; set; }

        /// <summary>
        ///     Gets or sets the continuous waveform sample delta percent tolerance.
        /// </summary>
        /// <value>
        ///     The continuous waveform sample delta percent tolerance.
        /// </value>
        public float ContinuousWaveformSampleDeltaPercentTolerance { get; set; }

        /// <summary>
        ///     Gets or sets the multiple waveforms.
        /// </summary>
        /// <value>
        ///     The multiple waveforms.
        /// </value>
        public IList<IList<NormevexValue>> MultipleWaveforms { get; private set; }

        /// <summary>
        ///     Gets or sets the raw waveform samples.
        /// </summary>
        /// <value>
        ///     The raw waveform samples.
        /// </value>
        public IList<NormevexValue> AllWaveformSamples { get; set; }        
        
        /// <summary>
        /// Gets or sets the raw waveform sample index.
        /// </summary>
        /// <value>
        /// The raw waveform sample index.
        /// </value>
        public int AllWaveformSampleIndex { get; private set; }

        #endregion  properties

        /// <summary>
        ///     Initializes for a waveform bucket. The following are cleared: MultipleWaveforms
        /// </summary>
        public void InitializeForWaveformBucket()
        {
            WaveformCount = 0;
            MultipleWaveforms = new List<IList<NormevexValue>>();
        }

        private IList<NormevexValue> continuousSampleBuffer = new List<NormevexValue>();

        /// <summary>
        /// Initializes a new instance of the <see cref="WaveformDataHelper"/> class.
        /// </summary>
        /// <param name="waveformId">The waveform identifier.</param>
        /// <param name="associatedIds">The associated ids.</param>
        /// <param name="waveformInformation">The waveform information.</param>
        /// <param name="maxWaveforms">The maximum waveforms.</param>
        public WaveformDataHelper(CacheId waveformId, IList<CacheId> associatedIds,
            IDictionary<CacheId, object> waveformInformation, int maxWaveforms)
        {
            this.waveformId = waveformId;
            this.associatedIds = associatedIds;
            this.waveformInformation = waveformInformation;
            MaxWaveforms = maxWaveforms;
            NextQueryTime = DateTime.MaxValue;
            QuerySampleCount = InitialWaveformSampleCount;
            SentWaveformCount = 0;
            PercentOverlap = 0f;
            WaveformQuerySize = 0;
            ContinuousWaveformSampleDeltaPercentTolerance = 2f;
            AllWaveformSamples = new List<NormevexValue>();

            AssociatedValues = new Dictionary<CacheId, List<NormevexValue>>();
            foreach (CacheId id in this.associatedIds)
                AssociatedValues.Add(id, new List<NormevexValue>());
            CancelToken = new CancellationTokenSource();
            InitializeForWaveformBucket();
        }

        /// <summary>
        /// Clones this instance.  Used for caching flows
        /// </summary>
        /// <returns></returns>
        public WaveformDataHelper Clone()
        {
            // The copy shares the cancellation source and the id and information collections with
            // this instance. Samples and waveforms are not copied; the constructor resets them.
            return new WaveformDataHelper(waveformId, associatedIds, waveformInformation, MaxWaveforms)
            {
                CancelToken = CancelToken,
                PercentOverlap = PercentOverlap,
                WaveformQuerySize = WaveformQuerySize,
                RawWaveformSampleCount = RawWaveformSampleCount,
                ContinuousWaveformSampleDeltaPercentTolerance = ContinuousWaveformSampleDeltaPercentTolerance,
                NextQueryTime = NextQueryTime
            };
        }

        /// <summary>
        /// Determines whether the specified t1 is in tolerance.
        /// </summary>
        /// <param name="t1">The t1.</param>
        /// <param name="t2">The t2.</param>
        /// <param name="sampleDifference">The sample difference.</param>
        /// <returns>
        ///   <c>true</c> if the specified t1 is in tolerance; otherwise, <c>false</c>.
        /// </returns>
        private bool IsInTolerance(DateTime t1, DateTime t2, TimeSpan sampleDifference)
        {
            // The tolerance is the given spacing plus a fixed 500 ms allowance, in either
            // direction.
            return Math.Abs((t1 - t2).TotalMilliseconds) <= (sampleDifference.TotalMilliseconds + ToleranceForForwardSeekingWaveformInMs);
        }

        public IList<NormevexValue> FindContiguousSampleForward(IList<NormevexValue> waveformSamplesAfterTimestamp, bool isSync, DateTime waveformQueryTime)
        {
            IList<NormevexValue> contigousSampleList = new List<NormevexValue>();

            if (waveformSamplesAfterTimestamp.Count > 0)
            {
                DateTime dataTime = waveformSamplesAfterTimestamp[0].TimeValue;
                // Check if first sample is after timestamp; if it is continue, else pick the best sample
                // if the waveformSamplesAfterTimestamp has data times before the timestamp, don't evaluate for tolerance...
                if ((dataTime.ToUniversalTime() < waveformQueryTime.ToUniversalTime()) ||
                     IsInTolerance(waveformSamplesAfterTimestamp[0].TimeValue.ToUniversalTime(), waveformQueryTime.ToUniversalTime(), new TimeSpan()))
                {
                    if (isSync)
                    {
                        contigousSampleList = GetContiguousSamplesSync(waveformSamplesAfterTimestamp);
                    }
                    else
                    {
                        contigousSampleList = GetContiguousSamplesAsync(waveformSamplesAfterTimestamp);
                    }
                }
            }

            return contigousSampleList;
        }

        /// <summary>
        /// The smaller of the first two gaps is used, so that one late sample does not widen the
        /// starting spacing. Fewer than three samples gives MaxValue, which makes the continuity
        /// check accept any gap.
        /// </summary>
        private TimeSpan InitialDelta(IList<NormevexValue> waveformSamples )
        {
            // Knowing the time spent for each waveform will help us determine if the next sample is valid
            if (waveformSamples.Count >= 3)
            {
                TimeSpan delta1 = waveformSamples[1].TimeValue - waveformSamples[0].TimeValue;
                TimeSpan delta2 = waveformSamples[2].TimeValue - waveformSamples[1].TimeValue;
                // take the smallest of the 2 deltas.
                return delta1 < delta2 ? delta1 : delta2;
            }

            return TimeSpan.MaxValue;
        }

        /// <summary>
        /// Asynchronous data: keeps samples while each gap stays within the tolerance of the
        /// running spacing, and stops at the first gap that does not.
        /// </summary>
        private IList<NormevexValue> GetContiguousSamplesAsync(IList<NormevexValue> waveformSamples)
        {
            IList<NormevexValue> contigousSampleList = new List<NormevexValue>();
            TimeSpan sampleDifference;
            sampleDifference = InitialDelta(waveformSamples);
            NormevexValue previousValue = null;
            NormevexValue sample = null;

            // ReSharper disable once ForCanBeConvertedToForeach  // I need the index, which can't be done with for each
            // visit the current waveform
            for (int sampleIndex = 0; sampleIndex < waveformSamples.Count; sampleIndex++)
            {
                sample = waveformSamples[sampleIndex];                
                // visit a single value of the current waveform
                if (previousValue.IsNotNull())
                {
                    if (!IsContinuous(previousValue, sample, sampleDifference, ContinuousWaveformSampleDeltaPercentTolerance))
                        break; // break at discontinuity in current waveform

                    // Adjust the spacing of the next values if velocity slows down, but not switch down for phase value
                    if (!sample.IsPhaseTrigger && sample.TimeValue != previousValue.TimeValue)
                    {
                        TimeSpan timeDelta = sample.TimeValue - previousValue.TimeValue;
                        // Leave the time spacing the same if the delta change is less than a set percentage
                        if (timeDelta.Ticks > sampleDifference.Ticks * MinimumDeltaChange)
                        {
                            // Lowest delta allowed 1/64 of a tick to ensure that the samples don't pile in on each other
                            sampleDifference = timeDelta.Ticks < MinimumTickResolution ? new TimeSpan(MinimumTickResolution) : timeDelta;
                        }
                    }
                }

                contigousSampleList.Add(sample);
                // Adjust the previous value only when the sample is not phase - so that, the "ContinuousWaveformSampleDeltaPercentTolerance" can be 
                // applied correctly even after the end of a speed revolution
                if (!sample.IsPhaseTrigger)
                {
                    previousValue = sample;
                }
            }

            return contigousSampleList;
        }

        /// <summary>
        /// Synchronous data: collects whole revolutions between phase triggers. It stops when the
        /// last vibration gap before a trigger falls outside tolerance, or when a revolution is
        /// longer than the previous one plus the percent tolerance.
        /// </summary>
        private IList<NormevexValue> GetContiguousSamplesSync(IList<NormevexValue> waveformSamples)
        {
            List<NormevexValue> cSamples = new List<NormevexValue>();
            NormevexValue startPhaseTrigger = null;
            NormevexValue endPhaseTrigger = null;
            NormevexValue lastVibrationSample = null;
            NormevexValue sample = waveformSamples.Count > 0 ? waveformSamples[0] : null;
            List<NormevexValue> revSamples = new List<NormevexValue>();
            TimeSpan revDiff = TimeSpan.MinValue;
            bool isSyncContinuous = false;
            TimeSpan revDiffInTolerance = new TimeSpan();

            // ReSharper disable once ForCanBeConvertedToForeach  // I need the index, which can't be done with for each
            // visit the current waveform
            for (int sampleIndex = 0; sampleIndex < waveformSamples.Count; sampleIndex++)
            {
                sample = waveformSamples[sampleIndex];
                // The current waveform samples can contain full SYNC profile (multiple cycles)
                // So, check for the start and end of the cycle, using vibration sample count
                if (sample.IsPhaseTrigger)
                {
                    if (startPhaseTrigger.IsNull()) // First time - mark the start
                    {
                        startPhaseTrigger = sample;
                        // Vibration samples seen before the first trigger are dropped, so every
                        // revolution begins with a trigger.
                        revSamples.Clear(); // clear it in case of any leftover samples (this can happen with Raw Waveform configuration, when vibration sample count != processed wvaeform sample count
                    }
                    else
                    {
                        if (lastVibrationSample.IsNotNull())
                        {
                            // The revolution counts as continuous only if the trigger is close to
                            // the last vibration sample: within the last vibration gap plus 500
                            // ms.
                            isSyncContinuous = IsInTolerance(lastVibrationSample.TimeValue,
                                sample.TimeValue, revDiffInTolerance);
                        }
                        endPhaseTrigger = sample; // mark the end
                    }
                }
                else
                {
                    // Current sample is the last vibration sample, within this cycle
                    if (sample.IsNotNull() && lastVibrationSample.IsNotNull())
                    {
                        revDiffInTolerance = sample.TimeValue - lastVibrationSample.TimeValue;
                    }                    


                    lastVibrationSample = sample;
                    revSamples.Add(sample);
                }

                // Found a cycle start and end, now append the complete data as one cycle
                if (startPhaseTrigger.IsNotNull() && endPhaseTrigger.IsNotNull())
                {
                    // if the time interval is in tolerance, determine if it is a
                    // valid rev (revolution) - else, simply break and prepare the waveform from the samples collected so far...
                    if (isSyncContinuous && (revDiff == TimeSpan.MinValue || IsSyncContinuous(endPhaseTrigger.TimeValue - startPhaseTrigger.TimeValue, revDiff, ContinuousWaveformSampleDeltaPercentTolerance)))
                    {// continue
                        revSamples.Insert(0, startPhaseTrigger);
                        cSamples.Append(revSamples);
                        revDiff = endPhaseTrigger.TimeValue - startPhaseTrigger.TimeValue;
                        // The end trigger becomes the start of the next revolution, so each
                        // trigger is shared by two neighbouring revolutions and is added only
                        // once.
                        startPhaseTrigger = endPhaseTrigger;
                        endPhaseTrigger = null;
                        revSamples.Clear();
                    }
                    else
                    {
                        isSyncContinuous = false;
                        break;
                    }

                }          
            }

            // The trailing part of a revolution is kept only when the run never broke, or when no
            // complete revolution was found. In that case the leftover samples are all there is to
            // return.
            if (isSyncContinuous || cSamples.Count == 0)
            {
                if (startPhaseTrigger.IsNotNull())
                {
                    revSamples.Insert(0, startPhaseTrigger);
                }
                cSamples.Append(revSamples); // add the rest of the samples (whatever in revSamples)
            }
           
            return cSamples;
        }

        /// <summary>
        /// Finds the contiguous sample reverse.
        /// </summary>
        /// <param name="currentContiguousSamples">The current contiguous samples.</param>
        /// <param name="waveformSamplesBeforeTimestamp">The waveform samples before timestamp.</param>
        /// <returns></returns>
        public IList<NormevexValue> FindContiguousSamplesReverse(IList<NormevexValue> currentContiguousSamples, IList<NormevexValue> waveformSamplesBeforeTimestamp, bool isSync)
        {
            IList<NormevexValue> contigousSampleList = new List<NormevexValue>();

            if (isSync)
            {
                contigousSampleList = GetContiguousSamplesReverseSync(currentContiguousSamples,
                    waveformSamplesBeforeTimestamp);
            }
            else
            {
                contigousSampleList = GetContiguousSamplesReverseAsync(currentContiguousSamples,
                    waveformSamplesBeforeTimestamp);
            }

            return contigousSampleList;
        }

        private IList<NormevexValue> GetContiguousSamplesReverseAsync(IList<NormevexValue> currentContiguousSampleList, IList<NormevexValue> previousWaveformSamples)
        {
            IList<NormevexValue> contigousSampleList = currentContiguousSampleList;
            NormevexValue firstValue = null; // Check for the first sample
            NormevexValue sample = null;
            // Without at least two current samples, the starting spacing is 500 ms.
            TimeSpan sampleDifference = new TimeSpan(0, 0, 0, 0, ToleranceForForwardSeekingWaveformInMs);
            if (contigousSampleList.Count > 0 && contigousSampleList[0].IsNotNull())
            {
                firstValue = contigousSampleList[0];
                if (contigousSampleList.Count > 1 && contigousSampleList[1].IsNotNull())
                {
                    sampleDifference = (contigousSampleList[1].TimeValue).ToUniversalTime() -
                                       firstValue.TimeValue.ToUniversalTime();
                }
            }

            // Walks backward, adding earlier samples to the front until the list reaches
            // WaveformQuerySize.
            for (int pvSampleIndex = previousWaveformSamples.Count - 1;
                pvSampleIndex >= 0 && contigousSampleList.Count < WaveformQuerySize;
                pvSampleIndex--)
            {
                sample = previousWaveformSamples[pvSampleIndex];
                if (firstValue.IsNotNull())
                {
                    // Iterate over the waveform record samples
                    if (!IsContinuous(sample, firstValue, sampleDifference,
                        ContinuousWaveformSampleDeltaPercentTolerance) ||
                        !IsInTolerance(firstValue.TimeValue, sample.TimeValue, sampleDifference))
                        break; // break at discontinuity

                    if (!sample.IsPhaseTrigger)
                    {
                        if ((sample.TimeValue).ToUniversalTime() != (firstValue.TimeValue).ToUniversalTime())
                        {
                            sampleDifference = firstValue.TimeValue.ToUniversalTime() -
                                               sample.TimeValue.ToUniversalTime();
                        }
                    }
                }

                contigousSampleList.Insert(0, sample);
                // Adjust the previous value only when the sample is not phase - so that, the "ContinuousWaveformSampleDeltaPercentTolerance" can be 
                // applied correctly even after the end of a speed revolution
                if (!sample.IsPhaseTrigger)
                {
                    firstValue = sample;
                }
            }

            return contigousSampleList;
        }

        /// <summary>
        /// Works backward one revolution at a time, adding earlier revolutions in front of the
        /// current list while their trigger timing stays continuous.
        /// </summary>
        private IList<NormevexValue> GetContiguousSamplesReverseSync(IList<NormevexValue> currentContiguousSampleList, IList<NormevexValue> previousWaveformSamples)
        {
            IList<NormevexValue> contigousSampleList = currentContiguousSampleList;
            NormevexValue lastVibrationSample = null; // Check for the first sample
            NormevexValue sample = null;
            NormevexValue startPhaseTrigger = null;
            NormevexValue endPhaseTrigger = null;
            NormevexValue firstSample = null;
            List<NormevexValue> revSamples = new List<NormevexValue>();
            TimeSpan revDiff = TimeSpan.MinValue;
            TimeSpan revDiffInTolerance = new TimeSpan();
            bool isSyncContinuous = false;

            if (contigousSampleList.Count > 0 && contigousSampleList[0].IsNotNull())
            {
                startPhaseTrigger = contigousSampleList[0];
                // The first two triggers of the current list give the revolution length used as
                // the reference. If there is no second trigger, any first revolution is accepted.
                var secondRevolutionSample = contigousSampleList.Skip(1).FirstOrDefault(v => v.IsPhaseTrigger);
                if (secondRevolutionSample.IsNotNull())
                    revDiff = (secondRevolutionSample.TimeValue) - startPhaseTrigger.TimeValue;
            }

            for (int prevSampleIndex = previousWaveformSamples.Count - 1;
                 prevSampleIndex >= 0 && contigousSampleList.Count < WaveformQuerySize;
                 prevSampleIndex--)
            {
                // Only samples strictly earlier than the current start trigger are looked at, so
                // samples already in the list are not added again.
                if (startPhaseTrigger.IsNull() || startPhaseTrigger.TimeValue > previousWaveformSamples[prevSampleIndex].TimeValue)
                {
                    sample = previousWaveformSamples[prevSampleIndex];

                    // The backward-waveform record can contain full SYNC profile (multiple cycles)
                    // So, check for the start and end of the cycle, using vibration sample count
                    if (sample.IsPhaseTrigger)
                    {
                        if (startPhaseTrigger.IsNull()) // first time - mark the start (last revolution trigger for the waveform to build)
                        {
                            startPhaseTrigger = sample;
                            // The first trigger found going backward closes the revolution that
                            // leads into the current list. Vibration samples gathered before it
                            // are placed in front of the list together with the trigger.
                            contigousSampleList = InsertRev(revSamples, contigousSampleList, startPhaseTrigger);

                        }
                        else
                        {
                            endPhaseTrigger = sample;
                        }
                    }
                    else
                    {
                        if (revSamples.Count == 0)
                        {
                            lastVibrationSample = sample;
                        }
                        // Current sample is the last vibration sample, within this cycle
                        if (sample.IsNotNull() && firstSample.IsNotNull())
                        {
                            revDiffInTolerance = firstSample.TimeValue - sample.TimeValue;
                        }
                        revSamples.Insert(0, sample);
                        firstSample = sample;
                    }

                    // Found a cycle start and end, now append the complete data as one cycle
                    if (startPhaseTrigger.IsNotNull() && endPhaseTrigger.IsNotNull())
                    {
                        // The order is start minus end, because going backward the end trigger is
                        // the earlier one.
                        TimeSpan currentRevTimeSpan = startPhaseTrigger.TimeValue - endPhaseTrigger.TimeValue;

                        isSyncContinuous = false;

                        if (lastVibrationSample.IsNotNull())
                        {
                            isSyncContinuous = IsInTolerance(startPhaseTrigger.TimeValue, lastVibrationSample.TimeValue, revDiffInTolerance);
                        }

                        // if the time interval is in tolerance, determine if it is a
                        // valid rev (revolution) - else, simply break and prepare the waveform from the samples collected so far...
                        if (isSyncContinuous && (revDiff == TimeSpan.MinValue || IsSyncContinuous(currentRevTimeSpan, revDiff, ContinuousWaveformSampleDeltaPercentTolerance)))
                        {// continue
                            contigousSampleList = InsertRev(revSamples, contigousSampleList, endPhaseTrigger);
                            revDiff = currentRevTimeSpan;
                            startPhaseTrigger = endPhaseTrigger;
                            endPhaseTrigger = null;
                        }
                        else
                        {
                            break; // break at discontinuity
                        }

                    }
                }
                
            }

            return contigousSampleList;
        }

        /// <summary>
        /// Adds the trigger and the revolution's samples in front of nextValues, then empties
        /// revValues so the next revolution starts empty.
        /// </summary>
        private static IList<NormevexValue> InsertRev(List<NormevexValue> revValues, IList<NormevexValue> nextValues, NormevexValue phaseTrigger)
        {
            List<NormevexValue> tempRevValues = new List<NormevexValue>();
            revValues.Insert(0, phaseTrigger);
            tempRevValues = revValues.Append(nextValues).ToList();
            revValues.Clear();

            return tempRevValues;
        }


        /// <summary>
        /// Processes the waveform samples.
        /// </summary>
        /// <param name="queryTimeRange">The query time range.</param>
        /// <param name="queryTimestamp">The query timestamp.</param>
        /// <param name="region">The region.</param>
        /// <param name="isSync"> </param>
        /// <param name="isRawWaveform"></param>
        /// <param name="isDcCoupled"></param>
        /// <param name="getWaveformSamples">The get waveform samples.</param>
        /// <param name="configuredWaveformSize"></param>
        public void ProcessWaveformSamples(Range<DateTime> queryTimeRange, DateTime queryTimestamp, WaveformRegion region,
            bool isSync, bool isRawWaveform, bool isDcCoupled,
            Func<WaveformDataHelper, DateTime, DateTime, int, bool, bool, IList<TimeSeriesData>>
                getWaveformSamples, int configuredWaveformSize)
        {
            bool isDone = false;
            if (isRawWaveform)
            {
                // Raw Samples
                AllWaveformSamples.Clear();
                AllWaveformSampleIndex = 0;
            }

            while ((CancelToken.IsNull() || !CancelToken.IsCancellationRequested) && !isDone)
            {
                while (AllWaveformSampleIndex < AllWaveformSamples.Count &&
                       NextQueryTime < DateTime.MaxValue.AddDays(-1) &&
                       (AllWaveformSamples[AllWaveformSampleIndex].IsNotNull() &&
                        (AllWaveformSamples[AllWaveformSampleIndex].TimeValue.ToUniversalTime() <=
                         region.EndTime.ToUniversalTime() || region.IsSingleWaveform) &&
                        MultipleWaveforms.Count < (region.MaxWaveformsBeforeSending * region.TimestampIndexInterval) &&
                        (CancelToken.IsNull() || !CancelToken.IsCancellationRequested)))
                {
                    // Find the next contiguous sample with respect to the last value in firstTime list
                    IList<NormevexValue> firstTime =
                        FindContiguousSampleForward(AllWaveformSamples.Skip(AllWaveformSampleIndex).ToList(), isSync,
                            AllWaveformSamples[AllWaveformSampleIndex].TimeValue).ToList();

                    if (firstTime.Count >= WaveformQuerySize)
                    {
                        var processedSamples = PerformOverlap(firstTime, PercentOverlap, WaveformQuerySize, isDcCoupled, isRawWaveform, false, region.MaxWaveformsBeforeSending);
                        // Moves forward by the samples actually consumed, minus those still
                        // sitting in the unfinished buffer, so the next search starts at the
                        // buffer's first sample.
                        AllWaveformSampleIndex += processedSamples - continuousSampleBuffer.Count(v => !v.IsWaveformStart);
                        if (AllWaveformSampleIndex < AllWaveformSamples.Count)
                        {
                            NextQueryTime = AllWaveformSamples[AllWaveformSampleIndex].TimeValue.ToUniversalTime();
                            // Since we are going back to the actual samples for the next pass, clear a unused buffer samples
                            continuousSampleBuffer.Clear();
                        }
                        else
                        {
                            NextQueryTime = AllWaveformSamples[AllWaveformSamples.Count - 1].TimeValue.ToUniversalTime();
                        }
                    }
                    else
                    {
                        // The contiguous run ended before the data ran out, so there is a gap. The
                        // run is skipped, and it is kept as a waveform only when its length is an
                        // exact multiple of the raw sample count.
                        if (firstTime.Count < (AllWaveformSamples.Count - AllWaveformSampleIndex))
                        {
                            // Because we found discontinuity while building the waveform, pick another query time
                            if (RawWaveformSampleCount != 0 && (firstTime.Count % RawWaveformSampleCount == 0))
                            {   // Build waveform only if the next sampel set is at right sample count (i.e. at nammming multiples of raw sample count)
                                PerformOverlap(firstTime, PercentOverlap, firstTime.Count, isDcCoupled, isRawWaveform, false, region.MaxWaveformsBeforeSending);
                            }
                            AllWaveformSampleIndex += firstTime.Count;
                        }
                        else
                        {
                            // The run reached the end of the fetched data. Leave this loop so more
                            // data can be fetched starting at NextQueryTime.
                            break;
                        }
                    }
                    
                }

                isDone = true;
                // Fetches more data only if the send limit has not been reached, the current
                // position is still within the region end, and a next query time is set.
                // DateTime.MaxValue means no further query.
                if (MultipleWaveforms.Count < (region.MaxWaveformsBeforeSending * region.TimestampIndexInterval) &&
                    (AllWaveformSampleIndex >= AllWaveformSamples.Count ||
                     AllWaveformSamples[AllWaveformSampleIndex].TimeValue.ToUniversalTime() <=
                     region.EndTime.ToUniversalTime()) &&
                    (NextQueryTime < DateTime.MaxValue.AddDays(-1)))
                {
                    IList<TimeSeriesData> waveformData = getWaveformSamples.Invoke(this, NextQueryTime,
                        queryTimeRange.End,
                        QuerySampleCount,
                        true, isRawWaveform);
                    DateTime prevEndTime = NextQueryTime;
                    // Cleared before the fetch result is checked, so a null result or missing
                    // vibration data ends the fetching.
                    NextQueryTime = DateTime.MaxValue;
                    if (waveformData.IsNotNull())
                    {
                        // first pick vibration
                        TimeSeriesData vibrationData = waveformData.FirstOrDefault(tsd => !DataReference.IsSpeedReference(tsd.RelationshipTypeID));
                        if (vibrationData.IsNotNull())
                        {
                            using (var associatedOrderedIds = AssociatedIds.GetEnumerator())
                            {
                                while (associatedOrderedIds.MoveNext())
                                {
                                    var assId = associatedOrderedIds.Current;
                                    var data = waveformData.FirstOrDefault(tsd => tsd.Id == assId.Id);
                                    if (data.IsNotNull())
                                    {
                                        // Get the last data from the existing set, that was added by the previous call
                                        DateTime lastDataTime = DateTime.MinValue;
                                        // Only points later than the last stored point are
                                        // appended, so overlapping fetches do not duplicate
                                        // associated values.
                                        if (AssociatedValues[assId].Count > 0)
                                        {
                                            lastDataTime = AssociatedValues[assId][AssociatedValues[assId].Count - 1].TimeValue;
                                        }
                                        AssociatedValues[assId].Append(data.Points.Where(pt => pt.TimeValue > lastDataTime));
                                    }
                                }
                            }

                            AllWaveformSamples = vibrationData.Points;
                            AllWaveformSampleIndex = 0;
                            // A fetch shorter than one waveform means the data is used up, so this
                            // is the last pass.
                            isDone = AllWaveformSamples.Count < WaveformQuerySize;
                            if (AllWaveformSamples.Count > 0)
                            {
                                NextQueryTime = AllWaveformSamples[AllWaveformSamples.Count - 1].TimeValue.ToUniversalTime();
                                // A fetch that does not move past the previous query time would
                                // loop forever, so it stops here.
                                if (NextQueryTime < prevEndTime)
                                {
                                    // We are not moving ahead in time, so, break here.
                                    isDone = true;
                                    NextQueryTime = DateTime.MaxValue;
                                }
                            }
                        }
                    }

                }
            }

            // If the processing finished within the range, but did not end with the waveformsamples.count, then use the actual waveform size to perform overlap
            if (AllWaveformSampleIndex == 0 && AllWaveformSamples.Count >= configuredWaveformSize)
            {
                PerformOverlap(AllWaveformSamples, PercentOverlap, WaveformQuerySize, isDcCoupled, isRawWaveform, AllWaveformSamples.Count == configuredWaveformSize, region.MaxWaveformsBeforeSending);
            }
        }

        public int PerformOverlap(IList<NormevexValue> waveformSamples, float overlapPercent, int waveformSize, bool isDCCoupled, bool isRawWaveform, bool isFinal, int maxWaveformsToProcess)
        {
            int processedSamples;
            IList<IList<NormevexValue>> splitWaveforms = OverlapWaveforms(waveformSamples, overlapPercent, waveformSize,
                isFinal, maxWaveformsToProcess, out processedSamples);
            for (int waveformCount = 0; waveformCount < splitWaveforms.Count; waveformCount++)
            {
                AddWaveform(isDCCoupled, isRawWaveform, splitWaveforms[waveformCount]);
            }

            return processedSamples;
        }

        private void AddWaveform(bool isDCCoupled, bool isRawWaveform, IList<NormevexValue> waveformSamples)
        {
            // The offset is removed only from processed waveforms that are not DC coupled. Raw and
            // DC-coupled waveforms keep their values.
            if (!isRawWaveform && !isDCCoupled)
            {
                PerformDCOffset(waveformSamples);
            }
            MultipleWaveforms.Add(waveformSamples);
            WaveformCount++;
        }


        /// <summary>
        /// Performs the DC offset.
        /// </summary>
        /// <param name="waveformSamples">The waveform samples.</param>
        private void PerformDCOffset(IList<NormevexValue> waveformSamples)
        {
            if (waveformSamples.Count > 0)
            {
                int wfConstantCount = 0;
                // Start, end and phase-trigger markers are counted here and left out of the mean.
                // Their values are not shifted either, because they are not vibration data.
                double total = waveformSamples.Sum(wf =>
                {
                    double val = wf.DataValue;
                    if (IsWaveformStart(wf) || IsWaveformEnd(wf) || IsPhaseTrigger(wf))
                    {
                        wfConstantCount++;
                        val = 0;

                    }
                    return val;
                });


                float avg = 0;
                // If the waveform has only markers, the division would be by zero, so it is
                // skipped.
                if (waveformSamples.Count != wfConstantCount)
                {
                    avg = (float)(total / (waveformSamples.Count - wfConstantCount));
                    // ReSharper disable once ConvertToLambdaExpression
                    waveformSamples.Each(wf =>
                    {
                        if (!IsWaveformStart(wf) && !IsWaveformEnd(wf) && !IsPhaseTrigger(wf))
                        {
                            wf.DataValue -= avg;
                        }
                    });
                }
            }
        }

        /// <summary>
        ///     Buffers to waveform.
        /// </summary>
        /// <param name="waveformSamples">The waveform samples.</param>
        /// <param name="waveformSize">Size of the waveform.</param>
        /// <returns></returns>
        public IList<NormevexValue> BufferToWaveform(IList<NormevexValue> waveformSamples, int waveformSize)
        {
            List<NormevexValue> lastWaveform = null;
            // Only a non-empty set smaller than the waveform size is wrapped. The wrap removes any
            // existing markers and adds fresh start and end markers with Invalid status at the
            // first and last times. Any other set gives null.
            if (waveformSamples.Count > 0 && waveformSamples.Count < waveformSize)
            {
                lastWaveform = new List<NormevexValue>();
                lastWaveform.Add(new NormevexValue(waveformSamples[0].TimeValue, 0, (uint)NormevexValue.WaveformStatus.Invalid) { IsWaveformStart = true });
                lastWaveform.Append(waveformSamples.Where(wfs => !wfs.IsWaveformStart && !wfs.IsWaveformEnd));
                lastWaveform.Add(new NormevexValue(waveformSamples[waveformSamples.Count - 1].TimeValue, 0, (uint)NormevexValue.WaveformStatus.Invalid) { IsWaveformEnd = true });
            }

            return lastWaveform;
        }

        /// <summary>
        ///     Overlaps the waveforms.
        /// </summary>
        /// <param name="waveformSamples">The waveform samples.</param>
        /// <param name="percentOverlap">The percent overlap.</param>
        /// <param name="waveformSize">Size of the waveform.</param>
        /// <param name="useLastSamples">should we use the last sample, even if incomplete? (waveform end)</param>
        /// <param name="maxWaveformsToProcess"></param>
        /// <param name="processedSampleIndex"></param>
        /// <returns></returns>
        private IList<IList<NormevexValue>> OverlapWaveforms(IList<NormevexValue> waveformSamples, float percentOverlap, int waveformSize, bool useLastSamples, int maxWaveformsToProcess, out int processedSampleIndex)
        {
            processedSampleIndex = 0;
            IList<IList<NormevexValue>> waveformList = new List<IList<NormevexValue>>();
            // Out-of-range overlap or a non-positive size returns the whole input as one waveform,
            // with every sample's status flags merged into a single status, and empties the
            // carry-over buffer.
            if (percentOverlap < 0 || percentOverlap >= 1f || waveformSize <= 0)
            {
                var waveformStatus = (uint)NormevexValue.WaveformStatus.Invalid;
                waveformSamples.Each(wfSample => waveformStatus.SetFlag(wfSample.Status));
                var waveform = waveformSamples.Select(wf => new NormevexValue(wf.TimeValue, wf.DataValue, waveformStatus)).ToList();
                waveformList.Add(waveform);
                processedSampleIndex = waveformSamples.Count;
                continuousSampleBuffer.Clear();
                return waveformList;
            }

            IList<IList<NormevexValue>> incompleteWaveforms = new List<IList<NormevexValue>>();

            int sampleCount = 0;
            // Samples between successive overlapping waveform starts. Example: size 1024, overlap
            // 0.5 gives 512, so a new waveform opens every 512 vibration samples. Overlap must
            // stay below 1 or this would be zero and the modulo below would divide by zero; the
            // guard above rejects that case.
            int delta = Convert.ToInt32(waveformSize * (1 - percentOverlap));
            bool hasNewWaveform = false;
            bool precedingWaveformStartFound = false;
            bool startWaveformInserted = false;
            processedSampleIndex = 0;
            // Stops once the caller's limit of finished waveforms is reached. processedSampleIndex
            // then tells the caller how far the input was consumed.
            while (processedSampleIndex < waveformSamples.Count && waveformList.Count < maxWaveformsToProcess)
            {
                if (!waveformSamples[processedSampleIndex].IsWaveformEnd &&
                        !waveformSamples[processedSampleIndex].IsWaveformStart)
                {
                    if (!waveformSamples[processedSampleIndex].IsPhaseTrigger)
                    {
                        // if there is no preceding Start-Waveform and we are at the overlap-boundary, 
                        // start a waveform *without* any start-trigger since the actual start-trigger
                        // will be the end of the previous waveform
                        if ((sampleCount % delta == 0) && !hasNewWaveform)
                        {
                            startWaveformInserted = true;
                            // Once phase triggers have been seen, a vibration sample never opens a
                            // waveform itself; the next phase trigger does that.
                            if (!precedingWaveformStartFound)
                                incompleteWaveforms.Add(
                                    new List<NormevexValue> 
                                    {
                                        new NormevexValue(waveformSamples[processedSampleIndex].TimeValue
					                        , 810000, waveformSamples[processedSampleIndex].Status){IsWaveformStart= true}
					        });
                        }
                        hasNewWaveform = false;
                    }
                    else
                    {
                        // A phase trigger opens a waveform when a vibration sample has just
                        // reached a boundary, or when the trigger itself falls on one. This makes
                        // synchronous waveforms begin at a revolution mark.
                        if (startWaveformInserted || sampleCount % delta == 0)
                        {
                            precedingWaveformStartFound = true;
                            // start a new (overlapping) waveform
                            incompleteWaveforms.Add(
                                         new List<NormevexValue>
				                            {
					                            new NormevexValue(waveformSamples[processedSampleIndex].TimeValue, 0, (uint)NormevexValue.WaveformStatus.Invalid)
					                            {
						                            IsWaveformStart = true
					                            }
				                            });
                            startWaveformInserted = false;
                            hasNewWaveform = true;
                        }
                    }

                    // The count is raised for phase triggers too, so the spacing of waveform
                    // starts counts every non-marker sample.
                    sampleCount++;

                    // Append for every waveform that is being accumlated so far
                    for (var waveformCount = 0; waveformCount < incompleteWaveforms.Count; waveformCount++)
                    {
                        // Each open waveform gets its own copy of the sample, so the DC offset
                        // applied to one overlapping waveform leaves the others unchanged.
                        incompleteWaveforms[waveformCount].Add(new NormevexValue(waveformSamples[processedSampleIndex].TimeValue, waveformSamples[processedSampleIndex].DataValue, waveformSamples[processedSampleIndex].Status));
                    }


                    // Found and leaving the current waveform: add end trigger and mark waveform as complete
                    if (incompleteWaveforms.Count > 0 && incompleteWaveforms[0].Count - 1 == waveformSize)
                    {
                        incompleteWaveforms[0].Add(new NormevexValue(waveformSamples[processedSampleIndex].TimeValue, 810001, waveformSamples[processedSampleIndex].Status)
                        {
                            IsWaveformEnd = true
                        });
                        waveformList.Add(incompleteWaveforms[0]);
                        incompleteWaveforms.RemoveAt(0);
                    }
                }

                processedSampleIndex += 1;
            }

            // When isFinal is set, a partly filled oldest waveform is closed with an end marker
            // and returned, unless it already ends with one.
            if (useLastSamples && incompleteWaveforms.Count > 0 && incompleteWaveforms[0].Count > 0 &&
                    !(incompleteWaveforms[0])[incompleteWaveforms[0].Count - 1].IsWaveformEnd)
            {
                incompleteWaveforms[0].Add(new NormevexValue(incompleteWaveforms[0][incompleteWaveforms[0].Count-1].TimeValue, 0, incompleteWaveforms[0][incompleteWaveforms[0].Count - 1].Status)
                {
                    IsWaveformEnd = true
                });
                waveformList.Add(incompleteWaveforms[0]);
            }
            // The unfinished oldest waveform becomes the carry-over buffer. ProcessWaveformSamples
            // subtracts its length from the processed count, so those samples are read again on
            // the next pass.
            if (incompleteWaveforms.Count > 0)
            {
                continuousSampleBuffer = incompleteWaveforms[0];
            }
            else
            {
                continuousSampleBuffer.Clear();
            }
            return waveformList;
        }

        public bool IsSyncContinuous(TimeSpan spanOfCurrentRev, TimeSpan spanOfPreviousRev, float deltaPercentTolerance)
        {
            bool isContinuous = false;
            long currentTicks = spanOfCurrentRev.Ticks;
            // The current revolution may be longer than the previous one by the given fraction,
            // but it may always be shorter. Example: previous 1000 ticks with tolerance 2 allows
            // up to 3000.
            float previousTicksWithTolerance = spanOfPreviousRev.Ticks +
                (spanOfPreviousRev.Ticks * deltaPercentTolerance);

            // Determines of the time difference between 2 phase triggers is within acceptable percentage (tolerance)
            // using the duration from the previoud two phase triggers
            if (currentTicks <= previousTicksWithTolerance)
            {
                isContinuous = true;
            }
            return isContinuous;
        }
        /// <summary>
        /// Determines whether two samples are continuous
        /// </summary>
        /// <param name="prevSample"></param>
        /// <param name="curSample"></param>
        /// <param name="previousSampleDelta"></param>
        /// <param name="deltaPercentTolerance"></param>
        /// <returns></returns>
        public bool IsContinuous(NormevexValue prevSample, NormevexValue curSample, TimeSpan previousSampleDelta, float deltaPercentTolerance)
        {
            bool isContinuous = false;
            if (prevSample.IsNotNull() && curSample.IsNotNull())
            {
                // Determines of the time difference between 2 samples is within acceptable percentage (tolerance)
                // using the previous sample's delta
                long currentTicks = curSample.TimeValue.Ticks - prevSample.TimeValue.Ticks;
                // The tolerance is a multiple of the previous gap, at least 1600 ticks. Example:
                // gap 10000 ticks with tolerance 2 accepts gaps from 0 to 30000. A negative gap,
                // meaning samples out of order, is never continuous.
                float previousTicksWithTolerance = previousSampleDelta.Ticks * deltaPercentTolerance;

                // Lowest delta allowed 1/64 of a tick to ensure that the samples don't pile in on each other
                if (previousTicksWithTolerance < MinimumTickResolution)
                    previousTicksWithTolerance = MinimumTickResolution;

                if (currentTicks <= previousSampleDelta.Ticks + previousTicksWithTolerance && currentTicks >= 0)
                {
                    isContinuous = true;
                }
            }
            return isContinuous;
        }

        /// <summary>
        /// Picks the best waveform.
        /// </summary>
        /// <param name="timestamp">The timestamp.</param>
        /// <returns></returns>
        public IList<NormevexValue> PickBestWaveform(DateTime timestamp)
        {
            IList<NormevexValue> values = new List<NormevexValue>();
            int index = 0;
            bool found = false;
            bool isBestWaveformDecided = false;
            // Goes through the waveforms in order and keeps the last full-size one that starts at
            // or before the timestamp. If the very first waveform fails the check, that waveform
            // is returned anyway. An empty list gives an empty result.
            while (index < MultipleWaveforms.Count && !found)
            {
                if (MultipleWaveforms[index].IsNotNull() && MultipleWaveforms[index].Count > 0)
                {
                    if (MultipleWaveforms[index][0].TimeValue.ToUniversalTime() <= timestamp.ToUniversalTime() &&
                            MultipleWaveforms[index].Count >= WaveformQuerySize)
                    {
                        values = MultipleWaveforms[index];
                        isBestWaveformDecided = true;
                        // Continue to find the best match, even if we have a good match - for better waveform before...
                        index++;
                        continue;
                    }
                }
                // We have a good match already, just stop here...
                if (!isBestWaveformDecided)
                {
                    values = MultipleWaveforms[index];
                }
                found = true;
            }
            return values;
        }

        /// <summary>
        /// Determines whether the specified sample is waveform start.
        /// </summary>
        /// <param name="sample">The sample.</param>
        /// <returns>
        ///   <c>true</c> if the specified sample is waveform start; otherwise, <c>false</c>.
        /// </returns>
        private bool IsWaveformStart(NormevexValue sample)
        {
            return sample.IsWaveformStart;
        }

        /// <summary>
        /// Determines whether the specified sample is waveform end.
        /// </summary>
        /// <param name="sample">The sample.</param>
        /// <returns>
        ///   <c>true</c> if the specified sample is waveform end; otherwise, <c>false</c>.
        /// </returns>
        private bool IsWaveformEnd(NormevexValue sample)
        {
            return sample.IsWaveformEnd;
        }

        /// <summary>
        /// Determines whether the specified sample is phase trigger.
        /// </summary>
        /// <param name="sample">The sample.</param>
        /// <returns>
        ///   <c>true</c> if the specified sample is phase trigger; otherwise, <c>false</c>.
        /// </returns>
        private bool IsPhaseTrigger(NormevexValue sample)
        {
            return sample.IsPhaseTrigger;
        }
    }
}
