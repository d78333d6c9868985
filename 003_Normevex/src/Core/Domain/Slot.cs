/*
 * Presents one rack slot to the display layer as a set of bindable status values. Nearly every
 * status is computed on read from up to four Data sources (slot, adapter overall, rack-to-adapter,
 * HD) together with SlotModule and SystemConfig. Each Data setter registers RedirectNotification
 * pairs so that a change on the source's Status, StatusTwo or Value property is forwarded under
 * this object's property names. Several getters refresh backing fields through their own setters
 * as a side effect. The slot also owns dictionaries of channels, relays and relay displays, and it
 * supplies a custom query that yields no Slot rows.
 */
namespace Normevex.Core.Domain
{
    using System;
    using System.Collections.Generic;
    using System.Windows;

    using Normevex.Core.Client;
    using Normevex.Core.Client.Display;
    using Normevex.Core.Domain.DataRecords;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;

    using ProtoBuf;
    using System.Runtime.Serialization;
    using SubSonic.SqlGeneration.Schema;

    [ProtoContract]
    public class Slot : Record
    {
        /// <summary>
        /// Keys looked up through StringTable.Get by DetermineSDCardStatusAndText; the text shown
        /// is whatever the table returns for each key.
        /// </summary>
        private const string SDStatusOK = "SDStatusOK";
        private const string SDStatusFull = "SDStatusFull";
        private const string SDStatusBusy = "SDStatusBusy";
        private const string SDStatusNoCard = "SDStatusNoCard";
        private const string SDStatusFail = "SDStatusFail";
        private const string SDStatusLocked = "SDStatusLocked";
        private const string SDStatusNoModule = "SDStatusNoModule";

        /// <summary>
        /// Default keys used when the relevant Data object is null, which leaves the SD or HD state
        /// indeterminate.
        /// </summary>
        private const string SDUnknown = "SDUnknown";
        private const string HDUnknown = "HDUnknown";

        /// <summary>
        /// Status sources that bind the slot to live data; all are excluded from serialization and
        /// can be null, and every getter that reads them checks for null first.
        /// </summary>
        private Data slotData;
        private Data adapterOverallStatusData;
        private Data rackToAdapterStatusData;
        private Data hdStatusData;

        /// <summary>
        /// Backing fields. The power flags are overwritten by their getters on every read, and the
        /// SD and HD fields are refreshed whenever their status getters run.
        /// </summary>
        private bool isPowerOne;
        private bool isPowerTwo;
        private bool isSDCardOKFullBusy;
        private float rackBacklogValue;
        private bool isHdEnabled;
        private string sdStatusText = string.Empty;
        private string hdStatusText = string.Empty;

        private Visibility adapterOverallVisibility = Visibility.Collapsed;

        /// <summary>
        /// TagName is serialized through this private field as protobuf member 1.
        /// </summary>
        [DataMember]
        [ProtoMember(1)]
        private string tagName = string.Empty;

        [IgnoreDataMember]
        [ProtoIgnore]
        private string slotName = string.Empty;

        #region Constructors

        /// <summary>
        /// Creates empty dictionaries so ShowRelays and ShowChannels can read Count without a null
        /// check, unless a caller later assigns null.
        /// </summary>
        public Slot()
        {
            this.Channels = new Dictionary<Guid, Channel>();
            this.RelayDisplays = new Dictionary<Guid, RelayDisplay>();
            this.Relays = new Dictionary<Guid, Relay>();
        }

        #endregion

