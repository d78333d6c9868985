/*
 * Describes one module of a device: its type, slot number, hardware, firmware, OS, boot loader and
 * metadata revisions, licence flags and capacity values, stored as a Record that can also be
 * written by data-contract and protobuf-net serializers. Each stored property writes its backing
 * field through the inherited Set helper, passing the property name. Many other properties are
 * computed from the stored ones on every read: the dotted revision strings, the UI number and
 * name, and the revision and module-kind checks. Their setters ignore assignments. Enum values are
 * persisted through int mirror properties. Apply and CanApply hide their stored value for CMS
 * module and display entries unless IncludeFrontPanel is set.
 */
using SubSonic.SqlGeneration.Schema;
using Normevex.Core.Model;
using Normevex.Core.Interfaces;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Normevex.Core.Model.Meta;
using System.Runtime.Serialization;
using Normevex.Core.Extensions;
using System.Linq;
using protobuf_net = ProtoBuf;
using Normevex.Core;
using ProtoBuf;


namespace Normevex.Core.Domain
{
    /// <summary>
    /// This class represents a ModuleInformation 
    /// </summary>
    [DataContract]
    [protobuf_net.ProtoContract]
    [DirectValidation]
    public class ModuleInformation : Record, IChild2, ITyped
    {
        /// <summary>
        /// TypeNameUI compares Number against the literals 1 and 2, which equal these two slot
        /// constants.
        /// </summary>
        public const int PRIMARY_SAM_SLOT_NUMBER = 1;
        public const int SECONDARY_SAM_SLOT_NUMBER = 2;
        /// <summary>
        /// The four ids 101, 102, 201 and 202 mark CMS module and display entries. NumberUI maps
        /// the primary pair to 2 and the secondary pair to 3. Apply and CanApply return false for
        /// all four while IncludeFrontPanel is false.
        /// </summary>
        public const int CMSMODULE_MODULE_INFO_ID_PRIMARY = 101;
        public const int DISPLAY_MODULE_INFO_ID_PRIMARY = 102;
        public const int CMSMODULE_MODULE_INFO_ID_SECONDARY = 201;
        public const int DISPLAY_MODULE_INFO_ID_SECONDARY = 202;
        public const String HardwareMismatchCheckError = "hardwareMismatch";
        /// <summary>
        /// This is the starting value of maximumSupportedWaveformLength when an instance is built
        /// with its field initializers.
        /// </summary>
        public const Int32 LegacyMaxWaveformLength = 2048;

        /// <summary>
        /// Builds a RecordQuery bound to this instance, typed to ModuleInformation, for the Record
        /// base class to use.
        /// </summary>
        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<ModuleInformation>(this);
        }

        /// <summary>
        /// True only when SystemMajorRevision is 3 or more. A revision of exactly 2 is neither
        /// newer nor older, so both this and IsMajorRevisionOlder return false for it.
        /// </summary>
        [SubSonicIgnore]
        [IgnoreDataMember]
        public bool IsNewer
        {
            get
            {
                return SystemMajorRevision > 2;
            }
            set { }
        }

        /// <summary>
        /// True for any SystemMajorRevision below 2, including the default of 0 on a record whose
        /// revision was never set.
        /// </summary>
        [SubSonicIgnore]
        [IgnoreDataMember]
        public bool IsMajorRevisionOlder
        {
            get
            {
               return SystemMajorRevision < 2;
            }
            set { }
        }

        /// <summary>
        /// A monitor is any configurable module whose TypeId is not the SAM type id. An RCM, an
        /// empty slot, a front-panel module or a SAM all give false.
        /// </summary>
        [SubSonicIgnore]
        [IgnoreDataMember]
        public bool IsMonitor
        {
            get
            {
                return TypeId != ConfigurationRetrieve.SAM_TYPE_ID && IsConfigurableModule;
            }
            set { }
        }

