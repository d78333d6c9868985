/*
 * Keeps an in-memory cache of AF event frames that hold reference data for the current AF
 * database, and turns them into ReferenceData records for callers. When the provider events report
 * that a database is ready, the cache is cleared and refilled on a background task in growing
 * batches. Unwanted frames are deleted, plain frames are regrouped under the asset chosen by
 * ReferenceDataService, and LoadedEvent is raised with the result. Add, add-child, update and
 * delete calls write through to AF with AFHelper check-ins and keep the cache and the
 * record-to-frame id map in step under eventFrameCacheLock.
 */
using Normevex.Core.Service;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Extensions;
using Normevex.CoreDisplay.Interfaces;
using OSIsoft.AF.Asset;
using OSIsoft.AF.EventFrame;
using OSIsoft.AF.Search;
using OSIsoft.AF.Time;
using OSIsoft.AF.UnitsOfMeasure;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OSIsoft.AF;

namespace Normevex.CoreDisplay.Services
{
    /// <summary>
    /// Serves reference data from AF event frames and raises LoadedEvent after each background
    /// load; the public edit methods log failures and do not throw.
    /// </summary>
    public class AFReferenceDataProvider : IReferenceDataProviderType, IReferenceDataProviderTypeEvents
    {
        private readonly IAFProvider afProvider;
        private readonly IProviderEvents providerEvents;
        /// <summary>
        /// Cached event frames of both reference-data templates, plain parents and manual children
        /// alike; it is read and changed only under eventFrameCacheLock.
        /// </summary>
        private readonly IList<AFEventFrame> eventFrameCache;
        /// <summary>
        /// Maps a ReferenceData record id to the id of its event frame. For loaded and regrouped
        /// frames the key equals the value; for frames made by AddReferenceData or
        /// AddReferenceDataChild the key is the caller's record id, so later updates and deletes
        /// must go through this map.
        /// </summary>
        private readonly IDictionary<Guid, Guid> recordToAfMap = new Dictionary<Guid, Guid>();
        /// <summary>
        /// Starts true so the first initialization skips the close step and has nothing stale to
        /// clear.
        /// </summary>
        private bool isClosed = true;

        private const int MaximumReferences = 5000;
        /// <summary>
        /// Batch sizes for the load loop: the first query asks for 100 frames, each later one for
        /// 100 more, capped at 500.
        /// </summary>
        private const int InitialEventFrameQueryCount = 100;
        private const int EventFrameQueryIncrementCount = 100;
        private const int MaxEventFrameQueryCount = 500;
        /// <summary>
        /// Starts signaled so the first WaitOne passes at once; LoadReferenceData resets and sets
        /// it around its isInitializing check so two callers cannot both start a load.
        /// </summary>
        private readonly AutoResetEvent initializedEvent = new AutoResetEvent(true);        
        private bool isInitializing;
        /// <summary>
        /// Time bound passed to each batch query; the load loop moves it back to the earliest start
        /// time it has seen.
        /// </summary>
        private AFTime lastQueryTime;
        private readonly object eventFrameCacheLock = new object();
        /// <summary>
        /// Set true at each database initialization so the first CanEdit after it passes true to
        /// AFHelper; CanEdit then clears it, so later checks pass false.
        /// </summary>
        private bool showErrorLog;

        public AFReferenceDataProvider(IAFProvider afProvider, IProviderEvents providerEvents)
        {
            this.afProvider = afProvider;
            this.providerEvents = providerEvents;
            this.lastQueryTime = AFTime.Now;
            this.eventFrameCache = new List<AFEventFrame>();

            // Subscribes only when events are supplied; without them nothing triggers a load, and
            // the cache fills only through the add methods.
            if(this.providerEvents != null)
            {
                this.providerEvents.DatabaseInitializedEvent += HandleDatabaseInitialized;
                this.providerEvents.DatabaseClosedEvent += HandleDatabaseClosed;
            }
        }

