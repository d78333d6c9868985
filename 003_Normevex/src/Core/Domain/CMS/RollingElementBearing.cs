/*
 * Holds the settings of one rolling element bearing: its name, the channel and module it belongs
 * to, four defect frequencies, its manufacturer and type, and an asset path. Each stored property
 * is written through the base Set with its own name. Setting AssetDBId looks the Id up in a lazily
 * built list of bearing types from the asset database store and copies that entry's frequencies,
 * manufacturer and type onto this bearing. The two Available properties feed selection lists and
 * are excluded from protobuf, data contract and SubSonic mapping. A static helper builds the
 * bearing's asset path from a parent path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Extensions;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;
using System.Windows;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Client;
using System.ComponentModel;
namespace Normevex.Core.Domain.CMS
{
    /// <summary>
    /// Data model for a rolling element bearing.
    /// </summary>
 [ProtoContract]
    public class RollingElementBearing : Record, INamed, IDescribed
    {
        public const string HardwareChannelNotAssignedError = "HardwareChannelNotAssignedError";
        public const string AssignedHardwareChannelPTError = "AssignedHardwareChannelPTError";
        public const string DuplicateAssetPathNameError = "DuplicateAssetPathNameError";

        private string name = "";
        /// <summary>
        /// Tags 1 to 16 fix each field's position in the protobuf encoding, so renumbering or
        /// reusing one would misread bearings already serialized.
        /// </summary>
        [ProtoMember(1)]
        [DataMember]
        public string Name
        {
            get { return name; }
            set { Set(ref name, value, "Name"); }
        }

        private Guid adapted_channel_id = Guid.Empty;
        [ProtoMember(2)]
        [DataMember]
        public Guid AdaptedChannelId
        {
            get { return adapted_channel_id; }
            set { Set(ref adapted_channel_id, value, "AdaptedChannelId"); }
        }
        private Guid hardware_source_channel = Guid.Empty;
        [DataMember]
        [ProtoMember(3)]
        public Guid HardwareChannelId
        {
            get { return hardware_source_channel; }
            set { Set(ref hardware_source_channel, value, "HardwareChannelId"); }
        }
        /// <summary>
        /// This and the next three frequencies are overwritten whenever AssetDBId is set to an Id
        /// that matches a bearing type, so values entered before that assignment are replaced.
        /// </summary>
        private float outerRaceBallPassFrequency;
        [DataMember]
        [ProtoMember(4)]
        public float OuterRaceBallPassFrequency
        {
            get { return outerRaceBallPassFrequency; }
            set { Set(ref outerRaceBallPassFrequency, value, "OuterRaceBallPassFrequency"); }
        }
        private float innerRaceBallPassFrequency;
        [DataMember]
        [ProtoMember(5)]
        public float InnerRaceBallPassFrequency
        {
            get { return innerRaceBallPassFrequency; }
            set { Set(ref innerRaceBallPassFrequency, value, "InnerRaceBallPassFrequency"); }
        }
        private float ballSpinFrequency;
        [DataMember]
        [ProtoMember(6)]
        public float BallSpinFrequency
        {
            get { return ballSpinFrequency; }
            set { Set(ref ballSpinFrequency, value, "BallSpinFrequency"); }
        }

        /// <summary>
        /// Computed on each read from the stored ball spin frequency, for example 3.5 gives 7. It
        /// has no ProtoMember tag and no backing field, so it is never stored.
        /// </summary>
        public float TwiceBallSpinFrequency
        {
            get { return ballSpinFrequency * 2; }
            set { ;}
        }

        private float cageFrequency;
        [DataMember]
        [ProtoMember(7)]
        public float CageFrequency
        {
            get { return cageFrequency; }
            set { Set(ref cageFrequency, value, "CageFrequency"); }
        }
        //template this is based on
        private Guid templateId = Guid.Empty;
        [DataMember]
        [ProtoMember(8)]
        public Guid TemplateId
        {
            get { return templateId; }
            set { Set(ref templateId, value, "TemplateId"); }
        }
        private Guid moduleId = Guid.Empty;
        [DataMember]
        [ProtoMember(9)]
        public Guid ModuleId
        {
            get { return moduleId; }
            set { Set(ref moduleId, value, "ModuleId"); }
        }
        private Guid channelTypeId = Guid.Empty;
        [DataMember]
        [ReadOnly(true)]//can't change after created...
        [ProtoMember(10)]
        public Guid ChannelTypeId
        {
            get { return channelTypeId; }
            set { Set(ref channelTypeId, value, "ChannelTypeId"); }
        }
        private Guid assetDBId = Guid.Empty;
        [DataMember]
        [ProtoMember(11)]
        public Guid AssetDBId
        {
            get { return assetDBId; }
            // Reading AvailableRollingElementBearingTypes here may build that list on first use.
            // When the store or active record mode is unavailable it returns null, and then only
            // the Id is stored.
            set {
                if (AvailableRollingElementBearingTypes.IsNotNull())
                {
                    // The 'as' cast yields null when no item has this Id or the match is not a
                    // RollingElementBearing, and the copy below is then skipped.
                    var matchedBearing = AvailableRollingElementBearingTypes.Items.FirstOrDefault(item => item.Id == value) as RollingElementBearing;
                    if (matchedBearing.IsNotNull())
                    {
                        OuterRaceBallPassFrequency = matchedBearing.OuterRaceBallPassFrequency;
                        InnerRaceBallPassFrequency = matchedBearing.InnerRaceBallPassFrequency;
                        BallSpinFrequency = matchedBearing.BallSpinFrequency;
                        CageFrequency = matchedBearing.CageFrequency;
                        Manufacturer = matchedBearing.Manufacturer;
                        Type = matchedBearing.Type;
                    }
                }
                // The Id is stored after the copied values, so listeners notified for AssetDBId
                // already see the new frequencies, manufacturer and type.
                Set(ref assetDBId, value, "AssetDBId");
            }
        }

        private string assetPath = string.Empty;
        [DataMember]
        [ProtoMember(12)]
        public string AssetPath {
            get { return assetPath; }
            set
            {
                Set(ref assetPath, value, "AssetPath");
            }
        }
            

        private Guid phaseTriggerAssociation = Guid.Empty;
        [DataMember]
        [ProtoMember(13)]
        public Guid PhaseTriggerAssociation
        {
            get { return phaseTriggerAssociation; }
            set { Set(ref phaseTriggerAssociation, value, "PhaseTriggerAssociation"); }
        }
        private string manufacturer = string.Empty;
        [DataMember]
        [ProtoMember(14)]
        public string Manufacturer
        {
            get { return manufacturer; }
            set { Set(ref manufacturer, value, "Manufacturer"); }
        }
        private string description = string.Empty;
        [DataMember]
        [ProtoMember(15)]
        public string Description
        {
            get { return description; }
            set { Set(ref description, value, "Description"); }
        }
        private string type = string.Empty;
        [DataMember]
        [ProtoMember(16)]
        public string Type
        {
            get { return type; }
            set { Set(ref type, value, "Type"); }
        }

        private string manufacturerAndType = string.Empty;
        /// <summary>
        /// Has no ProtoMember or DataMember attribute, so it stays outside the protobuf contract;
        /// it changes only through this setter.
        /// </summary>
        public string ManufacturerAndType
        {
            get { return manufacturerAndType; }
            set { Set(ref manufacturerAndType, value, "ManufacturerAndType"); }
        }
        /// <summary>
        /// Static, so one list is built and shared by every bearing. The Store of the first
        /// instance that reads it in active record mode is the one that is used.
        /// </summary>
        private static ViewModel<Channel> availablePhaseTriggers;
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]//ignored so we don't try and map this to the db
        public ViewModel<Channel> AvailablePhaseTriggers
        {
            get
            {
                if (UseActiveRecord)
                {
                    if (availablePhaseTriggers == null)
                    {
                        // Only channels with a phase trigger that is not a local phase trigger are
                        // offered.
                        availablePhaseTriggers = new AvailableConfigChannels("PhaseTriggers", Store, Channel.PhaseTriggerChannelType, "NoPhaseTriggerAssociation",
                                (c, s) => { return c.PhaseTrigger.IsNotNull() && c.IsLocalPhaseTrigger.Not(); }
                                );
                    }
                    return availablePhaseTriggers;
                }
                return null;
            }
        }//member
        private AvailableRollingElementBearingTypes availableRollingElementBearingTypes;
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]//ignored so we don't try and map this to the db
        public AvailableRollingElementBearingTypes AvailableRollingElementBearingTypes
        {
            get
            {
                IStore assetDb;
                // The list is created once per instance, and only in active record mode with an
                // asset database registered in All.AllStores. Otherwise the cached value, possibly
                // null, is returned unchanged.
                if (UseActiveRecord && availableRollingElementBearingTypes == null && All.AllStores.TryGetValue(Stores.AssetDatabase, out assetDb))
                {

                    availableRollingElementBearingTypes =  new AvailableRollingElementBearingTypes("REBs", assetDb, this,
                    "UnassignedComboBoxOption",
                    (c, s) => { return true; }
                    );
                }
                // Callers must handle null, as the AssetDBId setter does with IsNotNull.
                return availableRollingElementBearingTypes;
            }
        }//member
        /// <summary>
        /// Raises change notifications for the four stored frequencies without changing them, so
        /// bound views re-read their values. TwiceBallSpinFrequency is not notified.
        /// </summary>
        public void Notify()
        {
            Notify("OuterRaceBallPassFrequency");
            Notify("InnerRaceBallPassFrequency");
            Notify("CageFrequency");
            Notify("BallSpinFrequency");
        }

        /// <summary>
        /// Resolves the bearings asset path components to the Windows storage equivalent.
        /// </summary>
        /// <param name="store"></param>
        /// <param name="channelAndModuleList"></param>
        /// <param name="bearing"></param>
        /// <param name="otherAssetPath"></param>
        public static string ResolveBearingPathComponents(IStore store, IList<Record> channelAndModuleList, RollingElementBearing bearing, string otherAssetPath)
        {
            // Appends a backslash and the bearing name. For example, "Plant\Pump1" with bearing
            // "DE" becomes "Plant\Pump1\DE". A null parent path becomes "\DE", because string
            // concatenation treats null as empty.
            otherAssetPath = otherAssetPath + @"\" + bearing.Name;
            // The combined path is passed to the ResolvePath extension with the channel and module
            // list and a null third argument, and the result is returned.
            otherAssetPath = otherAssetPath.ResolvePath(channelAndModuleList, null);

            return otherAssetPath;
        }



        public override IList<Func<IStore, Advisory>> GetValidations()
        {
            // Bearings carry no validations, so the error-key constants above are not raised from
            // this method.
            // Empty list
            return new List<Func<IStore, Advisory>>();
        }

        public Record GetDefaultTemplateQuery()
        {
            return null;
        }

        protected override IQueryableRecord GetQuery()
        {
            // Binds queries to this instance and to the RollingElementBearing record type.
            return new RecordQuery<RollingElementBearing>(this);
        }
    }
}
