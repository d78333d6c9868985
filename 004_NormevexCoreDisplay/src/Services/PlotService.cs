/*
 * Watches the edit, location and preference stores, provider events and four display commands, and
 * turns relevant changes into a Set on one reset task built from ProcessChange and
 * CommitPlotChanges. ProcessChange reads the first Location in the edit store, keeps a clone in
 * the context field, clears plot records on a server or database switch and loads bookmark records
 * for bookmark locations. CommitPlotChanges asks the AggregateFactory to build plots for that
 * context from a bit mask of plot types selected in the session store. The constructor starts the
 * task, while Start attaches the handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Contexts;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Display;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.Reports;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Plots;
using Normevex.CoreDisplay.ViewModels;
using Setpoint.Core.Domain.CMS;

namespace Normevex.CoreDisplay.Services
{
    /// <summary>
    /// A Service that manages plot changes and propigates those changes.
    /// </summary>
    public class PlotService : IClientService
    {
        private const int IdleTime = 100;
        private readonly IStore editStore;
        private readonly IStore preferenceStore;
        private readonly IStore locationStore;
        private readonly IProviderEvents providerEvents;
        private readonly AggregateFactory factory;
        private readonly IResetTask work;
        /// <summary>
        /// Clone of the last Location read by ProcessChange, null until one exists; volatile so
        /// every read sees the latest written reference.
        /// </summary>
        private volatile Location context;
        /// <summary>
        /// Starts true, so commits are allowed from construction onward.
        /// </summary>
        private bool isActive = true;

        /// <summary>
        /// Gets or sets a value indicating whether this instance is active.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is active; otherwise, <c>false</c>.
        /// </value>
        public bool IsActive
        {
            get { return isActive; }
            // Every change signals the task, so switching back to active lets CommitPlotChanges
            // build plots again.
            set
            {
                isActive = value;
                work.Set();
            }
        }

        /// <summary>
        /// True exactly while the service is inactive; CommitPlotChanges skips building plots in
        /// that state.
        /// </summary>
        public bool HoldOffCommits {
            get { return !isActive; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PlotService" /> class.
        /// </summary>
        /// <param name="factory">The factory.</param>
        /// <param name="editStore">The edit store.</param>
        /// <param name="preferenceStore">The preference store.</param>
        /// <param name="taskFactory">The task factory.</param>
        public PlotService(
            AggregateFactory factory, 
            IStore editStore,
            IStore preferenceStore,
            IStore locationStore,
            IProviderEvents providerEvents,
            IResetTaskFactory taskFactory)
        {
            this.factory = factory;
            this.editStore = editStore;
            this.preferenceStore = preferenceStore;
            this.locationStore = locationStore;
            this.providerEvents = providerEvents;

            // Both callbacks belong to this one task; every trigger in the service reaches them
            // only through work.Set().
            work = taskFactory.Start(ProcessChange, CommitPlotChanges, IdleTime, true);
        }

        /// <summary>
        /// Start the service
        /// </summary>
        public void Start()
        {
            // Each source is optional: a null store or provider is skipped, so its changes never
            // signal the task.
            if (editStore.IsNotNull()) {
                editStore.Updated += HandleContextChanged;
                editStore.Added += HandleContextChanged;
            }

            if (locationStore.IsNotNull()) {
                locationStore.Updated += LocationStoreChanged;
                locationStore.Added += LocationStoreChanged;
                locationStore.Deleted += LocationStoreChanged;
            }

            if (providerEvents.IsNotNull()) {
                providerEvents.DatabaseInitializedEvent += providerEvents_DatabaseInitializedEvent;
            }

            if (preferenceStore != null) {
                preferenceStore.Updated += PreferencesUpdated;
            }

            // UpdatePlots only re-signals the task, while the pin and clear commands edit plot
            // records in the edit store directly.
            UI.AddApplicationCommandBinding(DisplayCommands.UpdatePlots, ForceUpdate);
            UI.AddApplicationCommandBinding(DisplayCommands.ClearPinnedPlots, ClearPinnedPlots);
            UI.AddApplicationCommandBinding(DisplayCommands.ClearLockedPlots, ClearLockedPlots);
            UI.AddApplicationCommandBinding(DisplayCommands.PinTrend, PinTrend);
        }

        private void providerEvents_DatabaseInitializedEvent()
        {
            work.Set();
        }

        private void PinTrend(Guid id, object parameter)
        {
            // Any parameter that is not a Plot is ignored.
            var plot = parameter as Plot;
            if (plot != null) {
                var pinnedPlot = plot.Clone<Plot>();
                pinnedPlot.Types = 4;
                pinnedPlot.IsPinned = true;
                // The cloned components and the pinned clone go through ReassignIds with
                // makeNegative set and are then added together in one transaction.
                IList<Record> records = plot.PlotComponents.Clone().Append(pinnedPlot);
                records = Record.ReassignIds(records, makeNegative: true).ToList();
                editStore.BeginTransaction(s => {
                    s.AddMany(records);
                });
            }
        }

        private void ClearPinnedPlots(Guid id, object parameter)
        {
            try {
                // Only plots that are flagged but not frozen are deleted here; frozen ones are
                // left to ClearLockedPlots. Exceptions are logged and not rethrown.
                var plots = editStore.All(new Plot()).ToList();
                IList<Record> deletedRecords = new List<Record>();
                foreach (var plot in plots) {
                    if (plot.IsFlagged && !plot.IsFrozen) {
                        deletedRecords.Append(plot.PlotComponents.ToList());
                        deletedRecords.Add(plot);
                    }
                }

                if (deletedRecords.Any()) {
                    editStore.BeginTransaction(s => {
                        s.DeleteMany(deletedRecords);
                        work.Set();
                    });
                }
            } catch (Exception e) {
                e.Log("Failed to clear pinned plots");
            }
        }

        private void ClearLockedPlots(Guid id, object parameter)
        {
            try {
                // Deletes every frozen plot whatever its flagged state, the counterpart of
                // ClearPinnedPlots.
                var plots = editStore.All(new Plot()).ToList();
                IList<Record> deletedRecords = new List<Record>();
                foreach (var plot in plots) {
                    if (plot.IsFrozen) {
                        deletedRecords.Append(plot.PlotComponents.ToList());
                        deletedRecords.Add(plot);
                    }
                }

                if (deletedRecords.Any()) {
                    editStore.BeginTransaction(s => {
                        s.DeleteMany(deletedRecords);
                        work.Set();
                    });
                }
            } catch (Exception e) {
                e.Log("Failed to clear locked plots");
            }
        }

        /// <summary>
        /// Forces an update of the plots.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="parameter"></param>
        private void ForceUpdate(Guid id, object parameter)
        {
            work.Set();
        }

        private void LocationStoreChanged(IEnumerable<Record> items)
        {
            // Only Location records matter; a batch without one is ignored.
            if (items.OfType<Location>().Any()) {
                work.Set();
            }
        }

        private void PreferencesUpdated(IEnumerable<Record> obj)
        {
            // ControlPreference changes count unless their PreferenceType contains Palette or
            // Theme (a case-sensitive match), so changing those preferences does not signal the
            // task.
            if (obj.Any(
                r => r is GeneralPreference || r is ScaleType || r is RecipPreference
                    || (r is ControlPreference && !(r as ControlPreference).PreferenceType.Contains("Palette") && !(r as ControlPreference).PreferenceType.Contains("Theme"))
                    || r is SpectrumPreference || r is TemplateOption)) {
                // Any database change that may require plot generation.
                work.Set();
            }
        }

        private void ProcessChange()
        {
            // Only the first Location in the edit store is used; with none, nothing happens.
            var transistiveContext = editStore.All(new Location()).FirstOrDefault();
            if (transistiveContext != null) {
                var isBookmarkContext = transistiveContext.IsBookmarkLocation;
                // A server or database switch clears existing plots at once, except for bookmark
                // locations, which ProcessBookmark handles.
                if (context != null) {
                    if (!isBookmarkContext) {
                        if (context.Database != transistiveContext.Database || context.Server != transistiveContext.Server) {
                            ClearAllPlots();
                        }
                    }
                }

                // The old context is cloned before being replaced so ProcessBookmark can compare
                // against it.
                Location previousContext = null;
                if (context.IsNotNull()) {
                    previousContext = context.Clone<Location>();
                }

                context = transistiveContext.Clone<Location>();
                // Only bookmark locations need further work here, and only while active.
                if (isActive && context != null) {
                    if (isBookmarkContext) {
                        context.Store = preferenceStore;
                        ProcessBookmark(previousContext);
                    }
                }
            }
        }

        private void CommitPlotChanges()
        {
            // With commits held off or no context yet, the task is signalled again instead of
            // building plots.
            if (!HoldOffCommits && context.IsNotNull()) {
                var selectedPlots = GetSelectedPlots();
                Log.It("Committing Plot Changes", () => factory.CreatePlots(context, selectedPlots));
            } else {
                work.Set();
            }
        }

        private void ProcessBookmark(Location lastContext)
        {
            // The flag is cleared before the Location is written back; if HandleContextChanged
            // later sees that update with the same server and database, IsReallyNewContext returns
            // false for it.
            context.IsBookmarkLocation = false;
            if (context.BookmarkId != Guid.Empty) {
                var bookmarkRecords = new Bookmark(context).Retrieve();
                // Plot types are deselected and all plot records removed before the bookmark
                // records are added, so the bookmark's records do not mix with the old ones.
                if (bookmarkRecords.Any()) {
                    TurnOffAllPlotTypes();
                    ClearAllPlots();
                    editStore.AddMany(bookmarkRecords);
                }

                // Updating the context (re-starting); will reload a bookmark's database.
                editStore.Update(context);
            }
            else {
                editStore.Update(context);
                // Without a bookmark id the location is handled as a plain one: plots are cleared
                // for the first context or on any server or database change.
                if (lastContext.IsNull() || context.Database != lastContext.Database || context.Server != lastContext.Server) {
                    ClearAllPlots();
                }
            }
        }

        public static void TurnOffAllPlotTypes()
        {
            // Works on the Session store rather than this service's stores, so it can be static;
            // each ControlPreference of type Plot is deselected and written back with one
            // UpdateMany.
            var controlPreferences = All.AllStores[Stores.Session].All(new ControlPreference()).Where(c => c.PreferenceType == "Plot");
            foreach (var cp in controlPreferences) {
                cp.IsSelected = false;
            }

            All.AllStores[Stores.Session].UpdateMany(controlPreferences);
        }

        protected int GetSelectedPlots()
        {
            // ORs together each selected PlotTypes value: selected types with values 1 and 4 give
            // 5, and nothing selected gives 0.
            var plotFlags = 0;
            foreach (PlotTypes val in Enum.GetValues(typeof(PlotTypes))) {
                if (IsPlotSelected(val)) {
                    plotFlags |= (int)val;
                }
            }

            return plotFlags;
        }

        protected bool IsPlotSelected(PlotTypes plotType)
        {
            var plotIsSelected = false;
            string controlPreferenceName;
            // True only when the type has a mapped name and a session ControlPreference with that
            // name, matched ignoring case, has IsSelected set; every other case gives false.
            if (ControlPreferenceViewModel.PlotTypeMap.TryGetValue(plotType, out controlPreferenceName)) {
                var plotControlPreference = All.AllStores[Stores.Session].All(new ControlPreference())
                    .FirstOrDefault(cp => cp.Name.Equals(controlPreferenceName, StringComparison.InvariantCultureIgnoreCase));
                if (plotControlPreference != null) {
                    plotIsSelected = plotControlPreference.IsSelected;
                }
            }
            
            return plotIsSelected;
        }

        /// <summary>
        /// Clears all plots
        /// </summary>
        public void ClearAllPlots()
        {
            // Gathers the five plot-related record kinds, logs their counts and deletes them in
            // one transaction, which is skipped when there is nothing to delete.
            var plots = editStore.All(new Plot());
            var containers = editStore.All(new Container());
            var traces = editStore.All(new Trace());
            var rels = editStore.All(new Relationship());
            var scales = editStore.All(new Scale());

            Log.AtInfo(string.Format("Deleting all plot records: {0} plots, {1} containers, {2} traces, {3} relationships, {4} scales", plots.Count(), containers.Count(), traces.Count(), rels.Count(), scales.Count()));

            var deletes = new List<Record>()
                .Append(plots)
                .Append(containers)
                .Append(traces)
                .Append(rels)
                .Append(scales);

            if (deletes.Count > 0) {
                editStore.Transaction(s => s.DeleteMany(deletes));
            }
        }

        private void HandleContextChanged(IEnumerable<Record> updates)
        {
            // SingleOrDefault yields null when no Location has an asset id or is a recipe, and
            // throws when more than one in the batch matches.
            var newContext = updates.OfType<Location>().SingleOrDefault(l => !l.AssetId.Equals(Guid.Empty) || l.AssetType == NormevexAFElementType.Recipe);
            if (IsReallyNewContext(newContext)) {
                Log.AtDebug("PlotService - UpdatedContext");
                work.Set();
            }
        }

        private bool IsReallyNewContext(Location newContext)
        {
            // A location on the same server and database is new only as a bookmark location with a
            // non-empty BookmarkId; a different server or database is always new.
            if (newContext == null) {
                return false;
            }

            if (context == null) {
                return true;
            }

            if (newContext.Database == context.Database && newContext.Server == context.Server) {
                if (newContext.IsBookmarkLocation) {
                    return !newContext.BookmarkId.Equals(Guid.Empty);
                }

                return false;
            }
            return true;
        }
    }
}
