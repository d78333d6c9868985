/*
 * Declares a named plot context that takes a plot list, starts, and is notified when data updates
 * begin and end.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;

namespace Normevex.Client.CMS.PlotPlugin
{
    public interface IPlotContext : INameId
    {
        void SetContextIds(List<Plot> updatedContextIds);
        void Start();
        void DataUpdateStarting();
        void DataUpdateComplete();
    }
}
