/*
 * Declares a numbered page of plots that can be made active, updated with new plots, or have plots
 * removed or cleared.
 */
using System.Collections.Generic;
using Normevex.Core.Domain.CMS;

namespace Normevex.CoreDisplay.Interfaces
{
    public interface IPage
    {
        bool Active { get; set; } 
        void RemovePlot(Plot plot);
        void ClearPlots();

        IEnumerable<Plot> Update(IList<Plot> newPlots);

        IEnumerable<Plot> Plots { get; }

        int Number { get; set; }
    }
}
