/*
 * Builds a sectioned menu of Location commands from a set of menu providers, and rebuilds it when
 * records arrive or a provider signals a change. The constructor copies the provider lists and
 * picks the main command. LoadData subscribes to each provider's MenuItemChanged event. Added
 * records and loaded items flow through OnAdded into UpdateContext, which calls BuildMenuItems.
 * BuildMenuItems merges provider items by their float key and publishes a new MenuCommands
 * collection with null entries between sections, keeping the last context in currentLocation so
 * event-driven rebuilds reuse it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Normevex.Core.Model;
using Normevex.Core.Interfaces;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Client;

namespace Normevex.CoreDisplay.ViewModels
{
    public class MenuViewModel : ViewModel<Location>
    {
        private ObservableCollection<Location> menuCommands;

        public ObservableCollection<Location> MenuCommands
        {
            get { return menuCommands; }
            // BuildMenuItems replaces the whole collection through this setter rather than editing
            // the existing one.
            set { Set(ref menuCommands, value, () => MenuCommands); }
        }

        private Location mainCommand;
        public Location MainCommand
        {
            get { return mainCommand; }
            set { Set(ref mainCommand, value, () => MainCommand); }
        }

        private IList<IMenuProvider> menuProviders = new List<IMenuProvider>();
        private IList<IMenuProviderEvents> menuProviderEvents = new List<IMenuProviderEvents>();
        private Location currentLocation;
        /// <summary>
        /// Copies both provider sequences into lists, so they are enumerated once here. MainCommand
        /// becomes the first item, in provider order, whose Name equals the translated
        /// "CreateBookmark" text; the break stops the search at the first match, and MainCommand
        /// stays null when no provider has one.
        /// </summary>
        public MenuViewModel(IEnumerable<IMenuProvider> menuProviderList, IEnumerable<IMenuProviderEvents> menuProviderEventList, IStore store, string nameId) : base(nameId, store, false, null, (Location v) => true)
        {
            menuProviders = menuProviderList.ToList();
            menuProviderEvents = menuProviderEventList.ToList();
            foreach (var menuProvider in menuProviders)
            {
                if (menuProvider.IsNotNull())
                {
                    var menuItems = menuProvider.GetMenuItems();
                    if (menuItems.IsNotNull())
                    {
                        var bookmarkLocation = menuItems.Item2.FirstOrDefault(l => l.Name == "CreateBookmark".Translate());
                        if (bookmarkLocation.IsNotNull())
                        {
                            // Assigned through the field rather than the MainCommand setter, so
                            // Set is not called during construction.
                            mainCommand = bookmarkLocation;
                            break;
                        }
                    }
                }
            }

            EnableEditsAndUpdates = false;
            EnableDeletes = true;
            EnableAdds = true;
            EnableUpdates = false;
            IsReadOnly = true;

            currentLocation = null;
        }

        /// <summary>
        /// Handles every provider's MenuItemChanged event. The argument is ignored and the menu is
        /// rebuilt for the last context, which is null until a qualifying Location has been added.
        /// </summary>
        private void MenuItemChanged(Location menuItem)
        {
            BuildMenuItems(currentLocation);
        }

        /// <summary>
        /// Each provider returns a pair whose Item1 is a float sort key and Item2 its locations;
        /// the SortedDictionary orders these keys ascending. The context is only stored in
        /// currentLocation, not used to filter items.
        /// </summary>
        private void BuildMenuItems(Location context)
        {
            currentLocation = context;
            var menuItems = new ObservableCollection<Location>();

            var providerCollection = new SortedDictionary<float, IList<Location>>();

            foreach (var menuProvider in menuProviders)
            {
                var menu = menuProvider.GetMenuItems();
                if (menu.IsNotNull())
                {
                    IList<Location> locationCollection = null;
                    // A repeated key reuses the list made for the first provider with that key,
                    // and a new key gets a copy of the provider's items through ToList.
                    if (providerCollection.TryGetValue(menu.Item1, out locationCollection))
                    {
                        locationCollection.Append(menu.Item2);
                    }
                    else
                    {
                        providerCollection[menu.Item1] = menu.Item2.ToList();
                    }
                }
            }

            // -1 means no section has been emitted yet, so no separator goes before the first
            // group.
            int lastMenuSection = -1;
            foreach (var menuItem in providerCollection)
            {

                // Register a barrier if applicable
                var currentGroup = Convert.ToInt32(Math.Floor(menuItem.Key));

                // The integer part of the key is the section: keys 1.0 and 1.5 share section 1,
                // and a following key 2.0 starts section 2, so one null separator is added before
                // its items.
                if (lastMenuSection != -1 && lastMenuSection != currentGroup)
                {
                    menuItems.Add(null);
                }

                menuItems.Append(menuItem.Value);

                lastMenuSection = currentGroup;
            }

            MenuCommands = menuItems;
        }

        protected override void OnAdded(IEnumerable<Record> added)
        {
            // The menu context is updated before the base handling runs.
            UpdateContext(added);
            base.OnAdded(added);
        }

        protected override void OnDeleted(IEnumerable<Record> deleted)
        {
            base.OnDeleted(deleted);
        }

        private void UpdateContext(IEnumerable<Record> updates)
        {
            // Only Location records with a non-empty AssetId count. The first such record becomes
            // the new context and triggers a rebuild, later ones in the same batch are ignored,
            // and a batch with none leaves the menu unchanged.
            if (updates.Count() > 0)
            {
                var newLocationList = updates.Where(item => 
                    item is Location && (item as Location).AssetId != Guid.Empty
                );

                if (newLocationList.IsNotNull() && newLocationList.Count() > 0)
                {
                    var newLocation = newLocationList.First() as Location;
                    BuildMenuItems(newLocation);
                }
            }
        }

        protected override void OnItemsLoaded()
        {
            // Passes every loaded item through OnAdded, so the initial menu is built for the first
            // qualifying Location in Items.
            OnAdded(Items);
        }

        protected override void LoadData()
        {
            // Subscribes MenuItemChanged to each event source after base loading; each call of
            // LoadData adds another subscription.
            base.LoadData();
            if (menuProviderEvents.IsNotNull())
            {
                foreach (var menuProviderEvent in menuProviderEvents)
                {
                    menuProviderEvent.MenuItemChanged += MenuItemChanged;
                }
            }
        }
    }
}