        /// <summary>
        /// Excludes three kinds of TypeId: the RCM type id, the empty type id, and any type that
        /// ConfigurationRetrieve.IsFrontPanelModule reports as front panel. Every other TypeId
        /// counts as configurable.
        /// </summary>
        [SubSonicIgnore]
        [IgnoreDataMember]
        public bool IsConfigurableModule
        {
            get
            {
                 return TypeId != ConfigurationRetrieve.RCM_TYPE_ID && TypeId != ConfigurationRetrieve.EMPTY_TYPE_ID && !ConfigurationRetrieve.IsFrontPanelModule(TypeId);
            }
            set { }
        }

        /// <summary>
        /// A new instance starts with a fresh random Guid, not Guid.Empty. Until TypeId is
        /// assigned, the checks above compare that random value.
        /// </summary>
        private Guid typeId = Guid.NewGuid();

        /// <summary>
        /// The ProtoMember numbers identify fields in the protobuf stream. Renumbering a member
        /// stops data written under the old number from being read back into it.
        /// </summary>
        [DataMember]
        [protobuf_net.ProtoMember(1)]
        public Guid TypeId
        {
            get { return typeId; }
            set
            {
                Set(ref typeId, value, "TypeId");
            }
        }

        /// <summary>
        /// Type is not stored. Each read resolves a ModuleType from Metadata.Store through
        /// ResolveFromAttribute, and the Value attribute names TypeId as its source. Assignments
        /// are discarded.
        /// </summary>
        [IgnoreDataMember]
        [protobuf_net.ProtoIgnore]
        [Value(Name = "TypeId")]
        public ModuleType Type
        {
            get { return this.ResolveFromAttribute(() => Type, Metadata.Store, "Type"); }
            set { }
        }

        /// <summary>
        /// The enum itself goes to the data contract and is skipped by protobuf and SubSonic.
        /// ReleaseStatusId carries it as an int under protobuf member 2.
        /// </summary>
        ReleaseStatus releaseStatus;
        [DataMember]
        [SubSonicIgnore]
        [protobuf_net.ProtoIgnore]
        public ReleaseStatus ReleaseStatus
        {
            get { return this.releaseStatus; }
            set { this.Set(ref this.releaseStatus, value, "ReleaseStatus"); }
        }

        /// <summary>
        /// Reads cast the enum to int, and writes go back through the ReleaseStatus setter. An int
        /// with no named enum member is kept as it is, because a C# enum cast does not check the
        /// value.
        /// </summary>
        [IgnoreDataMember]
        [protobuf_net.ProtoMember(2)]
        public int ReleaseStatusId
        {
            get { return (int)ReleaseStatus; }
            set { this.ReleaseStatus = (ReleaseStatus)value; }
        }

        /// <summary>
        /// The firmware, system, hardware, boot loader, personality, metadata and OS fields are
        /// plain integers. The read-only revision strings further down join them.
        /// </summary>
        private int firmwareMajorRevision = 0;

        [DataMember]
        [protobuf_net.ProtoMember(3)]
        public int FirmwareMajorRevision
        {
            get { return firmwareMajorRevision; }
            set
            {
                Set(ref firmwareMajorRevision, value, "FirmwareMajorRevision");
            }
        }

        private int firmwareMinorRevision = 0;

        [DataMember]
        [protobuf_net.ProtoMember(4)]
        public int FirmwareMinorRevision
        {
            get { return firmwareMinorRevision; }
            set
            {
                Set(ref firmwareMinorRevision, value, "FirmwareMinorRevision");
            }
        }

        private int systemMajorRevision = 0;

        [DataMember]
        [protobuf_net.ProtoMember(5)]
        public int SystemMajorRevision
        {
            get { return systemMajorRevision; }
            set
            {
                Set(ref systemMajorRevision, value, "SystemMajorRevision");
            }
        }

        private int systemMinorRevision = 0;

        [DataMember]
        [protobuf_net.ProtoMember(6)]
        public int SystemMinorRevision
        {
            get { return systemMinorRevision; }
            set
            {
                Set(ref systemMinorRevision, value, "SystemMinorRevision");
            }
        }

        private string firmwarePartNumber = String.Empty;

        [DataMember]
        [protobuf_net.ProtoMember(7)]
        public string FirmwarePartNumber
        {
            get { return firmwarePartNumber; }
            set
            {
                Set(ref firmwarePartNumber, value, "FirmwarePartNumber");
            }
        }

