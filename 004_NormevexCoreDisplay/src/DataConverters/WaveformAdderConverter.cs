/*
 * Builds display samples from waveform series. PopulateTrace finds the speed in effect at the last
 * point of the first series and keeps only series whose relationship type is in the configured
 * list. It reads the trace's brush through the UI dispatcher. It writes converted samples either
 * to NextSamples from the first matching series or to DataSamplesMap keyed by relationship type.
 * SetTimeOffsets drops marker points, times each sample from the first point and recolours the
 * samples from bookmark events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Normevex.Core;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Client.CMS.DataConverters;

namespace Normevex.CoreDisplay.DataConverters
{
    /// <summary>
    /// Populates a client Trace's Data Samples with the Waveform <see cref="NormevexValue"/>s.
    /// </summary>
    public class WaveformAdderConverter : TrendAdderConverter
    {
        public static int BrightSize = 5;
        private IList<Guid> dataReferenceTypeIds;
        private bool multipleWaveformSources;

        public WaveformAdderConverter(IList<Guid> dataReferenceType, bool removeEncoding = true, bool multiple_waveform_sources = false, bool setTraceTimeSeriesRange = true)
            : base(null, false, setTraceTimeSeriesRange)
        {
            this.dataReferenceTypeIds = dataReferenceType;
            this.multipleWaveformSources = multiple_waveform_sources;
        }

        public override void PopulateTrace(Trace clientTrace, IList<TimeSeriesData> series, IList<NormevexValue> piSpeedTracePoints, IList<NormevexValue> eventPoints, Container container)
        {
            //Waveform data could be downsampled, but this should work for both Near and Far server.
            IFileTimeHelper helper = new MediaFileTimeIdAdapter();

            /* Get the current speed for the trend we are dealing with */

            var fastTrendList = new FastTrendList(new List<IFastTrend> { FastTrendData.Create(Guid.Empty, piSpeedTracePoints) });
            // The speed points are wrapped as a single trend with an empty id and compressed with
            // the media file time helper before the lookup.
            var compressedrList = new FastTrendList(fastTrendList.Compress(helper));
            NormevexValue foundMV = null;
            if ((series.Count > 0) && (series.First().Points.Count > 0))
            {
                // With no series or no points, foundMV stays null and every sample gets speed 0.
                foundMV = compressedrList.FindSample(series.First().Points[series.First().Points.Count - 1].TimeValue, 3600);
            }

            var seriesWithTypeIds = DataConverterHelpers.GetSeriesWithTypeIds(series, this.dataReferenceTypeIds);
            if (seriesWithTypeIds.IsNotNull() && seriesWithTypeIds.Count > 0)
            {
                // Errors are cleared only when at least one matching series exists; otherwise the
                // trace is left as it is.
                clientTrace.ClearErrors();
                SolidColorBrush defaultColor = null;
                // The brush is read inside Core.Client.UI.Update at Normal priority, and the
                // captured value is passed to SetTimeOffsets as the default colour.
                Core.Client.UI.Update(() =>
                {
                    defaultColor = clientTrace.Brush;
                },
                "",
                System.Windows.Threading.DispatcherPriority.Normal);

                if (!this.multipleWaveformSources)
                {
                    //Only add samples for the first Waveform reference.
                    clientTrace.NextSamples = SetTimeOffsets(seriesWithTypeIds.First().Points, foundMV?.DataValue ?? 0, defaultColor, eventPoints);
                }
                else
                {
                    foreach (var typedSeries in seriesWithTypeIds)
                    {
                        // Empty series are skipped, so they add no entries to the map.
                        if (typedSeries.Points.Count() > 0)
                        {
                            clientTrace.DataSamplesMap.AddKeyValue(typedSeries.RelationshipTypeID, SetTimeOffsets(typedSeries.Points, foundMV?.DataValue ?? 0, defaultColor, eventPoints));
                        }
                    }
                }
            }
        }

        public List<DataSample> SetTimeOffsets(IList<NormevexValue> samples, double speed, SolidColorBrush defaultColor, IList<NormevexValue> eventPoints)
        {
            var result = new List<DataSample>();
            var firstSampleDate = new DateTime();
            var first = samples.FirstOrDefault();
            // If the list is empty or its first entry is null, offsets are measured from the
            // default DateTime.
            if (first != null) firstSampleDate = first.TimeValue;

            // Bookmarks are events whose Description is a CmsEventRecordView with an EventType
            // attribute equal to 100, sorted by time. A null eventPoints gives an empty list.
            var bookMarks = (eventPoints != null) ? eventPoints.Where(ev =>
                    ev.Description is CmsEventRecordView view && view.Attributes.Any(att => att.Name == "EventType" && att.IntValue == 100))
                    .OrderBy(mv => mv.TimeValue).ToList() : new List<NormevexValue>();

            var sampleEventState = PolarCoordinateConverter.GetSampleColorFromState(bookMarks.ToList(), firstSampleDate, 0);

            //set Y Value
            foreach (var mv in samples)
            {
                // Waveform start and end markers and phase-trigger points are left out of the
                // result.
                if (mv.IsNotNull() && !mv.IsWaveformEnd && !mv.IsWaveformStart && !mv.IsPhaseTrigger)
                {
                    // TimeOffset is the number of seconds since the first point, so a point 0.25 s
                    // after it gets 0.25. Every sample gets the same speed.
                    var sample = new DataSample(mv.TimeValue, mv.DataValue)
                    {
                        TimeOffset = (mv.TimeValue - firstSampleDate).TotalSeconds,
                        Speed = speed,
                        IsPhaseTrigger = mv.IsPhaseTrigger,
                        IsWaveformEnd = false,
                        IsWaveformStart = false,
                        Status = mv.Status
                    };

                    result.Add(sample);
                }
            }

            // The samples are recoloured only when the state worked out from the bookmarks has a
            // non-zero first item. The default brush and the third item are passed along.
            if (sampleEventState.Item1 != 0)
            {
                PolarCoordinateConverter.UpdateSamplesState(result, defaultColor, sampleEventState.Item1, sampleEventState.Item3);
            }

            return result;
        }
    }
}
