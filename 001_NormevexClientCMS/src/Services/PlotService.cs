#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Extensions;
using Normevex.Client.CMS.Commands;
using Normevex.Client.CMS.PlotFactory;
using Normevex.Client.CMS.ViewModels;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Client.Services;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;

#endregion

namespace Normevex.Client.CMS.Services
{
    /// <summary>
    ///Provider service to handle the tagname update events and calculate the setpoint and deviations downstream notified by the
    ///trace displays. Create new plots when there is a tagname update.
    ///Includes a timer to process the updates in batches.
    /// </summary>
    public class PlotService : IClientService
    {
        /// <summary>
        /// Exclude control preferences that are causing specific trends
        /// to be shown, but should not be on every other page navigation
        /// </summary>
        private static readonly string[] IgnoredControlPreferences = new[] { "AttributesControlToggle", "PageNavigatorControlToggle", "ScalesControlToggle", "References" };

        /// <summary>
        /// Idle time for event based task (in ms)
        /// </summary>
        private const int IdleTime = 100; //(0.1 s)

        ///<summary>
        /// Retrieve or set the visibility state of this service, filler objects are
        /// not instantiated if this is false
        /// </summary>
        public bool IsActive
        {
            get => isActive;
            set
            {
                isActive = value;
                //Call the set do force an update in case the view
                //is showing
                work.Set();
            }
        }

        /// <summary>
        /// Hold off creating plot collections until the
        /// component is shown
        /// </summary>
        private bool HoldOffCommits => IsActive == false;

        /// <summary>
        /// Flag to set active creation of plot collections
        /// </summary>
        private bool isActive = true;

        /// <summary>
        ///Plot service constructor takes tagname data from tagname store and creates plots on every tagname update
        /// </summary>
        /// <param name="factory"></param>
        /// <param name="editStore"></param>
        /// <param name="preferenceStore"></param>
        /// <param name="locationStore"></param>
        /// <param name="providerEvents"></param>
        /// <param name="taskFactory"></param>
        /// <param name="bookmark"></param>
        public PlotService(AggregateFactory factory, IStore editStore, IStore preferenceStore, IStore locationStore,
            IProviderEvents providerEvents, IResetTaskFactory taskFactory, IBookmarkManager bookmark)
        {
            this.factory = factory;
            this.editStore = editStore;
            this.preferenceStore = preferenceStore;
            this.locationStore = locationStore;
            this.providerEvents = providerEvents;
            bookmarkManager = bookmark;

            // ProcessChange and CommitPlotChanges run through a repeating reset task with a 100 ms
            // idle time, so bursts of work.Set() calls are handled together as one batch.
            work = taskFactory.Start(ProcessChange, CommitPlotChanges, IdleTime, singleShot: false);
        }




        /// <summary>
        /// Starts Plot Services by subscribing to various Stores.
        /// Binds to application level commands on UI.
        /// </summary>
        public void Start()
        {
            if (editStore != null)
            {
                editStore.Updated += HandleContextChanged;
                editStore.Added += HandleContextChanged;
            }

            if (locationStore != null)
            {
                locationStore.Updated += LocationStoreChanged;
                locationStore.Added += LocationStoreChanged;
                locationStore.Deleted += LocationStoreChanged;
            }

            if (providerEvents != null)
            {
                providerEvents.DatabaseInitializedEvent += providerEvents_DatabaseInitializedEvent;
            }
            
            if (preferenceStore != null)
            {
                preferenceStore.Updated += PreferencesUpdated;
            }

            UI.AddApplicationCommandBinding(CmsCommands.UpdatePlots, ForceUpdate);
            UI.AddApplicationCommandBinding(CmsCommands.ClearPinnedPlots, ClearPinnedPlots);
            UI.AddApplicationCommandBinding(CmsCommands.ClearLockedPlots, ClearLockedPlots);
            UI.AddApplicationCommandBinding(CmsCommands.PinTrend, PinTrend);
        }