        /// <summary>
        /// The setter stores into numberUI, but the getter never reads that field. It derives its
        /// value from Number on every read, so an assigned value is not what a later read returns.
        /// </summary>
        private int numberUI = 0;

        [IgnoreDataMember]
        [protobuf_net.ProtoIgnore]
        public int NumberUI
        {
            // Examples: Number 101 or 102 gives 2, and 201 or 202 gives 3. Any other Number gives
            // Number + 1, so 0 gives 1 and 5 gives 6. The else branch adds to a result that starts
            // at 0 and reads the number field, which is the same value as Number.
            get
            {
                var result = 0;

                if (Number == CMSMODULE_MODULE_INFO_ID_PRIMARY || Number == DISPLAY_MODULE_INFO_ID_PRIMARY)
                {
                    result = 2;
                }
                else if (Number == CMSMODULE_MODULE_INFO_ID_SECONDARY || Number == DISPLAY_MODULE_INFO_ID_SECONDARY)
                {
                    result = 3;
                }
                else
                {
                    result += number + 1;
                }

                return result;
            }
            set
            {
                Set(ref numberUI, value, "NumberUI");
            }
        }

        /// <summary>
        /// As with numberUI, the setter writes this field but the getter builds its text without
        /// reading it.
        /// </summary>
        private string typeNameUI = "";

        [IgnoreDataMember]
        [protobuf_net.ProtoIgnore]
        public string TypeNameUI
        {
            // Returns an empty string when Type does not resolve. Otherwise it returns the
            // translated type name. When Number is 1 or 2 and the untranslated name contains "SAM"
            // (a case-sensitive match), the text of the SAM_MAIN_FIRMWARE key replaces it. Each
            // access to Type re-runs the resolve, so one read may resolve up to three times.
            get
            {
                string result = string.Empty;

                if(Type.IsNotNull())
                {
                    result = Type.Name.Translate();

                    if ((Number == 1 && Type.Name.Contains("SAM")) || (Number == 2 && Type.Name.Contains("SAM")))
                    {
                        result = "SAM_MAIN_FIRMWARE".Translate();
                    }
                }

                return result;
            }
            set
            {
                Set(ref typeNameUI, value, "TypeNameUI");
            }
        }

        /// <summary>
        /// Number is the raw module position. ToString, NumberUI, RelativeId, the Apply gating and
        /// the AvailableModules slot lookup all read it.
        /// </summary>
        private int number = 0;

        [DataMember]
        [protobuf_net.ProtoMember(8)]
        public int Number
        {
            get { return number; }
            set
            {
                Set(ref number, value, "Number");
            }
        }

        private string serialNumber = String.Empty;

        [DataMember]
        [protobuf_net.ProtoMember(10)]
        public string SerialNumber
        {
            get { return serialNumber; }
            set
            {
                Set(ref serialNumber, value, "SerialNumber");
            }
        }

        private int slotCount = 0;

        [DataMember]
        [protobuf_net.ProtoMember(11)]
        public int SlotCount
        {
            get { return slotCount; }
            set
            {
                Set(ref slotCount, value, "SlotCount");
            }
        }

        private int hardwareMajorRevision = 0;

        [DataMember]
        [protobuf_net.ProtoMember(12)]
        public int HardwareMajorRevision
        {
            get { return hardwareMajorRevision; }
            set
            {
                Set(ref hardwareMajorRevision, value, "HardwareMajorRevision");
            }
        }

        private int hardwareMinorRevision = 0;

        [DataMember]
        [protobuf_net.ProtoMember(13)]
        public int HardwareMinorRevision
        {
            get { return hardwareMinorRevision; }
            set
            {
                Set(ref hardwareMinorRevision, value, "HardwareMinorRevision");
            }
        }

        private int firmwareBuildNumber = 0;

        [DataMember]
        [protobuf_net.ProtoMember(14)]
        public int FirmwareBuildNumber
        {
            get { return firmwareBuildNumber; }
            set
            {
                Set(ref firmwareBuildNumber, value, "FirmwareBuildNumber");
            }
        }

        /// <summary>
        /// Like typeId, this starts as a fresh random Guid for each new instance.
        /// </summary>
        private Guid templateId = Guid.NewGuid();

