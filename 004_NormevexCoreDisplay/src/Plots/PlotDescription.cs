/*
 * Gives the fraction of a container's rows and columns that a plot type occupies.
 * GetSizePercentage looks the type up in the static plotSizeMap, where only Logger has an entry
 * (0.5 of rows and 1/6, about 0.167, of columns); any other type gets a new full-size 1.0 by 1.0
 * value.
 */
using System.Collections.Generic;
using Normevex.Core.Domain.CMS;

namespace Normevex.CoreDisplay.Plots
{
    public class PlotSizePercentage
    {
        public float rowPercentage;
        public float colPercentage;

        public PlotSizePercentage(float rowPercentage, float colPercentage)
        {
            this.rowPercentage = rowPercentage;
            this.colPercentage = colPercentage;
        }
    }
    public static class PlotDescription
    {
        public static IDictionary<PlotTypes, PlotSizePercentage> plotSizeMap = new Dictionary<PlotTypes, PlotSizePercentage>()
        {
            {PlotTypes.Logger, new PlotSizePercentage(0.5f, 1f/6f)}
        };


        public static PlotSizePercentage GetSizePercentage(PlotTypes containerType)
        {
            PlotSizePercentage scale;
            if (plotSizeMap.TryGetValue(containerType, out scale))
                return scale;

            return new PlotSizePercentage(1.0f, 1.0f); // full size
        }
    }
}
