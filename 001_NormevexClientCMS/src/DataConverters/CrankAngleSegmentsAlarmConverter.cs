/*
 * Builds a stepped alarm-limit curve over crank angle for a trace, one level per segmented
 * measurement. Convert takes the time of the first point of the first series, or the current time
 * if there is none, and GetAlarmLimits reads each segment's alert or danger "over" value at that
 * time. Segments are ordered by their measurement index and placed at the centre of successive
 * angular slices. Padding samples copy the first and last values at each end. If there are no
 * segments, or any segment's alarm method is missing or not applicable, the trace gets an empty
 * list.
 */
using Normevex.Core;
using Normevex.Core.Domain.Reports;
using Normevex.Core.Extensions;
using Normevex.Core.Domain;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.CMS;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Normevex.Client.CMS.DataConverters;

public class CrankAngleSegmentsAlarmConverter : RecipXAxisConverter
{
    private const string SegmentPrefix = "Segmented";

    public override void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, Core.Interfaces.IObjectIndexer config)
    {
        DateTime queryTime = timeSeriesData.IsEmptyList() || timeSeriesData.First().Points.IsNullOrEmpty() ?
            DateTime.Now : timeSeriesData.First().Points.First().TimeValue;

        trace.NextSamples = GetAlarmLimits(trace, queryTime);
    }

    private static List<DataSample> GetAlarmLimits(Trace trace, DateTime queryTime)
    {
        // Slice width in degrees: 10 for low-speed recip subunits, otherwise 45.
        double spindleDegrees = (trace.SubUnit == SubUnits.LowSpeedRecip) ? 10d : 45d;
        double halfSpindleDegrees = spindleDegrees / 2;
        // Only the first stored preference is read; its revolution count sets the upper angle
        // limit.
        int numberOfRevolutions = All.AllStores[Core.Interfaces.Stores.RecipPreference].All(new RecipPreference()).First().NumberOfRecipRevolutions;

        int i = 1;
        // Sorted by Measurement Index, then by id, so i numbers the segments from 1 in that order.
        var segments = GetSegmentedMeasurements(trace.ChildId)
            .OrderBy(x => x.Item1)
            .ThenBy(x => x.Item2)
            .Select(x => x.Item2)
            .ToList();

        string alarmMethodProperty = trace.IsAlertLimit ? "Alert Method" : "Danger Method";

        var canContinue = segments.Any() && segments.All(id => Container.Provider.GetAttributeValue(ref id, alarmMethodProperty, queryTime, null, false) is SetpointMethod alarmMethod && alarmMethod != SetpointMethod.NotApplicable);
        if (!canContinue)
        {
            return new List<DataSample>();
        }

        List<DataSample> result = new List<DataSample>();

        foreach (var actualAlarmMeasId in segments)
        {
            var id = actualAlarmMeasId;
            string alarmValueProperty = trace.IsAlertLimit ? "Alert Over" : "Danger Over";
            // A missing value becomes 0.
            float actualAlarmValue = (float)(Container.Provider.GetAttributeValue(ref id, alarmValueProperty, queryTime, trace.Unit) ?? default(float));

            // Offset is i times width minus half width, e.g. 22.5, 67.5, 112.5 for 45-degree
            // slices, capped at 360 times revolutions.
            var sample = new DataSample(queryTime, actualAlarmValue)
            {
                TimeOffset = Math.Min(i * spindleDegrees - halfSpindleDegrees, 360 * numberOfRevolutions),
                Status = 2,
            };
            result.Add(sample);
            i++;
        }

        // result holds at least one sample here because canContinue required a segment.
        var firstSegment = new DataSample(queryTime, 0)
        {
            TimeOffset = halfSpindleDegrees,
            Double = result[0].Double,
            State = result[0].State,
            Status = result[0].Status,
        };

        // Sits half a slice past the full revolution span, carrying the last segment's value.
        var lastSegment = new DataSample(queryTime, 0)
        {
            TimeOffset = 360 * numberOfRevolutions + halfSpindleDegrees,
            Double = result.Last().Double,
            State = result.Last().State,
            Status = result.Last().Status,
        };

        result.Insert(0, firstSegment);
        result.Add(lastSegment);

        return result;
    }

    private static List<Tuple<int, Core.Model.Guid<Core.Interfaces.IAsset>>> GetSegmentedMeasurements(Core.Model.Guid<Core.Interfaces.IAsset> channelId)
    {
        var measurementIds = ((Core.Interfaces.IProvider)Container.Provider).GetGuids(channelId, Core.Interfaces.NormevexAFElementType.Measurement);
        // Keeps measurements whose Measurement Type contains "Segmented"; a missing type is
        // treated as empty and excluded.
        var y = measurementIds.Where(measId => ((string)(Container.Provider.GetAttributeValue(ref measId, "Measurement Type", DateTime.MaxValue) ?? string.Empty)).Contains(SegmentPrefix)).ToList();
        // A missing index becomes 0.
        return y.Select(measId => Tuple.Create((int)(Container.Provider.GetAttributeValue(ref measId, "Measurement Index", DateTime.MaxValue) ?? 0), measId)).ToList();
    }
}