        #region Data
        /// <summary>
        /// Registers the forwarding only when the new value is not null; the old source is not
        /// unregistered here. StatusTwo changes fan out to the flag properties below, and Value
        /// changes fan out to RackBacklogValue.
        /// </summary>
        [IgnoreDataMember]
        [SubSonicIgnore]
        public Data SlotData
        {
            get { return this.slotData; }
            set
             {
                this.slotData = value;
                if (this.slotData.IsNotNull())
                {
                    RedirectNotification(this.slotData, "StatusTwo", "IsTripMultiplied");
                    RedirectNotification(this.slotData, "StatusTwo", "IsInhibited");
                    RedirectNotification(this.slotData, "StatusTwo", "IsSAInhibited");
                    RedirectNotification(this.slotData, "StatusTwo", "IsOK");
                    RedirectNotification(this.slotData, "StatusTwo", "IsPowerOne");
                    RedirectNotification(this.slotData, "StatusTwo", "IsPowerTwo");
                    RedirectNotification(this.slotData, "StatusTwo", "IsModbusCommsOK");
                    RedirectNotification(this.slotData, "StatusTwo", "IsNtpStatusOK");
                    RedirectNotification(this.slotData, "StatusTwo", "IsSDCardOKFullBusy");
                    RedirectNotification(this.slotData, "StatusTwo", "SDCardStatusText");
                    RedirectNotification(this.slotData, "Value", "RackBacklogValue");
                }
            }
        }

        /// <summary>
        /// Adapter and rack-to-adapter data register the same five target names, because
        /// DetermineCMSStatus and the adapter-good properties read both sources.
        /// </summary>
        [IgnoreDataMember]
        [SubSonicIgnore]
        public Data AdapterOverallStatusData
        {
            get { return this.adapterOverallStatusData; }
            set
            {
                this.adapterOverallStatusData = value;
                if (this.adapterOverallStatusData.IsNotNull())
                {
                    RedirectNotification(this.adapterOverallStatusData, "Status", "IsCmsOKBusyFault");
                    RedirectNotification(this.adapterOverallStatusData, "Status", "IsCmsEnabled");
                    RedirectNotification(this.adapterOverallStatusData, "Status", "RackToAdapterStatusGood");
                    RedirectNotification(this.adapterOverallStatusData, "Status", "AdapterOverallStatusGood");
                    RedirectNotification(this.adapterOverallStatusData, "Status", "AdapterOverallVisibility");
                }
            }
        }

        /// <summary>
        /// Same target list as AdapterOverallStatusData, so a change on either source refreshes the
        /// combined CMS and adapter properties.
        /// </summary>
        [IgnoreDataMember]
        [SubSonicIgnore]
        public Data RackToAdapterStatusData 
        {
            get
            {
                return this.rackToAdapterStatusData;
            }

            set
            {
                this.rackToAdapterStatusData = value;
                if (this.rackToAdapterStatusData.IsNotNull())
                {
                    RedirectNotification(this.rackToAdapterStatusData, "Status", "IsCmsOKBusyFault");
                    RedirectNotification(this.rackToAdapterStatusData, "Status", "IsCmsEnabled");
                    RedirectNotification(this.rackToAdapterStatusData, "Status", "RackToAdapterStatusGood");
                    RedirectNotification(this.rackToAdapterStatusData, "Status", "AdapterOverallStatusGood");
                    RedirectNotification(this.rackToAdapterStatusData, "Status", "AdapterOverallVisibility");
                }
            }
        }

