/*
 * Keeps a sorted list of selected Location records in step with a tree hierarchy view model, in
 * both directions. Tree selection changes arrive through LocationSelectionsChanged and
 * UpdateManyLocations. That method flips IsSelected on matching store locations, reconciles the
 * list through UpdateInner and then writes to the store. Adds and removes on Items are forwarded
 * back to the tree as select or unselect calls. Add and delete handlers build a copy of Items,
 * swap it in on the UI thread and raise ItemsChanged. The clear command unselects everything in
 * the tree, the store and the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Normevex.Client.CMS.Commands;
using Normevex.CoreDisplay.Services;
using Normevex.CoreDisplay.ViewModels;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Interfaces;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Model;

namespace Normevex.Client.CMS.ViewModels
{
    public class SelectedAssetNavigatorViewModel : ViewModel<Location>
    {
        /// <summary>
        /// Used both to receive selection changes from the tree and to push list adds and removes
        /// back to it, so the two views mirror each other.
        /// </summary>
        private readonly TreeHierarchyViewModel treeViewModel;

        /// <summary>
        /// Raised with Items as the sender after a load, after any add or delete that changed the
        /// list, and on every collection change.
        /// </summary>
        public event EventHandler ItemsChanged;

        #region Constructor / Destructor
        public const string NameConst = "SelectedAssets";

        // Inside the constructor of the SelectedAssetNavigatorViewModel, pass the TreeHierarchyViewModel to get a reference to the tree navigation

        public SelectedAssetNavigatorViewModel(IStore locationStore, TreeHierarchyViewModel treeView) 
            : base(NameConst, locationStore)
        {
            where = IsSelectedLocation;

            DisableDatabaseDeletes = true;
            EnableEditsAndUpdates = true;
            EnableDeletes = true;
            CloneItems = true;

            // Sort key used by Search in OnAdded to find each insertion index; Description "Pump"
            // with Name "A1" sorts as "PumpA1", and a null Description concatenates as an empty
            // string.
            OrderBy = i => ((Location)i).Description + ((Location)i).Name;

            
            // Any Location whose NameAndPath changes triggers a full Restart so that path-derived
            // text is rebuilt.
            locationStore.RegisterPropertyChangedNotification( // Refreshes the breadcrumb (and anything else unwrapping the path).
                nameof(Location.NameAndPath),
                (rec, _, _, _) =>
                {
                    if (rec is Location)
                        Restart();
                }, false);

            treeViewModel = treeView;

            treeViewModel.LocationSelectionsChanged += UpdateManyLocations;

            RegisterChangeHandler(typeof(Location), OnLocationChange);

            // Register the ClearNavigationItems command
            UI.AddApplicationCommandBinding(CmsCommands.ClearNavigationItems, ClearAllSelectionsAndUpdateStore);
        }

        // When the UpdateManyLocations method is invoked, wrap the locations in the SelectedAssetNavigatorViewModel's store.  This will be done by comparing the id of the TreeLocation to the id of the Locations within the SelectedAssetNavigatorViewModel's store.
        protected virtual void UpdateManyLocations(object sender, EventArgs e)
        {

            // Only a List<TreeLocation> sender is handled; any other sender type is ignored
            // silently.
            if (!(sender is List<TreeLocation> treeLocations))
                return;

            try
            {
                // Turn the collection of TreeLocations into a List<Location> and then SelectTreeItems
                var locations = treeLocations.Select(l => (l.WrappedLocation)).ToList();
                // The whole batch takes the selection state of its first element; an empty list
                // gives false but then yields no updates.
                bool isSelected = treeLocations.FirstOrDefault()?.TreeSelection ?? false;
                // Project locations are left out here, so selecting a project in the tree never
                // changes its stored flag through this path.
                var allLocations = Store.All(new Location()).Where(x => x.AssetType != NormevexAFElementType.Project).ToList();

                // Matches by Id and keeps the store instances rather than the wrapped tree
                // objects; ids with no store match are dropped.
                var updates = locations.Select(location => new { location, found = allLocations.FirstOrDefault(l => l.Id == location.Id) })
                                       .Where(a => a.found != null).Select(a => a.found).ToList(); // Only matches existing locations
                if (updates.Any())
                {
                    updates.Each(x => x.IsSelected = isSelected);
                    // The visible list is reconciled before the store write, while IsSelected has
                    // already been set on the store instances.
                    UpdateInner(updates);
                    Store.UpdateMany(updates); // service update
                    Log.AtDebug($"Updated many location selections: {updates.Count()}_ViewModel: {NameId}");
                }
            }
            catch (Exception e1)
            {
                e1.Log($"Updating selection failed.");
            }
        }

        private void ClearAllSelectionsAndUpdateStore(Guid id, object arg)
        {
            try
            {
                // The tree is cleared first, and Items.Clear later raises a Reset, which
                // ItemsCollectionChanged does not forward to the tree.
                treeViewModel.ClearAllSelections();
                var locations = Store.All(new Location()).Where(l => l.IsSelected).ToList();
                if (locations.Any())
                {
                    locations.Each(x => x.IsSelected = false);
                    Store.UpdateMany(locations);
                }
                Items.Clear();
            }
            catch (Exception e1)
            {
                e1.Log($"Clear all selections failed.");
            }
        }

        /// <summary>
        /// Used as the list filter: a location qualifies only when it is non-null, selected, and
        /// either one of the listed asset types or has a template in AFProvider.AssetTemplateList.
        /// </summary>
        private static bool IsSelectedLocation(Location loc, string alias)
        {
            var answer = false;
            if (loc != null)
            {
                bool isSelected = loc.IsSelected;
                if (isSelected)
                    isSelected = loc.AssetType is NormevexAFElementType.Equipment or NormevexAFElementType.Line or NormevexAFElementType.MES or
                            NormevexAFElementType.WorkCenter or NormevexAFElementType.Project
                        || AFProvider.AssetTemplateList.Contains(loc.Template);
                answer = isSelected;
            }

            return answer;            
        }

        #endregion

        // Handlers
        protected virtual bool OnLocationChange(Record record, PropertyChangedEventArgs args)
        {
            try
            {
                // Remove the item
                var index = Items.IndexOf(record);
                if (index >= 0)
                {
                    Items.RemoveAt(index);
                    var loc = record.Clone<Location>();
                    loc.IsSelected = false;
                    Store.Update(loc);
                }
            }
            catch (Exception e1)
            {
                e1.Log($"failed to handle removal of location");
            }

            return true;
        }


        /// <summary>
        /// Add and Remove are mirrored to the tree; Reset, Replace and Move only reach ItemsChanged
        /// and the base class.
        /// </summary>
        protected override void ItemsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            base.ItemsCollectionChanged(sender, e);
            ItemsChanged?.Invoke(Items, e);
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                treeViewModel.SelectTreeItems(e.NewItems.OfType<Location>());
            }
            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                treeViewModel.UnselectTreeItems(e.OldItems.OfType<Location>().ToList());
            }
        }

        protected override void OnItemsLoaded()
        {
            base.OnItemsLoaded();
            ItemsChanged?.Invoke(Items, EventArgs.Empty);
        }


        protected override void OnUpdated(IEnumerable<Record> updates)
        {

        }

        protected override void OnAdded(IEnumerable<Record> added)
        {
            var itemsAdded = false;
            // Copy existing collection
            var newItems = new ObservableCollection<Record>(Items);

            foreach (var record in added)
            {
                // Skips non-Location records, records failing the filter, and records AreSame with
                // one already in Items.
                if (record is not Location l1 || !Where(l1) || Items.Any(r => record.AreSame(r)))
                    continue;

                // With CloneItems set, the list holds an active clone rather than the passed-in
                // record.
                if (CloneItems)
                    l1 = Store.MakeActiveRecord(l1.Clone<Location>());

                AttachChangeNotification(l1);

                var index = newItems.Search(OrderBy, l1);

                try
                {
                    // Inserting at the Search index keeps the copy ordered by OrderBy without a
                    // full sort.
                    newItems.Insert(index, l1);
                    itemsAdded = true;
                    l1.RegisterNotifyProperties();
                }
                catch (Exception exp)
                {
                    exp.Log("OnAdded");
                }
            }

            if (itemsAdded)
            {
                // Swapping the whole collection at once gives one UI refresh instead of one per
                // inserted item.
                UI.Update(() => Items = newItems);
                ItemsChanged?.Invoke(Items, EventArgs.Empty);
            }

            // Called even when nothing qualified, so completion handling always runs once per
            // call.
            OnAddedComplete();
        }

        protected override void OnDeleted(IEnumerable<Record> deletes)
        {
            DeleteItems(deletes);
        }

        protected override void DeleteItems(IEnumerable<Record> deletes)
        {
            try
            {
                // Collection notifications are detached while the copy is built and reattached
                // before the new collection is assigned.
                DetachItemsCollectionChangeNotification();
                var newItems = new ObservableCollection<Record>(Items);

                var itemsDeleted = new List<Record>();

                foreach (var record in deletes)
                {
                    // Removal is by Id, so the instance actually held in Items is detached and
                    // removed, not the passed record.
                    var item = Items.FirstOrDefault(x => x.Id == record.Id);
                    if (item == null) continue;
                    DetachChangeNotification(item);
                    // The removed instance stops acting as an active record once it leaves the
                    // list.
                    item.UseActiveRecord = false;
                    newItems.Remove(item);
                    itemsDeleted.Add(item);
                }
                AttachItemsCollectionChangeNotification();

                if (itemsDeleted.Any())
                {
                    UI.Update(() => Items = newItems);
                    ItemsChanged?.Invoke(Items, EventArgs.Empty);
                }
            }
            catch (Exception e)
            {
                e.Log($"Failed to delete items from vm: {NameId}");
            }

        }

        protected override void UpdateInner(IEnumerable<Record> updates)
        {
            try
            {
                var itemsUpdated = false;

                var removes = new List<Record>();

                // Only list items whose matching update has a different IsSelected value are
                // considered; updates with unchanged selection produce no work here.
                var matches = Items.OfType<Location>()
                    .Select(item => new { item, update = updates.OfType<Location>().FirstOrDefault(x => x.Id == item.Id)} )
                    .Where(t => t.update != null && t.update.IsSelected != t.item.IsSelected);

                foreach (var t in matches)
                {
                    var location = t.item;
                    var update = t.update;
                    // An update that no longer passes the filter is queued for removal; otherwise
                    // only its IsSelected value is copied onto the existing list instance.
                    if (!Where(update))
                    {
                        removes.Add(update);
                    }
                    else
                    {
                        // Can't just update items, because the items may not be the updated items.  We need to update the actual selections of the item inside the store
                        location.IsSelected = update.IsSelected;
                    }
                    itemsUpdated = true;
                }

                // Check for item that might have changed status on server via alert or other operation where users did not delete, hence why we look for records that moved to where.
                var adds = updates.Where(Where).Where(add => Items.Count == 0 || Items.All(x => x.Id != add.Id)).ToList();

                // Additions run before removals, and OnUpdateComplete fires only if some existing
                // item's selection changed.
                if (adds.Any())
                    OnAdded(adds);

                if (removes.Count > 0)
                    DeleteItems(removes);

                if (itemsUpdated)
                    OnUpdateComplete();
            }
            catch (Exception e)
            {
                e.Log($"UpdateInner");
            }
        }
    }
}
