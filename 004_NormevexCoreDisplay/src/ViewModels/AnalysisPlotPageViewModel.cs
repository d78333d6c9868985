/*
 * Page view model for analysis plots: it hands the analysis plot types and its services to the
 * base page, and narrows relevance so that full-screen plots are excluded even when the base check
 * accepts them.
 */
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Client.CMS.PlotPlugin;
using Normevex.Client.CMS.ViewModels;

namespace Normevex.CoreDisplay.ViewModels
{
    public class AnalysisPlotPageViewModel : PageViewModel
    {
        public AnalysisPlotPageViewModel(Plugin plugin, IStore store, IProvider provider, BreadCrumbViewModel breadCrumbs, Interfaces.IDataStore dataStore, string nameId) : 
            base(plugin, PlotTypesExtensions.AnalysisPlotTypes, store, provider, breadCrumbs, dataStore, nameId)
        {
        }

        protected override bool PlotIsRelevant(Plot plot)
        {
            return base.PlotIsRelevant(plot) && !plot.IsFullScreen;
        }
    }
}
