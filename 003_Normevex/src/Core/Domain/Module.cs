/*
 * Domain record for one rack-slot module, holding its persisted settings and serialized via
 * DataContract, protobuf member numbers and SubSonic attributes. GetValidations hands out
 * per-store checks that compare the edit configuration with the online store, in-memory
 * ModuleInformation and the connected device; each returns an Advisory whose message carries the
 * problem text when its condition holds. BeforeSend, the Send callback, prepares the whole store:
 * group lines, machine-state branches cloned from the primary SAM, version stamps, waveform
 * collection windows and PDC settings. GetBranch gathers dependent records for deletion. Static
 * flags and caches are shared by every instance.
 */
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using Newtonsoft.Json;
using ProtoBuf;
using Setpoint.Core.Config;
using Setpoint.Core.Domain;
using Setpoint.Core.Extensions;
using SubSonic.Repository;
using SubSonic.SqlGeneration.Schema;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;


namespace Normevex.Core.Domain
{
    /// <summary>
    /// Module configuration record that is also a template root and a typed record. Stored
    /// properties write their backing fields through the base Set helper. Members marked
    /// SubSonicIgnore, ProtoIgnore or IgnoreDataMember are computed or looked up at run time rather
    /// than persisted by those mechanisms.
    /// </summary>
    [DataContract]
    [ProtoContract]
    [Aggregate]
    public class Module : Record, ITyped, ITemplateRoot
    {

        /// <summary>
        /// Advisory keys. Each string is passed as the key of the advisory built by one of the
        /// checks below, and many are also looked up through Translate or StringTable.Get to
        /// produce the shown text. Renaming a value therefore changes both the key and the text
        /// lookup.
        /// </summary>
        public const string HardwareMismatchCheckError = "hardwareMismatch";
        public const string HardwareRevisionTooOld = "HardwareRevisionTooOld";
        public const string FunctionalSafetyHardwareMismatchedActionRequired = "FunctionalSafetyHardwareMismatchedActionRequired";
        public const string FunctionalSafetyAdministratorPasswordRequired = "FunctionalSafetyAdministratorPasswordRequired";
        public const string HardwareRevisionTooNew = "HardwareRevisionTooNew";
        public const string SystemIncompatibleError = "SystemIncompatibleError";
        public const string InvalidIPAddressErrorSAM = "InvalidIPAddressSAM";
        public const string InvalidDefaultGatewaySAM = "InvalidDefaultGatewaySAM";
        public const string InvalidSubnetMaskSAM = "InvalidSubnetMaskSAM";
        public const string InvalidIPAddressErrorDAQ = "InvalidIPAddressDAQ";
        public const string InvalidDefaultGatewayDAQ = "InvalidDefaultGatewayDAQ";
        public const string InvalidSubnetMaskDAQ = "InvalidSubnetMaskDAQ";
        public const string InvalidSubnetAndIPAddressValidationSAM = "InvalidSubnetAndIPAddressValidationSAM";
        public const string InvalidSubnetAndIPAddressValidationDAQ = "InvalidSubnetAndIPAddressValidationDAQ";

        public const string SafeConfigSendMinVersionCheckError = "SafeConfigSendMinVersionError";
        public const string RackLockMinVersionCheckError = "RackLockMinVersionCheckError";
        public const string MinSamFWRequiredForFunctionalSafetyRack = "MinSamFWRequiredForFunctionalSafetyRack";
        /// <summary>
        /// Firmware thresholds used by the checks. The rack-lock check compares only Major (7). The
        /// states and advanced-relay checks compare Major, then Minor, so 7.3 fails the 7.4 gate,
        /// and 7.9 fails the 7.15 gate because minor 9 is below 15.
        /// </summary>
        private static Version MinimumFirmwareForSafeConfigSend = new Version(6, 1);
        private static Version MinimumSamFirmwareForRackLock = new Version(7, 0);
        private static Version MinimumFirmwareForStatesConfiguration = new Version(7, 4);
        /// <summary>
        /// Fallbacks returned by the address getters when the stored text is null or empty. Octets
        /// are space-padded, which is why each parse below first strips spaces. A stored empty
        /// address therefore reads back as one of these values, not as empty.
        /// </summary>
        private const string defaultSubnetMask = "255.255.255.  0";
        private const string defaultIPAddress = "192.168.  0.  1";
        private const string defaultGateWay = "192.168.  0.  1";
        private static Version MinimumFrontPanelVersionForAdvancedRelayOperation = new Version(7, 15);

        public const string PDCAssetPath = "%A2%";
        public const string HDEnabledViewDataPasswordCheckError = "HDEnabledViewDataPasswordCheckError";
        public const string RemoteAccessHasNotBeenRemovedError = "RemoteAccessHasNotBeenRemovedError";
        public const string RemoteConnectionHasNotBeenChangedError = "RemoteConnectionHasNotBeenChangedError";
        public const string StatesConfigurationNotSupportedBySecondarySAMError = "StatesConfigurationNotSupportedBySecondarySAMError";
        public const string StatesConfigurationMinVersionCheckError = "StatesConfigurationMinVersionCheckError";
        public const string SerialModbusConfigurationNotSupportedBySecondarySAMError = "SerialModbusConfigurationNotSupportedBySecondarySAMError";
        public const string FunctionalSafetyCannotBeConfiguredViaRemoteConnectionError = "FunctionalSafetyCannotBeConfiguredViaRemoteConnectionError";
        public const string ModuleGroupLineText = "ModuleGroupLineText";
        public const string GrouplinesOverMaxHardwareLimited = "GrouplinesOverMaxHardwareLimited";
        public const string GrouplinesOverMaxFirmwareLimited = "GrouplinesOverMaxFirmwareLimited";
        public const string GrouplinesOverMaxPersonalityLimited = "GrouplinesOverMaxPersonalityLimited";
        public const string AdvancedRelayOperationsMinVersionCheckAdvisory = "AdvancedRelayOperationsMinVersionCheckAdvisory";
        public const string TooManyRecipSegmentMeasurementsInConfig = "TooManyRecipSegmentMeasurementsInConfig";
        public const string ChannelPowerUsageCrossCheck = "ChannelPowerUsageCrossCheck";
        public const string RemoteConfigEnabledWithNoSetPassword = "RemoteConfigEnabledWithNoSetPassword";

        /// <summary>
        /// Character limits applied through the Length attributes on Name and Notes.
        /// </summary>
        public const int NameLimit = 20;
        public const int NotesLimit = 100;
        public const float ShortInessCollectionWindowSeconds = 2.5f;

        /// <summary>
        /// Error text from the last configuration send. While it is non-empty, it replaces the base
        /// validation error reported by Error.
        /// </summary>
        private string configurationSendError = string.Empty;

        /// <summary>
        /// Shared channel-template cache behind the static Channels property. It is built on first
        /// read and kept until Channels is assigned.
        /// </summary>
        private static List<ChannelTemplateRecord> channels = null;

        private string name = string.Empty;
        private Guid type = Guid.Empty;
        private Guid templateId = Guid.Empty;
        private int slotNumber;
        private string ipAddressDAQ = string.Empty;
        private string iPAddressSAM = string.Empty;
        private string defaultGatewaySAM = string.Empty;
        private string subNetMaskSAM = string.Empty;
        private int systemMajorRevision;
        private int systemMinorRevision;
        private bool modbusActive;
        private bool DAQipActive;
        private float commFaultTimeDelay;
        private WordOrder byteOrdering;
        private int softwareMajorRevision;
        private int softwareMinorRevision;
        private int softwareBuildNumber;
        private string defaultGatewayDAQ = string.Empty;
        private string subNetMaskDAQ = string.Empty;
        private int slotNumberUI;
        private string description = string.Empty;
        private Guid capabilityId = Guid.Empty;
        private DateTime configTimestamp;
        private string notes = string.Empty;
        private Guid rackId = Guid.Empty;
        private string slotName = string.Empty;
        private string measuringPointId = string.Empty;
        private Guid rackIdOnline = Guid.Empty;
        private Guid idOnline = Guid.Empty;

        private bool safeSendToggleState = false;
        private bool redundantSAMPresent;
        private bool primarySAMPresent;
        /// <summary>
        /// Static, so one value serves every Module instance. SetupSecurityValidation writes them
        /// from the active device's security manager, and the functional-safety and HD checks read
        /// them. They reflect the state at the last time that method ran.
        /// </summary>
        private static bool primarySAMAdministratorPasswordSet;
        private static bool primarySAMViewDataPasswordSet;

        public Module() { }

        /// <summary>
        /// Supplies the query object the base record uses to fetch Module rows.
        /// </summary>
        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<Module>(this);
        }

        /// <summary>
        /// Process-wide switch for the PDC profile. When true, channel templates are relabelled and
        /// filtered on their first load, and BeforeSend turns on HD, SD and remote configuration in
        /// each module's system record.
        /// </summary>
        [SubSonicIgnore]
        public static bool PDCProfile { get; set; }

        /// <summary>
        /// Process-wide switch. When false, AvailableModuleTemplates drops functional-safety module
        /// templates.
        /// </summary>
        [SubSonicIgnore]
        [IgnoreDataMember]
        public static bool SupportsSIL { get; set; }

        /// <summary>
        /// Builds the list of checks run against a store. The first ten check address text: the SAM
        /// address, gateway and mask are checked only when ModbusActive is set, and the DAQ ones
        /// are checked with the local flag set to true. Then come mask bit patterns and host-part
        /// rules. The remaining entries are method groups for hardware, firmware, security and
        /// resource checks. Each returns its own Advisory; the two group-line checks also
        /// regenerate group lines in the store.
        /// </summary>
        public override IList<Func<IStore, Advisory>> GetValidations()
        {
            bool DAQipActive = true;
            return new List<Func<IStore, Advisory>>
            {
                (store) => IPAddressValidation(store, DefaultGatewaySAM, ModbusActive, Module.InvalidDefaultGatewaySAM),
                (store) => IPAddressValidation(store, SubnetMaskSAM, ModbusActive, Module.InvalidSubnetMaskSAM),
                (store) => IPAddressValidation(store, IPAddressSAM, ModbusActive, Module.InvalidIPAddressErrorSAM),
                (store) => IPAddressValidation(store, IPAddressDAQ, DAQipActive, Module.InvalidIPAddressErrorDAQ),
                (store) => IPAddressValidation(store, DefaultGatewayDAQ, DAQipActive, Module.InvalidDefaultGatewayDAQ),
                (store) => IPAddressValidation(store, SubnetMaskDAQ, DAQipActive, Module.InvalidSubnetMaskDAQ),
                (store) => SubnetValidation(store, SubnetMaskSAM, ModbusActive, Module.InvalidSubnetMaskSAM),
                (store) => SubnetValidation(store, SubnetMaskDAQ, DAQipActive, Module.InvalidSubnetMaskDAQ),
                (store) => SubnetAndIPAddressValidation(store, SubnetMaskSAM, IPAddressSAM, ModbusActive, Module.InvalidSubnetAndIPAddressValidationSAM),
                (store) => SubnetAndIPAddressValidation(store, SubnetMaskDAQ, IPAddressDAQ, DAQipActive, Module.InvalidSubnetAndIPAddressValidationDAQ),
                HardwareConfigMismatchCheck, //Hardware mismatches in config and live
                FunctionalSafetyHardwareMismatched, //Rack lock check. Hardware mismatch in config and live
                FunctionalSafetyAdministratorPasswordCheck, //Rack lock check. No administrator password set
                FunctionalSafetyCannotBeConfiguredViaRemoteConnection, //RackLock check: Functional safety not remote configurable
                HardwareRevisionMismatch, //Hardware mismatch in config and live for older modules.
                RackLockMinimumRequiredFirmwareCheck, //Rack lock check. Minimum Required Firmware check
                HDEnabledViewDataPasswordCheck, // SAM Settngs. HD Enabled with no view data password set
                RemoteAccessHasNotBeenRemoved, //Remote Configuration
                RemoteConnectionHasNotBeenChanged, 
                StatesConfigurationMinimumRequiredFirmwareCheck, //Machine States minimum fw requirement
                AdvancedRelayOperationMinimumFrontPanelVersionCheck, //Advanced Relay Opertation: Minimum front panel version
                SerialModbusConfigurationNotSupportedBySecondarySAMWithCustomMap,
                GroupLinesExceedMaximumGeneral,
                GroupLinesExceedMaximumVerbose,
                IPAddressChange,
                MaximumNumberOfSegmentMeasurements,
                ChannelPowerUsageCheck,
                RemoteConfigEnabledWithNoPasswordCheck,

            };
        }

        /// <summary>
        /// The setter calls Notify with "Error" so that listeners of Error, which reads this value,
        /// learn that it may have changed.
        /// </summary>
        [ProtoIgnore]
        [SubSonicIgnore]
        [IgnoreDataMember]
        public string ConfigurationSendError
        {
            get
            {
                return configurationSendError;
            }
            set
            {
                configurationSendError = value;
                Notify("Error");
            }
        }

        /// <summary>
        /// A non-empty send error takes precedence; otherwise the base record's validation error is
        /// returned. The setter writes only the base value, so clearing a send error needs
        /// ConfigurationSendError.
        /// </summary>
        public override string Error
        {
            get
            {

                if (ConfigurationSendError.IsNotNullOrEmpty())
                {
                    return ConfigurationSendError;
                }

                return base.Error;
            }
            set
            {
                base.Error = value;
            }
        }

        /// <summary>
        /// Returns this module, the system record whose ModuleId is this module's Id (null when
        /// there is none, via FirstOrDefault), and every HydroAsset with the same ModuleId, all
        /// read from Store.
        /// </summary>
        public override IList<Record> GetDependencies()
        {
            var dependencies = new List<Record> { this };

            var systemRecord =
                Store.All<SystemRecord>(new SystemRecord()).FirstOrDefault(s => s.ModuleId == Id);

            dependencies.Append(systemRecord);

            var hydroAssets = Store.All<HydroAsset>(new HydroAsset()).Where(ha => ha.ModuleId.Equals(Id));
            return dependencies.Append(hydroAssets);
        }

