/*
 * Declares building plots from flags, the root and current locations, factory locations and any
 * existing plots, and reporting which plot types are handled.
 */
using System.Collections.Generic;
using Normevex.Core.Domain.CMS;
using Normevex.CoreDisplay.Plots;

namespace Normevex.CoreDisplay.Interfaces
{
    public interface IPlotFactory
    {
        IList<Plot> CreatePlots(uint plotFlags, Location rootLocation, Location currentContext, FactoryLocations locations, IList<Plot> origPlots);
        PlotTypes GetRelevantPlotTypes();
    }
}
