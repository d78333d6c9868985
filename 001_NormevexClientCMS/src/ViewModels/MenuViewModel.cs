/*
 * Builds a grouped menu of Location entries from menu providers, and sets as MainCommand the first
 * provider item whose name equals the create-bookmark string. Each provider returns a pair holding
 * a numeric group key and its items. BuildMenuItems orders these pairs by key and puts a null
 * entry between groups as a separator whenever the whole-number part of the key changes. It then
 * publishes the result as MenuCommands. The menu is rebuilt when a provider event reports a
 * changed item, and when added records include one with a non-empty asset id. OnItemsLoaded sends
 * all loaded items down that same add path, and LoadData subscribes to the provider events after
 * the base load.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.ViewModels;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Startup = Normevex.Core.Client.Startup;
using Strings = Setpoint.Core.Strings;


namespace Normevex.Client.CMS.ViewModels
{
    public class MenuViewModel : ViewModel<Location>
    {
        public ObservableCollection<Location> MenuCommands
        {
            get { return menuCommands; }
            set { Set(ref menuCommands, value); }
        }

        public Location MainCommand
        {
            get { return mainCommand; }
            set { Set(ref mainCommand, value); }
        }

        private ObservableCollection<Location> menuCommands;
        private Location mainCommand;
        private readonly IList<IMenuProvider> menuProviders;
        private readonly IList<IMenuProviderEvents> menuProviderEvents;

        /// <summary>
        /// The where clause accepts every record, so nothing in the store view is filtered out.
        /// </summary>
        public MenuViewModel(IEnumerable<IMenuProvider> menuProviderList, IEnumerable<IMenuProviderEvents> menuProviderEventList, IStore store, string nameId)
            : base(nameId, store, whereClause: (v, s) => true)
        {
            // Both inputs are copied to lists once; every later rebuild and subscription walks
            // these copies.
            menuProviders = menuProviderList.ToList();
            menuProviderEvents = menuProviderEventList.ToList();

            foreach (var menuProvider in menuProviders)
            {
                // A null provider or a null result is skipped during the search for the main
                // command.
                var menuItems = menuProvider?.GetMenuItems();
                if (menuItems == null)
                {
                    continue;
                }
                // The search stops at the first provider with a match; if no provider has one,
                // MainCommand stays null.
                var menuItem = menuItems.Item2.FirstOrDefault(l => l.Name == Strings.CreateBookmark);
                if (menuItem != null)
                {
                    mainCommand = menuItem;
                    break;
                }
            }

            EnableEditsAndUpdates = false;
            EnableDeletes = true;
            EnableAdds = true;
            EnableUpdates = false;
            IsReadOnly = true;
        }

        private void MenuItemChanged(Location menuItem)
        {
            BuildMenuItems();
        }

        private void BuildMenuItems()
        {
            var menuItems = new ObservableCollection<Location>();

            // We use a sorted dictionary so the menu items are ordered by their group keys.
            var sortedMenuItems = new SortedDictionary<float, IList<Location>>();
            foreach (var menuProvider in menuProviders)
            {
                var menuItem = menuProvider.GetMenuItems();
                if (menuItem == null)
                {
                    continue;
                }

                // Providers that return the exact same key share one dictionary entry instead of
                // replacing each other.
                if (sortedMenuItems.TryGetValue(menuItem.Item1, out var values))
                {
                    values.Append(menuItem.Item2);
                }
                else
                {
                    sortedMenuItems[menuItem.Item1] = menuItem.Item2.ToList();
                }
            }

            // A value of -1 marks that no group has been emitted yet, so the first group gets no
            // separator before it.
            var currentOrderingGroup = -1;
            foreach (var grouping in sortedMenuItems)
            {
                // Example: keys 1.0, 1.5 and 2.0 floor to 1, 1 and 2, so the 1.0 and 1.5 items sit
                // together and a single null separator goes before the 2.0 items.
                var group = Convert.ToInt32(Math.Floor(grouping.Key));

                // Don't insert the seperator on the first one,
                // and only insert it if the previous was a different group.
                if (currentOrderingGroup != -1 && currentOrderingGroup != group)
                {
                    menuItems.Add(null);
                }

                menuItems.Append(grouping.Value);
                
                currentOrderingGroup = group;
            }

            // The whole new collection is assigned through the property setter instead of the old
            // one being edited in place.
            MenuCommands = menuItems;
        }

        protected override void OnAdded(IEnumerable<Record> added)
        {
            // The context is updated before the base add handling runs.
            UpdateContext(added);
            base.OnAdded(added);

        }

        /// <summary>
        /// When we copy a record we need to update our display calls and context because new records get created.
        /// </summary>
        private void UpdateContext(IEnumerable<Record> updates)
        {
            // Only the first record with a non-empty asset id is looked for, since any such record
            // triggers the same full rebuild.
            var location = updates.OfType<Location>().FirstOrDefault(loc => loc.AssetId.Value != Guid.Empty);
            if (location != null)
            {
                BuildMenuItems();
            }

        }

        protected override void OnItemsLoaded()
        {
            // Loaded items go through the add path, so the first load builds the menu when any
            // loaded item has a non-empty asset id.
            OnAdded(Items);
        }

        protected override void LoadData()
        {
            base.LoadData();
            
            if(menuProviderEvents != null)
            {
                // These handlers are attached each time LoadData runs, after the base load has
                // finished.
                foreach (var menuProvider in menuProviderEvents)
                {
                    menuProvider.MenuItemChanged += MenuItemChanged;
                }
            }
        }
    }

}
