/*
 * Plot page view model limited to the analysis plot types, which passes all its dependencies
 * straight to the base page.
 */
using Normevex.Client.CMS.PlotPlugin;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.Client.CMS.ViewModels
{
	public class AnalysisPlotPageViewModel : PageViewModel
	{
		public AnalysisPlotPageViewModel(Normevex.Client.CMS.PlotPlugin.Plugin plugin, IStore editStore, IStore preferencesStore,
			IProvider provider, TreeHierarchyViewModel treeHierarchyViewModel, IDataStore dataStore, string nameId) :
			base(plugin, Normevex.Core.Domain.CMS.PlotTypesExtensions.AnalysisPlotTypes, editStore, preferencesStore, provider, treeHierarchyViewModel, dataStore, nameId)
		{
		}

		/// <summary>
		/// A plot appears here only if it passes the base relevance check and is not full screen.
		/// </summary>
		protected override bool PlotIsRelevant(Core.Domain.CMS.Plot plot)
		{
			return base.PlotIsRelevant(plot) && !plot.IsFullScreen;
		}
	}

}
