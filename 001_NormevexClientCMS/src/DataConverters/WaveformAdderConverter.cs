/*
 * Builds waveform samples in place of the trend handling of TrendAdderConverter. The samples carry
 * time offsets from the waveform's first point, the speed found near the waveform's last point,
 * and state colours. Series are chosen by the given relationship type ids. Samples are assigned,
 * not merged. A single waveform goes to NextSamples; with multipleWaveformSources, each non-empty
 * series is stored in DataSamplesMap under its relationship type. The invalidCompensation flag
 * only adds an error message to the trace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Threading;
using Setpoint.Core;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.DataTranslator;
using Normevex.Core.Dialog;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Normevex.Client.CMS.DataConverters
{
    public class WaveformAdderConverter : TrendAdderConverter
    {
        private readonly Guid[] dataReferenceTypeIds;
        private readonly bool multipleWaveformSources;
        private readonly bool invalidCompensation;

        /// <summary>
        /// Only setTraceTimeSeriesRange is passed to the base, so useBlankSample stays false for
        /// this converter.
        /// </summary>
        public WaveformAdderConverter(Guid[] dataReferenceType, bool multipleWaveformSources = false, bool setTraceTimeSeriesRange = true, bool invalidCompensation = false)
            : base(setTraceTimeSeriesRange)
        {
            dataReferenceTypeIds = dataReferenceType;
            this.multipleWaveformSources = multipleWaveformSources;
            this.invalidCompensation = invalidCompensation;
        }



        public override void PopulateTrace(Trace clientTrace, IList<TimeSeriesData> series, IList<NormevexValue> piSpeedTracePoints, IList<NormevexValue> statePoints)
        {
            IFileTimeHelper helper = new MediaFileTimeIdAdapter();
            var speedTrend = new FastTrendList(new List<IFastTrend>
            {
                FastTrendData.Create(Guid.Empty, piSpeedTracePoints)
            });

            // The speed lookup uses the compressed intervals of the speed points, wrapped under an
            // empty Guid id.
            var speedTrendIntervals = new FastTrendList(speedTrend.Compress(helper));
            var currentSpeed = default(NormevexValue);
            if (series.Count > 0 && series.First().Points.Count > 0) { 
                // Speed is looked up at the time of the last point of the first series. When there
                // is no series or no point, currentSpeed stays null and samples get speed 0 and
                // status 0.
                currentSpeed = speedTrendIntervals.FindSample(series.First().Points[series.First().Points.Count - 1].TimeValue, 3600);
            }

            // get the waveform trends
            var waveformTimeSeries = series.GetSeriesWithTypeIds(dataReferenceTypeIds);
            // Returning here, before ClearErrors, leaves the trace's earlier errors in place.
            if (waveformTimeSeries == null || waveformTimeSeries.Count <= 0)
            {
                return;
            }

            clientTrace.ClearErrors();
            if(invalidCompensation)
            {
                clientTrace.AppendError(Strings.NoCompensation + " "+ clientTrace.NameId);
            }

            SolidColorBrush defaultColor = null;
            // The trace brush is read through UI.Update and becomes the default colour that state
            // colouring starts from.
            Normevex.Core.Client.UI.Update(() => defaultColor = clientTrace.Brush);

            // option to allow multiple waveforms to be loaded into waveform trend
            if (!multipleWaveformSources)
            {
                clientTrace.NextSamples = SetTimeOffsets(waveformTimeSeries.First().Points, currentSpeed?.DataValue ?? 0, currentSpeed?.Status ?? 0, defaultColor, statePoints);
            }

            else
            {
                foreach (var timeSeriesData in waveformTimeSeries)
                {
                    if (timeSeriesData.Points.Any())
                    {
                        clientTrace.DataSamplesMap.AddKeyValue(timeSeriesData.RelationshipTypeID, SetTimeOffsets(timeSeriesData.Points, currentSpeed?.DataValue ?? 0, currentSpeed?.Status ?? 0, defaultColor, statePoints));
                    }
                }
            }
        }



        /// <summary>
        /// The reference time is the first entry, even when that entry is a start marker. If there
        /// is no first entry, the default DateTime is used. Null points and start, end and
        /// phase-trigger markers produce no sample. For example, a first point at 10:00:00.000 and
        /// a point at 10:00:00.250 give TimeOffset 0.25. State points count only when the global
        /// ShowDataAnnotations preference is on; otherwise an empty list is used.
        /// </summary>
        public List<DataSample> SetTimeOffsets(IList<NormevexValue> samples, double speed, uint speedStatus, SolidColorBrush defaultColor, IList<NormevexValue> statePoints)
        {
            var returnThese = new List<DataSample>();
            var timeReference = new DateTime();
            NormevexValue initialSample = samples.FirstOrDefault();

            if (initialSample != null)
            {
                timeReference = initialSample.TimeValue;
            }
            var dataAnnotationsEnabled = GeneralPreference.GetGlobalPreference().ShowDataAnnotations;
            IList<NormevexValue> eventValues = !dataAnnotationsEnabled ? new List<NormevexValue>() : statePoints;

            for (var index = 0; index < samples.Count; index++)
            {
                var point = samples[index];
                if (point == null || point.IsWaveformEnd || point.IsWaveformStart || point.IsPhaseTrigger)
                {
                    continue;
                }

                var dataSample = new DataSample(point.TimeValue, point.DataValue)
                {
                    TimeOffset = (point.TimeValue - timeReference).TotalSeconds,
                    Speed = speed,
                    SpeedStatus = speedStatus,
                    IsPhaseTrigger = point.IsPhaseTrigger,
                    IsWaveformEnd = false,
                    IsWaveformStart = false,
                    Status = point.Status

                };
                returnThese.Add(dataSample);
            }

            var stateInformation = StateConverterHelpers.GetStateInformation(eventValues, timeReference, -1);
            // The state information computed from the reference time sets each sample's state and
            // colour, starting from the trace's default brush.
            StateConverterHelpers.UpdateStateAndColor(returnThese, defaultColor, stateInformation.Item1);

            return returnThese;
        }
    }
}
