/*
 * Turns the edited configuration into one record stream per module and hands those streams to a
 * device. Prepare rebuilds a per-module record cache from the edit store and moves edit module ids
 * onto the ids found in the in-memory store for the same slot. It then compares each module with
 * the online store to pick the modified ones and gives them one shared timestamp. GetStreams is a
 * lazy iterator: it runs Prepare, orders the modules with the SAM slots and the connection slot at
 * the end, down-migrates each module's records into a stream, and clears the cache once fully
 * enumerated. The Send methods wrap those streams in deferred SetStream calls, and the instance
 * fields cache, updates, isPrepared and isDualSAM carry state between these steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Normevex.Core.Config;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Wcf;
using Setpoint.Core.Config;

namespace Normevex.Core.CommunicationDevice
{
    public class SendCommand
    {
        /// <summary>
        /// Branch records of each module, keyed by module id. Keys start as edit-store ids, and
        /// after Reassign they also include the matching in-memory ids. GetStreams reads from it,
        /// and it is cleared at the start of Prepare and after a full GetStreams enumeration.
        /// </summary>
        private readonly Dictionary<Guid, IEnumerable<Record>> cache = new Dictionary<Guid, IEnumerable<Record>>();
        /// <summary>
        /// Applied to a copied list of a module's records just before streaming, so the cached
        /// records themselves are never migrated.
        /// </summary>
        private readonly DownMigrateConfig downMigrate = new DownMigrateConfig();
        /// <summary>
        /// Source of the configuration being sent. Prepare marks it read-only while it works, if it
        /// is a concrete Store.
        /// </summary>
        private readonly IStore editStore;
        private readonly IStore inMemoryStore;
        /// <summary>
        /// Used as the reference for change detection in IsModifiedModule, and by the trim and
        /// SendIfAvailable checks to see which modules exist there.
        /// </summary>
        private readonly IStore onlineStore;

        /// <summary>
        /// CanCommit accepts major revision 2 only when its minor revision is at least 1, so
        /// SystemMinorRevision does not take part in that comparison.
        /// </summary>
        public const int SystemMajorRevision = 2;
        public const int SystemMinorRevision = 3;

        /// <summary>
        /// Slot numbers of the two SAM modules, which GetStreams treats specially when ordering the
        /// sends.
        /// </summary>
        public const int SAM1 = 1;
        public const int SAM2 = 2;
        /// <summary>
        /// Delay in milliseconds (15000 = 15 s) applied before sending SAM1 when both SAM slots are
        /// updated. It is public, static and not readonly, so a change affects every instance.
        /// </summary>
        public static int REBOOTWAIT_SAM1 = 15000;

        /// <summary>
        /// Set while GetStreams enumerates in multi-slot mode. The deferred send lambdas read it
        /// when they are invoked.
        /// </summary>
        private bool isDualSAM;
        /// <summary>
        /// Memoisation flag for Prepare. GetStreams resets it right after calling Prepare, so each
        /// new enumeration rebuilds the updates.
        /// </summary>
        private bool isPrepared;
        private IEnumerable<Module> updates;
        private readonly bool inDebug;
        /// <summary>
        /// May be null. IsModifiedModule then uses an empty list instead of asking it for a
        /// preview.
        /// </summary>
        private readonly FunctionalSafetyLocker functionalSafetyLocker;

        public SendCommand(IStore editStore, IStore inMemoryStore, IStore onlineStore, bool inDebug, FunctionalSafetyLocker functionalSafetyLocker)
        {
            this.editStore = editStore;
            this.inMemoryStore = inMemoryStore;
            this.onlineStore = onlineStore;
            this.inDebug = inDebug;
            this.functionalSafetyLocker = functionalSafetyLocker;
        }

        /// <summary>
        /// Returns 0 for unknown ids, and for every module once a full GetStreams pass has cleared
        /// the cache. Count() enumerates the stored sequence each time.
        /// </summary>
        public int GetRecordCount(Guid moduleId)
        {
            return cache.TryGetValue(moduleId, out var records) ? records.Count() : 0;
        }

        /// <summary>
        /// Because this method is an iterator, nothing here runs (not even Prepare) until the
        /// caller starts enumerating.
        /// </summary>
        public IEnumerable<Tuple<Module, Stream>> GetStreams(int connectionSlot, bool singleSlot = false)
        {
            var updates = Prepare();
            // Reset straight away so the next Prepare call rebuilds the cache and updates instead
            // of returning this batch again.
            isPrepared = false;
            if (singleSlot)
            {
                // Single-slot mode yields at most one stream: the updated module in the requested
                // slot. If that slot has no update, the sequence is empty.
                var single = updates.FirstOrDefault(m => m.SlotNumber == connectionSlot);
                if (single.IsNotNull())
                {
                    var singleRecords = cache[single.Id].ToList();
                    downMigrate.Migrate(singleRecords);
                    yield return Tuple.Create(single, singleRecords.ToStream());
                }
            }
            else
            {
                // A SAM module in the connection slot is kept out of sam1/sam2 and handled as the
                // connection module. Example: connectionSlot = 1 gives sam1 = null and connection
                // = the slot-1 module, so isDualSAM stays false and no reboot wait is applied.
                var sam1 = updates.FirstOrDefault(m => m.SlotNumber == SAM1 && connectionSlot != SAM1);
                var sam2 = updates.FirstOrDefault(m => m.SlotNumber == SAM2 && connectionSlot != SAM2);
                var connection = updates.FirstOrDefault(m => m.SlotNumber == connectionSlot);
                // Everything not in slot 1, slot 2 or the connection slot, in the order Prepare
                // returned it.
                var others = updates.Where(m => m.SlotNumber != SAM1 && m.SlotNumber != SAM2 && m.SlotNumber != connectionSlot);

                // True only when both SAM slots have updates and neither is the connection slot.
                if (sam1.IsNotNull() && sam2.IsNotNull())
                    isDualSAM = true;
                else
                    isDualSAM = false;

                foreach (var m in others) // Send the "normal" modules first, so that DSAM has the necessary thresholds
                    yield return YieldStream(m);

                if (sam2 != null) // Send DSAM2 second to last, so that it slow boots while SAM1 is rebooting
                    yield return YieldStream(sam2);
                if (sam1 != null) // Send DSAM1 to last, so that it reboots for last
                    yield return YieldStream(sam1);
                // The module behind the connection slot goes last, after both SAM modules.
                if (connection != null)
                    yield return YieldStream(connection);
            }
            // This runs only if the caller enumerates to the end. A caller that stops early, like
            // First() in Send(device, slot), leaves the cache filled.
            cache.Clear();
        }

        /// <summary>
        /// Builds one module's stream from a copy of its cached records, after down-migration. The
        /// cache entry must exist, or the dictionary indexer throws.
        /// </summary>
        private Tuple<Module, Stream> YieldStream(Module module)
        {
            var records = cache[module.Id].ToList();
            downMigrate.Migrate(records);
            // In debug mode the migrated records are also written as a .met file under the roaming
            // application-data folder. Any failure is only logged, so the stream is still
            // returned.
            if (inDebug)
            {
                try
                {
                    var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Setpoint\\Software");
                    records.ToMetFile(MetFileType.Module, Path.Combine(directory, $"Module {module}.met"));
                }
                catch (Exception ex)
                {
                    ex.Log($"Error writing configuration file in debug mode.");
                }
            }

            return Tuple.Create(module, records.ToStream());
        }

        /// <summary>
        /// Sends only the updated module in the given slot. First() throws if that slot has no
        /// update, and the call runs synchronously, not deferred.
        /// </summary>
        public ServiceMessage Send(Device device, int slot)
        {
            var configuration = GetStreams(slot, true).First().Item2;
            return device.SetStream(Resource.MainConfig, configuration, slot);
        }

        /// <summary>
        /// Yields each module in GetStreams order, paired with a deferred send. Nothing reaches the
        /// device until the caller invokes the Func, so the caller controls timing and error
        /// handling per module.
        /// </summary>
        public IEnumerable<Tuple<Module, Func<ServiceMessage>>> Send(Device device)
        {
            foreach (var moduleRecords in GetStreams(device.SlotNumber)) 
                yield return
                    new Tuple<Module, Func<ServiceMessage>>(moduleRecords.Item1, () =>
                    {
                        // isDualSAM is read at invocation time. Since SAM1 is yielded after
                        // GetStreams sets the flag, its lambda sees this batch's value and blocks
                        // the calling thread for REBOOTWAIT_SAM1 ms.
                        if (moduleRecords.Item1.SlotNumber == SAM1 && isDualSAM)
                        {
                            System.Threading.Thread.Sleep(REBOOTWAIT_SAM1);
                        }

                        return device.SetStream(Resource.MainConfig, moduleRecords.Item2, moduleRecords.Item1.SlotNumber);
                    });
        }
        
        /// <summary>
        /// Same as Send(device), but a module is only offered when the online store has a module in
        /// that slot whose TypeId is not the empty type. Streams for skipped modules are still
        /// built and then dropped.
        /// </summary>
        public IEnumerable<Tuple<Module, Func<ServiceMessage>>> SendIfAvailable(Device device)
        {
            foreach (var moduleRecords in GetStreams(device.SlotNumber))
            {
                // Queries the online store again for every module streamed.
                var moduleEntry = onlineStore.All(new Module()).FirstOrDefault(m => m.SlotNumber == moduleRecords.Item1.SlotNumber);

                if (moduleEntry != null && moduleEntry.TypeId != ConfigurationRetrieve.EMPTY_TYPE_ID)
                {
                    yield return
                    new Tuple<Module, Func<ServiceMessage>>(moduleRecords.Item1, () =>
                    {
                        if (moduleRecords.Item1.SlotNumber == SAM1 && isDualSAM)
                        {
                            System.Threading.Thread.Sleep(REBOOTWAIT_SAM1);
                        }

                        return device.SetStream(Resource.MainConfig, moduleRecords.Item2, moduleRecords.Item1.SlotNumber);
                    });
                }
            }
        }

        /// <summary>
        /// Needs ModuleInformation for the module in the in-memory store. Examples: 2.0 gives
        /// false, 2.1 and 2.7 give true, 3.0 gives true, 1.9 gives false.
        /// </summary>
        public bool CanCommit(Module module)
        {
            var info = inMemoryStore.Single<ModuleInformation>(module.Id);
            return (info.SystemMajorRevision == SystemMajorRevision && info.SystemMinorRevision >= 1) || info.SystemMajorRevision > SystemMajorRevision;
        }

        /// <summary>
        /// Raises the edit store's "Send" callback before the cache is cleared and rebuilt for a
        /// new Prepare.
        /// </summary>
        private void BeforeSend()
        {
            Log.It("Before Send", () => editStore.RaiseCallback("Send"));
            cache.Clear();
        }

        public void Clean()
        {
            Log.It("Clean Configuration", () => editStore.RaiseCallback("Trim"));
        }

        /// <summary>
        /// Memoised until GetStreams resets isPrepared. isPrepared is set only when the rebuild,
        /// reassignment and update detection all finish without throwing.
        /// </summary>
        public IEnumerable<Module> Prepare(bool initialConfiguration = false)
        {
            if (isPrepared)
                return updates;

            var reassignments = new List<Tuple<Guid, Guid>>();
            // ModuleInformation records; their Number is matched against edit module slot numbers
            // below.
            var modules = inMemoryStore.All(new ModuleInformation()).ToList();

            BeforeSend();
            var store = editStore as Store;

            try
            {
                // Filled before the store turns read-only, so Reassign has every edit module's
                // records to work with.
                RebuildCacheFromDatabase();

                if (store != null)
                    store.IsReadOnly = true;

                // Collects (editId, inMemoryId) pairs for every non-virtual edit module whose slot
                // already has module information under a different id.
                foreach (var em in GetEditModules())
                {
                    var onModule = modules.FirstOrDefault(i => i.Number == em.SlotNumber);
                    if (IsVirtualModule(em)) continue;

                    // only reassign for modules with records in online store
                    if (onModule.IsNotNull() && onModule.Id != em.Id)
                        reassignments.Add(Tuple.Create(em.Id, onModule.Id));
                }
                Reassign(reassignments);
                updates = GetUpdates(initialConfiguration);
            }
            finally
            {
                // Runs even when reassignment or update detection throws, so the edit store never
                // stays read-only.
                if (store != null)
                    store.IsReadOnly = false;
            }
            isPrepared = true;
            return updates;
        }

        /// <summary>
        /// Clears the cache, then loads and caches the records of every non-RCM edit module.
        /// </summary>
        public void RebuildCacheFromDatabase()
        {
            cache.Clear();
            var modules = GetEditModules();

            // Cache all modules in the edit store
            foreach (var m in modules)
                RetrieveAndCacheEditStoreRecords(m);
        }

        /// <summary>
        /// Rebuilds the cache a second time because Reassign has written the reassigned records
        /// back into the edit store.
        /// </summary>
        private List<Module> GetUpdates(bool initialConfiguration)
        {
            RebuildCacheFromDatabase();
            var all = GetEditModules(); // Cached at this point, need to have heirarchy of all after update
            // The non-short-circuit | runs IsModifiedModule for every module even when
            // initialConfiguration is true, so its logging and caching always happen. With
            // initialConfiguration set, every module is returned.
            var localUpdates = all.Where(em => IsModifiedModule(em) | initialConfiguration).ToList();

            var allCachedModuleRecords = new List<Record>();
            all.Each(em => allCachedModuleRecords.Append(cache[em.Id]));
            // The relay text is empty unless inDebug, so outside debug mode this logs an empty
            // string.
            Log.AtError(LogRelayConfiguration(allCachedModuleRecords));

            AlignConfigurationTimeStamps(localUpdates);

            return localUpdates;
        }

        /// <summary>
        /// All modules in one call get the same UtcNow value. Both the cached Module record that
        /// will be streamed and the passed module receive it, and each module id must already be a
        /// cache key.
        /// </summary>
        public void AlignConfigurationTimeStamps(IEnumerable<Module> updates)
        {
            var dateTimeNow = DateTime.UtcNow;
            foreach (var mod in updates)
            {
                var cached = cache[mod.Id].OfType<Module>().FirstOrDefault(m => m.Id == mod.Id);
                if (cached != null)
                {
                    cached.ConfigTimestamp = dateTimeNow;
                    mod.ConfigTimestamp = cached.ConfigTimestamp;
                }
            }
        }

        /// <summary>
        /// Excludes RCM-template modules. The query is lazy, so each enumeration reads the edit
        /// store again.
        /// </summary>
        private IEnumerable<Module> GetEditModules()
        {
            return editStore.All(new Module()).Where(m => !m.TemplateId.Equals(ConfigurationRetrieve.RCM_TEMPLATE_ID));
        }

        /// <summary>
        /// Renumbers the cached records of edit modules onto the in-memory ids paired with them,
        /// writes every cached record back to the edit store, and files the moved records under the
        /// new ids.
        /// </summary>
        private void Reassign(List<Tuple<Guid, Guid>> reassignments)
        {
            if (reassignments.Count > 0)
            {
                Log.AtDebug("Reassignment Count: " + reassignments.Count);
                // inputs holds the records of the edit modules being reassigned, and all holds
                // every cached record of every module. Trimming inputs keeps some record kinds on
                // their old ids while the rest of all is updated around them.
                var inputs = cache.Where(p => reassignments.Any(g => g.Item1 == p.Key)).Aggregate((IList<Record>)new List<Record>(), (a, s) => a.Append(s.Value));
                
                var all = cache.Aggregate((IList<Record>)new List<Record>(), (a, s) => a.Append(s.Value));
                TrimReassignInputs(inputs);
                Record.ReassignIds(inputs, all, false, reassignments);
                var rebuildCache = new Dictionary<Guid, IEnumerable<Record>>();

                // Each in-memory id takes the record set cached under its edit id. The edit-id
                // keys stay in the cache until the next rebuild.
                foreach (var r in reassignments)
                    rebuildCache[r.Item2] = cache[r.Item1];
 
                // Runs before the write-back, so empty modules whose id clashes with a new key are
                // renumbered in what gets sent.
                ReguidConflictingEmptyModules(all, rebuildCache);

                editStore.Send(all.ToStream());

                foreach (var k in rebuildCache.Keys)
                    cache[k] = rebuildCache[k];
            }
        }

        // PhaseTriggerChannel and InputBlocks should not be reassigned, it causes issues with data uploaded during hardware switchouts
        private void TrimReassignInputs(IList<Record> inputs)
        {
            // Loops over a copy so records can be removed from inputs during the loop. TagOrder,
            // Tag and GroupLineNameAssociation records are always left out of reassignment;
            // Channel and InputBlock records only under the checks below.
            foreach (var input in new List<Record>(inputs))
            {
                if (input is TagOrder) inputs.Remove(input);
                if (input is Tag) inputs.Remove(input);
                if (input is Channel) TrimRemotePhaseTriggerAssociation(inputs, input);
                if (input is InputBlock) TrimInputBlock(inputs, input);
            
                if (input is GroupLineNameAssociation) inputs.Remove(input);
            }
        }

        /// <summary>
        /// Applies only when a GroupLine among the inputs points to this input block. The block is
        /// dropped when some other module in the edit store has a GroupLine on it and that module
        /// also exists in the online store.
        /// </summary>
        private void TrimInputBlock(IList<Record> inputs, Record input)
        {
            if (inputs.Any(x => x is GroupLine && (x as GroupLine).InputBlockId == input.Id))
            {
                var moduleIdsWithGroupLineAssociation = editStore.All(new GroupLine())
                    .Where(gl => gl.InputBlockId == input.Id).Select(gl => gl.ModuleId).Distinct().ToList();
                
                // Removes the block's own module, so a block used only by its own module is still
                // reassigned.
                moduleIdsWithGroupLineAssociation.Remove(((InputBlock) input).ModuleId);

                if (moduleIdsWithGroupLineAssociation.Any() &&
                    onlineStore.All(new Module()).Any(m => moduleIdsWithGroupLineAssociation.Any(mId => mId == m.Id)))
                {
                    inputs.Remove(input);
                }
            }
        }

        /// <summary>
        /// Applies only when a PhaseTrigger among the inputs uses this channel. It collects the
        /// other edit-store modules whose channels name this channel as their phase-trigger
        /// association.
        /// </summary>
        private void TrimRemotePhaseTriggerAssociation(IList<Record> inputs, Record input)
        {
            if (inputs.Any(x => (x as PhaseTrigger)?.ChannelId == input.Id))
            {
                // other modules in editStore with PT that is associated to this module's id
                var moduleIdsWithPTAssociation = editStore.All(new Channel())
                    .Where(c => c.PhaseTriggerAssociation == input.Id).Select(c=>c.ModuleId).Distinct().ToList();

                moduleIdsWithPTAssociation.Remove(((Channel)input).ModuleId); // not supporting remote assoc. to self in config

                // If online module exists with associated field from current Channel.Id (online store), drop
                if (moduleIdsWithPTAssociation.Any() && onlineStore.All(new Module()).Any(m => moduleIdsWithPTAssociation.Any(mId => mId == m.Id)))
                {
                    inputs.Remove(input);
                }
            }
        }
        
        /// <summary>
        /// Groups records by Id and resolves each id that occurs more than once. The groups are
        /// listed before any change, so edits made while resolving do not affect which groups are
        /// visited.
        /// </summary>
        public static void TrimDuplicates(IList<Record> records)
        {
            foreach (var dup in records.CountBy(x => x.Id).Values.Where(cb => cb.Count > 1).ToList())
            {
                // For TagOrder and GroupLineNameAssociation one copy is removed per call, so three
                // copies become two.
                if (dup.First() is TagOrder)
                {
                    records.Remove(dup.Last());
                }
                else if (dup.First() is Channel)
                {
                    RestoreDuplicatePhaseTriggerChannel(records, dup);
                }
                else if (dup.First() is GroupLineNameAssociation)
                {
                    records.Remove(dup.Last());
                }
                else if (dup.Any(d => d is SimulatorMeasurement) && dup.Any(d => d is Measurement))
                {
                    continue;
                }
                else if (dup.Any(d => d is ModuleInformation) && dup.Any(d => d is Module))
                {
                    continue;
                }
                else
                {
                    // Every copy gets a fresh id, including the first, so no record keeps the
                    // shared id.
                    foreach (var d in dup)
                    {
                        d.Id = Guid.NewGuid();
                    }
                    Log.AtError("Undocumented duplicate record exists. " + dup.First().GetType() + "::" + dup.Last().GetType());
                }
            }
        }

        /// <summary>
        /// Splits a channel id shared by several Channel records. The copy on the remote module
        /// keeps the id, each other copy (imposter) gets a new id, and for each record kind
        /// referencing the id one copy is repointed to each imposter. If any step cannot be
        /// matched, nothing is changed and an error is logged.
        /// </summary>
        private static void RestoreDuplicatePhaseTriggerChannel(IList<Record> records, List<Record> dup)
        {
            var success = false;

            // Identify phase trigger by matching the associated remote module id for the id of the duplicate record that was discovered
            var ptMeasurement = records.OfType<Measurement>().FirstOrDefault(m => m.ChannelId == dup.First().Id && m.IsPrimary);

            if (ptMeasurement.IsNotNull())
            {
                var ptSpeed = records.OfType<Speed>().FirstOrDefault(s => s.MeasurementId == ptMeasurement.Id);

                if (ptSpeed.IsNotNull())
                {
                    // The remote module is found from the speed's line number plus 4 on
                    // SlotNumberUI. For example, LineNumber 2 looks for SlotNumberUI 6.
                    var remoteModule = records.OfType<Module>().FirstOrDefault(m => m.SlotNumberUI == ptSpeed.LineNumber + 4);

                    if (remoteModule.IsNotNull())
                    {
                        // Collect the duplicate ids that need to be maintained, but weren't linked to the remote module id
                        var imposters = dup.Where(x => ((Channel)x).ModuleId != remoteModule.Id).ToList();
                        Log.AtWarning("Duplicate phase trigger channel found: " + dup.First().Id + " Count: " + imposters.Count);

                        var imposterReferences = new Dictionary<Record, IList<Record>>();

                        // Only records that reference the duplicate id through one of the listed
                        // fields go past the chain below; every other record is skipped by
                        // continue.
                        foreach (var record in records)
                        {
                            var queuedUnderOriginal = false;

                            if (record is Measurement imposterMeasurement && imposterMeasurement.ChannelId == dup.First().Id)
                            { }
                            else if (record is Tag imposterTag && imposterTag.SourceId == dup.First().Id)
                            { }
                            else if (record is Relationship imposterRelationship && imposterRelationship.ParentId == dup.First().Id)
                            { }
                            else if (record is PhaseTrigger imposterPhaseTrigger && imposterPhaseTrigger.ChannelId == dup.First().Id)
                            { }
                            else if (record is RecipCylinder imposterRecipCylinder && (imposterRecipCylinder.VerticalChannelId == dup.First().Id || imposterRecipCylinder.HorizontalChannelId == dup.First().Id || imposterRecipCylinder.CrankChannelId == dup.First().Id || imposterRecipCylinder.HeadChannelId == dup.First().Id))
                            { }
                            else if (record is Position imposterPosition && imposterPosition.ChannelId == dup.First().Id)
                            { }
                            else if (record is Contact imposterContact && imposterContact.ChannelId == dup.First().Id)
                            { }
                            else if (record is HydroChannel imposterHydro && imposterHydro.ChannelId == dup.First().Id)
                            { }
                            else
                            {
                                continue;
                            }

                            // A record joins an existing key's list when it is the same type and,
                            // for Measurement, Tag and Relationship, the same type ids. The first
                            // record of each kind becomes a key and is treated as belonging to the
                            // original channel.
                            foreach (var imposter in imposterReferences)
                            {
                                if (imposter.Key.GetType() == record.GetType())
                                {
                                    if (record is Measurement measurement && measurement.TypeId == ((Measurement)imposter.Key).TypeId)
                                    {
                                        queuedUnderOriginal = true;
                                        imposter.Value.Add(measurement);
                                    }
                                    else if (record is Tag tag && tag.TagTypeId == ((Tag)imposter.Key).TagTypeId)
                                    {
                                        queuedUnderOriginal = true;
                                        imposter.Value.Add(tag);
                                    }
                                    else if (record is Relationship relationship && relationship.TypeId == ((Relationship)imposter.Key).TypeId &&
                                             relationship.RelationshipTypeId == ((Relationship)imposter.Key).RelationshipTypeId)
                                    {
                                        queuedUnderOriginal = true;
                                        imposter.Value.Add(relationship);
                                    }
                                    else if (record is PhaseTrigger || record is RecipCylinder || record is Position || record is Contact || record is HydroChannel)
                                    {
                                        queuedUnderOriginal = true;
                                        imposter.Value.Add(record);
                                    }
                                }
                            }

                            if (!queuedUnderOriginal)
                            {
                                Log.AtWarning("Associated record found for original phase trigger: " + record.Id + " Type: " + record.GetType());
                                imposterReferences[record] = new List<Record>();
                            }
                            else
                            {
                                Log.AtError("**Associated record found for duplicate phase trigger: " + record.Id + " Type: " + record.GetType());
                            }
                        }

                        success = true;

                        // Each original reference must have exactly one queued sibling per
                        // imposter. Example: two imposters need exactly two matching measurements
                        // queued under each original measurement.
                        foreach (var imposter in imposterReferences)
                        {
                            if (imposter.Value.Count != imposters.Count)
                            {
                                success = false;
                                Log.AtError("***Associated record does not have the correct number to be divvied between original and imposters: " + imposter.Key.GetType() + " Id: " + imposter.Key.Id + " Count: " + imposter.Value.Count + " Should have: " + imposters.Count);
                            }
                        }

                        // On failure an empty list is iterated, so no ids or references change.
                        foreach (var imposter in success ? imposters : new List<Record>())
                        {
                            var newGuid = Guid.NewGuid();
                            // The relationship is built while imposter.Id still holds the shared
                            // id, so ChildId records the old id and ParentId the new one.
                            records.Add(new Relationship { Id = Guid.NewGuid(), ChildId = imposter.Id, ParentId = newGuid, TypeId = Relationship.HasFabricatedRecord, RelationshipType = RelationshipTypes.Association });
                            imposter.Id = newGuid;

                            foreach (var imposterReference in imposterReferences)
                            {
                                if (imposterReference.Value.Count > 0)
                                {
                                    var reference = imposterReference.Value[0];
                                    imposterReference.Value.Remove(reference);

                                    if (reference is Measurement referenceMeasurement)
                                        referenceMeasurement.ChannelId = newGuid;
                                    else if (reference is Tag referenceTag)
                                        referenceTag.SourceId = newGuid;
                                    else if (reference is Relationship referenceRelationship)
                                        referenceRelationship.ParentId = newGuid;
                                    else if (reference is PhaseTrigger referencePhaseTrigger)
                                        referencePhaseTrigger.ChannelId = newGuid;
                                    else if (reference is Position referencePosition)
                                        referencePosition.ChannelId = newGuid;
                                    else if (reference is Contact referenceContact)
                                        referenceContact.ChannelId = newGuid;
                                    else if (reference is HydroChannel referenceHyrdoChannel)
                                        referenceHyrdoChannel.ChannelId = newGuid;
                                    else if (reference is RecipCylinder referenceRecipCylinder)
                                    {
                                        // Only the first of the four channel fields that still
                                        // holds the shared id is repointed, one per imposter.
                                        if (referenceRecipCylinder.VerticalChannelId == dup.First().Id)
                                            referenceRecipCylinder.VerticalChannelId = newGuid;
                                        else if (referenceRecipCylinder.HorizontalChannelId == dup.First().Id)
                                            referenceRecipCylinder.HorizontalChannelId = newGuid;
                                        else if (referenceRecipCylinder.CrankChannelId == dup.First().Id)
                                            referenceRecipCylinder.CrankChannelId = newGuid;
                                        else if (referenceRecipCylinder.HeadChannelId == dup.First().Id)
                                            referenceRecipCylinder.HeadChannelId = newGuid;
                                    }
                                }
                            }
                        }

                        // Any reference still queued here was not given to an imposter, which also
                        // marks the whole resolution as failed.
                        var unassigned = false;

                        foreach (var imposterReference in imposterReferences)
                        {
                            foreach (var matchedReference in imposterReference.Value)
                            {
                                unassigned = true;
                                Log.AtError("--> Record: " + matchedReference.Id + " Type: " + matchedReference.GetType() + " was not reassigned to a duplicate channel of: " + dup.First().Id);
                            }
                        }

                        success = !unassigned && success;
                    }
                }
            }
            if (!success)
            {
                Log.AtError("Could not successfully resolve duplicate records: " + dup.First().Id + " Type: " + dup.First().GetType());
            }
        }

        /// <summary>
        /// Renumbers empty-template modules whose id is now a key in the rebuilt cache. The list is
        /// copied first because the ids change during the loop.
        /// </summary>
        private static void ReguidConflictingEmptyModules(IList<Record> all, Dictionary<Guid, IEnumerable<Record>> moduleCacheModifications)
        {
            foreach (var emptyModule in all.Where(r => r is Module && ((Module)r).TemplateId == ConfigurationRetrieve.EMPTY_MODULE_TEMPLATE_ID).ToList())
            {
                if (moduleCacheModifications.ContainsKey(emptyModule.Id)) // Module.Id will be in "editStore" records, only reassign the Id if the edit Id exists in the module cache
                {
                    // Only the module record itself is passed, so other records in all are not
                    // part of this call.
                    Record.ReassignId(new List<Record> { emptyModule }, emptyModule.Id, Guid.NewGuid());
                }
            }
        }

        /// <summary>
        /// Loads a module's branch from the edit store only on a cache miss and runs
        /// PrepareFirmware once per loaded record, so repeat calls return the same cached sequence.
        /// </summary>
        private IEnumerable<Record> RetrieveAndCacheEditStoreRecords(Module m)
        {
            if (!cache.TryGetValue(m.Id, out var record))
            {
                record = editStore.RetrieveBranch(m);
                record.Each(rec => rec.PrepareFirmware());
                cache[m.Id] = record;
            }
            return record;
        }

        /// <summary>
        /// A module counts as modified when ids were added or removed compared with the online
        /// branch, when any edit record has no online record with identical properties, or when an
        /// edit record's id appears in the functional-safety preview. Virtual modules are never
        /// modified.
        /// </summary>
        public bool IsModifiedModule(Module m)
        {
            if (IsVirtualModule(m)) return false;
            var editRecords = RetrieveAndCacheEditStoreRecords(m).ToList();
            // Online records get the same PrepareFirmware step as cached edit records, so the two
            // sides are compared in the same form.
            var onlineRecords = onlineStore.RetrieveBranch(m).ToList();
            onlineRecords.Each(rec => rec.PrepareFirmware());
            LogRelayConfiguration(editRecords);

            // notfound holds records only in the online store (deleted in the edit); added holds
            // records only in the edit store.
            var notfound = onlineRecords.Where(o => editRecords.All(r => r.Id != o.Id)).ToList();
            var added = editRecords.Where(r => onlineRecords.All(o => r.Id != o.Id)).ToList();

            if (notfound.Any() || added.Any())
            {
                var sbDel = new StringBuilder();

                if (notfound.Any())
                {
                    var deletedText = Environment.NewLine + "Module: " + m.Name + " Slot: " + m.SlotNumber + " has deleted records: " + notfound.Count();
                    Log.AtDebug(deletedText);
                    sbDel.AppendLine(deletedText);
                    sbDel.AppendLine("Deleted Types: ");
                    foreach (var rec in notfound)
                    {
                        sbDel.AppendLine("   " + rec.GetType());
                        Log.AtDebug(rec.PrettyPrint());
                    }
                }

                var sbAdd = new StringBuilder();
                if (added.Any())
                {
                    var addedText = Environment.NewLine + "Module: " + m.Name + " Slot: " + m.SlotNumber + " has added records: " + added.Count();
                    Log.AtDebug(addedText);
                    sbAdd.AppendLine(addedText);
                    sbAdd.AppendLine("Added Types: ");
                    foreach (var rec in added)
                    {
                        sbAdd.AppendLine("   " + rec.GetType());
                        Log.AtDebug(rec.PrettyPrint());
                    }
                }

                Log.AtWarning(sbDel.ToString());
                Log.AtWarning(sbAdd.ToString());

                return true;
            }

            var listOfFunctionSafetyModules = functionalSafetyLocker.IsNotNull() ? functionalSafetyLocker.FunctionalSafetyLockRackCommitPreview() : new List<Module>();

            // Returns at the first differing edit record, so changes listed after it are not
            // collected or logged.
            foreach (var edit in editRecords)
            {
                var changed = new List<string>();

                var matchingFunctionSafetyModules = listOfFunctionSafetyModules.FirstOrDefault(fs => fs.Id == edit.Id);

                // The same changed list is shared across the comparisons with every online record,
                // so it can hold entries from records that did not match this one.
                if (!onlineRecords.Any(on => on.AllPropertiesAreSameWithChangeReport(edit, new List<string>(), changed)) ||
                    matchingFunctionSafetyModules.IsNotNull()) 
                {
                    LogChanges(changed);
                    return true;
                }
            }

            return false;
        }

        private static void LogChanges(List<string> changed)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Changed Items: ");
            sb.AppendLine();
            foreach (var item in changed)
            {
                sb.AppendLine(item);
            }
            sb.AppendLine();
            sb.AppendLine("----------------------------------------------------------");
            Log.AtWarning(sb.ToString());
        }

        /// <summary>
        /// Builds a readable dump of GroupLine wiring only when inDebug; otherwise it returns an
        /// empty string.
        /// </summary>
        private string LogRelayConfiguration(List<Record> records)
        {
            var sb = new StringBuilder();

            if (inDebug)
            {
                var allModules = records.Where(er => er is Module).Cast<Module>().ToList();
                var allInputBlocks = records.Where(er => er is InputBlock).Cast<InputBlock>().ToList();
                var allChannels = records.Where(er => er is Channel).Cast<Channel>().ToList();
                var allMeasurements = records.Where(er => er is Measurement).Cast<Measurement>().ToList();

                Func<Guid, Module> getModule = moduleId => allModules.SingleOrDefault(mod => mod.Id == moduleId);
                Func<Guid, InputBlock> getInputBlock = inputBlockId =>
                {
                    var found = allInputBlocks.FirstOrDefault(inBlock => inBlock.Id == inputBlockId);
                    if (found.IsNotNull())
                        return found;
                    return null;
                };
                Func<Guid, Channel> getChannel = channelId => allChannels.SingleOrDefault(ch => ch.Id == channelId);
                Func<Guid, Measurement> getMeasurement = measurementId => allMeasurements.SingleOrDefault(meas => meas.Id == measurementId);

                Func<GroupLine, String> isReaderOrWriter = groupLine => groupLine.IsWrite ? "Is Writer" : "Is Reader";

                sb.AppendLine();
                sb.AppendLine("LOGGING RELAY CONFIGURATION: -----------------------------------");
                sb.AppendLine();
                foreach (var rec in records.Where(er => er is GroupLine).Cast<GroupLine>())
                {
                    // GroupLines with a shared or block association get only their line number and
                    // module id; all others get full detail and their measurement chain.
                    if (rec.AssociatedSharedOrBlockId != Guid.Empty)
                    {
                        sb.AppendLine("Shared Or GroupLine: ");
                        sb.AppendLine("   GroupLine.LineNumber: " + rec.LineNumber);
                        sb.AppendLine("   GroupLine.ModuleId: " + rec.ModuleId);
                    }
                    else
                    {
                        sb.AppendLine("GroupLine: ");
                        sb.AppendLine("   GroupLine.LineNumber: " + rec.LineNumber);
                        sb.AppendLine("   GroupLine.ModuleId: " + rec.ModuleId);
                        sb.AppendLine("   GroupLine.TagName: " + rec.TagName);
                        sb.AppendLine("   GroupLine.Operation: " + rec.Operation);
                        sb.AppendLine("   GroupLine.InputType: " + rec.InputType);
                        sb.AppendLine("   GroupLine.InputBlockId: " + rec.InputBlockId);
                        sb.AppendLine("   GroupLine.Severity: " + rec.Severity);
                        sb.AppendLine("   Reader or Writer: " + isReaderOrWriter(rec));
                        sb.AppendLine("   NotOKVotesTrue: " + rec.NotOKVotesTrue);
                        sb.AppendLine("   BypassVotesTrue: " + rec.BypassVotesTrue);
                        sb.AppendLine("   GroupLine.ParentModule.SlotNumber (Source Slot): " + rec.Parent.SlotNumberUI);
                        var inputBlock = getInputBlock(rec.InputBlockId);
                        if (inputBlock.IsNotNull())
                        {
                            sb.AppendLine("   GroupLine.ChanneNumber, (InputBlock.NumberUI): " + inputBlock.NumberUI);
                            sb.AppendLine("   GroupLine.SlotNumber, (InputBlock.SlotNumberUI): " + inputBlock.SlotNumberUI);
                        }
                        else
                        {
                            sb.AppendLine("   GroupLine.InputBlockId Lookup: NULL");
                        }

                        sb.AppendLine();
                        sb.AppendLine("GroupLine.ModuleId Confirmation: ");
                        sb.AppendLine("   Module: " + getModule(rec.ModuleId));
                        sb.AppendLine();
                        if(rec.Measurements.Count == 0)
                            sb.AppendLine("NO MEASUREMENTS");
                        else
                            sb.AppendLine("GroupLine::Channel::Measurements: ");

                        foreach (var m in rec.Measurements)
                        {
                            // Each measurement id is resolved in the given records and then
                            // followed through its ParentId to the channel.
                            if (getMeasurement(m) == null)
                            {
                                sb.AppendLine("  Measurement: " + m + " Lookup: NULL");
                                continue;
                            }
                            sb.AppendLine("  Channel: ");
                            sb.AppendLine("       Channel.Id: " + getMeasurement(m).ParentId);
                            sb.AppendLine("       Channel.ToString: " + getChannel(getMeasurement(m).ParentId));
                            sb.AppendLine("       Channel.Type: " + getChannel(getMeasurement(m).ParentId).Meta);
                            sb.AppendLine("       Channel.Number: " + getChannel(getMeasurement(m).ParentId).ChannelNumberUI);
                            sb.AppendLine("          Measurement: ");
                            sb.AppendLine("            MeasurmentId: " + m);
                            sb.AppendLine("            Measurement.ToString: " + getMeasurement(m));
                            sb.AppendLine();
                        }
                    }
                }
                sb.AppendLine("DONE LOGGING RELAY CONFIG ---------------------------------------");
                sb.AppendLine();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Static, so the registrations are shared by every instance. Callbacks are never removed
        /// and are not checked for duplicates, so registering the same action twice runs it twice.
        /// </summary>
        private static readonly List<Action> UnsubscribeSubscriptions = new List<Action>();
        private static readonly List<Action> SubscribeSubscriptions = new List<Action>();

        public static void RegisterUnsubscribeForChanges(Action callback)
        {
            UnsubscribeSubscriptions.Add(callback);
        }

        public static void RegisterSubscribeForChanges(Action callback)
        {
            SubscribeSubscriptions.Add(callback);
        }

        /// <summary>
        /// Runs the registered callbacks in registration order on the calling thread. An exception
        /// from one callback stops the rest.
        /// </summary>
        public static void UnsubscribeForChanges()
        {
            foreach (var action in UnsubscribeSubscriptions)
            {
                action();
            }
        }

        public static void SubscribeForChanges()
        {
            foreach (var action in SubscribeSubscriptions)
            {
                action();
            }
        }

        /// <summary>
        /// Empty-slot and RCM-template modules count as virtual. They are skipped for reassignment
        /// and never reported as modified.
        /// </summary>
        private static bool IsVirtualModule(Module m)
        {
            if (m.TemplateId.Equals(ConfigurationRetrieve.EMPTY_MODULE_TEMPLATE_ID)
                || m.TemplateId.Equals(ConfigurationRetrieve.RCM_TEMPLATE_ID))
                return true;

            return false;
        }
    }
}
