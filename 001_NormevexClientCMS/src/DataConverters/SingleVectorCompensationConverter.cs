/*
 * Builds one compensated vector sample for a trace from its amplitude and phase series. Convert
 * keeps the latest unique related series, removes the first speed series, and passes the rest with
 * the speed points to PopulateTrace. PopulateTrace picks a time source from the first series not
 * on the compensation channel, reads the first amplitude and phase points for that source, and
 * attaches speed. For a valid sample, Compensate subtracts the compensation-channel vector. The
 * single result, or an empty list when compensation fails, becomes trace.NextSamples, and problems
 * are appended to the trace as errors.
 */
using Normevex.Core;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.DataConverters;
using Normevex.CoreDisplay.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace Normevex.Client.CMS.DataConverters
{
    public class SingleVectorCompensationConverter : IDataConverter
    {
        /// <summary>
        /// Compared against trace.Name: a match makes the trace show the phase of the compensated
        /// vector, otherwise it shows the amplitude.
        /// </summary>
        private const string Phase = "Phase";
        private const uint ValidStatus = 2u;
        /// <summary>
        /// Status bit 0x20000 flags an invalid phase reference; it is copied onto the result sample
        /// when either compensation sample carries it.
        /// </summary>
        private const uint PhaseReferenceInvalid = 0x20000u;
        private readonly Guid xDataReferenceId = DataReference.HasAmplitude;
        private readonly Guid yDataReferenceId = DataReference.HasPhase;
        /// <summary>
        /// RelationshipOrder value of compensation-channel series. These series are skipped when
        /// choosing the display time source and are read only by Compensate.
        /// </summary>
        private readonly TimeSources timeSourceExclusion = TimeSources.CompensationChannel;

        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            var series = DataConverterHelpers.GetLatestUniqueSeries(DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData));
            if (series.IsNullOrEmpty()) { return; }

            //get speed
            var speedSeries = DataConverterHelpers.GetSeriesWithTypeIds(series, DataReference.HasManySpeeds, DataReference.HasSpeed, DataReference.HasSampleSpeed);
            if (speedSeries.Count != 0)
            {
                // Removes only the series that is the same object as the first speed series; other
                // speed-typed series stay in the list.
                series.Remove(series.FirstOrDefault(ts => ts == speedSeries.First()));
            }

            // Errors are cleared and ClearData copied only when non-speed series remain; otherwise
            // the trace keeps its earlier state.
            if (series.Count > 0)
            {
                trace.ClearErrors();
                trace.ClearData = series.First().ClearData;

                // Drops any remaining many-speed series so they cannot be picked as the amplitude
                // or phase source.
                series = series.Where(t => t.RelationshipTypeID != DataReference.HasManySpeeds).ToList();

                var speedPoints = speedSeries.Any() ? speedSeries.First().Points : null;
                PopulateTrace(trace, series, speedPoints);
            }
        }

        public void PopulateTrace(Trace trace, IList<TimeSeriesData> series, IList<Normevex.Core.Domain.NormevexValue> speedPoints)
        {
            // Automatic is used when every series is on the compensation channel. For example,
            // orders [CompensationChannel, 3] give time source 3, the first non-excluded order.
            TimeSources timeSource = TimeSources.Automatic;
            foreach (var s in series)
            {
                if (s.RelationshipOrder != (int)this.timeSourceExclusion)
                {
                    timeSource = (TimeSources)s.RelationshipOrder;
                    break;
                }
            }

            TimeSeriesData seriesX = GetXSeries(series, timeSource);
            TimeSeriesData seriesY = GetYSeries(series, timeSource);
            // A missing amplitude or phase series leaves NextSamples unchanged, while missing
            // points below clear it.
            if (seriesX == null || seriesY == null) { return; }
            // Only the first point of each series is used; later points are ignored.
            Normevex.Core.Domain.NormevexValue xSample = seriesX.Points?.Any() == true ? seriesX.Points[0] : null;
            Normevex.Core.Domain.NormevexValue ySample = seriesY.Points?.Any() == true ? seriesY.Points[0] : null;

            if (xSample == null || ySample == null)
            {
                trace.NextSamples = new List<DataSample>();
                return;
            }

            //find speed
            Normevex.Core.Interfaces.IFileTimeHelper timeIdHelper = new Normevex.Core.DataTranslator.MediaFileTimeIdAdapter();
            FastTrendList speedTrend = new FastTrendList(new List<Normevex.Core.Interfaces.IFastTrend>() { FastTrendData.Create(Guid.Empty, speedPoints) });
            FastTrendList compressedSpeedTrend = new FastTrendList(speedTrend.Compress(timeIdHelper));
            // Speed is looked up at the amplitude point's time; if none is found, Speed and
            // SpeedStatus default to 0.
            Normevex.Core.Domain.NormevexValue speedSample = compressedSpeedTrend.FindSample(xSample.TimeValue, 3600);

            //make sample
            DataSample mostRecentSample = new DataSample(xSample.TimeValue, xSample.DataValue)
            {
                Status = xSample.Status,
                Speed = speedSample?.DataValue ?? 0,
                SpeedStatus = speedSample?.Status ?? 0,
                RawY = ySample.DataValue,
                Y = ySample.DataValue
            };

            //null primary if not valid and figure compensation
            bool vectorsCompensated = true;
            // An invalid sample skips compensation and is still published with its value zeroed,
            // because vectorsCompensated stays true.
            if ((mostRecentSample.Status & ValidStatus) == 0) 
            { 
                mostRecentSample.Double = 0.0;
            }
            else
            {
                vectorsCompensated = this.Compensate(trace, mostRecentSample, series);
            }

            if (vectorsCompensated)
            {
                // The published sample is drawn with size 0 and an orange dot.
                mostRecentSample.Size = 0;
                mostRecentSample.DotColor = Brushes.Orange;
                trace.NextSamples = new List<DataSample> { mostRecentSample };
            }
            else
            {
                // A failed compensation publishes no sample; Compensate has already appended the
                // reason to the trace errors.
                trace.NextSamples = new List<DataSample>();
            }
        }

        private TimeSeriesData GetXSeries(IList<TimeSeriesData> series, TimeSources timeSource)
            => GetValue(series, this.xDataReferenceId, timeSource);

        private TimeSeriesData GetYSeries(IList<TimeSeriesData> series, TimeSources timeSource)
            => GetValue(series, this.yDataReferenceId, timeSource);

        private static TimeSeriesData GetValue(IList<TimeSeriesData> series, Guid dataReferenceId, TimeSources timeSource)
            => DataConverterHelpers.GetSpecificSeries(series, dataReferenceId, timeSource);

        /// <summary>
        /// Subtracts the compensation-channel vector (amplitude series as u, phase series as v)
        /// from the sample in place and reports whether the sample should be shown. It returns
        /// false when either compensation series or its points are missing, when either first point
        /// is null or has Status 0, or when either lacks the valid bit without carrying the
        /// invalid-reference flag. Each failure appends an error first.
        /// </summary>
        public bool Compensate(Trace trace, DataSample value, IList<TimeSeriesData> series)
        {
            TimeSeriesData uSeries = GetXSeries(series, TimeSources.CompensationChannel);
            TimeSeriesData vSeries = GetYSeries(series, TimeSources.CompensationChannel);

            if (uSeries == null || vSeries == null
                || !uSeries.Points.Any() || !vSeries.Points.Any())
            {
                trace.AppendError(Setpoint.Core.Strings.UnknownError + " " + trace.NameId);
                return false;
            }

            Normevex.Core.Domain.NormevexValue uSample = uSeries.Points[0];
            Normevex.Core.Domain.NormevexValue vSample = vSeries.Points[0];
            if (uSample == null || vSample == null
                || uSample.Status == 0 || vSample.Status == 0)
            {
                trace.AppendError(Setpoint.Core.Strings.NoCompensation + " " + trace.NameId);
                return false;
            }

            /* if uSample.Status or vSample.Status are marked with bit 0x20000 => PhaseReferenceInvalid
				*/
            bool invalidRef = uSample.Status.HasFlag(PhaseReferenceInvalid)
                            || vSample.Status.HasFlag(PhaseReferenceInvalid);
            // An invalid reference still returns true: the sample is flagged and an error is
            // logged, but a zero correction vector leaves the original vector unchanged.
            if (invalidRef)
            {  //invalid phase reference
                value.Status |= PhaseReferenceInvalid;
                trace.AppendError(Setpoint.Core.Strings.InvalidReferenceDataError + " " + trace.NameId);
            }
            else if (!uSample.Status.HasFlag(ValidStatus)
                || !vSample.Status.HasFlag(ValidStatus))
            {
                trace.AppendError(Setpoint.Core.Strings.InvalidReferenceDataError + " " + trace.NameId);
                return false;
            }

            PolarVector originalVector = PolarVector.FromDataSample(value);
            // The correction vector is built from the u sample's value and the v sample's value,
            // and the result is the PolarVector difference of the original and the correction.
            PolarVector correctionVector = invalidRef ? new PolarVector(0d, 0d) : new PolarVector(uSample.DataValue, vSample.DataValue);
            PolarVector resultingVector = originalVector - correctionVector;
            // The displayed quantity goes into Double, and the other component is kept in RawY and
            // Y for layout.
            if (trace.Name.Contains(Phase)) //this is the Phase trace
            {
                value.Double = resultingVector.Phase;
                value.RawY = value.Y = resultingVector.Amplitude; //store raw & converted *AMPLITUDE* value for layout
            }
            else
            {
                value.Double = resultingVector.Amplitude;
                value.RawY = value.Y = resultingVector.Phase; //store raw & converted *PHASE* value for layout
            }

            return true;
        }
    }
}