        /// <summary>
        /// This should be called explicitly by bootstrap. When
        /// bootstrap completes, the database may have changed - in which
        /// case, we need to create new plots.
        /// </summary>
        private void providerEvents_DatabaseInitializedEvent()
        {
            work.Set();
        }

        /// <summary>
        /// Pins a trend (without actually pinning it, and persists it in PlotStore.
        /// Pins persist across location changes.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="parameter"></param>
        private void PinTrend(Guid id, object parameter)
        {
            // Any parameter that is not a Plot is ignored.
            if (parameter is Plot trend)
            {
                //Let's just clone everyting and persist it as a pinned behavior
                var clone = trend.Clone();
                clone.Types = (int) PlotTypes.UserPlot;
                clone.IsPinned = true; //Make it a pinned plot
                // The plot's components are cloned together with the plot so the pinned copy owns
                // its own children.
                IList<Record> updates =
                    trend.PlotComponents.Clone().Append(clone); //Clone all of it's children over. Dangler id's are taken care of

                // New ids are assigned across the whole set so the cloned children point at the
                // cloned parent and not at the source plot.
                updates = updates.ReassignIds(true).ToList(); //Ensures to create parent/child relations correctly
                editStore.BeginTransaction(s => s.AddMany(updates)); //Transact the operation
            }
        }

