using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Domain
{
    /// <summary>
    /// A cylinder of a recip throw: its crank and head pressure channels, its horizontal and
    /// vertical rod position channels, and its dimensions. Lengths are held in inches, pressures
    /// in PSI and temperatures in degrees Fahrenheit; LengthUnitId, PressureUnitId and
    /// TemperatureUnitId name the units they are shown in.
    /// </summary>
    [DataContract, ProtoContract, Aggregate]
    public class RecipCylinder : Record, IChild2, IAsset, INamed
    {
        private Guid parentId = Guid.Empty;
        private string name = string.Empty;
        private int order;
        private Guid crankChannelId = Guid.Empty;
        private Guid headChannelId = Guid.Empty;
        private Guid horizontalChannelId = Guid.Empty;
        private Guid verticalChannelId = Guid.Empty;
        private Guid lengthUnitId = Guid.Empty;
        private Guid pressureUnitId = Guid.Empty;
        private Guid temperatureUnitId = Guid.Empty;
        private float boreDiameter;
        private float crankRodDiameter;
        private float headRodDiameter;
        private float pinToPistonLength;
        private float pinToTransducerLength;
        private float pistonBottomClearanceLength;
        private float pistonTopClearanceLength;
        private float averageDischargeTemp;
        private float averageReferenceTemp;
        private float averageSuctionTemp;
        private float constantPressureValue;
        private float horizontalCalcCenterGapFW;
        private float verticalCalcCenterGapFW;
        private float horizontalSetupGap;
        private float verticalSetupGap;
        private int horizontalOffsetType;
        private int verticalOffsetType;
        private int recipPistonMaterial;
        private float setupCrankAngle;
        private float clearance;
        private float alertValue;
        private float dangerValue;
        private float crankIsentropicExponent;
        private float headIsentropicExponent;

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<RecipCylinder>(this);
        }

        #region Persisted

        /// <summary>
        /// The throw the cylinder belongs to.
        /// </summary>
        [DataMember, ProtoMember(1), Parent(typeof(RecipThrow))]
        public Guid ParentId
        {
            get { return this.parentId; }
            set { this.Set(ref this.parentId, value, nameof(this.ParentId)); }
        }

        [DataMember, ProtoMember(2)]
        public string Name
        {
            get { return this.name; }
            set { this.Set(ref this.name, value, nameof(this.Name)); }
        }

        /// <summary>
        /// 0 for the first cylinder of the throw.
        /// </summary>
        [DataMember, ProtoMember(3)]
        public int Order
        {
            get { return this.order; }
            set { this.Set(ref this.order, value, nameof(this.Order)); }
        }

        /// <summary>
        /// The crank end pressure channel.
        /// </summary>
        [DataMember, ProtoMember(4)]
        public Guid CrankChannelId
        {
            get { return this.crankChannelId; }
            set { this.Set(ref this.crankChannelId, value, nameof(this.CrankChannelId)); }
        }

        /// <summary>
        /// The head end pressure channel.
        /// </summary>
        [DataMember, ProtoMember(5)]
        public Guid HeadChannelId
        {
            get { return this.headChannelId; }
            set { this.Set(ref this.headChannelId, value, nameof(this.HeadChannelId)); }
        }

        /// <summary>
        /// The horizontal rod position channel.
        /// </summary>
        [DataMember, ProtoMember(6)]
        public Guid HorizontalChannelId
        {
            get { return this.horizontalChannelId; }
            set { this.Set(ref this.horizontalChannelId, value, nameof(this.HorizontalChannelId)); }
        }

        /// <summary>
        /// The vertical rod position channel.
        /// </summary>
        [DataMember, ProtoMember(7)]
        public Guid VerticalChannelId
        {
            get { return this.verticalChannelId; }
            set { this.Set(ref this.verticalChannelId, value, nameof(this.VerticalChannelId)); }
        }

        /// <summary>
        /// The unit lengths are shown in.
        /// </summary>
        [DataMember, ProtoMember(8), ScaleType("ac6e0c95-4fe4-402a-839d-c435f300965e")]
        public Guid LengthUnitId
        {
            get { return this.lengthUnitId; }
            set { this.Set(ref this.lengthUnitId, value, nameof(this.LengthUnitId)); }
        }

        /// <summary>
        /// The unit pressures are shown in.
        /// </summary>
        [DataMember, ProtoMember(9), ScaleType("a48119cb-aa69-4929-bc4a-9b58158f34c0")]
        public Guid PressureUnitId
        {
            get { return this.pressureUnitId; }
            set { this.Set(ref this.pressureUnitId, value, nameof(this.PressureUnitId)); }
        }

        /// <summary>
        /// The unit temperatures are shown in.
        /// </summary>
        [DataMember, ProtoMember(10), ScaleType("d3367ab6-b251-4374-9f24-17cca8372f4e")]
        public Guid TemperatureUnitId
        {
            get { return this.temperatureUnitId; }
            set { this.Set(ref this.temperatureUnitId, value, nameof(this.TemperatureUnitId)); }
        }

        [DataMember, ProtoMember(11)]
        public float BoreDiameter
        {
            get { return this.boreDiameter; }
            set { this.Set(ref this.boreDiameter, value, nameof(this.BoreDiameter)); }
        }

        [DataMember, ProtoMember(12)]
        public float CrankRodDiameter
        {
            get { return this.crankRodDiameter; }
            set { this.Set(ref this.crankRodDiameter, value, nameof(this.CrankRodDiameter)); }
        }

        [DataMember, ProtoMember(13)]
        public float HeadRodDiameter
        {
            get { return this.headRodDiameter; }
            set { this.Set(ref this.headRodDiameter, value, nameof(this.HeadRodDiameter)); }
        }

        [DataMember, ProtoMember(14)]
        public float PinToPistonLength
        {
            get { return this.pinToPistonLength; }
            set { this.Set(ref this.pinToPistonLength, value, nameof(this.PinToPistonLength)); }
        }

        [DataMember, ProtoMember(15)]
        public float PinToTransducerLength
        {
            get { return this.pinToTransducerLength; }
            set { this.Set(ref this.pinToTransducerLength, value, nameof(this.PinToTransducerLength)); }
        }

        [DataMember, ProtoMember(16)]
        public float PistonBottomClearanceLength
        {
            get { return this.pistonBottomClearanceLength; }
            set { this.Set(ref this.pistonBottomClearanceLength, value, nameof(this.PistonBottomClearanceLength)); }
        }

        [DataMember, ProtoMember(17)]
        public float PistonTopClearanceLength
        {
            get { return this.pistonTopClearanceLength; }
            set { this.Set(ref this.pistonTopClearanceLength, value, nameof(this.PistonTopClearanceLength)); }
        }

        [DataMember, ProtoMember(18)]
        public float AverageDischargeTemp
        {
            get { return this.averageDischargeTemp; }
            set { this.Set(ref this.averageDischargeTemp, value, nameof(this.AverageDischargeTemp)); }
        }

        [DataMember, ProtoMember(19)]
        public float AverageReferenceTemp
        {
            get { return this.averageReferenceTemp; }
            set { this.Set(ref this.averageReferenceTemp, value, nameof(this.AverageReferenceTemp)); }
        }

        [DataMember, ProtoMember(20)]
        public float AverageSuctionTemp
        {
            get { return this.averageSuctionTemp; }
            set { this.Set(ref this.averageSuctionTemp, value, nameof(this.AverageSuctionTemp)); }
        }

        [DataMember, ProtoMember(21)]
        public float ConstantPressureValue
        {
            get { return this.constantPressureValue; }
            set { this.Set(ref this.constantPressureValue, value, nameof(this.ConstantPressureValue)); }
        }

        /// <summary>
        /// The horizontal center gap in volts, as calculated by the firmware.
        /// </summary>
        [DataMember, ProtoMember(22)]
        public float HorizontalCalcCenterGapFW
        {
            get { return this.horizontalCalcCenterGapFW; }
            set { this.Set(ref this.horizontalCalcCenterGapFW, value, nameof(this.HorizontalCalcCenterGapFW)); }
        }

        /// <summary>
        /// The vertical center gap in volts, as calculated by the firmware.
        /// </summary>
        [DataMember, ProtoMember(23)]
        public float VerticalCalcCenterGapFW
        {
            get { return this.verticalCalcCenterGapFW; }
            set { this.Set(ref this.verticalCalcCenterGapFW, value, nameof(this.VerticalCalcCenterGapFW)); }
        }

        /// <summary>
        /// In volts.
        /// </summary>
        [DataMember, ProtoMember(24)]
        public float HorizontalSetupGap
        {
            get { return this.horizontalSetupGap; }
            set { this.Set(ref this.horizontalSetupGap, value, nameof(this.HorizontalSetupGap)); }
        }

        /// <summary>
        /// In volts.
        /// </summary>
        [DataMember, ProtoMember(25)]
        public float VerticalSetupGap
        {
            get { return this.verticalSetupGap; }
            set { this.Set(ref this.verticalSetupGap, value, nameof(this.VerticalSetupGap)); }
        }

        /// <summary>
        /// A RecipOffsetType value.
        /// </summary>
        [DataMember, ProtoMember(26)]
        public int HorizontalOffsetType
        {
            get { return this.horizontalOffsetType; }
            set { this.Set(ref this.horizontalOffsetType, value, nameof(this.HorizontalOffsetType)); }
        }

        /// <summary>
        /// A RecipOffsetType value.
        /// </summary>
        [DataMember, ProtoMember(27)]
        public int VerticalOffsetType
        {
            get { return this.verticalOffsetType; }
            set { this.Set(ref this.verticalOffsetType, value, nameof(this.VerticalOffsetType)); }
        }

        /// <summary>
        /// A RecipPistonMaterialType value.
        /// </summary>
        [DataMember, ProtoMember(28)]
        public int RecipPistonMaterial
        {
            get { return this.recipPistonMaterial; }
            set { this.Set(ref this.recipPistonMaterial, value, nameof(this.RecipPistonMaterial)); }
        }

        /// <summary>
        /// In degrees.
        /// </summary>
        [DataMember, ProtoMember(29)]
        public float SetupCrankAngle
        {
            get { return this.setupCrankAngle; }
            set { this.Set(ref this.setupCrankAngle, value, nameof(this.SetupCrankAngle)); }
        }

        /// <summary>
        /// In percent.
        /// </summary>
        [DataMember, ProtoMember(30)]
        public float Clearance
        {
            get { return this.clearance; }
            set { this.Set(ref this.clearance, value, nameof(this.Clearance)); }
        }

        [DataMember, ProtoMember(31)]
        public float AlertValue
        {
            get { return this.alertValue; }
            set { this.Set(ref this.alertValue, value, nameof(this.AlertValue)); }
        }

        [DataMember, ProtoMember(32)]
        public float DangerValue
        {
            get { return this.dangerValue; }
            set { this.Set(ref this.dangerValue, value, nameof(this.DangerValue)); }
        }

        [DataMember, ProtoMember(33)]
        public float CrankIsentropicExponent
        {
            get { return this.crankIsentropicExponent; }
            set { this.Set(ref this.crankIsentropicExponent, value, nameof(this.CrankIsentropicExponent)); }
        }

        [DataMember, ProtoMember(34)]
        public float HeadIsentropicExponent
        {
            get { return this.headIsentropicExponent; }
            set { this.Set(ref this.headIsentropicExponent, value, nameof(this.HeadIsentropicExponent)); }
        }

        #endregion

        #region Not persisted

        /// <summary>
        /// The parent id: the throw the cylinder belongs to.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public Guid ThrowId
        {
            get { return this.ParentId; }
            set { this.ParentId = value; }
        }

        [IgnoreDataMember, ProtoIgnore, Value(Name = nameof(ParentId))]
        public RecipThrow Parent
        {
            get { return this.ResolveFromAttribute<RecipThrow>(() => this.Parent, nameof(this.Parent)); }
            set { }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public string VerboseName
        {
            get { return this.Name; }
        }

        [IgnoreDataMember, ProtoIgnore, Value(Name = nameof(CrankChannelId))]
        public Channel CrankChannel
        {
            get { return this.ResolveFromAttribute<Channel>(() => this.CrankChannel, nameof(this.CrankChannel)); }
            set { }
        }

        [IgnoreDataMember, ProtoIgnore, Value(Name = nameof(HeadChannelId))]
        public Channel HeadChannel
        {
            get { return this.ResolveFromAttribute<Channel>(() => this.HeadChannel, nameof(this.HeadChannel)); }
            set { }
        }

        [IgnoreDataMember, ProtoIgnore, Value(Name = nameof(HorizontalChannelId))]
        public Channel HorizontalChannel
        {
            get { return this.ResolveFromAttribute<Channel>(() => this.HorizontalChannel, nameof(this.HorizontalChannel)); }
            set { }
        }

        [IgnoreDataMember, ProtoIgnore, Value(Name = nameof(VerticalChannelId))]
        public Channel VerticalChannel
        {
            get { return this.ResolveFromAttribute<Channel>(() => this.VerticalChannel, nameof(this.VerticalChannel)); }
            set { }
        }

        /// <summary>
        /// Lengths are held in inches.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public Guid LengthUnitImperialId
        {
            get { return Unit.InchId; }
            set { }
        }

        /// <summary>
        /// Pressures are held in PSI.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public Guid PressureUnitImperialId
        {
            get { return Unit.PSIId; }
            set { }
        }

        /// <summary>
        /// Temperatures are held in degrees Fahrenheit.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public Guid TemperatureUnitFWId
        {
            get { return Unit.FahrenheitId; }
            set { }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public float HorizontalCalcCenterGapDisplay
        {
            get { return this.HorizontalCalcCenterGapFW; }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public float VerticalCalcCenterGapDisplay
        {
            get { return this.VerticalCalcCenterGapFW; }
        }

        /// <summary>
        /// Values that are not a RecipOffsetType are ignored.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public RecipOffsetType SafeHorizontalOffsetType
        {
            get { return (RecipOffsetType)this.HorizontalOffsetType; }
            set
            {
                if (Enum.IsDefined(typeof(RecipOffsetType), value))
                    this.HorizontalOffsetType = (int)value;
            }
        }

        /// <summary>
        /// Values that are not a RecipOffsetType are ignored.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public RecipOffsetType SafeVerticalOffsetType
        {
            get { return (RecipOffsetType)this.VerticalOffsetType; }
            set
            {
                if (Enum.IsDefined(typeof(RecipOffsetType), value))
                    this.VerticalOffsetType = (int)value;
            }
        }

        /// <summary>
        /// Values that are not a RecipPistonMaterialType are ignored.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public RecipPistonMaterialType SafeRecipPistonMaterial
        {
            get { return (RecipPistonMaterialType)this.RecipPistonMaterial; }
            set
            {
                if (Enum.IsDefined(typeof(RecipPistonMaterialType), value))
                    this.RecipPistonMaterial = (int)value;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The cylinder pressure channels in the store.
        /// </summary>
        public static IEnumerable<Channel> DefinedCylinderPressureChannels(IStore store)
        {
            return store.All<Channel>(new Channel()).Where(ch => ch.TypeId == Channel.CylinderPressureChannelType);
        }

        /// <summary>
        /// The rod position channels in the store.
        /// </summary>
        public static IEnumerable<Channel> DefinedRodPositionChannels(IStore store)
        {
            return store.All<Channel>(new Channel()).Where(ch => ch.TypeId == Channel.RodPositionChannelType);
        }

        /// <summary>
        /// The crank and head pressure channels of one cylinder are phased by one trigger: the
        /// measurement activity of both is brought in line with the trigger of
        /// <paramref name="channel"/>.
        /// </summary>
        public void UpdateCylPressMeasurementActivity(Channel channel)
        {
            foreach (var pressureChannel in new[] { this.CrankChannel, this.HeadChannel })
            {
                if (pressureChannel.IsNotNull())
                {
                    pressureChannel.UpdateMeasurementActivity(pressureChannel.IsActive, channel.PhaseTriggerAssociation);
                }
            }
        }

        #endregion
    }
}
