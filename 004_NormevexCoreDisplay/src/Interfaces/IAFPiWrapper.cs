/*
 * Contract that wraps AF SDK data calls on a single AFAttribute: plot values, recorded and
 * interpolated values, summaries, and data-pipe subscriptions for waveform updates. Reads return
 * plain lists or dictionaries of AFValue. Through this shape, callers can swap in a different
 * implementation.
 */
using System;
using System.Collections.Generic;
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.Data;
using OSIsoft.AF.Time;
using OSIsoft.AF.UnitsOfMeasure;

namespace Normevex.CoreDisplay.Interfaces
{
    public interface IAFPIWrapper
    {
        /// <summary>
        /// intervals sets how many plot intervals the time range is split into, and uom selects the
        /// unit the values are returned in.
        /// </summary>
        IList<AFValue> PlotValues(AFAttribute att, AFTimeRange timeRange, int intervals, UOM uom);
        /// <summary>
        /// forward selects the direction that count values are read from startTime.
        /// includedFilteredValues defaults to false.
        /// </summary>
        IList<AFValue> RecordedValuesByCount(AFAttribute att, AFTime startTime, int count, bool forward, AFBoundaryType boundaryType, UOM uom, string filterExpression, bool includedFilteredValues = false);
        IList<AFValue> InterpolatedValues(AFAttribute att, AFTimeRange timeRange, AFTimeSpan interval, UOM uom, string filterExpression, bool includeFilteredValues);
        /// <summary>
        /// Optional defaults are the Inside boundary, no unit conversion, no filter, filtered
        /// values excluded and maxCount 0.
        /// </summary>
        IList<AFValue> RecordedValues(AFAttribute att, AFTimeRange timeRange, AFBoundaryType boundaryType = AFBoundaryType.Inside, UOM uom = null, string filterExpression = null, bool includeFilteredValues = false, int maxCount = 0);
        /// <summary>
        /// Unsubscribe takes the same delegate and attribute list, so callers must keep the
        /// subscriber instance to detach it.
        /// </summary>
        void SubscribeWaveformPiUpdate(Action<IList<AFDataPipeEvent>, AFTime> piEventSubscriber, IList<AFAttribute> afAttributes, int numberOfEvents);
        void UnsubscribeWaveformPiUpdate(Action<IList<AFDataPipeEvent>, AFTime> piEventSubscriber, IList<AFAttribute> afAttributes);
        /// <summary>
        /// AFSummaryTypes is a flags enum, so one call can ask for several summaries, and the
        /// result is keyed by summary type.
        /// </summary>
        IDictionary<AFSummaryTypes, AFValue> Summary(AFAttribute att, AFTimeRange timeRange, AFSummaryTypes summaryType, AFCalculationBasis calculationBasis, AFTimestampCalculation timestampCalculation);
        /// <summary>
        /// Unlike Summary, each type maps to an AFValues series, with one value for each
        /// summaryDuration slice of timeRange.
        /// </summary>
        IDictionary<AFSummaryTypes, AFValues> FilteredSummaries(AFAttribute att, AFTimeRange timeRange, AFTimeSpan summaryDuration, string filterExpression, AFSummaryTypes summaryType, AFCalculationBasis calculationBasis, AFSampleType sampleType, AFTimeSpan sampleInterval, AFTimestampCalculation timestampCalculation);
    }
}
