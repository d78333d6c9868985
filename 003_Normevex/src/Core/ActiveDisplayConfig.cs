/*
 * Loads a display configuration from an IStore into observable collections of trains, channels,
 * measurements, contacts, racks, slots, relays and modules, and keeps a Guid-keyed cache of Data
 * records that UpdateData refreshes in place. Start and the store's NewDatabase event both place a
 * reload on a BlockingCollection, and one background loop runs the queued work one task at a time,
 * so reloads never overlap. A reload walks the first DisplayRoot's trains, builds racks from its
 * slots, sets channel paths, rebuilds the cache, then sets IsConfigurationLoaded and raises
 * ConfigurationLoaded. Changes to bound collections are passed to Client.UI.Update callbacks. The
 * constructor also publishes the instance through StaticActive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;

using Normevex.Core.CommunicationDevice;
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Updates;

using Task = System.Threading.Tasks.Task;
using Module = Normevex.Core.Domain.Module;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;
using Autofac;
using Normevex.Core.Client;
using Normevex.Core.Client.Display;
using Normevex.Core.Client.Helpers;


namespace Normevex.Core
{
    public class ActiveDisplayConfig : IActiveDisplayConfig
    {

        #region Private Data

        /// <summary>
        /// Used both to join segments in AppendPath and, by its first character, to split them in
        /// SetChannelPathParts, so both sides stay consistent only while it is a single character.
        /// </summary>
        public const string PathSeparater = "\\";
        private IStore configurationStore;
        /// <summary>
        /// Maps machine, channel and measurement ids to their separator-joined paths. It is set to
        /// null at the start of each reload and recreated while trains are walked, so GetAssetPath
        /// returns an empty string until that point.
        /// </summary>
        private Dictionary<Guid, string> configurationNodes;
        private ObservableCollection<Record> trains = new ObservableCollection<Record>();
        private ObservableCollection<Record> racks = new ObservableCollection<Record>();
        private ObservableCollection<Slot> slots = new ObservableCollection<Slot>();
        private ObservableCollection<Machine> machines = new ObservableCollection<Machine>();
        private ObservableCollection<Channel> channels = new ObservableCollection<Channel>();
        private ObservableCollection<Measurement> measurements = new ObservableCollection<Measurement>();
        private ObservableCollection<Module> modules = new ObservableCollection<Module>();
        private ObservableCollection<Relay> relays = new ObservableCollection<Relay>();
        private ObservableCollection<Contact> contacts = new ObservableCollection<Contact>();
        private List<int> taskIdList = new List<int>();

        /// <summary>
        /// Holds unstarted tasks that DeQueueingLoop runs in insertion order on its one thread.
        /// </summary>
        private BlockingCollection<Task> messageQueue;
        private Task deQueueingTask;

        /// <summary>
        /// Keyed by Data.Id. BuildCache replaces the whole dictionary rather than clearing it, so
        /// code that captured the old reference keeps writing to the old instance.
        /// </summary>
        private Dictionary<Guid, Data> cache = new Dictionary<Guid, Data>();

        #endregion

        #region c'tor

        /// <summary>
        /// The loop starts before Start is called, so anything enqueued runs as soon as it is
        /// added. StaticActive is overwritten by every new instance.
        /// </summary>
        public ActiveDisplayConfig(IStore configStore)
            : base()
        {
            IsConfigurationLoaded = false;

            configurationStore = configStore;
            messageQueue = new BlockingCollection<Task>();
            // Must follow the queue's creation because the loop enumerates messageQueue
            // immediately.
            deQueueingTask = Task.Factory.StartAction(DeQueueingLoop, "ADC work");
            ActiveDisplayConfig.StaticActive = this;
        }

        public static ActiveDisplayConfig StaticActive { get; set; }

        #endregion

        #region IClientService Implementation

        /// <summary>
        /// Runs one load pass right away, then subscribes so later database changes arrive through
        /// NewDatabase.
        /// </summary>
        public void Start()
        {
            NewDatabaseEx();
            configurationStore.NewDatabase += this.NewDatabase;
        }

        // Handler for configurationStore.NewDatabase event
        public void NewDatabase()
        {
            NewDatabaseEx();
        }

        /// <summary>
        /// Incremented once per reload pass in ConfigurationStore_NewDatabase.
        /// </summary>
        private int newDbCounter = 0;
        /// <summary>
        /// Only acts when record is not null: hardBoot picks which of two admin commands is
        /// started, and each runs on its own background task, so the call returns without waiting.
        /// </summary>
        private static void IssueWebRelayRebootCommand(SystemRecord record, bool hardBoot = true)
        {
            if (record.IsNotNull())
            {
                if (hardBoot)
                {
                    Task.Factory.StartAction(() => ImageUtilities.ExecuteAdminCommand(@"C:\BootLoader\Debug\ForceRelayControl.exe", "ForceOff Relay=3"), "");
                }
                else
                {
                    Task.Factory.StartAction(() => ImageUtilities.ExecuteAdminCommand(@"C:\ImageCommands\RestartWindows.bat", ""), "");
                }
            }
        }
        /// <summary>
        /// Reads the first SystemRecord and, on a front-panel device, turns on the large override
        /// cursor and sets ExternalMouse when CursorVisible is set, or clears both otherwise. It
        /// then queues the reload. An exception before Enqueue is logged, and no reload is queued
        /// for that pass.
        /// </summary>
        private void NewDatabaseEx()
        {
            try
            {
                // FirstOrDefault yields null when the store has no SystemRecord, which leads to
                // the branch that clears the override cursor.
                var system = configurationStore.All<SystemRecord>(new SystemRecord()).ToList().FirstOrDefault();

                if (Device.FrontPanel)
                {
                    if (system.IsNotNull() && system.CursorVisible)
                    {
                        Client.UI.Update(() =>
                        {
                            Device.ExternalMouse = true;
                            Mouse.OverrideCursor = new Cursor(@"C:\Windows\Cursors\aero_arrow_xl.cur");
                        });
                    }
                    else
                    {
                        Client.UI.Update(() =>
                        {
                            Device.ExternalMouse = false;
                            Mouse.OverrideCursor = null;
                        });
                    }
                }
                // The reload runs on the queue thread, not on the caller's thread.
                Enqueue(() => { this.ConfigurationStore_NewDatabase(); });
            }
            catch (Exception ex)
            {
                Log.AtError(ex.Message);
                ex.Log("ActiveDisplayConfig::NewDatabase(): ".AppendAfter(ex.Message));
            }
        }

        /// <summary>
        /// The task is created but not started, because DeQueueingLoop runs it itself. Once Dispose
        /// has called CompleteAdding, Add throws InvalidOperationException.
        /// </summary>
        private void Enqueue(Action action)
        {
            Task task = new Task(() => { action.Invoke(); });
            messageQueue.Add(task);
        }

        /// <summary>
        /// GetConsumingEnumerable blocks while the queue is empty and ends only after
        /// CompleteAdding once the remaining tasks have run. Anything RunSynchronously throws is
        /// logged, and the loop goes on to the next task.
        /// </summary>
        private void DeQueueingLoop()
        {
            foreach (Task task in messageQueue.GetConsumingEnumerable())
            {
                try
                {
                    task.RunSynchronously();
                }
                catch (Exception ex)
                {
                    ex.Log("failed to process ADC task");
                }
            }
        }

        #endregion

        #region IConfigurationService Implementation

        /// <summary>
        /// Returns the stored path for a machine, channel or measurement id. For example, train
        /// "T1", machine "M1" and channel "Ch" give "T1\M1\Ch". Returns an empty string when no map
        /// exists yet or the id is unknown.
        /// </summary>
        public string GetAssetPath(Guid sourceId)
        {
            if (configurationNodes != null)
            {
                var result = configurationNodes.LookUpOrDefault(sourceId);
                if (result != null)
                    return result;
            }
            return string.Empty;
        }
        /// <summary>
        /// Searches modules, channels, measurements, relays and contacts, in that order, and
        /// returns the first record with a matching id, or null. Trains, racks and slots are not
        /// searched.
        /// </summary>
        public Record GetRecord(Guid id)
        {
            // AllRecords is lazy, so the search stops at the first match without visiting the
            // later collections.
            return AllRecords().FirstOrDefault(node => node.Id == id);
        }
        private IEnumerable<Record> AllRecords()
        {
            foreach (var node in Modules)
                yield return node;
            foreach (var node in Channels)
                yield return node;
            foreach (var node in Measurements)
                yield return node;
            foreach (var node in Relays)
                yield return node;
            foreach (var node in Contacts)
                yield return node;
        }
        #endregion

        #region Private helpers

        /// <summary>
        /// The loaded flag is cleared first, so observers see the configuration as unloaded for the
        /// whole rebuild. The public collections are cleared here only when trains already holds
        /// something.
        /// </summary>
        private void ConfigurationStore_NewDatabase()
        {
            IsConfigurationLoaded = false;
            newDbCounter++;

            if (trains.Count > 0)
            {
                Client.UI.Update(ClearPublicCollections);
            }

            try
            {
                CreateConfigInformation();
            }
            catch (System.Exception ex)
            {
                ex.Log("Create Config Information");
            }
        }


        /// <summary>
        /// If source is a measurement id, returns the channel named by that measurement's
        /// ChannelId. Otherwise source is treated as a channel id. Returns null when neither
        /// matches.
        /// </summary>
        public Channel GetCorrespondingChannel(Guid source)
        {
            Channel result = null;

            var measurementMatch = Measurements.FirstOrDefault(m => m.Id == source);
            if (measurementMatch == null)
            {
                result = Channels.FirstOrDefault(c => c.Id == source);
            }
            else
            {
                result = Channels.FirstOrDefault(c => c.Id == measurementMatch.ChannelId);
            }
            return result;
        }

        /// <summary>
        /// Does nothing when the configuration is already loaded. The order of steps matters:
        /// BuildRacks reads Channels, which the train walk fills; SetChannelPathParts needs
        /// configurationNodes and Channels; and BuildCache reads channels, measurements and slots.
        /// </summary>
        private void CreateConfigInformation()
        {
            if (!IsConfigurationLoaded)
            {
                if (!DeviceSelector.Selector.IsConnected)
                {
                    // The two-second wait holds the single queue thread, so any other queued work
                    // waits too. The retry then re-queues the whole reload and repeats until a
                    // connection is seen.
                    System.Threading.Thread.Sleep(2000);
                    Enqueue(() => { this.ConfigurationStore_NewDatabase(); });
                    return;
                }
                configurationNodes = null;

                // Only the first DisplayRoot returned is used. When none is returned, the same
                // sleep-and-requeue retry as above is used.
                var roots = configurationStore.All_NoCache<DisplayRoot>(new DisplayRoot()).ToList();
                var root = roots.FirstOrDefault();

                if (root.IsNull())
                {
                    Log.AtWarning("Yo failed to get display roots for ADC");
                    System.Threading.Thread.Sleep(2000);
                    Enqueue(() => { this.ConfigurationStore_NewDatabase(); });
                    return;
                }
                Log.AtDebug("### Yo Initing ADC !!!!");

                GetTrainsMachinesChannelsMeasurementsContacts(root.Trains);
                GetRacksSlotsRelays(BuildRacks(root.Slots, Channels, root.Relationships));
                SetChannelPathParts();
                BuildCache();

                IsConfigurationLoaded = true;

                // Let everyone know about the update
                ConfigurationLoaded?.Invoke();
            }
        }

        /// <summary>
        /// An empty parent still adds the separator: ("", "M1") gives "\M1".
        /// </summary>
        private string AppendPath(string parent, string child)
        {
            return (parent + PathSeparater + child);
        }

        /// <summary>
        /// Set by BuildRacks only when the matching module is found, so an id keeps its previous
        /// value across reloads that do not find it. UpdateData uses them to merge status bits.
        /// </summary>
        private Guid mRCMGuid = Guid.Empty, mPSAMGuid = Guid.Empty, mSSAMGuid = Guid.Empty;
        /// <summary>
        /// Flattens the rack rows into racks, slots and relays, then swaps the visible rack, slot
        /// and relay contents in one UI callback.
        /// </summary>
        private void GetRacksSlotsRelays(List<Row> rackRoots)
        {
            var newRacks = new List<Record>();
            var newSlots = new List<Slot>();
            var newModules = new List<Module>();
            var newRelays = new List<Relay>();

            foreach (var rackRoot in rackRoots)
            {
                // Rack
                newRacks.Add(rackRoot);

                foreach (Slot slot in rackRoot.Children)
                {
                    // Slot
                    newSlots.Add(slot);
                    Module module = new Module();
                    module.UpdateProperties(slot.SlotModule);
                    module.Id = slot.Id;
                    module.UseActiveRecord = true;
                    module.Store = All.AllStores[Stores.Online];
                    newModules.Add(module);

                    // Relays
                    foreach (Relay relay in slot.Relays.Select(rel => rel.Value))
                    {
                        newRelays.Add(relay);
                    }
                }
            }

            // Replaces the modules field with a new collection holding every Module in the online
            // store. Racks, slots and relays instead keep their collection instances and are
            // cleared and refilled.
            modules = new ObservableCollection<Module>(All.AllStores[Stores.Online].All<Module>(new Module()));

            // Clearing and appending happen in the same callback, so each collection is emptied
            // and refilled together.
            Client.UI.Update(() =>
            {
                racks.Clear();
                slots.Clear();
                relays.Clear();

                racks.Append(newRacks);
                slots.Append(newSlots);
                relays.Append(newRelays);
            });
        }


        /// <summary>
        /// Builds a fresh id-to-Data map from channels, measurements, slots, slot relays, input
        /// blocks and operator blocks. When two sources share an id, the entry added later wins.
        /// </summary>
        private void BuildCache()
        {
            cache = new Dictionary<Guid, Data>();

            // Build the cache
            channels.Each(c => cache[c.Id] = c.ChannelDisplay.ChannelData);
            // This Data's Id was set to the measurement's own id in InitializeMeasurements, so the
            // key is the measurement id.
            measurements.Each(m => cache[m.MeasurementDisplay.Data.Id] = m.MeasurementDisplay.Data);
            foreach (Slot slot in slots)
            {
                // Module/Slot
                slot.SlotData = new Data() { Id = slot.Id, StatusTwo = 16 };
                cache[slot.Id] = slot.SlotData;

                // Find system status channnel connected to this module
                var system_status_channel_for_module = channels.FirstOrDefault(ch => (ch.IsNotNull()) && ch.TypeId == Channel.SimulatedDataChannelType && ch.ModuleId == slot.SlotModule.Id && ch.Name.Contains(Channel.SystemStatusChannelNameId) == true);

                if (system_status_channel_for_module.IsNotNull())
                {
                    slot.AdapterOverallStatusData = CreateSystemStatusDataRecord(system_status_channel_for_module.Id, DataLinkStatusType.AdapterOverall);
                    if (slot.AdapterOverallStatusData.IsNotNull())
                    {
                        cache[slot.AdapterOverallStatusData.Id] = slot.AdapterOverallStatusData;
                    }
                    slot.RackToAdapterStatusData = CreateSystemStatusDataRecord(system_status_channel_for_module.Id, DataLinkStatusType.RackToAdapter);
                    if (slot.RackToAdapterStatusData.IsNotNull())
                    {
                        cache[slot.RackToAdapterStatusData.Id] = slot.RackToAdapterStatusData;
                    }
                    slot.HdStatusData = CreateSystemStatusDataRecord(system_status_channel_for_module.Id, DataLinkStatusType.HD);
                    if (slot.HdStatusData.IsNotNull())
                    {
                        cache[slot.HdStatusData.Id] = slot.HdStatusData;
                    }
                }

                // Relay data is keyed by the RelayDisplay's id.
                foreach (RelayDisplay relay in slot.RelayDisplays.Values)
                {
                    // Module/Slot relays
                    cache[relay.Id] = relay.RelayData;
                }
            }

            // Input and operator blocks get placeholder Data with NoData status, so UpdateData has
            // an entry to copy their values into.
            configurationStore.All<InputBlock>(new InputBlock()).Each(i =>
            {
                cache[i.Id] = new Data { Id = i.Id, Status = (uint)DataStatus.NoData };
            });

            configurationStore.All<OperatorBlock>(new OperatorBlock()).Each(i =>
            {
                cache[i.Id] = new Data { Id = i.Id, Status = (uint)DataStatus.NoData };
            });
        }

        /// <summary>
        /// Looks for the first active virtual measurement under the given channel whose Index
        /// equals the integer value of data_link_type. Returns new NoData Data carrying that
        /// measurement's id, or null when there is none.
        /// </summary>
        private Data CreateSystemStatusDataRecord(Guid system_status_chan_id, DataLinkStatusType data_link_type)
        {
            Data result = null;
            var matches_virtual_type =
                from m in measurements
                where m.ParentId == system_status_chan_id &&
                m.TypeId == MeasurementType.VirtualTypeId &&
                m.IsActive == true &&
                m.Index == (int)data_link_type
                select m;

            var adapter_overall = matches_virtual_type.FirstOrDefault();

            if (adapter_overall.IsNotNull())
            {
                result = new Data() { Id = adapter_overall.Id, Status = (uint)DataStatus.NoData };
            }
            return result;
        }


        /// <summary>
        /// Returns the cached instance itself, so a holder of the result sees the values UpdateData
        /// later copies into it. Returns null for unknown ids.
        /// </summary>
        public Data GetData(Guid id)
        {
            if (cache.ContainsKey(id))
                return cache[id];
            return null;
        }

        /// <summary>
        /// Returns at once on an empty set. When the RCM and primary SAM ids are known, the SAM
        /// StatusTwo bits are ORed into the incoming RCM record before copying. For example, RCM
        /// 0x1 and primary SAM 0x4 give 0x5, and a secondary SAM 0x8 then gives 0xD. This changes
        /// the caller's Data object.
        /// </summary>
        public void UpdateData(IEnumerable<Data> data_set)
        {
            if (data_set.Any() == false) { return; }

            // Materialized once, so the lookups below and the batch pass do not enumerate the
            // caller's sequence again.
            var dataSet = data_set.ToList();

            // Captures the current dictionary, so a BuildCache that replaces cache during this
            // update does not split the writes across two dictionaries.
            var lcache = cache;
            if (mRCMGuid != Guid.Empty && mPSAMGuid != Guid.Empty)
            {
                var rcm = dataSet.FirstOrDefault(data => data.Id == mRCMGuid);
                var psm = dataSet.FirstOrDefault(data => data.Id == mPSAMGuid);
                if (rcm.IsNotNull() && psm.IsNotNull())
                {
                    rcm.StatusTwo |= psm.StatusTwo;
                }
                if (mSSAMGuid != Guid.Empty)
                {
                    var ssm = dataSet.FirstOrDefault(data => data.Id == mSSAMGuid);
                    if (ssm.IsNotNull() && rcm.IsNotNull())
                    {
                        rcm.StatusTwo |= ssm.StatusTwo;
                    }
                }
            }

            Log.It("ADC update", () =>
            {
                // Applies the data in batches of 50. Ids not in the cache are ignored, and only
                // Value, Status, StatusTwo and TimeStamp are copied, so the cached instances bound
                // elsewhere stay the same objects.
                dataSet.BatchUI(50, data =>
                {
                    if (lcache.ContainsKey(data.Id))
                    {
                        var cached = lcache[data.Id];

                        cached.Value = data.Value;
                        cached.Status = data.Status;
                        cached.StatusTwo = data.StatusTwo;
                        cached.TimeStamp = data.TimeStamp;
                    }
                });
            });
        }

        /// <summary>
        /// Build a path for the display tree controls
        /// </summary>
        private void SetChannelPathParts()
        {
            // Turns each channel's stored path into its segments. For example, "T1\M1\Ch" becomes
            // ["T1", "M1", "Ch"], and an empty train name adds a leading empty segment. Channels
            // without an entry keep their previous Path.
            foreach (Channel channel in Channels)
            {
                if (configurationNodes.ContainsKey(channel.Id))
                {
                    channel.ChannelDisplay.Path = configurationNodes[channel.Id].Split(PathSeparater[0]).ToList<string>();
                }
            }
        }

        /// <summary>
        /// Walks trains, then machines, then channels, recording paths and initializing channels
        /// and measurements. It then loads contacts, links speed reference channels, and finally
        /// replaces the visible collections in one UI callback.
        /// </summary>
        private void GetTrainsMachinesChannelsMeasurementsContacts(List<Row> trainRoots)
        {
            // Build new temporary lists
            var newTrains = new Dictionary<Guid, Record>();
            var newMachines = new Dictionary<Guid, Record>();
            var newChannels = new Dictionary<Guid, Channel>();
            var newMeasurements = new Dictionary<Guid, Measurement>();
            var newContacts = new Dictionary<Guid, Contact>();

            // Becomes true when any train or machine has a non-empty tag name. Here only an exact
            // empty string counts as undefined, while the UI filter below trims names first.
            bool oneTrainOrCaseNameDefined = false;

            configurationNodes = new Dictionary<Guid, string>();

            foreach (var trainRoot in trainRoots)
            {
                // Train
                newTrains[trainRoot.Id] = trainRoot;
                if (trainRoot.TagName.Equals(String.Empty).Not())
                    oneTrainOrCaseNameDefined = true; //at least one train tag/name is defined

                foreach (Machine machine in trainRoot.Children)
                {
                    // Machine
                    configurationNodes[machine.Id] = AppendPath(trainRoot.TagName, machine.TagName);
                    newMachines[machine.Id] = machine;
                    if (machine.TagName.Equals(String.Empty).Not())
                        oneTrainOrCaseNameDefined = true; //at least one machine tag/name is defined

                    foreach (var channel in machine.Channels.Values)
                    {
                        // Channel
                        var nodeString = configurationNodes[machine.Id];
                        // The channel's path must be stored before InitializeChannel, because
                        // InitializeMeasurements builds measurement paths from it.
                        configurationNodes[channel.Id] = AppendPath(nodeString, channel.Name);
                        InitializeChannel(newChannels, newMeasurements, channel);
                    }
                }
            }

            // Contacts come from the online store, not from the train tree.
            var contactResults = All.AllStores[Stores.Online].All<Contact>(new Contact());

            foreach (var contact in contactResults)
            {
                // Contact
                newContacts[contact.Id] = contact;
            }

            // Associate channels with its speed channel (ChannelDisplay::SpeedReference)
            foreach (Channel channel in new List<Channel>(newChannels.Values))
            {
                // A channel with a PhaseTriggerAssociation gets the associated channel as its
                // SpeedReference. If that id is not among the loaded channels, SpeedReference is
                // left unchanged.
                if (channel.PhaseTriggerAssociation.Equals(Guid.Empty).Not())
                {
                    var match = newChannels.Values.Where(c => c.Id == channel.PhaseTriggerAssociation).FirstOrDefault();

                    match.IsNotNull().If(() =>
                    {
                        channel.ChannelDisplay.SpeedReference = match;
                    });
                }
            }

            // A train with a non-blank tag name is shown with all its machines. An untagged train
            // is shown only if some machine has a non-blank tag name, and its children are cut
            // down to those machines. For example, an untagged train with machines "A" and " "
            // ends up with only "A".
            Client.UI.Update(() =>
            {
                ClearPublicCollections();

                // Update contents
                newTrains.Values.Each(train =>
                {
                    Row Trainrow = train as Row;

                    var taggedMachines = new List<Record>();
                    bool attach = false;
                    foreach (Machine findMachine in Trainrow.Children)
                    {
                        //At-least one machine is defined
                        if (findMachine.TagName.Trim() != string.Empty)
                        {
                            attach = true;
                            taggedMachines.Add(findMachine);
                        }
                    }

                    //Train is defined show all the machine associated
                    if (Trainrow.TagName.Trim() != string.Empty)
                        trains.Add(Trainrow);
                    else
                    {
                        // The tagged machines are already in a separate list, so clearing Children
                        // here does not lose them.
                        Trainrow.Children.Clear();
                        if (attach == true)
                        {
                            Trainrow.Children = taggedMachines;
                            trains.Add(Trainrow);
                        }
                    }
                });

                // When no train or machine name was defined at all, no trains are shown.
                if (!oneTrainOrCaseNameDefined)
                {
                    trains.Clear();
                    machines.Clear();
                }

                // These appends follow ClearPublicCollections, so they replace the previous
                // contents. Contacts are cleared separately because that helper leaves them alone.
                channels.Append(newChannels.Values);
                measurements.Append(newMeasurements.Values);
                contacts.Clear();
                contacts.Append(newContacts.Values);

            }, "", DispatcherPriority.Normal);
        }



        /// <summary>
        /// Marks the channel, and its module if present, to use active records, binds the channel
        /// to the online store, registers it by id, then sets up its measurements.
        /// </summary>
        private void InitializeChannel(Dictionary<Guid, Channel> newChannels, Dictionary<Guid, Measurement> newMeasurements, Channel channel)
        {
            channel.UseActiveRecord = true;

            if (channel.Module != null)
                channel.Module.UseActiveRecord = true;

            channel.Store = All.AllStores[Stores.Online];

            newChannels[channel.Id] = channel;
            InitializeMeasurements(newMeasurements, channel);
        }

        /// <summary>
        /// Clears only trains, machines, channels and measurements. Racks, slots, relays and
        /// contacts are replaced in their own callbacks.
        /// </summary>
        private void ClearPublicCollections()
        {
            trains.Clear();
            machines.Clear();
            channels.Clear();
            measurements.Clear();
        }

        /// <summary>
        /// Registers each measurement, binds it to the online store, and gives it a display with
        /// new Data whose Id is the measurement id. BuildCache later caches that same Data. A
        /// measurement's path is added only when its channel already has one, as in
        /// "T1\M1\Ch\Meas".
        /// </summary>
        private void InitializeMeasurements(Dictionary<Guid, Measurement> newMeasurements, Channel channel)
        {
            foreach (Measurement measurement in channel.Measurements)
            {
                newMeasurements[measurement.Id] = measurement;

                measurement.Store = All.AllStores[Stores.Online];
                measurement.UseActiveRecord = true;

                // A zero maximum with a negative minimum is mirrored: a minimum of -10 and a
                // maximum of 0 gives a maximum of 10.
                if (measurement.Maximum.Is(0f) && measurement.Minimum.IsNegative())
                {
                    measurement.Maximum = measurement.Minimum * -1;
                }
                measurement.MeasurementDisplay = new MeasurementDisplay(new Data { Id = measurement.Id, Status = 0 })
                {
                    Measurement = measurement
                };

                if (configurationNodes.ContainsKey(channel.Id))
                {
                    var nodeString = configurationNodes[channel.Id];
                    configurationNodes[measurement.Id] = AppendPath(nodeString, MeasurementName(measurement));
                }
            }
        }

        /// <summary>
        /// Returns the measurement's Name unchanged as its path segment.
        /// </summary>
        private static string MeasurementName(Measurement measurement)
        {
            return measurement.Name;
        }
        #endregion

        #region Public Properties

        public bool IsConfigurationLoaded { get; set; }

        /// <summary>
        /// Raised on the queue thread at the end of a successful reload, after
        /// IsConfigurationLoaded is set.
        /// </summary>
        public event Action ConfigurationLoaded;

        /// <summary>
        /// The setters swap the backing instances. Later reloads clear and refill whatever instance
        /// is assigned here, except Modules, which GetRacksSlotsRelays replaces.
        /// </summary>
        public ObservableCollection<Record> Racks { get { return racks; } set { racks = value; } }
        public ObservableCollection<Record> Trains { get { return trains; } set { trains = value; } }
        public ObservableCollection<Slot> Slots { get { return slots; } set { slots = value; } }
        public ObservableCollection<Channel> Channels { get { return channels; } set { channels = value; } }
        public ObservableCollection<Measurement> Measurements { get { return measurements; } set { measurements = value; } }
        public ObservableCollection<Module> Modules { get { return modules; } set { modules = value; } }
        public ObservableCollection<Relay> Relays { get { return relays; } set { relays = value; } }
        public ObservableCollection<Contact> Contacts { get { return contacts; } set { contacts = value; } }

        #endregion

        #region

        /// <summary>
        /// Sorts slots by SlotNumber and records the RCM and SAM module ids. It then lays the slots
        /// out into up to three rack rows and attaches each slot's channels.
        /// </summary>
        private List<Row> BuildRacks(List<Slot> slots,
                                           ObservableCollection<Channel> channels, List<Relationship> relationships)
        {
            var result = new List<Row>();

            var rackNum = 1;
            var rack1Id = Guid.NewGuid();
            var rack2Id = Guid.NewGuid();
            var rack3Id = Guid.NewGuid();


            // The sort creates a new local list, so the caller's list is neither reordered nor
            // shortened by the removal below.
            slots = slots.OrderBy(s => s.SlotModule.SlotNumber).ToList();

            bool redundantSAMPresent = false;

            // The RCM is looked for in UI slot 1 with the RCM type id.
            var rcm = slots.FirstOrDefault(slot => slot.SlotModule.IsNotNull() &&
                                                       slot.SlotModule.SlotNumberUI == 1 &&
                                                       slot.SlotModule.TypeId == ConfigurationRetrieve.RCM_TYPE_ID);
            if (rcm.IsNotNull())
            {
                mRCMGuid = rcm.SlotModule.Id;
            }

            var SAM = slots.FirstOrDefault(slot => slot.SlotModule.IsNotNull() &&
                            slot.SlotModule.SlotNumberUI == ConfigurationRetrieve.PrimarySAMSlotUI &&
                            slot.SlotModule.TypeId == ConfigurationRetrieve.SAM_TYPE_ID);

            if (SAM.IsNotNull())
            {
                mPSAMGuid = SAM.SlotModule.Id;
            }

            var secondarySAM = slots.FirstOrDefault(slot => slot.SlotModule.IsNotNull() &&
                                                       slot.SlotModule.SlotNumberUI == ConfigurationRetrieve.SecondarySAMSlotUI &&
                                                       slot.SlotModule.TypeId == ConfigurationRetrieve.SAM_TYPE_ID);

            if (secondarySAM.IsNotNull())
            {
                // First throws InvalidOperationException when no relationship has this SAM as
                // parent or no slot holds the child module. During a reload this is caught and
                // logged by ConfigurationStore_NewDatabase, so the load does not finish.
                var relSecondary = relationships.First(rel => rel.ParentId == secondarySAM.SlotModule.Id);

                slots.Remove(slots.First(slot => relSecondary.ChildId == slot.SlotModule.Id));
                redundantSAMPresent = true;
                mSSAMGuid = secondarySAM.SlotModule.Id;
            }

            // The first six slots go to rack 1, the next five to rack 2 and the rest to rack 3.
            // With 14 slots this gives 6, 5 and 3. Each rack row is created only when its first
            // slot arrives, so no empty rack is returned.
            foreach (var slot in slots)
            {
                slot.SlotModule.RedundantSAMPresent = redundantSAMPresent;

                if (rackNum <= 6)
                {
                    if (result.Select(r => r.Id == rack1Id).Contains(true) == false)
                    {
                        var rack = new Row { Id = rack1Id };
                        result.Add(rack);
                    }

                    result.First(r => r.Id == rack1Id).Children.Add(slot);
                    rackNum++;
                }
                else if (rackNum <= 11)
                {
                    if (result.Select(r => r.Id == rack2Id).Contains(true) == false)
                    {
                        var rack = new Row { Id = rack2Id };
                        result.Add(rack);
                    }

                    result.First(r => r.Id == rack2Id).Children.Add(slot);
                    rackNum++;
                }
                else
                {
                    if (result.Select(r => r.Id == rack3Id).Contains(true) == false)
                    {
                        var rack = new Row { Id = rack3Id };
                        result.Add(rack);
                    }

                    result.First(r => r.Id == rack3Id).Children.Add(slot);
                    rackNum++;
                }

                // Channels are matched on ModuleId equal to the slot's Id and added in Number
                // order. Channels already in the slot are skipped, so a repeated build does not
                // add duplicates.
                var moduleChannels = channels.Where(channel => channel.ModuleId == slot.Id).OrderBy(channel => channel.Number).ToList();

                moduleChannels.Each(channel =>
                {
                     slot.Channels.ContainsKey(channel.Id).Not().If(() => { slot.Channels.Add(channel.Id, channel); });
                });
            }

            return result;
        }
        #endregion

        #region IDispose implementation

        /// <summary>
        /// Unsubscribes from the store, then marks the queue complete, which lets DeQueueingLoop
        /// end once the queued tasks have run. Dispose returns without waiting for them.
        /// </summary>
        public void Dispose()
        {
            //Dispose cleanup
            configurationStore.NewDatabase -= this.NewDatabase;
            messageQueue.CompleteAdding();
        }
        #endregion
    }
}
