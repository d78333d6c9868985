/*
 * Lists the plot types that count as analysis plots and tests a plot type against that list.
 */
namespace Normevex.Core.Domain.CMS
{
    using System.Collections.Generic;
    using System.Linq;

    public static class PlotTypesExtensions
    {
        public static readonly IReadOnlyList<PlotTypes> AnalysisPlotTypes = new List<PlotTypes>
        {
            PlotTypes.AirGap,
            PlotTypes.Time,
            PlotTypes.Trend,
            PlotTypes.Orbit,
            PlotTypes.Spectrum,
            PlotTypes.OrbitTimeBase,
            PlotTypes.Bode,
            PlotTypes.ShaftCenterline,
            PlotTypes.Polar,
            PlotTypes.DataTable,
            PlotTypes.Waterfall,
            PlotTypes.Cascade,
            PlotTypes.RecipCrankAngle,
            PlotTypes.RecipRodPosition,
            PlotTypes.RecipDisplacedVolume,
            PlotTypes.CompressorMap,
            PlotTypes.RotorProfile,
            PlotTypes.StatorProfile,
        };

        public static bool IsAnalysisPlot(this PlotTypes plotType)
        {
            // HasFlag is true when all bits of the listed value are set in plotType. A combined
            // flags value therefore matches when it wholly contains at least one listed type, not
            // only when it equals one.
            return AnalysisPlotTypes.Any(analysisPlotType => plotType.HasFlag(analysisPlotType));
        }
    }
}
