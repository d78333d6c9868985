/*
 * Holds the configuration of one SAM system that belongs to a parent Module, and exposes each enum
 * setting through an int twin that the DataContract and protobuf serializers persist. Every setter
 * goes through the base Set helper, and a few also notify derived properties such as
 * IsTerminationConfigurable, ModbusMapType and IsNtpEnabled. GetValidations gives the framework a
 * list of checks. Each check takes an IStore and returns an Advisory whose message stays empty
 * unless a problem is found. Many checks also read firmware and license details from the in-memory
 * ModuleInformation store or from the active communication device. BeforeSend, registered as the
 * static Send callback, walks every SAM module in the store: it overwrites stored passwords with a
 * placeholder on newer firmware, then creates or adjusts the system status and diagnostics
 * channels, copying them from templates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Security;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Client.Helpers.FunctionalSafety;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Domain
{
    /// <summary>
    ///     Represents a SAM system in configuration
    /// </summary>
    [DataContract]
    [ProtoBuf.ProtoContract]
    public class SystemRecord : Record, IChild2, INavigable, IChild3, IAsset
    {
        /// <summary>
        /// Upper bound for the TooManyLogicBlocks check in GetValidations: a store holding 100
        /// InputBlock records passes, and one holding 101 yields the translated message.
        /// </summary>
        public const int MaximumAllowedRelayBlocks = 100;
        /// <summary>
        /// Length limit applied through the Length attribute to Password1, Password2 and RackName.
        /// </summary>
        public const int MaxLength = 200;
        /// <summary>
        /// These strings name a check or a property inside the Advisory objects built below. Some,
        /// such as InvalidCMSPassword and InvalidConfigPassword, also act as keys passed to
        /// StringTable.Get or Translate.
        /// </summary>
        public const string PasswordCheck = "PasswordMatchCheck";
        public const string RackNameCheck = "RackNameCheck";
        public const string RackTimeSyncCheck = "RackTimeSyncCheck";
        /// <summary>
        /// Used as the change-notification name by the Password1 setter, and as the property name
        /// reported when a password advisory points at role 1.
        /// </summary>
        public const string Pwd1 = "Password1";
        public const string UserPwd1 = "UserPassword1";
        public const string RemoteViewPwd1 = "RemoteViewPassword1";
        public const string InvalidCMSPassword = "InvalidCMSPassword";
        public const string InvalidConfigPassword = "InvalidConfigPassword";
        public const string CmsHDPasswordCheck = "CmsHDPasswordCheck";
        public const string ConfigPasswordCheck = "ConfigPasswordCheck";
        public const string RackNameInvalidCharactersCheck = "RackNameInvalidCharactersCheck";
        public const string VirtualChannelsNotSupportedCheck = "VirtualChannelsNotSupportedCheck";
        public const string VirtualChannelsNotSupported = "VirtualChannelsNotSupported";
        public const string ModbusMapType_ValidationError = "ModbusMapType_ValidationError";
        /// <summary>
        /// BeforeSend writes this value over any non-empty password once the module firmware
        /// reaches MinimumSAMFirmwarePasswordsRemovedFromSystemRecord.Major. Comparing against it
        /// first keeps later sends from rewriting and re-saving the record.
        /// </summary>
        public const string DefaultDummyPassword = "DUMMY_PASSWORD_PLACEHOLDER";

        /// <summary>
        /// Id of the owning Module. ParentId reads and writes this same field, and GetParent and
        /// the Module property resolve the parent from it.
        /// </summary>
        private Guid moduleId = Guid.Empty;
        private string password1 = "";
        private string password2 = "";
        private string rackName = "";
        private bool simulatorEnabled;
        private string username = "";
        /// <summary>
        /// Backing stores for UserPassword1 and UserPassword2. The setters replace these objects
        /// with new SecureString instances instead of changing them in place.
        /// </summary>
        private SecureString userPassword1 = new SecureString();
        private SecureString userPassword2 = new SecureString();
        private string domain = "";
        private string timeZoneId = string.Empty;
        private bool serialEnabled;
        /// <summary>
        /// Defaults for a new record: 115200 bps, eight data bits and one stop bit. serialParity
        /// and serialFormat start at their enum's zero value.
        /// </summary>
        private SerialBitsPerSecond serialBitsPerSecond = SerialBitsPerSecond.SerialBitsPerSecond_OneHundredFifteenThousandTwoHundred;
        private SerialDataBits serialDataBits = SerialDataBits.SerialDataBits_Eight;
        private SerialParity serialParity;
        private SerialStopBits serialStopBits = SerialStopBits.SerialStopBits_One;
        private SerialFormat serialFormat;
        /// <summary>
        /// Starts at 1, the lowest value the Range(1, 247) attribute on SlaveAddress allows.
        /// </summary>
        private int slaveAddress = 1;
        /// <summary>
        /// Starts at 65535, the top of the Range(1, 65535) declared on ScaledValue.
        /// </summary>
        private int scaledValue = 65535;
        private int sequenceNumber;
        private bool allowInvalidAddress;
        private bool useCustomModbusMap;
        private bool cursorVisible;
        private bool rxTerminationEnabled;
        private bool txTerminationEnabled;
        private RackTimeSource rackTimeSource;
        private string ntpIpAddress = string.Empty;
        private bool allowStatusRegisterWrites;
        private bool isSDEnabled;
        private bool isHDEnabled;
        private bool collectDiagnostics;
        private bool remoteConfigEnabled;
        private RackShortDateFormat shortDateFormat;
        private RackLongTimeFormat longTimeFormat;

        public SystemRecord()
        {
        }

        /// <summary>
        /// Gives the base Record a query object typed to SystemRecord and built around this
        /// instance.
        /// </summary>
        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<SystemRecord>(this);
        }

        /// <summary>
        ///     Gets or sets the module id.
        /// </summary>
        /// <value>The module id.</value>
        [DataMember]
        [ProtoBuf.ProtoMember(1)]
        public Guid ModuleId
        {
            get { return moduleId; }
            set { Set(ref moduleId, value, nameof(ModuleId)); }
        }

        /// <summary>
        ///     Role 1 password.
        /// </summary>
        [DataMember]
        [ProtoBuf.ProtoMember(2)]
        [Length(MaxLength)]
        public string Password1
        {
            get { return password1; }
            // The notification name here is the Pwd1 constant. It holds the same text that
            // nameof(Password1) would give.
            set { Set(ref password1, value, Pwd1); }
        }

        /// <summary>
        ///     Role 2 password.
        /// </summary>
        [DataMember]
        [ProtoBuf.ProtoMember(3)]
        [Length(MaxLength)]
        public string Password2
        {
            get { return password2; }
            set { Set(ref password2, value, nameof(Password2)); }
        }

        /// <summary>
        ///     Gets or sets the Name of the Rack.
        /// </summary>
        /// <value>The Name.</value>
        [DataMember]
        [ProtoBuf.ProtoMember(4)]
        [Length(MaxLength)]
        public string RackName
        {
            // The getter trims, and maps a null field to "". Validations and callers therefore see
            // "  Rack1 " as "Rack1", while the stored field keeps the original spacing.
            get { return rackName.IsNotNull() ? rackName.Trim() : ""; }
            set { Set(ref rackName, value, nameof(RackName)); }
        }

        /// <summary>
        ///     Gets or sets if the simulator is enabled.
        /// </summary>
        /// <value>if true, simulator is enabled.</value>
        [DataMember]
        [ProtoBuf.ProtoMember(5)]
        public bool SimulatorEnabled
        {
            get { return simulatorEnabled; }
            set { Set(ref simulatorEnabled, value, nameof(SimulatorEnabled)); }
        }

        /// <summary>
        ///     Gets or sets the parent id.
        ///     Parent Id is the Id of the immediate parent.  The parent allows the record to fit into a hierarchical structure.
        /// </summary>
        /// <value>The parent id.</value>
        [SubSonicIgnore]
        [IgnoreDataMember]
        [Parent(typeof(Module))]
        [DualPurpose(nameof(ModuleId))]
        public Guid ParentId
        {
            // ParentId is only an alias for ModuleId. Writing it goes through the ModuleId setter,
            // so the change is raised once, under ModuleId.
            get { return ModuleId; }
            set { ModuleId = value; }
        }

        /// <summary>
        ///     Gets the parent module.
        /// </summary>
        /// <value>The module.</value>
        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoBuf.ProtoIgnore]
        [Value(Name = nameof(ParentId))]
        public Module Module => ResolveFromAttribute(() => Module);

        /// <summary>
        /// Builds a new list on each call, and the framework receives the checks in this order. The
        /// AllowStatusRegisterWritesValidationFS helper is created per call and bound to this
        /// record; the list keeps it alive through the captured CheckStatusRegisterWritesOption
        /// delegate.
        /// </summary>
        public override IList<Func<IStore, Advisory>> GetValidations()
        {
            var allowStatusRegisterWritesValidationFs = new AllowStatusRegisterWritesValidationFS(this);

            // The inline lambda counts every InputBlock in the given store. With 100 blocks the
            // message is empty; with 101 it is the translated TooManyLogicBlocks text. The
            // advisory is attributed to the Relay type.
            return new List<Func<IStore, Advisory>>
            {
                RackNameIsSet,
                PasswordMatchCheck,
                ValidateModbusRegisters,
                ValidateModbusMapType,
                SerialModbusEnabledInHardware,
                CMSSDLicenseEnabledInHardware,
                CMSHDLicenseEnabledInHardware,
                CMSLicenseEnabledInHardware,
                RemoteConfigLicenseEnabledInHardware,
                CheckCmsHDPassword,
                CheckConfigPassword,
                s => new Advisory(Id,
                    "TooManyLogicBlocks",
                    s.All(new InputBlock()).Count() <= MaximumAllowedRelayBlocks // more than 100 logic blocks
                        ? string.Empty
                        : "TooManyLogicBlocks".Translate(),
                    "TooManyLogicBlocks",
                    typeof(Relay)),
                CheckRackNameInvalidCharacters,
                VirtualChannelCompatibilityAdvisory,
                CheckRackTimeForCms,
                allowStatusRegisterWritesValidationFs.CheckStatusRegisterWritesOption
            };
        }

        /// <summary>
        /// Warns only when this record belongs to the primary SAM and that module's in-memory
        /// information reports a CmsLicense. The warning fires if the system revision is below 2.3,
        /// or if the paired CMS front panel firmware is missing or older than 5.0 or 5.1. Example:
        /// system 2.3 with front panel 5.0 fails the (5, 1) test and warns, while front panel 5.1
        /// passes both tests.
        /// </summary>
        public Advisory VirtualChannelCompatibilityAdvisory(IStore store)
        {
            string result = string.Empty;
            // Combining the primary-SAM test with the Id match means a record owned by any other
            // SAM module finds nothing here and always gets an empty message.
            var psamModule = store.All(new Module()).FirstOrDefault(m => ConfigurationRetrieve.IsModuleOfTypePrimarySAM(m) && m.Id == ModuleId);
            if (psamModule != null)
            {
                // Module information is always read from the in-memory store, whatever store was
                // passed in. The same list is reused by CheckFrontPanelVersion to find the paired
                // CMS entry.
                var modInfoList = All.AllStores[Stores.InMemory].All(new ModuleInformation()).ToList();
                var psamInfo = modInfoList.FirstOrDefault(mi => mi.Id == psamModule.Id);
                if (psamInfo != null && psamInfo.CmsLicense)
                {
                    // The major and minor revisions are compared as a System.Version: 2.2 is less
                    // than 2.3 and triggers the warning, while 2.3 and 3.0 do not.
                    if (new Version(psamInfo.SystemMajorRevision, psamInfo.SystemMinorRevision) <
                            StatusMeasurementsMinSystemVersion ||
                        CheckFrontPanelVersion(psamInfo, modInfoList, StatusMeasurementsMinFrontPanelVersion.Major, 0) ||
                        CheckFrontPanelVersion(psamInfo, modInfoList, 5, 1)
                        )
                    {
                        result = VirtualChannelsNotSupported.Translate();
                    }
                }
            }

            // Reported as a Warning keyed by the rack name. When none of the conditions hold, the
            // message is empty.
            return new Advisory(Id, RackName, result, VirtualChannelsNotSupportedCheck, typeof(Module),
                AdvisoryType.Warning);
        }

        /// <summary>
        /// Applies only when the parent Module resolves and either DAQ IP, SD or HD is enabled. It
        /// also needs an active communication device. If reading the rack's Time resource throws,
        /// the error is logged and the check behaves as if no reading came back, so no warning is
        /// raised.
        /// </summary>
        Advisory CheckRackTimeForCms(IStore store)
        {
            var result = string.Empty;

            if (Module.IsNotNull() && (Module.DAQIPActive || IsSDEnabled || IsHDEnabled))
            {
                // Host UTC time, taken before the device is queried, is later subtracted from the
                // TimeStamp of the rack's reading.
                var time = DateTime.UtcNow;
                if (DeviceSelector.Selector.IsNotNull() && DeviceSelector.Selector.ActiveDevice.IsNotNull())
                {
                    Data rackTime = null;
                    try { rackTime = DeviceSelector.Selector.ActiveDevice.Get(Resource.Time).FirstOrDefault() as Data; }
                    catch(Exception e) { e.Log("Failed to check rack time"); }

                    if (rackTime.IsNotNull())
                    {
                        var difference = time - rackTime.TimeStamp;
                        // The tolerance is one minute either way, measured in fractional minutes.
                        // A 60-second gap passes, while a 61-second gap, or a rack running 61
                        // seconds ahead, gives the out-of-sync message.
                        if (difference.TotalMinutes > 1 || difference.TotalMinutes < -1) // More than one minute between times
                        {
                            result = StringTable.Get("RackTimeIsOutOfSync");
                        }
                    }
                }
            }
            return new Advisory(Id, RackName, result, RackTimeSyncCheck, typeof(Module), AdvisoryType.Warning);
        }

        /// <summary>
        /// Required only when the parent Module resolves and DAQ IP, SD or HD is active. Because
        /// RackName is already trimmed, a name made only of spaces counts as unset.
        /// </summary>
        Advisory RackNameIsSet(IStore store)
        {
            var result = string.Empty;

            if (Module.IsNotNull() && (Module.DAQIPActive || IsSDEnabled || IsHDEnabled))
            {
                if (string.IsNullOrWhiteSpace(RackName))
                {
                    result = StringTable.Get("RackNameIsNotSet");
                }
            }
            return new Advisory(Id, RackName, result, RackNameCheck, typeof(Module));
        }

        /// <summary>
        /// Compares each role password with its confirmation copy. Two empty strings count as a
        /// match. If both pairs differ, the second test overwrites passwordName, so the advisory
        /// points at UserPassword1.
        /// </summary>
        Advisory PasswordMatchCheck(IStore store)
        {
            var result = string.Empty;
            var passwordName = string.Empty;

            if (Password1 != Password2)
            {
                passwordName = Pwd1;
                result = StringTable.Get("PasswordMatchCheckFailed");
            }
            // Each read of UserPassword1 or UserPassword2 converts the backing SecureString into a
            // new plain string for this comparison.
            if (UserPassword1 != UserPassword2)
            {
                passwordName = UserPwd1;
                result = StringTable.Get("PasswordMatchCheckFailed");
            }

            return new Advisory(Id, passwordName, result, PasswordCheck, typeof(Module));
        }

        /// <summary>
        /// Warns only when all of these hold: HD is enabled, the active device is not on Ethernet,
        /// module information exists, firmware is below 6.0, and both user passwords are empty.
        /// Example: firmware 5.9 over a non-Ethernet link with both fields blank warns; 6.0 does
        /// not. Without module information, version stays null and nothing is reported.
        /// </summary>
        Advisory CheckCmsHDPassword(IStore store)
        {
            var result = string.Empty;
            var passwordName = string.Empty;

            Version version = null;
            var modInfo = All.AllStores[Stores.InMemory].All(new ModuleInformation()).FirstOrDefault(mi => mi.Id == ModuleId);
            if (modInfo.IsNotNull())
            {
                version = new Version(modInfo.FirmwareMajorRevision, modInfo.FirmwareMinorRevision);
            }

            // Evaluates to false when there is no selector or no active device, so an offline
            // configuration is treated as non-Ethernet.
            var usingEthernet = DeviceSelector.Selector.IsNotNull() && DeviceSelector.Selector.ActiveDevice.IsNotNull() && DeviceSelector.Selector.ActiveDevice.ConnectionType == ConnectionType.Ethernet;
            //For SAM devices versions earlier than 6.0 passwords are not on the system record and must be set and provided for CMS functionality to work.
            if (IsHDEnabled && usingEthernet == false && version.IsNotNull() && version < MinimumSAMFirmwarePasswordsRemovedFromSystemRecord && string.IsNullOrEmpty(UserPassword1) && string.IsNullOrEmpty(UserPassword2))
            {
                passwordName = UserPwd1;
                result = StringTable.Get(InvalidCMSPassword);
            }

            return new Advisory(Id, passwordName, result, CmsHDPasswordCheck, typeof(Module), AdvisoryType.Warning);
        }

        /// <summary>
        /// Same gating as CheckCmsHDPassword, but driven by RemoteConfigEnabled and the role
        /// passwords Password1 and Password2. The advisory points at Pwd1.
        /// </summary>
        Advisory CheckConfigPassword(IStore store)
        {
            var result = string.Empty;
            var passwordName = string.Empty;

            Version version = null;
            var modInfo = All.AllStores[Stores.InMemory].All(new ModuleInformation()).FirstOrDefault(mi => mi.Id == ModuleId);
            if (modInfo.IsNotNull())
            {
                version = new Version(modInfo.FirmwareMajorRevision, modInfo.FirmwareMinorRevision);
            }

            var usingEthernet = DeviceSelector.Selector.IsNotNull() && DeviceSelector.Selector.ActiveDevice.IsNotNull() && DeviceSelector.Selector.ActiveDevice.ConnectionType == ConnectionType.Ethernet;
            //For SAM devices versions earlier than 6.0 passwords are not on the system record and must be set and provided for CMS functionality to work.
            if (RemoteConfigEnabled && usingEthernet == false && version.IsNotNull() && version < MinimumSAMFirmwarePasswordsRemovedFromSystemRecord && string.IsNullOrEmpty(Password1) && string.IsNullOrEmpty(Password2))
            {
                passwordName = Pwd1;
                result = StringTable.Get(InvalidConfigPassword);
            }

            return new Advisory(Id, passwordName, result, ConfigPasswordCheck, typeof(Module), AdvisoryType.Warning);
        }

        /// <summary>
        /// Uses the same DAQ IP, SD or HD gating as RackNameIsSet, and skips blank names so they
        /// are not reported twice. It stops at the first character found in
        /// InvalidRackNameCharacterList, giving one message however many bad characters appear.
        /// </summary>
        Advisory CheckRackNameInvalidCharacters(IStore store)
        {
            var result = string.Empty;

            if (Module.IsNotNull() && (Module.DAQIPActive || IsSDEnabled || IsHDEnabled))
            {
                if (!string.IsNullOrWhiteSpace(RackName))
                {
                    var currentRackName = RackName.Trim();
                    foreach (var c in InvalidRackNameCharacterList)
                    {
                        if (currentRackName.Contains(c))
                        {
                            result = StringTable.Get("RackNameInvalidCharacters");
                            break;
                        }
                    }
                }
            }
            return new Advisory(Id, RackName, result, RackNameInvalidCharactersCheck, typeof(Module));
        }

        /// <summary>
        /// Returns the same fixed key for every instance, so each system record is addressed as
        /// "System" under its parent in navigation.
        /// </summary>
        [IgnoreDataMember]
        [SubSonicIgnore]
        public object RelativeId => "System";

        /// <summary>
        /// Looks the parent up through the record's Store by ModuleId, instead of using the
        /// attribute-resolved Module property.
        /// </summary>
        public Record GetParent()
        {
            return Store.Single<Module>(ModuleId);
        }

        /// <summary>
        ///     Gets or sets the name of the user.
        /// </summary>
        /// <value>The name of the user.</value>
        [DataMember]
        [ProtoBuf.ProtoMember(6)]
        public string UserName
        {
            get { return username; }
            set { Set(ref username, value, nameof(UserName)); }
        }

        /// <summary>
        /// Private SecureString view of the first user password. Its setter raises the change under
        /// the SecureUserPassword1 name.
        /// </summary>
        SecureString SecureUserPassword1
        {
            get { return userPassword1; }
            set { Set(ref userPassword1, value, nameof(SecureUserPassword1)); }
        }

        /// <summary>
        ///     Gets or sets the password (unencrypted).
        /// </summary>
        /// <value>The user password.</value>
        [DataMember]
        [ProtoBuf.ProtoMember(7)]
        public string UserPassword1
        {
            // Reading converts to a plain string on each call. Writing maps null to empty before
            // securing it, so assigning null reads back as "".
            get { return SecureUserPassword1.ConvertToUnsecureString(); }
            set { SecureUserPassword1 = (value ?? string.Empty).ConvertToSecureString(); }
        }

        SecureString SecureUserPassword2
        {
            get { return userPassword2; }
            set { Set(ref userPassword2, value, nameof(SecureUserPassword2)); }
        }

        /// <summary>
        ///     Gets or sets the user password2 (unencrypted).
        /// </summary>
        /// <value>The user password2.</value>
        [DataMember]
        [ProtoBuf.ProtoMember(8)]
        public string UserPassword2
        {
            // Same conversion as UserPassword1, applied to the second user password's
            // SecureString.
            get { return SecureUserPassword2.ConvertToUnsecureString(); }
            set { SecureUserPassword2 = (value ?? string.Empty).ConvertToSecureString(); }
        }

        /// <summary>
        ///     Gets or sets the domain.
        /// </summary>
        /// <value>The Domain</value>
        [DataMember]
        [ProtoBuf.ProtoMember(9)]
        public string Domain
        {
            get { return domain; }
            set { Set(ref domain, value, nameof(Domain)); }
        }

        /// <summary>
        /// Holds a time-zone id as a plain string. AvailableTimeZones below provides the host's
        /// list to choose from.
        /// </summary>
        [DataMember]
        [ProtoBuf.ProtoMember(10)]
        public string TimeZoneId
        {
            get { return timeZoneId; }
            set { Set(ref timeZoneId, value, nameof(TimeZoneId)); }
        }

        /// <summary>
        ///     Gets or sets whether the serial interface is enabled.
        /// </summary>
        /// <value><c>true</c> if the serial interface is enabled; <c>false</c> otherwise.</value>
        [DataMember]
        [ProtoBuf.ProtoMember(11)]
        [MinimumFeatureRevision(3, 1, true)]
        public bool SerialEnabled
        {
            get { return serialEnabled; }
            set { Set(ref serialEnabled, value, nameof(SerialEnabled)); }
        }

        /// <summary>
        /// The enum form is excluded from every serializer. BitsPerSecond below is the persisted
        /// form (protobuf member 12), and it reads and writes through this property.
        /// </summary>
        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoBuf.ProtoIgnore]
        public SerialBitsPerSecond SerialBitsPerSecond
        {
            get { return serialBitsPerSecond; }
            set { Set(ref serialBitsPerSecond, value, nameof(SerialBitsPerSecond)); }
        }

        [ProtoBuf.ProtoMember(12)]
        [DataMember]
        public int BitsPerSecond
        {
            // Casting in either direction accepts any int, including values that are not named
            // members of SerialBitsPerSecond.
            get { return (int)SerialBitsPerSecond; }
            set { SerialBitsPerSecond = (SerialBitsPerSecond)value; }
        }

        /// <summary>
        /// Lists the SerialBitsPerSecond options as name/value tuples. The getter goes through
        /// Resolve with Enumeration.BuildResult as the factory, and the setter hands its value to
        /// Cache.
        /// </summary>
        [IgnoreDataMember]
        [ProtoBuf.ProtoIgnore]
        [SubSonicIgnore]        
        public IEnumerable<Tuple<string, int>> AvailableBitsPerSecond
        {
            get
            {
                return Resolve(() => Enumeration.BuildResult(typeof(SerialBitsPerSecond), true));
            }
            set
            {
                Cache(value);
            }
        }

        /// <summary>
        /// Enum form of the data-bit setting, hidden from serializers; DataBits (member 13) carries
        /// it as an int.
        /// </summary>
        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoBuf.ProtoIgnore]
        public SerialDataBits SerialDataBits
        {
            get { return serialDataBits; }
            set { Set(ref serialDataBits, value, nameof(SerialDataBits)); }
        }

        [ProtoBuf.ProtoMember(13)]
        [DataMember]
        public int DataBits
        {
            get { return (int)SerialDataBits; }
            set { SerialDataBits = (SerialDataBits)value; }
        }

        /// <summary>
        /// Enum form of parity; Parity (member 14) is the serialized int. The field defaults to the
        /// enum's zero member.
        /// </summary>
        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoBuf.ProtoIgnore]
        public SerialParity SerialParity
        {
            get { return serialParity; }
            set { Set(ref serialParity, value, nameof(SerialParity)); }
        }

        [ProtoBuf.ProtoMember(14)]
        [DataMember]
        public int Parity
        {
            get { return (int)SerialParity; }
            set { SerialParity = (SerialParity)value; }
        }

        [IgnoreDataMember]
        [ProtoBuf.ProtoIgnore]
        [SubSonicIgnore]
        public IEnumerable<Tuple<string, int>> AvailableParity
        {
            get
            {
                return Resolve(() => Enumeration.BuildResult(typeof(SerialParity), true));
            }
            set
            {
                Cache(value);
            }
        }

        /// <summary>
        /// Enum form of stop bits; StopBits (member 15) is the serialized int.
        /// </summary>
        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoBuf.ProtoIgnore]
        public SerialStopBits SerialStopBits
        {
            get { return serialStopBits; }
            set { Set(ref serialStopBits, value, nameof(SerialStopBits)); }
        }

        [ProtoBuf.ProtoMember(15)]
        [DataMember]
        public int StopBits
        {
            get { return (int)SerialStopBits; }
            set { SerialStopBits = (SerialStopBits)value; }
        }

        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoBuf.ProtoIgnore]
        [MinimumFeatureRevision(3, 51, SerialFormat.SerialFormat_RS485_2Wire)]
        [MinimumFeatureRevision(3, 51, SerialFormat.SerialFormat_RS485_4Wire)]
        public SerialFormat SerialFormat
        {
            get { return serialFormat; }
            // IsTerminationConfigurable is computed from this value, so a change to the format
            // also raises a change for it.
            set
            {
                Set(ref serialFormat, value, nameof(SerialFormat)); 
                Notify(nameof(IsTerminationConfigurable));
            }
        }

        [ProtoBuf.ProtoMember(16)]
        [DataMember]
        public int Format
        {
            // Writing Format goes through the SerialFormat setter, so deserializing or binding the
            // int also raises the IsTerminationConfigurable change.
            get { return (int)SerialFormat; }
            set { SerialFormat = (SerialFormat)value;}
        }

        /// <summary>
        ///     Gets or sets the slave address for the device
        /// </summary>
        /// <value>The slave address</value>
        [DataMember]
        [ProtoBuf.ProtoMember(17)]
        [Range(1, 247)]
        public int SlaveAddress
        {
            // The setter stores any int. The 1 to 247 limit exists only as the Range attribute,
            // for whatever code reads it.
            get { return slaveAddress; }
            set { Set(ref slaveAddress, value, nameof(SlaveAddress)); }
        }

        /// <summary>
        ///     Gets or sets the scale of the values from their native presentation
        /// </summary>
        /// <value>The scale of the value read or set. Value is between 1-65535</value>
        [DataMember]
        [ProtoBuf.ProtoMember(18)]
        [Range(1, 65535)]
        public int ScaledValue
        {
            get { return scaledValue; }
            set { Set(ref scaledValue, value, nameof(ScaledValue)); }
        }

        [DataMember]
        [ProtoBuf.ProtoMember(19)]
        public int SequenceNumber
        {
            get { return sequenceNumber; }
            set { Set(ref sequenceNumber, value, nameof(SequenceNumber)); }
        }

        [DataMember]
        [ProtoBuf.ProtoMember(20)]
        public bool AllowInvalidAddress
        {
            get { return allowInvalidAddress; }
            set { Set(ref allowInvalidAddress, value, nameof(AllowInvalidAddress)); }
        }

        [DataMember]
        [ProtoBuf.ProtoMember(21)]
        public bool UseCustomModbusMap
        {
            get { return useCustomModbusMap; }
            // ModbusMapType is derived from this flag, so its translated label is re-notified
            // along with the flag.
            set { Set(ref useCustomModbusMap, value, nameof(UseCustomModbusMap)); Notify(nameof(ModbusMapType)); }
        }

        [DataMember]
        [ProtoBuf.ProtoMember(22)]
        public bool CursorVisible
        {
            get { return cursorVisible; }
            set { Set(ref cursorVisible, value, nameof(CursorVisible)); }
        }

        [DataMember]
        [ProtoBuf.ProtoMember(23)]
        [MinimumFeatureRevision(3, 51, SerialFormat.SerialFormat_RS485_2Wire)]
        [MinimumFeatureRevision(3, 51, SerialFormat.SerialFormat_RS485_4Wire)]
        public bool RxTerminationEnabled
        {
            // Stored no matter which SerialFormat is selected. IsTerminationConfigurable reports
            // whether the current format is RS422 or one of the RS485 variants.
            get { return rxTerminationEnabled; }
            set { Set(ref rxTerminationEnabled, value, nameof(RxTerminationEnabled)); }
        }

        [DataMember]
        [ProtoBuf.ProtoMember(24)]
        [MinimumFeatureRevision(3, 51, SerialFormat.SerialFormat_RS485_2Wire)]
        [MinimumFeatureRevision(3, 51, SerialFormat.SerialFormat_RS485_4Wire)]
        public bool TxTerminationEnabled
        {
            get { return txTerminationEnabled; }
            set { Set(ref txTerminationEnabled, value, nameof(TxTerminationEnabled)); }
        }


        [IgnoreDataMember]
        [ProtoBuf.ProtoIgnore]
        [SubSonicIgnore]
        [MinimumFeatureRevision(3, 81, RackTimeSource.TimeSourceNTPDCS)]
        public RackTimeSource RackTimeSource
        {
            get { return rackTimeSource; }
            set
            {
                // IsNtpEnabled depends on the time source, so it is notified after the new value
                // is stored.
                Set(ref rackTimeSource, value, nameof(RackTimeSource));
                Notify(nameof(IsNtpEnabled));
            }
        }

        /// <summary>
        /// Serialized int form of RackTimeSource (protobuf member 25), written through the enum
        /// setter so the IsNtpEnabled notification still runs.
        /// </summary>
        [ProtoBuf.ProtoMember(25)]
        [DataMember]
        public int TimeSource
        {
            get { return (int)RackTimeSource; }
            set { RackTimeSource = (RackTimeSource)value; }
        }

        /// <summary>
        /// Static and shared by all instances; since it is a mutable list, any change made to it is
        /// seen by every reader.
        /// </summary>
        public static IList<string> SystemShortDateFormat = new List<string>()
        {
            "dd-MMM-yyyy",
            "MM/dd/yyyy",
            "dd/MM/yyyy"
        };

        public static IList<string> SystemLongTimeFormat = new List<string>()
        {
            "hh:mm:ss tt",
            "HH:mm:ss"
        };

        /// <summary>
        /// Custom .NET format strings. For example, "HH:mm:ss" renders a quarter past two in the
        /// afternoon as 14:15:00, while "hh:mm:ss tt" gives 02:15:00 PM. "MMM" is the abbreviated
        /// month name of the current culture.
        /// </summary>
        public const string SystemShortDateFormatTwoMonth2Day4Year = "MM/dd/yyyy";
        public const string SystemShortDateFormatTwoDay2Month4Year = "dd/MM/yyyy";
        public const string SystemShortDateFormatTwoDay3Month4Year = "dd-MMM-yyyy";
        public const string SystemShortDateFormatMonthDay4Year = "M/d/yyyy";
        public const string SystemShortDateFormatMonthDay2Year = "M/d/yy";
        public const string SystemShortDateFormatTwoMonth2Day2Year = "MM/dd/yy";
        public const string SystemShortDateFormatTwoYear2Month2Day = "yy/MM/dd";
        public const string SystemShortDateFormatFourYear2Month2Day = "yyyy-MM-dd";
        public const string SystemShortDateFormatTwoDay3Month2Year = "dd-MMM-yy";
        public const string SystemLongTimeFormatHourMinuteSecond12 = "h:mm:ss tt";
        public const string SystemLongTimeFormat2HourMinuteSecond12 = "hh:mm:ss tt";
        public const string SystemLongTimeFormatHourMinuteSecond24 = "H:mm:ss";
        public const string SystemLongTimeFormat2HourMinuteSecond24 = "HH:mm:ss";

        [DataMember]
        [ProtoBuf.ProtoMember(26)]
        public string NtpIpAddress
        {
            get
            {
                // An empty or null field reads as DefaultNtpAddress. Both serializers read this
                // property, so a record saved with an empty field is written out with the default
                // address.
                return string.IsNullOrEmpty(ntpIpAddress) ? DefaultNtpAddress : ntpIpAddress;
            }
            set
            {
                Set(ref ntpIpAddress, value, nameof(NtpIpAddress));
            }
        }

        public const string DefaultNtpAddress = "192.168.  0.  1";

        [DataMember]
        [ProtoBuf.ProtoMember(27)]
        public bool AllowStatusRegisterWrites
        {
            // Plain flag. It is checked by the AllowStatusRegisterWritesValidationFS helper that
            // GetValidations registers.
            get { return allowStatusRegisterWrites; }
            set { Set(ref allowStatusRegisterWrites, value, nameof(AllowStatusRegisterWrites)); }
        }

        [DataMember]
        [ProtoBuf.ProtoMember(28)]
        public bool IsSDEnabled
        {
            // Switches SD collection. It gates the rack name and rack time checks, the CMSSD
            // license check, and the SdOn status measurement in BeforeSend.
            get { return isSDEnabled; }
            set { Set(ref isSDEnabled, value, nameof(IsSDEnabled)); }
        }

        [DataMember]
        [ProtoBuf.ProtoMember(29)]
        public bool IsHDEnabled
        {
            // Switches HD collection. It gates the same rack checks, the CMSHD license and
            // password checks, and the HdOn status measurement.
            get { return isHDEnabled; }
            set { Set(ref isHDEnabled, value, nameof(IsHDEnabled)); }
        }

        [DataMember]
        [ProtoBuf.ProtoMember(30)]
        public bool CollectDiagnostics
        {
            get { return collectDiagnostics; }
            set { Set(ref collectDiagnostics, value, nameof(CollectDiagnostics)); }
        }

        [DataMember]
        [ProtoBuf.ProtoMember(31)]
        public bool RemoteConfigEnabled
        {
            // Gates CheckConfigPassword and RemoteConfigLicenseEnabledInHardware.
            get { return remoteConfigEnabled; }
            set { Set(ref remoteConfigEnabled, value, nameof(RemoteConfigEnabled)); }
        }

        [IgnoreDataMember]
        [ProtoBuf.ProtoIgnore]
        [SubSonicIgnore]
        public RackShortDateFormat RackShortDateFormat
        {
            get { return shortDateFormat; }
            set { Set(ref shortDateFormat, value, nameof(RackShortDateFormat)); }
        }

        [DataMember]
        [ProtoBuf.ProtoMember(32)]
        public int ShortDateFormat
        {
            // The getter reads the field directly, while the setter goes through
            // RackShortDateFormat so a change notification is raised.
            get { return (int)shortDateFormat; }
            set { RackShortDateFormat = (RackShortDateFormat)value; }
        }

        [IgnoreDataMember]
        [ProtoBuf.ProtoIgnore]
        [SubSonicIgnore]
        public RackLongTimeFormat RackLongTimeFormat
        {
            get { return longTimeFormat; }
            set { Set(ref longTimeFormat, value, nameof(RackLongTimeFormat)); }
        }

        [DataMember]
        [ProtoBuf.ProtoMember(33)]
        public int LongTimeFormat
        {
            // Same split as ShortDateFormat: direct field read, and a write through the notifying
            // enum property.
            get { return (int)longTimeFormat; }
            set { RackLongTimeFormat = (RackLongTimeFormat)value; }
        }

        /// <summary>
        /// True for RS422 and for RS485 2-wire and 4-wire; every other SerialFormat gives false.
        /// SerialFormat's setter re-notifies this property.
        /// </summary>
        [IgnoreDataMember]
        [ProtoBuf.ProtoIgnore]
        [SubSonicIgnore]
        public bool IsTerminationConfigurable
        {
            get
            {
                var result = false;

                if (SerialFormat == SerialFormat.SerialFormat_RS422 ||
                    SerialFormat == SerialFormat.SerialFormat_RS485_2Wire ||
                    SerialFormat == SerialFormat.SerialFormat_RS485_4Wire)
                {
                    result = true;
                }

                return result;
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoBuf.ProtoIgnore]
        public string ModbusMapType
        {
            // Returns a translated label picked by UseCustomModbusMap; its setter triggers the
            // change notification for this property.
            get { 
                if(!UseCustomModbusMap) { return "ModbusMapTypeStandard".Translate(); } 
                else { return "ModbusMapTypeCustom".Translate(); }
            }
        }

        /// <summary>
        /// Returns a list of available time zones and their UTC offsets.
        /// </summary>
        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoBuf.ProtoIgnore]
        public IList<TimeZoneInfo> AvailableTimeZones
        {
            get
            {
                // Queries the host's time zones on every read and returns a new list sorted by
                // DisplayName.
                return TimeZoneInfo.GetSystemTimeZones().OrderBy(tz => tz.DisplayName).ToList();
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoBuf.ProtoIgnore]
        public bool IsPrimary
        {
            get
            {
                // False when the parent Module does not resolve. Otherwise it compares the
                // module's UI slot number with the configured primary SAM slot.
                return Module.IsNotNull() && Module.SlotNumberUI == ConfigurationRetrieve.PrimarySAMSlotUI;
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoBuf.ProtoIgnore]
        public bool IsNtpEnabled
        {
            get
            {
                // Needs both the primary SAM and the NTP/DCS time source. A secondary module set
                // to NTP therefore gets false here, while IsNtpStatusVisible below is true.
                return IsPrimary && RackTimeSource == RackTimeSource.TimeSourceNTPDCS;
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoBuf.ProtoIgnore]
        public bool IsNtpStatusVisible
        {
            get
            {
                // Depends only on the time source, not on whether this is the primary SAM.
                return RackTimeSource == RackTimeSource.TimeSourceNTPDCS;
            }
        }

        /// <summary>
        /// Starts from the base branch, then queries this system's ModbusRegister rows and the
        /// Relationship rows whose parent is one of those registers.
        /// </summary>
        public override IList<Record> GetBranch(SubSonic.Repository.IRepository repository)
        {
            var item = base.GetBranch(repository).ToList();
            var modbusRegList = repository.All<ModbusRegister>().ToList();
            item.Append(modbusRegList.Where(mr => mr.SystemRecordId == Id));
            // The join matches each Relationship's ParentId against ModbusRegister Ids, and keeps
            // only registers whose SystemRecordId is this record's Id.
            var joinedData =
                from r in repository.All<Relationship>()
                join reg in repository.All<ModbusRegister>() on r.ParentId equals reg.Id
                where reg.SystemRecordId == Id
                select r;
            item.Append(joinedData.ToList());
            return item;
        }

        /// <summary>
        /// Finds the SAM-type ModuleInformation whose Number equals the parent Module's SlotNumber.
        /// It reports a problem when serial is enabled but that hardware lacks
        /// SerialModbusSupported. If no matching information exists, the message stays empty.
        /// </summary>
        private Advisory SerialModbusEnabledInHardware(IStore store)
        {
            var result = string.Empty;
            var allMod = All.AllStores[Stores.InMemory];

            if (allMod.IsNotNull())
            {
                var sam = allMod.All(new ModuleInformation()).FirstOrDefault(mi => mi.TypeId == ConfigurationRetrieve.SAM_TYPE_ID && mi.Number == Module.SlotNumber);
                if (sam.IsNotNull() && SerialEnabled && !sam.SerialModbusSupported)
                {
                    result = SerialModbusNotSupported.Translate();
                }
            }
            return new Advisory(Id, "Module", result, SerialModbusEnabledValidation, typeof(Module));
        }

        /// <summary>
        /// Uses the same SAM information lookup, and reports the NTP/DCS time source as unsupported
        /// when that SAM has no CmsLicense.
        /// </summary>
        private Advisory CMSTimeSourceEnabled(IStore store)
        {
            var result = string.Empty;
            var allMod = All.AllStores[Stores.InMemory];

            if (allMod.IsNotNull())
            {
                var sam = allMod.All(new ModuleInformation()).FirstOrDefault(mi => mi.TypeId == ConfigurationRetrieve.SAM_TYPE_ID && mi.Number == Module.SlotNumber);
                if (sam.IsNotNull() && RackTimeSource == RackTimeSource.TimeSourceNTPDCS && !sam.CmsLicense)
                {
                    result = "TimeSourceNotSupported".Translate();
                }
            }
            return new Advisory(Id, "Module", result, "CMSTimeSourceEnabled", typeof(Module));
        }

        /// <summary>
        /// Applies only to the primary SAM, and flags DAQ IP being active on hardware without
        /// CmsLicense.
        /// </summary>
        private Advisory CMSLicenseEnabledInHardware(IStore store)
        {
            var result = string.Empty;
            var allMod = All.AllStores[Stores.InMemory];

            if (allMod.IsNotNull())
            {
                var sam = allMod.All(new ModuleInformation()).FirstOrDefault(mi => mi.TypeId == ConfigurationRetrieve.SAM_TYPE_ID && mi.Number == Module.SlotNumber);
                if (sam.IsNotNull() && Module != null && Module.DAQIPActive && !sam.CmsLicense && IsPrimary)
                {
                    result = CMSNotSupported.Translate();
                }
            }
            return new Advisory(Id, "Module", result, CMSEnabledValidation, typeof(Module));
        }

        /// <summary>
        /// Primary SAM only: SD enabled without the CmsSDLicense flag gives the translated
        /// CMSSDNotSupported text.
        /// </summary>
        private Advisory CMSSDLicenseEnabledInHardware(IStore store)
        {
            var result = string.Empty;
            var allMod = All.AllStores[Stores.InMemory];

            if (allMod.IsNotNull())
            {
                var sam = allMod.All(new ModuleInformation()).FirstOrDefault(mi => mi.TypeId == ConfigurationRetrieve.SAM_TYPE_ID && mi.Number == Module.SlotNumber);
                if (sam.IsNotNull() && IsSDEnabled && !sam.CmsSDLicense && IsPrimary)
                {
                    result = CMSSDNotSupported.Translate();
                }
            }
            return new Advisory(Id, "Module", result, CMSSDEnabledValidation, typeof(Module));
        }

        /// <summary>
        /// Primary SAM only: HD enabled without CmsHDLicense gives the translated CMSHDNotSupported
        /// text.
        /// </summary>
        private Advisory CMSHDLicenseEnabledInHardware(IStore store)
        {
            var result = string.Empty;
            var allMod = All.AllStores[Stores.InMemory];

            if (allMod.IsNotNull())
            {
                var sam = allMod.All(new ModuleInformation()).FirstOrDefault(mi => mi.TypeId == ConfigurationRetrieve.SAM_TYPE_ID && mi.Number == Module.SlotNumber);
                if (sam.IsNotNull() && IsHDEnabled && !sam.CmsHDLicense && IsPrimary)
                {
                    result = CMSHDNotSupported.Translate();
                }
            }
            return new Advisory(Id, "Module", result, CMSHDEnabledValidation, typeof(Module));
        }

        /// <summary>
        /// Primary SAM only: remote configuration enabled without RemoteConfigLicense gives the
        /// translated RemoteConfigNotSupported text.
        /// </summary>
        private Advisory RemoteConfigLicenseEnabledInHardware(IStore store)
        {
            var result = string.Empty;
            var allMod = All.AllStores[Stores.InMemory];

            if (allMod.IsNotNull())
            {
                var sam = allMod.All(new ModuleInformation()).FirstOrDefault(mi => mi.TypeId == ConfigurationRetrieve.SAM_TYPE_ID && mi.Number == Module.SlotNumber);
                if (sam.IsNotNull() && RemoteConfigEnabled && !sam.RemoteConfigLicense && IsPrimary)
                {
                    result = RemoteConfigNotSupported.Translate();
                }
            }
            return new Advisory(Id, "Module", result, RemoteConfigEnabledValidation, typeof(Module));
        }

        /// <summary>
        /// Check names attached to the hardware and Modbus advisories above and below.
        /// </summary>
        public const string ModbusRegisterValidation = "ModbusRegisterValidation";
        public const string ModbusMapTypeValidation = "ModbusMapTypeValidation";
        public const string SerialModbusEnabledValidation = "SerialModbusEnabledValidation";
        public const string CMSSDEnabledValidation = "CMSSDEnabledValidation";
        public const string CMSHDEnabledValidation = "CMSHDEnabledValidation";
        public const string CMSEnabledValidation = "CMSEnabledValidation";
        public const string RemoteConfigEnabledValidation = "RemoteConfigEnabledValidation";
        /// <summary>
        /// String table keys, resolved through Translate when the matching check fails.
        /// </summary>
        private const string InvalidCustomModbusMap = "InvalidCustomModbusMap";
        private const string SerialModbusNotSupported = "SerialModbusNotSupported";
        private const string CMSSDNotSupported = "CMSSDNotSupported";
        private const string CMSHDNotSupported = "CMSHDNotSupported";
        private const string CMSNotSupported = "CMSNotSupported";
        private const string RemoteConfigNotSupported = "RemoteConfigNotSupported";

        /// <summary>
        /// Requires every SystemRecord in the store to share this record's UseCustomModbusMap
        /// value. An empty store passes, because All is true on no items. Example: one SAM on a
        /// custom map and another on the standard map flags both records. Exceptions are logged,
        /// and the message stays empty. The advisory is keyed by ModuleId.
        /// </summary>
        private Advisory ValidateModbusMapType(IStore store)
        {
            var result = string.Empty;

            try
            {
                var systemList = store.All(new SystemRecord());
                var compareResult = systemList.All(x => x.UseCustomModbusMap == UseCustomModbusMap);
                
                if (!compareResult) // if the object being sent in is not the same as the one present in the database
                {
                    result = ModbusMapType_ValidationError.Translate(); // set the validation message to be diplayed to the error
                }
            }
            catch(Exception ex)
            {
                ex.Log("Failed to validate Modbus Map Type record");
            }
            return new Advisory(ModuleId, "Module", result, ModbusMapTypeValidation, typeof(Module));
        }

        /// <summary>
        /// Validates every ModbusRegister in the store, not only this system's. Each register gets
        /// a new empty map and a start value of 0. Any failing register, or any exception, sets the
        /// InvalidCustomModbusMap message; a failure cannot be cleared by a later register.
        /// </summary>
        private Advisory ValidateModbusRegisters(IStore store)
        {
            var result = string.Empty;

            try
            {
                var modbusList = store.All(new ModbusRegister()).ToList();

                foreach (var item in modbusList)
                {
                    if (!ModbusMapHelper.ValidateModbusRecord(item, new SortedDictionary<Tuple<int, int>, int>(), 0,
                        store))
                    {
                        result = InvalidCustomModbusMap.Translate();
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to validate Modbus record");
                result = InvalidCustomModbusMap.Translate();
            }
            return new Advisory(Id, "Module", result, ModbusRegisterValidation, typeof(Module));
        }

        /// <summary>
        /// Handles all SAM modules in the record's Store, not just this instance. Store.All(this)
        /// serves as the SystemRecord query, and modules without a system record are skipped. The
        /// steps run in order: password scrub, status measurements, then diagnostics channel
        /// creation on the primary slot or removal on any other slot.
        /// </summary>
        [Callback("Send", IsStatic = true)]
        public void BeforeSend()
        {
            var samModules = Store.All(new Module()).Where(m => m.TypeId == ConfigurationRetrieve.SAM_TYPE_ID).ToList();
            var allMod = All.AllStores[Stores.InMemory];
            var moduleInfoList = allMod.All(new ModuleInformation()).ToList();

            foreach (var samModule in samModules)
            {
                var systemRecord =
                    Store.All(this)
                        .FirstOrDefault(
                            sysRec => sysRec.ModuleId == samModule.Id);

                if (systemRecord.IsNotNull())
                {
                    var samInfo = moduleInfoList.FirstOrDefault(mi => mi.Id == samModule.Id);
                    // Only the major revision is compared here. Firmware 6.x gets its passwords
                    // scrubbed, and 5.9 keeps them.
                    if (samInfo.IsNotNull() && samInfo.FirmwareMajorRevision >= MinimumSAMFirmwarePasswordsRemovedFromSystemRecord.Major)
                    {
                        UpdateSystemRecordPasswordFields(systemRecord);
                    }
                    UpdateSystemStatusMeasurements(samModule, systemRecord);

                    if (samModule.SlotNumberUI == ConfigurationRetrieve.PrimarySAMSlotUI)
                    {
                        UpdateDiagnosticMeasurements(samModule, systemRecord);
                    }
                    else
                    {
                        DeleteDiagnosticMeasurements(samModule, systemRecord);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces each non-empty password that differs from DefaultDummyPassword; empty passwords
        /// stay empty. The record is saved only if at least one field changed, so repeated sends do
        /// not cause repeated updates.
        /// </summary>
        private void UpdateSystemRecordPasswordFields(SystemRecord system_rec)
        {
            if (system_rec.IsNotNull())
            {
                var update_required = false;

                if (!string.IsNullOrEmpty(system_rec.Password1) && system_rec.Password1 != DefaultDummyPassword)
                {
                    system_rec.Password1 = DefaultDummyPassword;
                    update_required = true;
                }

                if (!string.IsNullOrEmpty(system_rec.Password2) && system_rec.Password2 != DefaultDummyPassword)
                {
                    system_rec.Password2 = DefaultDummyPassword;
                    update_required = true;
                }

                if (!string.IsNullOrEmpty(system_rec.UserPassword1) && system_rec.UserPassword1 != DefaultDummyPassword)
                {
                    system_rec.UserPassword1 = DefaultDummyPassword;
                    update_required = true;
                }

                if (!string.IsNullOrEmpty(system_rec.UserPassword2) && system_rec.UserPassword2 != DefaultDummyPassword)
                {
                    system_rec.UserPassword2 = DefaultDummyPassword;
                    update_required = true;
                }

                if (update_required)
                {
                    Store.Update(system_rec);
                }
            }
        }

        /// <summary>
        /// Returns true when the paired CMS firmware is older than the given major.minor, or when
        /// no paired CMS entry exists. Example with (5, 1): firmware 5.0 gives true because the
        /// majors match and 0 is below 1; firmware 6.0 gives false.
        /// </summary>
        private bool CheckFrontPanelVersion(ModuleInformation samModuleInfo, IList<ModuleInformation> module_infos, int front_panel_major, int front_panel_minor)
        {
            bool result = false;
            var cmsModuleInfo = GetCMSModuleInfo(samModuleInfo, module_infos);
            if(cmsModuleInfo.IsNotNull())
            {
                result = cmsModuleInfo.FirmwareMajorRevision < front_panel_major ||
                    (cmsModuleInfo.FirmwareMajorRevision == front_panel_major && cmsModuleInfo.FirmwareMinorRevision < front_panel_minor);
            }
            else
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Maps SAM information Number 1 to the primary CMS entry and Number 2 to the secondary
        /// one. Any other number returns null, which makes CheckFrontPanelVersion report true.
        /// </summary>
        private ModuleInformation GetCMSModuleInfo(ModuleInformation samModuleInfo, IList<ModuleInformation> all_module_infos)
        {
            ModuleInformation result = null;
            switch(samModuleInfo.Number)
            {
                case 1:
                    result = all_module_infos.FirstOrDefault(mi => mi.Number == ModuleInformation.CMSMODULE_MODULE_INFO_ID_PRIMARY);
                    break;
                case 2:
                    result = all_module_infos.FirstOrDefault(mi => mi.Number == ModuleInformation.CMSMODULE_MODULE_INFO_ID_SECONDARY);
                    break;
                default:
                    // There is no CMS paired with this module
                    break;
            }
            return result;
        }

        /// <summary>
        /// Removes the first simulated-data channel on this module whose name contains the
        /// diagnostics id. If no such channel exists, nothing happens.
        /// </summary>
        private void DeleteDiagnosticMeasurements(Module module, SystemRecord systemRecord)
        {
            var diagChannel =
                Store.All(new Channel()).FirstOrDefault(
                    ch =>
                        ch.TypeId == Channel.SimulatedDataChannelType &&
                        ch.ModuleId == module.Id && ch.Name.Contains(Channel.DiagnosticsChannelNameId));
            if(diagChannel.IsNotNull())
            {
                Store.Delete(diagChannel);
            }
        }

        /// <summary>
        /// If the module has no diagnostics channel yet, copies the template branch and points the
        /// root channel at this module. The root is found by its template Id before ReassignIds
        /// runs, and the whole branch is then added in one call.
        /// </summary>
        private void UpdateDiagnosticMeasurements(Module module, SystemRecord systemRecord)
        {
            var channelExists = Store.All(new Channel()).FirstOrDefault(
                ch =>
                    ch.TypeId == Channel.SimulatedDataChannelType &&
                    ch.ModuleId == module.Id && ch.Name.Contains(Channel.DiagnosticsChannelNameId));
            if (channelExists.IsNull())
            {
                var allTemplate = All.AllStores[Stores.Templates];
                var existingChannel =
                    allTemplate.RetrieveBranch(new Channel() { Id = Channel.TemplateDiagnosticsChannelId }).ToList();
                (existingChannel.First(c => c.Id == Channel.TemplateDiagnosticsChannelId) as Channel).ModuleId = module.Id;
                var diagChannel = ReassignIds(existingChannel);
                Store.AddMany(diagChannel);
            }
        }

        /// <summary>
        /// Makes sure the module has a system status channel, cloning it from the template when
        /// missing. It then sets each known measurement's IsActive from the current settings.
        /// Example: with SD enabled, an inactive SdOn measurement becomes active and is queued,
        /// while an HdOn already false with HD disabled is left out. Only measurements that changed
        /// are saved, in one UpdateMany call.
        /// </summary>
        private void UpdateSystemStatusMeasurements(Module module, SystemRecord systemRecord)
        {
            IList<Record> records = new List<Record>();
            var modbusActive = module.ModbusActive;
            var serialEnabled = systemRecord.SerialEnabled;
            var ip = module.DAQIPActive;
            var sd = systemRecord.IsSDEnabled;
            var hd = systemRecord.IsHDEnabled;
            // Check if SystemStatus channel exists; if not, create it.
            Channel systemStatusChannel = null;
            var channelExists = Store.All(new Channel()).FirstOrDefault(
                ch =>
                    ch.TypeId == Channel.SimulatedDataChannelType &&
                    ch.ModuleId == module.Id && ch.Name.Contains(Channel.SystemStatusChannelNameId));
            if (channelExists.IsNull())
            {
                var allTemplate = All.AllStores[Stores.Templates];
                var existingChannel =
                    allTemplate.RetrieveBranch(new Channel() { Id = Channel.TemplateSystemStatusChannelId }).ToList();
                var system_status = existingChannel.First(c => c.Id == Channel.TemplateSystemStatusChannelId) as Channel;
                system_status.ModuleId = module.Id;
                systemStatusChannel = system_status;
                var sysStatusChannel = ReassignIds(existingChannel);
                Store.AddMany(sysStatusChannel);
            }
            else
            {
                systemStatusChannel = channelExists;
            }
            // Reads the measurements of the found or newly created status channel by its Id.
            var measurements =
                        Store.All(new Measurement()).Where(meas => meas.ChannelId == systemStatusChannel.Id).ToList();
                    if (measurements.IsNotNull())
                    {
                        // Set measurements' IsActive according to the System Status collection criteria
                        foreach (var measurement in measurements)
                        {
                            var updated = true;
                            var originalIsActive = measurement.IsActive;
                        // RackInUse, ANetOn, DiskOK and DummyResourceDetected follow DAQ IP.
                        // ModbusOn is active when either Modbus or serial is enabled. Indexes not
                        // listed here are left alone and never queued.
                        switch (measurement.Index)
                            {
                                case (int) SystemStatusCollectionMeasurementIndex.RackInUse:
                                case (int) SystemStatusCollectionMeasurementIndex.ANetOn:
                                case (int) SystemStatusCollectionMeasurementIndex.DiskOK:
                                case (int) SystemStatusCollectionMeasurementIndex.DummyResourceDetected:
                                    measurement.IsActive = ip;
                                    break;
                                case (int) SystemStatusCollectionMeasurementIndex.SdOn:
                                    measurement.IsActive = sd;
                                    break;
                                case (int) SystemStatusCollectionMeasurementIndex.HdOn:
                                    measurement.IsActive = hd;
                                    break;
                                case (int) SystemStatusCollectionMeasurementIndex.ModbusOn:
                                    measurement.IsActive = modbusActive || serialEnabled;
                                    break;
                                default:
                                    updated = false;
                                    break;
                            }
                            if (updated && originalIsActive != measurement.IsActive)
                            {
                                records.Add(measurement);
                            }
                        }
                    }
            if (records.Count > 0)
            {
                Store.UpdateMany(records);
            }
        }

        /// <summary>
        /// 6.0 acts as a full version threshold in the CMS HD and config password checks, but
        /// BeforeSend compares only its major part. 2.3 is the minimum system revision and 5.0 the
        /// minimum front panel major for virtual channels.
        /// </summary>
        public static readonly Version MinimumSAMFirmwarePasswordsRemovedFromSystemRecord = new Version(6, 0);
        private static readonly Version StatusMeasurementsMinSystemVersion = new Version(2, 3);
        private static readonly Version StatusMeasurementsMinFrontPanelVersion = new Version(5, 0);

        /// <summary>
        /// Checked by CheckRackNameInvalidCharacters against the trimmed rack name. Because the
        /// period is included, a name such as "Rack.1" is flagged.
        /// </summary>
        public static readonly char[] InvalidRackNameCharacterList = new[] { '*', '\'', '?', ';', ':', '{', '}', '[', ']', '|', '/', '\\', '`', '"', '<', '>', '.' };
    }
}