        [DataMember]
        [protobuf_net.ProtoMember(16)]
        public Guid TemplateId
        {
            get { return templateId; }
            set
            {
                Set(ref templateId, value, "TemplateId");
            }
        }

        private ModuleDescriptions moduleDescription;

        [DataMember]
        [SubSonicIgnore]
        [protobuf_net.ProtoIgnore]
        public ModuleDescriptions ModuleDescription
        {
            get { return this.moduleDescription; }
            set { this.Set(ref this.moduleDescription, value, "ModuleDescription"); }
        }

        /// <summary>
        /// This is the int mirror of ModuleDescription, carried under protobuf member 15. It uses
        /// the same casting rules as ReleaseStatusId.
        /// </summary>
        [IgnoreDataMember]
        [protobuf_net.ProtoMember(15)]
        public int ModuleDescriptionId
        {
            get { return (int)ModuleDescription; }
            set { this.ModuleDescription = (ModuleDescriptions)value; }
        }

        private bool bncSupported = false;

        [DataMember]
        [protobuf_net.ProtoMember(17)]
        public bool BNCSupported
        {
            get { return bncSupported; }
            set
            {
                Set(ref bncSupported, value, "BNCSupported");
            }
        }

        private int bootLoaderMajorRevision = 0;

        [DataMember]
        [protobuf_net.ProtoMember(18)]
        public int BootLoaderMajorRevision
        {
            get { return bootLoaderMajorRevision; }
            set
            {
                Set(ref bootLoaderMajorRevision, value, "BootLoaderMajorRevision");
            }
        }

        private int bootLoaderMinorRevision = 0;

        [DataMember]
        [protobuf_net.ProtoMember(19)]
        public int BootLoaderMinorRevision
        {
            get { return bootLoaderMinorRevision; }
            set
            {
                Set(ref bootLoaderMinorRevision, value, "BootLoaderMinorRevision");
            }
        }

        private int bootLoaderBuildNumber = 0;

        [DataMember]
        [protobuf_net.ProtoMember(20)]
        public int BootLoaderBuildNumber
        {
            get { return bootLoaderBuildNumber; }
            set
            {
                Set(ref bootLoaderBuildNumber, value, "BootLoaderBuildNumber");
            }
        }

        private int personalityMajorRevision = 0;

        [DataMember]
        [protobuf_net.ProtoMember(21)]
        public int PersonalityMajorRevision
        {
            get { return personalityMajorRevision; }
            set
            {
                Set(ref personalityMajorRevision, value, "PersonalityMajorRevision");
            }
        }

        private int personalityMinorRevision = 0;

        [DataMember]
        [protobuf_net.ProtoMember(22)]
        public int PersonalityMinorRevision
        {
            get { return personalityMinorRevision; }
            set
            {
                Set(ref personalityMinorRevision, value, "PersonalityMinorRevision");
            }
        }

        private int metadataMajorRevision = 0;

        [DataMember]
        [protobuf_net.ProtoMember(23)]
        public int MetadataMajorRevision
        {
            get { return metadataMajorRevision; }
            set
            {
                Set(ref metadataMajorRevision, value, "MetadataMajorRevision");
            }
        }

        private int metadataMinorRevision = 0;

        [DataMember]
        [protobuf_net.ProtoMember(24)]
        public int MetadataMinorRevision
        {
            get { return metadataMinorRevision; }
            set
            {
                Set(ref metadataMinorRevision, value, "MetadataMinorRevision");
            }
        }

        private int metadataBuildNumber = 0;

        [DataMember]
        [protobuf_net.ProtoMember(25)]
        public int MetadataBuildNumber
        {
            get { return metadataBuildNumber; }
            set
            {
                Set(ref metadataBuildNumber, value, "MetadataBuildNumber");
            }
        }

        private bool comExpressRebootSupported = false;

        [DataMember]
        [protobuf_net.ProtoMember(26)]
        public bool ComExpressRebootSupported
        {
            get { return comExpressRebootSupported; }
            set
            {
                Set(ref comExpressRebootSupported, value, "ComExpressRebootSupported");
            }
        }

        private bool cmsLicense = false;

