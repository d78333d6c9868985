/*
 * Captures the arguments of one waveform request so that it can be run later through Get. Get
 * checks the helper's cancel token and then passes the stored values to the source's GetWaveform.
 * WaveformResults pairs a waveform count with the returned series data.
 */
using System;
using System.Collections.Generic;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.CoreDisplay.DataSources
{
    public class WaveformQuery
    {
        readonly WaveformDataHelper helper;
        readonly WaveformDataSourceBase source;
        readonly DateTime queryTime;
        readonly Range<DateTime> timeRange;
        readonly DateTime requestedTime;
        readonly DateTime endRangeTime;
        readonly bool isRawWaveform;
        readonly bool isDcCoupled;

        public WaveformQuery(WaveformDataHelper helper, WaveformDataSourceBase source, Range<DateTime> requestRange, DateTime requestTime, DateTime queryTime, DateTime endRangeTime,
            bool isRawWaveform, bool isDcCoupled)
        {
            // The query keeps its own clone of the helper, and Get checks the cancel token of that
            // clone rather than of the caller's instance.
            this.helper = helper.Clone();
            this.source = source;
            this.queryTime = queryTime;
            this.endRangeTime = DateTime.MinValue;
            this.isDcCoupled = isDcCoupled;
            this.isRawWaveform = isRawWaveform;
            this.timeRange = requestRange;
            this.requestedTime = requestTime;
            this.endRangeTime = endRangeTime;
        }

        public IList<TimeSeriesData> Get()
        {
            // A cancelled request returns null rather than an empty list, so callers must handle
            // null.
            if (this.helper.CancelToken.IsCancellationRequested)
                return null;

            return source.GetWaveform(helper, this.timeRange,
                requestedTime, queryTime, endRangeTime, isRawWaveform, isDcCoupled);
        }
    }

    /// <summary>
    /// Holds a waveform count together with its series data; Create does the same as calling the
    /// constructor.
    /// </summary>
    public class WaveformResults
    {
        public readonly int SumOfWaveforms;
        public readonly IList<TimeSeriesData> Data;

        public WaveformResults(int sumOfWaveforms, IList<TimeSeriesData> data)
        {
            SumOfWaveforms = sumOfWaveforms;
            Data = data;
        }

        public static WaveformResults Create(int sumOfWaveforms, IList<TimeSeriesData> data)
        {
            return new WaveformResults(sumOfWaveforms, data);
        }
    }
}
