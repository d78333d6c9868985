using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Extensions;
using Normevex.CoreDisplay.ViewModels;

namespace Normevex.Client.CMS.ViewModels
{
	/// <summary>
	/// This is a modified SelectedAssetNavigatorViewModel for use as the Timeline list element.
	/// It modifies the behaviour so that changes to IsOnTimeline cause only one selection
	/// assuming at least one element is available, defaulting to the alphabetically closest to the top
	/// if none was originally selected
	/// </summary>
	public class SelectableTimelineViewModel : SelectedAssetNavigatorViewModel, IPlotContext, Normevex.Core.Interfaces.INameId
	{
		public SelectableTimelineViewModel(IStore locationStore, TreeHierarchyViewModel treeView) : base( 
			locationStore, treeView)
		{
			NameId = "SelectableTimelineViewModel";
		}

		protected override bool OnLocationChange( Record record, PropertyChangedEventArgs args)
		{
			if (!(record is Location location))
			{
				Log.AtWarning("Record is not of type Location");
				return true;
			}

			// Update the location in the IStore
			Store.Update(location);
			return true;
		}

		protected override void OnChange(object sender, PropertyChangedEventArgs args)
		{
			/// Standard behaviour: 
			///  - if only one location, ignore the change as only one location has to be on timeline
			///  - else if any location goes on the timeline, force all others off
			///  - if none are on timeline we handle that and select one
			base.OnChange(sender, args);

			// Can only be onTimeline changes
			if (args.PropertyName != "IsOnTimeline")
				return;

			var location = sender as Location;
			if (location == null)
				return;

			// True when no location is on the timeline. The sender is then put back on, so
			// switching off the last one is undone.
			bool isOtherAvailable = Items.OfType<Location>().All(x => !x.IsOnTimeline);

			// Ignore if nothing else to change or test
			if (isOtherAvailable)
			{
				location.IsOnTimeline = true;
				return;
			}

			// Turning one location on switches all others off, keeping at most one on the
			// timeline. Setting them off raises OnChange again, but those calls leave the
			// selection as it is.
			if (location.IsOnTimeline)
			{
				// force other locations off
				Items.OfType<Location>().Where(x => x.Id != location.Id).Each(x => x.IsOnTimeline = false);
				return;
			}
		}

		protected override void UpdateManyLocations(object sender, EventArgs e)
		{
			base.UpdateManyLocations(sender, e);

			ApplyDefaultSelectionIfNecessary(this.Items);
		}

		private static Location ApplyDefaultSelectionIfNecessary(IEnumerable<Record> records)
		{
			var locations = records.OfType<Location>().ToList();

			// Check if we already have a selection
			if (locations.Count(x => x.IsOnTimeline) == 1)
			{
				// Yes
				return locations.FirstOrDefault(x => x.IsOnTimeline);
			}

			// Select the one closest to the top, alphabetically.
			Location mainLocation = locations.OrderBy(x => x.NameAndPath).FirstOrDefault();
			if (mainLocation == null)
				return null;	// Nothing available to select

			// Deselect everything
			locations.Except(mainLocation.ToEnumerable()).Each(x => x.IsOnTimeline = false);
			mainLocation.IsOnTimeline = true;

			return mainLocation;
		}

		protected override void OnAddedComplete()
		{
			ApplyDefaultSelectionIfNecessary(this.Items.OfType<Location>());
		}

		protected override void OnItemsLoaded()
		{
			base.OnItemsLoaded();
			ApplyDefaultSelectionIfNecessary(this.Items.OfType<Location>());
		}

		protected override void OnAdded( IEnumerable<Record> added)
		{
			// When the current items yield no location, a default is chosen from the added records
			// before they are added.
			var selected = ApplyDefaultSelectionIfNecessary(this.Items);
			if (selected == null)
			{
				ApplyDefaultSelectionIfNecessary(added);
			}


			AddRecords(added);
		}

		protected override void DeleteItems( IEnumerable<Record> deletes)
		{
			// Deleted locations are taken off the timeline first, so a default is re-chosen from
			// the remaining items.
			deletes.OfType<Location>().Each(x => x.IsOnTimeline = false);

			base.DeleteItems( deletes);
			ApplyDefaultSelectionIfNecessary(this.Items);
		}

		/// <summary>
		/// These IPlotContext members are intentionally left empty for the timeline list.
		/// </summary>
		public void SetContextIds(List<Plot> updatedContextIds)
		{
		}

		public void Start(PlotPlugin.Plugin plugin)
		{
		}

		public void DataUpdateStarting()
		{
		}

		public void DataUpdateComplete()
		{
		}
	}
}