        [DataMember]
        [protobuf_net.ProtoMember(27)]
        public bool CmsLicense
        {
            get { return cmsLicense; }
            set
            {
                Set(ref cmsLicense, value, "CmsLicense");
            }
        }

        private string partnumber = String.Empty;

        [DataMember]
        [protobuf_net.ProtoMember(28)]
        public string PartNumber
        {
            get { return partnumber; }
            set
            {
                Set(ref partnumber, value, "PartNumber");
            }
        }

        private string revision = String.Empty;

        [DataMember]
        [protobuf_net.ProtoMember(29)]
        public string Revision
        {
            get { return revision; }
            set
            {
                Set(ref revision, value, "Revision");
            }
        }

        private bool serialModbusSupported = false;

        [DataMember]
        [protobuf_net.ProtoMember(30)]
        public bool SerialModbusSupported
        {
            get { return serialModbusSupported; }
            set
            {
                Set(ref serialModbusSupported, value, "SerialModbusSupported");
            }
        }

        /// <summary>
        /// With no initializer, this defaults to Guid.Empty, unlike TypeId and TemplateId.
        /// </summary>
        private Guid capabilityId;

        [DataMember]
        [protobuf_net.ProtoMember(31)]
        public Guid CapabilityId
        {
            get { return capabilityId; }
            set
            {
                Set(ref capabilityId, value, "CapabilityId");
            }
        }

        private int waveformBufferCount = 0;

        [DataMember]
        [protobuf_net.ProtoMember(32)]
        public int WaveformBufferCount
        {
            get { return waveformBufferCount; }
            set
            {
                Set(ref waveformBufferCount, value, "WaveformBufferCount");
            }
        }

        /// <summary>
        /// Defaults to Guid.Empty. The Parent attribute ties it to a Measurement, although
        /// GetParentNode below returns null.
        /// </summary>
        private Guid parentId = Guid.Empty;

        [DataMember]
        [protobuf_net.ProtoMember(33)]
        [Parent(typeof(Measurement))]
        public Guid ParentId
        {
            get { return parentId; }
            set
            {
                Set(ref parentId, value, "ParentId");
            }
        }

        private bool cmsSDLicense = false;

        [DataMember]
        [protobuf_net.ProtoMember(34)]
        public bool CmsSDLicense
        {
            get { return cmsSDLicense; }
            set
            {
                Set(ref cmsSDLicense, value, "CmsSDLicense");
            }
        }

        private int osMajorRevision = 0;

        [DataMember]
        [protobuf_net.ProtoMember(35)]
        public int OSMajorRevision
        {
            get { return osMajorRevision; }
            set
            {
                Set(ref osMajorRevision, value, "OSMajorRevision");
            }
        }

        private int osMinorRevision = 0;

        [DataMember]
        [protobuf_net.ProtoMember(36)]
        public int OSMinorRevision
        {
            get { return osMinorRevision; }
            set
            {
                Set(ref osMinorRevision, value, "OSMinorRevision");
            }
        }

        private int osBuildNumber = 0;

        [DataMember]
        [protobuf_net.ProtoMember(37)]
        public int OSBuildNumber
        {
            get { return osBuildNumber; }
            set
            {
                Set(ref osBuildNumber, value, "OSBuildNumber");
            }
        }

        private bool cmsHDLicense = false;

        [DataMember]
        [protobuf_net.ProtoMember(38)]
        public bool CmsHDLicense
        {
            get { return cmsHDLicense; }
            set
            {
                Set(ref cmsHDLicense, value, "CmsHDLicense");
            }
        }

        private string ifsOrderOptions = String.Empty;

        [DataMember]
        [protobuf_net.ProtoMember(39)]
        public string IFSOrderOptions
        {
            get { return ifsOrderOptions; }
            set
            {
                Set(ref ifsOrderOptions, value, "IFSOrderOptions");
            }
        }

        private int hardDriveSizeGBytes = 0;

        [DataMember]
        [protobuf_net.ProtoMember(40)]
        public int HardDriveSizeGBytes
        {
            get { return hardDriveSizeGBytes; }
            set
            {
                Set(ref hardDriveSizeGBytes, value, "HardDriveSizeGBytes");
            }
        }

