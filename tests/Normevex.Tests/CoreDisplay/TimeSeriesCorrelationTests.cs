using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.CoreDisplay.DataConverters;
using Xunit;

namespace Normevex.Tests.CoreDisplay
{
    /// <summary>
    /// Time series correlation (X/Y trails, polar plots, data compare): two trends sampled at
    /// different times are paired at every sample time of either one within their overlap, the
    /// other's value interpolated at that time.
    /// </summary>
    public class TimeSeriesCorrelationTests
    {
        private static readonly DateTime Start = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);

        private static List<NormevexValue> Series(double firstSecond, params double[] values)
        {
            return values.Select((v, i) => new NormevexValue(Start.AddSeconds(firstSecond + i), v, (uint)DataStatus.Valid)).ToList();
        }

        [Fact]
        public void TwoTrendsArePairedAtEachSampleTimeOfEitherWithinTheirOverlap()
        {
            var x = Series(0, 0, 10, 20, 30, 40);
            var y = Series(0.5, 100, 200, 300);

            var rows = new TimeSeriesCorrelation(new List<TimeSearch> { new TimeSearch(x, null), new TimeSearch(y, null) }).ToList();

            Assert.Equal(new[] { 0.5, 1, 1.5, 2, 2.5 }, rows.Select(r => (r[0].TimeValue - Start).TotalSeconds));
            Assert.Equal(new[] { 5.0, 10, 15, 20, 25 }, rows.Select(r => Math.Round(r[0].DataValue, 6)));
            Assert.Equal(new[] { 100.0, 150, 200, 250, 300 }, rows.Select(r => Math.Round(r[1].DataValue, 6)));
        }
    }
}
