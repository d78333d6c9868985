using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.DataTranslator;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;
using Setpoint.Core.Client.Helpers;

namespace Normevex.Client.CMS.DataConverters
{
    /// <summary>
    /// Unified Timebase/Recip waveform processor that:
    ///   Fills gaps with blanks so lines don't connect across data outages
    ///   Reconstructs ignored points as bright
    /// </summary>
    public class WaveformBlankBrightConverter : IDataConverter
    {
        /// <summary>
        /// Passed to BlankBrightConverter as its phase-trigger gap scale; every waveform this
        /// converter handles shares the same value.
        /// </summary>
        public const double PhaseTriggerGapPercentScale = 12;

        private readonly bool useInterleavedTrace;

        private readonly BlankBrightConverter blankBright = new(false, PhaseTriggerGapPercentScale);

        /// <summary>
        /// Only the first series in the selection whose type is in this list is processed, so the
        /// list order does not decide which series wins; the series order does.
        /// </summary>
        private readonly Guid[] dataReferences =
            [
                DataReference.HasTimebaseWaveform,
                DataReference.HasTimebaseWaveformB,
                DataReference.HasTimebaseWaveformA,
                DataReference.HasTestWaveformA,
                DataReference.HasTestWaveformB,
                DataReference.HasRawTimebaseWaveformA,
                DataReference.HasRawTimebaseWaveformB,
                DataReference.HasRawTimebaseWaveformC,
                DataReference.HasRawTimebaseWaveformD,
                DataReference.HasRecipTimebaseWaveform
            ];

        public WaveformBlankBrightConverter(bool useInterleavedTrace = false)
        {
            this.useInterleavedTrace = useInterleavedTrace;
        }

        // ════════════════════════════════════════════════════════════════════
        //  Main entry point
        // ════════════════════════════════════════════════════════════════════

        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            var message = string.Empty;

            IList<DataSample> samples = null;
            var range = Interval.Empty;

            // A trace with a compensation error falls through to the standard series path even
            // when interleaving is requested.
            if (useInterleavedTrace && !DataConverterHelpers.HasCompensationError(trace))
            {
                var effectiveSamples = trace.GetEffectiveSamples().ToList();
                var parsedTraces = DataConverterHelpers.ParseMultipleWaveforms(effectiveSamples);

                // When there are multiple interleaved waveform transitions,
                // take the first one for the blank/bright processing.
                samples = parsedTraces.FirstOrDefault();

                // An empty first waveform ends processing here, before the shared null/empty check
                // below.
                if (samples is not { Count: > 0 })
                    return;

                range = samples.GetValueRange(x => x.Double);
            }
            else
            {
                // ── Standard Timebase path: find waveform + speed series ────
                var selectedSeries = DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData);

                // When no series has points, samples stays null and the empty check below returns
                // without touching NextSamples.
                var series = selectedSeries.GetSeriesWithTypeIds(dataReferences).FirstOrDefault();

                if (series is { Points.Count: > 0 })
                {
                    var idNormalizer = new MediaFileTimeIdAdapter();

                    // parse speed samples
                    var speedList = DataConverterHelpers.FindSpeed(trace, selectedSeries);

                    // compress to one step function
                    var compressedSpeed = new FastTrendList(
                        [FastTrendData.Create(Guid.Empty, speedList)]);

                    // convert to samples which are quantized and not duplicated
                    var compressedNormalizedSpeed = new FastTrendList(
                        compressedSpeed.Compress(idNormalizer));

                    // get the last speed sample
                    var lastSpeedSample = compressedNormalizedSpeed.FindSample(
                        series.Points[^1].TimeValue, 60 * 60);

                    // get the samples, converting them to DataSample instances
                    samples = ToSamples(
                        series.Points,
                        lastSpeedSample?.DataValue ?? 0,
                        lastSpeedSample?.Status ?? 0);

                    // The range comes from the raw series, so it can include points that ToSamples
                    // later drops (start, end and phase-trigger markers).
                    range = series.GetDataRange();
                }
            }

            // exit if there are no samples to process
            if (samples.IsNullOrEmpty())
                return;

            // exit if not all of the required trace references are present
            if (!DataConverterHelpers.SeriesHasAllTraceReferences(trace, timeSeriesData)) return;

            SolidColorBrush traceBrush = null;

            // The brush is read through the UI dispatcher because the brush belongs to the UI
            // thread; the samples are coloured only after this call returns with the value.
            Core.Client.UI.Update(() => traceBrush = trace.Brush);
            StateConverterHelpers.UpdateSamplesColor(samples, traceBrush);

            // store any error
            trace.AppendError(message);
            // ─── UNIFIED path: insert blank gaps at discontinuities ─────
            trace.NextSamples = blankBright.InsertBlanks(
                samples,
                range,
                new Interval(0, samples.Last().TimeOffset),
                GeneralPreference.GetGlobalPreference().OrbitRevolutions);
        }

        // ════════════════════════════════════════════════════════════════════
        //  Helpers for Standard Timebase path
        // ════════════════════════════════════════════════════════════════════

        /// <summary>
        /// Convert normalized TimeValue points to DataSamples,
        /// detecting phase triggers from status and tagging each with speed.
        /// </summary>
        private static List<DataSample> ToSamples(
            IList<NormevexValue> samples, double speed, uint speedStatus)
        {
            // Guards the First() call below, which would throw on an empty list.
            if (samples.Count == 0) return [];

            // The offset is taken from the first raw point, even when that point is a start, end
            // or trigger marker that is then skipped, so the first emitted sample can have a
            // non-zero offset.
            var firstTime = samples.First().TimeValue;
            var isPhaseTrigger = false;
            var i = 0;

            var range = new List<DataSample>(samples.Count);

            foreach (var sample in samples)
            {
                // Start and end markers carry no plotted value and are dropped without resetting a
                // pending trigger flag.
                if (sample.IsWaveformStart || sample.IsWaveformEnd)
                    continue;

                if (sample.IsPhaseTrigger)
                {
                    // A trigger point is not emitted; instead the flag marks the next real sample,
                    // which is drawn enlarged (size 6). Consecutive triggers merge into one mark.
                    isPhaseTrigger = true;
                    continue;
                }

                var dataSample = new DataSample(sample.TimeValue, sample.DataValue)
                {
                    Speed = speed,
                    SpeedStatus = speedStatus,
                    Size = isPhaseTrigger ? 6 : 0,
                    IsPhaseTrigger = isPhaseTrigger,
                    TimeOffset = (sample.TimeValue - firstTime).TotalSeconds,
                    Status = sample.Status,
                    Frequency = i++
                };

                range.Add(dataSample);
                isPhaseTrigger = false;
            }

            return range;
        }
    }
}
