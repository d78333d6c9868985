/*
 * Adapts a per-channel iness threshold from a stream of samples with tick timestamps; each Update
 * may raise it in 0.1 steps, decay it by a growing step, or leave it, and returns whether it
 * moved. A sliding window of timestamps, sized from the registered measurement count, judges
 * whether samples arrive too quickly. That verdict raises the threshold inside a deadband around
 * LastSentIness and blocks decay outside it. Only callers move LastSentIness, directly or through
 * SetInessThreshold.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Normevex.Core.Adaptive
{
    public class InessTracker
    {
        /// <summary>
        /// Raises are capped at MAXIMUM_INESS (1000), and decay is floored at the configured
        /// starting value.
        /// </summary>
        public float InessThreshold { get; private set; }

        public float LastSentIness { get; set; }

        /// <summary>
        /// Raise step, and also the deadband's upper half-width.
        /// </summary>
        private float inessStep = .1f;

        /// <summary>
        /// Deadband's lower half-width, and the gap below the threshold that a sample must exceed
        /// before decay starts.
        /// </summary>
        private float inessDoubleStep = .2f;

        /// <summary>
        /// Decay per call is this times consecutiveDecaySamples: 0.05, 0.10, 0.15, then 0.20 from
        /// the fourth consecutive call on.
        /// </summary>
        private float inessDecayStepFactor = 0.05f;

        private const int DECAY_SAMPLE_LIMIT = 4;

        private const float COLLECTION_FUDGE_FACTOR = 1.5f;

        private const int COLLECTION_PERIOD_COUNT = 5;

        private int idealCollectionRateInSeconds = 1;

        /// <summary>
        /// Timestamps in ticks; after each full check it holds maxExcessiveBufferSize - 1 entries,
        /// and an excess raise inside the deadband empties it.
        /// </summary>
        private Queue<Int64> excessiveBufferTimestamps = new Queue<long>();

        private int consecutiveDecaySamples;

        private IList<Guid> measurementIds = new List<Guid>();

        public Guid ChannelId { get; private set; }

        public int SlotNumber { get; private set; }

        private float excessiveDataTestFactorWaveformsPerSecond;

        private int maxExcessiveBufferSize;

        private float inessThresholdValue;

        private const float MINIMUM_INESS = 1f;

        private const float MAXIMUM_INESS = 1000f;

        public bool InessChanged { get; set; }

        [SuppressMessage("Setpoint.Rules.Custom", "Trace")]
        public InessTracker(Guid measurementId, Guid channel_id, int slotNum, float configuredInessThreshold, int collectionRateInSeconds)
        {
            measurementIds.Add(measurementId);
            this.ChannelId = channel_id;
            this.SlotNumber = slotNum;
            InessThreshold = configuredInessThreshold;
            LastSentIness = configuredInessThreshold;
            idealCollectionRateInSeconds = collectionRateInSeconds;
            inessThresholdValue = configuredInessThreshold;

            // With one measurement and a 1-second rate the factor is 1.5 and the window is 5
            // timestamps; both scale with the measurement count.
            excessiveDataTestFactorWaveformsPerSecond = COLLECTION_FUDGE_FACTOR * measurementIds.Count / idealCollectionRateInSeconds;

            maxExcessiveBufferSize = COLLECTION_PERIOD_COUNT * measurementIds.Count;
        }

        [SuppressMessage("Setpoint.Rules.Custom", "Trace")]
        public void AddAditionalMeasurement(Guid newMeasurementId)
        {
            if (!measurementIds.Contains(newMeasurementId))
            {
                measurementIds.Add(newMeasurementId);
                excessiveDataTestFactorWaveformsPerSecond = COLLECTION_FUDGE_FACTOR * measurementIds.Count / idealCollectionRateInSeconds;
                maxExcessiveBufferSize = COLLECTION_PERIOD_COUNT * measurementIds.Count;
            }
        }

        public bool Update(float current_iness, Int64 timeStampTicks)
        {
            var wasUpdated = false;

            var newThreshold = this.InessThreshold;

            // Must run on every call, since it also records this timestamp in the window.
            bool excessiveDataBeingAcquired = IsExcessDataBeingSent(timeStampTicks);

            //within deadband
            if (IsInDeadband(current_iness))
            {
                // Inside the deadband the threshold moves only when samples arrive too quickly: it
                // goes one step up, then the window restarts empty.
                if (excessiveDataBeingAcquired)
                {
                    newThreshold += inessStep;
                    wasUpdated = true;

                    if (newThreshold > MAXIMUM_INESS)
                    {
                        newThreshold = MAXIMUM_INESS;
                    }
                    excessiveBufferTimestamps.Clear();
                }
                consecutiveDecaySamples = 0;
            }
            else
            {
                //current is less than threshold and we are not sending excessive data
                if (current_iness < newThreshold && !excessiveDataBeingAcquired)
                {
                    //are we decaying by two steps
                    var diff = newThreshold - current_iness;
                    // Example: threshold 2.0, sample 1.5 outside the deadband, first decaying
                    // call: diff 0.5 exceeds 0.2, the count becomes 1, and the threshold becomes
                    // 1.95.
                    if (diff > inessDoubleStep)
                    {
                        consecutiveDecaySamples = consecutiveDecaySamples < DECAY_SAMPLE_LIMIT ? ++consecutiveDecaySamples : DECAY_SAMPLE_LIMIT;

                        float thisSampleDecayFactor = consecutiveDecaySamples * inessDecayStepFactor;

                        newThreshold -= thisSampleDecayFactor;

                        //don't decay past current iness, since we want to subtract back an appropriate number of stpes
                        if (newThreshold < current_iness)
                        {
                            newThreshold = current_iness;
                        }

                        wasUpdated = true;

                        //don't decay past the minimum. point in doing so?
                        if (newThreshold < inessThresholdValue)
                        {
                            // This floor is applied after the sample clamp, so it wins when the
                            // sample is below the configured start.
                            newThreshold = inessThresholdValue;
                        }
                    }
                }

                //iness is greater than threshold
                if (current_iness > newThreshold)
                {
                    // Raises by at most one step and never past the sample, so a sample 0.05 above
                    // the threshold lifts it by 0.05.
                    newThreshold += inessStep;
                    if (newThreshold > current_iness)
                    {
                        newThreshold = current_iness;
                    }
                    wasUpdated = true;

                    if (newThreshold > MAXIMUM_INESS)
                    {
                        newThreshold = MAXIMUM_INESS;
                    }
                    consecutiveDecaySamples = 0;
                }
            }

            this.InessThreshold = newThreshold;

            return wasUpdated;
        }

        /// <summary>
        /// Both bounds are exclusive: with LastSentIness 1.0, only samples strictly between 0.8 and
        /// 1.1 are inside.
        /// </summary>
        private bool IsInDeadband(float currentIness)
        {
            var inDeadBand = false;

            if (currentIness < (this.LastSentIness + inessStep)
                && currentIness > (this.LastSentIness - inessDoubleStep))
            {
                inDeadBand = true;
            }

            return inDeadBand;
        }

        [SuppressMessage("Setpoint.Rules.Custom", "Trace")]
        public int DeRegisterMeasurementId(Guid measurementToRemove)
        {
            measurementIds.Remove(measurementToRemove);

            return measurementIds.Count;
        }

        private bool IsExcessDataBeingSent(Int64 currentTimestmpTicks)
        {
            var isDataBeingSentTooQuickly = false;

            excessiveBufferTimestamps.Enqueue(currentTimestmpTicks);

            var excessiveBufferCount = excessiveBufferTimestamps.Count;
            // Checks only once the window is full, and drops the oldest entry so the window slides
            // by one per call.
            if (excessiveBufferCount >= maxExcessiveBufferSize)
            {
                var firstEntryTicks = excessiveBufferTimestamps.Dequeue();

                var ts = new TimeSpan(currentTimestmpTicks - firstEntryTicks);

                var timeElapsed = ts.TotalSeconds;

                // Average seconds between samples. With factor 1.5 and 5 timestamps 0.1 s apart:
                // 0.4 / 4 = 0.1, times 1.5 is 0.15, which is below 1, so this counts as excess; 1
                // s spacing gives 1.5, which is not excess.
                var collectionsPerSecond = (float)(timeElapsed / (excessiveBufferCount - 1));

                var actualWaveformsPerSecond = collectionsPerSecond * excessiveDataTestFactorWaveformsPerSecond;

                if (actualWaveformsPerSecond < MINIMUM_INESS)
                {
                    isDataBeingSentTooQuickly = true;
                }
            }

            return isDataBeingSentTooQuickly;
        }

        public void SetInessThreshold(float inessThreshold)
        {
            // Also recenters the deadband on the new value.
            InessThreshold = inessThreshold;
            LastSentIness = inessThreshold;
        }
    }
}
