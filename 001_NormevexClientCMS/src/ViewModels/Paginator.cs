/*
 * Places plots on a grid and orders them. Paginate turns a slot counter, passed by reference and
 * carried across successive calls, into a plot's row, column and spans, then moves the counter
 * past that plot. Sort ranks plots by the fixed type order in ContainerOrderMap, then by
 * description, title and the two flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Normevex.Client.CMS.ViewModels
{
    public class Paginator : IPaginator
    {
        /// <summary>
        /// Rank of each plot type for Sort, with lower values first. A type missing from this map
        /// makes Sort throw KeyNotFoundException. The two types at 105 tie and fall through to the
        /// description.
        /// </summary>
        public static readonly Dictionary<PlotTypes, int> ContainerOrderMap = new Dictionary<PlotTypes, int>
        {
            {PlotTypes.MizerOilFlow, 0},
            {PlotTypes.OilFlow, 1},
            {PlotTypes.OilRate, 2},
            {PlotTypes.OilDensity, 3},
            {PlotTypes.GasFlow, 4},
            {PlotTypes.OilTemperature, 5},
            {PlotTypes.GasChromatograph, 6},
            {PlotTypes.InletPressure, 7},
            {PlotTypes.WaterCut, 8},
            {PlotTypes.WaterCutBSW, 9},
            {PlotTypes.WaterFlow, 10},
            {PlotTypes.WaterRate, 11},
            {PlotTypes.WaterDensity, 12},
            {PlotTypes.WaterTemperature, 13},
            {PlotTypes.WaterRefraction, 14},
            {PlotTypes.WaterSoluteDensity, 15},
            {PlotTypes.CO2, 16},
            {PlotTypes.WaterSalinity, 17},
            {PlotTypes.BottomHoleTemperature, 100},
            {PlotTypes.BottomHoleConcurrentTemperature, 101 },
            {PlotTypes.BottomHoleGradient, 102},
            {PlotTypes.ChokeSize, 103},
            {PlotTypes.WellheadTemperature, 104 },
            { PlotTypes.BottomHoleDownholeGauge, 105 },
            { PlotTypes.WellTemperature, 105}
        };

        public Plot Paginate(Plot plot, ref int count, int rowCount, int columnCount)
        {
            // Each plot takes two counter units, so an odd counter is rounded up to the next even
            // slot.
            if (!count.IsEven())
            {
                count++;
            }

            var gridRows = rowCount;
            var gridColumns = columnCount;
            // Slots wrap every columnCount*2 units, and each wrap moves down two rows. With 2
            // columns, count 5 becomes 6, and DivRem gives 1 remainder 2, so the plot lands at row
            // 2, column 2; the counter then ends at 8.
            var row = Math.DivRem(count, gridColumns * 2, out var column) * 2;

            if (gridColumns == 1 && plot.IsHalfPlot)
            {
                column *= 2;
            }

            plot.Row = row;
            plot.Column = column;
            plot.RowSpan = gridRows <= 1 ? 2 : 1;
            plot.ColumnSpan = gridColumns <= 1 ? 4 : 2;
            count += 2;
            return plot;
        }

        public static List<Plot> Sort(IEnumerable<Plot> plots)
        {
            return plots.OrderBy(plot => ContainerOrderMap[plot.Type])
                .ThenBy(plot => plot.Description)
                .ThenBy(plot => plot.Title)
                .ThenBy(plot => plot.IsFrozen)
                .ThenBy(plot => plot.IsFlagged).ToList();
        }
    }
}
