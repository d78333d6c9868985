/*
 * Builds one display snapshot from a repository: channels with their measurements, alert and
 * danger setpoints and modules; rows of machine displays grouped by tag; overall status channels;
 * and one slot per module with its relay displays. The query delegate calls All, which fills this
 * instance's Trains and OverallChannels and then returns a new DisplayRoot that shares those list
 * references along with freshly built slots and relationships. Any exception raised while building
 * is logged and turns into an empty result. A static helper separately reads the CMS license flag
 * from the in-memory store.
 */
using Normevex.Core.Client;
using Normevex.Core.Client.Display;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Newtonsoft.Json;
using SubSonic.Repository;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Normevex.Core.Domain
{
    [ProtoBuf.ProtoContractAttribute]
    public class DisplayRoot : Record
    {
        /// <summary>
        /// Number of relay positions shown for modules that are neither RCM nor SAM; a relay's
        /// zero-based Number indexes a list of this size, so it must be 0 to 3.
        /// </summary>
        public static int RELAYSPERSLOT = 4;
        public static int PRIMARYSAMSLOT = 2;
        #region Bindables
        [DataMember]
        [ProtoBuf.ProtoMember(1)]
        public List<Row> Trains { get; set; }

        [DataMember]
        [ProtoBuf.ProtoMember(2)]
        public List<Slot> Slots { get; set; }

        [DataMember]
        [ProtoBuf.ProtoMember(3)]
        public List<Relationship> Relationships { get; set; }

        [DataMember]
        [ProtoBuf.ProtoMember(4)]
        public List<Channel> OverallChannels { get; set; }
        #endregion
        /// <summary>
        /// Relationships is left null here and is only set on the root that All returns.
        /// </summary>
        public DisplayRoot()
        {
            Trains = new List<Row>();
            OverallChannels = new List<Channel>();
            Slots = new List<Slot>();
        }

        #region Query
        /// <summary>
        /// The first delegate supplies the records through All; the second always yields an empty
        /// list.
        /// </summary>
        protected override IQueryableRecord GetQuery()
        {
            return new CustomRecordQuery<DisplayRoot>(
                this,
                r => All(r),
                rt => { return new List<Record>(); });
        }

        /// <summary>
        /// The steps run in order: GetChannels attaches measurements and modules before channels
        /// are grouped into rows, and the same active channels are then passed on to GetSlots.
        /// </summary>
        private IEnumerable<DisplayRoot> All(IRepository repo)
        {
            try
            {
                var tags = repo.All<Tag>().ToList();
                var relationships = repo.All<Relationship>().ToList();
                var tagOrders = new TagOrder().Query.All(repo).Cast<TagOrder>();
                var channels = GetChannels(repo);
                var trainsAndOverall = BuildTrainsAndOverallChannels(tags, channels, tagOrders);
                Trains.AddRange(trainsAndOverall.Item1);
                OverallChannels.AddRange(trainsAndOverall.Item2);

                // GetSlots reads every channel again for its system status check, but builds relay
                // displays only from these active channels.
                List<Slot> slots = GetSlots(repo, channels);

                return new List<DisplayRoot>() { new DisplayRoot() { OverallChannels = OverallChannels, Trains = Trains, Slots = slots, Relationships = relationships } };
            }
            catch (Exception ex)
            {
                // The failure is logged rather than rethrown, so callers receive the empty list
                // below.
                ex.Log("Train All Failed".AppendBefore("DisplayRoot.cs "));
            }

            return new List<DisplayRoot>();
        }

        private Tuple<List<Row>, List<Channel>> BuildTrainsAndOverallChannels(List<Tag> tags, List<Channel> channels, IEnumerable<TagOrder> tagOrders)
        {
            var overallChannels = new List<Channel>();
            var channelToTag = new Dictionary<Guid, List<Tag>>();
            // tag name => order (i.e. Train_Number_1 => { block_id=1, Train=Train_Number_1, Train_Order=1 }
            var tagToOrder = new Dictionary<Tuple<string, TagType>, List<TagOrder>>();
            // Groups tag orders by name and type, because the same machine tag can have one order
            // entry per train.
            foreach (var to in tagOrders)
            {
                var key = Tuple.Create(to.TagName, to.TagType);
                if (!tagToOrder.ContainsKey(key))
                {
                    tagToOrder[key] = new List<TagOrder> { to };
                }
                else
                {
                    tagToOrder[key].Add(to);
                }
            }
            // Tags are keyed by SourceId, which is matched against channel Ids below.
            foreach (var tag in tags)//build tag to channel lookup
            {
                List<Tag> tagList;
                if (!channelToTag.TryGetValue(tag.SourceId, out tagList))
                {
                    tagList = new List<Tag>();
                    channelToTag[tag.SourceId] = tagList;
                }
                tagList.Add(tag);
            }
            //sort left most train and machines first
            channels = channels.OrderBy(c => OrderByTagType(channelToTag, tagToOrder, c, TagType.Train))
                .ThenBy(c => OrderByTagType(channelToTag, tagToOrder, c, TagType.MachineCase))
                .ThenBy(c => c.Order).ToList();
            // Channels arrive sorted by train order, then machine order, then channel order, so
            // rows and machine displays are created in that sequence.
            var trainLookup = new Dictionary<string, Row>();
            foreach (var c in channels)
            {
                List<Tag> chanTags;
                // A tagged channel missing a Train or MachineCase tag makes First throw, which
                // aborts the whole build through All's catch. Virtual or untagged channels are
                // only kept when they are overall states, diagnostics or phase trigger channels.
                if (!c.IsVirtual && channelToTag.TryGetValue(c.Id, out chanTags))
                {
                    var train = chanTags.First(t => t.TagType == TagType.Train);
                    Row row;
                    if (!trainLookup.TryGetValue(train.TagName, out row))
                    {
                        row = new Row { Id = Guid.NewGuid(), TagName = train.TagName, Children = new List<Record>() };
                        trainLookup[train.TagName] = row;
                    }

                    var machineTag = chanTags.First(t => t.TagType == TagType.MachineCase);
                    // Row children hold only MachineDisplay instances, so this cast succeeds; each
                    // machine tag gets at most one display per row.
                    var tmpMachineDisplay = row.Children.Cast<MachineDisplay>().FirstOrDefault(m => m.TagName == machineTag.TagName);
                    if (tmpMachineDisplay.IsNull())
                    {
                        var key = Tuple.Create(machineTag.TagName, TagType.MachineCase);
                        //set order based on tagOrders
                        var order = 0;
                        // The order comes from the TagOrder whose train matches this row. If no
                        // entry matches, the order stays 0 and the machine sorts first.
                        if (tagToOrder.ContainsKey(key))
                        {
                            var match = tagToOrder[key].Where(to => to.Train.IsNotNull() && to.Train.TagName == row.TagName).FirstOrDefault();
                            if (match.IsNotNull())
                            {
                                order = match.Order;
                            }
                        }
                        tmpMachineDisplay = new MachineDisplay { Id = Guid.NewGuid(), TagName = machineTag.TagName, Order = order, Channels = new Dictionary<Guid, Channel>() };
                        row.Children.Add(tmpMachineDisplay);
                    }
                    // Keyed by channel Id, so a repeated channel replaces the earlier entry
                    // instead of duplicating it.
                    tmpMachineDisplay.Channels[c.Id] = c;
                }
                else if (c.TypeId == Channel.GenericSimulatedDataChannelType && c.Number == Channel.OverallStatesMeasurementChannelNumber ||
                    c.TypeId == Channel.SimulatedDataChannelType && (c.Number == Channel.DiagnosticsChannelNumber) || c.TypeId == Channel.SimulatedPhaseTriggerChannelType)
                {
                    //add overall channel
                    overallChannels.Add(c);
                }
            }
            // Each flag is computed once over all rows and applied to every row or machine, so a
            // single named tag switches the name format on everywhere.
            bool showTagNameFormat = trainLookup.Any(t => t.Value.TagName.IsNotNullOrEmpty());
            bool showMachineTagNameFormat = trainLookup.Any(t => t.Value.Children.Any(machDisp => ((machDisp as MachineDisplay).TagName.IsNotNullOrEmpty())));
            foreach (var train in trainLookup.Values)
            {
                // OrderBy is stable, so machines with equal Order keep the channel-sorted order in
                // which they were added.
                var machDisps = train.Children.Cast<MachineDisplay>().OrderBy(item => item.Order).ToList();
                machDisps.Each(machDisp => machDisp.ShowTagNameFormat = showMachineTagNameFormat);
                train.ShowTagNameFormat = showTagNameFormat;
                train.Children = machDisps.Cast<Record>().ToList();
            }
            return Tuple.Create(trainLookup.Values.ToList(), overallChannels);
        }

        /// <summary>
        /// Returns the first order listed for the channel's tag of the given type. For example, a
        /// channel tagged Train_Number_1 with order 1 yields 1, while an untagged channel yields 0
        /// and therefore sorts ahead of it.
        /// </summary>
        private static int OrderByTagType(Dictionary<Guid, List<Tag>> channelToTag, Dictionary<Tuple<string, TagType>, List<TagOrder>> tagToOrder, Channel c, TagType type)
        {
            List<Tag> mTags;
            if (channelToTag.TryGetValue(c.Id, out mTags))
            {
                var mKey = Tuple.Create(mTags.First(t => t.TagType == type).TagName, type);
                List<TagOrder> mTagOrders;
                if (!tagToOrder.TryGetValue(mKey, out mTagOrders))
                {
                    return 0;
                }
                return mTagOrders.First().Order;
            }
            return 0;
        }
        /// <summary>
        /// Creates one slot for each module, carrying its system record, status data holders,
        /// relays and relay displays.
        /// </summary>
        private List<Slot> GetSlots(IRepository repo, List<Channel> channels)
        {
            var relays = repo.All<Relay>().ToList();
            var records = repo.All<SystemRecord>().ToList();
            var chans = repo.All<Channel>().ToList();
            var result = new List<Slot>();
            var moduleLookup = GetModules(repo);
            foreach (var mod in moduleLookup.Values)
            {
                // The slot takes the module's Id, which is why relays are matched on ModuleId
                // below.
                Slot slotDisplay = new Slot { Id = mod.Id, TagName = string.Format("SlotWithNumber".Translate(), mod.SlotNumberUI), SlotModule = mod, SlotData = new DataRecords.Data() };

                // Only the first system record for the module is attached; otherwise SystemConfig
                // is left unset.
                var sysConfigs = records.FirstOrDefault(sysrec => sysrec.ModuleId == mod.Id);
                if (sysConfigs.IsNotNull()) { slotDisplay.SystemConfig = sysConfigs; }

                // The three status data holders are allocated only when the module has a simulated
                // data channel whose name contains the system status identifier, so they stay
                // unset for other slots.
                if ((chans.FirstOrDefault(ch => { var chan = ch; return (chan.IsNotNull() && chan.TypeId == Channel.SimulatedDataChannelType && chan.ModuleId == mod.Id && chan.Name.Contains(Channel.SystemStatusChannelNameId)); })).IsNotNull())
                {
                    slotDisplay.AdapterOverallStatusData = new DataRecords.Data();
                    slotDisplay.RackToAdapterStatusData = new DataRecords.Data();
                    slotDisplay.HdStatusData = new DataRecords.Data();
                }

                // Relays are read from the repository without any active filter; that flag only
                // feeds IsConfigured for modules other than RCM and SAM.
                var matchingRelays = relays.Where(match => match.ModuleId == slotDisplay.Id).ToList();

                #region For Relays
                //retrieve all relays for given module
                slotDisplay.Relays.AddRange(matchingRelays.Select(match => new KeyValuePair<Guid, Relay>(match.Id, match)));
                // The channel list already holds only active channels, so HasEnabledChannels
                // reflects active channels on this module.
                SetRelayDisplays(slotDisplay, channels.Where(ch => ch.ModuleId == mod.Id));
                #endregion
                result.Add(slotDisplay);
            }
            return result;
        }
        /// <summary>
        /// Fills the slot's RelayDisplays sorted by one-based relay number. RCM modules get exactly
        /// one display, other modules get RELAYSPERSLOT entries unless relays share a Number, and
        /// SAM modules get none.
        /// </summary>
        private void SetRelayDisplays(Slot slot, IEnumerable<Channel> channels)
        {
            List<RelayDisplay> displays = new List<RelayDisplay>();

            // Count() enumerates the deferred Where filter from the caller.
            if (channels.IsNotNull() && channels.Count() != 0)
                slot.HasEnabledChannels = true;

            slot.SlotModule.UseActiveRecord = true;

            // For RCM, a single stored relay is shown as configured. Zero relays or more than one
            // produce a single placeholder numbered 1.
            if (slot.SlotModule.TypeId == ConfigurationRetrieve.RCM_TYPE_ID)
            {
                #region For Rcm
                if (slot.Relays.Count == 1)
                { var slotRelay = slot.Relays.Values.ToList()[0]; displays.Add(new RelayDisplay() { Id = slotRelay.Id, RelayData = new DataRecords.Data(), RelayNumber = (slotRelay.Number + 1), IsConfigured = true, RelayName = slotRelay.Name, SlotName = slot.SlotModule.SlotNumber.ToString() }); }
                else { displays.Add(new RelayDisplay() { Id = Guid.NewGuid(), RelayData = new DataRecords.Data(), RelayNumber = 1, IsConfigured = false, RelayName = "NotConfigured".Translate(), SlotName = slot.SlotModule.SlotNumber.ToString() }); }
                #endregion
            }
            else if (slot.SlotModule.TypeId != ConfigurationRetrieve.SAM_TYPE_ID)
            {
                #region For Others
                // Tracks which zero-based positions are covered by stored relays so that the gaps
                // can be filled with placeholders.
                var configuredInstances = new List<bool>();
                for (var i = 0; i < DisplayRoot.RELAYSPERSLOT; i++)
                {
                    configuredInstances.Add(false);
                }
                foreach (var slotRelay in slot.Relays.Values)
                {
                    displays.Add(new RelayDisplay() { Id = slotRelay.Id, RelayData = new DataRecords.Data(), RelayNumber = (slotRelay.Number + 1), IsConfigured = slotRelay.IsActive, RelayName = slotRelay.Name, SlotName = slot.SlotModule.SlotNumber.ToString() });
                    // For example, relays numbered 0 and 2 appear as displays 1 and 3, and the
                    // loop below adds placeholders 2 and 4.
                    configuredInstances[slotRelay.Number] = true;
                }
                var relNum = 0;
                foreach (var configured in configuredInstances)
                {
                    // Incremented before use, so relNum is the one-based number of position relNum
                    // - 1.
                    relNum++;
                    if (!configured)
                    {
                        var tmpDisp = new RelayDisplay() { Id = Guid.NewGuid(), RelayData = new DataRecords.Data(), RelayNumber = relNum, IsConfigured = false, RelayName = "NotConfigured".Translate(), SlotName = slot.SlotModule.SlotNumber.ToString() };
                        displays.Add(tmpDisp);
                    }
                }
                #endregion
            }

            // Merges stored relays and placeholders into display-number order before they are
            // added to the slot.
            displays = displays.OrderBy(r => r.RelayNumber).ToList();
            slot.RelayDisplays.AddRange(displays.Select(matchDisplay => new KeyValuePair<Guid, RelayDisplay>(matchDisplay.Id, matchDisplay)));
        }
        /// <summary>
        /// ToDictionary throws on a duplicate module Id, which All would catch.
        /// </summary>
        private Dictionary<Guid, Module> GetModules(IRepository repo) => repo.All<Module>().ToList().ToDictionary(x => x.Id);

        private List<Channel> GetChannels(IRepository repo)
        {
            List<Channel> result = new List<Channel>();
            List<Channel> chans = repo.All<Channel>().ToList();
            var moduleLookup = GetModules(repo);
            // The inner join drops measurements that have no setpoint, so those never reach a
            // channel; each remaining measurement is grouped with all of its setpoints.
            var setPointsTuGrouping = (from m in repo.All<Measurement>()
                                       join sp in repo.All<SetPoint>()
                                       on m.Id equals sp.MeasurementId
                                       select new { m, sp })
                                    .GroupBy(g => g.m, g => g.sp).Select(g => new { Measurement = g.Key, Setpoints = g });
            var toMeasurements = setPointsTuGrouping.ToList();
            var channelLookup = new Dictionary<Guid, List<Measurement>>();
            foreach (var tuple in toMeasurements)
            {
                var m = tuple.Measurement;
                List<Measurement> msmts;
                if (!channelLookup.TryGetValue(m.ChannelId, out msmts))
                {
                    msmts = new List<Measurement>();
                    channelLookup[m.ChannelId] = msmts;
                }
                // Takes the first setpoint of each severity and leaves the property null when none
                // exists.
                m.AlertSetPoint = tuple.Setpoints.FirstOrDefault(sp => sp.Severity == Severity.AlertSeverity);
                m.DangerSetPoint = tuple.Setpoints.FirstOrDefault(sp => sp.Severity == Severity.DangerSeverity);
                msmts.Add(m);
            }
            foreach (var c in chans)
            {
                List<Measurement> channelMeasurements;
                if (channelLookup.TryGetValue(c.Id, out channelMeasurements))
                {
                    // Ordering on !IsPrimary places primary measurements first, because false
                    // sorts before true.
                    c.Measurements = channelMeasurements.OrderBy(m => !m.IsPrimary).ToList();
                }
                Module channelModule;
                if (moduleLookup.TryGetValue(c.ModuleId, out channelModule))
                {
                    c.Module = channelModule;// set channel module
                }
            }
            // Every channel received its measurements and module above, but only active ones are
            // returned.
            foreach (Channel c in chans)
            {
                if (c.IsActive)
                    result.Add(c);
            }
            return result;
        }
        /// <summary>
        /// Returns true unless the in-memory store holds module information for this Id, in which
        /// case its CmsLicense value is returned.
        /// </summary>
        public static bool IsModuleInfoCmsLicensed(Guid moduleId)
        {
            var isModuleInfoCmsLicensed = true;
            var store = Client.Helpers.All.AllStores[Stores.InMemory];
            if (store.IsNotNull())
            {
                var moduleInformation = store.All(new ModuleInformation()).FirstOrDefault(mi => mi.Id == moduleId);
                if (moduleInformation.IsNotNull())
                {
                    isModuleInfoCmsLicensed = moduleInformation.CmsLicense;
                }
            }
            return isModuleInfoCmsLicensed;
        }
        #endregion
    }
}