        /// <summary>
        /// Collects the records that go with this module when it is removed, reading from the given
        /// repository rather than Store. Nested records come from each child's own GetBranch, so
        /// the walk reaches channel, recip throw, system record and machine subtrees.
        /// </summary>
        public override IList<Record> GetBranch(IRepository repository)
        {
            // traverse down
            var toDelete = base.GetBranch(repository).ToList();
            // Channel branches are gathered first, and the channel list is kept because the
            // recip-cylinder pass below matches cylinders against these channel ids.
            var moduleChannels = repository.All<Channel>().Where(c => c.ModuleId == Id).ToList();
            moduleChannels.Each(c => toDelete.AddRange(c.GetBranch(repository)));

            var relays = repository.All<Relay>().Where(c => c.ModuleId == Id).AsQueryable();
            toDelete.Append(relays);

            // These block lists are materialized with ToList because each is scanned again: for
            // group line name associations and for every Relationship below.
            var inputBlocks = repository.All<InputBlock>().Where(c => c.ModuleId == Id).AsQueryable().ToList();
            toDelete.Append(inputBlocks);

            var operatorBlocks = repository.All<OperatorBlock>().Where(c => c.ModuleId == Id).AsQueryable().ToList();
            toDelete.Append(operatorBlocks);

            var segmentBlocks = repository.All<SegmentBlock>().Where(c => c.ModuleId == Id).AsQueryable().ToList();
            toDelete.Append(segmentBlocks);

            var sharedOrInputs = repository.All<SharedOrInput>().Where(c => c.ModuleId == Id).AsQueryable().ToList();
            toDelete.Append(sharedOrInputs);

            var sharedOrOutputs = repository.All<SharedOrOutput>().Where(c => c.ModuleId == Id).AsQueryable().ToList();
            toDelete.Append(sharedOrOutputs);

            // A group line name association is included only when one of this module's shared OR
            // inputs or outputs references it, so associations used only by other modules stay.
            var gliNames = repository.All<GroupLineNameAssociation>().Distinct().Where(c => sharedOrInputs.Any(i => i.GroupLineNameAssociationId == c.Id) || sharedOrOutputs.Any(o => o.GroupLineNameAssociationId == c.Id)).ToList();
            toDelete.Append(gliNames);

            var rollingElementBearings = repository.All<Domain.CMS.RollingElementBearing>().Where(c => c.ModuleId == Id).AsQueryable();
            toDelete.Append(rollingElementBearings);

            var analogOutputs = repository.All<AnalogOutput>().Where(a => a.ModuleId == Id).AsQueryable();
            toDelete.Append(analogOutputs);

            // SlotNumber is zero-based, so this is the module shown as slot 2. Only its branch
            // also takes every TagOrder record in the repository.
            if (SlotNumber == 1)
            {
                var tagOrders = new TagOrder().Query.All(repository).Select(r => r as TagOrder).ToList();
                toDelete.Append(tagOrders);
            }

            // Each relationship is tested once. If either end is one of this module's logic
            // blocks, the relationship is taken. Otherwise, when this module is the parent and the
            // relationship type is 7 or 8, the child is resolved, and both the child and the
            // relationship are taken only if the child still exists.
            foreach (var rel in repository.All<Relationship>().ToList())
            {
                if (inputBlocks.Any(r => r.Id == rel.ParentId || r.Id == rel.ChildId) ||
                    operatorBlocks.Any(r => r.Id == rel.ParentId || r.Id == rel.ChildId) ||
                    sharedOrInputs.Any(r => r.Id == rel.ParentId || r.Id == rel.ChildId) ||
                    sharedOrOutputs.Any(r => r.Id == rel.ParentId || r.Id == rel.ChildId) ||
                    segmentBlocks.Any(r => r.Id == rel.ParentId || r.Id == rel.ChildId))
                {
                    toDelete.Append(rel);
                }
                else if (rel.ParentId == Id && (rel.RelationshipTypeId == 8 ||
                    rel.RelationshipTypeId == 7))
                {
                    var relChild = rel.GetRelatedChild(repository);
                    if (relChild != null)
                    {
                        toDelete.Append(relChild);
                        toDelete.Append(rel);
                    }
                }
            }

            // A recip throw is removed when any of its cylinders touches one of this module's
            // channels. For each cylinder, the candidate ids are the channels whose
            // AssociatedRecipId equals the cylinder's ParentId, plus the cylinder's vertical,
            // horizontal, crank and head channel ids, skipping Guid.Empty. throwIdsToDelete is
            // checked before appending, so each throw id is listed once even when several
            // cylinders hit it.
            var allRecipCyls = repository.All<RecipCylinder>().ToList();
            var throwIdsToDelete = new List<Guid>();
            foreach (var cyl in allRecipCyls)
            {
                IList<Guid> channelIds = new List<Guid>();
                var chls = repository.All<Channel>().Where(c => c.AssociatedRecipId == cyl.ParentId);

                chls.Each(chl => { if (chl.IsNotNull() && chl.Id != Guid.Empty) channelIds.Append(chl.Id); });
                var primaryChannelIds = new List<Guid>();
                primaryChannelIds.Add(cyl.VerticalChannelId);
                primaryChannelIds.Add(cyl.HorizontalChannelId);
                primaryChannelIds.Add(cyl.CrankChannelId);
                primaryChannelIds.Add(cyl.HeadChannelId);
                primaryChannelIds.Each(phl => { if (phl.IsNotNull() && phl != Guid.Empty) channelIds.Append(phl); });

                foreach (Channel chn in moduleChannels)
                {
                    if (channelIds.Contains(chn.Id))
                    {
                        if (!throwIdsToDelete.Contains(cyl.ThrowId))
                        {
                            throwIdsToDelete.Append(cyl.ThrowId);
                        }
                    }
                }
            }
            // Throw ids whose RecipThrow no longer exists are skipped; the rest contribute their
            // full branch.
            foreach (var throwId in throwIdsToDelete)
            {
                var thr = repository.Single<RecipThrow>(throwId);
                if (thr.IsNotNull())
                {
                    toDelete.AddRange(thr.GetBranch(repository));
                }
            }
            
            // Only group lines without a MachineInputId are taken here; group lines tied to a
            // machine input are not.
            var readerGroupLines = repository.All<GroupLine>().Where(c => c.MachineInputId == Guid.Empty && c.ModuleId == Id);

            toDelete.Append(readerGroupLines);

            // Bearings and hydro assets are added only when the module has a system record. The
            // hydro assets here match on ParentId, whereas GetDependencies matches on ModuleId.
            var systemRecord = repository.All<SystemRecord>().FirstOrDefault(s => s.ModuleId == Id);
            if (systemRecord.IsNotNull())
            {
                toDelete.AddRange(systemRecord.GetBranch(repository));
                var bearings = repository.All<Domain.CMS.Bearing>().Where(bear => bear.ModuleId == Id);
                toDelete.Append(bearings);

                var hdInfos = repository.All<HydroAsset>().Where(ha => ha.ParentId == Id);

                toDelete.Append(hdInfos);

            }

            // Finally, each machine assigned to this module contributes its own branch.
            repository.All<Setpoint.Core.Domain.Machine>().Where(c => c.ModuleId == Id).Each(mach =>
            {
                IList<Record> machineBranch = mach.GetBranch(repository);
                toDelete.Append(machineBranch);
            });

            return toDelete;
        }

        /// <summary>
        /// Static cache pairing each template-store ModuleTemplateRecord with its ModuleType meta.
        /// It is built on first read and not rebuilt afterwards, so templates added later are not
        /// seen.
        /// </summary>
        static private List<KeyValuePair<ModuleTemplateRecord, ModuleType>> moduleTemplateToModuleType = null;

        [IgnoreDataMember]
        static private IEnumerable<KeyValuePair<ModuleTemplateRecord, ModuleType>> ModuleTemplateToModuleType
        {
            get
            {
                // Templates whose Module.Meta is null are skipped while the cache is filled.
                if (moduleTemplateToModuleType == null)
                {
                    moduleTemplateToModuleType = new List<KeyValuePair<ModuleTemplateRecord, ModuleType>>();

                    var templates = All.AllStores[Stores.Templates].All(new ModuleTemplateRecord());
                    foreach (ModuleTemplateRecord mtr in templates)
                    {
                        if (mtr.Module.Meta != null)
                        {
                            moduleTemplateToModuleType.Add(
                                new KeyValuePair<ModuleTemplateRecord, ModuleType>(
                                    mtr,
                                    mtr.Module.Meta as ModuleType));
                        }
                    }
                }

                return moduleTemplateToModuleType;
            }
        }

        /// <summary>
        /// Lists the user templates that fit this slot, sorted by DisplayName. A template qualifies
        /// when SlotNumber lies within its type's MinimumSlotPosition to MaximumSlotPosition,
        /// inclusive; for example, SlotNumber 4 fits a range of 2 to 14. The list goes through
        /// Resolve under the key "AvailableModuleTemplates", and the setter stores a value under
        /// the same key through Cache.
        /// </summary>
        [IgnoreDataMember]
        public IEnumerable<ModuleTemplateRecord> AvailableModuleTemplates
        {
            get
            {
                IEnumerable<ModuleTemplateRecord> templates = this.Resolve(() => ModuleTemplateToModuleType
                    .Aggregate((IList<ModuleTemplateRecord>)new List<ModuleTemplateRecord>(), (l, pair) =>
                         l.AppendIf(pair.Key.IsUserTemplate &&
                            SlotNumber >= pair.Value.MinimumSlotPosition &&
                            SlotNumber <= pair.Value.MaximumSlotPosition, pair.Key))
                    .OrderBy(x => x.DisplayName), "AvailableModuleTemplates");

                // Without SIL support, templates whose module type is functional safety are
                // removed, along with any whose Module is null.
                if (templates.IsNotNull() && !SupportsSIL)
                {
                    templates = templates.Where(mtr => mtr.Module.IsNotNull() && !ConfigurationRetrieve.IsFunctionalSafetyModule(mtr.Module.TypeId));
                }
                return templates;
            }
            set
            {
                this.Cache(value, "AvailableModuleTemplates");
            }
        }

        /// <summary>
        /// Channel templates allowed for this module's type. The child ids of the
        /// ModuleTypeToChannelTemplateId relationships whose parent is TypeId are matched against
        /// the shared Channels cache, and the result is resolved under the key
        /// "AvailableChannelTemplates".
        /// </summary>
        [IgnoreDataMember]
        public IEnumerable<ChannelTemplateRecord> AvailableChannelTemplates
        {
            get
            {
                return this.Resolve(() =>
                {
                    var availableChannelTemplateIds =
                        AvailableChannelRelationships.Select(r => r.ChildId);

                    return Channels.Where(t => availableChannelTemplateIds.Contains(t.Id));
                }, "AvailableChannelTemplates");
            }
            set
            {
                this.Cache(value, "AvailableChannelTemplates");
            }
        }

        /// <summary>
        /// Shared channel-template list built on the first read. Outside the PDC profile, it holds
        /// every template from the template store. Under the PDC profile, group descriptions are
        /// rewritten on the template records themselves, and unsupported channel types are left
        /// out. Because the result is cached, changing PDCProfile after the first read has no
        /// effect until the setter replaces the list.
        /// </summary>
        [IgnoreDataMember]
        static public IEnumerable<ChannelTemplateRecord> Channels
        {
            get
            {
                if (channels.IsNull())
                {
                    channels = new List<ChannelTemplateRecord>();
                    
                    IEnumerable<ChannelTemplateRecord> tempChannels = All.AllStores[Stores.Templates].All(new ChannelTemplateRecord());

                    if (PDCProfile)
                    {
                        foreach (ChannelTemplateRecord channel in tempChannels)
                        {
                            // An empty group description becomes "Protection Vibration", except
                            // for channels whose name contains "Phase Trigger" or "Axial
                            // Position", which get an empty description. Any description
                            // containing "Diagnostic" is cleared.
                            if (string.IsNullOrEmpty(channel.GroupDescription))
                            {
                                channel.GroupDescription = ((channel.Channel.Name.Contains("Phase Trigger")) ||
                                    (channel.Channel.Name.Contains("Axial Position"))) ? "" : "Protection Vibration";
                            }
                            else
                            {
                                if (channel.GroupDescription.Contains("Diagnostic"))
                                {
                                    channel.GroupDescription = "";
                                }
                            }
                            // IsChannelSupportedPortable leaves out discrete-input,
                            // aero-acceleration and aero-velocity channel types.
                            if (IsChannelSupportedPortable(channel.Channel.TypeId))
                            {
                                channels.Add(channel);
                            }
                        }
                    }
                    else
                    {
                        channels.Append(tempChannels);
                    }
                }

                return channels;
            }
            set
            {
                // The assigned sequence is copied into a new list, so later changes to the
                // caller's collection do not reach the cache.
                channels = new List < ChannelTemplateRecord > (value);
            }
        }

        /// <summary>
        /// Display label; for example, "Intake (3)" for a module named Intake with SlotNumber 2,
        /// since SlotNumberUI adds one.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public string DisplayNameAndSlotNumber { get { return Name + " (" + SlotNumberUI + ")"; } }

        [DataMember]
        [ProtoMember(1)]
        [Length(NameLimit)]
        public string Name { get { return name; } set { Set(ref name, value); } }

        [DataMember]
        [ProtoMember(2)]
        public int SlotNumber { get { return slotNumber; } set { Set(ref slotNumber, value); } }

        [DataMember]
        [ProtoMember(3)]
        public System.Guid TypeId { get { return type; } set { Set(ref type, value); } }

        [DataMember]
        [ProtoMember(4)]
        public System.Guid TemplateId { get { return templateId; } set { Set(ref templateId, value); } }

        [DataMember]
        [ProtoMember(5)]
        public int SystemMajorRevision { get { return systemMajorRevision; } set { Set(ref systemMajorRevision, value); } }

        [DataMember]
        [ProtoMember(6)]
        public int SystemMinorRevision { get { return systemMinorRevision; } set { Set(ref systemMinorRevision, value); } }

        /// <summary>
        /// Each address getter falls back to its space-padded default when its field is null or
        /// empty, so an unset DAQ address reads as the default address.
        /// </summary>
        [DataMember]
        [ProtoMember(7)]
        public string IPAddressDAQ { get { return ipAddressDAQ.IsNotNullOrEmpty() ? ipAddressDAQ : defaultIPAddress; } set { Set(ref ipAddressDAQ, value); } }

        [DataMember]
        [ProtoMember(8)]
        public string IPAddressSAM { get { return iPAddressSAM.IsNotNullOrEmpty() ? iPAddressSAM : defaultIPAddress; } set { Set(ref iPAddressSAM, value); } }

        [DataMember]
        [ProtoMember(9)]
        public string DefaultGatewaySAM { get { return defaultGatewaySAM.IsNotNullOrEmpty() ? defaultGatewaySAM : defaultGateWay; } set { Set(ref defaultGatewaySAM, value); } }

        [DataMember]
        [ProtoMember(10)]
        public string SubnetMaskSAM { get { return subNetMaskSAM.IsNotNullOrEmpty() ? subNetMaskSAM : defaultSubnetMask; } set { Set(ref subNetMaskSAM, value); } }

        /// <summary>
        /// Gates the three SAM address checks in GetValidations. While false, those entries return
        /// an advisory with an empty message whatever the address text.
        /// </summary>
        [DataMember]
        [ProtoMember(11)]
        public bool ModbusActive { get { return modbusActive; } set { Set(ref modbusActive, value); } }

        [DataMember]
        [ProtoMember(12)]
        public bool DAQIPActive { get { return DAQipActive; } set { Set(ref DAQipActive, value); } }

        /// <summary>
        /// The Range attribute limits the value to 1 through 60 for validation; the setter itself
        /// does not clamp.
        /// </summary>
        [DataMember]
        [ProtoMember(13)]
        [Range(1, 60)]
        public float CommFaultTimeDelay { get { return commFaultTimeDelay; } set { Set(ref commFaultTimeDelay, value); } }

