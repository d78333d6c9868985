namespace Normevex.PlotPlugin
{
	#region

	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Linq;
	using System.Windows;
	using System.Windows.Threading;
	using Core;
	using Core.Client;
	using Core.Client.Display;
	using Core.Domain.CMS;
	using Core.Extensions;
	using Core.Interfaces;
	using Core.Model;
	using CoreDisplay.Interfaces;
	using CoreDisplay.ViewModels;
	using Client.CMS.PlotPlugin;

	#endregion

	/// <summary>
	/// Implements the plot layout for a given display location.
	/// Responds to location change events.
	/// </summary>
	public class LocationChangeViewModel : ViewModel<Location>, IPlotContext
	{
		/// <summary>
		/// Keeps a reference to the currently selected plots
		/// </summary>
		private List<Plot> currentContexts = new List<Plot>();

		/// <summary>
		/// Helper class to paginate the plots on the display
		/// </summary>
		private readonly IPaginator paginator = new Paginator();

		/// <summary>
		/// keep track of the last time we got an auto scale
		/// </summary>
		private bool autoScale;

		/// <summary>
		/// The currentPlotsPerPage.  Keeps track of the last size update. Initial size is typically 2.
		/// </summary>
		private volatile int currentPlotsPerPage = 2;

		/// <summary>
		/// Initializes a new instance of the <see cref="LocationChangeViewModel" /> class.
		/// </summary>
		/// <param name="store">The store.</param>
		public LocationChangeViewModel(IStore store)
			: base("LocationChange", store)
		{
			EnableUpdates = true;
			EnableAdds = true;
			EnableDeletes = true;
			RegisterChangeHandler(typeof(Plot), OnPlotChange);
		}

		/// <summary>
		/// Called when [plot change].
		/// </summary>
		/// <param name="r">The r.</param>
		/// <param name="args">The <see cref="PropertyChangedEventArgs" /> instance containing the event data.</param>
		/// <returns>System.Boolean</returns>
		private bool OnPlotChange(Record r, PropertyChangedEventArgs args)
		{
			return true;
		}

		/// <summary>
		/// Called when [items loaded].
		/// </summary>
		protected override void OnItemsLoaded()
		{
			base.OnItemsLoaded();
			HandleLocationChange(Items);
		}

		/// <summary>
		/// Called when [added].
		/// </summary>
		/// <param name="updates">The updates.</param>
		protected override void OnAdded(IEnumerable<Record> updates)
		{
			base.OnAdded(updates);
			HandleLocationChange(updates);
		}

		/// <summary>
		/// Called when [updated].
		/// </summary>
		/// <param name="updates">The updates.</param>
		protected override void OnUpdated(IEnumerable<Record> updates)
		{
			base.OnUpdated(updates);
			HandleLocationChange(updates);
		}

		/// <summary>
		/// Handles the location change.
		/// </summary>
		/// <param name="updates">The updates.</param>
		private void HandleLocationChange(IEnumerable<Record> updates)
		{
			var loc = updates
				.OfType<Location>()
				.FirstOrDefault();

			if (loc != null)
			{
				var plotsPerPage = loc.PlotsPerPage;

				// A location that reports zero plots per page keeps the previous size, so Paginate
				// never receives zero from this path.
				if (plotsPerPage != 0)
				{
					currentPlotsPerPage = plotsPerPage;
				}

				autoScale = loc.IsAutoScaled;
				// Both steps run together on the UI thread; auto-scale is applied before the spans
				// are recomputed.
				UI.BeginUpdate(() =>
						{
							UpdatePlot(autoScale);
							Paginate(currentPlotsPerPage);
						});
			}
		}

		/// <summary>
		/// Updates the plot row and column span values.
		/// </summary>
		/// <param name="plotsPerPage">The plots per page.</param>
		private void Paginate(int plotsPerPage)
		{
			if (plotsPerPage == 0)
			{
				return;
			}

			// Write, scatter and XY plots are left out of the layout; the rest are ordered by
			// container type, then description, then title.
			var plotsSorted = currentContexts.Where(tp => tp.Type != Plot.PlotType.Write 
				&& tp.Type != Plot.PlotType.ScatterPlot 
				&& tp.Type != Plot.PlotType.XyPlot)
				.ToList()
				.OrderBy(vm => Paginator.ContainerOrderMap[vm.Type])
				.ThenBy(vm => vm.Description)
				.ThenBy(vm => vm.Title)
				.ToList();
			
			var loop = 2;
			var limit = plotsPerPage;
			// A single plot fills the page alone, and two plots with a size of 4 are laid out as a
			// size of 2, so a short list is not squeezed into a larger grid.
			if (plotsSorted.Count == 1)
			{
				loop = 1;
				limit = 1;
				plotsPerPage = 1;
			}
			else if (plotsSorted.Count == 2 && plotsPerPage == 4)
			{
				loop = 1;
				limit = 2;
				plotsPerPage = 2;
			}
			else if (plotsPerPage == 4)
			{
				limit = 2;
				loop = 2;
			}

			var plotCount = 0;
			// Each row holds twice the page size in column units; with 2 plots per page a row is 4
			// units wide.
			var max = plotsPerPage * 2;
			Plot lastPlot = null;
			while (plotCount < plotsSorted.Count)
			{
				var colspan_index = 0;
				var loopCounter = 0;
				// The inner loop fills one row; it stops before a plot would push the column index
				// past the row width.
				while (colspan_index < max && plotCount < plotsSorted.Count && colspan_index + 2 <= max)
				{
					lastPlot = paginator.Paginate(plotsSorted[plotCount++], ref colspan_index, loop, limit);
					loopCounter++;
				}
				// The last plot placed in each row is stretched to span 4 columns so the row ends
				// flush.
				lastPlot.ColumnSpan = 4;
			}
		}

		/// <summary>
		/// Sets the existing plot IDs.
		/// </summary>
		/// <param name="adds">The adds.</param>
		public void SetContextIds(List<Plot> adds)
		{
			// The list is kept by reference, not copied, so later changes by the caller show up in
			// the next layout.
			currentContexts = adds;
			Items.Clear();

			UI.BeginUpdate(() =>
			               {
				               UpdatePlot(autoScale);
				               Paginate(currentPlotsPerPage);
			               });
		}

		/// <summary>
		/// Updates the plot.
		/// </summary>
		/// <param name="autoScale">if set to <c>true</c> [automatic scale].</param>
		private void UpdatePlot(bool autoScale)
		{
			// A copy is iterated so the list can be replaced while this runs.
			foreach (var cont in new List<Plot>(currentContexts))
			{
				if (cont != null)
				{
					cont.AutoScale = autoScale;
				}
			}
		}

		/// <summary>
		/// Starts the specified command interface.
		/// </summary>
		/// <param name="commands">The command interface.</param>
		public void Start(Plugin commands)
		{
			Active = true;
		}

		public void DataUpdateStarting()
		{
			// No op
		}

		public void DataUpdateComplete()
		{
			// No op
		}

		string IPlotContext.NameId
		{
			get { return NameId; }
			set { NameId = value; }
		}
	}
}