        private void HandleDatabaseClosed()
        {
            // Takes the cache lock so that clearing does not run during a read or an edit.
            lock(eventFrameCacheLock)
            {
                try
                {
                    // Clears only an open provider; a second close in a row does no work.
                    if(!isClosed)
                    {
                        eventFrameCache.Clear();
                        recordToAfMap.Clear();
                    }
                }
                catch (Exception ex)
                {
                    ex.Log("Failed to close AF Reference Data Provider");
                }

                // Set outside the try so the provider counts as closed even if clearing threw.
                isClosed = true;
            }
        }

        private void HandleDatabaseInitialized()
        {
            try
            {
                // A repeated initialization without a close first runs the close step, so the old
                // frames and map entries are dropped before the new load.
                if(!isClosed)
                {
                    HandleDatabaseClosed();
                }

                isClosed = false;

                if(this.afProvider != null)
                {
                    // Lets the next CanEdit pass true to AFHelper once for this database.
                    this.showErrorLog = true;

                    var dbInfo = this.afProvider.GetServerAndDatabase();
                    // Item2 is cast directly; a value that is not an AFDatabase throws and is
                    // logged by the catch below.
                    var db = (AFDatabase)dbInfo.Item2;
                    // Loads only when the PI System connection is up; otherwise the cache stays
                    // empty until the next initialization.
                    if (db != null && db.PISystem.ConnectionInfo.IsConnected)
                    {
                        LoadReferenceData(db);
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("AFReferenceDataProvider::Failed to HandleDatabaseInitialize");
            }
        }

        public IList<ReferenceData> GetReferenceData()
        {
            var result = new List<ReferenceData>();

            try
            {
                // Returns an empty list when the provider is missing or inactive. A frame that
                // fails to convert is skipped.
                if (this.afProvider != null && this.afProvider.IsActive())
                {
                    lock (this.eventFrameCacheLock)
                    {
                        // Runs under the cache lock; ProcessEventFrame takes the same lock again,
                        // which works because Monitor locks are re-entrant on one thread.
                        this.eventFrameCache.Each(ef =>
                        {
                            try
                            {
                                result.Add(ProcessEventFrame(ef));
                            }
                            catch (Exception ex)
                            {
                                ex.Log("AFReferenceDataProvider::Failed to process event frame: " + ef.Name);
                            }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("AFReferenceDataProvider::Failed to GetReferenceData");
            }

            return result;
        }

        private void LoadReferenceData(AFDatabase db)
        {
            // Empties the cache before the gate, so readers see no data while the new load runs.
            lock(this.eventFrameCacheLock)
            {
                this.eventFrameCache.Clear();
                this.recordToAfMap.Clear();
            }

            // Waits on the event, which also resets it, tests and sets isInitializing, and signals
            // it again at the end of the method. A call made while a load is running finds the
            // flag true and starts nothing.
            this.initializedEvent.WaitOne();

            if (!this.isInitializing)
            {
                this.isInitializing = true;
                Log.AtDebug("AF Reference Data Provider::Initializing");

                // The loading runs on a background task and this method returns without waiting;
                // the result reaches callers only through LoadedEvent.
                Task.Factory.StartAction(() =>
                {
                    var rdTemplate = this.afProvider.GetATemplate(NormevexAFElementType.ReferenceData) as AFElementTemplate;
                    int refCount = InitialEventFrameQueryCount;
                    IList<AFEventFrame> incomingEvents = new List<AFEventFrame>();
                    // Every load restarts from the current time and works backwards through
                    // earlier batches.
                    this.lastQueryTime = AFTime.Now;

                    bool shouldQueryMore;
                    do
                    {
                        try
                        {
                            // Checked on each pass, so a lost connection ends the loop after the
                            // batch in progress.
                            shouldQueryMore = db.PISystem.ConnectionInfo.IsConnected;

                            if (shouldQueryMore)
                            {
                                // Asks AFHelper for up to refCount frames of the reference-data
                                // template, using lastQueryTime in local time as the bound.
                                incomingEvents = AFHelper.GetEventsFrames(db, rdTemplate, lastQueryTime.ToLocalTime(), afProvider, refCount);
                                
                                lock (this.eventFrameCacheLock)
                                {
                                    // Filtering and caching happen under one lock, so readers
                                    // never see a batch that is only half added.
                                    var sanitizedRefData = SanitizeEventFrames(incomingEvents);

                                    sanitizedRefData.Each(rd =>
                                    {
                                        // Loaded frames map to themselves, because there is no
                                        // separate record id for them.
                                        this.recordToAfMap[rd.ID] = rd.ID;
                                        this.eventFrameCache.Add(rd);
                                    });

                                    // Frames that came back but were dropped by
                                    // SanitizeEventFrames are deleted from AF. This covers manual
                                    // frames with no parent or no manual data, and frames of any
                                    // other template.
                                    var deletingEventFrames = incomingEvents.Where(ef => sanitizedRefData.All(srd => srd.ID != ef.ID)).ToList().ConvertAll(ef => (IAFTransactable)ef);
                                    if (deletingEventFrames.Any())
                                    {
                                        DeleteEventFrames(db, deletingEventFrames, this.eventFrameCache);
                                    }
                                }

                                // Moves lastQueryTime back to the earliest start time in the
                                // batch. For example, batch start times of 09:00 and 08:30 against
                                // a bound of 10:00 leave the bound at 08:30 for the next query.
                                foreach (var e in incomingEvents)
                                {
                                    if (e.StartTime < this.lastQueryTime)
                                    {
                                        this.lastQueryTime = (AFTime)e.StartTime.ToLocalTime();
                                    }
                                }

                                // Batch sizes run 100, 200, 300, 400, 500, and then stay at 500.
                                refCount += EventFrameQueryIncrementCount;
                                if (refCount > MaxEventFrameQueryCount) refCount = MaxEventFrameQueryCount;

                                Log.AtDebug("Reference Data loaded");
                            }
                        }
                        catch(Exception ex)
                        {
                            ex.Log("Failed to load reference data.");
                            // An exception ends the loop, and the task goes on to regrouping with
                            // whatever has been cached so far.
                            shouldQueryMore = false;
                        }
                    } while(shouldQueryMore && incomingEvents.Count > 0);

                    try
                    {
                        // Passes a copy, because regrouping adds new frames to the cache while it
                        // walks the list.
                        AssignReferenceDataToNearestAsset(this.eventFrameCache.ToList());
                    }
                    catch (Exception ex)
                    {
                        ex.Log("Failed to regroup reference data.");
                    }

                    // LoadedEvent fires even after a failed load, possibly with an empty list;
                    // isInitializing is cleared only afterwards, so a new load cannot start before
                    // this one has reported.
                    Loaded(GetReferenceData());
                    this.isInitializing = false;
                });
            }

            this.initializedEvent.Set();
        }

        /// <summary>
        /// Returns the frames to keep, in input order. Frames of the reference-data template are
        /// always kept, and manual frames are kept only under the rule below. Frames of any other
        /// template are left out, and the loader then deletes them.
        /// </summary>
        private IList<AFEventFrame> SanitizeEventFrames(IList<AFEventFrame> eventFrameList)
        {
            IList<AFEventFrame> sanitizedEventFrameList = new List<AFEventFrame>();
            var manualReferenceDataTemplate = afProvider.GetATemplate(NormevexAFElementType.ManualReferenceData) as AFElementTemplate;
            var referenceDataTemplate = afProvider.GetATemplate(NormevexAFElementType.ReferenceData) as AFElementTemplate;

            foreach(var ef in eventFrameList)
            {
                if(ef.Template == manualReferenceDataTemplate)
                {
                    // A manual marker is kept only when it has a parent, which may come in another
                    // batch. A child without a parent is dropped here and then deleted by the
                    // caller.
                    if (ef.Parents != null && ef.Parents.Any())
                    {
                        try
                        {
                            bool isManual = false;
                            // Sentinel for "no timestamp"; the test below uses the same
                            // expression, so an unset or unreadable timestamp compares equal.
                            var manualValue = DateTime.MinValue.ToUniversalTime();

                            var isManualAttributeValue = ef.Attributes["TemplateName_Attribute_ReferenceData_IsManual".Translate()].GetValue();
                            var timestampValueAttribute = ef.Attributes["TemplateName_Attribute_ReferenceData_Timestamp".Translate()].GetValue();

                            // Only values with good status count; a bad or missing IsManual value
                            // leaves the flag false.
                            if (isManualAttributeValue != null && isManualAttributeValue.IsGood)
                            {
                                isManual = Convert.ToBoolean(isManualAttributeValue.Value);
                            }

                            if (timestampValueAttribute != null && timestampValueAttribute.IsGood)
                            {
                                manualValue = Convert.ToDateTime(timestampValueAttribute.Value);
                            }

                            // Kept if either test passes. For example, IsManual false with a good
                            // timestamp value keeps the frame, while IsManual false and no good
                            // timestamp drops it and leads to its deletion.
                            if (isManual || manualValue != DateTime.MinValue.ToUniversalTime())
                            {
                                sanitizedEventFrameList.Add(ef);
                            }
                        }
                        catch(Exception ex)
                        {
                            ex.Log("Failed to sanitize event frame: " + ef.Name);
                        }
                    }
                    
                }
                else if(ef.Template == referenceDataTemplate)
                {
                    sanitizedEventFrameList.Add(ef);
                }
            }

            return sanitizedEventFrameList;
        }

        /// <summary>
        /// Builds one ReferenceData from a frame, with attribute names taken from the provider's
        /// property map. A missing attribute or a non-DateTime time value throws to the caller;
        /// GetReferenceData skips such frames.
        /// </summary>
        private ReferenceData ProcessEventFrame(AFEventFrame eventFrame)
        {
            var propMap = this.afProvider.GetPropertyMap();
            var timestampAttribute = propMap.GetMappedPath("Timestamp", AFElementMappingType.Element);
            var rangeStartAttribute = propMap.GetMappedPath("Time Range Start", AFElementMappingType.Element);
            var rangeEndAttribute = propMap.GetMappedPath("Time Range End", AFElementMappingType.Element);
            var flagsAttribute = propMap.GetMappedPath("Flags", AFElementMappingType.Element);
            var annotationAttribute = propMap.GetMappedPath("Annotation", AFElementMappingType.Element);
            var isManualAttributeName = propMap.GetMappedPath("Is Manual", AFElementMappingType.Element);
            var manualReferenceValueAttributeName = propMap.GetMappedPath("Manual Value", AFElementMappingType.Element);
            var annotation = string.Empty;

            var isManual = false;
            var manualReferenceValue = 0f;
            var manualUnitId = Guid.Empty;

            // Annotation and the manual fields are read only for version 16 and above; older
            // versions give an empty annotation, false, 0 and an empty unit id.
            if(this.afProvider.GetVersion() >= 16)
            {
                annotation = eventFrame.Attributes[annotationAttribute].GetValue().Value.ToString();
                var manualReTemplate = this.afProvider.GetATemplate(NormevexAFElementType.ManualReferenceData) as AFElementTemplate;

                if (eventFrame.Template != null && eventFrame.Template == manualReTemplate)
                {
                    // A failed IsManual conversion is logged and leaves isManual false, while the
                    // manual value conversion just below is not guarded and throws to the caller.
                    try
                    {
                        isManual = eventFrame.Attributes[isManualAttributeName].GetValue().ToBool();
                    }
                    catch (Exception ex)
                    {
                        ex.Log("AFReferenceDataProvider::Failed to convert data");
                    }

                    var manualReferenceValueAttributeValue = eventFrame.Attributes[manualReferenceValueAttributeName].GetValue();

                    manualReferenceValue = Convert.ToSingle(manualReferenceValueAttributeValue.Value);

                    var uom = this.afProvider.GetUnitFromUOM(manualReferenceValueAttributeValue.UOM);

                    // An unknown unit of measure leaves UnitId as Guid.Empty.
                    if (uom != null)
                    {
                        manualUnitId = uom.Id;
                    }
                }
            }

            Guid foundAssociatedParentRefDataId = Guid.Empty;
            // Finds the parent by scanning every cached frame's child list for this frame's id.
            // The first match wins, and a frame with no cached parent gets Guid.Empty.
            lock(this.eventFrameCacheLock)
            {
                var foundCachedParentRefData = this.eventFrameCache.FirstOrDefault(ef => ef.EventFrames.Any(childEf => childEf.ID == eventFrame.ID));
                if(foundCachedParentRefData != null)
                {
                    foundAssociatedParentRefDataId = foundCachedParentRefData.ID;
                }
            }

            return new ReferenceData
            {
                Id = eventFrame.ID,
                Name = eventFrame.Name,
                DynamicTimestamp = ((DateTime)eventFrame.Attributes[timestampAttribute].GetValue().Value).ToUniversalTime(),
                TimeRangeStart = ((DateTime)eventFrame.Attributes[rangeStartAttribute].GetValue().Value).ToUniversalTime(),
                TimeRangeEnd = ((DateTime)eventFrame.Attributes[rangeEndAttribute].GetValue().Value).ToUniversalTime(),
                AssetId = eventFrame.PrimaryReferencedElement == null ? Guid<IAsset>.Empty : eventFrame.PrimaryReferencedElement.Id(),
                Flags = eventFrame.Attributes[flagsAttribute].GetValue().ToInt(),
                EventFrameId = eventFrame.ID,
                IsManual = isManual,
                ManualReferenceValue = manualReferenceValue,
                UnitId = manualUnitId,
                Annotation = annotation,
                ParentId = foundAssociatedParentRefDataId
            };
        }

        /// <summary>
        /// Resolves each record id through recordToAfMap; ids with no mapping are ignored. The
        /// frames are deleted and checked in together, and the mapping for every requested id is
        /// then removed.
        /// </summary>
        public void DeleteReferenceData(IList<Guid> refDataIdList)
        {
            try{
                if(this.afProvider != null && this.afProvider.IsActive() && CanEdit())
                {
                    var db = (AFDatabase)this.afProvider.GetServerAndDatabase().Item2;
                    if(db != null)
                    {
                        var eventFramesToDelete = new List<IAFTransactable>();

                        lock(this.eventFrameCacheLock)
                        {
                            foreach(var rdId in refDataIdList)
                            {
                                var idToUse = Guid.Empty;

                                if(this.recordToAfMap.TryGetValue(rdId, out idToUse))
                                {
                                    eventFramesToDelete.Add(this.eventFrameCache.FirstOrDefault(e => e.ID == idToUse));
                                    eventFramesToDelete.Append(eventFrameCache.Where(ef => ef.Parents != null && ef.Parents.Any(efp => efp.ID == idToUse)));
                                }
                            }
                        }

                        lock(this.eventFrameCacheLock)
                        {
                            // DeleteEventFrames changes the shared cache, so it is called under
                            // the lock.
                            DeleteEventFrames(db, eventFramesToDelete, this.eventFrameCache);
                            refDataIdList.Each(rdId => this.recordToAfMap.Remove(rdId));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("AFReferenceDataProvider::Failed to DeleteReferenceData");
            }
        }

        /// <summary>
        /// Removes each frame from the given cache, marks it deleted in AF, and then checks in the
        /// whole list in one call. Every item must be an AFEventFrame, and callers holding a shared
        /// cache must lock it.
        /// </summary>
        public static void DeleteEventFrames(AFDatabase afDb, IList<IAFTransactable> eventFramesToDelete, IList<AFEventFrame> eventFrameCache)
        {
            eventFramesToDelete.Each(ef => 
            {
                var aef = ef as AFEventFrame;
                eventFrameCache.Remove(aef);
                aef.Delete();
            });

            AFHelper.CheckInChanges(afDb, eventFramesToDelete);
        }

        /// <summary>
        /// Creates one event frame per record on the record's asset, caches it, and maps the
        /// caller's record id to the new frame id. All new frames are then checked in together.
        /// </summary>
        public void AddReferenceData(IList<ReferenceData> refDataList)
        {
            try{
                if(this.afProvider != null && this.afProvider.IsActive() && CanEdit())
                {
                    var serverDatabase = afProvider.GetServerAndDatabase();
                    if(serverDatabase.Item1 != null && serverDatabase.Item2 != null)
                    {
                        var eventFrameList = new List<IAFTransactable>();

                        foreach(var rd in refDataList)
                        {
                            var newEventFrame = AFHelper.CreateReferenceDataEventFrame(
                                                                                        this.afProvider, 
                                                                                        (AFDatabase)serverDatabase.Item2, 
                                                                                        rd.AssetId, 
                                                                                        rd.Name, 
                                                                                        Tuple.Create(rd.DynamicTimestamp, new Range<DateTime>(rd.TimeRangeStart, rd.TimeRangeEnd)), 
                                                                                        rd.Annotation, 
                                                                                        rd.Flags);
                            if(newEventFrame != null)
                            {
                                lock(this.eventFrameCacheLock)
                                {
                                    // Keyed by the caller's id so that later updates and deletes
                                    // made with that id find this frame.
                                    this.recordToAfMap[rd.Id] = newEventFrame.ID;
                                    this.eventFrameCache.Add(newEventFrame);
                                }

                                Log.AtDebug("Adding event frame: " + newEventFrame.ID.ToString());
                            }

                            eventFrameList.Add(newEventFrame);
                        }

                        lock(this.eventFrameCacheLock)
                        {
                            AFHelper.CheckInChanges((AFDatabase)serverDatabase.Item2, eventFrameList);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("AFReferenceDataProvider::Failed to AddReferenceData");
            }
        }

        public void AddReferenceDataChild(ReferenceData parentRefData, IList<ReferenceData> childRefDataList)
        {

            // This check sits outside the try, so an exception from IsActive or CanEdit reaches
            // the caller.
            if (this.afProvider == null || !this.afProvider.IsActive() || !this.CanEdit())
            {
                return;
            }

            var propMap = this.afProvider.GetPropertyMap();
            var isManualAttributeName = propMap.GetMappedPath("Is Manual", AFElementMappingType.Element);
            var manualReferenceValueAttributeName = propMap.GetMappedPath("Manual Value", AFElementMappingType.Element);

            try
            {
                IList<IAFTransactable> eventFrameList = new List<IAFTransactable>();

                AFEventFrame parentEventFrame = null;

                lock(this.eventFrameCacheLock)
                {
                    var parentIdToUse = Guid.Empty;
                    // The parent is found only through recordToAfMap; an unmapped parent id means
                    // no children are created and nothing is checked in.
                    if(this.recordToAfMap.TryGetValue(parentRefData.Id, out parentIdToUse))
                    {
                        parentEventFrame = this.eventFrameCache.FirstOrDefault(ef =>
                        {
                            if (ef.ID == parentIdToUse)
                            {
                                return true;
                            }
                            return false;
                        });
                    }
                }

                if (parentEventFrame != null)
                {
                    foreach (var refData in childRefDataList)
                    {
                        // Each child frame takes the parent's name and database but its own asset,
                        // times, annotation and flags.
                        var newChildEventFrame = AFHelper.CreateReferenceDataEventFrame(
                                                                                        this.afProvider,
                                                                                        parentEventFrame.Database,
                                                                                        refData.AssetId,
                                                                                        parentEventFrame.Name,
                                                                                        Tuple.Create(refData.DynamicTimestamp, new Range<DateTime>(refData.TimeRangeStart, refData.TimeRangeEnd)),
                                                                                        refData.Annotation,
                                                                                        refData.Flags);

                        if (newChildEventFrame != null)
                        {
                            var uom = this.afProvider.GetUOMFromUnitId(refData.UnitId);
                            // Children become manual frames, so SanitizeEventFrames keeps them on
                            // the next load as long as they have a parent and manual data.
                            newChildEventFrame.Template = this.afProvider.GetATemplate(NormevexAFElementType.ManualReferenceData) as AFElementTemplate; 
                            newChildEventFrame.Attributes[isManualAttributeName].SetValue(new AFValue { Value = refData.IsManual });
                            newChildEventFrame.Attributes[manualReferenceValueAttributeName].SetValue(new AFValue { Value = refData.ManualReferenceValue, UOM = uom });

                            lock(this.eventFrameCacheLock)
                            {
                                parentEventFrame.EventFrames.Add(newChildEventFrame);
                            }

                            lock (this.eventFrameCacheLock)
                            {
                                this.recordToAfMap[refData.Id] = newChildEventFrame.ID;
                                this.eventFrameCache.Add(newChildEventFrame);
                            }

                            Log.AtDebug("Adding child event frame: " + newChildEventFrame.ID.ToString());
                            eventFrameList.Add(newChildEventFrame);
                        }
                    }

                    // The parent is checked in together with its new children so that the
                    // parent-child link is saved; if no child was created, nothing is saved.
                    if (eventFrameList.Count > 0)
                    {
                        lock(this.eventFrameCacheLock)
                        {
                            eventFrameList.Add(parentEventFrame);
                            AFHelper.CheckInChanges(parentEventFrame.Database, eventFrameList);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("AFReferenceDataProvider::Failed to AddReferenceDataChild");
            }
        }

        /// <summary>
        /// Returns false when the provider is missing or inactive, or when the check throws;
        /// otherwise AFHelper decides from the current database.
        /// </summary>
        public bool CanEdit()
        {
            var canEdit = false;
            try
            {
                if(this.afProvider != null && this.afProvider.IsActive())
                {
                    canEdit = AFHelper.CanCreateEventFrames(this.afProvider.GetServerAndDatabase().Item2 as AFDatabase, this.showErrorLog);
                    // Cleared after the first check, so only the first check after each
                    // initialization passes true.
                    this.showErrorLog = false;
                }
            }
            catch (Exception ex)
            {
                ex.Log("AFReferenceDataProvider::Failed to CanEdit");
            }
            return  canEdit;
        }

        public void UpdateReferenceData(IList<ReferenceData> updatedRefDataList)
        {
            try{
                if(this.afProvider != null && this.afProvider.IsActive() && CanEdit())
                {
                    var refDataList = new List<IAFTransactable>();

                    // Records that are not in the map, or whose frame is no longer cached, are
                    // skipped without notice.
                    foreach(var refData in updatedRefDataList)
                    {
                        AFEventFrame foundEventFrameToUpdate = null;

                        lock(this.eventFrameCacheLock)
                        {
                            var idToUse = Guid.Empty;
                            if (this.recordToAfMap.TryGetValue(refData.Id, out idToUse))
                            {
                                foundEventFrameToUpdate = this.eventFrameCache.FirstOrDefault(e => e.ID == idToUse);
                            }

                            if(foundEventFrameToUpdate != null)
                            {
                                // Each frame is checked out before AFHelper changes it, and all
                                // changed frames are then checked in in one call.
                                foundEventFrameToUpdate.CheckOut();
                                AFHelper.UpdateReferenceDataEventFrame(afProvider, refData, foundEventFrameToUpdate);
                                refDataList.Add(foundEventFrameToUpdate);
                            }
                        }
                    }

                    lock(this.eventFrameCacheLock)
                    {
                        var serverDb = afProvider.GetServerAndDatabase();
                        if (serverDb.Item2 != null)
                        {
                            AFHelper.CheckInChanges((AFDatabase)serverDb.Item2, refDataList);
                        }
                    }
                    
                }
            }
            catch (Exception ex)
            {
                ex.Log("AFReferenceDataProvider::Failed to UpdateReferenceData");
            }
        }

        /// <summary>
        /// Moves plain reference-data frames onto the asset chosen by
        /// ReferenceDataService.FindAsset. When that asset differs from the frame's primary
        /// element, a new plain frame is created on the chosen asset, copying the name, times,
        /// annotation and flags. The old frame becomes its manual child, and everything is checked
        /// in once at the end.
        /// </summary>
        private void AssignReferenceDataToNearestAsset(IList<AFEventFrame> afReferenceDataList)
        {
            var manualReTemplate = afProvider.GetATemplate(NormevexAFElementType.ManualReferenceData) as AFElementTemplate;

            IList<IAFTransactable> dbDeleteOrSaveList = new List<IAFTransactable>();

            var efListIter = afReferenceDataList.GetEnumerator();
            while (efListIter.MoveNext())
            {
                var ef = efListIter.Current;

                // Manual frames are already children and are not regrouped.
                if (ef.Template == manualReTemplate)
                {
                    continue;
                }

                var assetNameParent = ef.PrimaryReferencedElement;
                if (assetNameParent != null)
                {
                    var assetProperties = afProvider.GetElement(assetNameParent.Id());

                    if (assetProperties != null)
                    {
                        var rdAsset = ReferenceDataService.FindAsset(assetProperties.AssetId, afProvider);

                        // For example, a frame on element A whose found asset is B gets a new
                        // parent frame on B, with the old frame under it; when the found asset is
                        // A itself, nothing changes.
                        if (rdAsset != null && rdAsset.AssetId != assetNameParent.ID)
                        {
                            var childRd = ProcessEventFrame(ef);

                            var newRdEf = AFHelper.CreateReferenceDataEventFrame(afProvider, ef.Database, rdAsset.AssetId, childRd.Name, Tuple.Create(childRd.DynamicTimestamp, new Range<DateTime>(childRd.TimeRangeStart, childRd.TimeRangeEnd)), childRd.Annotation, childRd.Flags);
                            if (newRdEf == null)
                            {
                                // If the new frame cannot be created, the old frame stays as it
                                // is.
                                continue;
                            }

                            // Turning the old frame into a manual frame keeps it through
                            // SanitizeEventFrames on the next load, because it now has a parent.
                            ef.Template = manualReTemplate;
                            lock(this.eventFrameCacheLock)
                            {
                                newRdEf.EventFrames.Add(ef);
                            }
                            
                            dbDeleteOrSaveList.Add(newRdEf);
                            dbDeleteOrSaveList.Add(ef);

                            lock(this.eventFrameCacheLock)
                            {
                                // The new parent maps to itself, like other loaded frames; it is
                                // added to the cache, while the copy the loop walks stays
                                // unchanged.
                                this.recordToAfMap[newRdEf.ID] = newRdEf.ID;
                                this.eventFrameCache.Add(newRdEf);
                            }
                        }
                    }
                }
            }

            lock(this.eventFrameCacheLock)
            {
                var serverDb = afProvider.GetServerAndDatabase();
                if (serverDb != null && serverDb.Item2 != null)
                {
                    AFHelper.CheckInChanges((AFDatabase)serverDb.Item2, dbDeleteOrSaveList);
                }
            }
        }

        #region IReferenceDataProviderType

        public event Action<IList<ReferenceData>> LoadedEvent;

        /// <summary>
        /// Raises LoadedEvent on a thread-pool task, so subscribers run off the loading thread and
        /// may run after this method returns.
        /// </summary>
        public void Loaded(IList<ReferenceData> refData)
        {
            Task.Factory.StartNew(() =>
            {
                // A local copy of the delegate keeps an unsubscribe between the null check and the
                // call from causing a null call.
                var act = this.LoadedEvent;
                if (act != null) act(refData);
            });
        }

        public void RegisterEvents(IService serviceEvents)
        {
        }

        public void HeartBeat()
        {
        }

        /// <summary>
        /// Builds the full list on each call and returns the first record whose flags include kind,
        /// or null when none does.
        /// </summary>
        public ReferenceData Get(TimeSources kind) => this.GetReferenceData().FirstOrDefault(x => x.Flags.HasFlag(kind));

        #endregion IReferenceDataProviderType

    }
}
