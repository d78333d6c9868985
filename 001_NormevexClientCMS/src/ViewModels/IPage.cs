/*
 * Declares a numbered page of plots that can be activated, updated and cleared, and a paginator
 * whose count parameter is passed by ref.
 */
using System.Collections.Generic;
using Normevex.Core.Domain.CMS;

namespace Normevex.Client.CMS.ViewModels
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

    public interface IPaginator
    {
        Plot Paginate(Plot container, ref int count, int rowCount, int columnCount);
    }
}
