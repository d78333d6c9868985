/*
 * Declares placing a plot in a grid; count is passed by reference and may come back changed.
 */
using Normevex.Core.Domain.CMS;

namespace Normevex.CoreDisplay.Interfaces
{
    public interface IPaginator
    {
        Plot Paginate(Plot container, ref int count, int rowCount, int columnCount);
    }
}
