/*
 * Declares a named plot context that is started with a plugin, given its plots, and told when a
 * data update starts and when it completes.
 */
using System.Collections.Generic;
using Normevex.Core.Domain.CMS;
using Normevex.CoreDisplay.ViewModels;

namespace Normevex.CoreDisplay.Interfaces
{
    public interface IPlotContext
    {
        void SetContextIds(List<Plot> updatedContextIds);
        void Start(Plugin plugin);
        void DataUpdateStarting();
        void DataUpdateComplete();
        
        string NameId { get; set; }
    }   
}
