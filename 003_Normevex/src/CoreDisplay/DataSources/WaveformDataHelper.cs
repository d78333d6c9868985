/*
 * Keeps per-waveform state for one cache id and turns time-ordered sample lists into fixed-size,
 * optionally overlapping waveforms. ProcessWaveformSamples drives the work. It pulls batches
 * through a caller-supplied query callback into AllWaveformSamples and walks them with a cursor.
 * The forward contiguity search finds gap-free runs, and PerformOverlap slices each run into
 * windows stored in MultipleWaveforms. Contiguity is judged per sample against the data rate for
 * asynchronous data, or per revolution between phase-trigger samples for synchronous data; the
 * reverse searches extend an existing run backwards the same way. A partly filled window is kept
 * between calls so the cursor can rewind to it, and PickBestWaveform later chooses one stored
 * waveform for a timestamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Setpoint.Core.Extensions;

namespace Normevex.CoreDisplay.DataSources
{
    public class WaveformDataHelper
    {
        /// <summary>
        /// Fraction of the current expected gap that a newly seen gap must exceed before the
        /// asynchronous forward search adopts it as the new expected gap; with an expected gap of
        /// 4000 ticks, only gaps above 3000 ticks replace it.
        /// </summary>
        public const double MinimumDeltaChange = 0.75;
        public const int MaxWaveformSampleCount = 100000;
        /// <summary>
        /// Slack in milliseconds that IsInTolerance adds to any allowed time difference; the
        /// reverse asynchronous search also uses it as the expected sample gap when the data rate
        /// is zero.
        /// </summary>
        public const int ToleranceForForwardSeekingWaveformInMs = 500;
        /// <summary>
        /// Measured in DateTime ticks of 100 ns, so 1600 ticks is 0.16 ms; it is the smallest
        /// tolerance IsContinuous allows and the smallest expected gap the forward asynchronous
        /// search will adopt.
        /// </summary>
        public const int MinimumTickResolution = 1600;
        private const int DefaultContinuousWaveformSampleDeltaPercentTolerance = 0;
        /// <summary>
        /// Sample count requested from the query callback on every fetch, copied into
        /// QuerySampleCount by the constructor.
        /// </summary>
        private const int InitialWaveformSampleCount = 50000;

        public CacheId Id { get; }

        public IList<CacheId> AssociatedIds { get; }

        public IDictionary<CacheId, object> WaveformInformation { get; }

        public IDictionary<CacheId, List<NormevexValue>> AssociatedValues { get; }

        /// <summary>
        /// Counts waveforms added through AddWaveform since the last InitializeForWaveformBucket,
        /// so it moves in step with MultipleWaveforms.Count.
        /// </summary>
        public int WaveformCount { get; private set; }

        public int SentWaveformCount { get; set; }

        /// <summary>
        /// Start time of the next fetch; ProcessWaveformSamples treats any value within one day of
        /// DateTime.MaxValue as no pending query, which is why the constructor and the fetch step
        /// reset it to DateTime.MaxValue.
        /// </summary>
        public DateTime NextQueryTime { get; set; }

        public CancellationTokenSource CancelToken { get; set; }

        public int MaxWaveforms { get; }

        public int QuerySampleCount { get; }

        public bool IsSync { get; }

        /// <summary>
        /// Samples per second; 0 makes the asynchronous searches use a measured or fixed gap
        /// instead of a nominal one.
        /// </summary>
        public float DataRate { get; }

        /// <summary>
        /// Fraction of each window shared with the next, expected in the range 0 up to but not
        /// including 1; values outside it make OverlapWaveforms return the whole input as one
        /// waveform.
        /// </summary>
        public float PercentOverlap { get; set; }

        /// <summary>
        /// Samples per waveform: the window size given to PerformOverlap, the length a forward run
        /// must reach, and the total the reverse searches stop at; it starts at 0, and with 0 the
        /// reverse searches add nothing.
        /// </summary>
        public int WaveformQuerySize { get; set; }

        /// <summary>
        /// When non-zero, a gap-terminated forward run shorter than WaveformQuerySize whose length
        /// is an exact multiple of this value is still emitted as a waveform of its own length.
        /// </summary>
        public int RawWaveformSampleCount { get; set; }

        /// <summary>
        /// Used as a fraction, not a percent: the expected gap or previous revolution span is
        /// multiplied by it directly, so 0.1 allows 10 percent more.
        /// </summary>
        public float ContinuousWaveformSampleDeltaPercentTolerance { get; set; }

        /// <summary>
        /// Output of PerformOverlap; entries normally hold a start marker, the window's samples and
        /// an end marker, except those from the invalid-overlap path, which carry no markers.
        /// </summary>
        public IList<IList<NormevexValue>> MultipleWaveforms { get; private set; }

        public IList<NormevexValue> AllWaveformSamples { get; set; }

        /// <summary>
        /// Cursor into AllWaveformSamples marking the first sample not yet turned into waveforms;
        /// it is reset to 0 whenever a new batch replaces the list.
        /// </summary>
        public int AllWaveformSampleIndex { get; private set; }

        /// <summary>
        /// Oldest window still being filled when the last OverlapWaveforms call ended;
        /// ProcessWaveformSamples counts its data samples to rewind the cursor so they are read
        /// again.
        /// </summary>
        private IList<NormevexValue> continuousSampleBuffer = new List<NormevexValue>();

        /// <summary>
        /// Empties the output of the current bucket without touching the fetched samples, cursor or
        /// query time, so processing can continue into a new set of waveforms.
        /// </summary>
        public void InitializeForWaveformBucket()
        {
            WaveformCount = 0;
            MultipleWaveforms = new List<IList<NormevexValue>>();
        }

        /// <summary>
        /// Starts with no pending query (NextQueryTime at MaxValue), a 50000-sample fetch size,
        /// zero overlap and tolerance, and a WaveformQuerySize of 0; no fetch happens until a
        /// caller sets NextQueryTime.
        /// </summary>
        public WaveformDataHelper(CacheId waveformId, bool isSync, float dataRate, IList<CacheId> associatedIds, IDictionary<CacheId, object> waveformInformation, int maxWaveforms)
        {
            Id = waveformId;
            AssociatedIds = associatedIds;
            WaveformInformation = waveformInformation;
            MaxWaveforms = maxWaveforms;

            NextQueryTime = DateTime.MaxValue;
            QuerySampleCount = InitialWaveformSampleCount;
            SentWaveformCount = 0;
            PercentOverlap = 0;
            WaveformQuerySize = 0;
            ContinuousWaveformSampleDeltaPercentTolerance = 0;
            AllWaveformSamples = new List<NormevexValue>();

            AssociatedValues = new Dictionary<CacheId, List<NormevexValue>>();

            IsSync = isSync;
            DataRate = dataRate;

            // One empty list per associated id; Dictionary.Add throws if the same id appears twice
            // in associatedIds.
            foreach (var associatedId in associatedIds)
            {
                AssociatedValues.Add(associatedId, new List<NormevexValue>());
            }

            CancelToken = new CancellationTokenSource();

            InitializeForWaveformBucket();
        }

        /// <summary>
        /// The copy shares the id list, information dictionary and cancellation source with this
        /// instance and carries over the tuning values and NextQueryTime, but starts with empty
        /// sample buffers, associated values and output, and zero counts.
        /// </summary>
        public WaveformDataHelper Clone()
        {
            return new WaveformDataHelper(Id, IsSync, DataRate, AssociatedIds, WaveformInformation, MaxWaveforms)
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
        /// True when the two times differ by no more than the given span plus 500 ms in either
        /// direction; a 600 ms difference with a 200 ms span passes because the limit is 700 ms.
        /// </summary>
        private static bool IsInTolerance(DateTime t1, DateTime t2, TimeSpan sampleDifference)
        {
            return Math.Abs((t1 - t2).TotalMilliseconds) <= sampleDifference.TotalMilliseconds + ToleranceForForwardSeekingWaveformInMs;
        }

        public IList<NormevexValue> FindContiguousSampleForward(IList<NormevexValue> waveformSamplesAfterTimestamp, DateTime waveformQueryTime)
        {
            // Returns an empty list when there are no samples, or when the first sample lies at or
            // after the query time by more than the 500 ms slack; ProcessWaveformSamples passes
            // the first sample's own time, so a non-empty list from there always gets past this
            // check.
            if (waveformSamplesAfterTimestamp.Count <= 0 || waveformSamplesAfterTimestamp[0].TimeValue.ToUniversalTime() >= waveformQueryTime.ToUniversalTime() && !IsInTolerance(waveformSamplesAfterTimestamp[0].TimeValue.ToUniversalTime(), waveformQueryTime.ToUniversalTime(), new TimeSpan()))
                return new List<NormevexValue>();

            return IsSync ? GetContiguousSamplesSync(waveformSamplesAfterTimestamp) : GetContiguousSamplesAsync(waveformSamplesAfterTimestamp, DataRate);
        }

        /// <summary>
        /// Smallest of the first two sample intervals; times of 0, 10 and 25 ms give 10 ms. With
        /// fewer than three samples it returns TimeSpan.MaxValue.
        /// </summary>
        private static TimeSpan InitialDelta(IList<NormevexValue> waveformSamples)
        {
            if (waveformSamples.Count < 3)
            {
                return TimeSpan.MaxValue;
            }
            var interval1 = waveformSamples[1].TimeValue - waveformSamples[0].TimeValue;
            var interval2 = waveformSamples[2].TimeValue - waveformSamples[1].TimeValue;
            return interval1 < interval2 ? interval1 : interval2;
        }

        /// <summary>
        /// Keeps samples from the start until the first gap that exceeds the expected interval plus
        /// tolerance, adapting the expected interval as it goes. Phase-trigger samples stay in the
        /// run but never become the reference sample, so gaps are measured between data samples.
        /// </summary>
        private IList<NormevexValue> GetContiguousSamplesAsync(IList<NormevexValue> waveformSamples, float samplesPerSecond)
        {
            // Nominal gap from the data rate: 2560 samples per second gives 10,000,000 / 2560 =
            // 3906.25, rounded to 3906 ticks; a rate of 0 falls back to the measured initial
            // interval.
            var ticksPerSample = samplesPerSecond != 0 ? new TimeSpan(Convert.ToInt64(TimeSpan.TicksPerSecond / samplesPerSecond)) : InitialDelta(waveformSamples);
            var deltaTimeSpan = InitialDelta(waveformSamples);

            NormevexValue previousSample = null;
            var contiguousSampleList = new List<NormevexValue>(waveformSamples.Count);

            foreach (var sample in waveformSamples)
            {
                if (previousSample.IsNotNull())
                {
                    // The larger of the nominal and learned gaps is the expected gap; with fewer
                    // than three samples the learned gap is TimeSpan.MaxValue, so every
                    // non-negative gap passes.
                    var deltaTicksPerSample = ticksPerSample.Max(deltaTimeSpan);

                    // The first gap that is negative or too large ends the run, and the sample
                    // after the gap is not included.
                    if (!IsContinuous(previousSample, sample, deltaTicksPerSample, ContinuousWaveformSampleDeltaPercentTolerance))
                    {
                        break;
                    }

                    // Skip identical samples in case of bad data.
                    if (!sample.IsPhaseTrigger && sample.TimeValue != previousSample.TimeValue)
                    {
                        // A gap replaces the learned gap only when it exceeds 75 percent of it, so
                        // a few short gaps cannot shrink it; gaps under 1600 ticks are raised to
                        // 1600.
                        var prevDeltaTimeSpan = sample.TimeValue - previousSample.TimeValue;
                        if (prevDeltaTimeSpan.Ticks > deltaTimeSpan.Ticks * MinimumDeltaChange)
                        {
                            deltaTimeSpan = prevDeltaTimeSpan.Ticks < MinimumTickResolution ? new TimeSpan(MinimumTickResolution) : prevDeltaTimeSpan;                            
                        }
                    }
                }
                contiguousSampleList.Add(sample);

                if (!sample.IsPhaseTrigger)
                {
                    previousSample = sample;
                }
            }
            return contiguousSampleList;
        }

        /// <summary>
        /// Splits the samples into revolutions bounded by consecutive phase triggers and keeps
        /// whole revolutions from the start until one fails the gap or span check. Samples before
        /// the first trigger are dropped. Each kept revolution is emitted with its opening trigger
        /// in front, and the closing trigger opens the next revolution. With no phase triggers at
        /// all, every sample is returned as one block.
        /// </summary>
        private IList<NormevexValue> GetContiguousSamplesSync(IList<NormevexValue> waveformSamples)
        {
            NormevexValue firstPhaseTrigger = null;
            NormevexValue secondPhaseTrigger = null;
            NormevexValue previousSample = null;
            var lastSampledWaveform = new List<NormevexValue>();
            var previousSpanOfRev = TimeSpan.MinValue;
            var hasContiguousRev = false;
            var deltaSpanInRev = new TimeSpan();

            var contiguousSampleList = new List<NormevexValue>(waveformSamples.Count);

            for (var i = 0; i < waveformSamples.Count; i++)
            {
                var current = waveformSamples[i];

                if (current.IsPhaseTrigger)
                {
                    if (firstPhaseTrigger.IsNull())
                    {
                        firstPhaseTrigger = current;

                        lastSampledWaveform.Clear();
                        continue;
                    }
                                            
                    else
                    {
                        // A revolution counts as gap-free when the latest data sample is within
                        // the latest sample spacing plus 500 ms of the closing trigger; if no data
                        // sample has been seen yet, the flag stays false and the loop stops at
                        // this trigger.
                        if (previousSample != null)
                            hasContiguousRev = IsInTolerance(previousSample.TimeValue, current.TimeValue, deltaSpanInRev);
                        secondPhaseTrigger = current;
                    }
                }
                else
                {
                    // deltaSpanInRev tracks the most recent spacing between data samples, which
                    // the gap check at the next trigger uses as its allowance.
                    if (current.IsNotNull() && previousSample.IsNotNull())
                        deltaSpanInRev = current.TimeValue - previousSample.TimeValue;
                    previousSample = current;
                    lastSampledWaveform.Add(current);
                }

                if (firstPhaseTrigger.IsNotNull() && secondPhaseTrigger.IsNotNull())
                {
                    // The run stops at the first revolution that has a gap, or that is longer than
                    // the previous revolution plus its tolerance. The revolution that fails is not
                    // added.
                    if (!hasContiguousRev || (previousSpanOfRev != TimeSpan.MinValue && !IsSyncContinuous(secondPhaseTrigger.TimeValue - firstPhaseTrigger.TimeValue,
                        previousSpanOfRev, ContinuousWaveformSampleDeltaPercentTolerance)))
                    {
                        hasContiguousRev = false;
                        break;
                    }

                    // The revolution is stored with its opening trigger first. Its span becomes
                    // the reference for the next revolution, and the closing trigger becomes the
                    // next opening trigger.
                    lastSampledWaveform.Insert(0, firstPhaseTrigger);
                    contiguousSampleList.Append(lastSampledWaveform);
                    previousSpanOfRev = secondPhaseTrigger.TimeValue - firstPhaseTrigger.TimeValue;
                    firstPhaseTrigger = secondPhaseTrigger;
                    secondPhaseTrigger = null;
                    lastSampledWaveform.Clear();
                }
            }

            // The trailing partial revolution is added only when the last completed revolution
            // passed or nothing was kept; in the second case, a first revolution that failed the
            // checks is still returned with its opening trigger.
            if (hasContiguousRev || contiguousSampleList.Count == 0)
            {
                if (firstPhaseTrigger.IsNotNull())
                {
                    lastSampledWaveform.Insert(0, firstPhaseTrigger);
                }
                contiguousSampleList.Append(lastSampledWaveform);
            }

            return contiguousSampleList;
        }

        /// <summary>
        /// Extends an existing run backwards into the samples that precede it, using the
        /// synchronous or asynchronous rule; the result is the added earlier samples followed by
        /// the current run.
        /// </summary>
        public IList<NormevexValue> FindContiguousSamplesReverse(IList<NormevexValue> currentContiguousSamples, IList<NormevexValue> waveformSamplesBeforeTimestamp)
        {
            return IsSync ? GetContiguousSamplesReverseSync(currentContiguousSamples, waveformSamplesBeforeTimestamp) : GetContiguousSamplesReverseAsync(currentContiguousSamples, waveformSamplesBeforeTimestamp, DataRate);
        }

        /// <summary>
        /// Walks the earlier samples from latest to oldest, checking each against the earliest kept
        /// data sample, and stops at the first failing gap or once the combined count reaches
        /// WaveformQuerySize.
        /// </summary>
        private IList<NormevexValue> GetContiguousSamplesReverseAsync(IList<NormevexValue> currentContiguousSampleList, IList<NormevexValue> previousWaveformSamples, float samplesPerSecond)
        {
            // A rate of 0 uses 500 ms as the expected gap here, whereas the forward search falls
            // back to the measured interval.
            var ticksPerSample = samplesPerSecond != 0 ? new TimeSpan(Convert.ToInt64(TimeSpan.TicksPerSecond / samplesPerSecond)) : new TimeSpan(0, 0, 0, 0, ToleranceForForwardSeekingWaveformInMs);
            NormevexValue nextSample = null;

            if (currentContiguousSampleList.Count > 0 && currentContiguousSampleList[0].IsNotNull())
            {
                nextSample = currentContiguousSampleList[0];
            }

            var contiguousReverseSampleList = new List<NormevexValue>(WaveformQuerySize);
            for (var i = previousWaveformSamples.Count - 1; i >= 0 && currentContiguousSampleList.Count + contiguousReverseSampleList.Count < WaveformQuerySize; i--)
            {
                var currentSample = previousWaveformSamples[i];
                // Both checks must pass for the gap to the next later data sample. When the
                // current run is empty there is no reference yet, so the first candidate is
                // accepted unchecked.
                if (nextSample.IsNotNull() && (!IsContinuous(currentSample, nextSample, ticksPerSample, ContinuousWaveformSampleDeltaPercentTolerance)
                    || !IsInTolerance(nextSample.TimeValue, currentSample.TimeValue, ticksPerSample))) break;

                contiguousReverseSampleList.Add(currentSample);
                
                if (!currentSample.IsPhaseTrigger)
                {
                    nextSample = currentSample;
                }                
            }
            // Samples were gathered latest first, so the list is reversed before the current run
            // is appended after it.
            contiguousReverseSampleList.Reverse();
            contiguousReverseSampleList.AddRange(currentContiguousSampleList);
            return contiguousReverseSampleList;
        }

        /// <summary>
        /// Extends a synchronous run backwards one whole revolution at a time. The first element of
        /// the current run is taken as the boundary trigger, and the span to the next trigger
        /// inside the run sets the reference span. Data samples collect into lastSampledWaveform in
        /// time order until the trigger opening their revolution is met; the revolution is then
        /// checked and prepended.
        /// </summary>
        private IList<NormevexValue> GetContiguousSamplesReverseSync(IList<NormevexValue> currentContiguousSampleList, IList<NormevexValue> previousWaveformSamples)
        {
            var contiguousSampleList = currentContiguousSampleList;
            NormevexValue previousSample = null;
            NormevexValue nextSample = null;
            NormevexValue firstPhaseTrigger = null;
            NormevexValue secondPhaseTrigger = null;
            var lastSampledWaveform = new List<NormevexValue>();
            var spanOfRev = TimeSpan.MinValue;
            var deltaSpanInRev = new TimeSpan();

            if (contiguousSampleList.Count > 0 && contiguousSampleList[0].IsNotNull())
            {
                secondPhaseTrigger = contiguousSampleList[0];
                var first = contiguousSampleList.Skip(1).FirstOrDefault(v => v.IsPhaseTrigger);
                if (first.IsNotNull())
                    spanOfRev = first.TimeValue - secondPhaseTrigger.TimeValue;
            }

            // Stops at the oldest sample or once the run reaches WaveformQuerySize; the count is
            // checked only between samples, so the last prepended revolution can take the run past
            // it.
            for (var i = previousWaveformSamples.Count - 1; i >= 0 && contiguousSampleList.Count < WaveformQuerySize; i--)
            {
                // Only samples strictly earlier than the current boundary are considered, so
                // samples already in the run are not added twice.
                if (secondPhaseTrigger.IsNull() || secondPhaseTrigger.TimeValue > previousWaveformSamples[i].TimeValue)
                {
                    var current = previousWaveformSamples[i];

                    if (current.IsPhaseTrigger)
                    {
                        // Without a boundary yet (empty current run), the first trigger met
                        // becomes the boundary, and the data samples seen after it are prepended
                        // with that trigger unchecked.
                        if (secondPhaseTrigger.IsNull())
                        {
                            secondPhaseTrigger = current;
                            contiguousSampleList = InsertRev(lastSampledWaveform, contiguousSampleList, secondPhaseTrigger);
                        }
                        else
                        {
                            firstPhaseTrigger = current;
                        }
                    }
                    else
                    {
                        // The first data sample collected for a revolution is its latest one, used
                        // below to check the gap to the closing trigger.
                        if (lastSampledWaveform.Count == 0)
                        {
                            nextSample = current;
                        }

                        // Spacing between this sample and the next later one, used as the
                        // allowance in the gap check.
                        if (previousSample.IsNotNull() && current.IsNotNull())
                            deltaSpanInRev = previousSample.TimeValue - current.TimeValue;
                        lastSampledWaveform.Insert(0, current);
                        previousSample = current;
                    }

                    if (firstPhaseTrigger.IsNotNull() && secondPhaseTrigger.IsNotNull())
                    {
                        var currentSpanInMs = secondPhaseTrigger.TimeValue - firstPhaseTrigger.TimeValue;

                        var hasContiguousRev = false;
                        if (nextSample.IsNotNull())
                        {
                            hasContiguousRev = IsInTolerance(secondPhaseTrigger.TimeValue, nextSample.TimeValue, deltaSpanInRev);
                        }

                        // Stops without adding the revolution if its latest sample is not within
                        // that spacing plus 500 ms of the closing trigger, or if a reference span
                        // exists and this revolution is longer than that span plus the tolerance
                        // fraction.
                        if (!hasContiguousRev || (spanOfRev != TimeSpan.MinValue && !IsSyncContinuous(currentSpanInMs,
                            spanOfRev, ContinuousWaveformSampleDeltaPercentTolerance)))
                            break;

                        // The passing revolution goes in front with its opening trigger. That
                        // trigger becomes the new boundary, and the revolution's span becomes the
                        // new reference.
                        contiguousSampleList = InsertRev(lastSampledWaveform, contiguousSampleList, firstPhaseTrigger);
                        
                        spanOfRev = currentSpanInMs;
                        secondPhaseTrigger = firstPhaseTrigger;
                        firstPhaseTrigger = null;
                    }
                }
            }
            return contiguousSampleList;
        }

        /// <summary>
        /// Puts the trigger in front of the revolution samples, builds a new list of those followed
        /// by the later values, and clears the revolution buffer so the caller can refill it for
        /// the next revolution.
        /// </summary>
        private static IList<NormevexValue> InsertRev(List<NormevexValue> revValues, IList<NormevexValue> nextValues, NormevexValue phaseTrigger)
        {
            revValues.Insert(0, phaseTrigger);
            var revVariable = revValues.Append(nextValues).ToList();
            revValues.Clear();
            return revVariable;
        }

        /// <summary>
        /// Fills MultipleWaveforms by alternating between slicing the buffered samples and fetching
        /// the next batch through getWaveformSamples. It stops on cancellation, or when the output
        /// reaches MaxWaveformsBeforeSending × TimestampIndexInterval. It also stops when the next
        /// sample lies past the region end, unless the region is a single waveform. A fetch that
        /// yields nothing, fewer samples than WaveformQuerySize, or an earlier last timestamp than
        /// the previous query time ends it too. A null CancelToken is treated as never cancelled.
        /// </summary>
        public void ProcessWaveformSamples(Range<DateTime> queryTimeRange, WaveformRegion region, bool isRawWaveform, bool isDcCoupled, Func<WaveformDataHelper, DateTime, DateTime, int, bool, bool, IList<TimeSeriesData>> getWaveformSamples, int configuredWaveformSize)
        {
            var breakOut = false;

            // Raw waveforms discard any buffered batch, so the first pass goes straight to a
            // fetch.
            if (isRawWaveform)
            {
                AllWaveformSamples.Clear();
                AllWaveformSampleIndex = 0;
            }

            while ((CancelToken.IsNull() || !CancelToken.IsCancellationRequested) && !breakOut)
            {
                // Consumes buffered samples while a query is pending and the output is below the
                // cap; 5 waveforms before sending with a timestamp interval of 2 allows 10
                // waveforms.
                while (AllWaveformSampleIndex < AllWaveformSamples.Count &&
                    NextQueryTime < DateTime.MaxValue.AddDays(-1) &&
                    AllWaveformSamples[AllWaveformSampleIndex].IsNotNull() &&
                    (AllWaveformSamples[AllWaveformSampleIndex].TimeValue.ToUniversalTime() <= region.EndTime.ToUniversalTime() || region.IsSingleWaveform) &&
                    MultipleWaveforms.Count < (region.MaxWaveformsBeforeSending * region.TimestampIndexInterval) &&
                    (CancelToken.IsNull() || !CancelToken.IsCancellationRequested))
                {
                    // The search gets a copy of the remaining samples from the cursor on, with the
                    // cursor sample's own time as query time.
                    var contigSample = FindContiguousSampleForward(AllWaveformSamples.Skip(AllWaveformSampleIndex).ToList(), AllWaveformSamples[AllWaveformSampleIndex].TimeValue).ToList();

                    if (contigSample.Count < WaveformQuerySize)
                    {
                        // A short run that ends before the batch does stopped at a gap. It is
                        // skipped, or emitted as one waveform of its own length when its count is
                        // a multiple of RawWaveformSampleCount, such as 2048 samples with a raw
                        // count of 1024.
                        if (contigSample.Count < AllWaveformSamples.Count - AllWaveformSampleIndex)
                        {
                            if (RawWaveformSampleCount != 0 && contigSample.Count % RawWaveformSampleCount == 0)
                            {
                                PerformOverlap(contigSample, PercentOverlap, contigSample.Count, isDcCoupled,
                                    isRawWaveform, false, region.MaxWaveformsBeforeSending);
                            }
                            AllWaveformSampleIndex += contigSample.Count;

                            continue;
                        }
                    }
                    else
                    {
                        // Slices the run into windows of WaveformQuerySize; the returned count is
                        // how far into the run OverlapWaveforms read.
                        var bufferCount = PerformOverlap(contigSample, PercentOverlap, WaveformQuerySize, isDcCoupled,
                            isRawWaveform, false, region.MaxWaveformsBeforeSending);

                        // The cursor moves past the samples read, less the data samples held in
                        // the unfinished window, so those are read again; reading 3000 samples
                        // with 200 data samples in the open window advances it by 2800.
                        AllWaveformSampleIndex += bufferCount - continuousSampleBuffer.Count(x => !x.IsWaveformStart && !x.IsWaveformEnd);

                        // NextQueryTime follows the cursor; when the batch is used up, it is set
                        // to the last sample's time and the unfinished window is kept.
                        if (AllWaveformSampleIndex < AllWaveformSamples.Count)
                        {
                            NextQueryTime = AllWaveformSamples[AllWaveformSampleIndex].TimeValue.ToUniversalTime();
                            continuousSampleBuffer.Clear();
                        }
                        else
                        {
                            NextQueryTime = AllWaveformSamples[AllWaveformSamples.Count - 1].TimeValue.ToUniversalTime();
                        }

                        continue;
                    }

                    // A short run that reaches the end of the batch leaves the inner loop with the
                    // cursor unchanged, so it is not sliced from this batch.
                    break;
                }

                // Reaching the output cap or a sample past the region end ends the whole loop
                // without another fetch.
                if (MultipleWaveforms.Count >= (region.MaxWaveformsBeforeSending * region.TimestampIndexInterval) ||
                    (AllWaveformSampleIndex < AllWaveformSamples.Count && AllWaveformSamples[AllWaveformSampleIndex].TimeValue.ToUniversalTime() > region.EndTime.ToUniversalTime()))
                {
                    break;
                }

                // Set before the fetch so that any early continue below ends the outer loop; a
                // successful fetch clears it again when it returns at least WaveformQuerySize
                // samples.
                breakOut = true;

                if (NextQueryTime < DateTime.MaxValue.AddDays(-1))
                {
                    var associatedValuesWaveform = getWaveformSamples(this, NextQueryTime, queryTimeRange.End, QuerySampleCount, true, isRawWaveform);
                    var lastQueryTime = NextQueryTime;

                    // Cleared right after the fetch, so a failed or empty fetch leaves no pending
                    // query.
                    NextQueryTime = DateTime.MaxValue;

                    if (associatedValuesWaveform.IsNull())
                    {
                        // nothing to do here.
                        continue;
                    }

                    // The main series is the first returned series that is not a speed reference;
                    // the others are matched to associated ids.
                    var mainWaveformTimeSeriesData = associatedValuesWaveform.FirstOrDefault(tsd => !DataReference.IsSpeedReference(tsd.RelationshipTypeID));
                    if (mainWaveformTimeSeriesData.IsNull())
                    {
                        // nothing to do here.
                        continue;
                    }

                    foreach (var assId in AssociatedIds)
                    {
                        var timeSeriesData = associatedValuesWaveform.FirstOrDefault(tsd => tsd.Id == assId.Id);
                        if (timeSeriesData.IsNull()) continue;

                        var lastDataTime = DateTime.MinValue;

                        if (AssociatedValues[assId].Count > 0)
                        {
                            lastDataTime = AssociatedValues[assId][AssociatedValues[assId].Count - 1].TimeValue;
                        }

                        // Only points newer than the last stored point are added, so overlapping
                        // batches do not duplicate associated values.
                        AssociatedValues[assId].Append(timeSeriesData.Points.Where(pt => pt.TimeValue > lastDataTime));
                    }

                    AllWaveformSamples = mainWaveformTimeSeriesData.Points;
                    AllWaveformSampleIndex = 0;

                    // A batch shorter than one waveform ends the loop before it is sliced here;
                    // the final step below may still slice it.
                    breakOut = AllWaveformSamples.Count < WaveformQuerySize;

                    if (AllWaveformSamples.Count > 0)
                    {
                        NextQueryTime = AllWaveformSamples[AllWaveformSamples.Count - 1].TimeValue.ToUniversalTime();

                        // A batch whose last sample is earlier than the previous query start ends
                        // the loop and clears the pending query.
                        if (NextQueryTime < lastQueryTime)
                        {
                            breakOut = true;
                            NextQueryTime = DateTime.MaxValue;
                        }
                    }
                }
            }

            // Perform overlap on any remaining buffered waveform
            if (AllWaveformSampleIndex == 0 && AllWaveformSamples.Count >= configuredWaveformSize)
            {
                // Runs only when the cursor never moved into the latest batch and that batch holds
                // at least the configured size; at exactly that size, the last open window is
                // closed and emitted too.
                PerformOverlap(AllWaveformSamples, PercentOverlap, WaveformQuerySize, isDcCoupled, isRawWaveform, AllWaveformSamples.Count == configuredWaveformSize, region.MaxWaveformsBeforeSending);
            }
        }

        /// <summary>
        /// Splits the samples with OverlapWaveforms, adds each window through AddWaveform, which
        /// applies the DC offset where required, and returns how many input samples were read.
        /// </summary>
        public int PerformOverlap(IList<NormevexValue> waveformSamples, float overlapPercent, int waveformSize, bool isDCCoupled, bool isRawWaveform, bool isFinal, int maxWaveformsToProcess)
        {
            var formWaveforms = OverlapWaveforms(waveformSamples, overlapPercent, waveformSize, isFinal, maxWaveformsToProcess, out var processedSampleIndex);

            for (var i = 0; i < formWaveforms.Count; i++)
            {
                AddWaveform(isDCCoupled, isRawWaveform, formWaveforms[i]);
            }

            return processedSampleIndex;
        }

        /// <summary>
        /// The DC offset is removed only for waveforms that are neither raw nor DC-coupled.
        /// </summary>
        private void AddWaveform(bool isDCCoupled, bool isRawWaveform, IList<NormevexValue> waveformSamples)
        {
            if (!isRawWaveform && !isDCCoupled)
            {
                PerformDcOffset(waveformSamples);
            }

            MultipleWaveforms.Add(waveformSamples);
            WaveformCount++;
        }

        /// <summary>
        /// Subtracts the mean of the physical samples from each of them in place, so 1, 2 and 3
        /// become -1, 0 and 1. Other samples are neither averaged nor changed, and a list with no
        /// physical samples is left as is.
        /// </summary>
        public static void PerformDcOffset(IList<NormevexValue> waveformSamples)
        {
            var physicalSamples = waveformSamples.Where(mv => mv.IsPhysicalValue);

            if (!physicalSamples.Any())
            {
                return;
            }

            var avg = physicalSamples.Average(mv => mv.DataValue);
            physicalSamples.Each(mv => mv.DataValue -= avg);
        }

        /// <summary>
        /// Wraps a non-empty buffer shorter than waveformSize with new start and end markers. Both
        /// markers have value 0, unreliable status, and the times of the first and last buffered
        /// samples; existing markers are dropped. Returns null when the buffer is empty or already
        /// at least waveformSize long.
        /// </summary>
        public IList<NormevexValue> BufferToWaveform(IList<NormevexValue> waveformSamples, int waveformSize)
        {
            List<NormevexValue> wf = null;

            if (waveformSamples.Count > 0 && waveformSamples.Count < waveformSize)
            {
                wf = new List<NormevexValue>();
                wf.Add(new NormevexValue(waveformSamples[0].TimeValue, 0, (uint) WaveformSampleStatus.Unreliable)
                    {IsWaveformStart = true});
                wf.Append(waveformSamples.Where(wfs => !wfs.IsWaveformStart && !wfs.IsWaveformEnd));
                wf.Add(new NormevexValue(waveformSamples[waveformSamples.Count - 1].TimeValue, 0,
                    (uint) WaveformSampleStatus.Unreliable) {IsWaveformEnd = true});
            }

            return wf;
        }

        /// <summary>
        /// Slices samples into windows of waveformSize samples, opening a new window every
        /// waveformSize × (1 − percentOverlap) samples, and stops after maxWaveformsToProcess
        /// complete windows. processedSampleIndex reports how far it read, and the oldest
        /// unfinished window is kept in continuousSampleBuffer.
        /// </summary>
        private IList<IList<NormevexValue>> OverlapWaveforms(IList<NormevexValue> waveformSamples, float percentOverlap, int waveformSize, bool useLastSamples, int maxWaveformsToProcess, out int processedSampleIndex)
        {
            processedSampleIndex = 0;
            IList<IList<NormevexValue>> waveforms = new List<IList<NormevexValue>>();
            
            // An overlap outside 0 up to but not including 1, or a non-positive size, returns all
            // samples as one waveform without markers and counts all input as read. Each copied
            // sample's status is the unreliable flag ORed with every input status.
            if (percentOverlap < 0f || percentOverlap >= 1f || waveformSize <= 0)
            {
                var wfStatus = (uint)WaveformSampleStatus.Unreliable;

                // note: add defaulted waveform values as this might be a single block waveform
                waveformSamples.Each(wfSample => wfStatus |= wfSample.Status);
                var fakeWaveform = waveformSamples.Select(wf => new NormevexValue(wf.TimeValue, wf.DataValue, wfStatus)).ToList();

                waveforms.Add(fakeWaveform);

                // note: in this case we can't really stop processing about because we had to use all waveformsamples in faking one set up WfStarts/WfEnds.
                processedSampleIndex = waveformSamples.Count;
                continuousSampleBuffer.Clear();
                return waveforms;
            }

            var waveformTables = new List<IList<NormevexValue>>();
            int count = 0;
            // Step between window starts: size 1024 at 0.5 overlap opens a window every 512
            // samples. The step has to round to at least 1, since count is taken modulo it.
            int overlap = Convert.ToInt32(waveformSize * (1 - percentOverlap));
            bool shouldSkipPhaseTrigger = false;
            bool shouldAddPhaseTrigger = false;

            processedSampleIndex = 0;

            while (processedSampleIndex < waveformSamples.Count && waveforms.Count < maxWaveformsToProcess)
            {
                var wave = waveformSamples[processedSampleIndex];

                // Existing start and end markers are skipped but still counted as read.
                if (!wave.IsWaveformEnd && !wave.IsWaveformStart)
                {
                    if (!wave.IsPhaseTrigger)
                    {
                        // At a step boundary, asynchronous data opens a window at this sample.
                        // Synchronous data only arms shouldAddPhaseTrigger, so the next phase
                        // trigger opens it and windows align to revolutions. Right after a trigger
                        // opened a window, the boundary is ignored once so no second window opens.
                        if (count % overlap == 0 && !shouldSkipPhaseTrigger)
                        {
                            shouldAddPhaseTrigger = true;

                            if (!IsSync)
                            {
                                waveformTables.Add(new List<NormevexValue>(waveformSize)
                                {
                                    new NormevexValue(wave.TimeValue,
                                        810000, wave.Status)
                                        {IsWaveformStart = true}
                                });
                            }
                        }
                        shouldSkipPhaseTrigger = false;

                    }
                    else
                    {
                        // A phase trigger opens a window when armed or when it falls on a step
                        // boundary itself; the window starts with a value-0 unreliable start
                        // marker at the trigger's time.
                        if (shouldAddPhaseTrigger || count % overlap == 0)
                        {
                            waveformTables.Add(new List<NormevexValue>(waveformSize)
                            {
                                new NormevexValue(wave.TimeValue, 0, (uint) WaveformSampleStatus.Unreliable)
                                    {IsWaveformStart = true}
                            });
                            shouldAddPhaseTrigger = false;
                            shouldSkipPhaseTrigger = true;
                        }
                    }
                    
                    // Phase triggers count toward the step and are copied into every open window
                    // like data samples.
                    count++;

                    foreach (var tbl in waveformTables)
                    {
                        tbl.Add(new NormevexValue(wave.TimeValue, wave.DataValue, wave.Status));
                    }

                    // The oldest window is complete once it holds its start marker plus
                    // waveformSize samples; it then gets an end marker and moves to the output.
                    // For size 4 at 0.5 overlap with asynchronous samples s0 to s5, windows open
                    // at s0 and s2 and complete at s3 and s5.
                    if (waveformTables.Count > 0 && waveformTables[0].Count - 1 == waveformSize)
                    {
                        waveformTables[0].Add(new NormevexValue(wave.TimeValue, 810001, wave.Status){IsWaveformEnd = true});
                        waveforms.Add(waveformTables[0]);
                        waveformTables.RemoveAt(0);
                    }
                }

                processedSampleIndex++;
            }

            // With useLastSamples, the oldest unfinished window is closed and emitted even though
            // it is short; its value-0 end marker copies the last sample's time and status.
            if (useLastSamples && waveformTables.Count > 0 && waveformTables[0].Count > 0 && !waveformTables[0][waveformTables[0].Count - 1].IsWaveformEnd)
            {
                waveformTables[0].Add(new NormevexValue(waveformTables[0][waveformTables[0].Count - 1].TimeValue, 0, waveformTables[0][waveformTables[0].Count - 1].Status){IsWaveformEnd = true});
                waveforms.Add(waveformTables[0]);
            }

            // Whatever window remains oldest, including one just emitted above, becomes
            // continuousSampleBuffer.
            if (waveformTables.Count > 0)
            {
                continuousSampleBuffer = waveformTables[0];
            }
            else
            {
                continuousSampleBuffer.Clear();
            }

            return waveforms;
        }

        /// <summary>
        /// Only an upper bound: the current revolution may be any amount shorter, but no longer
        /// than the previous span plus the tolerance fraction. With 20 ms and 0.05 the limit is 21
        /// ms, so 20.5 ms passes and 22 ms fails.
        /// </summary>
        public bool IsSyncContinuous(TimeSpan spanOfCurrentRev, TimeSpan spanOfPreviousRev, float deltaPercentTolerance)
        {
            var isContinuous = false;
            var curRevSpan = spanOfCurrentRev.Ticks;
            var prevRevSpan = spanOfPreviousRev.Ticks + (spanOfPreviousRev.Ticks * deltaPercentTolerance);
            if (curRevSpan <= prevRevSpan)
            {
                isContinuous = true;
            }

            return isContinuous;
        }

        /// <summary>
        /// True when both samples exist and the forward gap is between 0 and the expected gap plus
        /// tolerance. The tolerance is the expected gap times the fraction, but at least 1600
        /// ticks. With an expected gap of 3906 ticks and fraction 0, gaps up to 5506 ticks pass;
        /// equal timestamps pass and earlier ones fail.
        /// </summary>
        public bool IsContinuous(NormevexValue prevSample, NormevexValue curSample, TimeSpan previousSampleDelta, float deltaPercentTolerance)
        {
            var isContinuous = false;
            if (prevSample.IsNotNull() && curSample.IsNotNull())
            {
                var delta = curSample.TimeValue.Ticks - prevSample.TimeValue.Ticks;
                var tolerance = previousSampleDelta.Ticks * deltaPercentTolerance;

                if (tolerance < MinimumTickResolution) tolerance = MinimumTickResolution;

                isContinuous = delta <= (previousSampleDelta.Ticks + tolerance) && delta >= 0;
            }

            return isContinuous;
        }

        /// <summary>
        /// Scans MultipleWaveforms in order while each waveform starts at or before the timestamp
        /// and has at least WaveformQuerySize samples, markers included, keeping the latest such
        /// one. The scan ends at the first waveform that fails. If the first entry fails, it is
        /// returned as is, even when null or empty, and an empty list comes back when there are no
        /// waveforms. With starts at 10, 20 and 30 and timestamp 25, the waveform starting at 20 is
        /// returned.
        /// </summary>
        public IList<NormevexValue> PickBestWaveform(DateTime timestamp)
        {
            IList<NormevexValue> bestWaveform = new List<NormevexValue>();

            var waveformIndex = 0;
            var foundWaveform = false;
            var onlyIncludedIfNoMoreAvailable = false;

            for (; waveformIndex < MultipleWaveforms.Count && !foundWaveform; waveformIndex++)
            {
                if (MultipleWaveforms[waveformIndex].IsNotNull() && MultipleWaveforms[waveformIndex].Count > 0)
                {
                    var firstValue = MultipleWaveforms[waveformIndex][0];

                    // intuitively we should be able to stop here because we know we've found the last waveform that are at/contiguous to the timestamp.
                    // HOWEVER:  further review shows us periodicity issues for some data, we thus now will take a longer, more intense route to finding the correct backfill starting point
                    if (firstValue.TimeValue.ToUniversalTime() <= timestamp.ToUniversalTime() && MultipleWaveforms[waveformIndex].Count >= WaveformQuerySize)
                    {
                        bestWaveform = MultipleWaveforms[waveformIndex]; // by the time we get 'here' it will be the final, best choice
                        onlyIncludedIfNoMoreAvailable = true;
                        continue;
                    }
                }

                if (!onlyIncludedIfNoMoreAvailable)
                {
                    bestWaveform = MultipleWaveforms[waveformIndex];
                }

                foundWaveform = true;
            }

            return bestWaveform;
        }

    }
}
