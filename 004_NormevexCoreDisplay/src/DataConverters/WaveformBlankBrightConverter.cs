/*
 * Turns a trace's waveform into display samples with blank and bright markers. Samples come from
 * one of two places: the first waveform parsed out of the trace's own effective samples, or the
 * first related series that carries one of the listed waveform references, tagged with a single
 * speed value. The trace brush and the id and name of the user-defined state found at the first
 * sample's time are handed to PolarCoordinateConverter.UpdateSamplesState. BlankBrightConverter
 * then inserts blanks, using the global orbit revolution preference, and the result replaces
 * trace.NextSamples.
 */
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;
using Setpoint.Core.Client.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Normevex.Client.CMS.DataConverters;

namespace Normevex.CoreDisplay.DataConverters
{
    public class WaveformBlankBrightConverter : IDataConverter
    {
        /// <summary>
        /// Passed as the second constructor argument of the BlankBrightConverter field below.
        /// </summary>
        public const double PhaseTriggerGapPercentScale = 12;
        private readonly bool useInterleavedTrace;
        readonly BlankBrightConverter blankBright = new BlankBrightConverter(false, PhaseTriggerGapPercentScale);
        /// <summary>
        /// Reference type ids that qualify a related series as the source waveform in continuous
        /// mode.
        /// </summary>
        readonly List<Guid> dataReferences = new List<Guid>
        {
            DataReference.HasTimebaseWaveform,
            DataReference.HasTimebaseWaveformB,
            DataReference.HasTimebaseWaveformA,
            DataReference.HasTestWaveformA,
            DataReference.HasTestWaveformB,
            DataReference.HasRawTimebaseWaveformA,
            DataReference.HasRawTimebaseWaveformB,
            DataReference.HasRawTimebaseWaveformC,
            DataReference.HasRawTimebaseWaveformD,
        };

        /// <summary>
        /// True makes Convert parse the trace's own effective samples; false, the default, makes it
        /// search the related time series.
        /// </summary>
        public WaveformBlankBrightConverter(bool useInterleavedTrace = false)
        {
            this.useInterleavedTrace = useInterleavedTrace;
        }

        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            var traceError = string.Empty;
            IList<DataSample> samples = null;
            var sampleBounds = Interval.Empty;
            if (useInterleavedTrace)
            {
                // Only the first parsed waveform is used, and the trace's current error text is
                // kept so it can be appended again at the end.
                samples = DataConverterHelpers.ParseMultipleWaveforms(trace.GetEffectiveSamples().ToList()).FirstOrDefault();
                traceError = trace.TraceError;
                if (samples == null || samples.Count == 0)
                {
                    return;
                }
                // Here the bounds are the range of sample values; continuous mode uses the series'
                // own data range instead.
                sampleBounds = samples.GetValueRange(x => x.Double);
            }
            else //continuous
            {
                var relatedSeries = DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData);

                var timeSerEvent = DataConverterHelpers.GetSeriesWithTypeIds(relatedSeries, dataReferences).FirstOrDefault();
                // If no series matches, samples stays null and the check below returns.
                if (timeSerEvent != null && timeSerEvent.Points.Count > 0)
                {
                    var work = new MediaFileTimeIdAdapter();

                    var speedList = DataConverterHelpers.FindSpeed(trace, relatedSeries);
                    var speedTrendList = new FastTrendList(new List<IFastTrend> { FastTrendData.Create(Guid.Empty, speedList) });
                    var fastTrendsList = new FastTrendList(speedTrendList.Compress(work));
                    // Speed is looked up at the time of the series' last point; when FindSample
                    // returns null, ToSamples receives 0.
                    var speedFastTrend = fastTrendsList.FindSample(timeSerEvent.Points[timeSerEvent.Points.Count - 1].TimeValue, 3600);
                    samples = ToSamples(timeSerEvent.Points, speedFastTrend?.DataValue ?? 0);
                    sampleBounds = timeSerEvent.GetDataRange();
                }
            }

            // Returns without touching NextSamples when no samples were built or the supplied
            // series lack a reference the trace needs.
            if (samples.IsNullOrEmpty() || !DataConverterHelpers.SeriesHasAllTraceReferences(trace, timeSeriesData))
            {
                return;
            }