        /// <summary>
        /// Forwards Status changes to the two HD properties that read this source.
        /// </summary>
        [IgnoreDataMember]
        [SubSonicIgnore]
        public Data HdStatusData
        {
            get
            {
                return this.hdStatusData;
            }

            set
            {
                this.hdStatusData = value;
                if (this.hdStatusData.IsNotNull())
                {
                    RedirectNotification(this.hdStatusData, "Status", "IsHdOKFullFault");
                    RedirectNotification(this.hdStatusData, "Status", "IsHdEnabled");
                }
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        public bool IsTripMultiplied
        {
            // Reads as true when no slot data is present, otherwise it tests bit 0 of StatusTwo;
            // the setter discards its value.
            get { return this.slotData.IsNull() || (this.slotData.StatusTwo & 1u) != 0; }
            set
            {
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        public bool IsModbusCommsOK
        {
            // False without slot data; otherwise true when bit 3 (mask 8) of StatusTwo is clear,
            // so a set bit means comms are not OK.
            get
            {
                bool isSet = false;
                if (this.slotData.IsNotNull())
                {
                    isSet = (this.slotData.StatusTwo & 8u) == 0;
                }

                return isSet;
            }

            set
            {
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        public bool IsModbusEnabled
        {
            get
            {
                // The module's ModbusActive takes precedence; SystemConfig.SerialEnabled is
                // consulted only when that is false and a config exists.
                bool isSet = SlotModule.ModbusActive;
                if (!isSet && SystemConfig.IsNotNull())
                {
                    isSet = SystemConfig.SerialEnabled;
                }

                return isSet;
            }

            set
            {
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        public bool IsOK
        {
            get
            {
                // Requires slot data and a clear bit 4 (mask 16); a missing source counts as not
                // OK.
                return this.slotData.IsNotNull() && (this.slotData.StatusTwo & 16) == 0; // bit 4
            }

            set
            {
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        public bool IsSAInhibited
        {
            // Like IsTripMultiplied, a missing source reads as inhibited.
            get { return this.slotData.IsNull() || this.slotData.StatusTwo.HasFlag(DataStatusTwo.SpecialAlarmInhibitContact); }
            set
            {
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        public bool IsInhibited
        {
            // True with no slot data or with bit 2 (mask 4) set.
            get { return this.slotData.IsNull() || (this.slotData.StatusTwo & 4u) != 0; }
            set
            {
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        public bool IsNtpStatusOK
        {
            get
            {
                bool isSet = false;

                if (this.slotData.IsNotNull())
                {
                    // Bit 16 clear means OK; for example, StatusTwo 0x00010000 gives false and 0
                    // gives true.
                    isSet = (this.slotData.StatusTwo & 0x00010000u) == 0;
                }

                return isSet;
            }

            set
            {
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        public bool IsNtpStatusVisible
        {
            get
            {
                bool isSet = false;
                if (this.SystemConfig.IsNotNull())
                {
                    // Comes only from SystemConfig and is false when the config is null.
                    isSet = this.SystemConfig.IsNtpStatusVisible;
                }

                return isSet;
            }

            set
            {
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        public bool IsPowerOne
        {
            get
            {
                // Recomputed from bit 5 (mask 32) on each read, so a value written through the
                // setter is replaced the next time the property is read.
                this.isPowerOne = this.slotData.IsNotNull() && (this.slotData.StatusTwo & 32u) == 32u;
                return this.isPowerOne;
            }

            set
            {
                this.isPowerOne = value;
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        public bool IsPowerTwo
        {
            get
            {
                // Recomputed from bit 6 (mask 64) on each read, in the same way as IsPowerOne.
                this.isPowerTwo = this.slotData.IsNotNull() && (this.slotData.StatusTwo & 64u) == 64u;
                return this.isPowerTwo;
            }

            set
            {
                this.isPowerTwo = value;
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        public bool IsSDCardLicensed
        {
            get
            {
                bool isSet = false;

                // Needs the module to be CMS-licensed in DisplayRoot and a non-null SystemConfig
                // before IsSDEnabled is consulted.
                if (DisplayRoot.IsModuleInfoCmsLicensed(this.SlotModule.Id) && SystemConfig.IsNotNull())
                {
                     isSet = this.SystemConfig.IsSDEnabled;
                }

                return isSet;
            }

            set
            {
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        public bool IsCMSSDFeatureVisible
        {
            get
            {
                // The three CMS feature flags show only for the slot whose SlotNumberUI is 2.
                return this.SlotModule.SlotNumberUI == 2 && this.IsSDCardLicensed;
            }

            set
            {
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        public bool IsCMSHDFeatureVisible
        {
            get
            {
                return this.SlotModule.SlotNumberUI == 2 && this.IsHdEnabled;
            }

            set
            {
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        public bool IsCMSFeatureVisible
        {
            get
            {
                return this.SlotModule.SlotNumberUI == 2 && this.IsCmsEnabled;
            }

            set
            {
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        public bool IsHDLicensed 
        {
            get
            {
                bool isSet = false;

                if (SystemConfig.IsNotNull())
                {
                    isSet = this.SystemConfig.IsHDEnabled;
                }

                return isSet;
            }

            set
            {
            }
        }
        
        [SubSonicIgnore]
        [IgnoreDataMember]
        public bool IsSDCardOKFullBusy
        {
            get
            {
                // Each read reruns the SD decode, which writes the result back through the setter
                // before the field is returned.
                this.DetermineSDCardStatusAndText();

                return this.isSDCardOKFullBusy;
            }

            set
            {
                this.Set(ref this.isSDCardOKFullBusy, value, "IsSDCardOKFullBusy");
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        public string SDStatusText
        {
            get
            {
                // Reading the text also reruns the decode, so both SD properties stay consistent
                // with the current StatusTwo.
                this.DetermineSDCardStatusAndText();

                return this.sdStatusText;
            }

            set
            {
                this.Set(ref this.sdStatusText, value, "SDStatusText");
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        public string HDStatusText
        {
            get
            {
                // Decodes the HD status only to refresh hdStatusText; the returned flag is ignored
                // here.
                this.DetermineHdStatusAndText();

                return this.hdStatusText;
            }

            set
            {
                this.Set(ref this.hdStatusText, value, "HDStatusText");
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        public float RackBacklogValue
        {
            get
            {
                // Read straight from the slot data's Value, falling back to 0 without data; the
                // setter writes a field the getter does not use.
                float returnValue = 0;
                if (this.slotData.IsNotNull())
                {
                    returnValue = this.slotData.Value;
                }
                return returnValue;
            }

            set
            {
                this.Set(ref this.rackBacklogValue, value, "RackBacklogValue");
            }
        }

        /// <summary>
        /// Tests the StatusTwo bits in priority order, so the first match wins: no module
        /// (0x00400000), no card (0x00020000 clear), fail or locked (0x000C0000), busy, full, then
        /// OK. Example: 0x00220000 has card present, no fail bits, busy clear and full set, so the
        /// text comes from SDStatusFull and the flag is true. Only busy, full and OK set the flag
        /// to true.
        /// </summary>
        private void DetermineSDCardStatusAndText()
        {
            bool isSet = false;
            string sdCardStatusText = StringTable.Get(SDUnknown);  // indeterminate

            if (this.slotData != null)
            {
                uint statusTwoValue = this.slotData.StatusTwo;
                if ((statusTwoValue & 0x00400000) > 0)
                {
                    sdCardStatusText = StringTable.Get(SDStatusNoModule);
                    isSet = false;
                }
                else if ((statusTwoValue & 0x00020000) == 0)
                {
                    sdCardStatusText = StringTable.Get(SDStatusNoCard);
                    isSet = false;
                }
                else if ((statusTwoValue & 0x000C0000) > 0)
                {
                    sdCardStatusText = StringTable.Get(SDStatusFail);
                    isSet = false;
                    // Within the fail group, bit 0x00040000 refines the text to the locked key
                    // while the flag stays false.
                    if ((statusTwoValue & 0x00040000) > 0)
                    {
                        sdCardStatusText = StringTable.Get(SDStatusLocked);
                    }
                }
                else if ((statusTwoValue & 0x00100000) > 0)
                {
                    sdCardStatusText = StringTable.Get(SDStatusBusy);
                    isSet = true;
                }
                else if ((statusTwoValue & 0x00200000) > 0)
                {
                    sdCardStatusText = StringTable.Get(SDStatusFull);
                    isSet = true;
                }
                else
                {
                    sdCardStatusText = StringTable.Get(SDStatusOK);
                    isSet = true;
                }
            }

            // Results go through the setters, so a caller reading either SD property writes both
            // fields.
            this.IsSDCardOKFullBusy = isSet;
            this.SDStatusText = sdCardStatusText;
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        public bool IsCmsOKBusyFault
        {
            get
            {
                // Recomputed on every read from SystemConfig and both adapter sources; the setter
                // discards its value.
                return DetermineCMSStatus();
            }

            set
            {
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        public bool AdapterOverallStatusGood
        {
            get
            {
                // A rack-to-adapter link fault short-circuits to false; only when that link is
                // fine does the adapter's own link fault decide.
                if (!RackToAdapterStatusGood)
                {
                    return false;
                }

                return AdapterOverallStatus();
            }

            set
            {
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        public bool RackToAdapterStatusGood
        {
            get
            {
                return RackToAdapterStatus();
            }

            set
            {
            }
        }

        /// <summary>
        /// A missing adapter source counts as good; only the DataLinkFault flag in Status makes
        /// this false.
        /// </summary>
        private bool AdapterOverallStatus()
        {
            bool returnValue = true;
            if (this.AdapterOverallStatusData.IsNotNull())
            {
                if (this.AdapterOverallStatusData.Status.HasFlag(DataStatus.DataLinkFault))
                {
                    returnValue = false;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Same rule as AdapterOverallStatus, applied to the rack-to-adapter source.
        /// </summary>
        private bool RackToAdapterStatus()
        {
            bool returnValue = true;
            if (this.RackToAdapterStatusData.IsNotNull())
            {
                if (this.RackToAdapterStatusData.Status.HasFlag(DataStatus.DataLinkFault))
                {
                    returnValue = false;
                }
            }

            return returnValue;
        }

        public Visibility AdapterOverallVisibility
        {
            get
            {
                // Visible only when a SystemConfig exists and CollectDiagnostics is true; the
                // setter's field does not feed this getter.
                var returnValue = Visibility.Visible;
                if (this.SystemConfig.IsNull() || this.SystemConfig.CollectDiagnostics == false)
                {
                    returnValue = Visibility.Collapsed;
                }

                return returnValue;
            }

            set
            {
                this.adapterOverallVisibility = value;
            }
        }

        /// <summary>
        /// Net result: false when the rack-to-adapter status has DataLinkFault, false when
        /// diagnostics are collected and either status has it, and true otherwise. Example:
        /// diagnostics off, adapter link faulted and rack link clear falls through to true. A
        /// missing source is treated as status 0, with no flags set.
        /// </summary>
        private bool DetermineCMSStatus()
        {
            bool isCmsOKBusyFaultValue = this.SystemConfig.IsNotNull() && this.SystemConfig.CollectDiagnostics == true;

            uint adapterOverallStatus = 0;
            if (this.AdapterOverallStatusData.IsNotNull())
            {
                adapterOverallStatus = this.AdapterOverallStatusData.Status;
            }

            uint rackToAdapterStatus = 0;
            if (this.RackToAdapterStatusData.IsNotNull())
            {
                rackToAdapterStatus = this.RackToAdapterStatusData.Status;
            }

            // The Overrange branch and the final else both yield true, so Overrange does not
            // change the outcome.
            if (!isCmsOKBusyFaultValue && rackToAdapterStatus.HasFlag(DataStatus.DataLinkFault))
            {
                isCmsOKBusyFaultValue = false;
            }
            else
            {
                if (isCmsOKBusyFaultValue && (adapterOverallStatus.HasFlag(DataStatus.DataLinkFault) ||
                                              rackToAdapterStatus.HasFlag(DataStatus.DataLinkFault)))
                {
                    isCmsOKBusyFaultValue = false;
                }
                else if (adapterOverallStatus.HasFlag(DataStatus.Overrange) || rackToAdapterStatus.HasFlag(DataStatus.Overrange))
                {
                    isCmsOKBusyFaultValue = true;
                }
                else
                {
                    isCmsOKBusyFaultValue = true;
                }
            }

            return isCmsOKBusyFaultValue;
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        public bool IsHdOKFullFault
        {
            get
            {
                // Also refreshes HDStatusText as a side effect of every read.
                return DetermineHdStatusAndText();
            }

            set
            {

            }
        }

        /// <summary>
        /// Fault bit 0x00010000 is checked before full bit 0x00040000; the flag is false for fault
        /// or missing data and true for full or OK. The literal HD keys go straight to
        /// StringTable.Get.
        /// </summary>
        private bool DetermineHdStatusAndText()
        {
            bool isHdOKFullFaultValue = false;
            string hdStatus = StringTable.Get(HDUnknown); // indeterminate

            if (this.HdStatusData != null)
            {
                uint hdStatusValue = this.HdStatusData.Status;
                if ((hdStatusValue & 0x00010000) > 0)
                {
                    isHdOKFullFaultValue = false;
                    hdStatus = StringTable.Get("HdStatusFault");
                }
                else if ((hdStatusValue & 0x00040000) > 0)
                {
                    isHdOKFullFaultValue = true;
                    hdStatus = StringTable.Get("HdStatusFull");
                }
                else
                {
                    isHdOKFullFaultValue = true;
                    hdStatus = StringTable.Get("HdStatus");
                }
            }

            // Writes through the HDStatusText setter, so reading IsHdOKFullFault also updates the
            // text.
            this.HDStatusText = hdStatus;
            return isHdOKFullFaultValue;
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        public bool IsCmsEnabled
        {
            get
            {
                bool isSet = false;
                // True only when the module exists, is CMS-licensed and reports DAQIPActive.
                if (this.SlotModule.IsNotNull() && DisplayRoot.IsModuleInfoCmsLicensed(this.SlotModule.Id))
                {
                    isSet = this.SlotModule.DAQIPActive;
                }

                return isSet;
            }

            set
            {

            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        public bool IsHdEnabled
        {
            get
            {
                // The stored field is the fallback; when the module is CMS-licensed and a config
                // exists, SystemConfig.IsHDEnabled overrides it.
                bool isSet = isHdEnabled;

                if (DisplayRoot.IsModuleInfoCmsLicensed(this.SlotModule.Id) && SystemConfig.IsNotNull())
                {
                    isSet = this.SystemConfig.IsHDEnabled;
                }

                return isSet;
            }

            set
            {
                this.Set(ref this.isHdEnabled, value, "IsHdEnabled");
            }
        }
        #endregion

        /// <summary>
        /// Keyed by Guid; ShowRelays and ShowChannels read the counts of these dictionaries.
        /// </summary>
        [DataMember]
        [SubSonicIgnore]
        public Dictionary<Guid, RelayDisplay> RelayDisplays { get; set; }

        [DataMember]
        [SubSonicIgnore]
        public Dictionary<Guid, Relay> Relays { get; set; }

        [DataMember]
        [SubSonicIgnore]
        public Dictionary<Guid, Channel> Channels { get; set; }

        /// <summary>
        /// Plain flag with no serialization attribute and no change notification.
        /// </summary>
        public bool HasEnabledChannels { get; set; }

        [DataMember]
        [SubSonicIgnore]
        public Module SlotModule { get; set; }

        [DataMember]
        [SubSonicIgnore]
        public SystemRecord SystemConfig { get; set; }

        #region Accessors

        public string TagName
        {
            get
            {
                return this.tagName;
            }

            set
            {
                this.Set(ref this.tagName, value, "TagName");
            }
        }

        public string SlotName
        {
            get
            {
                // Recomputed from SlotModule on each read. When the display name matches the
                // translated "Empty" and SlotNumber is 0, the untranslated literal "NotConfigured"
                // is returned instead.
                this.slotName = this.SlotModule.DisplayName;
                if (this.slotName.Equals("Empty".Translate()) && this.SlotModule.SlotNumber == 0)
                {
                    this.slotName = "NotConfigured";
                }

                return this.slotName;
            }

            set
            {
                // do nothing
            }
        }

        public bool IsConfigured
        {
            get
            {
                // Depends on the exact literal set by SlotName, so any change to that literal must
                // be made in both places.
                if (this.SlotName.Equals("NotConfigured"))
                {
                    return false;
                }

                return true;
            }

            set
            {

            }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public bool ShowRelays
        {
            get
            {
                // Recomputed from the current dictionaries on each read and not serialized.
                return this.Relays.Count > 0;
            }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public bool ShowChannels
        {
            get
            {
                return this.Channels.Count > 0;
            }
        }

        #endregion

        #region SubSonic

        protected override IQueryableRecord GetQuery()
        {
            // The lookup function All and the projection each return an empty list, so queries
            // through this object yield no Slot or Record rows.
            return new CustomRecordQuery<Slot>(
                   this,
                   All,
                   arv => new List<Record>());
        }

        /// <summary>
        /// Ignores the repository it receives.
        /// </summary>
        private IEnumerable<Slot> All(SubSonic.Repository.IRepository repo)
        {
            return new List<Slot>();
        }

        #endregion
    }
}
