/*
 * Scales every non-null point of each incoming series in place by 1,000,000, ignoring the trace
 * and configuration; for example, a value of 0.0025 becomes 2500.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Extensions;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.Client.CMS.DataConverters
{
    public class MultiplyConverter : IDataConverter
    {
        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            foreach (var series in timeSeriesData)
            {
                series.Points.Where(s => s != null).Each(s => s.DataValue *= 1000000);
            }
        }
    }
}