        private string modificationNumbers = String.Empty;

        [DataMember]
        [protobuf_net.ProtoMember(41)]
        public string ModificationNumbers
        {
            get { return modificationNumbers; }
            set
            {
                Set(ref modificationNumbers, value, "ModificationNumbers");
            }
        }

        private string salesOrder = String.Empty;

        [DataMember]
        [protobuf_net.ProtoMember(42)]
        public string SalesOrder
        {
            get { return salesOrder; }
            set
            {
                Set(ref salesOrder, value, "SalesOrder");
            }
        }

        private bool remoteConfigLicense = false;

        [DataMember]
        [protobuf_net.ProtoMember(43)]
        public bool RemoteConfigLicense
        {
            get { return remoteConfigLicense; }
            set
            {
                Set(ref remoteConfigLicense, value, "RemoteConfigLicense");
            }
        }

        /// <summary>
        /// Starts at LegacyMaxWaveformLength, which is 2048, so a module that never reports a limit
        /// keeps that value.
        /// </summary>
        private int maximumSupportedWaveformLength = LegacyMaxWaveformLength;

        [DataMember]
        [protobuf_net.ProtoMember(44)]
        public int MaximumSupportedWaveformLength
        {
            get { return maximumSupportedWaveformLength; }
            set
            {
                Set(ref maximumSupportedWaveformLength, value, "MaximumSupportedWaveformLength");
            }
        }

        private bool multistateAlarmingSupported = false;

        [DataMember]
        [protobuf_net.ProtoMember(45)]
        public bool MultistateAlarmingSupported
        {
            get { return multistateAlarmingSupported; }
            set
            {
                Set(ref multistateAlarmingSupported, value, "MultistateAlarmingSupported");
            }
        }

        /// <summary>
        /// The enum is excluded from all three mappings, the reverse of ReleaseStatus. The
        /// persisted form is OperationMode, which appears in the data contract, protobuf member 46
        /// and, since it has no SubSonicIgnore, the record mapping.
        /// </summary>
        private SamOperationMode samOperationMode;

        [IgnoreDataMember]
        [protobuf_net.ProtoIgnore]
        [SubSonicIgnore]
        public SamOperationMode SamOperationMode
        {
            get { return this.samOperationMode; }
            set { this.Set(ref this.samOperationMode, value, "SamOperationMode"); }
        }

        /// <summary>
        /// Reads and writes cast between int and SamOperationMode, so writes pass through the enum
        /// setter.
        /// </summary>
        [DataMember]
        [protobuf_net.ProtoMember(46)]
        public int OperationMode
        {
            get { return (int)this.SamOperationMode; }
            set { this.SamOperationMode = (SamOperationMode)value; }
        }

        /// <summary>
        /// 0x10 is 16, the default capacity on a new instance.
        /// </summary>
        private uint moduleGrouplineCapacity = 0x10;
        [DataMember]
        [protobuf_net.ProtoMember(47)]
        public uint ModuleGrouplineCapacity
        {
            get
            {
                return this.moduleGrouplineCapacity;
            }
            set
            {
                Set(ref this.moduleGrouplineCapacity, value, "ModuleGrouplineCapacity");
            }
        }

        /// <summary>
        /// 0xFFFF sets the low 16 bits, the same count as the default ModuleGrouplineCapacity of
        /// 16.
        /// </summary>
        private uint grouplineMask = 0xFFFF;
        [DataMember]
        [protobuf_net.ProtoMember(48)]
        public uint GrouplineMask
        {
            get
            {
                return grouplineMask;
            }
            set
            {
                Set(ref grouplineMask, value, "GrouplineMask");
            }
        }

        /// <summary>
        /// Format example: major 3, minor 5 and build 42 give "3.05.0042". The padding only widens
        /// values, so a minor of 123 prints as "123". The class is a DataContract and this property
        /// has no DataMember, so the data contract serializer does not include it. The same holds
        /// for the other revision strings.
        /// </summary>
        public string OSRevision
        {
            get
            {
                return String.Format("{0}.{1:00}.{2:0000}", OSMajorRevision, OSMinorRevision, OSBuildNumber);
            }
            set { }
        }