            TimeSeriesData timeSerStates = null;
            var stateRelationship = trace.Relationships.FirstOrDefault(rel => rel.TypeId == DataReference.HasManyStates);
            if (stateRelationship.IsNotNull())
            {
                // The double negation keeps a series only if its relationship type is a many-event
                // reference and its Id equals the state relationship's child id.
                timeSerStates = timeSeriesData.FirstOrDefault(tsd => !(DataReference.IsManyEventReference(tsd.RelationshipTypeID) == false || tsd.Id != stateRelationship.ChildId));
            }
            var eventColorUpdates = timeSerStates?.Points ?? new List<NormevexValue>();
            // Only user-defined state events are kept, ordered by time for the state lookup below.
            var stateEvents = eventColorUpdates.Where(ev => ev.Description is CmsEventRecordView cmcErv && cmcErv.EventType == EventType.UserDefinedState).OrderBy(mv => mv.TimeValue).ToList();

            SolidColorBrush defaultColor = null;
            long state_id = 0;
            var state_name = string.Empty;

            // The brush is read inside the UI.Update delegate; defaultColor stays null until that
            // delegate runs.
            UI.Update(() =>
            {
                defaultColor = trace.Brush;
            });

            // Only the first sample's time is looked up, so one state covers all samples; an Item1
            // of 0 means no state and leaves id 0 and an empty name.
            var sample_color = PolarCoordinateConverter.GetSampleColorFromState(stateEvents, samples[0].DateTime, 0);
            state_id = sample_color.Item1 != 0 ? sample_color.Item1 : state_id;
            state_name = sample_color.Item1 != 0 ? sample_color.Item3 : state_name;

            PolarCoordinateConverter.UpdateSamplesState(samples, defaultColor, state_id, state_name);

            // Passed to InsertBlanks as its revolution count.
            int orbits = GeneralPreference.GetGlobalPreference().OrbitRevolutions;

            // In interleaved mode this re-appends the saved error; in continuous mode traceError
            // is still empty.
            trace.AppendError(traceError);

            //Inser blanks applied to NextSample
            trace.NextSamples = blankBright.InsertBlanks(samples, sampleBounds, new Interval(0, samples.Last().TimeOffset), orbits);
        }

        /// <summary>
        /// Builds DataSamples from raw points. Waveform start and end markers are dropped, and a
        /// phase-trigger marker is not emitted but flags the next value point with IsPhaseTrigger
        /// true and Size 6. TimeOffset is seconds since the first input point, even when that point
        /// is a marker, and Frequency is the index among emitted samples. Example: start@t0,
        /// v@t0+1ms, trigger, w@t0+2ms gives v (offset 0.001, Frequency 0) and w (offset 0.002,
        /// Frequency 1, phase trigger).
        /// </summary>
        private static List<DataSample> ToSamples(IList<NormevexValue> samples, double speed)
        {
            var ret = new List<DataSample>();
            if (samples.Count == 0)
            {
                return ret;
            }

            var firstTime = samples.First().TimeValue;
            var nextPhaseTrigger = false;
            var counter = 0;

            foreach (var sam in samples)
            {
                if (sam.IsWaveformStart || sam.IsWaveformEnd)
                {
                    continue;
                }
                if (sam.IsPhaseTrigger)
                {
                    // Several triggers in a row set a single flag, and a trigger with no later
                    // value point is lost.
                    nextPhaseTrigger = true;
                    continue;
                }

                var ds = new DataSample(sam.TimeValue, sam.DataValue)
                {
                    Speed = speed,
                    Size = (nextPhaseTrigger ? 6 : 0),
                    IsPhaseTrigger = nextPhaseTrigger,
                    TimeOffset = (sam.TimeValue - firstTime).TotalSeconds,
                    Status = sam.Status,
                    Frequency = counter++,
                };

                ret.Add(ds);
                // The flag is cleared only after a sample is emitted, so it lands on exactly one
                // sample.
                nextPhaseTrigger = false;
            }
            return ret;
        }
    }
}
