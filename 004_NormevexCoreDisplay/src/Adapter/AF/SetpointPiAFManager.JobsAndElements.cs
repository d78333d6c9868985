/*
 * Connects this partial manager to an AF database, queues job start and stop requests, routes
 * per-rack PI reads and writes to the matching data writer, and builds the AF element tree of
 * instrument root, service and rack. IsInitialized, under AFLock, reconnects when needed and then
 * runs the verification steps. Job requests go into jobQueue through SetJobStatus, UpdateJob and
 * QueueJob, and ProcessJobs later drains them against jobService once the database can take them.
 * ConfigureInstrumentRoot calls ConfigureService, which calls ConfigureRack, and each level
 * records its element and key attributes in the shared maps the validators read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.PI;
using Normevex.Core;
using Normevex.Core.Extensions;
using Normevex.Core.Model;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.DataTranslator;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using Normevex.Core.Domain.Service;
using IO=System.IO;
using Normevex.CoreDisplay.Adapter;
using Normevex.CoreDisplay.Adapter.AF;
using Setpoint.Core.Domain;
using Machine = Setpoint.Core.Domain.Machine;
using Setpoint.Core.Service.Adapter;
using static Normevex.Core.Log;

namespace Normevex.CoreDisplay.Adapter.AF
{
    public partial class SetpointPiAFManager : IAFManager, IAFManagerEvents
    {
        #region Instance Methods

        /// <summary>
        /// Returns the element mapped to id, or null when the map has no such key, because
        /// TryGetValue leaves the out value at its default.
        /// </summary>
        private static AFElement GetElement(Guid id, IDictionary<Guid, AFElement> afElementMap)
        {
            AFElement e;
            afElementMap.TryGetValue(id, out e);
            return e;
        }

        public bool IsInitialized(string serverName, string databaseName, string path, RackCollectionConfiguration deviceConfig)
        {
            // The whole check runs under AFLock, so it cannot overlap UpdateJob, ProcessJobs or
            // another initialization.
            lock (AFLock)
            {
                try
                {
                    //this must be at the top of this class
                    if (WritePiDataOnly) return true;

                    // The steps run in order: the connection check comes first, because it may
                    // replace TestDatabase and clear the verification flags the later steps run
                    // against.
                    VerifyAfDatabaseExists(serverName, databaseName, deviceConfig.Id);
                    VerifyUOMDatabase();
                    VerifyDatabaseLibrary(path);
                    ImportAFExtensions(path);
                    VerifyDatabaseExtendedProperties();
                }
                catch (Exception ex)
                {
                    //there was a problem with AF and the PIsystem should be available now
                    if (TestDatabase != null)
                    {
                        // On any failure with a database in place, its PI system is disconnected
                        // and TestDatabase is cleared, so the next call goes through a full
                        // reconnect; the exception still propagates to the caller.
                        ex.Log("AF Database: " + TestDatabase.Name + " has been disconnected");
                        TestDatabase.PISystem.Disconnect();
                        TestDatabase = null;
                    }
                    throw;
                }
            }
            return true;
        }

        /// <summary>
        ///     Method to set the job information
        /// </summary>
        /// <param name="isJobAware">True if current job</param>
        /// <param name="rackRootName">Rackroot name</param>
        public void SetJobStatus(bool isJobAware, string rackRootName)
        {
            // The new root name is stored before UpdateJob runs, so UpdateJob's comparison matches
            // unless the name is null or empty, in which case a forced stop is queued ahead of the
            // start.
            this.isJobAware = isJobAware;
            jobRootName = rackRootName;
            UpdateJob(true, rackRootName);
        }


        /// <summary>
        ///     Method to update the job status as data is received
        /// </summary>
        /// <param name="isCollecting">True if collecting data</param>
        /// <param name="rackRootPath">Assumed path for the rack name</param>
        public void UpdateJob(bool isCollecting, string rackRootPath, bool forceStop = false)
        {
            // When the path is empty or differs from jobRootName (compared without case), a forced
            // stop is queued first, then the requested entry; both entries carry jobRootName, not
            // rackRootPath.
            lock (AFLock)
            {
                if (rackRootPath.IsNullOrEmpty() || string.Compare(jobRootName, rackRootPath, true, GetCulture()) != 0)
                    QueueJob(isCollecting, true);

                // With forceStop true this entry becomes a stop, whatever isCollecting says.
                QueueJob(isCollecting, forceStop);
            }
        }


        /// <summary>
        ///     Method to put job start or stop on the stack
        /// </summary>
        /// <param name="isCollecting">True if collecting data</param>
        private void QueueJob(bool isCollecting, bool forceStop = false)
        {
            //don't bother queuing until this adapter knows who it is
            if (isJobAware || (jobQueue.Count > 0 && forceStop))
                jobQueue.Add(Tuple.Create(!forceStop && isCollecting, jobRootName, DateTime.Now));
        }


        /// <summary>
        ///     Method to process job start or stop stack.  Call when the database is connected
        ///     <param name="canStart">Determines whether a job can be started or not</param>
        /// </summary>
        public void ProcessJobs(bool canStart)
        {
            // Nothing is processed until both the queue and the job service exist.
            if (jobQueue == null || jobService == null) return;

            // Iterating a snapshot lets entries be removed from jobQueue inside the loop. The lock
            // is taken per entry, so other callers can queue jobs between entries.
            foreach (var jobData in jobQueue.ToList())
                lock (AFLock)
                {
                    var start = jobData.Item1;
                    var rootPath = jobData.Item2;
                    var timestamp = jobData.Item3;
                    // For a start entry, the job is started only when the database is ready, the
                    // adapter is job-aware and the entry's name still equals the current root
                    // name. A start entry for an old name is dropped with a warning.
                    if (start)
                    {
                        //can only start a job when the database is ready.  
                        //But checking database in each walk until it's there will take a lot of time
                        //so there needs to be a check that the job is still valid before writing into the job table
                        if (canStart)
                        {
                            if (isJobAware)
                            {
                                if (string.Compare(jobRootName, rootPath, true, GetCulture()) == 0)
                                {
                                    // The local queue timestamp is converted to UTC before it goes
                                    // to the job service.
                                    var success = jobService.StartJob(rootPath, timestamp.ToUniversalTime());
                                    Core.Client.Diagnostics.IncrementResetMapBy(jobRootName + " TestRunStarted");
                                    AtInfo("Job " + rootPath + " " + (success ? "successfully started" : "failed to start"));
                                }
                                else
                                {
                                    AtWarning("Job " + rootPath + " is no longer valid.  Removing from list.");
                                }
                            }
                            // A start entry is removed once canStart is true, even when no job was
                            // started because the adapter is not job-aware.
                            jobQueue.Remove(jobData);
                            Core.Client.Diagnostics.IncrementResetMapBy(jobRootName + " TestRunRemoved");
                        }
                        else
                        {
                            if (isJobAware && TestDatabase == null)
                                AtWarning("Cannot start job " + rootPath + " at this time.  Database must be configured before starting a job.");
                            // Stopping at the first start that cannot run leaves it and every
                            // later entry queued in their original order, so a later stop is never
                            // sent before that start.
                            break;
                        }
                    }
                    else
                    {
                        // Stop entries are sent whenever the adapter is job-aware, whatever
                        // canStart is, and are always removed from the queue.
                        if (isJobAware)
                        {
                            var success = jobService.StopJob(rootPath, timestamp.ToUniversalTime());
                            Core.Client.Diagnostics.IncrementResetMapBy(jobRootName + " TestRunStopped");
                            AtInfo("Job " + rootPath + " " + (success ? "successfully stopped" : "failed to stop"));
                        }
                        jobQueue.Remove(jobData);
                        Core.Client.Diagnostics.IncrementResetMapBy(jobRootName + " TestRunRemoved");
                    }
                }
        }

        
        /// <summary>
        /// Clears the error flag and the three verification flags. VerifyAfDatabaseExists calls
        /// this after it creates a new database.
        /// </summary>
        public void ResetVerifications()
        {
            isInError = false;
            hasVerifiedUOMDatabase = false;
            hasVerifiedDatabaseLibrary = false;
            hasVerifiedDatabaseExtendedProperties = false;
        }

        /// <summary>
        /// Marks the manager as in error, which makes the next VerifyAfDatabaseExists reconnect. It
        /// also drops every rack's data writer, so reads through the lookup methods below return
        /// defaults and WriteData throws until writers are added again.
        /// </summary>
        public void SetInError()
        {
            isInError = true;

            AtWarning("Clearing PI data writer map: " + piDataWriterMap.Count);
            piDataWriterMap.Clear();
            Reset();
        }

        /// <summary>
        /// The rack lookup methods return false, an empty value or an empty map when
        /// piDataWriterMap has no writer for rackId.
        /// </summary>
        public bool HasId(Guid rackId, Guid id)
        {
            PiDataWriter piDataWriter;
            return piDataWriterMap.TryGetValue(rackId, out piDataWriter) && piDataWriter.HasId(id);
        }

        public bool HasData(Guid rackId, Guid id)
        {
            PiDataWriter piDataWriter;
            return piDataWriterMap.TryGetValue(rackId, out piDataWriter) && piDataWriter.HasData(id);
        }

        public TimeSeriesData GetHeartbeat(Guid rackId, Guid id)
        {
            PiDataWriter piDataWriter;
            return piDataWriterMap.TryGetValue(rackId, out piDataWriter) ? piDataWriter.GetHeartbeat(id) : new TimeSeriesData();
        }

        public IDictionary<Guid, IDictionary<SetpointTagType, PIPoint>> GetTagMap(Guid rackId)
        {
            PiDataWriter piDataWriter;
            if(!piDataWriterMap.TryGetValue(rackId, out piDataWriter))
            {
                return new Dictionary<Guid, IDictionary<SetpointTagType, PIPoint>>();
            }

            // Returns the writer's own map, not a copy made here.
            return piDataWriter.TagMap;
        }
            
        /// <summary>
        /// Unlike the other rack lookups, a missing writer here is logged with the map size and
        /// raised as MissingFieldException instead of being ignored.
        /// </summary>
        public double WriteData(Guid rackId, IList<TimeSeriesData> data, bool isCompressed, bool toBeReplaced, string owner)
        {
            PiDataWriter piDataWriter;
            if (!piDataWriterMap.TryGetValue(rackId, out piDataWriter))
            {
                AtWarning("Failed to write data for rack: " + rackId + " The pi data writer is not found: " + piDataWriterMap.Count);
                throw new MissingFieldException("Pi Data Writer");
            }
            
            return piDataWriter.WriteData(data, isCompressed, toBeReplaced, owner);
        }

        public bool CanReplaceValues(Guid rackId)
        {
            PiDataWriter piDataWriter;
            return piDataWriterMap.TryGetValue(rackId, out piDataWriter) && piDataWriter.CanReplaceValues;
        }

        /// <summary>
        /// Matches serverName without case against the connected system's name and each of its
        /// aliases. TestDatabase and its PISystem must be non-null; the caller's short-circuit
        /// checks ensure this.
        /// </summary>
        private bool IsConnectedPiSystem(string serverName)
        {
            var aliasNames = TestDatabase.PISystem.AliasNames.ToList();
            aliasNames.Add(TestDatabase.PISystem.Name);
            return aliasNames.Any(alias => string.Compare(serverName, alias, true, GetCulture()) == 0);
        }

        private void VerifyAfDatabaseExists(string serverName, string databaseName, Guid recordId)
        {
            // A reconnect happens when there is no database, it was deleted, its PI system is
            // missing or disconnected, the server or database name no longer matches, or an error
            // was flagged.
            if (TestDatabase == null || TestDatabase.IsDeleted || TestDatabase.PISystem == null || !TestDatabase.PISystem.ConnectionInfo.IsConnected
                || !IsConnectedPiSystem(serverName) || string.Compare(TestDatabase.Name, databaseName, true, GetCulture()) != 0 || isInError)
            {
                // Every known PI system is disconnected and the list refreshed before the server
                // is looked up by name and connected, using Credential when one is set.
                var piSystems = new PISystems();
                piSystems.DisconnectAll();
                piSystems.Refresh(true);

                var piSystem = piSystems[serverName];

                piSystem.Refresh();
                if (Credential != null) piSystem.Connect(Credential);
                else piSystem.Connect();


                AtInfo("PISystem name: " + piSystem.Name + " Id: " + piSystem.ID);
                foreach (var alias in piSystem.AliasNames) AtInfo(" -->Alias: " + alias);
                AtInfo("PISystem is connected: " + piSystem.ConnectionInfo.IsConnected);
                AtInfo("PISystem number of databases: " + piSystem.Databases.Count);
                // These log lines report the state of the old TestDatabase, which shows which
                // reconnect condition held. They run before the database is replaced.
                AtInfo("Database is null: " + (TestDatabase == null));
                AtInfo("Database is deleted: " + (TestDatabase != null && TestDatabase.IsDeleted));
                AtInfo("Pi System is null: " + (TestDatabase != null && TestDatabase.PISystem == null));
                AtInfo("Not connected to Pi System: " + (TestDatabase?.PISystem != null && !TestDatabase.PISystem.ConnectionInfo.IsConnected));
                AtInfo("Change of Pi System Host Name: " + (TestDatabase?.PISystem != null ? TestDatabase.PISystem.ConnectionInfo.Host : string.Empty) + " was: " + serverName);
                AtInfo("Change of AF Database Name: " + (TestDatabase != null ? TestDatabase.Name : string.Empty) + " was: " + databaseName);
                AtInfo("Is in error: " + isInError);

                // The verification flags are cleared and NewAFDatabase is called after the new
                // database is in place, so the later steps in IsInitialized run against it.
                TestDatabase = databaseManager.Create(piSystem, databaseName);

                ResetVerifications();
                NewAFDatabase(recordId);
            }

            // The exception is also reached when no reconnect was needed but TestDatabase is still
            // null.
            if (TestDatabase == null)
            {
                throw new AFDatabaseConnectionException(serverName, databaseName);
            }
        }

        /// <summary>
        /// This check requires piTagMap to hold an entry for the rack record's id before any
        /// element work starts.
        /// </summary>
        private IList<AFValue> ConfigureRack(SystemRecord rackRecord, string rackName, IList<Record> configRecords, AFElement element, AFElement parent, PIServer piServer,
            string rackVersion, string rootPath, IDictionary<Guid, AFElement> afElementMap, 
            IDictionary<Guid, IList<AFAttribute>> afAttributeMap, IDictionary<Guid, IDictionary<SetpointTagType, PIPoint>> piTagMap)
        {
            (!piTagMap.ContainsKey(rackRecord.Id)).Throws<MissingFieldException>("Tag map does not contain point for rack: " + rackRecord.Id);

            // A rack element is created under parent only when none was passed in. An existing one
            // only has its template brought up to the rack template.
            if (element == null) element = CreateRack(rackRecord, rackName, parent);
            
            //UpdateTemplate override
            var desiredTemplate = GetTemplate(NormevexAFElementType.Rack);

            if (element != null)
            {
                UpdateTemplate(element, desiredTemplate);
            }

            // Attribute names go through myPropertyMap, so the two sequence-number attributes are
            // looked up under their mapped names and stored for the rack id.
            var systemEventAttributeName = myPropertyMap.GetMappedPath("System Event Sequence Number");
            var alarmEventAttributeName = myPropertyMap.GetMappedPath("Alarm Event Sequence Number");
            afElementMap[rackRecord.Id] = element;
            afAttributeMap[rackRecord.Id] = new List<AFAttribute> {element.Attributes[systemEventAttributeName], element.Attributes[alarmEventAttributeName]};
            
            var validate = new AFNodeRack();
            // The rack id fills both the rack id and record id properties. The PI server name,
            // root path and rack version go to the validator as custom properties.
            var extraProperties = new Dictionary<string, object> { { GetRackIdProperty(), rackRecord.Id }, { GetRecordIdProperty(), rackRecord.Id } };
            var customPropertyList = new List<string> { piServer.Name, rootPath, rackVersion };
            return validate.Validate(element, rackRecord, rackName, configRecords, null, myPropertyMap, TestDatabase, GetVersion(), customPropertyList, afElementMap, extraProperties, piTagMap);
        }

        private IList<AFValue> ConfigureInstrumentRoot(IList<Record> configRecords, SystemRecord rackRecord, string rackName, AFElement existingInstrumentRoot, 
            string instrumentRoot, PIServer piServer, string rackVersion, string rootPath, IDictionary<Guid, AFElement> afElementMap, 
            IDictionary<Guid, IList<AFAttribute>> afAttributeMap, IDictionary<Guid, IDictionary<SetpointTagType, PIPoint>> piTagMap)
        {
            var result = new List<AFValue>();

            // Without an existing root, the asset path formed by joining rootPath and
            // instrumentRoot is created first. A top-level root element with the translated name
            // is then created.
            if (existingInstrumentRoot == null)
            {
                CreateAssets(TestDatabase, null, string.Empty, IO.Path.Combine(rootPath, instrumentRoot), new List<AFElement>(), afElementMap);
                existingInstrumentRoot = CreateInstrumentRoot(null, "InstrumentRoot".Translate(GetCulture()));
            }

            //UpdateTemplate override
            var desiredTemplate = GetTemplate(NormevexAFElementType.InstrumentRoot);
            // The template is replaced and applied only when it differs from the instrument root
            // template.
            if (existingInstrumentRoot != null && existingInstrumentRoot.Template != desiredTemplate)
            {
                existingInstrumentRoot.Template = desiredTemplate;
                existingInstrumentRoot.ApplyChanges();
            }
            afElementMap[existingInstrumentRoot.ID] = existingInstrumentRoot;
            // The service and rack are configured before the root is validated, so the element and
            // attribute maps passed to the root's validator already hold their entries.
            result.Append(ConfigureService(configRecords, rackRecord, rackName, existingInstrumentRoot, piServer, rackVersion, rootPath, afElementMap, afAttributeMap, piTagMap));

            var validate = new AFNodeInstrumentRoot();
            var extraProperties = new Dictionary<string, object> { { GetIsInstrumentRootProperty(), true.ToString() } };
            result.Append(validate.Validate(existingInstrumentRoot, null, "", configRecords, null, myPropertyMap, TestDatabase, GetVersion(), null, 
                afElementMap, extraProperties, piTagMap));
            return result;
        }

        private IList<AFValue> ConfigureService(
            IList<Record> configRecords, SystemRecord rackRecord, string rackName, AFElement parent, PIServer piServer, string rackVersion, string rootPath,
            IDictionary<Guid, AFElement> afElementMap, IDictionary<Guid, IList<AFAttribute>> afAttributeMap,
            IDictionary<Guid, IDictionary<SetpointTagType, PIPoint>> piTagMap)
        {
            IList<AFValue> result = new List<AFValue>();

            // The service element is created or fetched under parent with a name from the service
            // prefix and the machine name.
            var serviceElement = CreateService(parent);

            // The service is keyed under Guid.Empty in all three maps, so piTagMap must hold an
            // entry for Guid.Empty.
            Guid id = Guid.Empty;
            (!piTagMap.ContainsKey(id)).Throws<MissingFieldException>("Tag map does not contain point for service: " + id);

            //UpdateTemplate override
            var desiredTemplate = GetTemplate(NormevexAFElementType.Service);
            if (serviceElement != null)
            {
                UpdateTemplate(serviceElement, desiredTemplate);
            }

            var heartbeatName = myPropertyMap.GetMappedPath("Service Heartbeat");
            afElementMap[id] = serviceElement;
            afAttributeMap[id] = new List<AFAttribute> { serviceElement.Attributes[heartbeatName] };

            // A rack found in the map is reused only if its parent has the service's name.
            // Otherwise it is discarded, and ConfigureRack creates a new rack under this service.
            var rackElement = GetElement(rackRecord.Id, afElementMap);
            if (serviceElement != null && rackElement != null
                && rackElement.Parent.Name != serviceElement.Name)
            {
                rackElement = null;
            }

            if (serviceElement != null && rackElement != null
                && rackElement.Parent.Name != serviceElement.Name)
            {
                rackElement = null;
            }

            // Rack configuration runs before service validation, so the service's validator sees
            // the rack's entries in afElementMap.
            result.Append(ConfigureRack(rackRecord, rackName, configRecords, rackElement, serviceElement, piServer, rackVersion, rootPath, afElementMap, 
                afAttributeMap, piTagMap));

            var validate = new AFNodeService();
            var customPropertyList = new List<string> { piServer.Name };
            result.Append(validate.Validate(serviceElement, null, "", configRecords, null, myPropertyMap, TestDatabase, GetVersion(), customPropertyList, afElementMap, null, 
                piTagMap));

            // The channels considered are those whose parent is the rack's module. names is taken
            // before any renaming, so duplicate counts use the original names.
            var virtualChannels = configRecords.OfType<Channel>().Where(rec => rec.ParentId == rackRecord.ModuleId);
            var total = 0;
            var names = virtualChannels.Select(x => x.Name).ToList();
            foreach (var vChan in virtualChannels)
            {
                // Only simulated-data channels get an asset path, built from the parent, service
                // and rack names. total counts every simulated channel seen so far, including
                // unrenamed ones.
                if (vChan.TypeId == Channel.GenericSimulatedDataChannelType)                
                {
                    vChan.AssetPath = GetOverallChannelAssetPath(parent.Name, serviceElement.Name, rackName);
                    total++;
                    //in the event of multiple channels with the same name, they need to be append with an integer
                    vChan.Name = names.Count(n => n == vChan.Name) <= 1 ? vChan.Name : vChan.Name += total.ToString();
                }
            }

            return result;
        }


        private AFElement CreateRecipThrow(RecipThrow recipThrow, IList<Record> configRecords,
            AFElement rackElement, string rootPath, Channel channel, IList<AFElement> assetNodes, IDictionary<Guid, AFElement> afElementMap)
        {
            var afNode = new AFNodeRecipThrow();
            // The channel's asset path is resolved against the config records, and CreateAssets
            // builds that element chain; the throw element is then created under the chain's
            // result.
            var assetElement = CreateAssets(TestDatabase, rackElement, rootPath, channel.AssetPath.ResolvePath(configRecords, channel), assetNodes, afElementMap);
            return afNode.Create(recipThrow.Name.Trim(), TestDatabase, assetElement, GetTemplate(NormevexAFElementType.RecipThrow));
        }

        private AFElement CreateRecipCylinder(RecipCylinder recipCylinder, IList<Record> configRecords, AFElement recipThrowElement,
            AFElement rackElement, string rootPath, Channel channel, IList<AFElement> assetNodes, IDictionary<Guid, AFElement> afElementMap)
        {
            var afNode = new AFNodeRecipCylinder();
            // The throw element is the parent when one is given. Only without it is the asset
            // chain resolved and created from the channel's path.
            var assetElement = recipThrowElement ?? CreateAssets(TestDatabase, rackElement, rootPath, channel.AssetPath.ResolvePath(configRecords, channel), assetNodes, afElementMap);
            return afNode.Create(recipCylinder.Name.Trim(), TestDatabase, assetElement, GetTemplate(NormevexAFElementType.RecipCylinder));
        }

        public AFElement CreateService(AFElement parent)
        {
            var afNode = new AFNodeService();
            // The service name is the service tag prefix plus this host's machine name, so every
            // host has its own service element.
            var serviceTagName = PiTagManager.ServiceTagPrefix + Environment.MachineName;
            return afNode.Create(serviceTagName, TestDatabase, parent, GetTemplate(NormevexAFElementType.Service));
        }

        public AFElement CreateInstrumentRoot(AFElement parent, string rootName)
        {
            var afNode = new AFNodeInstrumentRoot();
            return afNode.Create(rootName, TestDatabase, parent, GetTemplate(NormevexAFElementType.InstrumentRoot));
        }

        private AFElement CreateRack(SystemRecord rackRecord, string rackName, AFElement parent)
        {
            var afNode = new AFNodeRack();
            // The rack record's own name is used when no rack name is supplied.
            var afName = rackName.IsNotNullOrEmpty() ? rackName : rackRecord.RackName;
            return afNode.Create(afName, TestDatabase, parent, GetTemplate(NormevexAFElementType.Rack));
        }

        private AFElement CreateWaveform(Measurement meas, AFElement channelElement)
        {
            var afNode = new AFNodeWaveform();
            // Waveform and measurement names are trimmed before creation. The two methods differ
            // only in the node type and template used.
            var afElementName = meas.Name.Trim();
            return afNode.Create(afElementName, TestDatabase, channelElement, GetTemplate(NormevexAFElementType.Waveform));
        }

        public AFElement CreateMeasurement(Measurement meas, AFElement channelElement)
        {
            var afNode = new AFNodeMeasurement();
            var afElementName = meas.Name.Trim();
            return afNode.Create(afElementName, TestDatabase, channelElement, GetTemplate(NormevexAFElementType.Measurement));
        }

        private static string GetAfElementName(Channel channel)
        {
            var afElementName = channel.Name.Trim();
            // Hydro generator channels get a space and a translated suffix after the trimmed name.
            // Example: "Unit 1" becomes "Unit 1" followed by a space and the suffix. All other
            // channel types keep the trimmed name.
            if (channel.TypeId == CalculatedDescriptor.HydroGeneratorChannelTypeId)
            {
                //Note: we have to maintain the pattern for clients with Hydro Generators
                //1. Read the suffix from the resource file
                var afElementNameSuffix = "AFElementNameSuffixForHydroAsset".Translate();
                //2. Append that suffix to the channel name in the asset
                return afElementName + " " + afElementNameSuffix;
            }
            return afElementName;
        }

        public AFElement CreateChannel(Channel channel, AFElement parent, AFElementTemplate template)
        {
            var nodeChannel = new AFNodeChannel();
            var afElementName = GetAfElementName(channel);
            // Unlike the other creators, the template here comes from the caller instead of
            // GetTemplate.
            return nodeChannel.Create(afElementName, TestDatabase, parent, template);
        }

        public AFElement CreateMachine(Machine machine, AFElement parent, AFElementTemplate template)
        {
            var nodeMachine = new AFNodeMachine();
            // The machine element is named from the trimmed MachineAsset value, with the caller's
            // template.
            return nodeMachine.Create(machine.MachineAsset.Trim(), TestDatabase, parent, template);
        }
        #endregion
    }
}
