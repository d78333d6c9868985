/*
 * Builds a synthetic orbit waveform from amplitude and phase vectors instead of raw samples.
 * Convert picks amplitude and phase series for channels A and B at the current or _4x order and
 * pairs each with its Average-order counterpart. It also reads the cycle count n from config and
 * the filtered speed, and scales amplitudes by the trace's sub-unit. FilterCompensate draws a
 * cosine over the preferred number of revolutions for channel A, then for channel B, and joins the
 * two lists. When compensating, it first subtracts the average vector.
 */
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.DataConverters;
using Normevex.CoreDisplay.Interfaces;
using Setpoint.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Normevex.Client.CMS.DataConverters
{
    /// <summary>
    /// Orbit filter converter, currently only filtering at one times running speed
    /// </summary>
    public class OrbitFilterConverter : IDataConverter
    {
        /// <summary>
        /// When set, each channel's Average-order vector is treated as slow roll and subtracted
        /// from its vector before the waveform is drawn.
        /// </summary>
        private readonly bool isCompensated;

        public OrbitFilterConverter(bool isCompensated)
        {
            this.isCompensated = isCompensated;
        }

        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            IList<TimeSeriesData> relevant = DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData);

            // Any _4x series switches both channels to that order; the overlay sets always use the
            // Average order.
            bool hasOverlay = relevant.Any(series => series.RelationshipOrder == (int) TimeSources._4x);
            var order = TimeSources.CurrentValues;
            if (hasOverlay)
            {
                order = TimeSources._4x;
            }

            var dataSetA = GetDataSet(relevant, order, true);
            var dataSetB = GetDataSet(relevant, order, false);

            var overlayedDataSetA = GetDataSet(relevant, TimeSources.Average, true);
            var overlayedDataSetB = GetDataSet(relevant, TimeSources.Average, false);

            var dataPairA = Tuple.Create(dataSetA, overlayedDataSetA);
            var dataPairB = Tuple.Create(dataSetB, overlayedDataSetB);

            // n sets how many cosine cycles are drawn per revolution; it stays 1 when the config
            // has no value.
            var nObj = config["PlotComponents[Name->ampA].N"];

            var n = 1f;
            if (nObj != null)
            {
                n = (float) nObj;
            }

            var speedValue = DataConverterHelpers.GetSeriesWithTypeIds(relevant, DataReference.HasFilteredSpeed)
                            .FirstOrDefault();

            // The first non-null point of the first filtered-speed series gives the speed and its
            // status; with none, speed is 0 and FilterCompensate returns no samples.
            var speedSample = speedValue?.Points.FirstOrDefault(sp => sp != null);
            var speed = speedSample.Coalesce(sp => sp.DataValue, 0);

            var scale = 1.0;

            // The factor multiplies every amplitude before the waveform is drawn and is divided
            // back out for the reference description: 0.5 for displacement, the square root of 2
            // for velocity, 1 otherwise.
            if (trace.SubUnit == SubUnits.Displacement)
            {
                scale = 0.5;
            }
            else if (trace.SubUnit == SubUnits.Velocity)
            {
                scale = Math.Sqrt(2);
            }
            
            // If neither channel has amplitude data, NextSamples becomes empty but ClearData and
            // the time range are left as they were.
            if (dataSetA.HasAmplitudeData || dataSetB.HasAmplitudeData)
            {
                trace.ClearErrors();
                trace.NextSamples = FilterCompensate(dataPairA, dataPairB, scale, speed, speedSample?.Status ?? 0u, n, trace);

                if (trace.NextSamples.Count > 0)
                {
                    // The range runs from the first to the last generated sample, from channel A's
                    // start marker to channel B's end marker when both channels produced output.
                    trace.TimeSeriesRange = Range<DateTime>.Create(trace.NextSamples.First().DateTime,
                                                                   trace.NextSamples.Last().DateTime);
                }
                else
                {
                    // An empty result here means neither channel produced samples, for example at
                    // zero speed or below minimum amplitude, so the trace is cleared and the range
                    // collapses to A's timestamp, or B's when A has none.
                    trace.ClearData = true;

                    var firstOriginalSampleTime =
                        (dataSetA.AmplitudeData ?? dataSetB.AmplitudeData).TimeSeriesDynamicTimestamp;
                    trace.TimeSeriesRange = Range<DateTime>.Create(firstOriginalSampleTime, firstOriginalSampleTime);
                }
            }
            else
            {
                trace.NextSamples = new List<DataSample>();
            }
        }

        /// <summary>
        /// Filter compensate filters out 1x for our compensation philosphy, also adds vector and centers waveform
        /// </summary>
        private List<DataSample> FilterCompensate(Tuple<VectorTimeSeriesData, VectorTimeSeriesData> dataPairA,
                                                  Tuple<VectorTimeSeriesData, VectorTimeSeriesData> dataPairB,
                                                  double scale,
                                                  double speed,
                                                  uint speedStatus,
                                                  double n,
                                                  Trace trace)
        {
            // From here on, only the messages appended by the two channel passes below remain on
            // the trace.
            trace.ClearErrors();
            var uncompensatedNextSamples = FilterCompensate(scale, speed, speedStatus, n, trace, dataPairA);
            var compensatedNextSamples = FilterCompensate(scale, speed, speedStatus, n, trace, dataPairB);

            // Channel A's samples, from start to end marker, come first, followed by channel B's.
            var finalNextSamples = uncompensatedNextSamples.Append(compensatedNextSamples);

            return finalNextSamples;
        }

        private List<DataSample> FilterCompensate(double scale, double speed, uint speedStatus, double n, Trace trace, Tuple<VectorTimeSeriesData, VectorTimeSeriesData> dataPair)
        {
            var nextSamples = new List<DataSample>();

            // Item1 is the primary vector; Item2, the Average-order vector, is read only when
            // compensating.
            var vectorData = dataPair.Item1;

            if (!vectorData.HasAmplitudeData)
            {
                return nextSamples;
            }

            var globalPreference = GeneralPreference.GetGlobalPreference();
            var revolutions = globalPreference.OrbitRevolutions;
            // SamplesPerRev yields 128, so with 2 revolutions the waveform has 256 points.
            var samplesPer = SamplesPerRev(revolutions);

            var samples = samplesPer * revolutions;

            var rawAmplitude = vectorData.AmplitudeData.Points.First().DataValue * scale;

            var phaseAngle = vectorData.HasPhaseData ? vectorData.PhaseData.Points.First().DataValue : 0;
            var rawPolarVector = new PolarVector(rawAmplitude, phaseAngle);

            var rawAmplitudeStatus = vectorData.AmplitudeData.Points.First().Status;
            var rawPhaseStatus = vectorData.HasPhaseData ? vectorData.PhaseData.Points.First().Status : (uint) DataStatus.InitialValue;
            // With no phase data the phase is 0 and the status contribution is InitialValue.
            var status = rawPhaseStatus | rawAmplitudeStatus;

            var hasSlowRoll = false;
            PolarVector slowRollPolarVector = new PolarVector();

            if (isCompensated)
            {
                var companionVectorData = dataPair.Item2;

                // An average vector with the same timestamp as the primary one is treated as the
                // same data: an error is appended and nothing is subtracted, but the waveform is
                // still drawn from the uncompensated vector.
                if (companionVectorData.HasValidVectorData &&
                    companionVectorData.AmplitudeData.TimeSeriesDynamicTimestamp ==
                    vectorData.AmplitudeData.TimeSeriesDynamicTimestamp)
                {
                    trace.AppendError(trace.NameId.EndsWith("Overlay")
                                          ? Strings.CompensationSameOverlay
                                          : Strings.CompensationSameData);
                }
                else if (companionVectorData.HasValidVectorData)
                {
                    hasSlowRoll = true;

                    slowRollPolarVector =
                        new PolarVector(companionVectorData.AmplitudeData.Points.First(p => p != null).DataValue * scale,
                                        companionVectorData.PhaseData.Points.First(p => p != null).DataValue);

                    // Both vectors are already scaled before the subtraction; the slow-roll
                    // statuses join the sample status.
                    rawPolarVector -= slowRollPolarVector;

                    status |= companionVectorData.AmplitudeData.Points.First(p => p != null).Status |
                              companionVectorData.PhaseData.Points.First(p => p != null).Status;
                }
                else
                {
                    trace.AppendError(Strings.NoCompensation + " " + trace.NameId);
                }
            }

            // Checked after the compensation step so its errors are still appended, and before the
            // timing math, which divides by speed.
            if (speed == 0)
            {
                return nextSamples;
            }

            if (status.HasFlag(DataStatus.BelowMinimumAmplitude))
            {
                trace.AppendError(Strings.BelowMinimumAmplitude);
                return nextSamples;
            }

            // The description gives the vectors in unscaled units by dividing the scale back out.
            var description = new ReferenceSample
            {
                HasSlowRoll = hasSlowRoll,
                FilteredAmplitude = rawPolarVector.Amplitude / scale,
                FilteredPhase = rawPolarVector.Phase,
                SlowRollAmplitude = slowRollPolarVector.Amplitude / scale,
                SlowRollPhase = slowRollPolarVector.Phase
            };

            var firstSampleTime = vectorData.AmplitudeData.TimeSeriesDynamicTimestamp;

            // Example: speed 3600 gives 60/3600 = 0.01667 s per revolution; times 2 revolutions
            // over 256 samples gives about 0.00013021 s per sample, truncated to 1302 ticks. With
            // n = 2, samplesPerTriggerWindow is 64, so the cosine completes two cycles in each
            // 128-sample revolution.
            var samplesPerTriggerWindow = (double)samplesPer / n;
            var secondsPerWindow = (1.0 / (speed / 60.0)) * revolutions / samples;
            var xTicksPerSample = (long)(secondsPerWindow * 10000000);

            nextSamples.Add(new DataSample(firstSampleTime, 0) { IsWaveformStart = true, Status = status, Speed = speed, SpeedStatus = speedStatus, Description = description });

            var orbitFrequency = 0;
            for (uint sampleIndex = 0; sampleIndex < samples; sampleIndex++)
            {
                var xTicksToAdd = xTicksPerSample * sampleIndex;

                // y is amplitude times cos(2π·n·i/128 minus phase), with the phase converted from
                // degrees.
                var y = rawPolarVector.Amplitude *
                        Math.Cos((2 * Math.PI * (sampleIndex / samplesPerTriggerWindow)) -
                                 rawPolarVector.Phase.ToRadians());
                var sampleTime = firstSampleTime.AddTicks(xTicksToAdd);

                // At the start of each revolution an extra white trigger sample is added at the
                // same time and value, ahead of the regular sample; only regular samples advance
                // Frequency.
                if (sampleIndex % samplesPer == 0)
                {
                    nextSamples.Add(new DataSample(sampleTime, y, (uint) IntensityColors.White)
                    {
                        Description = description, IsPhaseTrigger = true, Status = status,
                        Speed = speed, SpeedStatus = speedStatus, TimeOffset = (secondsPerWindow * sampleIndex)
                    });
                }

                // We are adding descriptions and statuses to the samples, also zeroing the waveforms is making the sampling strange.
                nextSamples.Add(new DataSample(sampleTime, y, 0)
                {
                    Description = description, IsPhaseTrigger = false, Status = status,
                    Speed = speed, SpeedStatus = speedStatus, TimeOffset = (secondsPerWindow * sampleIndex),
                    Frequency = orbitFrequency++
                });
            }

            // The end marker sits one full window after the start, computed from untruncated
            // seconds rather than the truncated tick step.
            nextSamples.Add(new DataSample(
                firstSampleTime.Add(
                    TimeSpan.FromSeconds(secondsPerWindow * samples)), 0)
            { IsWaveformEnd = true, Status = status, Speed = speed, SpeedStatus = speedStatus, Description = description });

            return nextSamples;
        }

        /// <summary>
        /// Returns 128 whatever count is passed in.
        /// </summary>
        private uint SamplesPerRev(int numberOfRevs)
        {
            return 128;
        }

        /// <summary>
        /// Builds channel A's or B's vector from the amplitude and phase series at the given order;
        /// the HasAmplitudeData and HasPhaseData checks later decide which parts are used.
        /// </summary>
        private VectorTimeSeriesData GetDataSet(IList<TimeSeriesData> relevantSeries, TimeSources source, bool shouldGetA)
        {
            var typeIdA = shouldGetA ? DataReference.HasAmplitudeA : DataReference.HasAmplitudeB;

            var typeIdB = shouldGetA ? DataReference.HasPhaseA : DataReference.HasPhaseB;

            var series1 = DataConverterHelpers.GetSpecificSeries(relevantSeries, typeIdA, source);
            var series2 = DataConverterHelpers.GetSpecificSeries(relevantSeries, typeIdB, source);

            return new VectorTimeSeriesData(series1, series2);
        }
    }
}
