/*
 * Arranges the active plots of the chosen plot types into numbered pages sized by the selected
 * layout, and keeps data subscriptions open only for plots on the shown page. Store changes,
 * layout changes and page navigation lead to reload.Set(), which runs PaginateAndShowPlots; that
 * filters and sorts the plots, then rebuilds the pages on the UI thread in PositionPage.
 * PositionPage restores the last selected page, loads its plot components, drops subscriptions
 * held by every other page, and subscribes through the data store when the shown plots differ from
 * those subscribed. Streamed series data go to the plugin through UpdateTraces, and Subscribe and
 * Unsubscribe share the subscriptions dictionary under subscriptionsLock.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Normevex.Client.CMS.Commands;
using Normevex.Client.CMS.PlotPlugin;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using Normevex.CoreDisplay.ViewModels;

namespace Normevex.Client.CMS.ViewModels {
    /// <summary>
    /// Base for plot pages; subclasses supply the relevant plot types and may override
    /// PlotIsRelevant(Plot) and OnPagePositioned.
    /// </summary>
    public abstract class PageViewModel : ViewModel<Plot> {
        private const int DefaultPage = 1;

        #region Public methods

        /// <summary>
        /// The base record is a fresh Plot with a new Guid; the two-argument PlotIsRelevant is
        /// assigned to the base where filter.
        /// </summary>
        protected PageViewModel(PlotPlugin.Plugin plugin, IEnumerable<PlotTypes> relevantPlotTypes, IStore store, IStore preferencesStore, IProvider provider,
            TreeHierarchyViewModel treeViewModel, IDataStore dataStore, string nameId)
            : base(nameId, new Plot {
                Id = Guid.NewGuid()
            }, store) {
            this.preferencesStore = preferencesStore;
            Plugin = plugin;
            RelevantPlotTypes = relevantPlotTypes.ToList();
            where = PlotIsRelevant;
            treeHierarchy = treeViewModel;
            Provider = provider;
            this.dataStore = dataStore;
            const int task = 200;
            // reload calls PaginateAndShowPlots whenever Set() is called on it; 200 is passed as
            // its third argument.
            reload = new ResetTask(null, PaginateAndShowPlots, task);
            SelectAllPoints = false;
            AreTwoPlotsHorizontalChecked = true;
            page = new Page();
            SelectedPage = DefaultPage;
            UIUpdateInterval = 1100;
            // Previous and Next are enabled only when there is more than one page, because with a
            // single page both would wrap back to the same page.
            Previous = new DelegateCommand<string>(_ => PageCollection.Count > 1, _ => ExecuteAdvancePagePrevious());
            Next = new DelegateCommand<string>(_ => PageCollection.Count > 1, _ => ExecuteAdvancePageNext());
            OnePlotCommand = new ParameterlessDelegateCommand(() => ExecutePageLayout(PageLayout.OnePlot));
            TwoPlotHorizontalCommand = new ParameterlessDelegateCommand(() => ExecutePageLayout(PageLayout.TwoPlotsHorizontal));
            TwoPlotVerticalCommand = new ParameterlessDelegateCommand(() => ExecutePageLayout(PageLayout.TwoPlotsVertical));
            FourPlotCommand = new ParameterlessDelegateCommand(() => ExecutePageLayout(PageLayout.FourPlot));
            // The Activate command only switches to a page object already held in PageCollection.
            UI.AddApplicationCommandBinding(CmsCommands.Activate, (_, o) => ExecuteActivatePage(o), null);
            LoadSubscriptionData = false;
            // Each handler registered here returns true for every property change on these four
            // record types.
            RegisterChangeHandler(typeof(Plot), OnIgnorePropertyChanged);
            RegisterChangeHandler(typeof(Trace), OnIgnorePropertyChanged);
            RegisterChangeHandler(typeof(Container), OnIgnorePropertyChanged);
            RegisterChangeHandler(typeof(Relationship), OnIgnorePropertyChanged);
            EnableEditsAndUpdates = true;
            EnableUpdates = true;
            EnableAdds = true;
            EnableDeletes = true;
            // SelectPage expects a zero-based int index; see SetPage.
            UI.AddApplicationCommandBinding(CmsCommands.SelectPage, (_, b) => SetPage(b), null);
        }

        #endregion
        #region Private methods

        private static bool OnIgnorePropertyChanged(Record record, System.ComponentModel.PropertyChangedEventArgs args) => true;

        /// <summary>
        /// Same test as the single-argument overload; the user id is ignored.
        /// </summary>
        private bool PlotIsRelevant(Plot plot, string viewModelUserId)
            => RelevantPlotTypes.Any(pt => plot.Type == pt)
               && plot.Active;

        /// <summary>
        /// A plot counts only if it is active and its type is one of RelevantPlotTypes.
        /// </summary>
        protected virtual bool PlotIsRelevant(Plot plot)
            => RelevantPlotTypes.Any(pt => plot.Type == pt)
               && plot.Active;

        /// <summary>
        /// Wraps around: with 3 pages, Next from page number 2 goes to PageCollection[0]. Assigning
        /// Page runs its setter, which activates the page and triggers a reload.
        /// </summary>
        private void ExecuteAdvancePageNext()
            => Page = Page.Number != PageCollection.Count - 1
                ? PageCollection[Page.Number + 1]
                : PageCollection[0];

        /// <summary>
        /// Wraps backwards: Previous from page number 0 goes to the last page.
        /// </summary>
        private void ExecuteAdvancePagePrevious()
            => Page = Page.Number != 0
                ? PageCollection[Page.Number - 1]
                : PageCollection[PageCollection.Count - 1];

        private void ExecutePageLayout(PageLayout pageLayout) {
            PageLayout = pageLayout;
            LoadContainers();
        }

        /// <summary>
        /// Ignores anything that is not a Page or is not in the current collection.
        /// </summary>
        private void ExecuteActivatePage(object o) {
            if (o is Page page && PageCollection.Contains(page)) {
                Page = page;
            }
        }
        /// <summary>
        /// Restores the saved layout before the base load, then forces a reload so the pages are
        /// built even when the view model is inactive.
        /// </summary>
        protected override void LoadData() {
            var preference = preferencesStore?.All(new GeneralPreference()).FirstOrDefault();
            if (preference != null) {
                // Assigns the field rather than the property so the saved value is not written
                // back and no page is positioned before data exist; ChangePlotArea below then
                // syncs the check flags and the grid.
                pageLayout = preference.PageLayout;
            } else {
                SetDefaultPagePropertyValues();
            }
            ChangePlotArea(pageLayout);
            base.LoadData();
            LoadContainers(true);
        }

        public Plugin Plugin { get; set; }

        /// <summary>
        /// Disposes all subscriptions first, then empties the page, the plugin context and the page
        /// list on the UI thread.
        /// </summary>
        protected override void ClearData() {
            base.ClearData();
            // ToList copies the values so disposing cannot disturb the dictionary while it is
            // enumerated.
            subscriptions.Values.ToList().Each(sub => sub.Dispose());
            subscriptions.Clear();
            UI.Update(() => {
                if (Page != null) {
                    Page.ClearPlots();
                    Plugin.SetContext(new List<Guid>());
                }
                PageCollection.Clear();
            }, priority: System.Windows.Threading.DispatcherPriority.Normal); ;
        }

        protected override void OnUpdateComplete() {
            UpdateIfApplicable(Items);
        }

        /// <summary>
        /// Rebuilds only when a changed record is a relevant plot, or when no items are left, so
        /// the pages are cleared after the last plot goes.
        /// </summary>
        private void UpdateIfApplicable(IEnumerable<Record> updates) {
            var updatedPlots = updates.OfType<Plot>();
            // needsAlignment makes PositionPage reset the plugin context even if the subscriptions
            // turn out unchanged.
            if (updatedPlots.Any(PlotIsRelevant) || !Items.Any()) {
                needsAlignment = true;
                UpdatePlots();
            }
        }

        protected override void OnDeleted(IEnumerable<Record> deleted) {
            base.OnDeleted(deleted);
            UpdateIfApplicable(deleted);
        }

        /// <summary>
        /// Treats the freshly loaded items as an update, so the first load builds pages through the
        /// same path as later changes.
        /// </summary>
        protected override void OnItemsLoaded() {
            base.OnItemsLoaded();
            OnUpdated(Items);
        }

        protected override void OnAdded(IEnumerable<Record> added) {
            base.OnAdded(added);
            UpdateIfApplicable(added);
        }

        #endregion

        #region Private Properties

        private readonly IPaginator paginator = new Paginator();
        /// <summary>
        /// One-based number of the last activated page; PositionPage uses it to keep the selection
        /// across repagination.
        /// </summary>
        private int lastGoodPage = DefaultPage;

        #endregion

        public IReadOnlyList<PlotTypes> RelevantPlotTypes { get; }

        protected int UIUpdateInterval { get; set; }

        #region Public Properties

        private void UpdatePlots()
            => LoadContainers(true);

        private ManualObservableCollection<IPage> pageCollection = new ManualObservableCollection<IPage>();

        private int selectedPage;
        private PageLayout pageLayout;
        private IPage page;

        virtual protected void OnPagePositioned() {

        }


        private void SetDefaultPagePropertyValues() {
            RowCount = 1;
            ColumnCount = 2;
            PageLayout = PageLayout.TwoPlotsHorizontal;

        }

        /// <summary>
        /// One-based, while IPage.Number is zero-based; ActivatePage stores Number + 1.
        /// </summary>
        public int SelectedPage {
            get => selectedPage;
            set => Set(ref selectedPage, value);
        }

        public bool SelectAllPoints { get; set; }

        public int ColumnCount { get; set; }

        public int RowCount { get; set; }

        /// <summary>
        /// Persists the layout only when a preference record already exists, then repositions at
        /// once using the current filteredPlots without waiting for a reload.
        /// </summary>
        public PageLayout PageLayout {
            get => pageLayout;
            set {
                pageLayout = value;
                var preference = preferencesStore?.All(new GeneralPreference()).FirstOrDefault();
                if (preference != null) {
                    preference.PageLayout = value;
                    preferencesStore.Update(preference);
                }
                ChangePlotArea(value);
                needsAlignment = true;
                PositionPage();
            }
        }

        public bool IsOnePlotChecked { get; set; }

        public bool AreTwoPlotsHorizontalChecked { get; set; }

        public bool AreTwoPlotsVerticalChecked { get; set; }

        public bool AreFourPlotsChecked { get; set; }

        public Task DebugTask { get; set; }

        public DelegateCommand<string> Next { get; set; }

        public DelegateCommand<string> Previous { get; set; }

        public ParameterlessDelegateCommand OnePlotCommand { get; set; }

        public ParameterlessDelegateCommand TwoPlotHorizontalCommand { get; set; }

        public ParameterlessDelegateCommand TwoPlotVerticalCommand { get; set; }

        public ParameterlessDelegateCommand FourPlotCommand { get; set; }

        public IList<Relationship> Relationships { get; set; }

        /// <summary>
        /// Set returns true only on a real change, so assigning the same page neither reactivates
        /// it nor triggers a reload.
        /// </summary>
        public IPage Page {
            get => page;
            set {
                if (Set(ref page, value)) {
                    ActivatePage(page);

                    // The reload repaginates and subscribes the plots of the newly activated page.
                    reload.Set();
                }
            }
        }

        #endregion

        public ManualObservableCollection<IPage> PageCollection {
            get => pageCollection;
            set => Set(ref pageCollection, value);
        }

        private List<Plot> filteredPlots = new List<Plot>();

        /// <summary>
        /// width of available plot area
        /// </summary>
        private double width;
        public double Width {
            get => width;
            set => Set(ref width, value);
        }

        private double height;
        public double Height {
            get => height;
            set => Set(ref height, value);
        }

        private readonly Dictionary<Guid, Subscription> subscriptions = new Dictionary<Guid, Subscription>();

        private readonly ResetTask reload;

        private readonly IDataStore dataStore;
        protected readonly IProvider Provider;
        private readonly object subscriptionsLock = new object();
        private readonly TreeHierarchyViewModel treeHierarchy;
        /// <summary>
        /// Volatile because it is set by store and layout handlers and read and cleared in
        /// PositionPage, which runs inside a UI update.
        /// </summary>
        private volatile bool needsAlignment;
        private readonly IStore preferencesStore;

        public bool LoadSubscriptionData { get; protected set; }

        /// <summary>
        /// Exceptions are logged, not rethrown, so a failed layout does not break the reload cycle.
        /// </summary>
        private void PaginateAndShowPlots() {
            try {
                // Skips the pass while reload reports it is not idle or while the provider is
                // inactive.
                if (!reload.IsIdle || !Provider.IsActive()) { return; }

                LayoutPlots();
            } catch (Exception ex) {
                ex.Log("Failed to layout plots");
            }
        }

        private IList<Plot> GetRelevantPlots()
        {
            return Items.OfType<Plot>().Where(PlotIsRelevant).ToList();
        }

        /// <summary>
        /// Paginator.Sort fixes the order in which plots fill pages; with no relevant plots the
        /// existing list is emptied in place.
        /// </summary>
        private void FilterPlotsByPlotType()
        {
            IList<Plot> relevantPlots = GetRelevantPlots();
            if (relevantPlots.Any())
            {
                filteredPlots = Paginator.Sort(relevantPlots);
            }
            else
            {
                filteredPlots.Clear();
            }
        }

        /// <summary>
        /// Filtering and positioning run inside one UI update so the page collection is only
        /// changed through the UI dispatcher.
        /// </summary>
        private void LayoutPlots() {
            UI.Update(() => {
                FilterPlotsByPlotType();

                // The page count may have changed, so both navigation commands re-evaluate whether
                // they are enabled.
                Previous.Changed();
                Next.Changed();

                try {
                    PositionPage();
                } catch (Exception ex) {
                    ex.Log("Failed to position page");
                }
            }, priority: System.Windows.Threading.DispatcherPriority.Normal);
        }

        /// <summary>
        /// Fills pages in order from filteredPlots, reusing existing page objects by index, drops
        /// surplus pages, then selects, activates and subscribes the shown page.
        /// </summary>
        private void PositionPage() {
            var pages = PageCollection;
            // With no plots the current page is emptied and unsubscribed and all pages removed;
            // the loop below then does nothing.
            if (!filteredPlots.Any()) {
                if (Page != null) {
                    Page.Plots.Each(p => Unsubscribe(p.Id));
                    Page.ClearPlots();
                }
                PageCollection.Clear();
            }
            var plotIdx = 0;
            var pageIdx = 0;
            while (plotIdx < filteredPlots.Count) {
                // Existing pages are reused so bound views keep their objects; a new Page is
                // numbered by its index.
                IPage currentPage = pageIdx < PageCollection.Count ? PageCollection[pageIdx] : new Page { Number = pageIdx };
                pageIdx++;
                var newPlots = new List<Plot>();
                var paginatorIdx = 0;
                var areas = PageLayout switch
                {
                    PageLayout.OnePlot => 1,
                    PageLayout.TwoPlotsHorizontal => 2,
                    PageLayout.TwoPlotsVertical => 2,
                    PageLayout.FourPlot => 4,
                    _ => 1
                };
                // Each layout area has two half-slots: FourPlot gives 8, TwoPlotsHorizontal 4.
                var totalSpots = areas * 2;

                // A half plot costs 1 slot and a full plot 2; a plot is placed only if it still
                // fits. With 4 slots and the index at 3, a full plot needs 5 and starts the next
                // page. Paginate advances the index through ref.
                while (paginatorIdx < totalSpots && plotIdx < filteredPlots.Count && (paginatorIdx + (filteredPlots[plotIdx].IsHalfPlot ? 1 : 2) <= totalSpots)) {
                    var plot = paginator.Paginate(filteredPlots[plotIdx++], ref paginatorIdx, RowCount, ColumnCount);
                    newPlots.Add(plot);
                }

                // Plots that Update reports as leaving this page are unsubscribed.
                var oldItems = currentPage.Update(newPlots);
                oldItems.Each(up => Unsubscribe(up.Id));
                if (!pages.Contains(currentPage)) {
                    pages.Add(currentPage);
                }
            }

            // Pages beyond those just filled are unsubscribed and removed, last index first kept
            // stable by removing at pageIdx.
            while (pageIdx < pages.Count) {
                pages[pageIdx].Plots.Each(p => Unsubscribe(p.Id));
                pages.RemoveAt(pageIdx);
            }
            // Keeps the previous page if it still exists; on page 3 with only 2 pages left,
            // selection falls back to page 1.
            SelectedPage = lastGoodPage <= pages.Count
                 ? lastGoodPage
                 : DefaultPage;
            if (PageCollection.Any()) {
                // Writes the field, not Page, so the setter does not schedule another reload;
                // activation follows on the next line.
                page = PageCollection[SelectedPage - 1];
            }
            
            ActivatePage(Page);
            if (Page != null) {
                // Checked before OnPagePositioned so an override cannot alter the comparison
                // against the subscriptions.
                var hasChanged = HasAnyPlotChanged(Page.Plots.ToList());

                OnPagePositioned();

                // Subscribe also sets the plugin context, so the explicit SetContext is only
                // needed when nothing changed but alignment was requested.
                if (hasChanged) {
                    Subscribe(Page.Plots.ToList());
                } else if (needsAlignment && Plugin != null) {
                    Plugin.SetContext(Page.Plots.Select(x => x.Id).ToList());
                }
            } else if (needsAlignment && Plugin != null) {
                Plugin.SetContext(new List<Guid>());
            }
            needsAlignment = false;
        }

        /// <summary>
        /// True when a page plot has no subscription, when a subscription belongs to no plot on the
        /// page, or when a subscription reports its components changed.
        /// </summary>
        private bool HasAnyPlotChanged(IList<Plot> currentPlots) {
            var anyPlotRemoved = currentPlots.Any(p => subscriptions.All(s => s.Key != p.Id));
            var anyPlotAdded = subscriptions.Any(s => currentPlots.All(p => p.Id != s.Key));
            var anyComponentChanged = currentPlots.Any(p => subscriptions.TryGetValue(p.Id, out var sub) && sub.HasChanged(p.PlotComponents));
            return anyPlotRemoved || anyPlotAdded || anyComponentChanged;
        }

        /// <summary>
        /// Loads the page's plot components, marks it active, records its one-based number, and
        /// deactivates and unsubscribes all other pages.
        /// </summary>
        private void ActivatePage(IPage selPage) {

            if (selPage == null) {
                return;
            }

            LoadPlotComponents(selPage.Plots);
            selPage.Active = true;
            // Both values are one-based: page Number 0 becomes SelectedPage 1.
            SelectedPage = selPage.Number + 1;
            lastGoodPage = selPage.Number + 1;

            DeActivateNonActivePages(page.Number);
        }

        /// <summary>
        /// Replaces each plot's components with a fresh collection from the store's branch for that
        /// plot.
        /// </summary>
        private void LoadPlotComponents(IEnumerable<Plot> plots) {
            plots.Each(p => p.PlotComponents = new ObservableCollection<Record>(Store.RetrieveBranch(p)));
        }

        /// <summary>
        /// Unsubscribing here keeps live data flowing only for the active page.
        /// </summary>
        private void DeActivateNonActivePages(int activePage) {
            foreach (var p in PageCollection.Where(p => p.Number != activePage)) {
                p.Active = false;
                p.Plots.Each(plot => Unsubscribe(plot.Id));
            }
        }

        /// <summary>
        /// Index is zero-based; an out-of-range or non-int value is ignored.
        /// </summary>
        private void SetPage(object data) {
            if (data is int i && PageCollection.Count > i) {
                Page = PageCollection[i];
            }

        }

        /// <summary>
        /// SetContext returns the sync contexts handed to every new subscription, with UpdateTraces
        /// as the data callback.
        /// </summary>
        private void Subscribe(IList<Plot> plots) {
            var taskSyncContexts = Plugin.SetContext(plots.Select(x => x.Id).ToList());
            foreach (var plot in plots) {
                var components = plot.PlotComponents;
                // Checked outside the lock to skip unchanged plots cheaply, then rechecked inside
                // the lock before updating or creating.
                if (!subscriptions.TryGetValue(plot.Id, out var subscription) ||
                    subscription.HasChanged(components)) {
                    try {
                        // A failure for one plot is logged and the loop continues with the next
                        // plot.
                        lock (subscriptionsLock) {
                            if (subscriptions.TryGetValue(plot.Id, out subscription)) {
                                subscription.Update(components);
                            } else {
                                subscription = dataStore.Subscribe(plot.Id);
                                subscriptions[plot.Id] = subscription;
                                subscription.Start(components, taskSyncContexts, UpdateTraces);
                            }

                        }
                    } catch (Exception ex) {
                        ex.Log("Exception Adding to List of Subscribers: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// A missing id is a no-op; removal happens under the lock.
        /// </summary>
        private void Unsubscribe(Guid id) {
            Subscription sub;
            lock (subscriptionsLock) {

                if (subscriptions.TryGetValue(id, out sub)) {

                    subscriptions.Remove(id);

                }
            }
            // Disposal happens outside the lock so the lock is not held while the subscription
            // shuts down.
            sub?.Dispose();
        }

        private void UpdateTraces(Guid plotId, IList<TimeSeriesData> update) {
            Plugin.UpdateData(plotId, update);
        }

        /// <summary>
        /// Exactly one check flag ends up true for each known layout; unknown values clear all four
        /// and use a 1 by 1 grid.
        /// </summary>
        private void ChangePlotArea(PageLayout pageLayout) {

            IsOnePlotChecked = pageLayout == PageLayout.OnePlot;
            AreTwoPlotsHorizontalChecked = pageLayout == PageLayout.TwoPlotsHorizontal;
            AreTwoPlotsVerticalChecked = pageLayout == PageLayout.TwoPlotsVertical;
            AreFourPlotsChecked = pageLayout == PageLayout.FourPlot;

            // Rows and columns per layout: TwoPlotsVertical is 2 rows by 1 column, FourPlot 2 by
            // 2.
            var (rowCount, columnCount) = pageLayout switch
            {
                PageLayout.OnePlot => (1, 1),
                PageLayout.TwoPlotsHorizontal => (1, 2),
                PageLayout.TwoPlotsVertical => (2, 1),
                PageLayout.FourPlot => (2, 2),
                _ => (1, 1)
            };

            RowCount = rowCount;
            ColumnCount = columnCount;

            Notify(nameof(IsOnePlotChecked));
            Notify(nameof(AreTwoPlotsHorizontalChecked));
            Notify(nameof(AreTwoPlotsVerticalChecked));
            Notify(nameof(AreFourPlotsChecked));
        }

        /// <summary>
        /// Layout commands call this unforced, so an inactive view model does not reload until
        /// forced, as LoadData and plot updates do.
        /// </summary>
        private void LoadContainers(bool forceUpdate = false) {
            if (Active || forceUpdate) {
                reload.Set();
            }
        }
    }
}