        /// <summary>
        /// Uses the same three-part layout as OSRevision. For example, 2, 1 and 7 give "2.01.0007".
        /// </summary>
        public string FirmwareRevision
        {
            get
            {
                return String.Format("{0}.{1:00}.{2:0000}", FirmwareMajorRevision, FirmwareMinorRevision, FirmwareBuildNumber);
            }
            set { }
        }

        /// <summary>
        /// Uses the same three-part layout, built from the boot loader major, minor and build
        /// fields.
        /// </summary>
        public string BootLoaderRevision
        {
            get
            {
                return String.Format("{0}.{1:00}.{2:0000}", BootLoaderMajorRevision, BootLoaderMinorRevision, BootLoaderBuildNumber);
            }
            set { }
        }

        /// <summary>
        /// Uses the same three-part layout, built from the metadata major, minor and build fields.
        /// </summary>
        public string MetadataRevision
        {
            get
            {
                return String.Format("{0}.{1:00}.{2:0000}", MetadataMajorRevision, MetadataMinorRevision, MetadataBuildNumber);
            }
            set { }
        }

        /// <summary>
        /// There is no build number, so only two parts appear. For example, major 1 and minor 2
        /// give "1.02".
        /// </summary>
        public string HardwareRevision
        {
            get
            {
                return String.Format("{0}.{1:00}", HardwareMajorRevision, HardwareMinorRevision);
            }
            set { }
        }

        /// <summary>
        /// Personality has no build field, so the third part is always the literal ".0000". For
        /// example, 4 and 1 give "4.01.0000".
        /// </summary>
        public string PersonalityRevision
        {
            get
            {
                return String.Format("{0}.{1:00}.0000", PersonalityMajorRevision, PersonalityMinorRevision);
            }
            set { }
        }

        /// <summary>
        /// The setter always stores the value, but reads can hide it. What a read returns depends
        /// on includeFrontPanel and Number as well as this field.
        /// </summary>
        private bool apply = false;
        [DataMember]
        public bool Apply
        {
            get
            {
                // Example: Number 101, apply true and includeFrontPanel false read as false.
                // Setting IncludeFrontPanel to true then reads as true without apply being written
                // again. Because Apply is a DataMember, serialization sees the gated value, not
                // the field.
                if (!includeFrontPanel)
                {
                    if (Number == CMSMODULE_MODULE_INFO_ID_PRIMARY ||
                        Number == DISPLAY_MODULE_INFO_ID_PRIMARY ||
                        Number == CMSMODULE_MODULE_INFO_ID_SECONDARY ||
                        Number == DISPLAY_MODULE_INFO_ID_SECONDARY)
                    {
                        // cmsmodules and displays are not uploaded with configuration
                        return false;
                    }
                }

                return apply;
            }
            set
            {
                Set(ref apply, value, "Apply");
            }
        }

        /// <summary>
        /// CanApply uses the same gating rule as Apply, but it is excluded from every serializer
        /// and from the record mapping.
        /// </summary>
        private bool canApply = false;
        [SubSonicIgnore]
        [IgnoreDataMember]
        [protobuf_net.ProtoIgnore]
        public bool CanApply
        {
            get
            {
                // When includeFrontPanel is false, the four CMS module and display ids read as
                // false whatever value was stored.
                if (!includeFrontPanel)
                {
                    if (Number == CMSMODULE_MODULE_INFO_ID_PRIMARY ||
                        Number == DISPLAY_MODULE_INFO_ID_PRIMARY ||
                        Number == CMSMODULE_MODULE_INFO_ID_SECONDARY ||
                        Number == DISPLAY_MODULE_INFO_ID_SECONDARY)
                    {
                        // cmsmodules and displays are not uploaded with configuration
                        return false;
                    }
                }

                return canApply;
            }
            set
            {
                Set(ref canApply, value, "CanApply");
            }
        }

        /// <summary>
        /// The Apply and CanApply getters read this field directly, so changing it changes what
        /// they return for the four front-panel ids.
        /// </summary>
        private bool includeFrontPanel = false;
        [SubSonicIgnore]
        [IgnoreDataMember]
        [protobuf_net.ProtoIgnore]
        public bool IncludeFrontPanel
        {
            get
            {
                return includeFrontPanel;
            }
            set
            {
                Set(ref includeFrontPanel, value, "IncludeFrontPanel");
            }
        }

