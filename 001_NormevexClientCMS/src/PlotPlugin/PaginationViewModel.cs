/*
 * Lays out the current plots onto pages for the plot plugin. Plots arrive through SetContextIds,
 * and loading, adding or updating location records re-reads the global page-layout preference.
 * Both paths queue Paginate onto the UI through UI.BeginUpdate. Paginate filters and sorts the
 * plots and narrows the layout to fit how many there are. It then hands each plot to the injected
 * paginator with a running slot counter, one page at a time.
 */
using Normevex.Client.CMS.Commands;
using Normevex.Client.CMS.PlotPlugin;
using Normevex.Client.CMS.Services;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.ViewModels;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Commands;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
namespace Normevex.Client.CMS.PlotPlugin
{
	public class PaginationViewModel : ViewModel<Location>, IPlotContext, INameId
	{
		/// <summary>
		/// Written on the caller's thread and read inside the queued UI delegate; SetContextIds
		/// reuses the last value stored here.
		/// </summary>
		private volatile PageLayout currentPageLayout;

		private List<Plot> currentContexts = new List<Plot>();

		private readonly IPaginator paginator;

		public PaginationViewModel(IStore store, IPaginator paginator)
			: base("Pagination", store, false, false, null, null)
		{
			this.paginator = paginator;
			EnableUpdates = true;
			EnableAdds = true;
			EnableDeletes = true;
		}

		protected override void OnItemsLoaded()
		{
			base.OnItemsLoaded();
			HandleLocationChange(Items);
		}

		protected override void OnAdded(IEnumerable<Record> updates)
		{
			base.OnAdded(updates);
			HandleLocationChange(updates);
		}

		protected override void OnUpdated(IEnumerable<Record> updates)
		{
			base.OnUpdated(updates);
			HandleLocationChange(updates);
		}

		/// <summary>
		/// Repaginates all of currentContexts, not only the changed records, using the layout
		/// preference current at the time of the change.
		/// </summary>
		private void HandleLocationChange(IEnumerable<Record> a)
		{
			currentPageLayout = GeneralPreference.GetGlobalPreference().PageLayout;
			UI.BeginUpdate(delegate
			{
				Paginate(currentPageLayout);
			});
		}
		private void Paginate(PageLayout pageLayout)
		{
			var containedPlots = currentContexts.Where((Plot tp) => tp.Type != PlotTypes.User && tp.Type != PlotTypes.ScatterPlot && tp.Type != PlotTypes.TextEditor);
			List<Plot> sortedPlots = Paginator.Sort(containedPlots);
			// The layout is narrowed to the plot count: zero or one plot gives OnePlot, two plots
			// with FourPlot give TwoPlotsHorizontal, and otherwise the preference stands.
			pageLayout = ((sortedPlots.Count < 2) ? PageLayout.OnePlot : ((sortedPlots.Count < 3 && pageLayout == PageLayout.FourPlot) ? PageLayout.TwoPlotsHorizontal : pageLayout));
			(int rowsPerPage, int columnsPerRow, int chartsPerPage) = pageLayout switch
			{
				PageLayout.OnePlot => (1, 1, 1), 
				PageLayout.TwoPlotsHorizontal => (1, 2, 2), 
				PageLayout.TwoPlotsVertical => (2, 1, 2), 
				PageLayout.FourPlot => (2, 2, 4), 
				_ => (1, 1, 1), 
			};
			// Each chart takes two slots, so FourPlot gives 8 slots per page and OnePlot gives 2.
			int slotsPerPage = chartsPerPage * 2;
			Plot plot = null;
			int plotIndex = 0;
			while (plotIndex < sortedPlots.Count)
			{
				int slot = 0;
				while (slot < slotsPerPage && plotIndex < sortedPlots.Count && slot + 2 <= slotsPerPage)
				{
					plot = paginator.Paginate(sortedPlots[plotIndex++], ref slot, rowsPerPage, columnsPerRow);
				}

				if (plot != null)
				{
					// The last plot placed on each page is widened to a column span of 4.
					plot.ColumnSpan = 4.0;
				}
			}
		}

		public void SetContextIds(List<Plot> adds)
		{
			currentContexts = adds;
			Items.Clear();

			UI.BeginUpdate(delegate
			{
				Paginate(currentPageLayout);
			});
		}

		public void Start(Plugin plugin)
		{
			Active = true;
		}

		public void DataUpdateStarting()
		{
		}

		public void DataUpdateComplete()
		{
		}
	}
}