        /// <summary>
        /// Wipe out all traces that are part of plots (which includes user added and pinned plots)
        /// </summary>
        /// <param name="id"></param>
        /// <param name="parameter"></param>
        private void ClearPinnedPlots(Guid id, object parameter)
        {
            try
            {
                var plots = editStore.All(new Plot()).ToList();
                IList<Record> deletedRecords = new List<Record>();

                // Only flagged plots that are not frozen are removed; frozen plots are left for
                // ClearLockedPlots.
                foreach (var p in plots)
                {
                    //Delete plot which are not frozen and the currently checked ones                    
                    if (p.IsFlagged && p.IsFrozen == false)
                    {
                        // Components go into the same list as their plot so both are deleted in
                        // one transaction.
                        deletedRecords.Append(p.PlotComponents.ToList());
                        deletedRecords.Add(p);
                    }
                }

                // The plots are rebuilt only when something was actually deleted.
                if (deletedRecords.Any())
                {
                    editStore.BeginTransaction(s =>
                    {
                        s.DeleteMany(deletedRecords);
                        work.Set();
                    });
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to clear pinned plots");
            }
        }

        /// <summary>
        /// Clear out the locked plots that have been previously pinned
        /// </summary>
        /// <param name="id"></param>
        /// <param name="parameter"></param>
        private void ClearLockedPlots(Guid id, object parameter)
        {
            try
            {
                var plots = editStore.All(new Plot()).ToList();
                IList<Record> deletedRecords = new List<Record>();

                foreach (var p in plots.Where(p => p.IsFrozen))
                {
                    deletedRecords.Append(p.PlotComponents.ToList());
                    deletedRecords.Add(p);
                }

                if (deletedRecords.Any())
                {
                    editStore.BeginTransaction(s =>
                    {
                        s.DeleteMany(deletedRecords);
                        work.Set();
                    });
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to clear locked plots");
            }
        }

        /// <summary>
        /// Provides a mechanism for a force reload, because, sure, someone may adjust
        /// the window time. But this allows us to update anytime we need
        /// </summary>
        /// <param name="id"></param>
        /// <param name="parameter"></param>
        private void ForceUpdate(Guid id, object parameter)
        {
            work.Set();
        }

        /// <summary>
        /// Setup a handler to call work, in case certain records change
        /// </summary>
        /// <param name="items"></param>
        /// <remarks>We don't take advantage of any particular records except
        /// for those that trigger a change in the plotting conditions</remarks>
        private void LocationStoreChanged(IEnumerable<Record> items)
        {
            //Look for any context changes here
            if (items.OfType<Location>().Any())
            {
                work.Set();
            }
        }

        /// <summary>
        /// Reset the service, to cause a re-evaluation of the plotting
        /// iff any of the items are:
        /// GeneralPreference,
        /// ScaleType,
        /// ReciprocalPreference,
        /// SpectrumPreference,
        /// TemplateOption
        /// ControlPreferences that are NOT palette/normevex/theme related
        /// Note: Terminology - Ignored, does not get included in the work check
        /// </summary>
        /// <param name="obj"></param>
        /// <remarks>Used when we want to force a reevaluation of all plot settings.</remarks>
        private void PreferencesUpdated(IEnumerable<Record> obj)
        {
            // Only plot-related preferences trigger a rebuild; control preferences whose type
            // mentions Palette or Theme, or whose name is in IgnoredControlPreferences, do not.
            if (obj.Any(r =>
            {
                var isPlotSetting = r is GeneralPreference || r is ScaleType || r is RecipPreference ||
                                r is SpectrumPreference || r is TemplateOption;
                //We also want to exclude control settings that don't pertain to plots or are non-negative
                return isPlotSetting || (r is ControlPreference p && p.PreferenceType.Contains("Palette") == false &&
                                      p.PreferenceType.Contains("Theme") == false &&
                                      IgnoredControlPreferences.Contains(p.Name) == false);
            }))
            {
                work.Set();
            }
        }

        /// <summary>
        /// Process Tagname Change update event and compute setpoint using tag settings and
        /// deviations using the setpoint in downstream global tagname updated event. Review initial context.
        /// Note: Bookmark context
        /// </summary>
        private void ProcessChange()
        {
            // Only the first Location in the edit store is used; with none, the stored context
            // stays as it is.
            var location = editStore.All(new Location()).FirstOrDefault();
            if (location == null)
            {
                return;
            }

            // Bookmark locations never clear the plots here; they go through the bookmark manager
            // below.
            var isBookmarkEvent = location.IsBookmarkLocation;

            //Check to see if this is really new
            if (context != null && isBookmarkEvent == false) //See if we have a bookmark event
            if (!string.Equals(context.Server, location.Server, StringComparison.OrdinalIgnoreCase) || !string.Equals(context.Database, location.Database, StringComparison.OrdinalIgnoreCase))
            {
                //We should definitely have something a little more robust, but this gets the
                //point across. If for some reason a saved template, doesn't contain all the
                //pertinent range data on the plots, it will still seem to show up correctly
                //for some initial amount of time. Resetting the time will also help with this
                //if a user has a specific range in mind.
                ClearAllPlots(editStore);
            }

            // The previous context is cloned before it is replaced so the bookmark manager can
            // compare old and new.
            Location oldContext = null;
            if (context != null)
            {
                oldContext = context.Clone();
            }

            context = location.Clone();

            //Only look at bookmark context if we are active otherwise
            //just save away the context as we would normally, because we will try to
            //re-evaluate bookmark events once we become active again
            if (isActive && context != null && isBookmarkEvent)
            {
                // While inactive, bookmark events only update the context; the bookmark is
                // processed again once the service is active.
                bookmarkManager.ProcessBookmark(oldContext, context);
            }
        }

        /// <summary>
        /// Create and commit the changes to the plots in a consolidated manner
        /// Note: Altered States changes are considered here.
        /// </summary>
        private void CommitPlotChanges()
        {
            //Short circuit, and check if we are active
            if (!HoldOffCommits && context != null)
            {
                var selected = GetSelectedPlots();

                // selected is a bit mask of the plot types that are switched on.
                Log.It("Committing Plot Changes", () => factory.CreatePlots(context, selected));
            }
            else
            {
                // While held off or with no context yet, work is set again so the commit retries
                // on a later cycle rather than being lost.
                work.Set();
            }
        }


        /// <summary>
        /// volatile because the context is read by store handlers as well as by the reset task.
        /// </summary>
        private volatile Location context;

        private readonly IStore editStore;
        private readonly IStore preferenceStore;
        private readonly IStore locationStore;
        private readonly IProviderEvents providerEvents;
        private readonly AggregateFactory factory;
        private readonly IResetTask work;
        private readonly IBookmarkManager bookmarkManager;
        /// <summary>
        /// Retrieves plot types that have a currently selected setting
        /// </summary>
        /// <returns></returns>
        private static int GetSelectedPlots()
        {
            var result = 0;
            var allPreferences = Normevex.Core.Client.Helpers.All.AllStores[Stores.Primary].All(new ControlPreference()).ToList();
            // Each selected PlotTypes value is OR-ed into the mask, so the enum values are treated
            // as bit flags.
            foreach (PlotTypes plotType in Enum.GetValues(typeof(PlotTypes)))
            {
                if (IsPlotSelected(plotType, allPreferences))
                {
                    result |= (int)plotType;
                }
            }

            return result;
        }

        private static bool IsPlotSelected(PlotTypes plotType, List<ControlPreference> allPreferences)
        {
            // Plot types with no control preference mapping are never selected.
            if (!ControlPreferenceViewModel.PlotTypeMap.TryGetValue(plotType, out var controlPreferenceName))
            {
                return false;
            }

            bool result = false;
            var pref = allPreferences.FirstOrDefault(cp => cp.Name.Equals(controlPreferenceName, StringComparison.InvariantCultureIgnoreCase));

            if (pref != null)
            {
                if (controlPreferenceName.Contains("Reference Data"))
                {
                    // Reference data plots also need reference data to be present.
                    return pref.IsSelected && ReferenceDataService.HasReferenceData;
                }
                else if (controlPreferenceName.Contains("Alarm Events"))
                {
                    // Alarm event plots also need the main EventsControlToggle to be on; First
                    // throws if that preference is missing.
                    ControlPreference mainPref = All.AllStores[Stores.Primary].All(new ControlPreference())
                        .First(x => x.Name == "EventsControlToggle");
                    return pref.IsSelected && mainPref.IsSelected;
                }
                else
                {
                    result = pref.IsSelected;
                }
            }

            return result;
        }


        /// <summary>
        /// Deletes All Plot related records
        /// </summary>
        /// <param name="editStore"></param>
        public static void ClearAllPlots(IStore editStore)
        {
            var plots = editStore.All(new Plot());
            var containers = editStore.All(new Container());
            var traces = editStore.All(new Trace());
            var relationships = editStore.All(new Relationship());
            var scales = editStore.All(new Scale());

            Log.AtInfo($"Deleting all plot records: {plots.Count()} plots, {containers.Count()} containers, {traces.Count()} traces, {relationships.Count()} relationships, {scales.Count()} scales");

            // Deletes plots, containers, traces, relationships and scales together in one
            // transaction, or does nothing when all are empty.
            var deletes = new List<Record>()
                .Append(plots)
                .Append(containers)
                .Append(traces)
                .Append(relationships)
                .Append(scales);

            if (deletes.Count > 0)
                editStore.Transaction(s =>
                {
                    s.DeleteMany(deletes);
                });
        }

        private void HandleContextChanged(IEnumerable<Record> updates)
        {
            // Only locations with an asset id or a File asset type count; SingleOrDefault throws
            // if more than one such location is in a single update.
            var newContext = updates.OfType<Location>().SingleOrDefault(l=>l.AssetId.Equals(Guid.Empty)==false || l.AssetType == NormevexAFElementType.File);
            if (IsReallyNewContext(newContext))
            {
                Log.AtDebug("PlotService - UpdatedContext");
                work.Set();
            }
        }

        private bool IsReallyNewContext(Location newContext)
        {
            if (newContext == null)
            {
                return false;
            }

            //Determine if initial range
            if (context == null)
            {
                return true;
            }

            // Here server and database are compared case-sensitively, while ProcessChange compares
            // them ignoring case.
            if (newContext.Database != context.Database || newContext.Server != context.Server)
            {
                return true;
            }

            //Only care about the bookmark event if we have a guid
            if (newContext.IsBookmarkLocation)
                return newContext.BookmarkId.Equals(Guid.Empty) == false;

            return false;
        }
    }
}
