using System;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;
using Xunit;

namespace Normevex.Tests.Core
{
    /// <summary>
    /// Plot thinning: a long trend is cut down to a few points per interval for drawing, keeping
    /// the first point and any spike at its own time.
    /// </summary>
    public class PlotValuesTests
    {
        private static readonly DateTime Start = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void LongTrendIsThinnedForPlottingKeepingTheSpike()
        {
            var values = Enumerable.Range(0, 1000)
                .Select(i => new NormevexValue(Start.AddSeconds(i), i == 500 ? 50.0 : 5.0, (uint)DataStatus.Valid)).ToList();

            var plotted = PlotValues.Select(values, 20, 1f);

            Assert.InRange(plotted.Count, 3, 100);
            Assert.Equal(Start, plotted[0].TimeValue);
            var spike = Assert.Single(plotted, v => v.DataValue == 50.0);
            Assert.Equal(Start.AddSeconds(500), spike.TimeValue);
            Assert.Equal(plotted.Select(v => v.TimeValue).OrderBy(t => t), plotted.Select(v => v.TimeValue));
        }
    }
}