        /// <summary>
        /// DisplayRevision has no DataMember, so under the class's DataContract it is not written
        /// by the data contract serializer. The same holds for AvailableRevision,
        /// AvailableMetadataRevision, EnabledLicenseOptions and UpdateNeeded.
        /// </summary>
        private String displayRevision = String.Empty;
        [SubSonicIgnore]
        [protobuf_net.ProtoIgnore]
        public String DisplayRevision
        {
            get
            {
                return displayRevision;
            }
            set
            {
                Set(ref displayRevision, value, "DisplayRevision");
            }
        }

        private String availableRevision = String.Empty;
        [SubSonicIgnore]
        [protobuf_net.ProtoIgnore]
        public String AvailableRevision
        {
            get
            {
                return availableRevision;
            }
            set
            {
                Set(ref availableRevision, value, "AvailableRevision");
            }
        }

        private String availableMetadataRevision = String.Empty;
        [SubSonicIgnore]
        [protobuf_net.ProtoIgnore]
        public String AvailableMetadataRevision
        {
            get
            {
                return availableMetadataRevision;
            }
            set
            {
                Set(ref availableMetadataRevision, value, "AvailableMetadataRevision");
            }
        }

        private String enabledLicenseOptions = String.Empty;
        [SubSonicIgnore]
        [protobuf_net.ProtoIgnore]
        public String EnabledLicenseOptions
        {
            get
            {
                return enabledLicenseOptions;
            }
            set
            {
                Set(ref enabledLicenseOptions, value, "EnabledLicenseOptions");
            }
        }

        /// <summary>
        /// UpdateNeeded is excluded from SubSonic and protobuf. It is held only on the in-memory
        /// instance.
        /// </summary>
        bool updateNeeded = false;

        [SubSonicIgnore]
        [protobuf_net.ProtoIgnore]
        public bool UpdateNeeded
        {
            get { return this.updateNeeded; }
            set { this.Set(ref this.updateNeeded, value, "UpdateNeeded"); }
        }

        /// <summary>
        /// This cache is null until the first read of AvailableModules with UseActiveRecord true.
        /// After that it is kept as it is.
        /// </summary>
        List<Record> availableModules;

        [IgnoreDataMember]
        [SubSonicIgnore]
        [protobuf_net.ProtoIgnore]
        public IEnumerable<Record> AvailableModules
        {
            get
            {
                // With UseActiveRecord false, each read returns a new empty list and leaves the
                // cache untouched. A list cached earlier is therefore hidden, not cleared.
                if(UseActiveRecord)
                {
                    availableModules.IsNull().If(() =>
                    {
                        // A temporary Module with UseActiveRecord set is placed at this record's
                        // slot number, and its AvailableModuleTemplates are cast to Record and
                        // copied into a list. The list is built once. A later change to Number
                        // does not rebuild it.
                        var module = new Module { UseActiveRecord = true, SlotNumber = number };

                        availableModules = module.AvailableModuleTemplates.Cast<Record>().ToList();
                    });
                }
                else
                {
                    return new List<Record>();
                }

                return availableModules;
            }
            set
            {
                // Nothing here to allow serializers to serialize the property.
            }
        }

        /// <summary>
        /// Returns the raw Number, not NumberUI. For example, Number 101 gives "101", while
        /// NumberUI gives 2.
        /// </summary>
        public override string ToString()
        {
            return Number.ToString();
        }

        /// <summary>
        /// Called to get this classes parent in the navigation tree
        /// </summary>
        public override INavigable GetParentNode()
        {
           // Always returns null, so navigation treats this record as having no parent node,
           // whatever ParentId holds.
           return null;
        }

        [IgnoreDataMember]
        [SubSonicIgnore]
        public object RelativeId
        {
            // Number + 1 returned as a boxed int. Unlike NumberUI, it has no special cases, so
            // Number 101 gives 102.
            get
            {
                return Number + 1;
            }
            set { }
        }
    }
}
