/*
 * Arranges the relevant plots held in a store into numbered grid pages, and keeps a live data
 * subscription for each plot on the page being shown. Store events (load, add, delete, update) and
 * page commands mostly call reload.Set. That is a debounced task which, once idle and with an
 * active provider, filters and sorts the plots on the UI thread and rebuilds PageCollection in
 * PositionPage. PositionPage reuses pages by index, trims extra pages, restores the last selected
 * page, and then subscribes the shown plots or re-targets the plugin context. The subscriptions
 * dictionary is shared by Subscribe and Unsubscribe under _lock, and any page that becomes
 * inactive has its plots unsubscribed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Display;
using Normevex.Core.Definitions;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;
using Plot = Normevex.Core.Domain.CMS.Plot;


namespace Normevex.CoreDisplay.ViewModels
{
    public abstract class PageViewModel : ViewModel<Plot>
    {
        #region Fields

        /// <summary>
        /// One-based number of the page last activated; PositionPage restores it after a rebuild if
        /// that many pages still exist.
        /// </summary>
        private int lastGoodPage = 1;
        private readonly IPaginator paginator = new Paginator();
        /// <summary>
        /// Backing value of PlotsPerPage; LoadData writes it directly from the stored location so
        /// that no repositioning is triggered.
        /// </summary>
        private int plotsPerPageCount = 2;
        private ManualObservableCollection<IPage> pageCollection = new ManualObservableCollection<IPage>();
        /// <summary>
        /// Sorted relevant plots from the last filtering pass; PositionPage slices this list into
        /// pages.
        /// </summary>
        private List<Plot> filteredPlots = new List<Plot>();

        /// <summary>
        /// Live data subscription per plot id; an entry exists only for plots that Subscribe
        /// started and no Unsubscribe has since removed.
        /// </summary>
        private readonly Dictionary<Guid, Subscription> subscriptions = new Dictionary<Guid, Subscription>();
        private readonly object _lock = new object();

        #endregion


        protected PageViewModel(Plugin plugin, IEnumerable<PlotTypes> relevantPlotTypes, IStore store, IProvider provider, BreadCrumbViewModel breadCrumbs, IDataStore dataStore, string nameId)
            : base(nameId, new Plot { Id = Guid.NewGuid() }, store)
        {
            // Plugin, breadCrumbs and Provider must be assigned before
            // SetDefaultPagePropertyValues, because the PlotsPerPage setter it calls reads
            // breadCrumbs and runs PositionPage, which may call Plugin.SetContext.
            Plugin = plugin;
            RelevantPlotTypes = relevantPlotTypes.ToList();
            where = PlotIsRelevant;
            this.breadCrumbs = breadCrumbs;
            Provider = provider;
            this.dataStore = dataStore;

            const int DebounceDuration = 1000;
            // Page changes and store events call reload.Set, and the layout runs only through this
            // task after a 1000 ms debounce, so a burst of events produces one relayout.
            reload = new ResetTask(null, PaginateAndShowPlots, DebounceDuration);
            SelectAllPoints = false;

            // Runs PositionPage once with no filtered plots; this leaves PageCollection empty and
            // sends an empty context to the plugin.
            SetDefaultPagePropertyValues();

            AreTwoPlotsChecked = true;
            // Assigned to the field rather than the Page property, so ActivatePage and reload are
            // not triggered during construction.
            page = new Page();
            SelectedPage = DefaultPage;
            UIUpdateInterval = 1100;


            // Both paging commands are enabled only when there is more than one page (DefaultPage
            // is 1), and both wrap around at the ends.
            Previous = new DelegateCommand<string>
                       (
                           s => PageCollection.Count > DefaultPage,
                           s => ExecuteAdvancePagePrevious()
                       );

            Next = new DelegateCommand<string>
                   (
                       s => PageCollection.Count > DefaultPage,
                       s => ExecuteAdvancePageNext()
                   );

            NumberOfPlots = new DelegateCommand<int>(
                i => true,
                ExecuteNumberOfPlots);
            // Activates a page object passed with the Activate application command; see
            // ExecuteActivatePage.
            UI.AddApplicationCommandBinding(
                DisplayCommands.Activate, (id, o) => ExecuteActivatePage(o));

            LoadSubscriptionData = false;

            // Registers the same handler for Plot, Trace, Container and Relationship property
            // changes.
            RegisterChangeHandler(typeof(Plot), OnIgnorePropertyChanged);
            RegisterChangeHandler(typeof(Trace), OnIgnorePropertyChanged);
            RegisterChangeHandler(typeof(Container), OnIgnorePropertyChanged);
            RegisterChangeHandler(typeof(Relationship), OnIgnorePropertyChanged);

            EnableEditsAndUpdates = true;
            EnableUpdates = true;
            EnableAdds = true;
            EnableDeletes = true;

            // Selects a page by zero-based index taken from the SelectPage command's argument.
            UI.AddApplicationCommandBinding(DisplayCommands.SelectPage, (a, b) => SetPage(b));
        }

        private bool OnIgnorePropertyChanged(Record record, PropertyChangedEventArgs args)
        {
            // Returns true for every record and argument without inspecting them.
            return true;
        }

        public IReadOnlyList<PlotTypes> RelevantPlotTypes { get; private set; }

        protected int UIUpdateInterval { get; set; }

        /// <summary>
        /// A plot counts only when it is active and its Type is one of the types given to the
        /// constructor; subclasses may narrow or widen this.
        /// </summary>
        protected virtual bool PlotIsRelevant(Plot plot)
        {
            return RelevantPlotTypes.Any(pt => plot.Type == pt)
                   && plot.Active;
        }

        /// <summary>
        /// Page.Number doubles as the index into PageCollection, since PositionPage numbers new
        /// pages by their position. From the last page this wraps to index 0.
        /// </summary>
        private void ExecuteAdvancePageNext()
        {
            (Page.Number != PageCollection.Count - 1).If(() =>
            {
                Page = PageCollection[Page.Number + 1];
            })
            .Unless(() => Page = PageCollection[0]);
        }

        /// <summary>
        /// From page 0 this wraps to the last page, for example index 2 when there are three pages.
        /// </summary>
        private void ExecuteAdvancePagePrevious()
        {
            (Page.Number != 0).If(() =>
            {
                Page = PageCollection[Page.Number - 1];
            })
            .Unless(() => Page = PageCollection[PageCollection.Count - 1]);
        }

        private void ExecuteNumberOfPlots(int i)
        {
            // The setter repositions the page synchronously; LoadContainers then queues a full
            // relayout only if the view model is active.
            PlotsPerPage = i;
            LoadContainers();
        }

        private void ExecuteActivatePage(object o)
        {
            var page = o as Page;

            // Ignores anything that is not a Page, and pages that are not already in the
            // collection.
            if (page != null && PageCollection.Contains(page))
            {
                Page = page as Page;
            }
        }

        protected override void LoadData()
        {
            // Restores the plots-per-page choice from the first stored location, treating 0 as the
            // default of 2. It writes the field and grid directly instead of going through the
            // PlotsPerPage setter.
            if (breadCrumbs != null)
            {
                var locations = store.All(new Location());
                var location = locations.FirstOrDefault();
                if (location != null)
                {
                    plotsPerPageCount = location.PlotsPerPage == 0 ? 2 : location.PlotsPerPage;
                    ChangePlotArea(plotsPerPageCount);
                }
            }

            base.LoadData();

            // Forces a reload even when the view model is inactive, so the pages match the freshly
            // loaded items.
            LoadContainers(true);
        }

        public Plugin Plugin { get; set; }

        protected override void ClearData()
        {
            base.ClearData();

            // Disposes a copy of the values and then empties the dictionary, so every subscription
            // is released before the page plots are cleared.
            var subscriptionValues = new List<Subscription>(subscriptions.Values);
            subscriptionValues.Each(sub => sub.Dispose());
            subscriptions.Clear();

            // Page contents and the plugin context are cleared on the UI thread, where
            // PageCollection is also bound.
            UI.Update(() =>
            {
                if (Page != null)
                {
                    Page.ClearPlots();
                    Plugin.SetContext(new List<Guid>());
                }
                PageCollection.Clear();
            });
        }

        protected override void OnUpdateComplete()
        {
            // Re-examines all current items, not just the changed ones, after a batch of updates.
            UpdateIfApplicable(Items);
        }

        private void UpdateIfApplicable(IEnumerable<Record> updates)
        {
            var plots = updates.OfType<Plot>();

            // Relayout happens when any given plot passes PlotIsRelevant, or when no items remain,
            // so an emptied store still clears its pages. Records that are not plots never trigger
            // it on their own.
            if (plots.Any(PlotIsRelevant) || !Items.Any())
            {
                // Marks that the plugin context must be resent even if the subscriptions turn out
                // unchanged.
                needsAlignment = true;
                UpdatePlots();
            }
        }

        protected override void OnDeleted(IEnumerable<Record> deleted)
        {
            base.OnDeleted(deleted);

            // Deleted records are tested with PlotIsRelevant as well, so removing a relevant
            // active plot schedules a relayout.
            UpdateIfApplicable(deleted);
        }

        protected override void OnItemsLoaded()
        {
            base.OnItemsLoaded();

            OnUpdated(Items);
        }

        protected override void OnAdded(IEnumerable<Record> added)
        {
            base.OnAdded(added);

            UpdateIfApplicable(added);
        }

        private void UpdatePlots()
        {
            LoadContainers(true);
        }

        protected virtual void OnPagePositioned()
        {
        }

        /// <summary>
        /// Two plots side by side in a single row are the starting layout; the setter also applies
        /// it to the grid and check flags.
        /// </summary>
        private void SetDefaultPagePropertyValues()
        {
            RowCount = 1;
            ColumnCount = 2;
            PlotsPerPage = 2;
        }

        public int PlotsPerPage
        {
            get { return plotsPerPageCount; }
            // Stores the value on the first breadcrumb location when a breadcrumb item exists,
            // updates the grid, and repositions immediately instead of waiting for the debounced
            // reload.
            set
            {
                plotsPerPageCount = value;

                if (breadCrumbs.IsNotNull())
                {
                    breadCrumbs.Items.FirstOrDefault().IsNotNull()
                        .If(() => breadCrumbs.LocationItems.First().PlotsPerPage = value);
                }

                ChangePlotArea(value);
                needsAlignment = true;
                PositionPage();
            }
        }

        public bool SelectAllPoints { get; set; }

        public bool IsOnePlotChecked { get; set; }

        public bool AreTwoPlotsChecked { get; set; }

        public bool AreFourPlotsChecked { get; set; }

        public bool AreTwelvePlotsChecked { get; set; }

        /// <summary>
        /// Maps plots per page to a grid and selects exactly one layout flag: 1 gives 1x1, 2 gives
        /// two columns in one row, 4 gives 2x2, and 12 gives six columns in two rows. Any other
        /// value, such as 3, gives that many columns in one row with the one-plot flag set.
        /// </summary>
        private void ChangePlotArea(int value)
        {
            IsOnePlotChecked = false;
            AreTwoPlotsChecked = false;
            AreFourPlotsChecked = false;
            AreTwelvePlotsChecked = false;

            ColumnCount = value;
            RowCount = 1;

            if (value == 1)
            {
                IsOnePlotChecked = true;
            }
            else if (value == 2)
            {
                AreTwoPlotsChecked = true;
            }
            else if (value == 4)
            {
                ColumnCount = 2;
                RowCount = 2;
                AreFourPlotsChecked = true;
            }
            else if (value == 12)
            {
                ColumnCount = 6;
                RowCount = 2;
                AreTwelvePlotsChecked = true;
            }
            else
            {
                IsOnePlotChecked = true;
            }

            // Only the four flags raise change notifications here; ColumnCount and RowCount are
            // plain auto-properties.
            Notify(nameof(IsOnePlotChecked));
            Notify(nameof(AreTwoPlotsChecked));
            Notify(nameof(AreFourPlotsChecked));
            Notify(nameof(AreTwelvePlotsChecked));
        }

        public int ColumnCount { get; set; }

        public int RowCount { get; set; }

        public Task DebugTask { get; set; }

        public DelegateCommand<string> Next { get; set; }

        public DelegateCommand<string> Previous { get; set; }

        public ICommand NumberOfPlots { get; set; }

        public int SelectedPage
        {
            get { return selectedPage; }
            set { Set(ref selectedPage, value, () => SelectedPage); }
        }
        public IList<Relationship> Relationships { get; set; }
        private const int DefaultPage = 1;
        private int selectedPage;
        private IPage page;

        public IPage Page
        {
            get { return page; }

            set
            {
                // Set returns true only when the value actually changed, so reselecting the
                // current page neither reactivates it nor schedules a reload.
                if (Set(ref page, value, () => Page))
                {
                    ActivatePage(page);

                    reload.Set();
                }
            }
        }

        public ManualObservableCollection<IPage> PageCollection
        {
            get { return pageCollection; }
            set { Set(ref pageCollection, value, () => PageCollection); }
        }

        private double width;

        public double Width
        {
            get { return width; }
            set { Set(ref width, value, () => Width); }
        }

        private double height;

        public double Height
        {
            get { return height; }
            set { Set(ref height, value, () => Height); }
        }

        private void LoadContainers(bool forceUpdate = false)
        {
            // Inactive view models skip the reload unless it is forced.
            if (Active || forceUpdate) reload.Set();
        }

        private readonly ResetTask reload;
        private readonly IDataStore dataStore;
        protected readonly IProvider Provider;

        /// <summary>
        ///  Paginate the plot collection according to the ROW, COL and plotsPerPageCount properties in this
        ///  class. Then create pages with the filtered and sorted collection and add to PageCollection.
        /// </summary>
        private void PaginateAndShowPlots()
        {
            try
            {
                // Skips the layout if another reload request arrived during the debounce, or if
                // the provider is not active. Failures are logged rather than thrown out of the
                // task.
                if (reload.IsIdle && Provider.IsActive())
                {
                    LayoutPlots();
                }
            }
            catch (Exception exc)
            {
                exc.Log("Failed to layout plots");
            }
        }

        private IList<Plot> GetRelevantPlots()
        {
            var r = Items.OfType<Plot>()
                .Where(PlotIsRelevant)
                .ToList();
            return r;
        }

        private readonly BreadCrumbViewModel breadCrumbs;
        private void FilterPlotsByPlotType()
        {
            // Each kept plot gets its components from the store branch under it; these are
            // compared later to detect subscription changes.
            var plotlist = GetRelevantPlots();
            if (plotlist.Any())
            {
                filteredPlots = Paginator.Sort(plotlist);
                filteredPlots.Each(p => p.PlotComponents = new ObservableCollection<Record>(store.RetrieveBranch(p)));
            }
            else
            {
                // Cleared in place instead of replaced, so PositionPage sees an empty list and
                // empties the pages.
                filteredPlots.Clear();
            }
        }

        private void LayoutPlots()
        {
            // Runs on the UI thread because it changes the bound PageCollection and command
            // states.
            UI.Update(() =>
            {
                FilterPlotsByPlotType();

                // Refreshes the enabled state of the paging commands, which depends on the new
                // page count.
                Previous.Changed();
                Next.Changed();

                try
                {
                    PositionPage();
                }
                catch (Exception exc)
                {
                    exc.Log("Failed to position page");
                }
            });
        }

        /// <summary>
        /// Set from store callbacks and the PlotsPerPage setter, and reset at the end of
        /// PositionPage; it decides whether an unchanged plot set still resends the plugin context.
        /// </summary>
        private volatile bool needsAlignment;

        private void PositionPage()
        {
            var pages = PageCollection;

            // With no plots, the current page's subscriptions and plots are dropped and all pages
            // are removed; the loop below then builds nothing.
            if (!filteredPlots.Any())
            {
                if (Page != null)
                {
                    Page.Plots.Each(p => Unsubscribe(p.Id));
                    Page.ClearPlots();
                }
                PageCollection.Clear();
            }

            var pageIndex = 0;
            var actualPageIndex = 0;
            while (pageIndex < filteredPlots.Count)
            {
                // Pages are reused by position; a page is created only when the collection has
                // fewer pages, and its Number equals its index.
                var page = actualPageIndex < PageCollection.Count
                    ? PageCollection[actualPageIndex]
                    : new Page { Number = actualPageIndex };
                ++actualPageIndex;

                // paginator object separate from traditional objects.  Constructs a 
                // container for plots that would fit on a given page
                var addedPlots = new List<Plot>();
                var plotCount = 0;
                var plotsPerPage = PlotsPerPage;
                // Capacity is counted in half-plot units, twice PlotsPerPage, or 12 units in the
                // twelve-plot layout. For example, 2 plots per page gives 4 units, which fits two
                // full plots or four half plots.
                var maxPlotsPerPage = plotsPerPage * 2;
                if (AreTwelvePlotsChecked)
                {
                    maxPlotsPerPage = maxPlotsPerPage / 2;
                }

                while (plotCount < maxPlotsPerPage && pageIndex < filteredPlots.Count)
                {
                    // Stops filling the page when the next plot would overflow it, by counting one
                    // unit for a half plot and two otherwise. paginator.Paginate advances
                    // plotCount through ref.
                    if (plotCount + (filteredPlots[pageIndex].IsHalfPlot ? 1 : 2) > maxPlotsPerPage) break;
                    var addedPlot = paginator.Paginate(filteredPlots[pageIndex++], ref plotCount, RowCount, ColumnCount);
                    addedPlots.Add(addedPlot);
                }
                // Update returns the plots that no longer belong on this page; their subscriptions
                // are released.
                var leftoverPlots = page.Update(addedPlots);

                leftoverPlots.Each(up => Unsubscribe(up.Id));

                if (!pages.Contains(page))
                {
                    pages.Add(page);
                }
            }

            // Trim leftover pages from pagecollection
            while (actualPageIndex < pages.Count)
            {
                // Pages beyond the last one filled are removed after their plots are unsubscribed.
                pages[actualPageIndex].Plots.Each(p => Unsubscribe(p.Id));
                pages.RemoveAt(actualPageIndex);
            }

            // Keeps the user's page when it still exists; if the user was on page 3 and only 2
            // pages remain, page 1 is selected.
            SelectedPage = lastGoodPage <= pages.Count ? lastGoodPage : DefaultPage;

            if (PageCollection.Any())
            {
                // Writes the field rather than the Page property, so no new reload is queued from
                // inside the layout.
                this.page = PageCollection[SelectedPage - 1];
            }

            ActivatePage(Page);

            if (Page != null)
            {
                // Checked before OnPagePositioned runs, against the subscriptions as they stand
                // after unneeded plots have been unsubscribed.
                var subscriptionChanged = HasAnyPlotChanged(Page.Plots.ToList());
                OnPagePositioned();
                if (subscriptionChanged)
                {
                    // Subscribe also sends the plot ids to the plugin, so the plain context update
                    // is needed only when the subscriptions are unchanged.
                    Subscribe(Page.Plots.ToList());
                }
                else if (needsAlignment && Plugin != null)
                {
                    Plugin.SetContext(Page.Plots.Select(x => x.Id).ToList());
                }
            }
            else if (needsAlignment && Plugin != null)
            {
                Plugin.SetContext(new List<Guid>());
            }

            needsAlignment = false;
        }

        private bool HasAnyPlotChanged(IList<Plot> currentPlots)
        {
            // Returns true when a page plot has no subscription, when a subscription has no page
            // plot, or when a subscribed plot's components differ. Subscriptions {A,B} against
            // page plots {A,C} return true.
            var removedPlots = currentPlots.Any(
                p => subscriptions.All(s => s.Key != p.Id));

            var addedPlots = subscriptions.Any(
                s => currentPlots.All(p => p.Id != s.Key));

            var changedPlots = currentPlots.Any(
                p => subscriptions.ContainsKey(p.Id) &&
                     subscriptions[p.Id].HasChanged(p.PlotComponents));

            return removedPlots || addedPlots || changedPlots;
        }

        private void ActivatePage(IPage selPage)
        {
            if (selPage.IsNotNull())
            {
                selPage.Active = true;
                // Page numbers are zero-based, while SelectedPage and lastGoodPage are one-based.
                SelectedPage = selPage.Number + 1;
                lastGoodPage = selPage.Number + 1;
                // Uses the number of the page field. Every other page is marked inactive and its
                // plots are unsubscribed, so only the shown page keeps live data.
                DeActivateNonActivePages(page.Number);
            }
        }

        private void DeActivateNonActivePages(int activePage)
        {
            foreach (var p in PageCollection.Where(p => p.Number != activePage))
            {
                p.Active = false;
                p.Plots.Each(up => Unsubscribe(up.Id));
            }
        }

        private void SetPage(object data)
        {
            // Arguments that are not ints, and indexes at or beyond the page count, are ignored.
            if (data is int)
            {
                var pageIndex = (int)data;
                if (PageCollection.Count > pageIndex)
                {
                    Page = PageCollection[pageIndex];
                }
            }
        }

        private void Subscribe(IList<Plot> plots)
        {
            // The task returned by the context change is handed to every subscription that is
            // started or updated.
            var task = Plugin.SetContext(plots.Select(x => x.Id).ToList());

            foreach (var plot in plots)
            {
                var traces = plot.PlotComponents;
                // Only plots without a subscription, or whose components changed, are touched; the
                // others keep their existing subscriptions.
                if (subscriptions.ContainsKey(plot.Id) == false
                    || subscriptions[plot.Id].HasChanged(traces))
                {
                    try
                    {
                        // The dictionary is changed under the same lock that Unsubscribe uses.
                        lock (_lock)
                        {
                            if (subscriptions.ContainsKey(plot.Id))
                            {
                                subscriptions[plot.Id].Update(traces, task);
                            }
                            else
                            {
                                subscriptions[plot.Id] = dataStore.Subscribe(plot.Id);
                                subscriptions[plot.Id].Start(traces, task, UpdateTraces);
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        // A failure for one plot is logged, and the remaining plots are still
                        // subscribed.
                        exc.Log("Exception Adding to List of Subscribers: " + exc.Message);
                    }
                }
            }
        }

        public bool LoadSubscriptionData { get; protected set; }

        private void Unsubscribe(Guid id)
        {
            Subscription s = null;

            // Removes the entry under the lock but disposes it outside the lock; unknown ids are
            // ignored.
            lock (_lock)
            {
                if (subscriptions.ContainsKey(id))
                {
                    s = subscriptions[id];
                    subscriptions.Remove(id);
                }
            }

            if (s != null)
                s.Dispose();
        }

        private void UpdateTraces(Guid plotId, IList<TimeSeriesData> update)
        {
            // Callback given to each started subscription; it forwards the incoming time series
            // data for that plot to the plugin.
            Plugin.UpdateData(plotId, update);
        }
    }
}
