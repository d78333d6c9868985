/*
 * Keeps the client's reference-data records in a local store and copies each change to the
 * reference-data provider through a single background queue. It also pushes the times of the
 * applied record into the matching time services. UI commands bound in the constructor pass user
 * actions through an asset and permission check and then to the add, apply, edit, rename, delete
 * and manual-value methods. Applying a record moves a time-source flag so that only that record,
 * among the asset's top-level records, carries it, then copies its dynamic time and range, plus
 * per-path custom times from its non-manual children, into the time services. Start must run to
 * launch the queue consumer and to subscribe to provider load and time/mode events; a load
 * replaces the store and reapplies the active records. Changes are announced through two events
 * raised on separate tasks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Interfaces;
using Normevex.Core.Domain;
using Normevex.Core.FrameworkExtensions;
using Normevex.CoreDisplay.Extensions;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Helpers;
using Normevex.Core.Extensions;
using Normevex.Core.Client;
using Normevex.Core.Client.Display;
using Normevex.Core.Domain.Extensions;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Normevex.Core;

namespace Normevex.CoreDisplay.Services
{
    /// <summary>
    /// Records form two levels: a top-level record has an empty ParentId and belongs to an
    /// equipment asset, and a child record points at its parent through ParentId and overrides the
    /// time, or holds a manual value, for one element beneath that asset.
    /// </summary>
    public class ReferenceDataService :  IReferenceDataService, IEditReferenceData, IClientService, IReferenceDataServiceEvents, IClientEvents
    {
        private IProvider provider;
        /// <summary>
        /// Matched by TimeSourceId against record Flags; it is never null after construction
        /// because a null argument becomes an empty list.
        /// </summary>
        private IList<ITimeService> timeServices;
        private ITimeService userTimeService;
        private ITimeServiceEvents userTimeServiceEvents;
        /// <summary>
        /// Local cache that every read in this class queries; the provider is only written to,
        /// through work_queue, and read back only via the loaded event.
        /// </summary>
        private IStore referenceStore;
        private IReferenceDataProvider referenceDataProvider;
        private IReferenceDataProviderEvents referenceDataProviderEvents;
        /// <summary>
        /// Provider writes are queued as unstarted tasks and started one by one by
        /// DoReferenceProviderDataWork in the order they were added. The loop runs each task to
        /// completion before the next one, so writes never overlap.
        /// </summary>
        private BlockingCollection<Tuple<Task, String>> work_queue = new BlockingCollection<Tuple<Task, String>>();

        /// <summary>
        /// Registers all UI command bindings as soon as it is built, but provider writes and event
        /// subscriptions wait for Start.
        /// </summary>
        public ReferenceDataService( IProvider provider, IEnumerable<ITimeService>
                referenceTimeServices, ITimeService userTimeService, 
                    ITimeServiceEvents userTimeServiceEvents,  IReferenceDataProvider referenceDataProvider,
                    IReferenceDataProviderEvents referenceDataProviderEvents, IStore referenceStore)
        {
            this.referenceDataProvider = referenceDataProvider;
            this.referenceDataProviderEvents = referenceDataProviderEvents;
            this.provider = provider;
            // Copying to a list lets later loops and FirstOrDefault lookups enumerate the services
            // repeatedly without re-running the caller's sequence.
            timeServices = referenceTimeServices.IsNotNull() ? 
                                     referenceTimeServices.ToList() : new List<ITimeService>();
            this.userTimeService = userTimeService;
            this.userTimeServiceEvents = userTimeServiceEvents;
            this.referenceStore = referenceStore;

            // Unlike the other editing commands this one skips SupplyUserDirectives and has no
            // CanExecute handler, so it relies on SetActiveReferenceData itself refusing when
            // CanManageReferenceData is false; it notifies listeners on success.
            UI.AddApplicationCommandBinding(DisplayCommands.SetReference, (ownerId, data) =>
                      {
                          var refData = data as ReferenceData;
                          if (refData.IsNotNull())
                              SetActiveReferenceData(refData, TimeSources.User, true);
                      });


            // Creates a reference for the equipment above the first selected location, using the
            // User time service's current time and range for that asset.
            UI.AddApplicationCommandBinding(DisplayCommands.AddReference,
                     (ownerId, loc) =>
                     {
                         var sdResult = SupplyUserDirectives();
                         if (sdResult)
                             AddNewReferenceData(CurrentAsset);
                     },
                     (id, t, args) => args.CanExecute = CanManageReferenceData()
                );

            UI.AddApplicationCommandBinding(DisplayCommands.RenameReference, (ownerId, editRefDataName) =>
            {
                // Renames whichever record the store returns first carrying the User flag, not a
                // record chosen by the command parameter; the parameter supplies only the new
                // name, through ToString.
                var userService = this.referenceStore.All(new ReferenceData()).FirstOrDefault(rd => rd.Flags.HasFlag(TimeSources.User));
                if (userService.IsNotNull() && editRefDataName.IsNotNull())
                {
                    this.RenameReferenceData(userService, editRefDataName.ToString());
                }

            });

            // This binding and the three below it follow one pattern: check asset and permission,
            // then make the passed record the active one for a single time source, which clears
            // that source's flag from the asset's other top-level records.
            UI.AddApplicationCommandBinding(DisplayCommands.SetSlowRollReference,
                    (id, refData) =>
                    {

                        var sdResult = SupplyUserDirectives();
                        if (sdResult)
                        {
                            var referenceData = refData as ReferenceData;
                            ApplyReferenceData(referenceData, TimeSources.TrendService);
                        }
                    },
                     (id, t, args) => args.CanExecute = CanManageReferenceData()
            );

            UI.AddApplicationCommandBinding(DisplayCommands.SetWaveformReference,
                    (id, refData) =>
                    {
                        var sdResult = SupplyUserDirectives();
                        if (sdResult)
                        {
                            var referenceData = refData as ReferenceData;
                            ApplyReferenceData(referenceData, TimeSources.WaveformService);
                        }
                    },
                    (id, t, args) => args.CanExecute = CanManageReferenceData()
            );

            UI.AddApplicationCommandBinding(DisplayCommands.SetGapReference,
                    (id, refData) =>
                    {
                        var sdResult = SupplyUserDirectives();
                        if (sdResult)
                        {
                            var referenceData = refData as ReferenceData;
                            ApplyReferenceData(referenceData, TimeSources.GapReference);
                        }
                    },
                     (id, t, args) => args.CanExecute = CanManageReferenceData()
            );

            UI.AddApplicationCommandBinding(DisplayCommands.SetInstantaneousOverlay,
                    (id, refData) =>
                    {
                        var sdResult = SupplyUserDirectives();
                        if (sdResult)
                        {
                            var referenceData = refData as ReferenceData;
                            ApplyReferenceData(referenceData, TimeSources.IsInstantaneousOverlay);
                        }
                    },
                     (id, t, args) => args.CanExecute = CanManageReferenceData()
            );

            // Order matters here: the currently User-active record's children are reconciled
            // against the live time service before the edited record replaces it, and the editor
            // view opens only after the new record is active.
            UI.AddApplicationCommandBinding(DisplayCommands.EditReference,
                (id, refData) =>
                {
                    var sdResult = SupplyUserDirectives();
                    if (sdResult)
                    {
                        var refToEdit = refData as ReferenceData;
                        var userTimeActiveRefData = GetActiveReferenceData(Guid.Empty, TimeSources.User);
                        CheckChildReferenceData(userTimeActiveRefData);
                        ApplyReferenceData(refToEdit, TimeSources.User);
                        UI.RaiseCommandHandlers(DisplayCommands.OpenEditReference,refToEdit);
                    }
                },
                 (id, t, args) => args.CanExecute = CanManageReferenceData()
            );

            // Deletes only the record passed in; its child records stay in the store.
            UI.AddApplicationCommandBinding(DisplayCommands.DeleteReference,
                (id, refData) =>
                {
                    var sdResult = SupplyUserDirectives();
                    if (sdResult)
                    {
                        var refToDelete = refData as ReferenceData;
                        DeleteReferenceData(refToDelete);
                    }
                },
                 (id, t, args) => args.CanExecute = CanManageReferenceData()
            );

            // No asset or permission check and no CanExecute handler guard this command; the
            // manual value, unit and element all come from the passed record.
            UI.AddApplicationCommandBinding(DisplayCommands.SetManualReferenceData,
                    (id, refData) =>
                    {
                        var referenceData = refData as ReferenceData;
                        SetManualReferenceData(referenceData.AssetId, referenceData.ManualReferenceValue, referenceData.UnitId);
                    }
            );

            UI.AddApplicationCommandBinding(DisplayCommands.RevertManualReferenceData,
                    (id, refDataId) =>
                    {
                        // The command parameter must be a boxed Guid of the element whose manual
                        // value is reverted under the User time source.
                        var referenceDataId = (Guid)refDataId;
                        RevertManualReferenceData(referenceDataId, TimeSources.User);
                    }
            );
        }

       /// <summary>
       /// Gate for every editing command: shows a translated message box and returns false when no
       /// asset is selected, or when the provider reports that editing is not allowed; the asset
       /// check comes first, so at most one box appears.
       /// </summary>
       bool SupplyUserDirectives()
       {
           var directiveResult = true;
           var currentContext = CurrentAsset;
           if (currentContext.IsNull())
           {
               MessageBox.Show("AssetSelectionRequiredDialogMessage".Translate(), "ReferencesDisabledDialogTitle".Translate());
               directiveResult = false;
           }
           else if (!referenceDataProvider.CanEdit())
           {
               MessageBox.Show("PermissionsMaybeRequiredDialogMessage".Translate(), "ReferencesDisabledDialogTitle".Translate());
               directiveResult = false;
           }

           return directiveResult;
       }
        /// <summary>
        /// Resolves the equipment-level asset above the first entry of the shared Locations store;
        /// null when that store is empty or FindAsset finds no equipment ancestor.
        /// </summary>
        Location CurrentAsset
        {
            get
            {
                var activeStream = Normevex.Core.Client.Helpers.All.AllStores[Stores.Locations].All(new Location()).FirstOrDefault();
                if (activeStream.IsNotNull())
                {
                    var loc = ReferenceDataService.FindAsset(activeStream.AssetId, provider);
                    activeStream = loc;
                }


                return activeStream;
            }
            set
            {

            }

        }

        /// <summary>
        /// Reads the asset's current time from the User time service and stores it as a new
        /// reference; does nothing when there is no User time service or no equipment ancestor, and
        /// logs rather than throws on failure.
        /// </summary>
        void AddNewReferenceData(Location context)
        {
            try
            {
                if (userTimeService.IsNotNull())
                {
                    var location = ReferenceDataService.FindAsset(context.AssetId, provider);
                    if (location.IsNotNull())
                    {
                        // Item1 is the dynamic timestamp and Item2 the time range for that asset's
                        // cache id; AddReferenceData converts both to UTC.
                        var userTSTime = userTimeService.GetTime(new CacheId(location.AssetId));
                        AddReferenceData(location.AssetId, Tuple.Create(userTSTime.Item1, userTSTime.Item2));

                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("ReferenceDataService::Failed to AddNewReference");
            }
        }

        /// <summary>
        /// For every time service whose TimeSourceId flag is set on refData, replaces the service's
        /// per-element custom times with those of refData's non-manual children, so elements with
        /// their own child record use its times instead of the parent's.
        /// </summary>
        void SetCustomTimesForReferenceData(ReferenceData refData)
        {
            try
            {
                foreach (var service in timeServices)
                {
                    if (refData.Flags.HasFlag(service.TimeSourceId))
                    {
                        // Clearing first removes custom times left by a previously applied
                        // reference, so elements without a child record fall back to the service's
                        // global time.
                        service.ClearCustomTimes();
                        var childReferences = GetReferenceDataChildren(refData.Id);
                        foreach (var childRef in childReferences)
                        {
                            // Manual children hold a fixed value rather than a time, so they set
                            // no custom time.
                            if (!childRef.IsManual)
                            {
                                // Every time-series path under the child's asset receives the same
                                // timestamp and range from the child record.
                                var els = provider.GetElements(childRef.AssetId,
                                                               NormevexAFElementType.TimeSeriesPath).ToList();

                                foreach (var el in els)
                                {
                                    service.SetTime(new CacheId(el.AssetId), childRef.DynamicTimestamp,
                                                    Normevex.Core.Client.Helpers.Range<DateTime>.Create(
                                                        childRef.TimeRangeStart, childRef.TimeRangeEnd));


                                    //This is dirty, but is the only way short of dynamically finding the user selected context or
                                    //requiring all applicaitons to set the time differently.
                                    var isPrimary = provider.GetAttributeValue(el.AssetId, "Is Primary", provider.GetServerTime(), null, false);
                                    if (isPrimary.IsNotNull() && (bool)isPrimary == true)
                                    {
                                        //This is a dirty way of passing the speed context information to the gap context.
                                        var speedCacheId = provider.GetAttributeValue(el.AssetId, "Speed Reference ID", provider.GetServerTime(), null, false);
                                        if (speedCacheId.IsNotNull())
                                        {
                                            // The speed reference gets a CacheId marked HasSpeed
                                            // whose AssociatedId points back to the primary path,
                                            // and receives the same time and range as that path.
                                            var speedCache = new CacheId((Guid)speedCacheId, DataReference.HasSpeed)
                                            {
                                                AssociatedId = el.AssetId
                                            };
                                            service.SetTime(speedCache, childRef.DynamicTimestamp,
                                                            Normevex.Core.Client.Helpers.Range<DateTime>.Create(
                                                                childRef.TimeRangeStart, childRef.TimeRangeEnd));
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("ReferenceDataService::Failed to SetCustomTimesForReferenceData");
            }
        }

        /// <summary>
        /// Must be called once before any edit is written back: the consumer loop is what runs
        /// queued provider writes, and the subscriptions are what make loads and mode changes reach
        /// this service.
        /// </summary>
        public void Start()
        {
            // Until DoReferenceProviderDataWork is running, provider writes only accumulate in
            // work_queue.
            Task.Factory.StartAction(() => DoReferenceProviderDataWork(), "ReferenceDataService");

            if (referenceDataProviderEvents.IsNotNull())
            {
                referenceDataProviderEvents.LoadedEvent += HandleReferencesLoaded;
            }

            if (userTimeServiceEvents.IsNotNull())
            {
                userTimeServiceEvents.TimeOrModeChangedEvent += userTimeServiceEvents_TimeOrModeChangedEvent;
            }
        }

        /// <summary>
        /// Keeps inHistoricalMode, the value CanManageReferenceData returns, in step with the User
        /// time service mode, and asks WPF to re-check command availability whenever the mode
        /// actually changes.
        /// </summary>
        void userTimeServiceEvents_TimeOrModeChangedEvent(TimeSources timeSourceId, DateTime wasTime, DateTime isTime, Normevex.Core.Client.Helpers.Range<DateTime> wasTimeRange,
            Normevex.Core.Client.Helpers.Range<DateTime> isTimeRange, TimeSeriesMode wasMode, TimeSeriesMode isMode)
        {
            try
            {
                if (isMode == TimeSeriesMode.Historical)
                {
                    // In Historical mode the flag becomes false, so CanManageReferenceData turns
                    // every guarded editing command off.
                    inHistoricalMode = false;
                    if (wasMode != isMode)
                    {
                        // Queued at Normal dispatcher priority so CommandManager re-runs the
                        // CanExecute handlers bound in the constructor.
                        UI.Update(() =>
                        {
                            CommandManager.InvalidateRequerySuggested();
                        }, "", DispatcherPriority.Normal);
                        // Only on entering Historical mode is the edit view told to close; a
                        // repeat Historical event with an unchanged mode does not close it.
                        UI.RaiseCommandHandlers(DisplayCommands.CloseEditReference, null);
                    }
                }
                else if (isMode != TimeSeriesMode.Historical)
                {
                    if (wasMode != isMode)
                    {
                        UI.Update(() =>
                        {
                            CommandManager.InvalidateRequerySuggested();
                        }, "", DispatcherPriority.Normal);
                    }
                    // In any mode other than Historical the flag becomes true, so editing is
                    // allowed; it is set after the invalidation is queued but before the
                    // dispatcher runs it.
                    inHistoricalMode = true;
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to handle time or mode change");
            }
        }


        /// <summary>
        /// Reconciles the stored child records of the User-active reference with the times the User
        /// time service now reports for each channel's primary path, adding, updating or deleting
        /// children so that only differing channels keep a child record.
        /// </summary>
        private void CheckChildReferenceData(ReferenceData activeRefData)
        {



            //check if the reference data children are still up to date, 
            //before allowing edit.
            var toUpdate = new List<ReferenceData>();
            var toDelete = new List<ReferenceData>();
            var toAdd = new List<ReferenceData>();

            // Acts only when the given record is still the one carrying the User flag; otherwise
            // it returns with no changes.
            var savedActiveRefData = GetActiveReferenceData(Guid.Empty, TimeSources.User);
            if (activeRefData.IsNotNull() && savedActiveRefData.IsNotNull() &&
                activeRefData.Id == savedActiveRefData.Id)
            {

                // Each event-frame element under the reference's asset is treated as one channel,
                // keyed by its AssetId in the child records.
                var channels = this.provider.GetElements(activeRefData.AssetId,
                                                                     NormevexAFElementType.EventFrame);
                foreach (var channel in channels)
                {
                    // Picks the first time-series path of the channel whose "Is Primary" attribute
                    // reads true at server time; a missing attribute counts as not primary, and
                    // channels with no primary path are skipped.
                    var sources = this.provider.GetElements(channel.AssetId, NormevexAFElementType.TimeSeriesPath)
                                      .FirstOrDefault(locObj =>

                                                      {
                                                          var loc = locObj;
                                                          var primTS = false;
                                                          if (loc.IsNotNull() && loc.AssetType == NormevexAFElementType.TimeSeriesPath)
                                                          {
                                                              var isPrimary = this.provider.GetAttributeValue(loc.AssetId,
                                                                                                              "Is Primary",
                                                                                                              provider
                                                                                                                  .
                                                                                                                  GetServerTime
                                                                                                                  (), null,
                                                                                                              false);

                                                              if (isPrimary.IsNotNull())
                                                                  primTS = (bool)isPrimary;
                                                          }

                                                          return primTS;
                                                      });

                    if (sources.IsNotNull())
                    {
                        // Only the User time service is consulted, whatever flags the record
                        // carries.
                        var service =
                            this.timeServices.FirstOrDefault(ts => ts.TimeSourceId == TimeSources.User);
                        if (service.IsNotNull())
                        {
                            var refKids =
                                GetReferenceDataChildren(activeRefData.Id);

                            var childRecord =
                                refKids.FirstOrDefault(refData => refData.AssetId == channel.AssetId);

                            var actual = service.GetTime(new CacheId(sources.AssetId));


                            var desiredDynTime = activeRefData.DynamicTimestamp;
                            var actualTime = actual.Item1;
                            // Records hold UTC times, so the service's time is converted before
                            // every comparison below.
                            var actualUTCTime = actualTime.ToUniversalTime();

                            //if we do not find the reference data for this child
                            //and the time we use when retrieving the child data is derived from the parent record
                            //but they dont look like the same then we need to create a new child reference record
                            if (childRecord.IsNull() && actualUTCTime != desiredDynTime)
                            {

                                toAdd.Add(new ReferenceData
                                                {
                                                    Id = Guid.NewGuid(),
                                                    AssetId = channel.AssetId,
                                                    ParentId = activeRefData.Id,
                                                    DynamicTimestamp = actualUTCTime,
                                                    TimeRangeStart = activeRefData.TimeRangeStart,
                                                    TimeRangeEnd = activeRefData.TimeRangeEnd
                                                });
                            }
                            else
                            {
                                //the TS service and the actual reference data are back in sync. we dont need 
                                //to save the child record
                                if (childRecord.IsNotNull())
                                {
                                    // A child is dropped when the service matches the parent again
                                    // or reports MinValue; e.g. child 10:05 and service back at
                                    // 10:00 deletes the child.
                                    if (desiredDynTime == actualUTCTime || actualUTCTime == DateTime.MinValue.ToUniversalTime())
                                    {
                                        toDelete.Add(childRecord);
                                        // Skips the update test below, so a deleted child is never
                                        // also queued for update.
                                        continue;
                                    }
                                }

                                //this is the case where the time that should be used is entirely different
                                //that what is saved in the database (for that child), we need to update the records
                                if (childRecord.IsNotNull() && actualUTCTime != desiredDynTime && childRecord.DynamicTimestamp != actualUTCTime)
                                {
                                    childRecord.DynamicTimestamp = actualUTCTime;
                                    toUpdate.Add(childRecord);
                                }
                            }
                        }
                    }
                }

                // Each call both queues a provider write and changes the local store, and the
                // queue runs the three writes in this order; empty lists still queue a provider
                // call.
                AddReferenceDataToStore(toAdd, activeRefData, true);
                UpdateReferenceDataInStore(toUpdate);
                DeleteReferenceDataFromStore(toDelete);
            }
        }

        /// <summary>
        /// Replaces the whole local store with the provider's records without writing them back,
        /// then reapplies active references; the lock keeps other locked store operations from
        /// interleaving with the clear-and-fill.
        /// </summary>
        void HandleReferencesLoaded(IList<ReferenceData> refData)
        {
            try
            {
                lock (_lock)
                {

                    referenceStore.InitializeToEmptyStore();
                    // syncWithProvider is false because these records came from the provider and
                    // writing them back would duplicate them.
                    AddReferenceDataToStore(refData, null, false);

                }

                // Runs after the lock is released; SetActiveReferenceData takes the same lock
                // again, which Monitor allows on one thread in any case.
                ForceUpdateActiveReferences();

            }
            catch (Exception ex)
            {
                ex.Log("Failed to get reference data");
            }
        }

        /// <summary>
        /// The try/catch only wraps a field read, so the result is always the current
        /// inHistoricalMode value, which starts as true.
        /// </summary>
        public bool CanManageReferenceData()
        {
            var canManage = true;


            try
            {
                canManage = inHistoricalMode;
            }
            catch (Exception ex)
            {
                ex.Log("ReferenceDataService::Failed to CanManageReferenceData");
            }

            return canManage;
        }

        /// <summary>
        /// True when any top-level record of the element's equipment carries timeSource; false for
        /// an element with no equipment ancestor or on failure.
        /// </summary>
        public bool IsReferenceDataApplied(Guid elementId, TimeSources timeSource)
        {
            var ret_val = false;
            try
            {
                var refData = GetReferenceData(elementId);
                ret_val = refData.Any(r => (r.Flags.HasFlag(timeSource)));
            }
            catch (Exception ex)
            {
                ex.Log("ReferenceDataService::Failed to IsReferenceDataApplied");
            }

            return ret_val;
        }

        /// <summary>
        /// Stores a fixed value and unit for one element as a child of the User-active reference of
        /// its equipment, updating the existing child or creating one; does nothing if that
        /// equipment has no User-active reference.
        /// </summary>
        public void SetManualReferenceData(Guid elementId, double value, Guid unitId)
        {
            try
            {
                ReferenceData activeRefData = GetActiveReferenceData(elementId, TimeSources.User);
                if (activeRefData.IsNotNull())
                {
                    var refDataChildren = GetReferenceDataChildren(activeRefData.Id);
                    ReferenceData refData = refDataChildren.FirstOrDefault(r => r.AssetId == elementId);
                    if (refData.IsNotNull())
                    {
                        // The value is narrowed to float, and the change test below compares in
                        // float, so two doubles that round to the same float count as unchanged.
                        var updatedValue = Convert.ToSingle(value);
                        // Skips the store and provider write when the child is already manual with
                        // the same value and unit, though both events below still fire.
                        if (!refData.IsManual || refData.ManualReferenceValue != updatedValue || refData.UnitId != unitId)
                        {
                            refData.IsManual = true;
                            refData.ManualReferenceValue = updatedValue;
                            refData.UnitId = unitId;
                            this.UpdateReferenceDataInStore(new List<ReferenceData>() { refData });
                        }
                    }
                    else
                    {
                        // A new manual child copies the parent's timestamp and range and gets a
                        // fresh EventFrameId; AddReferenceDataToStore also raises the list event,
                        // so this path raises it twice.
                        refData = new ReferenceData
                                      {
                                          Id = Guid.NewGuid(),
                                          EventFrameId = Guid.NewGuid(),
                                          AssetId = elementId,
                                          IsManual = true,
                                          ManualReferenceValue = Convert.ToSingle(value),
                                          UnitId = unitId,
                                          ParentId = activeRefData.Id,
                                          DynamicTimestamp = activeRefData.DynamicTimestamp,
                                          TimeRangeStart = activeRefData.TimeRangeStart,
                                          TimeRangeEnd = activeRefData.TimeRangeEnd
                                      };
                        this.AddReferenceDataToStore(new List<ReferenceData>() { refData }, activeRefData, true);
                    }

                    // The list event carries the child record, while the item event carries the
                    // element id so per-element views can refresh.
                    this.ReferenceDataUpdated(new List<ReferenceData>() { refData });
                    this.ReferenceDataItemUpdated(elementId);
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to SetManualReferenceData");
            }
        }

        /// <summary>
        /// Removes the element's child record under the active reference for timeSource, so the
        /// element falls back to the parent's times; the item event fires even when no child
        /// existed.
        /// </summary>
        public void RevertManualReferenceData(Guid elementId, TimeSources timeSource)
        {
            try
            {
                ReferenceData activeRefData = GetActiveReferenceData(elementId, timeSource);
                if (activeRefData.IsNotNull())
                {
                    var refDataChildren = GetReferenceDataChildren(activeRefData.Id);
                    ReferenceData refData = refDataChildren.FirstOrDefault(r => r.AssetId == elementId);
                    if (refData.IsNotNull())
                    {
                        // Deleting the whole child drops any custom time it held as well as the
                        // manual value.
                        this.RemoveReferenceFromMap(refData);
                    }

                    this.ReferenceDataItemUpdated(elementId);
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to RevertManualReferenceData");
            }
        }

        /// <summary>
        /// False unless the element has a child record under the active reference for timeSource
        /// and that child is marked manual; errors also yield false.
        /// </summary>
        public bool IsManualReferenceData(Guid elementId, TimeSources timeSource)
        {
            var retVal = false;
            try
            {
                ReferenceData activeRefData = GetActiveReferenceData(elementId, timeSource);
                if (activeRefData.IsNotNull())
                {
                    var refDataChildren = GetReferenceDataChildren(activeRefData.Id);
                    ReferenceData refData = refDataChildren.FirstOrDefault(r => r.AssetId == elementId);
                    if (refData.IsNotNull())
                    {
                        retVal = refData.IsManual;
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to IsManualReferenceData");
            }

            return retVal;
        }
        /// <summary>
        /// Makes refData the only record, among the top-level records of its equipment, that
        /// carries timeSource, persists the flag changes, and pushes its times into the time
        /// services; refused entirely while CanManageReferenceData is false.
        /// </summary>
        void SetActiveReferenceData(ReferenceData refData, TimeSources timeSource, bool notify)
        {
            try
            {
                if (refData.IsNotNull() && CanManageReferenceData())
                {
                    // With an empty AssetId this list is every top-level record in the store, so
                    // the flag is then made unique across all of them.
                    var assetReferences = GetReferenceData(refData.AssetId);

                    lock (_lock)
                    {

                        IList<ReferenceData> updatedReferenceDataRecords = new List<ReferenceData>();
                        // The record is re-found in the store list so the flag changes land on the
                        // stored instances, and a record absent from the store is ignored.
                        var reference = assetReferences.FirstOrDefault(r => r.Id == refData.Id);
                        if (reference.IsNotNull())
                        {
                            // The User service's custom times are cleared whichever timeSource is
                            // being set; SetCustomTimesForReferenceData then repopulates only
                            // services whose flag the record carries.
                            var userTimeService = timeServices.FirstOrDefault(ts => ts.TimeSourceId == TimeSources.User);
                            if (userTimeService.IsNotNull())
                                userTimeService.ClearCustomTimes();


                            //Clear the flag from all the other records
                            assetReferences.Each(assetReference =>
                                                     {
                                                         if (assetReference.Id != reference.Id && assetReference.Flags.HasFlag(timeSource))
                                                         {
                                                             assetReference.Flags = assetReference.Flags.RemoveFlag(timeSource);
                                                             updatedReferenceDataRecords.Add(assetReference);
                                                         }
                                                     });


                            //set the flag on the requested reference
                            if (!reference.Flags.HasFlag(timeSource))
                            {
                                reference.Flags = reference.Flags.SetFlag(timeSource);
                                updatedReferenceDataRecords.Add(reference);
                            }

                            if (updatedReferenceDataRecords.Any())
                            {
                                UpdateReferenceDataInStore(updatedReferenceDataRecords);
                            }

                            // Per-path custom times are set before the service's global time and
                            // range, matching the order used in every apply.
                            SetCustomTimesForReferenceData(reference);
                            UpdateTimeService(reference, timeSource);

                            if (notify)
                                ReferenceDataUpdated(new List<ReferenceData>() { reference });
                        }

                    }

                }

            }
            catch (Exception ex)
            {
                ex.Log("ReferenceDataService::Failed to SetActiveReferenceData");
            }
        }

        /// <summary>
        /// Sets the service for timeSource to the record's dynamic time and range while keeping its
        /// current mode, read as Item3 of GetTime(CacheId.Empty); does nothing when no service has
        /// that id.
        /// </summary>
        private void UpdateTimeService(ReferenceData refData, TimeSources timeSource)
        {
            try
            {
                var service = timeServices.FirstOrDefault(ts => ts.TimeSourceId == timeSource);
                var currentRange =
                     Normevex.Core.Client.Helpers.Range<DateTime>.Create(refData.TimeRangeStart, refData.TimeRangeEnd);
                var currentDynamicTime = refData.DynamicTimestamp;

                if (service.IsNotNull())
                {
                    var mode = service.GetTime(CacheId.Empty);
                    service.SetTimeAndMode(currentDynamicTime, currentRange, mode.Item3);
                }
            }
            catch (Exception ex)
            {
                ex.Log("ReferenceDataService::Failed to UpdateTimeService");
            }
        }



        /// <summary>
        /// Creates an unflagged top-level record for elementId, named after the element or a
        /// translated default, and returns it, or null when management is off or on failure.
        /// </summary>
        public ReferenceData AddReferenceData(Guid elementId, Tuple<DateTime, Normevex.Core.Client.Helpers.Range<DateTime>> ref_time)
        {
            ReferenceData ref_data = null;
            try
            {
                if (CanManageReferenceData())
                {
                    var ref_name = provider.GetName(elementId);
                    if (String.IsNullOrEmpty(ref_name))
                        ref_name = "ReferenceData".Translate();

                    lock (_lock)
                    {

                        // All times are stored in UTC, and Flags None means the record is not
                        // active for any time source until something applies it.
                        ref_data = new ReferenceData
                        {
                            Id = Guid.NewGuid(),
                            EventFrameId = Guid.Empty,
                            AssetId = elementId,
                            DynamicTimestamp = ref_time.Item1.ToUniversalTime(),
                            Flags = TimeSources.None,
                            Name = ref_name,
                            TimeRangeStart = ref_time.Item2.Start.ToUniversalTime(),
                            TimeRangeEnd = ref_time.Item2.End.ToUniversalTime(),
                            Annotation = String.Empty
                        };

                        AddReferenceDataToStore(new List<ReferenceData>() { ref_data }, null, true);
                    }


                    // For a time source with no active record this applies the first top-level
                    // record the store returns, which is not necessarily the new one.
                    ForceUpdateActiveReferences();

                }
            }
            catch (Exception ex)
            {
                ex.Log("ReferenceDataService::Failed to AddReferenceData");
            }

            return ref_data;
        }

        /// <summary>
        /// Removes one record, then either reapplies active references when no record is left for
        /// that asset, or just announces the deleted record.
        /// </summary>
        public void DeleteReferenceData(ReferenceData referenceData)
        {
            try
            {
                if (referenceData.IsNotNull() && CanManageReferenceData())
                {
                    RemoveReferenceFromMap(referenceData);
                    // The count covers children too, since it matches AssetId over the whole store
                    // rather than only top-level records.
                    var kids = this.referenceStore.All(new ReferenceData()).Where(rd => rd.AssetId == referenceData.AssetId);
                    if (!kids.Any())
                    {
                        ForceUpdateActiveReferences();
                    }
                    else
                    {
                        ReferenceDataUpdated(new List<ReferenceData>() { referenceData });
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("ReferenceDataService::Failed to DeleteReferenceData");
            }
        }

        /// <summary>
        /// Equivalent to a lock block around the delete; lockTaken guards the release if Enter
        /// fails before acquiring.
        /// </summary>
        private void RemoveReferenceFromMap(ReferenceData referenceData)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(_lock, ref lockTaken);

                DeleteReferenceDataFromStore(new List<ReferenceData>() { referenceData });
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(_lock);
            }


        }

        /// <summary>
        /// Returns the element's own child record under the reference active for timeSource, or
        /// null when either level is missing.
        /// </summary>
        public ReferenceData GetReferenceDataRecord(Guid assetId, TimeSources timeSource)
        {

            ReferenceData refData = null;
            try
            {
                var activeRef = GetActiveReferenceData(assetId, timeSource);
                if (activeRef.IsNotNull())
                {
                    var refKids = GetReferenceDataChildren(activeRef.Id);

                    refData = refKids.FirstOrDefault(rd => rd.AssetId == assetId);
                }
            }
            catch (Exception ex)
            {
                ex.Log("ReferenceDataService::Failed to GetReferenceDataRecord");
            }


            return refData;
        }

        /// <summary>
        /// With Guid.Empty returns every top-level record; otherwise the element is first walked up
        /// to its equipment ancestor and that asset's top-level records are used, so any element
        /// below an equipment asset maps to the same records.
        /// </summary>
        public IList<ReferenceData> GetReferenceData(Guid asset_id)
        {

            var refData = new List<ReferenceData>();
            try
            {
                if (asset_id == Guid.Empty)
                {
                    refData = this.referenceStore.All(new ReferenceData()).Where(rd => rd.ParentId == Guid.Empty).ToList();

                }
                else
                {
                    var asset = ReferenceDataService.FindAsset(asset_id, provider);
                    if (asset.IsNotNull())
                        refData.Append(GetParentReferenceData(asset.AssetId));
                }


            }
            catch (Exception ex)
            {
                ex.Log("ReferenceDataService::Failed to GetReferenceData");
            }

            return refData;
        }

        /// <summary>
        /// Top-level records only: children of the same asset are excluded by the ParentId test.
        /// </summary>
        private IList<ReferenceData> GetParentReferenceData(Guid assetId)
        {
            var allRefData = this.referenceStore.All(new ReferenceData()).ToList();
            var refData = allRefData.Where(m => m.AssetId == assetId && m.ParentId == Guid.Empty).ToList();
            return refData;
        }

        /// <summary>
        /// Passing Guid.Empty returns the top-level records, because those have an empty ParentId.
        /// </summary>
        public IList<ReferenceData> GetReferenceDataChildren(Guid referenceDataRecordId)
        {

            IList<ReferenceData> childData = new List<ReferenceData>();
            try
            {
                childData = this.referenceStore.All(new ReferenceData()).Where(rd => rd.ParentId == referenceDataRecordId).ToList();
            }
            catch (Exception ex)
            {
                ex.Log("ReferenceDataService::Failed to GetReferenceDataChildren");
            }


            return childData;
        }


        /// <summary>
        /// First record among the element's top-level records whose Flags include timeSource, or
        /// null; with Guid.Empty it searches all top-level records.
        /// </summary>
        public ReferenceData GetActiveReferenceData(Guid elementId, TimeSources timeSource)
        {
            ReferenceData ret_val = null;
            try
            {
                var refData = GetReferenceData(elementId);
                {
                    ret_val = refData.FirstOrDefault(r => r.Flags.HasFlag(timeSource));
                }
            }
            catch (Exception ex)
            {
                ex.Log("ReferenceDataService::Failed to GetActiveReferenceData");
            }

            return ret_val;
        }

        /// <summary>
        /// Guards compound changes to the local store and time services in load, add, delete and
        /// apply.
        /// </summary>
        private Object _lock = new Object();
        /// <summary>
        /// Read by CanManageReferenceData; true until the first time/mode event says otherwise.
        /// </summary>
        private bool inHistoricalMode = true;
        public event Action<IList<ReferenceData>> ReferenceDataUpdatedEvent;
        public event Action<Guid> ReferenceDataItemUpdatedEvent;
        /// <summary>
        /// Raised on a new task so handlers never run on the caller's stack; they may run after the
        /// caller returns and in a different order from the calls.
        /// </summary>
        public void ReferenceDataUpdated(IList<ReferenceData> referenceDataList)
        {
            Task.Factory.StartNew(() =>
                {
                    if (ReferenceDataUpdatedEvent != null)
                        ReferenceDataUpdatedEvent(referenceDataList);
                });
        }

        /// <summary>
        /// Same deferred raise as ReferenceDataUpdated, carrying the element id rather than
        /// records.
        /// </summary>
        public void ReferenceDataItemUpdated(Guid referenceAssetId)
        {
            Task.Factory.StartNew(() =>
                   {
                       if (ReferenceDataItemUpdatedEvent.IsNotNull())
                           ReferenceDataItemUpdatedEvent(referenceAssetId);
                   });

        }

        public void RegisterEvents(IService serviceEvents)
        {
            throw new NotSupportedException();
        }

        public void HeartBeat()
        {
            throw new NotSupportedException();
        }


        /// <summary>
        /// Thin wrapper that always notifies listeners; SetActiveReferenceData already logs its own
        /// failures, so this catch only sees what escapes it.
        /// </summary>
        public void ApplyReferenceData(ReferenceData referenceData, TimeSources timeSource)
        {
            try
            {
                SetActiveReferenceData(referenceData, timeSource, true);
            }
            catch (Exception ex)
            {
                ex.Log("REferenceDataService::Failed to ApplyReferenceData");
            }
        }

        /// <summary>
        /// Sets the new name on the stored record and on every child of it, then writes and
        /// announces them together; refused while management is off.
        /// </summary>
        public void RenameReferenceData(ReferenceData referenceData, string newName)
        {
            try
            {
                if (referenceData.IsNotNull() && CanManageReferenceData())
                {
                    ReferenceData dataToRename = this.referenceStore.All(new ReferenceData()).FirstOrDefault(rd => rd.Id == referenceData.Id);
                    if (dataToRename.IsNotNull())
                    {
                        var toRename = new List<ReferenceData>();
                        toRename.Add(dataToRename);
                        toRename.Append(GetReferenceDataChildren(dataToRename.Id));
                        toRename.Each(rd => rd.Name = newName);
                        UpdateReferenceDataInStore(toRename);
                        ReferenceDataUpdated(toRename);
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("ReferenceDataService::Failed to RenameReferenceData");
            }
        }


        /// <summary>
        /// Brings every time service back in line with the store: a source with an active top-level
        /// record gets it reapplied, one without takes the first top-level record, and with no
        /// records at all the service is reset to MinValue time and range in RealTime mode.
        /// </summary>
        public void ForceUpdateActiveReferences()
        {
            try
            {
                IList<ReferenceData> activeRefDataList = new List<ReferenceData>();

                // Read once before the loop, so every source lacking an active record falls back
                // to the same record.
                var firstRefData = GetReferenceData(Guid.Empty).FirstOrDefault();
                timeServices.Each(ts =>
                {

                    var activeRefdata = GetActiveReferenceData(Guid.Empty, ts.TimeSourceId);
                    if (activeRefdata.IsNotNull())
                    {
                        activeRefDataList.Add(activeRefdata);
                        // notify is false so only the single combined event below fires.
                        SetActiveReferenceData(activeRefdata, ts.TimeSourceId, false);
                    }
                    else if (firstRefData.IsNotNull())
                    {

                        SetActiveReferenceData(firstRefData, ts.TimeSourceId, false);
                    }
                    else
                    {
                        ts.SetTimeAndMode(DateTime.MinValue, Normevex.Core.Client.Helpers.Range<DateTime>.Create(DateTime.MinValue, DateTime.MinValue),
                                          TimeSeriesMode.RealTime);
                    }
                });

                // Only records that were already active are announced; fallback assignments made
                // on this call are not in the list.
                this.ReferenceDataUpdated(activeRefDataList.Distinct().ToList());
            }
            catch (Exception ex)
            {
                ex.Log("ReferenceDataService::Failed to ForceUpdateActiveReferences");
            }
        }

        /// <summary>
        /// Wraps the provider delete in an unstarted task and queues it; the ids are taken from the
        /// list only when the consumer runs the task.
        /// </summary>
        private void ProviderDeleteReferenceData(IList<ReferenceData> refDataList)
        {
            Task work =
                new Task(() =>
                             {
                                 try
                                 {
                                     this.referenceDataProvider.DeleteReferenceData(refDataList.ToList()
                                                                                .ConvertAll(rd => rd.Id));
                                 }
                                 catch (Exception ex)
                                 {
                                     ex.Log("Reference provider Dataq Work Failed");
                                 }

                             });
            // The string slot of the tuple is left empty; DoReferenceProviderDataWork reads only
            // the task.
            this.work_queue.Add(new Tuple<Task, String>(work, ""));
        }
        /// <summary>
        /// Queues an update of the given records; the provider sees their field values as they are
        /// when the task runs.
        /// </summary>
        private void ProviderUpdateReferenceData(IList<ReferenceData> refDataList)
        {
            Task work =
                new Task(() =>
                             {
                                 try
                                 {
                                     this.referenceDataProvider.UpdateReferenceData(refDataList);
                                 }
                                 catch (Exception ex)
                                 {
                                     ex.Log("Reference provider Dataq Work Failed");
                                 }
                             });
            this.work_queue.Add(new Tuple<Task, String>(work, ""));
        }
        /// <summary>
        /// Queues children to be added under the given parent, for use by CheckChildReferenceData
        /// and SetManualReferenceData.
        /// </summary>
        private void ProviderAddChildReferenceData(ReferenceData parentRefData, IList<ReferenceData> childRefDataList)
        {
            Task work =
                new Task(() =>
                             {
                                 try
                                 {
                                     this.referenceDataProvider.AddReferenceDataChild(parentRefData, childRefDataList);
                                 }
                                 catch (Exception ex)
                                 {
                                     ex.Log("Reference provider Dataq Work Failed");
                                 }
                             });
            this.work_queue.Add(new Tuple<Task, String>(work, ""));
        }
        /// <summary>
        /// Queues top-level records to be added.
        /// </summary>
        private void ProviderAddReferenceData(IList<ReferenceData> refDataList)
        {
            Task work =
                new Task(() =>
                             {
                                 try
                                 {
                                     this.referenceDataProvider.AddReferenceData(refDataList);
                                 }
                                 catch (Exception ex)
                                 {
                                     ex.Log("Reference provider Dataq Work Failed");
                                 }
                             });
            this.work_queue.Add(new Tuple<Task, String>(work, ""));

        }

        /// <summary>
        /// Runs on the task started in Start and blocks waiting for work, taking tasks in the order
        /// they were queued.
        /// </summary>
        private void DoReferenceProviderDataWork()
        {
            foreach (var co in this.work_queue.GetConsumingEnumerable())
            {
                // Each queued body catches and logs its own exceptions, so a failed provider call
                // does not end this loop.
                co.Item1.RunSynchronously();
            }

        }
        /// <summary>
        /// The provider delete is queued before the local delete, but the local store changes at
        /// once while the provider write happens later.
        /// </summary>
        private void DeleteReferenceDataFromStore(IList<ReferenceData> refDataList)
        {
            ProviderDeleteReferenceData(refDataList);
            referenceStore.DeleteMany(refDataList);

        }

        /// <summary>
        /// parent selects a child add versus a top-level add on the provider; syncWithProvider
        /// false updates only the local store, as used when loading from the provider.
        /// </summary>
        private void AddReferenceDataToStore(IList<ReferenceData> refDataList, ReferenceData parent, bool syncWithProvider)
        {
            if (syncWithProvider)
            {
                if (parent.IsNotNull())
                {
                    ProviderAddChildReferenceData(parent, refDataList);
                }
                else
                {

                    ProviderAddReferenceData(refDataList);
                }
            }
            referenceStore.AddMany(refDataList);
            // Every call announces the added records, including the initial load.
            ReferenceDataUpdated(refDataList);
        }
        /// <summary>
        /// Same pattern as the delete: queue the provider write, then change the local store right
        /// away.
        /// </summary>
        private void UpdateReferenceDataInStore(IList<ReferenceData> refDataList)
        {
            ProviderUpdateReferenceData(refDataList);
            referenceStore.UpdateMany(refDataList);


        }

        public void AnnotateReferenceData(ReferenceData originalRefData, string annotation)
        {
            throw new NotSupportedException();
        }



        /// <summary>
        /// Walks up from id through provider parents until it reaches an element listed as
        /// Equipment, or LogicalEquipment when no Equipment exists, and returns that element; null
        /// for Guid.Empty, an unknown element, or no equipment ancestor.
        /// </summary>
        public static Location FindAsset(Guid id, IProvider provider)
        {
            Location assetToFind = null;
            try
            {
                // Collects every element of the equipment type from the root; each recursive step
                // queries this list again.
                var equipTypeIds = provider.GetElements(Guid.Empty, NormevexAFElementType.Equipment).ToList().ConvertAll(el => el.AssetId);

                if (equipTypeIds.Count == 0)
                    equipTypeIds = provider.GetElements(Guid.Empty, NormevexAFElementType.LogicalEquipment).ToList().ConvertAll(el => el.AssetId);

                var element = provider.GetElement(id);


                // The empty-id check also ends the recursion once GetParent returns Guid.Empty
                // above the top element.
                if (element.IsNotNull() && id != Guid.Empty)
                {
                    if (equipTypeIds.Contains(element.AssetId))
                    {
                        assetToFind = provider.GetElement(element.AssetId);
                    }
                    else
                    {
                        var parent = provider.GetParent(element.AssetId);
                        // Example: for a sensor under a channel under a machine, two recursive
                        // calls reach the machine, which is in the equipment list and is returned.
                        assetToFind = FindAsset(parent, provider);
                    }

                }
            }
            catch (Exception ex)
            {
                ex.Log("ReferenceDataService::Failed to FindAsset");
            }

            return assetToFind;
        }

        /// <summary>
        /// Callers wrap an edit in a using block; disposing the returned object runs
        /// EndEditingReference for the same id.
        /// </summary>
        public IDisposable BeginEditingReference(Guid reference)
        {
            return new EditReference(reference , this);
        }

        /// <summary>
        /// Reconciles the edited record's children with the live User time service; only takes
        /// effect when that record still carries the User flag.
        /// </summary>
        public void EndEditingReference(Guid reference)
        {
            var refData = this.referenceStore.All(new ReferenceData()).FirstOrDefault(rd => rd.Id == reference);
            CheckChildReferenceData(refData);
        }


        /// <summary>
        /// Holds the reference id and owning service so Dispose can run the end-of-edit
        /// reconciliation exactly where the using block closes.
        /// </summary>
        class EditReference : IDisposable
        {
            private ReferenceDataService service;
            private Guid reference = Guid.Empty;

            public EditReference(Guid reference, ReferenceDataService service)
            {
                this.service = service;
                this.reference = reference;
            }
            public void Dispose()
            {
                service.EndEditingReference(reference);
            }
        }
    }

}
