using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Normevex.Core.Client;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Domain
{
    /// <summary>
    /// Channel on a Hydro Asset
    /// </summary>
    [ProtoContract]
    [DataContract]
    public class HydroChannel : Record, IChild2
    {
        #region Constants
        public const string HydroGeneratorAssignedCheck = "HydroGeneratorAssignedCheck";
        /// <summary>
        /// StringTable key for the message shown when a channel has no hydro asset assigned.
        /// </summary>
        public const string HydroGeneratorNotAssignedId = "HydroGeneratorNotAssigned";
        public const string HydroChannelLowerTriggerLevelCheck = "HydroChannelLowerTriggerLevelCheck";
        public const string HydroChannelUpperTriggerLevelCheck = "HydroChannelUpperTriggerLevelCheck";
        public const string HydroChannelUpperTriggerLevelLessThanLowerTriggerLevelCheck = "HydroChannelUpperTriggerLevelLessThanLowerTriggerLevelCheck";
        public const string UpperTriggerLevelLessThanLowerTriggerLevel = "UpperTriggerLevelLessThanLowerTriggerLevel";
        /// <summary>
        /// Format string key that takes a name, a value, a minimum and a maximum.
        /// </summary>
        public const string RangeError = "RangeError";
        public const string HydroChannelAveragingRevs = "HydroChannelAveragingRevs";
        public const string MinimumFirmwareForAirGapAveragingError = "MinimumFirmwareForAirGapAveragingError";
        public const string SecondaryPlaneHydroChannelOrientationError = "SecondaryPlaneHydroChannelOrientationError";
        public const string SecondaryPlaneHydroChannelsOrientationOverlapError = "SecondaryPlaneHydroChannelsOrientationOverlapError";
        public const string PrimaryPlaneHydroChannelsOrientationOverlapError = "PrimaryPlaneHydroChannelsOrientationOverlapError";

        /// <summary>
        /// Upper limit of the lower trigger level for magnetic flux channels.
        /// </summary>
        public const float MagFluxLowerTriggerLevelMaximumValue = 0.5f;
        /// <summary>
        /// Lowest trigger level allowed for magnetic flux channels. The upper trigger level check
        /// also uses it as its minimum.
        /// </summary>
        public const float MagFluxLowerTriggerLevelMinimumValue = 0.01f;

        //Hydro Channel Custom Averaging Values
        public const int CustomAveragingRevsMinimum = 1;
        /// <summary>
        /// Upper bound of the inclusive custom averaging range.
        /// </summary>
        public const int CustomAveragingRevsMaximum = 20;
        /// <summary>
        /// Default number of revolutions for custom averaging.
        /// </summary>
        public const int CustomAveragingRevsDefault = 3;
        
        #endregion
        #region Fields
        /// <summary>
        /// Parent Channel Id - Matched to a Channel
        /// </summary>
        private Guid channelId = Guid.Empty;

        /// <summary>
        /// Transducer Id - Matched to a Transducer
        /// </summary>
        private Guid transducerId = Guid.Empty;
        /// <summary>
        /// HydroGenerator Asset Sensor Gap Distance
        /// </summary>
        private float sensorGapDistance = 0;

        /// <summary>
        /// HydroGenerator Asset Sensor Gap Unit Identifier
        /// </summary>
        private Guid sensorGapDistanceUnitId = Guid.Empty;

        /// <summary>
        /// HydroGenerator Asset Sensor Gap Voltage
        /// </summary>
        private float sensorGapVoltage = 0;

        /// <summary>
        /// Hydro Generator Asset Installed Sensor Thickness
        /// </summary>
        private float installedSensorThickness = 0;

        /// <summary>
        /// Hydro Generator Asset Sensor Thickness Unit Identifier
        /// </summary>
        private Guid sensorThicknessUnitId = Guid.Empty;

        /// <summary>
        /// Hydro Asset Channel Sensor Count
        /// </summary>
        private int hydroAssetChannelSensorCount = 0;

        /// <summary>
        /// Pole Count
        /// </summary>
        private int poleCount = 0;

        /// <summary>
        /// Leading Pole
        /// </summary>
        private int leadingPole = 0;

        /// <summary>
        /// Pole Count Direction
        /// </summary>
        private PoleCountDirectionType poleCountDirectionWithRotation;

        /// <summary>
        /// Hydro Asset Unique Identifier
        /// </summary>
        private Guid hydroAssetId = Guid.Empty;

        /// <summary>
        /// Sensor Lower Trigger Level
        /// </summary>
        private float sensorLowerTriggerLevel = 0;

        /// <summary>
        /// Sensor Upper Trigger Level
        /// </summary>
        private float sensorUpperTriggerLevel = 0;

        /// <summary>
        /// Histogram Data WaterFall Bin Width
        /// </summary>
        private float histogramBinWidthVoltage = 0;

        /// <summary>
        /// Pole Sample Percentage
        /// </summary>
        private float poleSamplePercentage;

        /// <summary>
        /// Hydro Channel's Custom Number of Revolutions when Averaging
        /// </summary>
        private int hydroChannelCustomAveraging = CustomAveragingRevsDefault;

        /// <summary>
        /// Whether this hydro channel is on the secondary plane of the hydro asset
        /// </summary>
        private bool isOnSecondaryPlane = false;

        /// <summary>
        /// Sample Exclusion Percentage
        /// </summary>
        private float sampleExclusionPercentage;

        #endregion
        #region ActiveRecord Properties
        /// <summary>
        /// Parent Channel Id - Matched to a Channel
        /// </summary>
        [DataMember]
        [ProtoMember(1)]
        public Guid ChannelId
        {
            get { return channelId; }
            set { Set(ref channelId, value, "ChannelId"); }
        }

        /// <summary>
        /// Returns the Id of this records parent
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [Parent(typeof (Channel))]
        [DualPurpose("ChannelId")]
        public Guid ParentId
        {
            get
            {
                return ChannelId;
            }
            set
            {
                ChannelId = value;
            }
        }

        /// <summary>
        /// Transducer Id - Matched to a Transducer
        /// </summary>
        [DataMember]
        [ProtoMember(2)]
        public Guid TransducerId
        {
            get { return transducerId; }
            set { Set(ref transducerId, value, "TransducerId"); }
        }

        /// <summary>
        /// HydroGenerator Asset Sensor Gap Distance
        /// </summary>
        [DataMember]
        [ProtoMember(3)]
        public float SensorGapDistance
        {
            get
            {
                return sensorGapDistance;
            }
            set
            {
                Set(ref sensorGapDistance, value, "SensorGapDistance");
            }
        }

        /// <summary>
        /// HydroGenerator Asset Sensor Gap Unit Identifier
        /// </summary>
        [DataMember]
        [ProtoMember(4)]
        public Guid SensorGapDistanceUnitId
        {
            get
            {
                return sensorGapDistanceUnitId;
            }
            set
            {
                Set(ref sensorGapDistanceUnitId, value, "SensorGapDistanceUnitId");
                // Listeners of the unit object and of the distance value are notified too, because
                // both are shown relative to this unit.
                Notify("SensorGapDistanceUnit");
                Notify("SensorGapDistance");
            }
        }

        /// <summary>
        /// HydroGenerator Asset Sensor Gap Unit of Measure
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [Value(Name = "SensorGapDistanceUnitId", IsStatic = true)]
        public Unit SensorGapDistanceUnit
        {
            get { return ResolveFromAttribute(() => SensorGapDistanceUnit, Metadata.Store); }
            set { Cache(value); }
        }

        /// <summary>
        /// HydroGenerator Asset Sensor Gap Voltage
        /// </summary>
        [DataMember]
        [ProtoMember(5)]
        public float SensorGapVoltage
        {
            get
            {
                return sensorGapVoltage;
            }
            set
            {
                Set(ref sensorGapVoltage, value, "SensorGapVoltage");
            }
        }

        /// <summary>
        /// Hydro Generator Asset Installed Sensor Thickness
        /// </summary>
        [DataMember]
        [ProtoMember(6)]
        public float InstalledSensorThickness
        {
            get
            {
                return installedSensorThickness;
            }
            set
            {
                Set(ref installedSensorThickness, value, "InstalledSensorThickness");
            }
        }

        /// <summary>
        /// Hydro Generator Asset Sensor Thickness Unit Identifier
        /// </summary>
        [DataMember]
        [ProtoMember(7)]
        public Guid SensorThicknessUnitId
        {
            get
            {
                return sensorThicknessUnitId;
            }
            set
            {
                Set(ref sensorThicknessUnitId, value, "SensorThicknessUnitId");
                // The resolved unit and the thickness value are notified as well, because their
                // display depends on this id.
                Notify("SensorThicknessUnit");
                Notify("InstalledSensorThickness");
            }
        }

        /// <summary>
        /// Hydro Generator Asset Sensor Thickness Unit of Measure
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [Value(Name = "SensorThicknessUnitId", IsStatic = true)]
        public Unit SensorThicknessUnit
        {
            get { return ResolveFromAttribute(() => SensorThicknessUnit, Metadata.Store); }
            set { Cache(value); }
        }

        /// <summary>
        /// Hydro Generator Asset Channel Sensor Count
        /// </summary>
        [DataMember]
        [ProtoMember(8)]
        public int HydroAssetChannelSensorCount
        {
            get
            {
                return hydroAssetChannelSensorCount;
            }
            set
            {
                Set(ref hydroAssetChannelSensorCount, value, "HydroAssetChannelSensorCount");
            }
        }

        /// <summary>
        /// Hydro Generator Asset Pole Count
        /// </summary>
        [DataMember]
        [ProtoMember(9)]
        public int PoleCount
        {
            get
            {
                return poleCount;
            }
            set
            {
                Set(ref poleCount, value, "PoleCount");
            }
        }

        /// <summary>
        /// Hydro Generator Asset Leading Pole
        /// </summary>
        [DataMember]
        [ProtoMember(10)]
        public int LeadingPole
        {
            get
            {
                return leadingPole;
            }
            set
            {
                Set(ref leadingPole, value, "LeadingPole");
            }
        }

        /// <summary>
        /// Hydro Generator Asset Pole Count Direction
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public PoleCountDirectionType PoleCountDirectionWithRotation
        {
            get
            {
                return poleCountDirectionWithRotation;
            }
            set
            {
                Set(ref poleCountDirectionWithRotation, value, "PoleCountDirectionWithRotation");
            }
        }

        /// <summary>
        /// Hydro Generator Asset Pole Count Direction
        /// </summary>
        [DataMember]
        [ProtoMember(11)]
        public int PoleCountDirection
        {
            // PoleCountDirection is the integer form that gets persisted. The enum property is
            // ignored by every serializer, so both views share the one field.
            get { return Convert.ToInt32(PoleCountDirectionWithRotation); }
            set { PoleCountDirectionWithRotation = (PoleCountDirectionType) value; }
        }

        /// <summary>
        /// Hydro Generator Asset Unique Identifier
        /// </summary>
        [DataMember]
        [ProtoMember(12)]
        public Guid HydroAssetId
        {
            get
            {
                return hydroAssetId;
            }
            set
            {
                Set(ref hydroAssetId, value, "HydroAssetId");
                // Changing the asset can change the overlap and verticality results of the other
                // channels, so they are validated again.
                ValidateOtherHydroChannels();
            }
        }

        /// <summary>
        /// Sensor's associated hydro generator asset Id
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [Value(Name = "HydroAssetId")]
        public HydroAsset HydroGeneratorAsset
        {
            get
            { return ResolveFromAttribute(() => HydroGeneratorAsset); }
            set { Cache(value); }
        }

        /// <summary>
        /// Sensor Lower Trigger Level
        /// </summary>
        [DataMember]
        [ProtoMember(13)]
        public float SensorLowerTriggerLevel
        {
            get
            {
                return sensorLowerTriggerLevel;
            }
            set
            {
                Set(ref sensorLowerTriggerLevel, value, "SensorLowerTriggerLevel");
            }
        }

        /// <summary>
        /// Sensor Upper Trigger Level
        /// </summary>
        [DataMember]
        [ProtoMember(14)]
        public float SensorUpperTriggerLevel
        {
            get
            {
                return sensorUpperTriggerLevel;
            }
            set
            {
                Set(ref sensorUpperTriggerLevel, value, "SensorUpperTriggerLevel");
            }
        }

        /// <summary>
        /// Histogram Data WaterFall Bin Width
        /// </summary>
        [DataMember]
        [ProtoMember(15)]
        public float HistogramBinWidthVoltage
        {
            get
            {
                return histogramBinWidthVoltage;
            }
            set
            {
                Set(ref histogramBinWidthVoltage, value, "HistogramBinWidthVoltage");
            }
        }

        /// <summary>
        /// Pole Sample Percentage
        /// </summary>
        [DataMember]
        [ProtoMember(16)]
        public float PoleSamplePercentage
        {
            get
            {
                return poleSamplePercentage;
            }
            set
            {
                Set(ref poleSamplePercentage, value, "PoleSamplePercentage");
            }
        }

        /// <summary>
        /// Hydro Channel's Custom Number of Revolutions when Averaging
        /// </summary>
        [DataMember]
        [ProtoMember(17)]
        public int HydroChannelCustomAveraging
        {
            get
            {
                return hydroChannelCustomAveraging;
            }
            set
            {
                Set(ref hydroChannelCustomAveraging, value, "HydroChannelCustomAveraging");
            }
        }

        /// <summary>
        /// Whether this hydro channel is on the secondary plane of the hydro asset.
        /// </summary>
        [DataMember]
        [ProtoMember(18)]
        public bool IsOnSecondaryPlane
        {
            get
            {
                return isOnSecondaryPlane;
            }
            set
            {
                Set(ref isOnSecondaryPlane, value, "IsOnSecondaryPlane");
                // Moving this channel between planes changes which channels count as overlapping
                // or vertically aligned, so the others are validated again.
                ValidateOtherHydroChannels();
            }
        }

        /// <summary>
        /// Sample Exclusion Percentage
        /// </summary>
        [DataMember]
        [ProtoMember(19)]
        public float SampleExclusionPercentage
        {
            get
            {
                return sampleExclusionPercentage;
            }
            set
            {
                Set(ref sampleExclusionPercentage, value, "SampleExclusionPercentage");
            }
        }

        /// <summary>
        /// List of all available <see cref="HydroGeneratorAsset"/> assets.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public ViewModel<HydroAsset> AvailableHydroGeneratorAssets
        {
            get
            {
                if (UseActiveRecord)
                {
                    if (availableHydroGeneratorAssets == null)
                    {
                        // The view model is held in a static field, so it is built once and shared
                        // by every instance, tied to the Store that was current on first access.
                        // The filter accepts every asset.
                        availableHydroGeneratorAssets = new AvailableHydroAssets("HydroGeneratorAssets", Store, "NoneWord", (t, s) =>
                        {
                            return true;
                        });
                    }
                    return availableHydroGeneratorAssets;
                }
                // Null is returned when active record support is off.
                return null;
            }
        }

        #endregion ActiveRecord Properties

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<HydroChannel>(this);
        }
        /// <summary>
        /// Custom averaging on air gap channels needs module firmware major version 8 or later.
        /// </summary>
        private static readonly Version MinimumFirmwareForAirGapAveraging = new Version(8, 0);

        /// <summary>
        /// List of methods that will produce warnings and errors when the object is created  and updated
        /// </summary>
        /// <returns></returns>
        public override IList<Func<IStore, Advisory>> GetValidations()
        {
            // Each function is called with the store and returns an Advisory. An empty message
            // means that check passed.
            return new List<Func<IStore, Advisory>>
            {
                HydroGeneratorIsAssigned,
                LowerTriggerLevelValueCheck,
                UpperTriggerLevelValueCheck,
                UpperTriggerLevelValueLessThanLowerTriggerLevelCheck,
                HydroChannelCustomAveragingRevsValueCheck,
                HydroChannelCustomAveragingAirGapFirmwareCheck,
                SecondaryPlaneHydroChannelHasNoVerticallyAlignedChannel,
                SecondaryPlaneHydroChannelsOverlapCheck,
                PrimaryPlaneHydroChannelsOverlapCheck
            };
        }

        /// <summary>
        /// Advisory if no Hydro Generator has been assigned
        /// </summary>
        /// <returns>Advisory for no Hydro Generator assigned</returns>
        Advisory HydroGeneratorIsAssigned(IStore store)
        {
            string message = string.Empty;
            var channel = store.All(new Channel()).FirstOrDefault(ch => ch.Id == ParentId);
            // Inactive channels, and records whose parent channel is missing, never get this
            // advisory.
            if (channel.IsNotNull() && channel.IsActive)
            {
                var hydroGeneratorAsset = store.All(new HydroAsset()).FirstOrDefault(ha => ha.Id == HydroAssetId);
                // Reports both an empty asset id and an id that no longer matches any stored
                // asset.
                if (HydroAssetId == Guid.Empty || hydroGeneratorAsset == null)
                {
                    message = StringTable.Get(HydroGeneratorNotAssignedId);
                }
            }
            return new Advisory(Id, "HydroGeneratorAsset", message, HydroGeneratorAssignedCheck, typeof(HydroChannel));
        }

        /// <summary>
        /// Validates the Lower Trigger Level value
        /// </summary>
        /// <param name="store">Database</param>
        /// <returns>Advisory if value is not within range</returns>
        Advisory LowerTriggerLevelValueCheck(IStore store)
        {
            string message = string.Empty;
            var channel = store.All(new Channel()).FirstOrDefault(ch => ch.Id == ParentId);
            if (channel.IsNotNull())
            {
                var transducer = channel.Transducer;
                // Without a parent channel or a transducer no message is produced, so the check
                // passes.
                if (transducer.IsNotNull())
                {
                    if (channel.TypeId == ChannelType.MagneticFluxType)
                    {
                        // Magnetic flux lower levels must stay within the fixed range of 0.01 to
                        // 0.5. Air gap channels use the transducer's OK range instead. Other
                        // channel types are not range checked.
                        if (SensorLowerTriggerLevel < MagFluxLowerTriggerLevelMinimumValue
                            || SensorLowerTriggerLevel > MagFluxLowerTriggerLevelMaximumValue)
                        {
                            message = String.Format(RangeError.Translate(),
                                "Lower Trigger Level", SensorLowerTriggerLevel, MagFluxLowerTriggerLevelMinimumValue,
                                MagFluxLowerTriggerLevelMaximumValue);
                        }
                    }
                    else if (channel.TypeId == Channel.AirGapChannelType)
                    {
                        if (SensorLowerTriggerLevel < transducer.MinimumOK
                            || SensorLowerTriggerLevel > transducer.MaximumOK)
                        {
                            message = String.Format(RangeError.Translate(),
                                "Lower Trigger Level", SensorLowerTriggerLevel, transducer.MinimumOK,
                                transducer.MaximumOK);
                        }
                    }
                }
            }
            return new Advisory(Id, "HydroGeneratorAsset", message, HydroChannelLowerTriggerLevelCheck,
                typeof(HydroChannel));
        }

        /// <summary>
        /// Validates the Upper Trigger Level value
        /// </summary>
        /// <param name="store">Database</param>
        /// <returns>Advisory if value is not within range</returns>
        Advisory UpperTriggerLevelValueCheck(IStore store)
        {
            string message = string.Empty;
            var channel = store.All(new Channel()).FirstOrDefault(ch => ch.Id == ParentId);
            if (channel.IsNotNull())
            {
                var transducer = channel.Transducer;
                if (transducer.IsNotNull())
                {
                    if (channel.TypeId == ChannelType.MagneticFluxType)
                    {
                        // For magnetic flux the upper level uses the flux minimum as its floor but
                        // the transducer's maximum as its ceiling, whereas the lower level is
                        // capped at the fixed flux maximum.
                        if (SensorUpperTriggerLevel < MagFluxLowerTriggerLevelMinimumValue
                            || SensorUpperTriggerLevel > transducer.MaximumOK)
                        {
                            message = String.Format(RangeError.Translate(),
                                "Upper Trigger Level", SensorUpperTriggerLevel, MagFluxLowerTriggerLevelMinimumValue,
                                transducer.MaximumOK);
                        }
                    }
                    else if (channel.TypeId == Channel.AirGapChannelType)
                    {
                        if (SensorUpperTriggerLevel < transducer.MinimumOK
                            || SensorUpperTriggerLevel > transducer.MaximumOK)
                        {
                            message = String.Format(RangeError.Translate(),
                                "Upper Trigger Level", SensorUpperTriggerLevel, transducer.MinimumOK,
                                transducer.MaximumOK);
                        }
                    }
                }
            }
            return new Advisory(Id, "HydroGeneratorAsset", message, HydroChannelUpperTriggerLevelCheck,
                typeof(HydroChannel));
        }

        Advisory UpperTriggerLevelValueLessThanLowerTriggerLevelCheck(IStore store)
        {
            string message = string.Empty;

            // Equal levels also fail this check, so the upper level must be strictly greater than
            // the lower one.
            if (SensorUpperTriggerLevel <= SensorLowerTriggerLevel)
            {
                message = UpperTriggerLevelLessThanLowerTriggerLevel.Translate();
            }

            return new Advisory(Id, "HydroGeneratorAsset", message, HydroChannelUpperTriggerLevelLessThanLowerTriggerLevelCheck, typeof(HydroChannel));
        }

        /// <summary>
        /// Produces an Advisory if there is a secondary plane hydro channel with no verticality (like the corresponding primary plane channel).
        /// The corresponding channel is determined by the channel with the same orientation and direction as this updated hydro channel.
        /// </summary>
        /// <param name="store">The Object Store.</param>
        /// <returns>The Advisory containing an error message, if any.</returns>
        Advisory SecondaryPlaneHydroChannelHasNoVerticallyAlignedChannel(IStore store)
        {
            string message = string.Empty;
            
            var associatedChannel = store.All(new Channel()).FirstOrDefault(ch => ch.Id == ChannelId);
            if (!HydroAssetId.Equals(Guid.Empty) && IsOnSecondaryPlane && associatedChannel.IsNotNull() && associatedChannel.TypeId == Channel.AirGapChannelType)
            {
                //Find the transducer associated to this hydro channel.
                var associatedTransducer = store.All(new Transducer()).FirstOrDefault(tr => tr.Id == TransducerId);
                //Find the IDs of the transducers attached to all primary plane AG channels on the associated hydro asset.
                //This will determine the list of hydro channels.
                List<Guid> primaryHydroChannelsOnSameHydroAssetTransducerIds = 
                    store.All(new HydroChannel())
                        .Where(hc => hc.HydroAssetId == HydroAssetId && !hc.IsOnSecondaryPlane && hc.Id != Id)
                        .Select(hc => hc.TransducerId)
                        .ToList();

                // When this channel's transducer is missing but primary channels exist, neither
                // branch applies and no message is produced.
                if (associatedTransducer.IsNotNull() && primaryHydroChannelsOnSameHydroAssetTransducerIds.IsNotNull() && primaryHydroChannelsOnSameHydroAssetTransducerIds.Any())
                {
                    //Find all transducers attached to channels that are attached to the hydro channel's hydro asset.
                    IEnumerable<Transducer> verticalTransducers =
                        store.All(new Transducer())
                            .Where(tr => primaryHydroChannelsOnSameHydroAssetTransducerIds.Contains(tr.Id) && tr.GetParent().IsNotNull() && tr.GetParent() as Channel != null);

                    // An error is raised when no primary plane air gap transducer shares this
                    // transducer's orientation and also either its direction or a zero
                    // orientation. A transducer at orientation 0 matches on orientation alone,
                    // whatever its direction.
                    if (verticalTransducers.IsNotNull() && !verticalTransducers.Any(tr => (tr.GetParent() as Channel).TypeId == Channel.AirGapChannelType && tr.Orientation == associatedTransducer.Orientation && (tr.Direction == associatedTransducer.Direction || tr.Orientation == 0.0f)))
                    {
                        message = SecondaryPlaneHydroChannelOrientationError.Translate();
                    }
                }
                else if (primaryHydroChannelsOnSameHydroAssetTransducerIds.IsNotNull() && !primaryHydroChannelsOnSameHydroAssetTransducerIds.Any())
                {
                    //Edge case - if there are no other primary plane transducers on the hydro asset, show this warning.
                    message = SecondaryPlaneHydroChannelOrientationError.Translate();
                }
            }

            return new Advisory(Id, "HydroGeneratorAsset", message, "SecondaryPlaneVerticalityCheck", typeof(HydroChannel));
        }


        /// <summary>
        /// Produces an Advisory if there is an overlapping orientation for the transducer assigned to this secondary plane hydro channel.
        /// This involves finding the transducer assigned to this hydro channel. Then, if there are any other secondary plane transducers on
        /// the same hydro asset, an advisory is produced if the orientation and direction ranges overlap.
        /// </summary>
        /// <param name="store">The Object Store.</param>
        /// <returns>The Advisory containing an error message, if any.</returns>
        Advisory SecondaryPlaneHydroChannelsOverlapCheck(IStore store)
        {
            string message = string.Empty;

            var associatedChannel = store.All(new Channel()).FirstOrDefault(ch => ch.Id == ChannelId);
            if (!HydroAssetId.Equals(Guid.Empty) && IsOnSecondaryPlane && associatedChannel.IsNotNull() && associatedChannel.TypeId == Channel.AirGapChannelType)
            {
                //Find the transducer associated to this hydro channel.
                var associatedTransducer = store.All(new Transducer()).FirstOrDefault(tr => tr.Id == TransducerId);
                //Find all secondary plane hydro channels on the same hydro asset.
                List<HydroChannel> secondaryPlanehydroChannelsOnSameHydroAsset = store.All(new HydroChannel()).Where(hc => hc.HydroAssetId == HydroAssetId && hc.Id != Id && hc.IsOnSecondaryPlane).ToList();

                if (associatedTransducer.IsNotNull() && secondaryPlanehydroChannelsOnSameHydroAsset.IsNotNull() &&
                    secondaryPlanehydroChannelsOnSameHydroAsset.Any())
                {
                    //Find all the transducer IDs associated with these secondary plane hydro channels. Then, find all transducers accordingly.
                    List<Guid> associatedTransducerIds = secondaryPlanehydroChannelsOnSameHydroAsset.Select(hc => hc.TransducerId).ToList();
                    IEnumerable<Transducer> secondaryPlaneAGTransducers =
                        store.All(new Transducer())
                            .Where(tr => associatedTransducerIds.Contains(tr.Id) && tr.GetParent().IsNotNull() && tr.GetParent() as Channel != null);

                    // Uses the same matching rule as the verticality check, but here a match is
                    // the error: two secondary plane air gap transducers at one orientation and
                    // direction overlap.
                    if (secondaryPlaneAGTransducers.IsNotNull() &&
                        secondaryPlaneAGTransducers.Any(tr => (tr.GetParent() as Channel).TypeId == Channel.AirGapChannelType && tr.Orientation == associatedTransducer.Orientation && (tr.Direction == associatedTransducer.Direction || tr.Orientation == 0.0f)))
                    {
                        message = SecondaryPlaneHydroChannelsOrientationOverlapError.Translate();
                    }
                }
            }

            return new Advisory(Id, "HydroGeneratorAsset", message, "SecondaryPlaneHydroChannelsOverlapCheck", typeof(HydroChannel));
        }

        /// <summary>
        /// Produces an Advisory if there is an overlapping orientation for the transducer assigned to this primary plane hydro channel.
        /// This involves finding the transducer assigned to this hydro channel. Then, if there are any other primary plane transducers on
        /// the same hydro asset, an advisory is produced if the orientation and direction ranges overlap.
        /// </summary>
        /// <param name="store">The Object Store.</param>
        /// <returns>The Advisory containing an error message, if any.</returns>
        Advisory PrimaryPlaneHydroChannelsOverlapCheck(IStore store)
        {
            string message = string.Empty;

            var associatedChannel = store.All(new Channel()).FirstOrDefault(ch => ch.Id == ChannelId);
            // Runs only for primary plane air gap channels that are assigned to an asset.
            if (!HydroAssetId.Equals(Guid.Empty) && !IsOnSecondaryPlane && associatedChannel.IsNotNull() && associatedChannel.TypeId == Channel.AirGapChannelType)
            {
                //Find the transducer associated to this hydro channel.
                var associatedTransducer = store.All(new Transducer()).FirstOrDefault(tr => tr.Id == TransducerId);
                //Find all primary plane hydro channels on the same hydro asset.
                List<HydroChannel> primaryPlanehydroChannelsOnSameHydroAsset = store.All(new HydroChannel()).Where(hc => hc.HydroAssetId == HydroAssetId && hc.Id != Id && !hc.IsOnSecondaryPlane).ToList();

                if (associatedTransducer.IsNotNull() && primaryPlanehydroChannelsOnSameHydroAsset.IsNotNull() &&
                    primaryPlanehydroChannelsOnSameHydroAsset.Any())
                {
                    //Find all the transducer IDs associated with these primary plane hydro channels. Then, find all transducers accordingly.
                    List<Guid> associatedTransducerIds = primaryPlanehydroChannelsOnSameHydroAsset.Select(hc => hc.TransducerId).ToList();
                    IEnumerable<Transducer> primaryPlaneAGTransducers =
                        store.All(new Transducer())
                            .Where(tr => associatedTransducerIds.Contains(tr.Id) && tr.GetParent().IsNotNull() && tr.GetParent() as Channel != null);

                    // Same overlap rule as the secondary plane check, applied among the primary
                    // plane channels of the asset.
                    if (primaryPlaneAGTransducers.IsNotNull() &&
                        primaryPlaneAGTransducers.Any(tr => (tr.GetParent() as Channel).TypeId == Channel.AirGapChannelType && tr.Orientation == associatedTransducer.Orientation && (tr.Direction == associatedTransducer.Direction || tr.Orientation == 0.0f)))
                    {
                        message = PrimaryPlaneHydroChannelsOrientationOverlapError.Translate();
                    }
                }
            }

            return new Advisory(Id, "HydroGeneratorAsset", message, "PrimaryPlaneHydroChannelsOverlapCheck", typeof(HydroChannel));
        }
        /// <summary>
        /// Validates the Hydro Channel's Custom Number of Revolutions when Averaging.
        /// </summary>
        /// <param name="store">The object store.</param>
        /// <returns>Advisory if the value is not within range.</returns>
        Advisory HydroChannelCustomAveragingRevsValueCheck(IStore store)
        {
            string message = String.Empty;
            var channel = store.All(new Channel()).FirstOrDefault(ch => ch.Id == ParentId);
            if (channel.IsNotNull() && channel.IsActive)
            {
                // Only active channels are checked. The allowed range is 1 to 20 revolutions,
                // inclusive.
                if (HydroChannelCustomAveraging < CustomAveragingRevsMinimum || HydroChannelCustomAveraging > CustomAveragingRevsMaximum)
                {
                    message = String.Format(RangeError.Translate(), HydroChannelAveragingRevs.Translate(),
                        HydroChannelCustomAveraging, CustomAveragingRevsMinimum, CustomAveragingRevsMaximum);
                }
            }
            return new Advisory(Id, "HydroGeneratorAsset", message, "HydroChannelCustomAveragingPolesValueCheck", typeof(HydroChannel));
        }

        /// <summary>
        /// Show a warning if the Hydro Channel's Custom Averaging is other than 1,
        /// channel type is airgap and the connected device's firmware is less than 8.0.
        /// </summary>
        /// <param name="store">The object store.</param>
        /// <returns></returns>
        Advisory HydroChannelCustomAveragingAirGapFirmwareCheck(IStore store)
        {
            string message = String.Empty;

            var channel = store.All(new Channel()).FirstOrDefault(ch => ch.Id == ParentId);

            // A value of 1 never warns. Any other value is checked against the connected module's
            // firmware.
            if (HydroChannelCustomAveraging != 1)
            {
                if (channel.IsNotNull())
                {
                    // The firmware check only applies while a device is connected, because
                    // otherwise the module information may not reflect a live device.
                    if (channel.TypeId.Equals(Channel.AirGapChannelType) && CommunicationDevice.DeviceSelector.Selector.IsConnected)
                    {
                        var parentModule = channel.Parent;
                        // Only the major revision is compared, so any 7.x firmware warns and any
                        // 8.x firmware passes.
                        if (parentModule.IsNotNull() && parentModule.ModuleInfo.IsNotNull() && parentModule.ModuleInfo.FirmwareMajorRevision < MinimumFirmwareForAirGapAveraging.Major)
                        {
                            // The translated text is HTML-style, so its line breaks are turned
                            // into newlines for display.
                            message = MinimumFirmwareForAirGapAveragingError.Translate().Replace(@"<br/>", System.Environment.NewLine);
                        }
                    }
                }
            }
            
            // This is the only check here that is raised as a warning. The others use the default
            // advisory type.
            return new Advisory(Id, "HydroGeneratorAsset", message, "HydroChannelCustomAveragingAirGapFirmwareVersionCheck", typeof(HydroChannel), AdvisoryType.Warning);
        }

        /// <summary>
        /// Copy all the HydroAsset fields to associated HydroChannels and update their zero position.
        /// </summary>
        [Callback("Send", IsStatic = true)]
        public void BeforeSend()
        {
            CopyHydroAssetFieldsAndUpdateZeroPosition();
        }

        /// <summary>
        /// Copy all the HydroAsset fields to associated HydroChannels and update their zero position.
        /// </summary>
        void CopyHydroAssetFieldsAndUpdateZeroPosition()
        {
            // Every hydro channel in the store is refreshed here, not only this one, so that all
            // channels carry the current pole data and zero position before a send. The whole set
            // is then written back in one call.
            var query = Store.All(this);
            foreach (var hydroChannel in query)
            {
                var hydroGeneratorAsset = hydroChannel.HydroGeneratorAsset;
                // A channel with no resolved hydro asset keeps the pole values it already has
                // rather than being reset.
                if (hydroGeneratorAsset != null)
                {
                    hydroChannel.HydroAssetChannelSensorCount = hydroGeneratorAsset.HydroAssetSensorCount;
                    hydroChannel.PoleCount = hydroGeneratorAsset.PoleCount;
                    hydroChannel.LeadingPole = hydroGeneratorAsset.LeadingPole;
                    hydroChannel.PoleCountDirection = hydroGeneratorAsset.PoleCountDirection;
                }
                // The zero position is stored on the transducer, not on the hydro channel. A
                // channel whose transducer is not found keeps its pole data update but gets no
                // zero position change.
                var transducer = Store.Single<Transducer>(hydroChannel.TransducerId);
                if (transducer != null)
                {
                    hydroChannel.UpdateZeroPosition(transducer);
                }
            }
            // The same query result that was modified in the loop is passed here. Rebuilding the
            // query instead would risk writing values that were read before the loop changed them.
            Store.UpdateMany(query);
        }
        
        /// <summary>
        /// Update zero position
        /// </summary>
        public void UpdateZeroPosition(Transducer transducer)
        {
            // Keeps the transducer's current zero position so it can be put back if any step of
            // the calculation throws, for example when a unit cannot be resolved or cannot
            // convert. A failed update then never leaves a partly computed value on the
            // transducer.
            float zeroPosition = transducer.ZeroPosition;
            try
            {
                // Both distances are converted through their own units before they are added, so a
                // gap and a thickness entered in different units still sum correctly.
                var sensorGapDistanceInMM = SensorGapDistanceUnit.Convert(SensorGapDistance);
                var installedSensorThicknessInMM = SensorThicknessUnit.Convert(InstalledSensorThickness);
                // The scale factor is divided by 1000 to give a per-millimetre scale, which
                // matches the millimetre values produced by the two unit conversions above.
                var scaleMissingInMillimetres = transducer.ScaleFactor / 1000f;
                // Zero position is the gap voltage less the voltage that the sensor gap plus the
                // installed sensor thickness would produce at the transducer's scale factor.
                // Example: with a scale factor of 8000 the millimetre scale is 8, so a 2 mm gap
                // plus 1 mm thickness at 25 V gives 25 - 8 * 3 = 1 V.
                transducer.ZeroPosition = SensorGapVoltage - (scaleMissingInMillimetres * (sensorGapDistanceInMM + installedSensorThicknessInMM));
            }
            catch (Exception)
            {
                transducer.ZeroPosition = zeroPosition;
            }
        }

        /// <summary>
        /// Force revalidation of other hydro channels in order to update the validation results with these ones.
        /// </summary>
        private void ValidateOtherHydroChannels()
        {
            // Revalidation needs both an active record store and a validation engine. Without
            // either of them it is skipped quietly.
            if (UseActiveRecord && Store.IsNotNull())
            {
                // Includes channels on every hydro asset, not only this channel's asset.
                var otherHydroChannels = Store.All(new HydroChannel()).Where(hc => hc.Id != Id).ToList();
                if (otherHydroChannels.Any() && Engine.IsNotNull())
                {
                    Engine.Validate(otherHydroChannels);
                }
            }
        }

        private static ViewModel<HydroAsset> availableHydroGeneratorAssets;

        #region Constructors

        /// <summary>
        /// Default constructor
        /// </summary>
        public HydroChannel()
        {

        }
        #endregion
    }
}