        [DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public WordOrder ByteOrdering { get { return byteOrdering; } set { Set(ref byteOrdering, value); } }

        /// <summary>
        /// ByteOrdering is kept out of protobuf and SubSonic. Protobuf carries it instead as this
        /// integer at member 14, cast to and from WordOrder.
        /// </summary>
        [IgnoreDataMember]
        [ProtoMember(14)]
        public int ByteOrderingId { get { return (int)ByteOrdering; } set { ByteOrdering = (WordOrder)value; } }

        [DataMember]
        [ProtoMember(15)]
        public int SoftwareMajorRevision { get { return softwareMajorRevision; } set { Set(ref softwareMajorRevision, value); } }

        [DataMember]
        [ProtoMember(16)]
        public int SoftwareMinorRevision { get { return softwareMinorRevision; } set { Set(ref softwareMinorRevision, value); } }

        [DataMember]
        [ProtoMember(17)]
        public int SoftwareBuildNumber { get { return softwareBuildNumber; } set { Set(ref softwareBuildNumber, value); } }

        [DataMember]
        [ProtoMember(18)]
        public string DefaultGatewayDAQ { get { return defaultGatewayDAQ.IsNotNullOrEmpty() ? defaultGatewayDAQ : defaultGateWay; } set { Set(ref defaultGatewayDAQ, value); } }

        [DataMember]
        [ProtoMember(19)]
        public string SubnetMaskDAQ { get { return subNetMaskDAQ.IsNotNullOrEmpty() ? subNetMaskDAQ : defaultSubnetMask; } set { Set(ref subNetMaskDAQ, value); } }

        /// <summary>
        /// The getter returns the zero-based SlotNumber plus one, so slot 0 shows as 1.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        public int SlotNumberUI
        {
            get
            {
                return slotNumber + 1;
            }
            set
            {
                Set(ref slotNumberUI, value);
            }
        }

        /// <summary>
        /// Description has a DataMember but no ProtoMember, so it is not carried in the protobuf
        /// form.
        /// </summary>
        [DataMember]
        public string Description { get { return description; } set { Set(ref description, value); } }

        [DataMember]
        [ProtoMember(20)]
        public Guid CapabilityId { get { return capabilityId; } set { Set(ref capabilityId, value); } }

        /// <summary>
        /// Formats LocalConfigTimestamp with the plot date format, or returns an empty string when
        /// no local time could be computed.
        /// </summary>
        [SubSonicIgnore]
        [IgnoreDataMember]
        public string FormattedLocalConfigTimeStamp
        {
            get
            {
                if (LocalConfigTimestamp.IsNotNull())
                {
                    return LocalConfigTimestamp.Value.ToString(SetpointDateTimeFormat.PlotDateFormat);
                }
                return ""; 
            }
        }

        /// <summary>
        /// Converts ConfigTimestamp, treated as UTC, to the time zone named by the first
        /// SystemRecord in Store. Returns null when active-record mode is off, when the timestamp
        /// is MinValue or MaxValue, or when no system record exists. It also returns null when the
        /// conversion throws, for example for an unknown TimeZoneId; that case is logged.
        /// </summary>
        [SubSonicIgnore]
        [IgnoreDataMember]
        public DateTime? LocalConfigTimestamp
        {
            get
            {
                DateTime? localConfigTimeStamp = null;
                try
                {
                    if (UseActiveRecord && ConfigTimestamp.IsNotNull() && ConfigTimestamp != DateTime.MinValue && ConfigTimestamp != DateTime.MaxValue)
                    {
                        var systemRecord = Store.All<SystemRecord>(new SystemRecord()).FirstOrDefault();
                        if (systemRecord != null)
                        {
                            TimeZoneInfo localTimeZone = TimeZoneInfo.FindSystemTimeZoneById(systemRecord.TimeZoneId);
                            if (localTimeZone != null)
                            {
                                localConfigTimeStamp = TimeZoneInfo.ConvertTimeFromUtc(ConfigTimestamp, localTimeZone);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.AtError($"Module::LocalConfigTimestamp::Failed to convert timestamp to local time: ({ConfigTimestamp}). {ex.Message}");
                }
                return localConfigTimeStamp;
            }
        }

        [DataMember]
        [ProtoMember(21)]
        public DateTime ConfigTimestamp
        {
            get { return configTimestamp; }
            set
            {
                // Each assigned value first passes through TimeAndModeSetting.ReconcileDateTime,
                // so the stored value can differ from what the caller passed.
                value = TimeAndModeSetting.ReconcileDateTime(value);
                Set(ref configTimestamp, value);
            }
        }

        [DataMember]
        [Length(NotesLimit)]
        [ProtoMember(22)]
        public string Notes { get { return notes; } set { Set(ref notes, value); } }

        [DataMember]
        [ProtoMember(23)]
        [ReadOnly(true)]
        public Guid RackId { get { return rackId; } set { Set(ref rackId, value); } }

        [DataMember]
        [ProtoMember(24)]
        public string SlotName { get { return slotName; } set { Set(ref slotName, value); } }

        [DataMember]
        [ProtoMember(25)]
        public string MeasuringPointId { get { return measuringPointId; } set { Set(ref measuringPointId, value); } }

        /// <summary>
        /// Looks up the online-store module in the same SlotNumber and returns its RackId. Returns
        /// Guid.Empty when the online store yields nothing or no module sits in that slot.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public Guid RackIdOnline
        {
            get
            {
                if (OnlineModules.IsNotNull())
                {
                    Module module = OnlineModules.Where(omod => omod.SlotNumber == SlotNumber).FirstOrDefault();
                    if (module.IsNotNull())
                    {
                        return module.RackId;
                    }
                }
                return Guid.Empty;
            }
            set { rackIdOnline = value; }
        }

        /// <summary>
        /// Same slot lookup as RackIdOnline, returning the online module's Id, or Guid.Empty when
        /// there is no match.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public Guid IdOnline
        {
            get
            {
                if (OnlineModules.IsNotNull())
                {
                    Module module = OnlineModules.Where(omod => omod.SlotNumber == SlotNumber).FirstOrDefault();
                    if (module.IsNotNull())
                    {
                        return module.Id;
                    }
                }
                return Guid.Empty;
            }
            set { idOnline = value; }
        }

        /// <summary>
        /// Reads the template store on every get, filtered to ModuleTypeToChannelTemplateId
        /// relationships whose ParentId is this module's TypeId.
        /// </summary>
        [IgnoreDataMember]
        public IEnumerable<Relationship> AvailableChannelRelationships
        {
            get
            {
                return All.AllStores[Stores.Templates].All(new Relationship()).Where(r =>
                    r.TypeId == RelationshipType.ModuleTypeToChannelTemplateId && r.ParentId == TypeId);
            }
            set
            {
                this.Cache(value, "AvailableChannelRelationships");
            }
        }

        /// <summary>
        /// The in-memory ModuleInformation whose Number equals this module's zero-based SlotNumber,
        /// or null when there is none.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public ModuleInformation ModuleInfo
        {
            get
            {
                return ModuleInfos == null ? null : ModuleInfos.FirstOrDefault(mi => mi.Number.Equals(SlotNumber));
            }
        }

        /// <summary>
        /// ModuleInformation records from the in-memory store, resolved under the key
        /// "ModuleInfos". Most hardware checks look up this slot's entry here.
        /// </summary>
        [IgnoreDataMember]
        private IEnumerable<ModuleInformation> ModuleInfos {
            get
            {
                return this.Resolve(() => All.AllStores[Stores.InMemory].All(new ModuleInformation()), "ModuleInfos");
            }
            set
            {
                this.Cache(value, "ModuleInfos");
            }
        }
        /// <summary>
        /// All modules in the online store, resolved under the key "OnlineModules". The online
        /// lookups and several checks match against it by slot.
        /// </summary>
        [IgnoreDataMember]
        private IEnumerable<Module> OnlineModules
        {
            get
            {
                return this.Resolve(() => All.AllStores[Stores.Online].All(new Module()), "OnlineModules");
            }
            set
            {
                this.Cache(value, "OnlineModules");
            }
        }

        /// <summary>
        /// When a template replaces this module, the slot number and template id are taken from the
        /// replacement root, so the module keeps its slot. The revision fields are then restamped
        /// by SetVersion.
        /// </summary>
        public void PreserveFields(int index, Record local_root, Record replacementRoot, IEnumerable<TemplateNode> replacement_roots, IStore editStore)
        {
            SlotNumber = ((Module)replacementRoot).SlotNumber;
            TemplateId = ((Module)replacementRoot).TemplateId;
            SetVersion(this);
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public bool RedundantSAMPresent { get { return redundantSAMPresent; } set { Set(ref redundantSAMPresent, value); } }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public bool PrimarySAMPresent { get { return primarySAMPresent; } set { Set(ref primarySAMPresent, value); } }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public static bool PrimarySAMAdministratorPasswordSet { get { return primarySAMAdministratorPasswordSet; } set { primarySAMAdministratorPasswordSet = value; } }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public static bool PrimarySAMViewDataPasswordSet { get { return primarySAMViewDataPasswordSet; } set { primarySAMViewDataPasswordSet = value; } }

        /// <summary>
        /// True only when SystemMajorRevision exceeds 2. SetVersion stamps major revision 2, so
        /// modules stamped by it report false.
        /// </summary>
        [SubSonicIgnore]
        [IgnoreDataMember]
        public bool IsNewer => SystemMajorRevision > 2;

        /// <summary>
        /// A monitor is any configurable module that is not a SAM.
        /// </summary>
        [SubSonicIgnore]
        [IgnoreDataMember]
        public bool IsMonitor => (TypeId != ConfigurationRetrieve.SAM_TYPE_ID && IsConfigurableModule);

        /// <summary>
        /// Configurable means the type is neither RCM nor the empty-slot type.
        /// </summary>
        [SubSonicIgnore]
        [IgnoreDataMember]
        public bool IsConfigurableModule => TypeId != ConfigurationRetrieve.RCM_TYPE_ID && TypeId != ConfigurationRetrieve.EMPTY_TYPE_ID;

        /// <summary>
        /// Compares against the in-memory hardware info for this slot. An older major revision
        /// yields the too-old text, and a newer one the too-new text. With no info for the slot,
        /// the message stays empty.
        /// </summary>
        private Advisory HardwareRevisionMismatch(IStore store)
        {
            Advisory advisory = new Advisory(Id, "P", string.Empty, Module.HardwareRevisionTooOld, typeof(Module));

            ModuleInformation moduleInformation = ModuleInfos.FirstOrDefault(mi => mi.Number.Equals(SlotNumber));
            if (moduleInformation.IsNotNull())
            {
                if (moduleInformation.IsMajorRevisionOlder)
                {
                    advisory.Message = Module.HardwareRevisionTooOld.Translate();
                }
                else if (moduleInformation.IsNewer)
                {
                    advisory.Message = Module.HardwareRevisionTooNew.Translate();
                }
            }

            return advisory;
        }

        /// <summary>
        /// Runs only over a remote connection. When the online module in this slot is a
        /// functional-safety module, the message is set and the advisory type is raised from
        /// FSError to Error.
        /// </summary>
        private Advisory FunctionalSafetyCannotBeConfiguredViaRemoteConnection(IStore store)
        {
            Advisory advisory = new Advisory(Id, "P", string.Empty, Module.FunctionalSafetyCannotBeConfiguredViaRemoteConnectionError, typeof(Module), AdvisoryType.FSError);
            if (DeviceSelector.Selector.IsNotNull() && DeviceSelector.Selector.IsRemoteConnection)
            {
                Module matchingModule = OnlineModules.FirstOrDefault(x => x.SlotNumber == SlotNumber);
                if (matchingModule.IsNotNull() && ModuleType.IsFunctionalSafetyModule(matchingModule))
                {
                    advisory.Message = Module.FunctionalSafetyCannotBeConfiguredViaRemoteConnectionError.Translate();
                    advisory.AdvisoryType = AdvisoryType.Error;
                }
            }
            return advisory;
        }
        /// <summary>
        /// Applies only while connected, and only to the module at UI slot 2 that has hardware
        /// info. When an online SAM also sits at UI slot 2 and any online module is functional
        /// safety, a cleared administrator-password flag yields an Error naming the slot. The flag
        /// is the static one set by SetupSecurityValidation, so that method must run first for the
        /// result to be current.
        /// </summary>
        private Advisory FunctionalSafetyAdministratorPasswordCheck(IStore store)
        {
            Advisory advisory = new Advisory(Id, "P", string.Empty, Module.FunctionalSafetyAdministratorPasswordRequired, typeof(Module));

            if (DeviceSelector.Selector.IsNotNull() && DeviceSelector.Selector.IsConnected)
            {
                ModuleInformation moduleInformation = ModuleInfos.FirstOrDefault(mi => mi.Number.Equals(SlotNumber));

                if (moduleInformation.IsNotNull() && (SlotNumberUI == 2))
                {
                    IEnumerable<Module> modulesOnline = OnlineModules;

                    if (modulesOnline.FirstOrDefault(module => (module.TypeId == ConfigurationRetrieve.SAM_TYPE_ID) && ((module.SlotNumber + 1) == 2)).IsNotNull())
                    {
                        //is FS rack?
                        if (modulesOnline.ToList().Where(mi => ModuleType.IsFunctionalSafetyModule(mi)).ToList().Any())
                        {
                            if (!PrimarySAMAdministratorPasswordSet)
                            {
                                advisory.Message = string.Format("PrimarySAMAdministratorPasswordNotSet".Translate(), moduleInformation.NumberUI);
                                advisory.AdvisoryType = AdvisoryType.Error;
                            }
                        }
                    }
                }
            }

            return advisory;
        }

        /// <summary>
        /// Reports functional-safety hardware that does not match the rack lock. Nothing is checked
        /// when this slot has no hardware info, or when its hardware type is RCM, UMM or TMM. The
        /// conditions below run in order, and each match overwrites the message and type, so the
        /// last match wins. The stand-alone case, a functional-safety module online with no SAM at
        /// UI slot 2, ends as FSError.
        /// </summary>
        private Advisory FunctionalSafetyHardwareMismatched(IStore store)
        {
            Advisory advisory = new Advisory(Id, "P", string.Empty, Module.FunctionalSafetyHardwareMismatchedActionRequired, typeof(Module));

            ModuleInformation moduleInformation = ModuleInfos.FirstOrDefault(mi => mi.Number.Equals(SlotNumber));

            IEnumerable<Module> modulesOnline = OnlineModules;

            List<Module> allFSModulesOnline = modulesOnline.Where(mi => ModuleType.IsFunctionalSafetyModule(mi)).ToList();

            if (moduleInformation.IsNull())
            {
                return advisory;
            }

            if ((moduleInformation.TypeId != ConfigurationRetrieve.RCM_TYPE_ID) &&
                (moduleInformation.TypeId != ConfigurationRetrieve.UMM_TYPE_ID) &&
                (moduleInformation.TypeId != ConfigurationRetrieve.TMM_TYPE_ID))
            {
                // The locker reads both the edit and online stores. The checks below test
                // membership in the list it returns for the SAMs at UI slots 2 and 3 and the
                // online functional-safety modules.
                FunctionalSafetyLocker functionalSafetyLocker = new FunctionalSafetyLocker(All.AllStores[Stores.Edit], All.AllStores[Stores.Online]);

                Module sam_slot_2 = modulesOnline.FirstOrDefault(module => (module.TypeId == ConfigurationRetrieve.SAM_TYPE_ID) && ((module.SlotNumber + 1) == 2));
                Module sam_slot_3 = modulesOnline.FirstOrDefault(module => (module.TypeId == ConfigurationRetrieve.SAM_TYPE_ID) && ((module.SlotNumber + 1) == 3));


                List<Module> locked = functionalSafetyLocker.GetUnlockedOnlineModules(sam_slot_2, sam_slot_3, allFSModulesOnline);

                // Raised for a SAM only on the module whose own slot is that SAM's slot, and only
                // when the SAM appears in the returned list. The next block repeats this for UI
                // slot 3.
                if (sam_slot_2.IsNotNull() && locked.FirstOrDefault(um => ((sam_slot_2.SlotNumber == um.SlotNumber) && (um.TypeId == ConfigurationRetrieve.SAM_TYPE_ID))).IsNotNull() && (sam_slot_2.SlotNumber == SlotNumber))
                {
                    advisory.Message = string.Format("FunctionalSafetyModuleMismatchedSAM".Translate(), moduleInformation.NumberUI);
                    advisory.AdvisoryType = AdvisoryType.FSInfo;
                }

                if (sam_slot_3.IsNotNull() && locked.FirstOrDefault(um => ((sam_slot_3.SlotNumber == um.SlotNumber) && (um.TypeId == ConfigurationRetrieve.SAM_TYPE_ID))).IsNotNull() && (sam_slot_3.SlotNumber == SlotNumber))
                {
                    advisory.Message = string.Format("FunctionalSafetyModuleMismatchedSAM".Translate(), moduleInformation.NumberUI);
                    advisory.AdvisoryType = AdvisoryType.FSInfo;
                }

                // For a functional-safety UMM or TMM, the match is on this module's slot together
                // with the functional-safety type id in the returned list.
                if (locked.FirstOrDefault(um => ((SlotNumber == um.SlotNumber) && ((um.TypeId == ConfigurationRetrieve.UMM_FUNCTIONAL_SAFETY_TYPE_ID) || (um.TypeId == ConfigurationRetrieve.TMM_FUNCTIONAL_SAFETY_TYPE_ID)))).IsNotNull())
                {
                    advisory.Message = string.Format("FunctionalSafetyModuleMismatched".Translate(), moduleInformation.NumberUI);
                    advisory.AdvisoryType = AdvisoryType.FSInfo;
                }

                if (sam_slot_2.IsNull() && allFSModulesOnline.Any())
                {
                    advisory.Message = "StandAloneFSModulesCannotBeConfigured".Translate();
                    advisory.AdvisoryType = AdvisoryType.FSError;
                }
            }

            return advisory;
        }

        /// <summary>
        /// For a SAM while connected, warns when the DAQ address in the edited configuration
        /// differs from that of the same module, by Id, in the online store. The two addresses are
        /// compared as raw strings.
        /// </summary>
        private Advisory IPAddressChange(IStore store)
        {
            Advisory advisory = new Advisory(Id, "IP", string.Empty, "IPAddressChange", typeof(Module)){ AdvisoryType = AdvisoryType.Warning};

            if (DeviceSelector.Selector.IsConnected && TypeId == ConfigurationRetrieve.SAM_TYPE_ID && All.AllStores.ContainsKey(Stores.Online))
            {
                Module device = All.AllStores[Stores.Online].Single<Module>(Id);

                if (device != null && IPAddressDAQ != device.IPAddressDAQ)
                {
                    advisory.Message = "Ip address has changed.  Was this as intended?  After commit device will be reachable from new address.";
                }
            }

            return advisory;
        }

        /// <summary>
        /// Checks a configured module against the hardware found in its slot while connected; RCM
        /// modules are skipped. For a configured type, each of these gives its own message: no
        /// hardware in the slot, a different type, a different capability when one is configured,
        /// or no configured capability while the hardware reports one. For the empty-slot type, the
        /// message is set only when hardware is present.
        /// </summary>
        private Advisory HardwareConfigMismatchCheck(IStore store)
        {

            var advisory = new Advisory(Id, "P", string.Empty, Module.HardwareMismatchCheckError, typeof(Module));

            if (DeviceSelector.Selector.IsConnected && (TypeId != ConfigurationRetrieve.RCM_TYPE_ID) && All.AllStores.ContainsKey(Stores.InMemory))
            {
                var moduleInformation = ModuleInfos.FirstOrDefault(mi => mi.Number.Equals(SlotNumber));
                if (TypeId != ConfigurationRetrieve.EMPTY_TYPE_ID)
                {
                    if (moduleInformation.IsNull())
                    {
                        advisory.Message = string.Format(StringTable.Get("ConfiguredWithNonExistingRackSlot"), Name, SlotNumberUI);
                    }
                    else if (TypeId != moduleInformation.TypeId)
                    {
                        advisory.Message = string.Format(StringTable.Get("ConfiguredWithNonMatchingTypeInRackSlot"), Name, SlotNumberUI);
                    }
                    else if (CapabilityId != Guid.Empty)
                    {
                        // A configured capability must equal the hardware's; when it does, no
                        // message is set.
                        if (CapabilityId != moduleInformation.CapabilityId)
                        {
                            advisory.Message = string.Format(StringTable.Get("ConfiguredWithNonMatchingCapabilityInRackSlot"), Name, SlotNumberUI);
                        }
                    }
                    else if (CapabilityId == Guid.Empty && moduleInformation.CapabilityId != Guid.Empty)
                    {
                        advisory.Message = string.Format(StringTable.Get("ConfiguredWithNoCapabilityWhenRackSlotIs"), Name, SlotNumberUI);
                    }
                }
                else if (moduleInformation.IsNotNull())
                {
                    advisory.Message = string.Format(StringTable.Get("NotConfiguredWithExistingRackSlot"), SlotNumberUI);
                }
            }

            return advisory;
        }

        /// <summary>
        /// Applies only when the given store holds a functional-safety module and a device is
        /// connected. The primary SAM's in-memory info must then show firmware major of at least 7.
        /// Only Major is compared, so 6.99 fails and 7.0 passes.
        /// </summary>
        private Advisory RackLockMinimumRequiredFirmwareCheck(IStore store)
        {

            var advisory = new Advisory(Id, "Version", string.Empty, Module.RackLockMinVersionCheckError, typeof(Module));

            Module functionalSafetyModule = store.All<Module>(new Module()).FirstOrDefault(mod => ModuleType.IsFunctionalSafetyModule(mod));

            if (DeviceSelector.Selector.IsConnected &&
                 All.AllStores.ContainsKey(Stores.InMemory) && functionalSafetyModule.IsNotNull())
            {
                var moduleInformation = ModuleInfos.FirstOrDefault(mi => mi.TypeId.Equals(ConfigurationRetrieve.SAM_TYPE_ID) && mi.NumberUI == ConfigurationRetrieve.PrimarySAMSlotUI);

                if (moduleInformation.IsNotNull() && (moduleInformation.FirmwareMajorRevision < MinimumSamFirmwareForRackLock.Major))
                {
                    advisory.Message = string.Format(StringTable.Get(Module.MinSamFWRequiredForFunctionalSafetyRack), MinimumSamFirmwareForRackLock.ToString());
                }
            }

            return advisory;
        }

        /// <summary>
        /// Only state-capable module types and SAMs are checked. Master machines are those whose Id
        /// equals their MasterId. A SAM is checked when any master machine exists. A state-capable
        /// module is checked only when NeedsMachineBranch finds its active channels tagged with one
        /// of those machines' assets. The module info here is matched by Id, not slot. Firmware
        /// below 7.4 sets the message: 7.3 and 6.9 fail, while 7.4 and 8.0 pass.
        /// </summary>
        private Advisory StatesConfigurationMinimumRequiredFirmwareCheck(IStore store)
        {
            var advisory = new Advisory(Id, "Version", string.Empty, Module.StatesConfigurationMinVersionCheckError, typeof(Module));

            if (ConfigurationRetrieve.CanModuleTypeSupportStates(TypeId) || ConfigurationRetrieve.IsModuleOfTypeSAM(TypeId))
            {
                var allMachines = store.All<Setpoint.Core.Domain.Machine>(new Setpoint.Core.Domain.Machine()).Where(m => m.Id.Equals(m.MasterId)).ToList();
                var hasAnyMachine = allMachines.Any(); // At least one machine exists

                if (ConfigurationRetrieve.CanModuleTypeSupportStates(TypeId))
                {
                    hasAnyMachine = allMachines.Any(m => NeedsMachineBranch(m.MachineAsset));
                }

                if (DeviceSelector.Selector.IsConnected && All.AllStores.ContainsKey(Stores.InMemory) && hasAnyMachine)
                {
                    var moduleInformation = ModuleInfos.FirstOrDefault(mi => mi.Id.Equals(Id));

                    if (moduleInformation.IsNotNull())
                    {
                        if ((moduleInformation.FirmwareMajorRevision < MinimumFirmwareForStatesConfiguration.Major) ||
                            ((moduleInformation.FirmwareMajorRevision == MinimumFirmwareForStatesConfiguration.Major) && moduleInformation.FirmwareMinorRevision < MinimumFirmwareForStatesConfiguration.Minor))
                        {
                            advisory.Message = string.Format(StringTable.Get(Module.StatesConfigurationMinVersionCheckError), MinimumFirmwareForStatesConfiguration.ToString());
                        }
                    }
                }
            }
            return advisory;
        }

        /// <summary>
        /// Runs only for the module whose hardware info is the primary SAM. It warns when all of
        /// these hold: an entry numbered 102 exists, the entry numbered 101 is found, the
        /// configuration uses a NOT operator block or any group line name association, and that
        /// entry's firmware is below 7.15. Major and Minor are compared as integers, so 7.9 counts
        /// as below 7.15.
        /// </summary>
        private Advisory AdvancedRelayOperationMinimumFrontPanelVersionCheck(IStore store)
        {
            Advisory advisory = new Advisory(Id, "Version", string.Empty, AdvancedRelayOperationsMinVersionCheckAdvisory, typeof(Module), AdvisoryType.Warning);

            if (ModuleInfo.IsNotNull() && ConfigurationRetrieve.IsModuleOfTypePrimarySAM(ModuleInfo))
            {
                var secondarySamHasAnyInput = ModuleInfos.Any(mi => mi.Number == 102); // At least one Secondary SAM exists
                var primarySamModuleInformation = ModuleInfos.FirstOrDefault(m => m.Number == 101);
                //Check for NOT(AND|OR) (!(A&&B...)) operators or Shared I/O GLIs
                bool isAdvancedMultiConditionRelayOperations =
                    store.All<OperatorBlock>(new OperatorBlock()).Any(o => o.Operator == BlockOperator.Not) ||
                    store.All<GroupLineNameAssociation>(new GroupLineNameAssociation()).Any();

                if (primarySamModuleInformation.IsNotNull() && secondarySamHasAnyInput && isAdvancedMultiConditionRelayOperations)
                {
                    if ((primarySamModuleInformation.FirmwareMajorRevision < MinimumFrontPanelVersionForAdvancedRelayOperation.Major) ||
                        ((primarySamModuleInformation.FirmwareMajorRevision == MinimumFrontPanelVersionForAdvancedRelayOperation.Major) && (primarySamModuleInformation.FirmwareMinorRevision < MinimumFrontPanelVersionForAdvancedRelayOperation.Minor)))
                    {
                        advisory.Message = string.Format(StringTable.Get(Module.AdvancedRelayOperationsMinVersionCheckAdvisory), MinimumFrontPanelVersionForAdvancedRelayOperation.ToString());
                    }
                }
            }
            return advisory;
        }

        /// <summary>
        /// Returns an advisory with an empty message unless isActive is set and the text fails
        /// StringExtensions.IsValidIpAddress. In that case the message is the table text for the
        /// given error key.
        /// </summary>
        private Advisory IPAddressValidation(IStore store, string ip, bool isActive, string error)
        {
            var advisory = new Advisory(
                Id,
                "P",
                string.Empty,
                error,
                typeof(Module));

            if (isActive)
            {
                if (!StringExtensions.IsValidIpAddress(ip))
                {
                    advisory = new Advisory(Id, "P", StringTable.Get(error), error, typeof(Module));
                }
            }

            return advisory;
        }

        private Advisory SubnetValidation(IStore store, string subnet, bool isActive, string error)
        {
            var advisory = new Advisory(
                Id,
                "P",
                string.Empty,
                error,
                typeof(Module));
            try
            {
                if (isActive)
                {
                    var subnetMaskBytes = IPAddress.Parse(subnet.Replace(" ", string.Empty)).GetAddressBytes();
                    bool zeroFound = false;
                    bool passed = true;

                    // passed lets the outer loop stop once the inner loop has broken out on a
                    // failure.
                    for (int i = 0; i < subnetMaskBytes.Count(); i++)
                    {
                        int bitMask = 1;
                        for (int pos = 7; pos >= 0; pos--)
                        {
                            if ((subnetMaskBytes[i] & (bitMask << pos)) == 0)
                            {
                                zeroFound = true;
                            }
                            else
                            {
                                if (zeroFound)
                                {
                                    advisory = new Advisory(Id, "P", StringTable.Get(error), error, typeof(Module));
                                    passed = false;
                                    break;
                                }
                            }
                        }
                        if (!passed)
                        {
                            break;
                        }
                    }
                }
            }
            catch (System.FormatException)
            {
                advisory = new Advisory(Id, "P", StringTable.Get(error), error, typeof(Module));
            }

            return advisory;
        }

        private Advisory SubnetAndIPAddressValidation(IStore store, string subnet, string ip, bool isActive, string error)
        {
            var advisory = new Advisory(
                Id,
                "P",
                string.Empty,
                error,
                typeof(Module));

            try
            {
                if (isActive)
                {
                    // Both texts have their padding spaces stripped before parsing; a parse
                    // failure goes to the catch and reports the error key.
                    var subnetMaskBytes = IPAddress.Parse(subnet.Replace(" ", string.Empty)).GetAddressBytes();
                    var ipAddressBytes = IPAddress.Parse(ip.Replace(" ", string.Empty)).GetAddressBytes();
                    var endSameCount = 0;
                    var firstSameCount = 0;
                    var zeroArrived = 0;

                    for (int i = 0; i < subnetMaskBytes.Length; i++)
                    {
                        int bitMask = 1;
                        for (int pos = 7; pos >= 0; pos--)
                        {
                            if ((subnetMaskBytes[i] & (bitMask << pos)) == 0)
                            {
                                zeroArrived++;

                                if ((ipAddressBytes[i] & (bitMask << pos)) == 0)
                                {
                                    firstSameCount++;
                                }
                                else
                                {
                                    endSameCount++;
                                }
                            }
                        }
                    }
                    if (zeroArrived == endSameCount || zeroArrived == firstSameCount)
                    {
                        advisory = new Advisory(Id, "P", StringTable.Get(error), error, typeof(Module));
                    }
                }
            }
            catch (System.FormatException)
            {
                advisory = new Advisory(Id, "P", StringTable.Get(error), error, typeof(Module));
            }

            return advisory;
        }

        /// <summary>
        /// Renders the UI slot number; for example, "3" for SlotNumber 2.
        /// </summary>
        public override string ToString()
        {
            return SlotNumberUI.ToString();
        }

        /// <summary>
        /// Static Send callback that prepares the whole store before a send, in this order: speed
        /// records, relay group lines, machine-state branches, revision stamps on all modules,
        /// waveform collection windows and, under the PDC profile, system-record flags.
        /// </summary>
        [Callback("Send", IsStatic = true)]
        public void BeforeSend()
        {
            GenerateSpeedRecords();
            GenerateRelayGroupLines();
            ProcessStatesConfiguration();
            SetModuleVersion();

            SetInessWindowCollectionValues();
            UpdatePDC();
        }

        /// <summary>
        /// Under the PDC profile, applies SetupPDC to every module in Store, not only to newly
        /// created ones.
        /// </summary>
        void UpdatePDC()
        {
            if (PDCProfile)
            {
                foreach (Module module in Store.All<Module>(new Module()))
                {
                    SetupPDC(module);
                }
            }
        }

        /// <summary>
        /// Also runs as the AfterCreate callback for new modules. Under the PDC profile, it
        /// switches on HD, SD and remote configuration in the module's system record and saves the
        /// record. A module without a system record is left alone.
        /// </summary>
        [Callback("AfterCreate", Against = typeof(Module))]
        void SetupPDC(Module module)
        {
            if (PDCProfile)
            {
                var systemRecord = Store.All<SystemRecord>(new SystemRecord()).FirstOrDefault(s => s.ModuleId == module.Id);
                if (systemRecord != null)
                {
                    systemRecord.IsHDEnabled = true;
                    systemRecord.IsSDEnabled = true;
                    systemRecord.RemoteConfigEnabled = true;

                    Store.Update(systemRecord);
                }
            }
        }

        /// <summary>
        /// True when the machine is assigned to the given primary or secondary SAM; either SAM may
        /// be null.
        /// </summary>
        private bool IsMachineOnSAM(Setpoint.Core.Domain.Machine machineRecord, Module primarySAMModule, Module secondarySAMModule)
        {
            return machineRecord.IsNotNull() && ((primarySAMModule.IsNotNull() && machineRecord.ModuleId == primarySAMModule.Id)
                                || secondarySAMModule.IsNotNull() && machineRecord.ModuleId == secondarySAMModule.Id);
        }

        /// <summary>
        /// Brings machine-state configuration in line with the primary SAM, which holds the master
        /// machines. First, machines whose asset matches no master lose their branches on
        /// state-capable modules and non-primary SAMs. Next, channels are detached from machines
        /// they are no longer tagged for. Then, for each master: direction inputs get fresh
        /// DeltaRpm values, branches are cloned to the other modules, writer group lines are
        /// ensured, and each copy's inputs are wired to local speed or group-line sources.
        /// Secondary SAM overall channels with no matching master are removed last.
        /// </summary>
        public void ProcessStatesConfiguration()
        {
            // Without a primary SAM there is no master to copy from, so nothing is changed.
            if (!CanProcessConfiguration())
            {
                return;
            }

            var allModules = Store.All<Module>(new Module());
            var primarySAMModule = allModules.FirstOrDefault(module => ConfigurationRetrieve.IsModuleOfTypePrimarySAM(module));

            if (primarySAMModule.IsNotNull())
            {
                var secondarySAMModule = allModules.FirstOrDefault(module => ConfigurationRetrieve.IsModuleOfTypeNonPrimarySAM(module));
                var masterMachines =
                    Store.All<Setpoint.Core.Domain.Machine>(new Setpoint.Core.Domain.Machine()).
                        Where(machine => machine.ModuleId == primarySAMModule.Id).ToList();

                // The candidate machines are materialized first, so the set being walked is fixed
                // before DeleteMachineBranch changes the store.
                foreach (Setpoint.Core.Domain.Machine unAssociatedMachine in
                    (from machine in Store.All(new Setpoint.Core.Domain.Machine())
                     where !masterMachines.Any(mm => mm.MachineAsset == machine.MachineAsset)
                     select machine).ToList())
                {
                    // State-capable modules keep their channels and only clear the machine link,
                    // while non-primary SAMs delete the channels along with the branch, as set by
                    // the isSecondarySAM flag.
                    foreach (var module in (from mod in allModules
                                            where ConfigurationRetrieve.CanModuleTypeSupportStates(mod.TypeId)|| ConfigurationRetrieve.IsModuleOfTypeNonPrimarySAM(mod)
                                            select mod))
                    {
                        if (ConfigurationRetrieve.CanModuleTypeSupportStates(module.TypeId))
                        {
                            module.DeleteMachineBranch(unAssociatedMachine.MachineAsset, false);
                        }
                        else if (ConfigurationRetrieve.IsModuleOfTypeNonPrimarySAM(module))
                        {
                            module.DeleteMachineBranch(unAssociatedMachine.MachineAsset, true);
                        }
                    }
                }

                // Runs before cloning, so channels still tagged to a master are linked again by
                // AssociateChannelsToMachine inside CreateAndCloneMachineBranches.
                DisassociateChannelsFromMachines(masterMachines);

                foreach (var masterMachine in masterMachines)
                {
                    // GetMachineBranch also sets each state definition's IsActive from its state's
                    // StateEnabled, and saves the branch when anything changed.
                    var channelInputs = primarySAMModule.GetMachineBranch(masterMachine.MachineAsset).OfType<MachineInput>().ToList();

                    // Direction inputs on the master take DeltaRpm from their source channel and
                    // are saved before cloning, so copies are compared against the saved values.
                    var directionInputs = channelInputs.Where(machInp => machInp.MachineInputType == MachineInputType.RPMDirection).ToList();
                    if (directionInputs.Any())
                    {
                        directionInputs.Each(dirInp => UpdateDeltaRpm(dirInp, Store));
                        Store.UpdateMany(directionInputs);
                    }

                    // Copies are matched to or rebuilt from this master's branch. Writer group
                    // lines for the master's discrete inputs are then ensured, so the copies'
                    // reader lines below can find them.
                    CreateAndCloneMachineBranches(allModules, masterMachine);
                    channelInputs.Where(machInp => machInp.MachineInputType == MachineInputType.DiscreteInput)
                        .Each(binInp => UpdateMachineInputGrouplineWriterRecords(binInp, Store));

                    // Copies of this master that sit on neither SAM. Their inputs are rewired to
                    // local sources in memory.
                    var ummMachines =
                        Store.All(new Setpoint.Core.Domain.Machine()).Where(
                            mach =>
                                masterMachine.Id == mach.MasterId &&
                                !IsMachineOnSAM(mach, primarySAMModule, secondarySAMModule)).ToList();

                    var ummMachineInputs = Store.All(new MachineInput()).Where(machIn => ummMachines.Any(mach => mach.Id == machIn.MachineId)).ToList();

                    foreach (var ummMachineInput in ummMachineInputs)
                    {
                        var myMachine = ummMachines.FirstOrDefault(mach => mach.Id == ummMachineInput.MachineId);

                        if (myMachine.IsNotNull())
                        {
                            // Direction and speed-range inputs point at a speed measurement on the
                            // copy's module, and discrete inputs point at a group line; any other
                            // input type is logged.
                            if (ummMachineInput.MachineInputType == MachineInputType.RPMDirection || ummMachineInput.MachineInputType == MachineInputType.RPMSpeedRange)
                            {
                                if (ummMachineInput.MachineInputType == MachineInputType.RPMDirection)
                                {
                                    UpdateDeltaRpm(ummMachineInput, Store);
                                }
                                UpdateMachineInputSpeedRecords(ummMachineInput, myMachine);
                            }
                            else if (ummMachineInput.MachineInputType == MachineInputType.DiscreteInput)
                            {
                                UpdateMachineInputGrouplineRecords(ummMachineInput, myMachine, Store);
                            }
                            else
                            {
                                Log.AtError("Invalid machine input for: " + ummMachineInput.Id.ToString());
                            }
                        }
                        else
                        {
                            Log.AtError("Machine could not be found for input: " + ummMachineInput.Id.ToString());
                        }
                    }
                    // All copied inputs of this master are saved together once the wiring is done.
                    Store.UpdateMany(ummMachineInputs);
                }
                CleanupUnusedOverallChannels(allModules);
            }
        }

        /// <summary>
        /// Makes sure the secondary SAM has exactly one overall-states channel for the copied
        /// machine, cloned from the primary SAM's channel for the master (machine.MasterId). With
        /// none, a clone is made. With two or more, all are deleted with their branches and a new
        /// clone is made. Exactly one is left as it is. Nothing happens when the primary has no
        /// such channel.
        /// </summary>
        public void CloneOverallChannel(Module primarySAMModule, Module secondarySAMModule, Setpoint.Core.Domain.Machine machine)
        {
            var primaryOverallChannel = 
                Store.All(new Channel()).FirstOrDefault(channel => 
                channel.ModuleId == primarySAMModule.Id && 
                channel.Number == Channel.OverallStatesMeasurementChannelNumber && 
                channel.MachineId == machine.MasterId);

            if (primaryOverallChannel.IsNotNull())
            {
                var secondaryOverallChannel =
                        Store.All(new Channel()).Where(channel =>
                        channel.ModuleId == secondarySAMModule.Id &&
                        channel.Number == Channel.OverallStatesMeasurementChannelNumber &&
                        channel.MachineId == machine.Id);

                if (secondaryOverallChannel.IsEmptyList())
                {
                    CloneOverallChannelBranchToSecondarySAM(primaryOverallChannel, secondarySAMModule, machine);
                }
                else if (secondaryOverallChannel.Count() != 1)
                {
                    foreach (var channel in secondaryOverallChannel)
                    {
                        Store.DeleteMany(Store.RetrieveBranch(channel));
                    }
                    CloneOverallChannelBranchToSecondarySAM(primaryOverallChannel, secondarySAMModule, machine);
                }
            }
        }

        /// <summary>
        /// Clones the channel's full branch with fresh ids, moves the top Channel to the target
        /// module and machine, and names it from UI numbers; for example, "Overall 3.5 - Machine 1"
        /// for UI slot 3, channel 5 and machine 1.
        /// </summary>
        public void CloneOverallChannelBranchToSecondarySAM(Channel channelToClone, Module moduleToCloneTo, Setpoint.Core.Domain.Machine machine)
        {
            var clonedChannel = Store.RetrieveBranch(channelToClone).Clone();
            Record.ReassignIds(clonedChannel);

            Channel mainChannel = (Channel)clonedChannel.FirstOrDefault(channel => (channel.GetType() == typeof(Channel)));
            mainChannel.ModuleId = moduleToCloneTo.Id;
            mainChannel.MachineId = machine.Id;
            mainChannel.Name = "Overall " + moduleToCloneTo.SlotNumberUI+ "." + mainChannel.ChannelNumberUI + " - Machine " + machine.MachineNumberUI;

            Store.AddMany(clonedChannel);
        }

        /// <summary>
        /// A state-capable module with active channels tagged to the master's asset gets its copy
        /// rebuilt when it differs from the master's branch, and its channels are linked to the
        /// copy. Such a module without tagged channels loses its copy. A non-primary SAM always
        /// keeps a copy, compared under the secondary-SAM rules, and gets an overall channel cloned
        /// for it.
        /// </summary>
        public void CreateAndCloneMachineBranches(IEnumerable<Module> allModules, Setpoint.Core.Domain.Machine masterMachine)
        {
            //get primary SAM to use as master for branch.
            var primarySAMModule = allModules.FirstOrDefault(module => ConfigurationRetrieve.IsModuleOfTypePrimarySAM(module));
            // Requires a primary SAM in allModules; ProcessStatesConfiguration calls this only
            // after finding one.
            var masterMachineBranch = primarySAMModule.GetMachineBranch(masterMachine.MachineAsset);

            foreach (var currModule in allModules)
            {
                if (ConfigurationRetrieve.CanModuleTypeSupportStates(currModule.TypeId))
                {
                    if (currModule.NeedsMachineBranch(masterMachine.MachineAsset))
                    {
                        var currModuleMachineBranch = currModule.GetMachineBranch(masterMachine.MachineAsset);
                        // The copy is deleted and recreated rather than patched: the old copy and
                        // its records are removed, then a fresh clone of the master's branch is
                        // added under this module.
                        if (MachineBranchIsDifferent(currModuleMachineBranch, masterMachineBranch,false))
                        {
                            currModule.DeleteMachineBranch(masterMachine.MachineAsset,false);
                            currModuleMachineBranch = currModule.CreateMachineBranch(masterMachineBranch);
                        }

                        var newMachineRecord = currModuleMachineBranch.FirstOrDefault(rec => rec is Setpoint.Core.Domain.Machine) as Setpoint.Core.Domain.Machine;

                        if (newMachineRecord.IsNotNull())
                        {
                            currModule.AssociateChannelsToMachine(newMachineRecord);
                        }
                    }
                    else
                    {
                        currModule.DeleteMachineBranch(masterMachine.MachineAsset, false);
                    }
                }
                else if(ConfigurationRetrieve.IsModuleOfTypeNonPrimarySAM(currModule))
                {

                    var currModuleMachineBranch = currModule.GetMachineBranch(masterMachine.MachineAsset);
                    if (MachineBranchIsDifferent(currModuleMachineBranch, masterMachineBranch, true))
                    {
                        currModule.DeleteMachineBranch(masterMachine.MachineAsset, true);
                        currModuleMachineBranch = currModule.CreateMachineBranch(masterMachineBranch);
                    }
                    var newMachineRecord = currModuleMachineBranch.FirstOrDefault(rec => rec is Setpoint.Core.Domain.Machine) as Setpoint.Core.Domain.Machine;
                    if (newMachineRecord.IsNotNull())
                    {
                        CloneOverallChannel(primarySAMModule, currModule, newMachineRecord);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes, with its branch, each secondary SAM overall-states channel whose machine's
        /// MasterId matches the machine of none of the primary SAM's overall channels. The primary
        /// SAM is used inside the query; ProcessStatesConfiguration reaches here only with one
        /// present.
        /// </summary>
        public void CleanupUnusedOverallChannels(IEnumerable<Module> allModules)
        {
            //get primary SAM to use as master for branch.
            var primarySAMModule = allModules.FirstOrDefault(module => ConfigurationRetrieve.IsModuleOfTypePrimarySAM(module));
            var secondarySAMModule = allModules.FirstOrDefault(module => ConfigurationRetrieve.IsModuleOfTypeNonPrimarySAM(module));

            // Nothing is cleaned when there is no secondary SAM.
            if (secondarySAMModule.IsNotNull())
            {
                var secondarySAMOverallChannels = Store.All(new Channel()).Where(channel =>
                    channel.ModuleId == secondarySAMModule.Id &&
                    channel.Number == Channel.OverallStatesMeasurementChannelNumber);

                if (secondarySAMOverallChannels.IsNotNull())
                {

                    // The loop walks Clone(false) of the query, and each channel to delete is
                    // looked up again by Id in the live query before its branch is retrieved.
                    foreach (Channel copiedChannel in secondarySAMOverallChannels.Clone(false))
                    {
                        bool deleteChannel = false;
                        var channels = Store.All(new Channel()).Where(channel =>
                            channel.ModuleId == primarySAMModule.Id &&
                            channel.Number == Channel.OverallStatesMeasurementChannelNumber);

                        if (channels.IsNotNull() && channels.Count() > 0)
                        {
                            foreach (var primaryChannel in channels)
                            {
                                var machine = Store.All(new Setpoint.Core.Domain.Machine()).FirstOrDefault(mach =>
                                copiedChannel.MachineId == mach.Id);
                                // A true flag means a matching master exists, and in that case the
                                // channel is kept.
                                if (machine.IsNotNull() && machine.MasterId == primaryChannel.MachineId)
                                {
                                    deleteChannel = true;
                                }
                            }
                        }

                        if (!deleteChannel)
                        {
                            var chnDelete = secondarySAMOverallChannels.Where(x => x.Id == copiedChannel.Id).FirstOrDefault();
                            Store.DeleteMany(Store.RetrieveBranch(chnDelete));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs BeforeSend on every shared OR output, shared OR input, input block and group line
        /// name association in Store, in that fixed order.
        /// </summary>
        public void GenerateRelayGroupLines()
        {
            var allInputBlocks = Store.All<InputBlock>(new InputBlock());
            var allSharedInputs = Store.All<SharedOrInput>(new SharedOrInput());
            var allSharedOutputs = Store.All<SharedOrOutput>(new SharedOrOutput());
            var allGroupLineNameAssociations = Store.All<GroupLineNameAssociation>(new GroupLineNameAssociation());

            foreach (SharedOrOutput sharedOutput in allSharedOutputs)
            {
                sharedOutput.BeforeSend();
            }
            foreach (SharedOrInput sharedInput in allSharedInputs)
            {
                sharedInput.BeforeSend();
            }

            foreach (InputBlock inputBlock in allInputBlocks)
            {
                inputBlock.BeforeSend();
            }

            foreach (GroupLineNameAssociation groupLineName in allGroupLineNameAssociations)
            {

                groupLineName.BeforeSend();
            }
        }

        /// <summary>
        /// Only the first Speed record found in Store has BeforeSend called; nothing happens when
        /// there are none.
        /// </summary>
        void GenerateSpeedRecords()
        {
            var firstSpeedRec = Store.All<Speed>(new Speed()).FirstOrDefault();

            if (firstSpeedRec.IsNotNull())
            {
                firstSpeedRec.BeforeSend();
            }

        }

        /// <summary>
        /// For each master discrete machine input (Id equals MasterId) whose source channel exists,
        /// ensures a writer group line keyed to the input on the source channel's module and
        /// channel number. When the line is missing, the input's existing group lines are deleted
        /// first. A new writer is then added with the line number returned by
        /// InputBlock.NextGroupLine, passed int.MaxValue as its cap.
        /// </summary>
        public void GenerateMachineStateGroupLines()
        {
            foreach (var binaryInput in Store.All(new MachineInput()).Where(mi =>
                mi.MachineInputType == MachineInputType.DiscreteInput && mi.Id == mi.MasterId).ToList())
            {
                var sourceChannel = Store.All(new Channel()).FirstOrDefault(ch => ch.Id == binaryInput.ChannelSourceId);
                if (sourceChannel.IsNotNull())
                {
                    var sourceGroupLine = Store.All(new GroupLine()).FirstOrDefault(gl => gl.MachineInputId == binaryInput.MasterId
                            && gl.ModuleId == sourceChannel.ModuleId
                            && gl.ChannelNumber == sourceChannel.Number
                            && gl.IsWrite);

                    if (sourceGroupLine.IsNull())
                    {
                        DeleteMachineInputGrouplineRecords(binaryInput, Store);

                        InputBlock sourceInputBlock = new InputBlock();
                        var allGroupLines = Store.All(new GroupLine()).ToList();
                        var sourceGroupLineNum = sourceInputBlock.NextGroupLine(allGroupLines, sourceChannel.ModuleId, int.MaxValue, Store);
                        sourceGroupLine = new GroupLine { Id = Guid.NewGuid(),
                            MachineInputId = binaryInput.MasterId,
                            LineNumber = sourceGroupLineNum, IsWrite = true,
                            ModuleId = sourceChannel.ModuleId,
                            ChannelNumber = sourceChannel.Number };
                        Store.Add(sourceGroupLine);
                        Log.AtWarning("Added source group line: " + sourceGroupLine.Id.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// True when the machine name is non-empty and some active channel on this module has a Tag
        /// whose TagName equals the name and whose SourceId is the channel's Id.
        /// </summary>
        public bool NeedsMachineBranch(string machineName)
        {
            var needsBranch = false;
            if (machineName.IsNotNullOrEmpty())
            {
                var modChannels = Store.All(new Channel()).Where(ch => ch.ModuleId == Id && ch.IsActive).ToList();
                var allTagsForMachine = Store.All(new Tag()).Where(t => t.TagName == machineName).ToList();

                needsBranch = modChannels.Any(ch => allTagsForMachine.Any(t => t.SourceId == ch.Id));
            }

            return needsBranch;
        }

        /// <summary>
        /// Clears MachineId on non-virtual channels that have one but are no longer tagged with any
        /// of the given machines' assets, then saves them in one batch.
        /// </summary>
        private void DisassociateChannelsFromMachines(IList<Setpoint.Core.Domain.Machine> machines)
        {
            var chansWithMach = Store.All(new Channel()).Where(ch => ch.MachineId != Guid.Empty && !ch.IsVirtual).ToList();

            var toUpdate = new List<Record>();
            foreach (Channel channel in chansWithMach)
            {
                if (!Store.All(new Tag()).ToList().Where(t => t.SourceId == channel.Id && machines.Any(mach => mach.MachineAsset == t.TagName)).ToList().Any())
                {
                    channel.MachineId = Guid.Empty;
                    toUpdate.Add(channel);
                }
            }

            if (toUpdate.Any())
            {
                Store.UpdateMany(toUpdate);
            }
        }

        /// <summary>
        /// Links this module's channels tagged with the machine's asset to the machine, and returns
        /// true when at least one link changed. If any changed, every matching channel is saved,
        /// not only the changed ones.
        /// </summary>
        private bool AssociateChannelsToMachine(Setpoint.Core.Domain.Machine machine)
        {
            if (machine.MachineAsset.IsNotNullOrEmpty())
            {
                var matchingChannels = GetChannelsAssociatedWithMachine(machine.MachineAsset, this.Id, Store);

                var chansToUpdate = new List<Channel>();
                foreach (Channel channel in matchingChannels)
                {
                    if (channel.MachineId != machine.Id)
                    {
                        channel.MachineId = machine.Id;
                        chansToUpdate.Add(channel);
                    }
                }

                if (chansToUpdate.Any())
                {
                    Store.UpdateMany(matchingChannels);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns channels that have a Tag named after the machine. Passing Guid.Empty as moduleId
        /// searches every channel in the store instead of one module's.
        /// </summary>
        public static List<Channel> GetChannelsAssociatedWithMachine(string machineName, Guid moduleId, IStore store)
        {
            IList<Channel> modChannels = store.All(new Channel()).ToList();

            if (moduleId != Guid.Empty)
            {
                modChannels = store.All(new Channel()).Where(ch => ch.ModuleId == moduleId).ToList();
            }

            var allTagsForMachine = store.All(new Tag()).Where(t => t.TagName == machineName).ToList();

            return modChannels.Where(ch => allTagsForMachine.Any(t => t.SourceId == ch.Id)).ToList();
        }

        /// <summary>
        /// Clones the master branch and passes ReassignIds the clone together with the names of
        /// four MachineInput reference properties. Each cloned machine is moved to this module
        /// before the records are added in one batch.
        /// </summary>
        private IList<IStateRecord> CreateMachineBranch(IList<IStateRecord> masterMachineBranch)
        {

            //clone and get a new set of ids
            var newMachineBranch = Record.ReassignIds(masterMachineBranch.Cast<Record>().Clone(), false, new List<string>()
            {
                nameof(MachineInput.MasterId),
                nameof(MachineInput.ChannelSourceId),
                nameof(MachineInput.SourceId),
                nameof(MachineInput.GroupLineId),
            }
            );

            foreach (Setpoint.Core.Domain.Machine machine in newMachineBranch.Where(item => item is Setpoint.Core.Domain.Machine).Cast<Setpoint.Core.Domain.Machine>())
            {
                machine.ModuleId = Id;
            }

            //You cannot add any of the state records until after we update 
            //the machine. Any of the state records will error out because
            //machine will not exisit in the database.
            Store.AddMany(newMachineBranch);

            return newMachineBranch.Cast<IStateRecord>().ToList();
        }

        /// <summary>
        /// Deletes every group line keyed to the input's MasterId, writer and reader alike.
        /// </summary>
        public static void DeleteMachineInputGrouplineRecords(MachineInput machineInput, IStore store)
        {

            var existingGroupLines = store.All(new GroupLine()).Where(gl => gl.MachineInputId == machineInput.MasterId);

            if (existingGroupLines.Any())
            {
                store.DeleteMany(existingGroupLines);
            }
        }

        /// <summary>
        /// Ensures the writer group line for a master discrete input exists on its source channel's
        /// module, adding one numbered by InputBlock.NextGroupLine when it is absent. Unlike
        /// GenerateMachineStateGroupLines, this does not delete existing group lines first.
        /// </summary>
        public static void UpdateMachineInputGrouplineWriterRecords(MachineInput machineInput, IStore store)
        {
            var sourceChannel = store.All(new Channel()).FirstOrDefault(ch => ch.Id == machineInput.ChannelSourceId);

            if (sourceChannel.IsNotNull())
            {
                GroupLine sourceGroupLine = store.All(new GroupLine()).FirstOrDefault(gl => gl.MachineInputId == machineInput.MasterId
                        && gl.ModuleId == sourceChannel.ModuleId
                        && gl.ChannelNumber == sourceChannel.Number
                        && gl.IsWrite);

                if (sourceGroupLine.IsNull())
                {
                    InputBlock sourceInputBlock = new InputBlock();
                    var allGroupLines = store.All(new GroupLine()).ToList();
                    var sourceGroupLineNum = sourceInputBlock.NextGroupLine(allGroupLines, sourceChannel.ModuleId, int.MaxValue, store);
                    sourceGroupLine = new GroupLine
                    {
                        Id = Guid.NewGuid(),
                        MachineInputId = machineInput.MasterId,
                        LineNumber = sourceGroupLineNum,
                        IsWrite = true,
                        ModuleId = sourceChannel.ModuleId,
                        ChannelNumber = sourceChannel.Number
                    };
                    store.Add(sourceGroupLine);
                    Log.AtWarning("Added source group line: " + sourceGroupLine.Id.ToString());
                }
            }
        }

        /// <summary>
        /// Wires a copied discrete input to its source. If the writer group line lives on the
        /// copy's own module, the input becomes the binary-input master, sourced from the channel's
        /// primary measurement. Otherwise the input reads the same line number on its own module: a
        /// reader line is added when none exists, and an existing writer on that number is turned
        /// into a reader. Only the input object is changed here; ProcessStatesConfiguration saves
        /// the inputs afterwards.
        /// </summary>
        public static void UpdateMachineInputGrouplineRecords(MachineInput machineInput, Setpoint.Core.Domain.Machine machine, IStore store)
        {

            var sourceChannel = store.All(new Channel()).FirstOrDefault(ch => ch.Id == machineInput.ChannelSourceId);
            if (sourceChannel.IsNotNull())
            {
                var sourceGroupLine = store.All(new GroupLine()).FirstOrDefault(gl => gl.MachineInputId == machineInput.MasterId
                        && gl.ModuleId == sourceChannel.ModuleId
                        && gl.ChannelNumber == sourceChannel.Number
                        && gl.IsWrite);

                if (sourceGroupLine.IsNotNull())
                {
                    if (sourceGroupLine.ModuleId == machine.ModuleId)
                    {
                        var measForSource = store.All(new Measurement()).FirstOrDefault(meas => meas.ChannelId == sourceChannel.Id && meas.IsPrimary);
                        if (measForSource.IsNotNull())
                        {
                            machineInput.SourceId = measForSource.Id;
                            machineInput.IsBinaryInputMaster = true;
                            machineInput.GroupLineId = sourceGroupLine.Id;
                        }
                        else
                        {
                            Log.AtError("Could not get discrete measurement source for channel: " + sourceChannel.Id);
                        }
                    }
                    else
                    {
                        // The line is matched by module and line number only, whatever input it
                        // was created for.
                        var myGroupLine = store.All(new GroupLine()).FirstOrDefault(gl => gl.ModuleId == machine.ModuleId && gl.LineNumber == sourceGroupLine.LineNumber);
                        if (myGroupLine.IsNull())
                        {
                            myGroupLine = new GroupLine
                            {
                                Id = Guid.NewGuid(),
                                MachineInputId = machineInput.MasterId,
                                LineNumber = sourceGroupLine.LineNumber,
                                ChannelNumber = sourceChannel.Number,
                                IsWrite = false,
                                ModuleId = machine.ModuleId
                            };

                            store.Add(myGroupLine);
                            Log.AtWarning("Added read group line: " + myGroupLine.Id.ToString());
                        }
                        else if (myGroupLine.IsWrite)
                        {
                            myGroupLine.IsWrite = false;
                            store.Update(myGroupLine);
                        }

                        machineInput.GroupLineId = myGroupLine.Id;
                        machineInput.SourceId = myGroupLine.Id;
                    }
                }
                else
                {
                    Log.AtError("Could not find source groupline");
                }
            }
            else
            {
                Log.AtError("Machine Input does not have source: " + machineInput.Id.ToString());
            }
        }

        /// <summary>
        /// Copies the source channel's DeltaRPM onto the input in memory; callers save the input.
        /// </summary>
        public static void UpdateDeltaRpm(MachineInput machineInput, IStore store)
        {
            var sourceChannel = store.All<Channel>(new Channel()).FirstOrDefault(c => c.Id == machineInput.ChannelSourceId);
            if (sourceChannel.IsNotNull())
            {
 
                machineInput.DeltaRpm = sourceChannel.DeltaRPM;
            }
        }

        /// <summary>
        /// Points a copied speed input at a speed measurement on the copy's module that uses the
        /// same speed line number as the source channel's primary measurement. The first choice is
        /// an active measurement on a tagged, active channel of that module whose Speed has that
        /// line number. Next comes one whose Speed has line number 0, which is activated and
        /// renumbered. Last, a new hidden speed measurement and Speed are created on the first such
        /// channel and linked to the input's MasterId.
        /// </summary>
        private void UpdateMachineInputSpeedRecords(MachineInput machineInput, Setpoint.Core.Domain.Machine machine)
        {

            // ptSource is the source channel's primary measurement; its Speed record supplies the
            // line number the copy must match.
            var ptSource = Store.All(new Measurement()).FirstOrDefault(m => m.ChannelId == machineInput.ChannelSourceId && m.IsPrimary);
            if (ptSource.IsNotNull())
            {
                var speedRec = Store.All(new Speed()).FirstOrDefault(sp => sp.MeasurementId == ptSource.Id);
                if (speedRec.IsNotNull())
                {

                    var matchingTags = Store.All(new Tag()).Where(t => t.TagName == machine.MachineAsset).ToList();
                    var channelsOnMachineAndUmm = Store.All(new Channel()).Where(ch => ch.ModuleId == machine.ModuleId
                            && ch.IsActive
                            && matchingTags.Any(t => t.SourceId == ch.Id)).ToList();


                    if (channelsOnMachineAndUmm.Any())
                    {
                        var speeds = Store.All<Speed>(new Speed()).ToList();
                        var speedAssociation = Store.All<Measurement>(new Measurement()).FirstOrDefault(meas => channelsOnMachineAndUmm.Any(ch => ch.Id == meas.ChannelId) && meas.IsActive && speeds.Any(sp => sp.MeasurementId == meas.Id && sp.LineNumber == speedRec.LineNumber));

                        if (speedAssociation.IsNull())
                        {
                            Log.AtWarning("Need to fabricate speed association for Machine Input Speed: " + machineInput.Id.ToString());
                            //Measurement does not already exist.
                            //Find measurement with speed record with LineNumber 0
                            speedAssociation =
                                Store.All<Measurement>(new Measurement()).FirstOrDefault(
                                    meas =>
                                        channelsOnMachineAndUmm.Any(ch => ch.Id == meas.ChannelId) &&
                                        speeds.Any(sp => sp.MeasurementId == meas.Id && sp.LineNumber == 0));

                            if (speedAssociation.IsNotNull())
                            {
                                //Update speed association to use current speed.
                                var speedToUpdate = speeds.FirstOrDefault(sp => sp.MeasurementId == speedAssociation.Id);
                                if (speedToUpdate.IsNotNull())
                                {

                                    // The reused pair is activated and moved to the needed line
                                    // number, then both records are saved together.
                                    speedAssociation.IsActive = true;
                                    speedToUpdate.LineNumber = speedRec.LineNumber;
                                    Store.UpdateMany(new List<Record> { speedAssociation, speedToUpdate });
                                    Log.AtWarning("Updated measurement: " + speedAssociation.Id.ToString() +
                                                  " and speed: " + speedToUpdate.Id.ToString() + " for input: " +
                                                  machineInput.Id.ToString());
                                }
                                else
                                {
                                    Log.AtError("Speed measurement: " + speedAssociation.Id.ToString() +
                                                " does not have speed record.");
                                }
                            }
                            else
                            {
                                //create measurement + speed.
                                var channelToMeasure = channelsOnMachineAndUmm.FirstOrDefault();

                                if (channelToMeasure != null)
                                {
                                    speedAssociation = new Measurement
                                    {
                                        Id = Guid.NewGuid(),
                                        ChannelId = channelToMeasure.Id,
                                        Index = Normevex.Core.Domain.Measurement.HiddenMeasurement,
                                        IsActive = true,
                                        TypeId = Normevex.Core.Domain.Measurement.SpeedTypeId,
                                        TripMultiply = 1,
                                        UnitId = Unit.RPMId
                                    };
                                    var speedToAdd = new Speed
                                    {
                                        Id = Guid.NewGuid(),
                                        LineNumber = speedRec.LineNumber,
                                        MeasurementId = speedAssociation.Id
                                    };

                                    // Both HasFabricatedRecord relationships take the input's
                                    // MasterId as parent, which is what DeleteMachineBranch
                                    // searches for when removing fabricated records.
                                    var measRel = new Relationship
                                    {
                                        Id = Guid.NewGuid(),
                                        RelationshipType = RelationshipTypes.Other,
                                        TypeId = Relationship.HasFabricatedRecord,
                                        ParentId = machineInput.MasterId,
                                        ChildId = speedAssociation.Id
                                    };

                                    var speedRel = new Relationship
                                    {   
                                        Id = Guid.NewGuid(),
                                        RelationshipType = RelationshipTypes.Other,
                                        TypeId = Relationship.HasFabricatedRecord,
                                        ParentId = machineInput.MasterId,
                                        ChildId = speedToAdd.Id
                                    };


                                    Store.AddMany(new List<Record> { speedAssociation, speedToAdd, measRel, speedRel });
                                    Log.AtWarning("Added measurement: " + speedAssociation.Id.ToString() + " and speed: " + speedToAdd.Id.ToString() + " for input: " + machineInput.Id.ToString());
                                }
                                else
                                {
                                    Log.AtError("No channels to associate speed for input: " + machineInput.Id.ToString());
                                }
                            }
                        }
                        else
                        {
                            Log.AtWarning("Speed association (" + speedAssociation.Id.ToString() + ") found for input: " + machineInput.Id.ToString());
                        }

                        // SourceId is set in memory only; the caller saves the input.
                        if (speedAssociation.IsNotNull())
                        {
                            machineInput.SourceId = speedAssociation.Id;
                        }
                        else
                        {
                            Log.AtError("Failed to find speed source for input: " + machineInput.Id.ToString());
                        }
                    }
                    else
                    {
                        Log.AtError("No active channels associated to this machine (" + machineInput.MachineId.ToString() + ") and on this umm (" + Id.ToString() + ")");
                    }
                }
                else
                {
                    Log.AtError("Machine Input Speed Source does not have speed record: " + machineInput.Id.ToString());
                }
            }
            else
            {
                Log.AtError("Machine Input does not have source: " + machineInput.Id.ToString());
            }
        }

        /// <summary>
        /// Removes the named machine's copy on this module in one transaction: its state records,
        /// the fabricated speed records of its speed inputs, and the group lines of its discrete
        /// inputs. On a secondary SAM, channels on the machine are deleted with their branches.
        /// Elsewhere they only have MachineId cleared and are passed as updates.
        /// </summary>
        private void DeleteMachineBranch(string machineName, bool isSecondarySAM)
        {
            var myMachine =
                Store.All<Setpoint.Core.Domain.Machine>(new Setpoint.Core.Domain.Machine()).FirstOrDefault(m => m.MachineAsset == machineName && m.ModuleId.Equals(Id));

            if (myMachine.IsNotNull())
            {
                // Records are loaded once through Retrieve, so the lookups below search this list.
                IList<Record> moduleBranch = Store.Retrieve().ToObjects();

                var recordsToDelete = new List<Record>();
                recordsToDelete.Append(
                    moduleBranch.Where(
                        item =>
                            item is IStateRecord &&
                            (item as IStateRecord).MachineId == myMachine.Id));

                var machineChannels = moduleBranch.OfType<Channel>().Where(ch => ch.MachineId == myMachine.Id).ToList();

                if (isSecondarySAM)
                {
                    machineChannels.Each(x => recordsToDelete.Append(Store.RetrieveBranch(x)));
                }
                else
                {
                    machineChannels.Each(ch => ch.MachineId = Guid.Empty);
                }
                // Walks a copy of the machine inputs collected so far, so appending to
                // recordsToDelete inside the loop does not disturb the iteration.
                foreach (var machineInput in new List<MachineInput>((recordsToDelete.Where(rec => rec is MachineInput)).Cast<MachineInput>().ToList()))
                {
                    //on SAM -> Delete delta RPMs
                    if (machineInput.MachineInputType == MachineInputType.RPMDirection || machineInput.MachineInputType == MachineInputType.RPMSpeedRange)
                    {
                        // Fabricated records are found through HasFabricatedRecord relationships
                        // whose parent is the input's MasterId, as created by
                        // UpdateMachineInputSpeedRecords.
                        var fabricatedRelationships = moduleBranch.Where(rec => rec is Relationship &&
                        (rec as Relationship).TypeId == Relationship.HasFabricatedRecord &&
                        (rec as Relationship).ParentId == machineInput.MasterId).ToList().Cast<Relationship>();

                        var fabricatedRecords = moduleBranch.Where(rec => fabricatedRelationships.Any(rel => rel.ChildId == rec.Id));

                        recordsToDelete.Append(fabricatedRelationships);
                        recordsToDelete.Append(fabricatedRecords);
                    }
                    else if (machineInput.MachineInputType == MachineInputType.DiscreteInput)
                    {
                        var groupLines = moduleBranch.Where(rec => rec is GroupLine && (rec as GroupLine).MachineInputId == machineInput.MasterId).ToList().Cast<GroupLine>();
                        recordsToDelete.Append(groupLines);
                    }
                }

                // A single call with no adds, the channels as updates and the collected records as
                // deletions.
                Store.Transaction(new List<Record>(), machineChannels, recordsToDelete, false);
            }
        }

        /// <summary>
        /// Returns the state records tied to the named machine on this module, taken from the
        /// machine's branch. SingleOrDefault throws if two machines on the module share the asset.
        /// As a side effect, each StateDefinition's IsActive is set to its MachineState's
        /// StateEnabled, and the branch is saved when any of them changed.
        /// </summary>
        private IList<IStateRecord> GetMachineBranch(string machineName)
        {
            List<IStateRecord> machineBranch = new List<IStateRecord>();

            var myMachine = Store.All(new Setpoint.Core.Domain.Machine()).SingleOrDefault(m => m.MachineAsset == machineName && m.ModuleId == this.Id);

            if (myMachine.IsNotNull())
            {
                IEnumerable<Record> moduleBranch = Store.RetrieveBranch(myMachine);
                machineBranch.Append(moduleBranch.OfType<IStateRecord>().Where(item => item.MachineId == myMachine.Id));

                var machineStates = machineBranch.OfType<MachineState>();

                bool hasBeenUpdated = false;
                foreach (var state in machineStates)
                {
                    machineBranch.OfType<StateDefinition>().Where(sd => sd.StateId == state.Id).ToList().Each(sd =>
                    {
                        hasBeenUpdated = hasBeenUpdated || sd.IsActive != state.StateEnabled;
                        sd.IsActive = state.StateEnabled;
                    });
                }
                if (hasBeenUpdated)
                {
                    Store.UpdateMany(moduleBranch);
                }
            }

            return machineBranch;
        }

        /// <summary>
        /// Decides whether a module's copy must be rebuilt from the master branch; any true result
        /// leads to delete-and-recreate. Both branches must hold exactly one machine, equal in all
        /// properties except Id and ModuleId. Inputs, states and definitions must match in count.
        /// Each copy record must find its master by MasterId and equal it apart from ids and
        /// per-module links. For modules other than the secondary SAM, each input's wiring to local
        /// sources is checked as well.
        /// </summary>
        private bool MachineBranchIsDifferent(IList<IStateRecord> ummMachineBranch, IList<IStateRecord> masterMachineBranch, bool isSecondarySAM)
        {

            var ummMachines = ummMachineBranch.OfType<Setpoint.Core.Domain.Machine>().ToList();
            var masterMachines = masterMachineBranch.OfType<Setpoint.Core.Domain.Machine>().ToList();

            // A copy with no machine yet lands here, so it is created.
            if (ummMachines.Count != 1 || masterMachines.Count != 1)
            {
                return true;
            }

            List<string> ignoreMachineProperties = new List<string>() { nameof(Setpoint.Core.Domain.Machine.ModuleId),
                nameof(Setpoint.Core.Domain.Machine.Id)
            };

            if (!ummMachines.First().AllPropertiesAreSame(masterMachines.First(), ignoreMachineProperties))
            {
                return true;
            }

            var myMachine = ummMachines.First();

            //MachineInputs
            var ummMachineInputs = ummMachineBranch.OfType<MachineInput>().ToList();
            var masterMachineInputs = masterMachineBranch.OfType<MachineInput>().ToList();
            if (ummMachineInputs.Count != masterMachineInputs.Count)
            {
                return true;
            }

            List<string> ignoreMachineInputProperties = new List<string>
            {
                nameof(MachineInput.MachineId),
                nameof(MachineInput.Id),
                nameof(MachineInput.SourceId),
                nameof(MachineInput.GroupLineId),
                nameof(MachineInput.IsBinaryInputMaster),
            };

            foreach (var ummMachineInput in ummMachineInputs)
            {
                // The copy's MasterId must be the Id of an input in the master branch; otherwise
                // the copy counts as different.
                var masterMachineInput = masterMachineInputs.FirstOrDefault(i => i.Id == ummMachineInput.MasterId);

                if (masterMachineInput.IsNull())
                {
                    return true;
                }

                if (!ummMachineInput.AllPropertiesAreSame(masterMachineInput, ignoreMachineInputProperties))
                {
                    return true;
                }

                if (!isSecondarySAM)//Need to Validate UMM Specific Machine Inputs
                {
                    // A copy with an empty SourceId has no wiring and counts as different.
                    if (ummMachineInput.SourceId == Guid.Empty)
                    {
                        return true;
                    }

                    if (ummMachineInput.MachineInputType == MachineInputType.DiscreteInput)
                    {

                        // A binary-input master needs its measurement, a writer group line, and a
                        // source channel tagged with this machine's asset.
                        if (ummMachineInput.IsBinaryInputMaster)
                        {
                            var sourceRecord = Store.All(new Measurement()).FirstOrDefault(m => m.Id == ummMachineInput.SourceId);
                            var groupLine = Store.All(new GroupLine()).FirstOrDefault(g => g.Id == ummMachineInput.GroupLineId);
                            if (sourceRecord.IsNull() || groupLine.IsNull() || !groupLine.IsWrite)
                            {
                                return true;
                            }

                            var sourceChannel = Store.All(new Channel()).FirstOrDefault(ch => ch.Id == sourceRecord.ChannelId);
                            if (sourceChannel.IsNull())
                            {
                                return true;
                            }

                            if (!Store.All(new Tag()).Where(t => t.SourceId == sourceChannel.Id && t.TagName == myMachine.MachineAsset).Any())
                            {
                                return true;
                            }
                        }
                        else
                        {
                            // A non-master discrete input passes only when its group line exists
                            // and is a reader; continue moves on to the next input.
                            var sourceRecord =
                                Store.All(new GroupLine())
                                    .FirstOrDefault(g => g.Id == ummMachineInput.GroupLineId);
                            if (sourceRecord.IsNotNull() && !sourceRecord.IsWrite)
                            {
                                continue; //If there is a source record then we have a good record
                            }
                            return true;
                        }
                    }
                    else if (ummMachineInput.MachineInputType == MachineInputType.RPMDirection || ummMachineInput.MachineInputType == MachineInputType.RPMSpeedRange)
                    {
                        // Speed inputs need a source measurement whose channel exists and is
                        // tagged with the machine's asset.
                        var sourceRecord = Store.All(new Measurement()).FirstOrDefault(m => m.Id == ummMachineInput.SourceId);
                        if (sourceRecord.IsNull())
                        {
                            return true;
                        }

                        var sourceChannel = Store.All(new Channel()).FirstOrDefault(ch => ch.Id == sourceRecord.ChannelId);
                        if (sourceChannel.IsNull())
                        {
                            return true;
                        }

                        if (!Store.All(new Tag()).Where(t => t.SourceId == sourceChannel.Id && t.TagName == myMachine.MachineAsset).Any())
                        {
                            return true;
                        }
                    }
                }
            }//END of UMM Specific machine input Validation

            //MachineStates
            var ummMachineStates = ummMachineBranch.OfType<MachineState>().ToList();
            var masterMachineStates = masterMachineBranch.OfType<MachineState>().ToList();

            // States are compared in the same way: equal counts, then each copy state is matched
            // by MasterId and compared apart from Id and MachineId.
            if (ummMachineStates.Count != masterMachineStates.Count)
            {
                return true;
            }

            List<string> ignoreMachineStateProperties = new List<string>
            {
                nameof(MachineState.Id),
                nameof(MachineState.MachineId)
            };

            foreach (var ummMachineState in ummMachineStates)
            {
                var masterMachineState = masterMachineStates.FirstOrDefault(i => i.Id == ummMachineState.MasterId);

                if (masterMachineState.IsNull())
                {
                    return true;
                }

                if (!ummMachineState.AllPropertiesAreSame(masterMachineState, ignoreMachineStateProperties))
                {
                    return true;
                }
            }

            //MachineState Definitions
            var ummMachineStateDefinitions = ummMachineBranch.OfType<StateDefinition>().ToList();
            var masterMachineStateDefinitions = masterMachineBranch.OfType<StateDefinition>().ToList();
            if (ummMachineStateDefinitions.Count != masterMachineStateDefinitions.Count)
            {
                return true;
            }

            // Definitions also ignore StateId and MachineInputId, which refer to records within
            // each branch.
            List<string> ignoreMachineStateDefinitionProperties = new List<string>
            {
                nameof(StateDefinition.Id),
                nameof(StateDefinition.MachineId),
                nameof(StateDefinition.StateId),
                nameof(StateDefinition.MachineInputId),
            };

            foreach (var ummMachineStateDefinition in ummMachineStateDefinitions)
            {
                var masterMachineStateDefinition = masterMachineStateDefinitions.FirstOrDefault(i => i.Id == ummMachineStateDefinition.MasterId);

                if (masterMachineStateDefinition.IsNull())
                {
                    return true;
                }

                if (!ummMachineStateDefinition.AllPropertiesAreSame(masterMachineStateDefinition, ignoreMachineStateDefinitionProperties))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when Store holds a module recognized as the primary SAM.
        /// </summary>
        private bool CanProcessConfiguration()
        {
            return Store.All(new Module()).Where(module => ConfigurationRetrieve.IsModuleOfTypePrimarySAM(module)).FirstOrDefault().IsNotNull();
        }

        /// <summary>
        /// Sets InessCollectionWindowSeconds on UMM channels whose slot has a CMS license. For each
        /// module, the longest WaveformLength among its applicable channels' waveform measurements
        /// sets the window. Up to 2048 samples gives 5 seconds; above that the window is (max /
        /// 512) × 1.25, so 4096 gives 10. On a half rack the value is halved, giving 2.5 or 5 in
        /// those examples. All changed channels are saved in one batch.
        /// </summary>
        private void SetInessWindowCollectionValues()
        {
            int defaultSamples = 512; //Default waveform samples
            int waveformLengthLimit = 2048;
            float minCollectionWindow = 5;
            float collectionWindowFactor = 1.25f;
            float newCollectionWindow = 0.0f;

            IEnumerable<Module> uMMAndSAMs;
            List<Channel> channelsToUpdate = new List<Channel>();
            var allChannels = Store.All(new Channel()).ToList();
            var allModuleInfos = All.AllStores[Stores.InMemory].All(new ModuleInformation()).ToList();
            var allMeasurements = Store.All<Measurement>(new Measurement()).ToList();
            var allWaveforms = Store.All<Waveform>(new Waveform()).ToList();

            uMMAndSAMs = Store.All(new Module());

            foreach (var currModule in uMMAndSAMs)
            {
                List<Channel> applicableChannels = GetApplicableInessChannels(currModule, allChannels, allModuleInfos);

                if (applicableChannels.Count != 0)
                {
                    List<float> waveformSamplesCount = new List<float>();
                    float maxPfdiSample = 0.0f;

                    foreach (Channel channel in applicableChannels)
                    {
                        List<Waveform> waveformMeasurements = GetWaveformMeasurements(channel, allMeasurements, allWaveforms);

                        if (waveformMeasurements.Count > 0)
                        {
                            waveformSamplesCount.Add(waveformMeasurements.Max(chwfmeas => chwfmeas.WaveformLength));
                        }
                    }
                    // Channels with no waveform measurements add nothing. If none of a module's
                    // channels has one, its channels keep their previous window.
                    if (waveformSamplesCount.Any())
                    {
                        maxPfdiSample = waveformSamplesCount.Max();
                        if (maxPfdiSample <= waveformLengthLimit)
                        {
                            newCollectionWindow = minCollectionWindow;
                        }
                        else
                        {
                            newCollectionWindow = (maxPfdiSample / defaultSamples) * collectionWindowFactor;
                        }

                        // The half-rack test uses the primary SAM's info rather than the current
                        // module's, so every module gets the same halving.
                        if (IsHalfRack(allModuleInfos))
                        {
                            newCollectionWindow /= 2;
                        }

                        foreach (Channel channel in applicableChannels)
                        {
                            channel.InessCollectionWindowSeconds = newCollectionWindow;
                        }
                        channelsToUpdate.AddRange(applicableChannels);
                    }
                }
            }
            Store.UpdateMany(channelsToUpdate);
        }

        /// <summary>
        /// Returns the Waveform records whose MeasurementId is one of the channel's measurements; a
        /// null channel yields an empty list.
        /// </summary>
        public List<Waveform> GetWaveformMeasurements(Channel channel, IList<Measurement> allMeasurements, IList<Waveform> allWaveforms)
        {
            List<Waveform> waveformMeasurements = new List<Waveform>();

            if (channel.IsNotNull())
            {
                List<Measurement> channelMeasurements = allMeasurements.Where(m => m.ChannelId == channel.Id).ToList();
                waveformMeasurements = allWaveforms.Where(wfm => channelMeasurements.Any(meas => meas.Id == wfm.MeasurementId)).ToList();
            }

            return waveformMeasurements;
        }

        /// <summary>
        /// Each channel's module comes from Channel.Parent. A channel is returned only when its
        /// parent is a UMM, the in-memory info with that type and zero-based slot has CmsLicense
        /// set, and the channel belongs to the given module. Every channel in the store is scanned
        /// for each module.
        /// </summary>
        private List<Channel> GetApplicableInessChannels(Module module, List<Channel> allChannels, List<ModuleInformation> allModuleInfos)
        {
            List<Channel> applicableChannels = new List<Channel>();

            foreach (Channel channel in allChannels)
            {
                var parent_module = channel.Parent;

                if (ConfigurationRetrieve.IsModuleOfTypeUMM(parent_module.TypeId))
                {
                    ModuleInformation modInfo = allModuleInfos.FirstOrDefault(mi => ((mi.TypeId == parent_module.TypeId) && (mi.Number == parent_module.SlotNumber)));

                    if (modInfo.IsNotNull() &&
                        modInfo.CmsLicense &&
                        (channel.ModuleId == module.Id))
                    {
                        applicableChannels.Add(channel);
                    }
                }
            }

            return applicableChannels;
        }

        /// <summary>
        /// A half rack means the primary SAM's info at PrimarySAMSlotUI reports 1 to 8 slots. A
        /// missing SAM or a count of 0 gives false, 16 gives false, and 8 gives true.
        /// </summary>
        private bool IsHalfRack(List<ModuleInformation> allModuleInformations)
        {
            int slotCount = 0;
            var samSlot2 = allModuleInformations.FirstOrDefault(mi => mi.TypeId == ConfigurationRetrieve.SAM_TYPE_ID && (mi.NumberUI == ConfigurationRetrieve.PrimarySAMSlotUI));

            if (samSlot2.IsNotNull())
            {
                slotCount = samSlot2.SlotCount;
            }
            return (slotCount > 0) && (slotCount <= 8);
        }
        /// <summary>
        /// Stamps revision fields on every module in Store, or only on non-empty slots when
        /// update_empty_modules is false, and saves them.
        /// </summary>
        public void SetModuleVersion(bool update_empty_modules = true)
        {
            IEnumerable<Module> allModules = null;

            if (update_empty_modules)
            {
                allModules = Store.All(new Module());
            }
            else
            {
                allModules = Store.All(new Module()).Where(m => m.TypeId != ConfigurationRetrieve.EMPTY_TYPE_ID);
            }

            if (allModules.IsNotNull())
            {
                SetVersions(allModules);
                Store.UpdateMany(allModules);
            }
        }

        private void SetVersions(IEnumerable<Module> modules)
        {
            foreach (Module currMod in modules)
            {
                SetVersion(currMod);
            }
        }

        private static void SetVersion(Module mod)
        {
            var version = new Version(Int32.MaxValue, Int32.MaxValue, Int32.MaxValue, Int32.MaxValue);
            var assembly = typeof(Module).Assembly;
            version = assembly.GetName().Version;

            mod.SystemMajorRevision = 2;
            mod.SystemMinorRevision = 3;
            mod.SoftwareMajorRevision = version.Major;
            mod.SoftwareMinorRevision = version.Minor;
            mod.SoftwareBuildNumber = version.Build;
        }


        #region ITemplateRoot Members

        /// <summary>
        /// Modules have no default template query; callers get null.
        /// </summary>
        public Record GetDefaultTemplateQuery()
        {
            return null;
        }

        #endregion

        /// <summary>
        /// Modules are navigation roots, so there is no parent node.
        /// </summary>
        public override INavigable GetParentNode()
        {
            return null;
        }

        /// <summary>
        /// Identifies the module among its siblings by its UI slot number.
        /// </summary>
        [IgnoreDataMember]
        [SubSonicIgnore]
        public object RelativeId
        {
            get { return SlotNumberUI; }
        }

        /// <summary>
        /// Always reads as Guid.Empty; assignments have no effect.
        /// </summary>
        [IgnoreDataMember]
        [SubSonicIgnore]        
        [ProtoIgnore]
        public Guid ParentId { get { return Guid.Empty; } set { } }

        #region Validation messages for Settings

       

        /// <summary>
        /// Only on a live connection and for the primary SAM: sets the message when its system
        /// record has HD enabled while the static view-data password flag, set by
        /// SetupSecurityValidation, is false.
        /// </summary>
        private Advisory HDEnabledViewDataPasswordCheck(IStore store)
        {
            Advisory advisory = new Advisory(Id, "HdEnabled", string.Empty, Module.HDEnabledViewDataPasswordCheckError, typeof(Module));

            if (Device.IsLiveConnection() && ConfigurationRetrieve.IsModuleOfTypePrimarySAM(this))
            {
                var systemRecords =  store.All<SystemRecord>(new SystemRecord()).FirstOrDefault(sr => sr.ModuleId == Id);
                if (systemRecords.IsNotNull() && systemRecords.IsHDEnabled && !Module.PrimarySAMViewDataPasswordSet)
                {
                    advisory.Message = StringTable.Get(Module.HDEnabledViewDataPasswordCheckError);
                }
                    
            }

            return advisory;
        }

        /// <summary>
        /// Over a remote connection and for the primary SAM: sets the message when its system
        /// record has remote configuration turned off.
        /// </summary>
        private Advisory RemoteAccessHasNotBeenRemoved(IStore store)
        {
            Advisory advisory = new Advisory(Id, "RemoteConfigEnabled", string.Empty, Module.RemoteAccessHasNotBeenRemovedError, typeof(Module));

            if (DeviceSelector.Selector.IsNotNull() && DeviceSelector.Selector.IsRemoteConnection && ConfigurationRetrieve.IsModuleOfTypePrimarySAM(this))
            {
                var systemRecords = store.All<SystemRecord>(new SystemRecord()).FirstOrDefault(sr => sr.ModuleId == Id);
                if (systemRecords.IsNotNull() && !systemRecords.RemoteConfigEnabled)
                {
                    advisory.Message = Module.RemoteAccessHasNotBeenRemovedError.Translate();
                }
            }

            return advisory;
        }

        /// <summary>
        /// Only for the SAM in the secondary SAM UI slot: sets the message when its system record
        /// enables serial Modbus with a custom map.
        /// </summary>
        private Advisory SerialModbusConfigurationNotSupportedBySecondarySAMWithCustomMap(IStore store)
        {
            Advisory advisory = new Advisory(Id, "P", string.Empty, Module.SerialModbusConfigurationNotSupportedBySecondarySAMError, typeof(Module));

            if (ConfigurationRetrieve.IsModuleOfTypeSAM(this.TypeId))
            {
                if (this.SlotNumberUI == ConfigurationRetrieve.SecondarySAMSlotUI)
                {
                    var systemRecords = store.All<SystemRecord>(new SystemRecord());
                    if (systemRecords.Any(x => x.ModuleId == Id && x.SerialEnabled && x.UseCustomModbusMap))
                    {
                        advisory.Message = Module.SerialModbusConfigurationNotSupportedBySecondarySAMError.Translate();
                    }
                }
            }

            return advisory;
        }

		/// <summary>
		/// Counts first and other segment measurements whose parent channel belongs to this module,
		/// and sets the message when there are more than 72; 72 passes and 73 fails. The count
		/// reads Store, not the store argument.
		/// </summary>
		private Advisory MaximumNumberOfSegmentMeasurements(IStore store)
		{
			string message = string.Empty;
			IEnumerable<Measurement> segmentMeasurements = Store.All(new Measurement()).Where(m => m.IsFirstSegmentMeasurement() || m.IsOthersSegmentMeasurement()).Where(m => m.Parent.IsNotNull() && m.Parent.ModuleId == this.Id);
			if (segmentMeasurements.Any() && segmentMeasurements.Count() > 72)
				message = Module.TooManyRecipSegmentMeasurementsInConfig.Translate();

			return new Advisory(Id, "MaxRecipSegments", message, Module.TooManyRecipSegmentMeasurementsInConfig, typeof(Module));
		}

        /// <summary>
        /// Adds up the processing weights of this module's active channels. Each contributes its
        /// channel type's ProcessingWeight, plus 10 when linearization is in use. A channel with
        /// segment measurements adds 35 more for the recip acceleration template or 12 for the
        /// recip rod-position template. Crossing 100 sets the message and stops the scan. Example:
        /// three active channels total 90, and a fourth of weight 15 brings 105, which fails.
        /// </summary>
        private Advisory ChannelPowerUsageCheck(IStore store)
        {
            string message = string.Empty;
            var WEIGHTAVAILABLE = 0.0f;
            var WEIGHT_INTEG = 10f;
            var WEIGHT_AEROACCEL = 35f;
            var WEIGHT_RODPOSITION = 12f;
            foreach (Channel channel in Store.All(new Channel()).Where(ch => ch.ModuleId == this.Id).ToList())
            {
                if (channel.IsActive)
                {
                    var weight = (channel.Meta as ChannelType).ProcessingWeight;

                    if (channel.CanUseLinearization && channel.UseLinearization)
                    {
                        weight += WEIGHT_INTEG;
                    }

                    //channels with segment measurements are more intensive than channels of same type without segment measurements (so establish new weight assignment for these channels)
                    if (Store.All(new Measurement()).Any(m => (m.IsFirstSegmentMeasurement() || m.IsOthersSegmentMeasurement()) && (m.ParentId == channel.Id)))
                    {
                        if (channel.TemplateId.Equals(Channel.RecipAccelTemplateId))
                        {
                            weight += WEIGHT_AEROACCEL;
                        }
                        else if (channel.TemplateId.Equals(Channel.RecipRodPosTemplateId))
                        {
                            weight += WEIGHT_RODPOSITION;
                        }
                    }

                    WEIGHTAVAILABLE += weight;
                }

                // The sum is tested after every channel, including inactive ones that add nothing.
                // The scan stops at the first channel that pushes it past 100; exactly 100 passes.
                if (WEIGHTAVAILABLE > 100)
                {
                    message = "ChannelPowerUsageCheckFailed".Translate();
                    break;
                }
            }

            return new Advisory(Id, "Name", message, Module.ChannelPowerUsageCrossCheck, typeof(Module));
        }

        /// <summary>
        /// For the primary SAM with an active device: warns when its system record enables remote
        /// configuration while both the Config and ViewData passwords from the device's security
        /// manager are empty.
        /// </summary>
        private Advisory RemoteConfigEnabledWithNoPasswordCheck(IStore store)
        {
            string message = string.Empty;

            if (ConfigurationRetrieve.IsModuleOfTypePrimarySAM(this))
            {
                if (DeviceSelector.Selector.IsNotNull() && DeviceSelector.Selector.ActiveDevice != null)
                {
                    ISecurityManager securityManager = DeviceSelector.Selector.ActiveDevice.SecurityManager;

                    var systemRecords = store.All<SystemRecord>(new SystemRecord()).FirstOrDefault(sr => sr.ModuleId == Id);
                    if (systemRecords.IsNotNull() && systemRecords.RemoteConfigEnabled)
                    {
                        if (securityManager.IsNotNull() && string.IsNullOrEmpty(securityManager.GetPassword(PasswordType.Config, false)) && string.IsNullOrEmpty(securityManager.GetPassword(PasswordType.ViewData, false)))
                        {
                            message = Module.RemoteConfigEnabledWithNoSetPassword.Translate();
                        }
                    }
                }
            }
            return new Advisory(Id, "Name", message, RemoteConfigEnabledWithNoSetPassword, typeof(Module), AdvisoryType.Warning);
        }

        /// <summary>
        /// Over a remote connection the primary SAM's DAQ address, gateway and mask must equal
        /// those of the online SAM in UI slot 2. Any difference is flagged. Text that
        /// IPAddress.Parse rejects is flagged in the same way.
        /// </summary>
        private Advisory RemoteConnectionHasNotBeenChanged(IStore store)
        {
            Advisory advisory = new Advisory(Id, "P", string.Empty, Module.RemoteConnectionHasNotBeenChangedError, typeof(Module));

            if (DeviceSelector.Selector.IsNotNull() && DeviceSelector.Selector.IsRemoteConnection && ConfigurationRetrieve.IsModuleOfTypePrimarySAM(this))
            {
                // The comparison target is the online SAM at the primary SAM UI slot; without one,
                // no check is made.
                Module device = OnlineModules.FirstOrDefault(module => (module.TypeId == ConfigurationRetrieve.SAM_TYPE_ID) && (module.SlotNumberUI == ConfigurationRetrieve.PrimarySAMSlotUI));
                if (device.IsNotNull())
                {
                    try
                    {
                    IPAddress deviceDAQIP = IPAddress.Parse(device.IPAddressDAQ.Replace(" ", string.Empty));
                    IPAddress currentDAQIP = IPAddress.Parse(IPAddressDAQ.Replace(" ", string.Empty));
                    IPAddress deviceSubnetMaskDAQ = IPAddress.Parse(device.SubnetMaskDAQ.Replace(" ", string.Empty));
                    IPAddress currentSubnetMaskDAQ = IPAddress.Parse(SubnetMaskDAQ.Replace(" ", string.Empty));
                    IPAddress deviceDefaultDAQGateway = IPAddress.Parse(device.DefaultGatewayDAQ.Replace(" ", string.Empty));
                    IPAddress currentDefaultDAQGateway = IPAddress.Parse(DefaultGatewayDAQ.Replace(" ", string.Empty));

                    // CompareIPAddress works on parsed bytes, so padded and unpadded forms of the
                    // same address are equal.
                    bool allEqual = CompareIPAddress(deviceDAQIP, currentDAQIP)
                        && CompareIPAddress(deviceDefaultDAQGateway, currentDefaultDAQGateway)
                        && CompareIPAddress(deviceSubnetMaskDAQ, currentSubnetMaskDAQ);

                    if (!allEqual)
                    {
                        advisory.Message = Module.RemoteConnectionHasNotBeenChangedError.Translate();
                    }
                    }
                    catch (System.FormatException)
                    {
                        advisory.Message = Module.RemoteConnectionHasNotBeenChangedError.Translate();
                    }
                }
            }

            return advisory;
        }

        /// <summary>
        /// Returns true only when both addresses have the same byte count and every byte matches,
        /// so an IPv4 and an IPv6 address differ by length alone.
        /// </summary>
        private static bool CompareIPAddress(IPAddress currentIp, IPAddress configuredIp)
        {
            byte[] currentIpBytes = currentIp.GetAddressBytes();
            byte[] configuredIpBytes = configuredIp.GetAddressBytes();

            bool result = currentIpBytes.Count() == configuredIpBytes.Count();

            for (int i = 0; i < currentIpBytes.Count() && result; i++)
            {
                result = (currentIpBytes[i] == configuredIpBytes[i]);
            }

            return result;
        }

        /// <summary>
        /// Regenerates group lines for this module's input blocks in the given store, then finds
        /// the highest line number among group lines whose ParentId is this module. It explains why
        /// when that number exceeds GroupLine.MaxLineNumber, hardware info exists, and the module
        /// is not eligible for the increased maximum. Above 31 for waveform-sync-eligible types, or
        /// above 18 otherwise, no reason key is chosen. Else the key says whether hardware,
        /// firmware or personality limits the module.
        /// </summary>
        private Advisory GroupLinesExceedMaximumVerbose(IStore store)
        {
            if (store.IsNotNull())
            {
                foreach (InputBlock StateSourceInput in store.All<InputBlock>(new InputBlock()).Where(ib => ib.ParentId == this.Id).ToList())
                {
                    StateSourceInput.CreateGrouplines(store);
                }
            }

            string message = string.Empty;
            string metaData = string.Empty;
            int maxModuleGroupLine = 0;
            int maxNumberOfGroupLines;
            var moduleGroupLines = store.All<GroupLine>(new GroupLine()).Where(g => g.ParentId == this.Id);

            if (moduleGroupLines.Count() > 0)
            {
                maxModuleGroupLine = moduleGroupLines.Max(g => g.LineNumber);
            }

            maxNumberOfGroupLines = GroupLine.MaxLineNumber(this, store);

            if ((maxModuleGroupLine > maxNumberOfGroupLines) && (ModuleInfo.IsNotNull()) && (!GroupLine.ModuleEligibleForIncreasedGroupLinesMaximum(ModuleInfo)))
            {
                bool isMaxWaveformSyncLineGroupLines = ((GroupLine.ModuleTypeEligibleforWaveformSyncLineGroupLineMaximum(this)) && (maxModuleGroupLine > 31));
                bool isRegularMaximum = ((!GroupLine.ModuleTypeEligibleforWaveformSyncLineGroupLineMaximum(this)) && (maxModuleGroupLine > 18));

                if (isMaxWaveformSyncLineGroupLines || isRegularMaximum)
                {
                    metaData = string.Empty;
                }
                else if (!GroupLine.ModuleHardwareEligibleForIncreasedGroupLinesMaximum(ModuleInfo))
                {
                    metaData = Module.GrouplinesOverMaxHardwareLimited;
                }
                else if (!GroupLine.ModuleFirmwareEligibleForIncreasedGroupLinesMaximum(ModuleInfo))
                {
                    metaData = Module.GrouplinesOverMaxFirmwareLimited;
                }
                else
                {
                    metaData = Module.GrouplinesOverMaxPersonalityLimited;
                }

                // The translated text takes the UI slot number, and <br/> markers become new
                // lines.
                message = String.Format(metaData.Translate(), SlotNumberUI).Replace("<br/>", System.Environment.NewLine);

            }

            return new Advisory(Id, "P", message, metaData, typeof(Module));

        }

        /// <summary>
        /// Same regeneration and highest-line test as the verbose check, without the eligibility
        /// conditions. When the limit is exceeded and hardware info exists, the key is
        /// ModuleGroupLineText and the shared GroupLine.SetupNeedsGroupLineSort flag is raised. In
        /// GetValidations this runs before the verbose check, so group lines are regenerated twice
        /// per pass.
        /// </summary>
        private Advisory GroupLinesExceedMaximumGeneral(IStore store)
        {
            if (store.IsNotNull())
            {
                foreach (InputBlock StateSourceInput in store.All<InputBlock>(new InputBlock()).Where(ib => ib.ParentId == this.Id).ToList())
                {
                    StateSourceInput.CreateGrouplines(store);
                }
            }

            string message = string.Empty;
            string metaData = string.Empty;
            int maxModuleGroupLine = 0;
            int maxNumberOfGroupLines;
            var moduleGroupLines = store.All<GroupLine>(new GroupLine()).Where(g => g.ParentId == this.Id);

            if (moduleGroupLines.Count() > 0)
            {
                maxModuleGroupLine = moduleGroupLines.Max(g => g.LineNumber);
            }

            maxNumberOfGroupLines = GroupLine.MaxLineNumber(this, store);

            if ((ModuleInfo.IsNotNull()) && (maxModuleGroupLine > maxNumberOfGroupLines))
            {
                metaData = Module.ModuleGroupLineText;
                GroupLine.SetupNeedsGroupLineSort = true;
            }

            message = metaData.Translate();

            return new Advisory(Id, "P", message, metaData, typeof(Module));
        }

        #endregion

        #region Security Should move out of Module.Cs and into the actual settings validation.

        /// <summary>
        /// Refreshes the static password flags from the active device's security manager, returning
        /// at once when the stores, the selector or the active device are missing. The flags change
        /// only when the online store holds a SAM at the primary SAM UI slot. The matching
        /// edit-store module is then passed unmodified to the edit store's Update. Call this before
        /// validations that read the flags.
        /// </summary>
        public static void SetupSecurityValidation()
        {
            if (All.AllStores == null
                || DeviceSelector.Selector == null
                || DeviceSelector.Selector.ActiveDevice == null)
                return;

            ISecurityManager security = DeviceSelector.Selector.ActiveDevice.SecurityManager;
            Module primarySamInAllModules = null;

            var primarySamModule = All.AllStores[Stores.Online].All(new Module()).ToList().Where(m => m.TypeId == ConfigurationRetrieve.SAM_TYPE_ID && (m.SlotNumberUI == ConfigurationRetrieve.PrimarySAMSlotUI)).FirstOrDefault();
            if (primarySamModule.IsNotNull())
            {
                primarySamInAllModules = All.AllStores[Stores.Edit].All(new Module()).ToList().Where(m => m.TypeId == ConfigurationRetrieve.SAM_TYPE_ID && (m.SlotNumberUI == ConfigurationRetrieve.PrimarySAMSlotUI)).FirstOrDefault();

                if (security.GetPassword(PasswordType.Config, true).IsNotNullOrEmpty())
                {
                    PrimarySAMAdministratorPasswordSet = true;
                }
                else
                {
                    PrimarySAMAdministratorPasswordSet = false;
                }

                if (security.GetPassword(PasswordType.ViewData, true).IsNotNullOrEmpty())
                {
                    PrimarySAMViewDataPasswordSet = true;
                }
                else
                {
                    PrimarySAMViewDataPasswordSet = false;
                }
            }

            if (primarySamInAllModules.IsNotNull())
            {
                All.AllStores[Stores.Edit].Update(primarySamInAllModules);
            }
        }


        #endregion
        /// <summary>
        /// Returns false for discrete-input, aero-acceleration and aero-velocity channel types, and
        /// true for every other id, including Guid.Empty.
        /// </summary>
        public static bool IsChannelSupportedPortable(Guid channelTypeId)
        {
            return !(channelTypeId == Normevex.Core.Domain.Channel.DiscreteInputChannelType ||
                     channelTypeId == Normevex.Core.Domain.Channel.AeroAccelChannelType ||
                     channelTypeId == Normevex.Core.Domain.Channel.AeroVelocityChannelType);

        }
    }
}
