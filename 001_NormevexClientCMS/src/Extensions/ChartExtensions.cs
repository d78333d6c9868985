/*
 * Tells whether a plot type is one of the two waterfall spectrum kinds, which count as 3D plots.
 */
using Normevex.Core.Domain.CMS;

namespace Normevex.Client.CMS.Extensions
{
    public static class ChartExtensions
    {
        public static bool Is3DPlot(this PlotTypes type)
        {
            return type == PlotTypes.FullWaterfallSpectrum
                   || type == PlotTypes.WaterfallLog10Spectrum;
        }
    }
}
