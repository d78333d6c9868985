/*
 * Keeps exactly one Location in the navigator's Items flagged IsOnTimeline. ApplyDefaultSelection
 * picks the first location by NameAndPath. It runs after items load, after the root location
 * command, and whenever a collection change leaves other than one location selected. OnChange
 * keeps user toggles to a single selection. The IPlotContext members other than NameId do nothing.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Display;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.CoreDisplay.ViewModels
{
    public class SelectableTimelineViewModel : SelectedAssetNavigatorViewModel, CoreDisplay.Interfaces.IPlotContext
    {
        public SelectableTimelineViewModel(IStore locationStore) : base(locationStore)
        {
            NameId = "SelectableTimelineViewModel";
            // A root location change resets the selection to the default.
            UI.AddApplicationCommandBinding(DisplayCommands.RootLocationChanged, (ownerId, context) => ApplyDefaultSelection());
        }

        protected override bool OnLocationChange(Record record, PropertyChangedEventArgs args)
        {
            var location = record as Location;

            // Non-Location records are logged and still reported as handled by returning true.
            if (location == null)
            {
                Log.AtWarning("Record is not of type Location");
                return true;
            }

            UpdateStore(location);

            return true;
        }

        protected override void OnChange(object sender, PropertyChangedEventArgs args)
        {
            base.OnChange(sender, args);
            if (args.PropertyName != "IsOnTimeline")
            {
                return;
            }
            // only one select per timeline selectlocation plugin.  If you select anything else un select everything else
            var location = (Location)sender;
            // Unchecking the only selected location is undone by setting it back on; checking one
            // clears every other location.
            if (Items.OfType<Location>().All(x => !x.IsOnTimeline))
            {
                location.IsOnTimeline = true;
            }
            else if (location.IsOnTimeline)
            {
                Items.OfType<Location>().Where(x => x.Id != location.Id).Each(x => x.IsOnTimeline = false);
            }
        }

        private void ApplyDefaultSelection()
        {
            // Sorting by NameAndPath keeps the default stable: given "B" and "A", "A" is selected.
            var locations = Items.OfType<Location>().OrderBy(x => x.NameAndPath).ToList();
            var firstLocation = locations.FirstOrDefault();
            if (firstLocation == null)
            {
                return;
            }
            locations.Each(x => x.IsOnTimeline = false);
            firstLocation.IsOnTimeline = true;
        }

        protected override void ItemsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            base.ItemsCollectionChanged(sender, e);
            // Zero selected or several selected after the change both lead to the default being
            // applied again.
            if (Items.OfType<Location>().Count(x => x.IsOnTimeline) == 1)
            {
                return;
            }

            ApplyDefaultSelection();
        }

        protected override void OnItemsLoaded()
        {
            base.OnItemsLoaded();
            ApplyDefaultSelection();
        }

        /// <summary>
        /// IPlotContext members with empty bodies; calls to them have no effect.
        /// </summary>
        public void SetContextIds(List<Plot> updatedContextIds)
        {
        }

        /// <summary>
        /// new hides the base Start rather than overriding it.
        /// </summary>
        public new void Start(Plugin plugin)
        {
        }

        public void DataUpdateStarting()
        {
        }

        public void DataUpdateComplete()
        {
        }

        /// <summary>
        /// Explicit interface implementation that forwards to the base NameId.
        /// </summary>
        string CoreDisplay.Interfaces.IPlotContext.NameId
        {
            get { return base.NameId; }
            set { base.NameId = value; }
        }
    }
}
