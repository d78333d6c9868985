using System;
using System.Linq;
using Normevex.CoreDisplay.Controls;
using Xunit;

namespace Normevex.Tests.CoreDisplay
{
    /// <summary>
    /// The row map a 3D (waterfall) cursor moves over: rows are kept in time (or speed) order as
    /// they arrive, and a time is looked up as the row nearest to it.
    /// </summary>
    public class CursorRowMapTests
    {
        private static readonly DateTime Start = new DateTime(2024, 5, 1, 10, 0, 0);

        private static OrderedRowCursorMap Rows(bool bySpeed)
        {
            var map = new OrderedRowCursorMap();
            map.AddRow(2, 1800, Start.AddMinutes(10), "Running", "#FF00FF00", bySpeed);
            map.AddRow(1, 3600, Start, "Startup", "#FFFF0000", bySpeed);
            map.AddRow(3, 900, Start.AddMinutes(20), "Coastdown", "#FF0000FF", bySpeed);
            return map;
        }

        [Fact]
        public void ATimeFindsTheNearestRowAndRowsKeepTimeOrder()
        {
            var map = Rows(false);

            Assert.Equal(new[] { 1, 2, 3 }, map.Select(r => r.Item1));
            Assert.Equal(1, map.GetClosestRow(Start.AddMinutes(4)));
            Assert.Equal(2, map.GetClosestRow(Start.AddMinutes(6)));
            Assert.Equal(3, map.GetClosestRow(Start.AddHours(1)));
            Assert.Equal(2, map.GetRow(Start.AddMinutes(10)));
            Assert.Equal(-1, map.GetRow(Start.AddMinutes(11)));
            Assert.Equal("Coastdown", map.GetRowState(3));
            Assert.Equal(3, map.MutationCount);
        }

        [Fact]
        public void SpeedOrderedRowsSortBySpeedAndUnknownRowsGiveDefaults()
        {
            var map = Rows(true);

            Assert.Equal(new[] { 3, 2, 1 }, map.Select(r => r.Item1));
            map.SetRowSpeed(2, 2000);
            Assert.Equal(2000, map.GetRowSpeed(2));
            Assert.Equal(0.0, map.GetRowSpeed(9));
            Assert.Equal(string.Empty, map.GetRowColor(9));
            Assert.False(map.RowProcessed(9));
        }
    }
}
