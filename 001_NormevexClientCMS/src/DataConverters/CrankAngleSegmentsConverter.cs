using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;
using Setpoint.Core.Client.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Normevex.Client.CMS.DataConverters
{
    /// <summary>
    /// Recip x-axis converter class that condenses crank angle waveforms into segmented RMS or peak to peak values.
    /// </summary>
    public class CrankAngleSegmentsConverter : RecipXAxisConverter
    {
        private const int NumberOfVibrationSegments = 36;
        private const int NumberOfRodPositionSegments = 8;
        private const string SegmentPrefix = "Segmented";

        public override void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            // The base conversion must run first so that TimeOffset is in crank degrees before
            // segmenting.
            base.Convert(timeSeriesData, trace, container, config);

            var newSamples = CalculateSegments(trace);
            // A null result leaves NextSamples unchanged, although the segment calculation only
            // returns null when NextSamples was already null.
            if (newSamples != null)
                trace.NextSamples = newSamples;
        }

        /// <summary>
        /// Resamples a trace from a raw 360-sample waveform into segmented summary
        /// statistics (RMS / P-P per angle bin). We call this AFTER
        /// RecipXAxisConverter.Convert has already mapped event times to crank
        /// angles, so trace.NextSamples is in degrees.
        /// </summary>
        public List<DataSample> CalculateSegments(Trace trace)
        {
            var originalSamples = trace.NextSamples;
            // Traces whose NameId lacks "Segments" are passed through unchanged.
            if (!trace.NameId.Contains("Segments") || trace.NextSamples == null)
            {
                return trace.NextSamples;
            }

            var newSamples = new List<DataSample>();
            long index = 0; // segment index (0..35 for vibration, 0..7 for rod pos)
            int processedCount = 0; // number of source samples already emitted

            //Note that we are using this as orientation to the angles and not exactly true bool value
            var isVibration = trace.ScaleType.UnitSetId != UnitSet.PositionSetId;

            // Each segment covers 360/numSegments degrees:
            //   Vibration: 360/36 = 10 degrees  (Track A = 1X)
            //   Rod Load:  360/8  = 45 degrees  (Track B = strain-based)
            var numberOfSegments = isVibration
                ? NumberOfVibrationSegments
                : NumberOfRodPositionSegments;

            // This uses integer division, which is exact for both 36 (10 degrees per segment) and
            // 8 (45 degrees per segment).
            var degreeRange = 360 / numberOfSegments;

            //Run loop for each source sample
            while (originalSamples.Count > processedCount)
            {
                //We 360 div here because we know angle is between 0 and 360 so this will get the rev
                var rev = Math.DivRem((long)originalSamples.Skip(processedCount).First().TimeOffset, 360, out _) + 1;

                // Upper bound for this segment: segment covers [index*degreeRange, (index+1)*degreeRange],
                // clamped to the current revolution end.
                var timeOffset = index * degreeRange + degreeRange <= 360 * rev
                        ? index * degreeRange + degreeRange
                        : 360 * rev;

                // Exclusive upper bound (TakeWhile) unless we are at the very end of the revolution,
                // in which case include the sample that exactly hits 360*rev so angle 360 isn't lost.
                var segmentSamples = originalSamples.Skip(processedCount)
                    .TakeWhile(s => s.TimeOffset != 360 * rev ? s.TimeOffset < timeOffset : s.TimeOffset <= timeOffset).ToList();

                // If no sample falls below the bound, the loop stops; any samples that remain are
                // dropped, which also prevents an endless loop.
                if (!segmentSamples.Any())
                    break;

                DataSample sample;

                // Apply conversion to either RMS or P-P depending on track
                if (!isVibration)
                {
                    sample = GetPeakPeak(segmentSamples, timeOffset);
                }
                else
                {
                    sample = GetRootMeanSquare(segmentSamples, timeOffset);
                }

                if (sample != null)
                    newSamples.Add(sample);

                // Advancing by the count taken guarantees that each source sample is used at most
                // once.
                processedCount += segmentSamples.Count;
                index++;
            }

            return newSamples;
        }

        /// <summary>
        /// Calculates the root mean squared of a collection of samples.
        /// </summary>
        /// <param name="segmentSamples">Samples for which RMS is to be calculated.</param>
        /// <param name="timeOffset">TimeOffset of the RMS value.</param>
        /// <returns>DataSample containing the RMS value.</returns>
        public static DataSample GetRootMeanSquare(List<DataSample> segmentSamples, long timeOffset)
        {
            if (segmentSamples.IsEmptyList()) return null;

            // This is the standard deviation about the segment mean, not the raw RMS, so any DC
            // offset is removed. For example, values 1 and 3 give 1, not about 2.24.
            var mean = segmentSamples.Average(dataSample => dataSample.Double);
            var sumOfSquaresOfDifferences = segmentSamples.Sum(dataSample => Math.Pow(dataSample.Double - mean, 2));
            var root = Math.Sqrt(sumOfSquaresOfDifferences / segmentSamples.Count);

            // The summary sample takes its DateTime, speed and trigger flag from the first sample
            // in the segment, and its TimeOffset from the segment's upper bound.
            var newSample = new DataSample(segmentSamples.First().DateTime, root)
            {
                TimeOffset = timeOffset,
                Speed = segmentSamples.First().Speed,
                IsPhaseTrigger = segmentSamples.First().IsPhaseTrigger,
                IsWaveformEnd = false,
                IsWaveformStart = false,
                Status = 2
            };

            return newSample;
        }

        /// <summary>
        /// Calculates the peak to peak of a collection of samples.
        /// </summary>
        /// <param name="segmentSamples">Samples for which peak to peak is to be calculated.</param>
        /// <param name="timeOffset">TimeOffset of the peak to peak value.</param>
        /// <returns>DataSample containing the peak to peak value.</returns>
        public static DataSample GetPeakPeak(List<DataSample> segmentSamples, long timeOffset)
        {
            if (segmentSamples.IsEmptyList()) return null;

            var range = segmentSamples.GetValueRange(x => x.Double);

            // range.Length is max minus min. For example, values -2..5 give 7. A single sample
            // gives 0.
            var newSample = new DataSample(segmentSamples.First().DateTime, range.Length)
            {
                TimeOffset = timeOffset,
                Speed = segmentSamples.First().Speed,
                IsPhaseTrigger = segmentSamples.First().IsPhaseTrigger,
                IsWaveformEnd = false,
                IsWaveformStart = false,
                Status = 2,
            };
            return newSample;
        }

        /// <summary>
        /// Fetches a list of channel id and measurement id pair for the segmented measurements of a channel.
        /// </summary>
        /// <param name="channelId">Id of the channel whose segmented measurement is to be fetched.</param>
        /// <returns>List of channel id and measurement id pair for the segmented measurements of a channel.</returns>
        private static List<Tuple<int, Guid<IAsset>>> GetSegmentedMeasurements(Guid<IAsset> channelId)
        {
            var measurementIds = ((IProvider)Container.Provider).GetGuids(channelId, NormevexAFElementType.Trend);

            // A missing Measurement Type is treated as an empty string, so that measurement is
            // excluded.
            var segmentedMeasurementIdList = measurementIds.Where(measId => ((string)Container.Provider.GetAttributeValue(ref measId, "Measurement Type") ?? string.Empty).Contains(SegmentPrefix)).ToList();

            // A missing Measurement Index defaults to 0.
            return segmentedMeasurementIdList.Select(measId => Tuple.Create((int)(Container.Provider.GetAttributeValue(ref measId, "Measurement Index") ?? 0), measId)).ToList();
        }
    }
}
