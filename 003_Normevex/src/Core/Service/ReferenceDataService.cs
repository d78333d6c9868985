/*
 * Keeps reference data records in a local store and copies changes to a reference data provider
 * through a background work queue. Records come in two levels: top-level records, whose ParentId
 * is Guid.Empty, and per-asset child records that point at a parent's Id. The time-source flags on
 * a top-level record decide which time service it drives. UI commands registered in the
 * constructor check the point selection, provider edit rights and historical mode, then call the
 * apply, add, edit and delete methods. Those methods change the store through the *Store helpers,
 * which queue the provider call and then update the store at once. Provider work only runs after
 * Start launches the loop that drains the queue, and listeners are told of changes through events
 * raised on thread-pool tasks.
 */
using Normevex.Core.Client;
using Normevex.Core.Client.Display;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Normevex.Core.Service
{
    /// <summary>
    /// Shared state is the store, the selected-asset list and the historical-mode flag. UI command
    /// handlers, the time-mode event and the provider load event all touch it. Bulk loads, flag
    /// changes and deletes take _lock, but store reads do not.
    /// </summary>
    public class ReferenceDataService : BaseClientServiceEvents, IReferenceDataService, IEditReferenceData, IClientService, IReferenceDataServiceEvents, IClientEvents
    {

        private IProvider provider;
        /// <summary>
        /// One time service per time source, matched by TimeSourceId against the flags on a record.
        /// SetCustomTimesForReferenceData, UpdateTimeService and ForceUpdateActiveReferences all
        /// walk this list.
        /// </summary>
        private IList<ITimeService> timeServices;
        /// <summary>
        /// Gives the current time of the selected asset when a new record is made in
        /// AddNewReferenceData; when it is null, the add command does nothing.
        /// </summary>
        private ITimeService userTimeService;
        /// <summary>
        /// Subscribed in Start so that changes between Running and other modes turn reference
        /// editing off and on.
        /// </summary>
        private ITimeServiceEvents userTimeServiceEvents;
        /// <summary>
        /// Holds every ReferenceData record. Queries use All&lt;ReferenceData&gt;(new
        /// ReferenceData()) and then filter on ParentId and AssetId in memory.
        /// </summary>
        private IStore referenceStore;

        private IReferenceDataProvider referenceDataProvider;
        private IReferenceDataProviderEvents referenceDataProviderEvents;

        /// <summary>
        /// FIFO queue of unstarted provider tasks, each paired with a label that is string.Empty at
        /// every call site here. The Provider* methods fill it and DoReferenceProviderDataWork
        /// empties it.
        /// </summary>
        private BlockingCollection<Tuple<Task, string>> work_queue = new BlockingCollection<Tuple<Task, string>>();
        /// <summary>
        /// Starts as true, so management commands are enabled before the first time-mode event
        /// arrives. It becomes false when the user time service enters Running mode.
        /// </summary>
        private bool inHistoricalMode = true;
        /// <summary>
        /// Taken around store resets, bulk adds, deletes and flag rewrites. Because C# lock is
        /// re-entrant, ForceUpdateActiveReferences can reach SetActiveReferenceData from code that
        /// already holds it.
        /// </summary>
        private object _lock = new object();

        /// <summary>
        /// creates an instance of this class
        /// </summary>
        /// <param name="provider"></param>
        /// <param name="userTimeService"></param>
        /// <param name="userTimeServiceEvents"></param>
        public ReferenceDataService(IProvider provider, IEnumerable<ITimeService> referenceTimeServices, ITimeService userTimeService, ITimeServiceEvents userTimeServiceEvents, IReferenceDataProvider referenceDataProvider, IReferenceDataProviderEvents referenceDataProviderEvents, IStore referenceStore)
        {
            this.referenceDataProvider = referenceDataProvider;
            this.referenceDataProviderEvents = referenceDataProviderEvents;
            this.provider = provider;
            // A null collection becomes an empty list, so every loop and FirstOrDefault over
            // timeServices is safe to run without a null check.
            this.timeServices = referenceTimeServices.IsNotNull() ? referenceTimeServices.ToList() : new List<ITimeService>();
            this.userTimeService = userTimeService;
            this.userTimeServiceEvents = userTimeServiceEvents;
            this.referenceStore = referenceStore;

            // SetReference has no CanExecute and no selection check. Its only guard is
            // CanManageReferenceData inside SetActiveReferenceData, which silently ignores the
            // command while in Running mode.
            Client.UI.AddApplicationCommandBinding(DisplayCommands.SetReference,
           (ownerId, data) =>
           {
               // The `as` cast gives null for any payload that is not a ReferenceData, and the
               // command then does nothing.
               var reference = data as ReferenceData;
               if (reference.IsNotNull())
               {
                   SetActiveReferenceData(reference, TimeSources.EditReferenceData, true);
               }
           });

            Client.UI.AddApplicationCommandBinding(DisplayCommands.AddReference,
                (ownerId, loc) =>
                {
                    // SupplyUserDirectives refreshes assetList and passes only when exactly one
                    // asset is selected, so FirstOrDefault below takes that single asset.
                    bool userDirectiveResult = SupplyUserDirectives();
                    if (userDirectiveResult)
                    {
                        var context = assetList.FirstOrDefault();
                        if (context.IsNotNull())
                        {
                            // Flags take their default of 0, so the new record drives no time
                            // source until one of the Set*Reference or EditReference commands
                            // applies it.
                            AddNewReferenceData(context); ;
                        }
                    }
                }, (id, t, args) =>
                {
                    args.CanExecute = CanManageReferenceData();
                });

            Client.UI.AddApplicationCommandBinding(DisplayCommands.RenameReference,
                (ownerId, editRefDataName) =>
                {
                    // The record to rename is the first stored record of any level that carries
                    // the EditReferenceData flag. The command payload is turned into the new name
                    // with ToString.
                    ReferenceData referenceDataRecord = referenceStore.All<ReferenceData>(new ReferenceData()).FirstOrDefault(rd => rd.Flags.HasFlag(TimeSources.EditReferenceData));
                    if (referenceDataRecord.IsNotNull() && editRefDataName.IsNotNull())
                    {
                        RenameReferenceData(referenceDataRecord, editRefDataName.ToString());
                    }
                });

            // The four Set*Reference commands differ only in the time source passed to
            // ApplyReferenceData. CanExecute follows historical mode, so the commands are disabled
            // while the user time service is Running.
            Client.UI.AddApplicationCommandBinding(DisplayCommands.SetSlowRollReference,
            (id, refData) =>
            {
                bool userDirectiveResult = SupplyUserDirectives();
                if (userDirectiveResult)
                {
                    // A payload that is not a ReferenceData gives null here, and
                    // SetActiveReferenceData then returns without changing anything.
                    var refDataRec = refData as ReferenceData;
                    ApplyReferenceData(refDataRec, TimeSources.SlowRoll);
                }
            }, (id, t, args) =>
            {
                args.CanExecute = CanManageReferenceData();
            });

            Client.UI.AddApplicationCommandBinding(DisplayCommands.SetWaveformReference,
            (id, refData) =>
            {
                bool userDirectiveResult = SupplyUserDirectives();
                if (userDirectiveResult)
                {
                    var refDataRec = refData as ReferenceData;
                    ApplyReferenceData(refDataRec, TimeSources.ReferenceData);
                }
            }, (id, t, args) =>
            {
                args.CanExecute = CanManageReferenceData();
            });

            Client.UI.AddApplicationCommandBinding(DisplayCommands.SetGapReference,
            (id, refData) =>
            {
                bool userDirectiveResult = SupplyUserDirectives();
                if (userDirectiveResult)
                {
                    var refDataRec = refData as ReferenceData;
                    ApplyReferenceData(refDataRec, TimeSources.GapReference);

                }
            }, (id, t, args) =>
            {
                args.CanExecute = CanManageReferenceData();
            });

            Client.UI.AddApplicationCommandBinding(DisplayCommands.SetInstantaneousOverlay,
            (id, refData) =>
            {
                bool userDirectiveResult = SupplyUserDirectives();
                if (userDirectiveResult)
                {
                    var refDataRec = refData as ReferenceData;
                    ApplyReferenceData(refDataRec, TimeSources.IsInstantaneousOverlay);
                }
            }, (id, t, args) =>
            {
                args.CanExecute = CanManageReferenceData();
            });

            Client.UI.AddApplicationCommandBinding(DisplayCommands.EditReference,
            (id, refData) =>
            {
                bool userDirectiveResult = SupplyUserDirectives();
                if (userDirectiveResult)
                {
                    var refDataRec = refData as ReferenceData;
                    // An empty asset id makes GetReferenceData search all top-level records, so
                    // this finds the record currently being edited before the flag moves to
                    // refDataRec.
                    var activeRefData = GetActiveReferenceData(Guid<IAsset>.Empty, TimeSources.EditReferenceData);

                    // The captured record is still the active edit record at this point, so
                    // CheckChildReferenceData saves per-channel timestamp changes from the edit
                    // time service. This must happen before SetActiveReferenceData clears that
                    // service's custom times.
                    CheckChildReferenceData(activeRefData);
                    ApplyReferenceData(refDataRec, TimeSources.EditReferenceData); // need to pass the root reference BEFORE applying reference -> so we can find asset that was rebased...
                    // The editor is opened only after the edit flag and the time services have
                    // been switched, so it opens on refDataRec as the active record.
                    Client.UI.RaiseCommandHandlers(DisplayCommands.OpenEditReference, refDataRec);
                }
            }, (id, t, args) =>
            {
                args.CanExecute = CanManageReferenceData();
            });

            Client.UI.AddApplicationCommandBinding(DisplayCommands.DeleteReference,
            (id, refData) =>
            {
                bool userDirectiveResult = SupplyUserDirectives();
                if (userDirectiveResult)
                {
                    var refDataRec = refData as ReferenceData;
                    // DeleteReferenceData removes only the record passed in, from both the store
                    // and the provider, and ignores it while in Running mode.
                    DeleteReferenceData(refDataRec);
                }
            }, (id, t, args) =>
            {
                args.CanExecute = CanManageReferenceData();
            });

            // This command skips the selection and permission checks. It reads the asset id,
            // manual value and unit from the payload record and passes them to
            // SetManualReferenceData.
            Client.UI.AddApplicationCommandBinding(DisplayCommands.SetManualReferenceData,
            (id, refData) =>
            {
                var refDataRec = refData as ReferenceData;
                SetManualReferenceData(refDataRec.AssetId, refDataRec.ManualReferenceValue, refDataRec.UnitId);
            });

            Client.UI.AddApplicationCommandBinding(DisplayCommands.RevertManualReferenceData,
            (id, refDataId) =>
            {
                // The payload must be a boxed Guid; the unboxing cast throws for any other type.
                Guid<IAsset> refDataAssetId = new Guid<IAsset>((Guid)refDataId);
                RevertManualReferenceData(refDataAssetId, TimeSources.EditReferenceData);
            });
        }

        #region Public Reference Data Editing
        /// <summary>
        /// stores the user list of location context usually
        /// the current handle diagram display that the user is on
        /// </summary>
        private IList<Location> assetList = new List<Location>();
        /// <summary>
        /// helper method to update context that is used to enable reference data commands
        /// relies on the diagram and point selections
        /// </summary>
        private void UpdateContext()
        {
            // Builds the selected-asset list from the Locations store and the current point
            // selection. SupplyUserDirectives and ForceUpdateActiveReferences depend on it being
            // fresh.
            assetList = BaseEventService.FindAssetsForSelectedPoints(Client.Helpers.All.AllStores[Normevex.Core.Interfaces.Stores.Locations], provider);
        }
        /// <summary>
        /// método que provê algumas diretivas básicas sobre o contexto de uso do próprio
        /// como por exemplo se há algum diagrama carregado e pelo menos um ponto selecionado
        /// também verificamos se a conexão com o cms suporta o uso, etc...
        /// </summary>
        private bool SupplyUserDirectives()
        {
            // Three checks run in order: at least one asset is selected, the provider allows
            // editing, and no more than one asset is selected. The first failing check shows its
            // translated message and makes the method return false.
            bool result = true;
            UpdateContext();
            if (!assetList.Any())
            {
                MessageBox.Show("AssetSelectionRequiredDialogMessage".Translate(), "ReferencesDisabledDialogTitle".Translate());
                result = false;
            }
            else
            {
                if (!referenceDataProvider.CanEdit())
                {
                    MessageBox.Show("PermissionsMaybeRequiredDialogMessage".Translate(), "ReferencesDisabledDialogTitle".Translate());
                    result = false;
                }
                else
                {
                    if (assetList.Count > 1)
                    {
                        // For two selected assets the builder holds a blank line and then each
                        // asset's NameAndPath on its own line. That text is passed as the single
                        // format argument of the translated message.
                        StringBuilder msg = new StringBuilder();
                        msg.AppendLine();
                        assetList.Each(ass => msg.AppendLine(ass.NameAndPath));
                        string dialogMessage = string.Format("MultipleAssetSelectionForRefDataDialogMessage".Translate(), msg.ToString());
                        MessageBox.Show(dialogMessage, "ReferencesDisabledDialogTitle".Translate());
                        result = false;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// método qye cria uma entidade de dados de referência e atribui um timestamp no contexto selecionados
        /// </summary>
        /// <param name="context"></param>
        private void AddNewReferenceData(Location context, int flags = 0)
        {
            // Resolves the context through FindAsset to a diagram (or root) element, then reads
            // that element's time and range from the user time service. Any exception is logged
            // and nothing is created.
            try
            {
                if (userTimeService.IsNotNull())
                {
                    Location asset = FindAsset(context.AssetId, provider);
                    if (asset.IsNotNull())
                    {
                        // GetTime returns the timestamp, the range and the mode; the mode is
                        // dropped because a new record stores only the time and the range.
                        Tuple<DateTime, Range<DateTime>, TimeSeriesMode> t = userTimeService.GetTime(new CacheId(asset.AssetId, Guid.Empty));
                        CreateReferenceData(asset.AssetId, Tuple.Create(t.Item1, t.Item2), flags);
                    }
                }
            }
            catch (Exception ex)
            {
                CoreExtensions.Log(ex, "ReferenceDataService::Failed to AddNewReference");
            }
        }

        /// <summary>
        /// método que ajusta os TimeServices específicos de referência
        /// </summary>
        /// <param name="refData"></param>
        private void SetCustomTimesForReferenceData(ReferenceData refData)
        {
            // For each time service whose source flag is set on refData, this clears the service's
            // custom times and re-seeds them from refData's children. With flags
            // SlowRoll|GapReference, both of those services are cleared and seeded.
            try
            {
                foreach (ITimeService timeService in timeServices)
                {
                    if (refData.Flags.HasFlag(timeService.TimeSourceId))
                    {
                        timeService.ClearCustomTimes();

                        // Ajusta o timestamp dos TimeServices de referência
                        IList<ReferenceData> referenceDataDescendants = GetReferenceDataChildren(refData.Id);
                        foreach (ReferenceData descendant in referenceDataDescendants)
                        {
                            // IMPORTANT: we do not need TimeService for manual ReferenceData records
                            if (!(descendant.IsManual))
                            {
                                // Each measurement under the child's asset gets the child's
                                // timestamp and range in Historical mode, keyed by the measurement
                                // id with an empty second id.
                                var timeServiceChildren = provider.GetElements(descendant.AssetId, NormevexAFElementType.Measurement).ToList();
                                foreach (var channel in timeServiceChildren)
                                {
                                    timeService.SetTime(new CacheId(channel.AssetId, Guid.Empty), descendant.DynamicTimestamp, Range<DateTime>.Create(descendant.TimeRangeStart, descendant.TimeRangeEnd), TimeSeriesMode.Historical);
                                    
                                    // Both attributes are read at the provider's current server
                                    // time. A primary measurement with a "Speed Reference ID" gets
                                    // a second custom time keyed by that id, marked HasSpeed and
                                    // tied back to the channel, so speed data uses the same
                                    // reference time.
                                    var isPrimary = provider.GetAttributeValue(channel.AssetId, "Is Primary", provider.GetServerTime(), null, false, null);
                                    if (isPrimary.IsNotNull() && (bool)isPrimary)
                                    {
                                        var speedReferenceSource = provider.GetAttributeValue(channel.AssetId, "Speed Reference ID", provider.GetServerTime(), null, false, null);
                                        if (speedReferenceSource.IsNotNull() && !speedReferenceSource.Equals(Guid.Empty))
                                        {
                                            var cachedId = new CacheId((Guid)speedReferenceSource, DataReference.HasSpeed) { AssociatedId = channel.AssetId };
                                            timeService.SetTime(cachedId, descendant.DynamicTimestamp, Range<DateTime>.Create(descendant.TimeRangeStart, descendant.TimeRangeEnd), TimeSeriesMode.Historical);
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
                CoreExtensions.Log(ex, "ReferenceDataService::Failed to SetCustomTimesForReferenceData");
            }
        }
        #endregion


        #region IClientService Implementation

        public void Start()
        {
            // Starts the consumer loop for work_queue before subscribing to events. Provider tasks
            // queued before this point wait in the queue until the loop starts.
            Task.Factory.StartAction(DoReferenceProviderDataWork, "ReferenceDataService");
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
        /// Running mode turns management off and, only when the mode actually changed, re-checks
        /// command states and closes any open edit view. Any other mode turns management back on
        /// and re-checks command states when the mode changed.
        /// </summary>
        private void userTimeServiceEvents_TimeOrModeChangedEvent(TimeSources timeSourceId, DateTime wasTime, DateTime isTime, Range<DateTime> wasTimeRange, Range<DateTime> isTimeRange, TimeSeriesMode wasMode, TimeSeriesMode isMode)
        {
            try
            {
                if (isMode == TimeSeriesMode.Running)
                {
                    inHistoricalMode = false; // disable
                    if (wasMode != isMode)
                    {
                        // avoid overhead of re-query suggested if no mode change
                        Client.UI.Update(() =>
                        {
                            // Run through Client.UI.Update, because WPF re-evaluates the
                            // CanExecute delegates, which read CanManageReferenceData, when
                            // requery is raised.
                            CommandManager.InvalidateRequerySuggested();
                        });

                        // An open reference editor is closed when live data starts, because
                        // CanManageReferenceData now returns false.
                        Client.UI.RaiseCommandHandlers(DisplayCommands.CloseEditReference, null);
                    }

                }
                else if (isMode != TimeSeriesMode.Running)
                {
                    if (wasMode != isMode)
                    {
                        // avoid overhead of re-query suggested if no mode change
                        Client.UI.Update(() =>
                        {
                            CommandManager.InvalidateRequerySuggested();
                        });
                    }
                    inHistoricalMode = true; // enbale
                }
            }
            catch (Exception ex)
            {
                CoreExtensions.Log(ex, "Failed to handle time or mode change");
            }
        }

        #endregion


        /// <summary>
        /// Compare all child reference to corresponding active measurement timestamp.
        /// If child reference data == active timestamp of measurement, nothing to do.
        /// If child reference data != active measurement, active measurement != Datetime.MinValue, create new reference data child
        /// If child reference data != active measurement, active measurement == Datetime.MinValue, delete data from map
        /// </summary>
        /// <param name="activeRefData"></param>
        private void CheckChildReferenceData(ReferenceData activeRefData)
        {
            // For each Point channel under the active edit record's asset, this compares the edit
            // time service's time for the channel's primary measurement with the parent timestamp.
            // A missing child with a different time is added; an existing child is deleted when
            // the time matches the parent or equals MinValue; otherwise its timestamp is updated.
            // Example: parent at 10:00 and primary at 10:05 with no child gives a new child at
            // 10:05; moving the primary back to 10:00 later deletes that child.
            IList<ReferenceData> referenceDataListToUpdate = new List<ReferenceData>();
            IList<ReferenceData> referenceDataListToDelete = new List<ReferenceData>();
            IList<ReferenceData> referenceDataListToAdd = new List<ReferenceData>();

            // Work is done only when the argument has the same Id as the record that now carries
            // the EditReferenceData flag; any other record, or null, leaves the store unchanged.
            ReferenceData currentActiveRefData = GetActiveReferenceData(Guid<IAsset>.Empty, TimeSources.EditReferenceData);
            if (activeRefData.IsNotNull() && currentActiveRefData.IsNotNull() && activeRefData.Id == currentActiveRefData.Id)
            {
                IList<Location> childrenPoints = provider.GetElements(activeRefData.AssetId, NormevexAFElementType.Point);
                foreach (Location channel in childrenPoints)
                {
                    IList<Location> channelComponents = provider.GetElements(channel.AssetId, NormevexAFElementType.Measurement);
                    // The primary component is the first measurement whose "Is Primary" attribute
                    // is true; a missing attribute counts as false. A channel with no primary
                    // measurement is skipped.
                    Location primaryComponent = channelComponents.FirstOrDefault(locObj =>
                    {
                        Location loc = locObj;
                        bool result = false;
                        if (loc.IsNotNull() && loc.AssetType == NormevexAFElementType.Measurement)
                        {
                            object isPrimary = provider.GetAttributeValue(loc.AssetId, "Is Primary", provider.GetServerTime(), null, false, null);
                            if (isPrimary.IsNotNull())
                            {
                                result = (bool)isPrimary;
                            }
                        }
                        return result;
                    });
                    if (primaryComponent.IsNotNull())
                    {
                        // if FFT is not active on the channel, we end up with changing the service... during edit..
                        var timeService = timeServices.FirstOrDefault(ts => ts.TimeSourceId == TimeSources.EditReferenceData);
                        if (timeService.IsNotNull())
                        {
                            // The store is not changed until after the loop, so every channel
                            // reads the same set of children. Children are matched by the
                            // channel's AssetId, not by the measurement's id.
                            IList<ReferenceData> childRefDataList = GetReferenceDataChildren(activeRefData.Id);
                            ReferenceData childRefData = childRefDataList.FirstOrDefault(refData => refData.AssetId == channel.AssetId);
                            Tuple<DateTime, Range<DateTime>, TimeSeriesMode> assetTimeServiceData = timeService.GetTime(new CacheId(primaryComponent.AssetId, Guid.Empty));
                            DateTime refDataTimestamp = activeRefData.DynamicTimestamp;
                            // Converted to UTC because stored timestamps are created in UTC by
                            // CreateReferenceData, and DateTime equality compares ticks only.
                            DateTime activeTimeServiceTimestamp = assetTimeServiceData.Item1.ToUniversalTime();
                            // With no child and equal times there is nothing to store, because the
                            // channel already follows the parent.
                            if (childRefData.IsNull() && activeTimeServiceTimestamp != refDataTimestamp)
                            {
                                // create new reference data
                                ReferenceData refData = new ReferenceData()
                                {
                                    Id = Guid.NewGuid(),
                                    AssetId = channel.AssetId,
                                    ParentId = activeRefData.Id,
                                    DynamicTimestamp = activeTimeServiceTimestamp,
                                    TimeRangeStart = activeRefData.TimeRangeStart,
                                    TimeRangeEnd = activeRefData.TimeRangeEnd,
                                };
                                referenceDataListToAdd.Add(refData);
                            }
                            else if (childRefData.IsNotNull())
                            {
                                // A child equal to the parent is redundant. A MinValue time means
                                // the service holds no time for that measurement, so the override
                                // is dropped.
                                if (activeTimeServiceTimestamp == refDataTimestamp || activeTimeServiceTimestamp == DateTime.MinValue.ToUniversalTime())
                                {
                                    referenceDataListToDelete.Add(childRefData);
                                }
                                else if (childRefData.IsNotNull() && activeTimeServiceTimestamp != refDataTimestamp && childRefData.DynamicTimestamp != activeTimeServiceTimestamp)
                                {
                                    childRefData.DynamicTimestamp = activeTimeServiceTimestamp;
                                    referenceDataListToUpdate.Add(childRefData);
                                }

                            }
                        }
                    }
                }
                // Save ReferenceData
                AddReferenceDataToStore(referenceDataListToAdd, activeRefData, true);
                // Adds are sent to the provider as children of activeRefData, then updates, then
                // deletes. The queue runs these provider calls in that order. Each helper is
                // called even when its list is empty.
                UpdateReferenceDataInStore(referenceDataListToUpdate);
                DeleteReferenceDataFromStore(referenceDataListToDelete);
            }
        }

        /// <summary>
        /// The provider's loaded set replaces the whole store under the lock and is not written
        /// back, because syncWithProvider is false. ForceUpdateActiveReferences then re-applies the
        /// active records to the time services.
        /// </summary>
        private void HandleReferencesLoaded(IList<ReferenceData> refData)
        {
            try
            {
                lock (_lock)
                {
                    referenceStore.InitializeToEmptyStore();
                    AddReferenceDataToStore(refData, null, false);
                }
                ForceUpdateActiveReferences();
            }
            catch (Exception ex)
            {
                CoreExtensions.Log(ex, "Failed to get reference data");
            }
        }

        /// <summary>
        /// returns true for when user can manage reference data
        /// </summary>
        /// <returns></returns>
        public bool CanManageReferenceData()
        {
            // Reads only the historical-mode flag; the try/catch keeps the result true if that
            // read ever throws.
            bool result = true;
            try
            {
                result = inHistoricalMode;
            }
            catch (Exception ex)
            {
                CoreExtensions.Log(ex, "ReferenceDataService::Failed to CanManageReferenceData");
            }
            return result;
        }

        /// <summary>
        /// returns true when reference data is applied to store
        /// </summary>
        /// <param name="elementId"></param>
        /// <param name="timeSource"></param>
        /// <returns></returns>
        public bool IsReferenceDataApplied(in Guid<IAsset> elementId, TimeSources timeSource)
        {
            // Resolves elementId to its diagram ancestor (an empty id means all top-level records)
            // and reports whether any of those records carries the flag.
            bool result = false;
            try
            {
                var list = GetReferenceData(elementId);
                result = list.Any(r => r.Flags.HasFlag(timeSource));
            }
            catch (Exception ex)
            {
                CoreExtensions.Log(ex, "ReferenceDataService::Failed to IsReferenceDataApplied");
            }
            return result;
        }

        /// <summary>
        /// allows overriding computed reference data with user inputted value
        /// </summary>
        /// <param name="elementId"></param>
        public void SetManualReferenceData(in Guid<IAsset> elementId, double value, Guid unitId)
        {
            try
            {
                // The parent is the active edit record for the element's diagram ancestor. The
                // child is looked up by the exact elementId, so a manual value is stored per
                // element.
                ReferenceData referenceData = GetActiveReferenceData(elementId, TimeSources.EditReferenceData);
                if (referenceData.IsNotNull())
                {
                    IList<ReferenceData> childRefDataList = GetReferenceDataChildren(referenceData.Id);
                    // Copied because `in` parameters cannot be used inside a lambda.
                    var elementAssetId = elementId;
                    ReferenceData childRefData = childRefDataList.FirstOrDefault(r => r.AssetId == elementAssetId);

                    if (childRefData.IsNotNull())
                    {
                        #region Update Manual Reference Data
                        // Kept as a float, so the comparison below is also in float. A new double
                        // of 1.00000001 converts to 1.0f and does not count as a change from a
                        // stored 1.0.
                        var fValue = Convert.ToSingle(value);

                        // The update is written only when the child was not manual yet, or its
                        // value or unit differs, so setting the same value twice causes no
                        // provider write.
                        if (!childRefData.IsManual || childRefData.ManualReferenceValue != fValue || childRefData.UnitId != unitId)
                        {
                            // changed Manual Reference to true
                            childRefData.IsManual = true;

                            // changed value manually - overriding, do not use lookup
                            childRefData.ManualReferenceValue = fValue;
                            childRefData.UnitId = unitId;

                            UpdateReferenceDataInStore(new List<ReferenceData> { childRefData });
                        }
                        #endregion
                    }
                    else
                    {
                        //创建新的Manual Refserence Data
                        childRefData = new ReferenceData
                        {
                            Id = Guid.NewGuid(),
                            EventFrameId = Guid.NewGuid(),
                            AssetId = elementId,
                            IsManual = true,
                            ManualReferenceValue = Convert.ToSingle(value),
                            UnitId = unitId,
                            ParentId = referenceData.Id,
                            DynamicTimestamp = referenceData.DynamicTimestamp,
                            TimeRangeStart = referenceData.TimeRangeStart,
                            TimeRangeEnd = referenceData.TimeRangeEnd
                        };
                        // A new manual child gets fresh Id and EventFrameId values and copies the
                        // parent's timestamp and range. It is sent to the provider as a child of
                        // the parent.
                        AddReferenceDataToStore(new List<ReferenceData> { childRefData }, referenceData, true);
                    }

                    // Raise client event
                    ReferenceDataUpdated(new List<ReferenceData> { childRefData });
                    // Both events are raised on thread-pool tasks, so they may arrive after this
                    // method returns and in any order.
                    ReferenceDataItemUpdated(elementId);
                }
            }
            catch (Exception ex)
            {
                CoreExtensions.Log(ex, "Failed to SetManualReferenceData");
            }
        }

        /// <summary>
        /// allows reverting a manual reference edit
        /// </summary>
        /// <param name="elementId"></param>
        /// <param name="timeSource"></param>
        public void RevertManualReferenceData(in Guid<IAsset> elementId, TimeSources timeSource)
        {
            try
            {
                // Reverting deletes the element's child record from the store and the provider, so
                // the element falls back to the parent's timestamp. The item event fires even when
                // there was no child.
                var refData = GetActiveReferenceData(elementId, timeSource);
                if (refData.IsNotNull())
                {
                    IList<ReferenceData> childRefDataList = GetReferenceDataChildren(refData.Id);
                    var elementAssetId = elementId;
                    ReferenceData childRefData = childRefDataList.FirstOrDefault(r => r.AssetId == elementAssetId);
                    if (childRefData.IsNotNull())
                    {
                        RemoveReferenceFromMap(childRefData);
                    }

                    ReferenceDataItemUpdated(elementId);
                }
            }
            catch (Exception ex)
            {
                CoreExtensions.Log(ex, "Failed to RevertManualReferenceData");
            }
        }

        /// <summary>
        /// returns true if manual reference data is set to true
        /// </summary>
        /// <param name="elementId"></param>
        /// <param name="timeSource"></param>
        /// <returns></returns>
        public bool IsManualReferenceData(in Guid<IAsset> elementId, TimeSources timeSource)
        {
            // Returns false when the element has no active parent for the time source or no child
            // under it; otherwise it returns the child's IsManual value.
            bool result = false;
            try
            {
                ReferenceData referenceData = GetActiveReferenceData(elementId, timeSource);
                if (referenceData.IsNotNull())
                {
                    IList<ReferenceData> childRefDataList = GetReferenceDataChildren(referenceData.Id);
                    var elementAssetId = elementId;
                    ReferenceData childRefData = childRefDataList.FirstOrDefault(r => r.AssetId == elementAssetId);
                    if (childRefData.IsNotNull())
                    {
                        result = childRefData.IsManual;
                    }
                }
            }
            catch (Exception ex)
            {
                CoreExtensions.Log(ex, "Failed to IsManualReferenceData");
            }
            return result;
        }

        /// <summary>
        /// method to apply reference modes set by the client
        /// </summary>
        /// <param name="refData"></param>
        /// <param name="timeSource"></param>
        /// <param name="notify"></param>
        private void SetActiveReferenceData(ReferenceData refData, TimeSources timeSource, bool notify)
        {
            // Makes refData the only top-level record for its resolved asset that carries
            // timeSource. Example: asset records A (SlowRoll) and B; applying B for SlowRoll
            // clears the flag on A, sets it on B and sends both in one provider update. The time
            // services are then seeded from B.
            try
            {
                if (refData.IsNotNull() && CanManageReferenceData())
                {
                    // The list is the top-level records of the diagram ancestor of
                    // refData.AssetId, read before the lock is taken.
                    IList<ReferenceData> referenceDataList = GetReferenceData(refData.AssetId);
                    lock (_lock)
                    {
                        Action<ReferenceData> resetTimeSourceFlag = null;
                        {
                            IList<ReferenceData> updatedReferenceDataRecords = new List<ReferenceData>();
                            // Matched by Id in the store's list, and flag changes are made to that
                            // found instance rather than to the argument.
                            ReferenceData reference = referenceDataList.FirstOrDefault(r => r.Id == refData.Id);

                            if (reference.IsNotNull())
                            {
                                var timeService = timeServices.FirstOrDefault(ts => ts.TimeSourceId == TimeSources.EditReferenceData);
                                if (timeService.IsNotNull())
                                {
                                    // The edit time service's custom times are cleared whatever
                                    // time source is being applied. SetCustomTimesForReferenceData
                                    // below only refills services whose flag is set on the record.
                                    timeService.ClearCustomTimes();
                                }
                                resetTimeSourceFlag = assetReference =>
                                {
                                    if (assetReference.Id != reference.Id && assetReference.Flags.HasFlag(timeSource))
                                    {
                                        // Clearing the flag on the other records of the same asset
                                        // keeps at most one active record per asset and time
                                        // source.
                                        assetReference.Flags = assetReference.Flags.RemoveFlag(timeSource);
                                        updatedReferenceDataRecords.Add(assetReference);
                                    }
                                };
                                referenceDataList.Each(resetTimeSourceFlag);

                                if (!reference.Flags.HasFlag(timeSource))
                                {
                                    reference.Flags = reference.Flags.SetFlag(timeSource);
                                    updatedReferenceDataRecords.Add(reference);
                                    Log.AtInfo("ReferenceData:" + timeSource.Name() + reference.Flags);
                                }

                                if (updatedReferenceDataRecords.Any())
                                {
                                    // Changed records are sent to the provider in a single queued
                                    // update call, and only when at least one flag actually
                                    // changed.
                                    UpdateReferenceDataInStore(updatedReferenceDataRecords);
                                }

                                // Per-channel times are seeded first. UpdateTimeService then sets
                                // the main time and range of the time source's service from the
                                // record.
                                SetCustomTimesForReferenceData(reference);
                                UpdateTimeService(reference, timeSource);

                                // ForceUpdateActiveReferences passes false and raises one combined
                                // event itself after visiting every time service.
                                if (notify)
                                {
                                    // notify all who are interested that the reference data is applied.
                                    ReferenceDataUpdated(new List<ReferenceData>() { reference });
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CoreExtensions.Log(ex, "ReferenceDataService::Failed to SetActiveReferenceData");
            }
        }

        private void UpdateTimeService(ReferenceData refData, TimeSources timeSource)
        {
            try
            {
                // Finds the service for the given time source; when none exists, the record is not
                // pushed anywhere.
                ITimeService ts = timeServices.FirstOrDefault(s =>
               {
                   if (s.TimeSourceId != timeSource)
                       return false;
                   return true;
               });

                Range<DateTime> refDataTimeRange = Range<DateTime>.Create(refData.TimeRangeStart, refData.TimeRangeEnd);
                var recordDateTimestamp = refData.DynamicTimestamp;

                if (ts.IsNotNull())
                {
                    // Only the current mode (Item3) is used, so applying a record changes the time
                    // and range but never switches the service between Running and Historical.
                    Tuple<DateTime, Range<DateTime>, TimeSeriesMode> dynamicInstantaneous = ts.GetTime(CacheId.Empty);
                    ts.SetTimeAndMode(recordDateTimestamp, refDataTimeRange, dynamicInstantaneous.Item3);
                }
            }
            catch (Exception ex)
            {
                CoreExtensions.Log(ex, "ReferenceDataService::Failed to UpdateTimeService");
            }
        }

        /// <summary>
        /// method to add a reference data record and tags
        /// if tag is added then update with value.
        /// </summary>
        /// <param name="refDataParent"></param>
        /// <param name="refDataChildren"></param>
        public void AddReferenceData(ReferenceData refDataParent, IList<ReferenceData> refDataChildren)
        {
            try
            {
                // The parent is sent to the provider as a top-level record, and the children as
                // children of that parent, both under the lock. A null children list throws at Any
                // after the parent is stored; the exception is logged.
                if (CanManageReferenceData())
                {
                    lock (_lock)
                    {
                        AddReferenceDataToStore(new List<ReferenceData>() { refDataParent }, null, true);
                        if (refDataChildren.Any())
                        {
                            AddReferenceDataToStore(refDataChildren, refDataParent, true);
                        }
                    }
                    ForceUpdateActiveReferences();
                }
            }
            catch (Exception ex)
            {
                CoreExtensions.Log(ex, "ReferenceDataService::Failed to AddReferenceData");
            }
        }

        /// <summary>
        /// method to add a reference data record and tags.
        /// if tag is added then update with value
        /// </summary>
        /// <param name="elementId"></param>
        /// <param name="ref_time"></param>
        /// <returns></returns>
        public ReferenceData CreateReferenceData(in Guid<IAsset> elementId, Tuple<DateTime, Range<DateTime>> ref_time, int flags)
        {
            // Returns null in Running mode or when creation fails; otherwise it returns the record
            // that was stored.
            ReferenceData refData = null;
            try
            {
                if (CanManageReferenceData())
                {
                    var elementName = provider.GetName(elementId);
                    if (string.IsNullOrEmpty(elementName))
                    {
                        // When the provider has no name for the element, the name is built from
                        // two translated words joined by a space.
                        elementName = "Root".Translate() + " " + "ReferenceData".Translate();
                    }
                    lock (_lock)
                    {
                        // All times are stored in UTC. A local 10:00 at UTC+2 is stored as 08:00,
                        // which matches the UTC comparison in CheckChildReferenceData.
                        refData = new ReferenceData()
                        {
                            Id = Guid.NewGuid(),
                            EventFrameId = Guid.Empty,
                            AssetId = elementId,
                            DynamicTimestamp = ref_time.Item1.ToUniversalTime(),
                            Flags = flags,
                            Name = elementName,
                            TimeRangeStart = ref_time.Item2.Start.ToUniversalTime(),
                            TimeRangeEnd = ref_time.Item2.End.ToUniversalTime(),
                            Annotation = string.Empty
                        };

                        AddReferenceDataToStore(new List<ReferenceData>() { refData }, null, true);

                    }
                    // Re-applying the active records means any flags passed in take effect on the
                    // time services straight away.
                    ForceUpdateActiveReferences();
                }
            }
            catch (Exception ex)
            {
                CoreExtensions.Log(ex, "ReferenceDataService::Failed to AddReferenceData");
            }
            return refData;
        }

        /// <summary>
        /// método que remove um dado de referência da base de dados
        /// </summary>
        /// <param name="referenceData"></param>
        public void DeleteReferenceData(ReferenceData referenceData)
        {
            try
            {
                if (referenceData.IsNotNull() && CanManageReferenceData())
                {
                    RemoveReferenceFromMap(referenceData);
                    // Counts the remaining records for the same AssetId at any level. When none
                    // are left, the active records are re-applied, which can reset time services
                    // to MinValue. Otherwise only an update event is raised.
                    IEnumerable<ReferenceData> referenceDataList = referenceStore.All<ReferenceData>(new ReferenceData()).Where(rd => rd.AssetId == referenceData.AssetId);

                    if (!referenceDataList.Any())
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
                CoreExtensions.Log(ex, "ReferenceDataService::Failed to DeleteReferenceData");
            }
        }

        /// <summary>
        /// method to delete reference data from storage map.
        /// but first remove from provider
        /// </summary>
        /// <param name="referenceData"></param>
        private void RemoveReferenceFromMap(ReferenceData referenceData)
        {
            // The provider delete is queued and the store record is removed while the lock is
            // held.
            lock (_lock)
            {
                DeleteReferenceDataFromStore(new List<ReferenceData>() { referenceData });
            }
        }

        /// <summary>
        /// get the parent(top level) reference data record
        /// also any active reference record for an element
        /// </summary>
        /// <param name="assetId"></param>
        /// <returns></returns>
        public ReferenceData GetReferenceDataRecord(in Guid<IAsset> assetId, TimeSources timeSource)
        {
            // Returns the child record for assetId under the top-level record that is active for
            // timeSource, or null when either is missing.
            ReferenceData referenceData = null;
            try
            {
                ReferenceData refDataParent = GetActiveReferenceData(assetId, timeSource);
                if (refDataParent.IsNotNull())
                {
                    IList<ReferenceData> childRefDataList = GetReferenceDataChildren(refDataParent.Id);
                    var recordAssetId = assetId;
                    referenceData = childRefDataList.FirstOrDefault(rd => rd.AssetId == recordAssetId);
                }
            }
            catch (Exception ex)
            {
                CoreExtensions.Log(ex, "ReferenceDataService::Failed to GetReferenceDataRecord");
            }
            return referenceData;
        }

        /// <summary>
        /// when you pass in a valid asset it returns the reference data list (even if empty)
        /// if you pass in a empty guid it returns all the references in the store
        /// </summary>
        /// <param name="asset_id">an empty guid means all reference data in map</param>
        /// <returns></returns>
        public IList<ReferenceData> GetReferenceData(in Guid<IAsset> asset_id)
        {
            // An empty id returns every top-level record. Any other id is resolved through
            // FindAsset to its diagram or root ancestor, and that ancestor's top-level records are
            // returned. An id that cannot be resolved gives an empty list.
            List<ReferenceData> referenceData = new List<ReferenceData>();
            try
            {
                Guid<IAsset> referenceDataAssetId = asset_id;
                if (referenceDataAssetId == Guid.Empty)
                {
                    referenceData = referenceStore.All<ReferenceData>(new ReferenceData()).Where(rd => rd.ParentId == Guid.Empty).ToList();
                }
                else
                {
                    Location asset = FindAsset(referenceDataAssetId, provider);
                    if (asset.IsNotNull())
                    {
                        referenceData.Append(GetParentReferenceData(asset.AssetId));
                    }
                }
            }
            catch (Exception ex)
            {
                CoreExtensions.Log(ex, "ReferenceDataService::Failed to GetReferenceData");
            }

            return referenceData;
        }

        private IList<ReferenceData> GetParentReferenceData(Guid assetId)
        {
            // The whole store is listed and then filtered in memory for top-level records of the
            // asset.
            var refDataList = referenceStore.All<ReferenceData>(new ReferenceData()).ToList();
            return refDataList.Where(rd => rd.AssetId == assetId && rd.ParentId == Guid.Empty).ToList();
        }
        /// <summary>
        /// when you pass in a valid guid asset it returns the reference data list (even if empty)
        /// if you pass in a empty guid it returns all the references in the store
        /// </summary>
        /// <param name="referenceDataRecordId">an empty guid means all reference data</param>
        /// <returns></returns>
        public IList<ReferenceData> GetReferenceDataChildren(Guid referenceDataRecordId)
        {
            // Passing Guid.Empty returns the top-level records, since their ParentId is empty. An
            // exception gives an empty list.
            IList<ReferenceData> childReferenceDataList = new List<ReferenceData>();
            try
            {
                childReferenceDataList = referenceStore.All<ReferenceData>(new ReferenceData())
                     .Where(rd =>
                         rd.ParentId == referenceDataRecordId
                         ).ToList();


            }
            catch (Exception ex)
            {
                CoreExtensions.Log(ex, "ReferenceDataService::Failed to GetReferenceDataChildren");
            }

            return childReferenceDataList;
        }

        /// <summary>
        /// método que retorna o 'dado de referência' ativo apenas para um elemento em cada modo de apresentação
        /// </summary>
        /// <param name="elementId"></param>
        /// <param name="timeSource"></param>
        /// <returns></returns>
        public ReferenceData GetActiveReferenceData(in Guid<IAsset> elementId, TimeSources timeSource)
        {
            // Picks the first record, in store order, among the resolved asset's top-level records
            // that carries the flag, or null when none does.
            ReferenceData referenceData = null;
            try
            {
                IList<ReferenceData> referenceDataList = GetReferenceData(elementId);
                referenceData = referenceDataList.FirstOrDefault(r => r.Flags.HasFlag(timeSource));
            }
            catch (Exception ex)
            {
                CoreExtensions.Log(ex, "ReferenceDataService::Failed to GetActiveReferenceData");
            }

            return referenceData;
        }
        /// <summary>
        /// Both events are raised from thread-pool tasks, so handlers that touch WPF objects must
        /// move to the UI thread themselves.
        /// </summary>
        public event Action<IList<ReferenceData>> ReferenceDataUpdatedEvent;
        public event Action<Guid> ReferenceDataItemUpdatedEvent;
        /// <summary>
        /// método que publica o evento de que existe um dado de referência carregado em algum dos modos
        /// </summary>
        /// <param name="referenceDataList"></param>
        public void ReferenceDataUpdated(IList<ReferenceData> referenceDataList)
        {
            // The subscriber check happens when the task runs, so handlers added between this call
            // and that moment still receive the list.
            Task.Factory.StartNew(() =>
            {
                if (ReferenceDataUpdatedEvent != null)
                {
                    ReferenceDataUpdatedEvent.Invoke(referenceDataList);
                }
            });
        }

        public void ReferenceDataItemUpdated(Guid referenceAssetId)
        {
            Task.Factory.StartNew(() =>
            {
                if (ReferenceDataItemUpdatedEvent.IsNotNull())
                {
                    ReferenceDataItemUpdatedEvent.Invoke(referenceAssetId);
                }
            });
        }
        #region IReferenceDataService Implementation

        /// <summary>
        /// método que ativa um dado de referência para um dos modos de função 
        /// </summary>
        /// <param name="referenceData"></param>
        /// <param name="timeSource"></param>
        public void ApplyReferenceData(ReferenceData referenceData, TimeSources timeSource)
        {
            try
            {
                // Always notifies; ForceUpdateActiveReferences calls SetActiveReferenceData
                // directly when it wants to skip notification.
                SetActiveReferenceData(referenceData, timeSource, true);
            }
            catch (Exception ex)
            {
                CoreExtensions.Log(ex, "REferenceDataService::Failed to ApplyReferenceData");
            }
        }


        /// <summary>
        /// método que modifica o nome de um dado de referência
        /// </summary>
        /// <param name="referenceData"></param>
        /// <param name="newName"></param>
        public void RenameReferenceData(ReferenceData referenceData, string newName)
        {
            try
            {
                if (referenceData.IsNotNull() && CanManageReferenceData())
                {
                    // Looked up by Id at any level. The record and all its direct children get the
                    // new name and are sent to the provider together.
                    ReferenceData storedRefData = referenceStore.All<ReferenceData>(new ReferenceData()).FirstOrDefault(rd => rd.Id == referenceData.Id);
                    if (storedRefData.IsNotNull())
                    {
                        IList<ReferenceData> toBeUdpated = new List<ReferenceData>();
                        toBeUdpated.Add(storedRefData);
                        toBeUdpated.Append(GetReferenceDataChildren(storedRefData.Id));
                        toBeUdpated.Each(rd => rd.Name = newName);

                        UpdateReferenceDataInStore(toBeUdpated);

                        // raise event that reference data has updated
                        ReferenceDataUpdated(toBeUdpated);
                    }
                }
            }
            catch (Exception ex)
            {
                CoreExtensions.Log(ex, "ReferenceDataService::Failed to RenameReferenceData");
            }
        }

        /// <summary>
        /// método que força a atualização dos ativos
        /// </summary>
        public void ForceUpdateActiveReferences()
        {
            // For each time service, with a selection, this re-applies each selected asset's
            // active record for that source and collects it. With no selection, it applies the
            // store's first top-level record, which also sets that source's flag on it. With an
            // empty store, it resets the service to MinValue in Historical mode.
            try
            {
                IList<ReferenceData> activeRefDataList = new List<ReferenceData>();

                ReferenceData firstRefData = GetReferenceData(Guid<IAsset>.Empty).FirstOrDefault();

                timeServices.Each(ts =>
                 {
                     // The selection is refreshed once for each time service, so every pass sees
                     // the current points.
                     UpdateContext();
                     if (assetList.Count > 0)
                     {
                         ReferenceData activeRef;
                         foreach (Location asset in assetList)
                         {
                             activeRef = GetActiveReferenceData(asset.AssetId, ts.TimeSourceId);
                             if (activeRef.IsNotNull())
                             {
                                 activeRefDataList.Add(activeRef);
                                 SetActiveReferenceData(activeRef, ts.TimeSourceId, false);
                                 Log.AtInfo("Update existing ReferenceData:" + activeRef.Flags);
                             }
                         }
                     }
                     else
                     {
                         if (firstRefData.IsNotNull())
                         {
                             SetActiveReferenceData(firstRefData, ts.TimeSourceId, false);
                         }
                         else
                         {
                             ts.SetTimeAndMode(DateTime.MinValue, Range<DateTime>.Create(DateTime.MinValue, DateTime.MinValue), TimeSeriesMode.Historical);
                         }
                     }

                 });

                // One event for everything collected; Distinct drops records gathered under more
                // than one time source. The event fires even when the list is empty.
                ReferenceDataUpdated(activeRefDataList.Distinct().ToList());
            }
            catch (Exception ex)
            {
                CoreExtensions.Log(ex, "ReferenceDataService::Failed to ForceUpdateActiveReferences");
            }
        }

        /// <summary>
        /// method to delete reference data in provider
        /// </summary>
        /// <param name="refDataList"></param>
        private void ProviderDeleteReferenceData(IList<ReferenceData> refDataList)
        {
            // Each Provider* helper wraps one provider call in an unstarted task and queues it. A
            // failure is logged inside the task, so the consumer loop keeps going. The lambda
            // captures the list itself, so the provider sees its contents as they are when the
            // task runs.
            Task task = new Task(() =>
            {
                try
                {
                    // The provider deletes by record Id only.
                    referenceDataProvider.DeleteReferenceData(refDataList.ToList().ConvertAll(rd => rd.Id));
                }
                catch (Exception ex)
                {
                    CoreExtensions.Log(ex, "Reference provider Dataq Work Failed");
                }
            });
            work_queue.Add(new Tuple<Task, string>(task, string.Empty));
        }

        /// <summary>
        /// method to update a reference data record and its tags
        /// </summary>
        /// <param name="refDataList"></param>
        private void ProviderUpdateReferenceData(IList<ReferenceData> refDataList)
        {
            Task task = new Task(() =>
            {
                try
                {
                    referenceDataProvider.UpdateReferenceData(refDataList);
                }
                catch (Exception ex)
                {
                    CoreExtensions.Log(ex, "Reference provider Dataq Work Failed");
                }
            });
            work_queue.Add(new Tuple<Task, string>(task, string.Empty));
        }

        /// <summary>
        /// method to add a child reference data record, parent part of reference context
        /// </summary>
        /// <param name="parentRefData"></param>
        /// <param name="childRefDataList"></param>
        private void ProviderAddChildReferenceData(ReferenceData parentRefData, IList<ReferenceData> childRefDataList)
        {
            Task task = new Task(() =>
            {
                try
                {
                    referenceDataProvider.AddReferenceDataChild(parentRefData, childRefDataList);
                }
                catch (Exception ex)
                {
                    CoreExtensions.Log(ex, "Reference provider Dataq Work Failed");
                }
            });
            work_queue.Add(new Tuple<Task, string>(task, string.Empty));
        }

        /// <summary>
        /// method to add a reference data record and tags
        /// </summary>
        /// <param name="refDataList"></param>
        private void ProviderAddReferenceData(IList<ReferenceData> refDataList)
        {
            Task task = new Task(() =>
            {
                try
                {
                    referenceDataProvider.AddReferenceData(refDataList);
                }
                catch (Exception ex)
                {
                    CoreExtensions.Log(ex, "Reference provider Dataq Work Failed");
                }
            });
            work_queue.Add(new Tuple<Task, string>(task, string.Empty));
        }

        /// <summary>
        /// method to perform reference work in background
        /// </summary>
        private void DoReferenceProviderDataWork()
        {
            // This loop runs for the lifetime of the service on the task started in Start(). Each
            // queued task runs to completion before the next one starts. Provider calls are
            // therefore performed one at a time, in queue order.
            foreach (var work in work_queue.GetConsumingEnumerable())
            {
                // Runs on the consumer's thread. GetConsumingEnumerable blocks while the queue is
                // empty instead of ending the loop.
                work.Item1.RunSynchronously();
            }
        }

        private void DeleteReferenceDataFromStore(IList<ReferenceData> refDataList)
        {
            // The provider delete is queued before the local removal. The store changes at once,
            // so readers see the deletion before the provider has processed it.
            ProviderDeleteReferenceData(refDataList);
            referenceStore.DeleteMany(refDataList);
        }

        /// <summary>
        /// A null parent sends the records to the provider as top-level records; otherwise they are
        /// sent as children of parent. With syncWithProvider false, only the store and the event
        /// are affected.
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
            ReferenceDataUpdated(refDataList);
        }

        private void UpdateReferenceDataInStore(IList<ReferenceData> refDataList)
        {
            // No event is raised here; callers raise ReferenceDataUpdated when they want listeners
            // told.
            ProviderUpdateReferenceData(refDataList);
            referenceStore.UpdateMany(refDataList);
        }

        /// <summary>
        /// método que adiciona uma anotação a um dado de referência carregado
        /// </summary>
        /// <param name="originalRefData"></param>
        /// <param name="annotation"></param>
        public void AnnotateReferenceData(ReferenceData originalRefData, string annotation)
        {
            try
            {
                if (originalRefData.IsNotNull() && CanManageReferenceData())
                {
                    // Looked up by Id at any level; only that record gets the annotation, and its
                    // children are left unchanged.
                    ReferenceData referenceData = referenceStore.All<ReferenceData>(new ReferenceData()).FirstOrDefault(rd => rd.Id == originalRefData.Id);
                    if (referenceData.IsNotNull())
                    {
                        IList<ReferenceData> toBeUdpated = new List<ReferenceData>();
                        referenceData.Annotation = annotation;
                        toBeUdpated.Add(referenceData);

                        UpdateReferenceDataInStore(toBeUdpated);

                        // raise event that reference data has updated
                        ReferenceDataUpdated(toBeUdpated);
                    }
                }
            }
            catch (Exception ex)
            {
                CoreExtensions.Log(ex, "ReferenceDataService::Failed to AnnotateReferenceData");
            }
        }

        /// <summary>
        /// The top-level record in the shared reference data store that is active for the time
        /// source (as GetActiveReferenceData with an empty asset id); null when none is.
        /// </summary>
        public static ReferenceData FindReferenceData(TimeSources timeSource)
        {
            // Reads the global store registry rather than referenceStore, so it can be called
            // without a service instance.
            return All.AllStores[Stores.ReferenceData].All(new ReferenceData()).FirstOrDefault(rd => rd.ParentId == Guid.Empty && rd.Flags.HasFlag(timeSource));
        }

        /// <summary>
        /// método de instância para busca de um ativo validado pelo provedor num contexto 
        /// essa foi a forma 'homologada' que identificamos para conseguir um nome correto no 
        /// exibidor 'additional context'
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static Location FindAsset(Guid<IAsset> id, IProvider provider)
        {
            // Climbs from id through GetParent until it reaches an element in the diagram list,
            // and returns that element. Example: measurement, then point, then diagram gives the
            // diagram's location. It returns null when an element is missing, the id is empty, or
            // an exception is logged.
            Location location = null;
            try
            {
                // checks active diagram first
                IList<Guid<IAsset>> diagramList = provider.GetElements(Guid<IAsset>.Empty, NormevexAFElementType.Diagram)
                                        .ToList().ConvertAll(el => el.AssetId);
                // With no diagrams loaded, root elements are the stopping points instead.
                if (diagramList.Count == 0)
                {
                    // if none, use site collection
                    diagramList = provider.GetElements(Guid<IAsset>.Empty, NormevexAFElementType.Root)
                                                           .ToList().ConvertAll(el => el.AssetId);
                }

                var asset = provider.GetElement(id);
                if (asset.IsNotNull())
                {
                    if (diagramList.Contains(asset.AssetId))
                    {
                        location = provider.GetElement(asset.AssetId);
                    }
                    else
                    {
                        // An empty id stops the climb. Each level recurses once and queries the
                        // diagram list again, so the cost grows with the depth of the hierarchy.
                        if (id != Guid.Empty)
                        {
                            Guid<IAsset> parentId = provider.GetParent(asset.AssetId);
                            location = FindAsset(parentId, provider);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CoreExtensions.Log(ex, "ReferenceDataService::Failed to FindAsset");
            }

            return location;
        }

        /// <summary>
        /// returns an event listener that suspends reference data reconcilation within this scope
        /// </summary>
        /// <param name="reference"></param>
        /// <returns></returns>
        public IDisposable BeginEditingReference(Guid reference)
        {
            // Nothing happens when the scope starts; disposing the returned object runs
            // EndEditingReference for this reference id.
            return new EditReference(reference, this);
        }

        /// <summary>
        /// notifies the service to stop suspending reference data reconcilation
        /// </summary>
        /// <param name="reference"></param>
        public void EndEditingReference(Guid reference)
        {
            // An unknown id gives null, and CheckChildReferenceData then does nothing. It also
            // does nothing unless this record still carries the EditReferenceData flag.
            var refData = referenceStore.All<ReferenceData>(new ReferenceData()).FirstOrDefault(rd => rd.Id == reference);
            CheckChildReferenceData(refData);
        }

        /// <summary>
        /// Each Dispose call runs the reconciliation again, so disposing the same scope twice
        /// reconciles twice.
        /// </summary>
        private class EditReference : IDisposable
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
        #endregion
    }
}
