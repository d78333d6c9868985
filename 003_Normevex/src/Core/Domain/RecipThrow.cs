/*
 * Holds one reciprocating throw's configuration as a persisted record: crank geometry, weights,
 * ambient pressure, frame, rotation and throw type, name and template link, serialized through
 * DataContract and numbered protobuf members. Display-unit properties convert user values into
 * stored fields, and each Base length setter raises change notices for two derived conversion
 * factors, which are recomputed from the crank geometry on every read. Against an IStore, the
 * record gathers its cylinders and related channels, supplies two validation checks that return
 * Advisory results, and has callbacks. After creation a callback assigns the next creation number,
 * and on send another recomputes the parts weight of the affected throws.
 */
namespace Normevex.Core.Domain
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Forms;
    using Model;
    using Newtonsoft.Json;
    using ProtoBuf;
    using Normevex.Core.Model.Meta;
    using Normevex.Core.Extensions;
    using Normevex.Core.Client;
    using Normevex.Core.Client.Helpers;
    using Interfaces;
    using SubSonic.SqlGeneration.Schema;
    using System.Runtime.Serialization;
    using System.Reflection;
    using System.Text;
    using Normevex.Core.Domain.CMS;
    /// <summary>
    /// The recipthrow.
    /// </summary>
    [DataContract, ProtoContract,Aggregate]
    public class RecipThrow : Record, IChild2,ITemplateRoot,IViewSelectable,IAsset,Normevex.Core.Interfaces.INamed
    {
        /// <summary>
        /// StringTable keys and check names handed to Advisory; the first pair belongs to
        /// CheckUnusedRecipAssignment, the second to CheckRecipChannelsOnSameUMM.
        /// </summary>
        public const string UnusedRecipThrowCheckError = "UnusedRecipThrowCheckError";
        public const string UnusedRecipThrowCheck = "UnusedRecipThrowCheck";
        public const string RecipChannelsOnSameUMMCheckError = "ChannelsOnSameUMMCheckError";
        public const string RecipChannelsOnSameUMMCheck = "RecipChannelsOnSameUMMCheck";

        /// <summary>
        /// Backing fields. The four pin, rod and clearance lengths hold the output of the unit's
        /// Convert call. connectingRodLength and stroke hold values in the LengthUnitImperial unit,
        /// because their UI properties convert to and from that unit. The weight fields follow
        /// WeightUnitImperial, and ambientPressure follows PressureUnitImperial.
        /// </summary>
        private Guid parentId = Guid.Empty;
        private float pintToPistonLength;
        private float pinToTransducerLength;
        private float rodToTransducerLength;
        private float pistonClearance;        
        private float triggerAngle;
        private Guid unitId = Guid.Empty;
        private Guid clearanceUnitId = Guid.Empty;
        private float connectingRodLength;
        private float pistonAngle;
        private float stroke;
        private float ambientPressure;
        private int frameType;
        private int rotationDirection;
        private float crossheadAndPinWeight;
        private float pistonAndRodWeight;
        private bool useCrossheadPinWeightInTotal;
        private Guid weightUnitId = Guid.Empty;
        private Guid pressureUnitId = Guid.Empty;
        private float recipPartsWeight;
        private int recipThrowType;
        private string recipThrowName = string.Empty;
        private int throwCreationNumber;
        private Guid templateId = Guid.Empty;
        private float rodReversalThreshold;
        /// <summary>
        /// Starts at 1200, the same value as the DefaultValue attribute on MaxMachineRpm.
        /// </summary>
        private float maxMachineRpm = 1200f;

        /// <summary>
        /// The templates used to generate recip assets
        /// </summary>
        public static Guid RecipSingleCylinderTemplateId = new Guid("8f9f798d-4f56-4399-be44-bdc920686ee6");
        public static Guid RecipDualCylinderTemplateId = new Guid("cc532f82-f8be-4fff-986e-b72078567dcc");

                /// <summary>
                /// Gives the record framework a query typed to RecipThrow and bound to this
                /// instance.
                /// </summary>
                protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<RecipThrow>(this);
        }



        /// <summary>
        /// Display value; reads convert the stored Base value back through LengthUnit, writes
        /// convert forward. When LengthUnit resolves to null, reads return 0 and writes store 0,
        /// discarding the input.
        /// </summary>
        [IgnoreDataMember, SubSonicIgnore, UnitAssociation(from: "4abf4465-c2e7-4e1b-9aec-70a0fbfa0142", IsConfigReadOnly =true)]
        public float PinToPistonLength
        {
            get { return this.LengthUnit?.ConvertBack(this.BasePinToPistonLength) ?? 0; }
            set { this.BasePinToPistonLength = this.LengthUnit?.Convert(value) ?? 0; }
        }
        /// <summary>
        /// Gets or sets the pin to piston length.
        /// </summary>
        /// <value>
        /// The pin to piston length.
        /// </value>
        [DataMember,ProtoMember(1)]
        public float BasePinToPistonLength
        {
            get { return this.pintToPistonLength; }
            // The notice carries the display property's name, then both conversion factors are
            // announced because each one reads this length.
            set { this.Set(ref this.pintToPistonLength, value, nameof(PinToPistonLength)); this.NotifyConversionFactors(); }
        }

        /// <summary>
        /// Gets or sets the pin to transducer length.
        /// </summary>
        /// <value>
        /// The pin to transducer length.
        /// </value>
        [IgnoreDataMember, SubSonicIgnore, UnitAssociation(from: "4abf4465-c2e7-4e1b-9aec-70a0fbfa0142", IsConfigReadOnly = true)]
        public float PinToTransducerLength
        {
            // Same pattern as PinToPistonLength: LengthUnit round trip, and 0 when no unit
            // resolves.
            get { return this.LengthUnit?.ConvertBack(this.BasePinToTransducerLength) ?? 0; }
            set { this.BasePinToTransducerLength = this.LengthUnit?.Convert(value) ?? 0; }
        }

        /// <summary>
        /// Gets or sets the pin to transducer length.
        /// </summary>
        /// <value>
        /// The pin to transducer length.
        /// </value>
        [DataMember, ProtoMember(2)]
        public float BasePinToTransducerLength
        {
            get { return this.pinToTransducerLength; }
            // PinToTransducerLength feeds both ConversionFactor and AverageAngle, so the factor
            // notices follow the change.
            set { this.Set(ref this.pinToTransducerLength, value, nameof(PinToTransducerLength)); this.NotifyConversionFactors(); }
        }




        /// <summary>
        /// The rod to transducer length.
        /// </summary>
        [IgnoreDataMember, SubSonicIgnore, UnitAssociation(from: "4abf4465-c2e7-4e1b-9aec-70a0fbfa0142", IsConfigReadOnly = true)]
        public float RodToTransducerLength
        {
            // LengthUnit round trip; a null unit yields 0 in both directions.
            get { return this.LengthUnit?.ConvertBack(this.BaseRodToTransducerLength) ?? 0; }
            set { this.BaseRodToTransducerLength = this.LengthUnit?.Convert(value) ?? 0; }
        }

        /// <summary>
        /// The rod to transducer length.
        /// </summary>
        [DataMember, ProtoMember(3)]
        public float BaseRodToTransducerLength
        {
            get { return this.rodToTransducerLength; }
            set { this.Set(ref this.rodToTransducerLength, value, nameof(this.RodToTransducerLength)); this.NotifyConversionFactors(); }
        }

        /// <summary>
        /// Gets or sets the piston clearance.
        /// </summary>
        /// <value>
        /// The piston clearance.
        /// </value>
        [IgnoreDataMember, SubSonicIgnore, UnitAssociation(from: "4abf4465-c2e7-4e1b-9aec-70a0fbfa0142", IsConfigReadOnly = true)]
        public float PistonClearance
        {
            // Converted through ClearanceUnit rather than LengthUnit, so the clearance can use a
            // unit of its own selected by ClearanceUnitId.
            get { return this.ClearanceUnit?.ConvertBack(this.BasePistonClearance) ?? 0; }
            set { this.BasePistonClearance = this.ClearanceUnit?.Convert(value) ?? 0; }
        }

        /// <summary>
        /// Gets or sets the piston clearance.
        /// </summary>
        /// <value>
        /// The piston clearance.
        /// </value>
        [DataMember,ProtoMember(4)]
        public float BasePistonClearance
        {
            get { return this.pistonClearance; }
            set { this.Set(ref this.pistonClearance, value, nameof(PistonClearance)); this.NotifyConversionFactors(); }
        }
        /// <summary>
        /// The Minimum and Maximum attributes on TriggerAngle and PistonAngle name these two
        /// properties, bounding both angles to 0..360.
        /// </summary>
        [SubSonicIgnore, IgnoreDataMember]
        public float MinimumAngle { get { return 0; } }
        [SubSonicIgnore, IgnoreDataMember]
        public float MaximumAngle { get { return 360; } }
        /// <summary>
        /// Gets or sets the trigger angle.
        /// </summary>
        /// <value>
        /// The trigger angle.
        /// </value>
        [DataMember, ProtoMember(6), Range, Minimum(nameof(MinimumAngle)), Maximum(nameof(MaximumAngle)), UnitAssociation(from: "00399c02-0035-4655-b09a-2c44f11aab3e", IsConfigReadOnly = true)]
        public float TriggerAngle
        {
            // Stored with no unit conversion and read by ConversionFactor as degrees.
            get { return this.triggerAngle; }
            set { this.Set(ref this.triggerAngle, value, "TriggerAngle"); this.NotifyConversionFactors(); }
        }

        /// <summary>
        /// Gets or sets the parent id.
        /// </summary>
        /// <value>
        /// The parent id.
        /// </value>
        [DataMember, ProtoMember(8), Parent(typeof(Measurement))]
        public Guid ParentId
        {
            // Guid.Empty means no parent. BeforeSend recalculates parts weight for throws in that
            // state, and IsAssignedRodDropThrow matches this id against channel ids.
            get { return this.parentId; }
            set { this.Set(ref this.parentId, value, "ParentId"); }
        }

        /// <summary>
        /// Gets or sets the unit id.
        /// </summary>
        /// <value>
        /// The unit id.
        /// </value>
        [DataMember, ProtoMember(9), ScaleType("ac6e0c95-4fe4-402a-839d-c435f300965e")]
        public Guid LengthUnitId
        {
            // Selects the unit that LengthUnit resolves through its Value attribute.
            get { return this.unitId; }
            set { this.Set(ref this.unitId, value, "LengthUnitId"); }
        }

        /// <summary>
        /// The length unit.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, Value(Name = "LengthUnitId", IsStatic = true)]
        public Unit LengthUnit
        {
            // Resolved through the Value attribute, which names LengthUnitId. The setter only
            // places a value in the cache and leaves LengthUnitId unchanged.
            get { return this.ResolveFromAttribute<Unit>(() => this.LengthUnit); }
            set { this.Cache(value, nameof(this.LengthUnit)); }
        }

        /// <summary>
        /// The length unit imperial id.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public Guid LengthUnitImperialId
        {
            // Fixed to Unit.InchId; the setter discards any value, so serialization or binding
            // cannot change it.
            get { return Unit.InchId; }
            set { }
        }

        /// <summary>
        /// The length unit imperial.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, Value(Name = nameof(LengthUnitImperialId), IsStatic = true)]
        public Unit LengthUnitImperial
        {
            // The target unit that the pin lengths are converted into before the factor formulas
            // use them.
            get { return this.ResolveFromAttribute<Unit>(() => this.LengthUnitImperial); }
            set { this.Cache(value, nameof(this.LengthUnitImperial)); }
        }

        /// <summary>
        /// Gets or sets the unit id.
        /// </summary>
        /// <value>
        /// The unit id.
        /// </value>
        [DataMember, ProtoMember(10)]
        public Guid ClearanceUnitId
        {
            // Selects the unit for PistonClearance, independent of LengthUnitId.
            get { return this.clearanceUnitId; }
            set { this.Set(ref this.clearanceUnitId, value, "ClearanceUnitId"); }
        }

        /// <summary>
        /// The unit.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore,Value(Name = "ClearanceUnitId",IsStatic=true)]
        public Unit ClearanceUnit
        {
            get { return this.ResolveFromAttribute<Unit>(() => this.ClearanceUnit); }
            set { this.Cache(value, nameof(this.ClearanceUnit)); }
        }

        /// <summary>
        /// Gets or sets the instantaneous conversion factor.
        /// </summary>
        /// <value>
        /// The instantaneous conversion factor.
        /// </value>
        [IgnoreDataMember,SubSonicIgnore, ProtoMember(11)]
        public double InstantaneousConversionFactor
        {
            get
            {
                // Both pin lengths are first converted from the display unit into
                // LengthUnitImperial. A missing LengthUnit makes each one 0, so the factor becomes
                // 0 divided by the local length.
                return ConversionFactor(this.TriggerAngle, this.LengthUnit?.ConvertTo(this.PinToPistonLength,this.LengthUnitImperial) ?? 0, this.LengthUnit?.ConvertTo(this.PinToTransducerLength, this.LengthUnitImperial) ?? 0, this.ConnectingRodLength, this.Stroke);
            }
            // A recomputed value: an incoming protobuf or binding value is dropped.
            set
            {
            }
        }

        /// <summary>
        /// Gets or sets the average conversion factor.
        /// </summary>
        /// <value>
        /// The average conversion factor.
        /// </value>
        [IgnoreDataMember,SubSonicIgnore, ProtoMember(12)]
        public double AverageConversionFactor
        {
            // Pin-to-piston length in the imperial unit divided by AverageAngle. With
            // pin-to-piston 20 and AverageAngle 15.207, the result is about 1.315.
            get { return (this.LengthUnit?.ConvertTo(this.PinToPistonLength,this.LengthUnitImperial) ?? 0) / this.AverageAngle; }
            set
            {
            }
        }

        /// <summary>
        /// Both factors are computed on read, so their change notices must be raised whenever an
        /// input changes.
        /// </summary>
        private void NotifyConversionFactors()
        {
            Notify(nameof(AverageConversionFactor));
            Notify(nameof(InstantaneousConversionFactor));
        }

        /// <summary>
        /// the connection rod length.
        /// </summary>
        [DataMember, ProtoMember(13), NotNegative, UnitAssociation(from: "4abf4465-c2e7-4e1b-9aec-70a0fbfa0142", IsConfigReadOnly = true)]
        public float ConnectingRodLength
        {
            get { return this.connectingRodLength; }
            // Also announces ConnectingRodLengthUI, so the display value refreshes together with
            // the stored imperial value.
            set { this.Set(ref this.connectingRodLength, value, nameof(this.ConnectingRodLength)); this.Notify(nameof(this.ConnectingRodLengthUI)); this.NotifyConversionFactors(); }
        }
        
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public float ConnectingRodLengthUI
        {
            // The getter converts the stored imperial value into LengthUnit for display; the
            // setter converts user input from LengthUnit back into the imperial unit. With no
            // LengthUnit the setter stores 0.
            get { return this.LengthUnitImperial?.ConvertTo(this.ConnectingRodLength, this.LengthUnit) ?? 0; }
            set { this.ConnectingRodLength = this.LengthUnit?.ConvertTo(value, LengthUnitImperial) ?? 0; }
        }

        /// <summary>
        /// Gets or sets the piston angle.
        /// </summary>
        /// <value>
        /// The piston angle.
        /// </value>
        [DataMember, ProtoMember(14), Range, Minimum(nameof(MinimumAngle)), Maximum(nameof(MaximumAngle)), UnitAssociation(from: "00399c02-0035-4655-b09a-2c44f11aab3e", IsConfigReadOnly = true)]
        public float PistonAngle
        {
            get { return this.pistonAngle; }
            set { this.Set(ref this.pistonAngle, value, "PistonAngle"); this.NotifyConversionFactors(); }
        }

        /// <summary>
        /// the stroke.
        /// </summary>
        [DataMember, ProtoMember(15), NotNegative, LessThan("ConnectingRodLength"), UnitAssociation(from: "4abf4465-c2e7-4e1b-9aec-70a0fbfa0142", IsConfigReadOnly = true)]
        public float Stroke
        {
            get { return this.stroke; }
            // The attributes require Stroke to be non-negative and less than ConnectingRodLength.
            // This setter announces StrokeUI but not the conversion factors.
            set { this.Set(ref this.stroke, value, nameof(this.Stroke)); this.Notify(nameof(this.StrokeUI)); }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public float StrokeUI
        {
            // Display conversion for the stroke, the same as ConnectingRodLengthUI.
            get { return this.LengthUnitImperial?.ConvertTo(this.Stroke, this.LengthUnit) ?? 0; }
            set { this.Stroke = this.LengthUnit?.ConvertTo(value, LengthUnitImperial) ?? 0; }
        }

        /// <summary>
        /// the average angle.
        /// </summary>
        [IgnoreDataMember, UnitAssociation(from: "00399c02-0035-4655-b09a-2c44f11aab3e", IsConfigReadOnly = true)]
        public float AverageAngle
        {
            get
            {
                var radius = this.Stroke / 2;
                // With rod length L and radius r equal to half the stroke, the value is
                // (sqrt(L²+r²) − L)/2 + r + pin-to-transducer in the imperial unit. With L 30,
                // stroke 10 and transducer 10: sqrt(925) ≈ 30.414, 0.414/2 = 0.207, +5 +10 =
                // 15.207.
                return (float)((Math.Sqrt(Math.Pow(this.ConnectingRodLength, 2) + Math.Pow(radius, 2)) - this.ConnectingRodLength) / 2 + radius + (this.LengthUnit?.ConvertTo(this.PinToTransducerLength, this.LengthUnitImperial) ?? 0));
            }
            // Derived value; assignments are ignored.
            set { }
        }

        /// <summary>
        /// the ambient pressure.
        /// </summary>
        [DataMember, ProtoMember(16), NotNegative, UnitAssociation(from: "832f14ad-5fd7-42fc-bbc8-3bed08c56129", IsConfigReadOnly = true)]
        public float AmbientPressure
        {
            // Stored in the PressureUnitImperial unit; AmbientPressureUI converts it for display.
            get { return this.ambientPressure; }
            set { this.Set(ref this.ambientPressure, value, "AmbientPressure"); }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public float AmbientPressureUI
        {
            get { return this.PressureUnitImperial?.ConvertTo(this.AmbientPressure, this.PressureUnit) ?? 0; }
            // Converts user input from PressureUnit into the imperial unit; a null PressureUnit
            // stores 0.
            set { this.AmbientPressure = this.PressureUnit?.ConvertTo( value, PressureUnitImperial) ?? 0; }
        }

        /// <summary>
        /// The frame type.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore,SubSonicIgnore]
        public RecipThrowFrameType SafeFrameType
        {
            get { return (RecipThrowFrameType)this.frameType; }
            // The value is written only when UseActiveRecord is set and the value appears among
            // the Item2 entries of AvailableFrameTypes. Otherwise the stored value stays as it
            // was. The change notice is raised in both cases.
            set { if (this.UseActiveRecord && this.AvailableFrameTypes.Any(tuple => tuple.Item2 == (int)value)) this.FrameType = (int)value; this.Notify(nameof(SafeFrameType)); }
        }

        /// <summary>
        /// frameType
        /// </summary>
        [DataMember, ProtoMember(17)]
        public int FrameType
        {
            // The raw integer that is persisted; SafeFrameType casts it to the enum without
            // checking the range.
            get { return this.frameType; }
            set { this.Set(ref this.frameType, value, nameof(this.FrameType)); }
        }

        /// <summary>
        /// The available frame types.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public IEnumerable<Tuple<string, int>> AvailableFrameTypes
        {
            // Built from the RecipThrowFrameType enum through Resolve, and the setter caches a
            // replacement list; SafeFrameType checks against these pairs.
            get { return this.Resolve(() => Enumeration.BuildResult(typeof(RecipThrowFrameType), true)); }
            set { this.Cache(value, "AvailableFrameTypes"); }
        }

        /// <summary>
        /// The rotation direction.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public DirectionOfRotation SafeRotationDirection
        {
            get { return (DirectionOfRotation)this.rotationDirection; }
            // Same guarded write as SafeFrameType, checked against AvailableRotationDirections.
            set { if (this.UseActiveRecord && this.AvailableRotationDirections.Any(tuple => tuple.Item2 == (int)value)) this.RotationDirection = (int)value; this.Notify(nameof(SafeRotationDirection)); }
        }

        /// <summary>
        /// rotation direction.
        /// </summary>
        [DataMember, ProtoMember(18)]
        public int RotationDirection
        {
            get { return this.rotationDirection; }
            set { this.Set(ref this.rotationDirection, value, nameof(this.RotationDirection)); }
        }

        /// <summary>
        /// The available rotation directions.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public IEnumerable<Tuple<string, int>> AvailableRotationDirections
        {
            get { return this.Resolve(() => Enumeration.BuildResult(typeof(DirectionOfRotation), true)); }
            set { this.Cache(value, "AvailableRotationDirections"); }
        }

        /// <summary>
        /// the weight.
        /// </summary>
        [DataMember, ProtoMember(19), NotNegative, UnitAssociation(from: "378a76c9-498a-4ffb-98ff-88384f422eca", IsConfigReadOnly = true)]
        public float CrossheadAndPinWeight
        {
            get { return this.crossheadAndPinWeight; }
            // Stored in the WeightUnitImperial unit and announces the UI property as well.
            set { this.Set(ref this.crossheadAndPinWeight, value, nameof(this.CrossheadAndPinWeight)); this.Notify(nameof(this.CrossheadAndPinWeightUI)); }
        }
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public float CrossheadAndPinWeightUI
        {
            get { return this.WeightUnitImperial?.ConvertTo(this.CrossheadAndPinWeight, this.WeightUnit) ?? 0; }
            // Converts between the stored imperial weight and WeightUnit; with no WeightUnit the
            // setter stores 0.
            set { this.CrossheadAndPinWeight = this.WeightUnit?.ConvertTo(value, WeightUnitImperial) ?? 0; }
        }
        /// <summary>
        /// the weight.
        /// </summary>
        [DataMember, ProtoMember(20), NotNegative, UnitAssociation(from: "378a76c9-498a-4ffb-98ff-88384f422eca", IsConfigReadOnly = true)]
        public float PistonAndRodWeight
        {
            get { return this.pistonAndRodWeight; }
            // Same storage and notice scheme as CrossheadAndPinWeight.
            set { this.Set(ref this.pistonAndRodWeight, value, nameof(this.PistonAndRodWeight)); this.Notify(nameof(this.PistonAndRodWeightUI)); }
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public float PistonAndRodWeightUI
        {
            get { return this.WeightUnitImperial?.ConvertTo(this.PistonAndRodWeight, this.WeightUnit) ?? 0; }
            set { this.PistonAndRodWeight = this.WeightUnit?.ConvertTo(value, WeightUnitImperial) ?? 0; }
        }
        [DataMember, ProtoMember(21)]
        public bool UseCrossheadPinWeightInTotal
        {
            // Decides whether CalculateRecipPartsWeight adds the crosshead-and-pin weight.
            get { return this.useCrossheadPinWeightInTotal; }
            set { this.Set(ref this.useCrossheadPinWeightInTotal, value, nameof(this.UseCrossheadPinWeightInTotal)); }
        }

        /// <summary>
        /// The weight unit id.
        /// </summary>
        [DataMember, ProtoMember(22), ScaleType("528e2c04-5b84-49b3-86d2-8f814c776dff")]
        public Guid WeightUnitId
        {
            get { return this.weightUnitId; }
            set { this.Set(ref this.weightUnitId, value, nameof(this.WeightUnitId)); }
        }

        /// <summary>
        /// The internal weight unit.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, Value(Name = "WeightUnitId", IsStatic = true)]
        public Unit WeightUnit
        {
            // Resolved through the Value attribute that names WeightUnitId; the setter only
            // caches.
            get { return this.ResolveFromAttribute<Unit>(() => this.WeightUnit); }
            set { this.Cache(value, nameof(this.WeightUnit)); }
        }

        /// <summary>
        /// The internal weight unit imperial.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public Guid WeightUnitImperialId
        {
            // Fixed to Unit.PoundId; the setter discards any value.
            get { return Unit.PoundId; }
            set { }
        }

        /// <summary>
        /// The internal weight unit imperial.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, Value(Name = nameof(WeightUnitImperialId), IsStatic = true)]
        public Unit WeightUnitImperial
        {
            get { return this.ResolveFromAttribute<Unit>(() => this.WeightUnitImperial); }
            set { this.Cache(value, nameof(this.WeightUnitImperial)); }
        }

        /// <summary>
        /// The pressure unit id.
        /// </summary>
        [DataMember, ProtoMember(23), ScaleType("a48119cb-aa69-4929-bc4a-9b58158f34c0")]
        public Guid PressureUnitId
        {
            get { return this.pressureUnitId; }
            set { this.Set(ref this.pressureUnitId, value, nameof(this.PressureUnitId)); }
        }

        /// <summary>
        /// The internal pressure unit.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, Value(Name = "PressureUnitId", IsStatic = true)]
        public Unit PressureUnit
        {
            // Resolved through the Value attribute that names PressureUnitId; the setter only
            // caches.
            get { return this.ResolveFromAttribute<Unit>(() => this.PressureUnit); }
            set { this.Cache(value, nameof(this.PressureUnit)); }
        }

        /// <summary>
        /// The internal pressure unit imperial.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore,SubSonicIgnore]
        public Guid PressureUnitImperialId
        {
            // Fixed to Unit.PSIId; the setter discards any value.
            get { return Unit.PSIId; }
            set { }
        }

        /// <summary>
        /// The internal pressure unit imperial.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, Value(Name = nameof(PressureUnitImperialId), IsStatic = true)]
        public Unit PressureUnitImperial
        {
            get { return this.ResolveFromAttribute<Unit>(() => this.PressureUnitImperial); }
            set { this.Cache(value, nameof(this.PressureUnitImperial)); }
        }

        /// <summary>
        /// The total weight.
        /// </summary>
        [DataMember, ProtoMember(24), UnitAssociation(from: "378a76c9-498a-4ffb-98ff-88384f422eca", IsConfigReadOnly = true)]
        public float RecipPartsWeight
        {
            // A persisted total that nothing recomputes on read; BeforeSend overwrites it using
            // CalculateRecipPartsWeight.
            get { return this.recipPartsWeight; }
            set { this.Set(ref this.recipPartsWeight, value, nameof(RecipPartsWeight)); }
        }

        /// <summary>
        /// Piston-and-rod weight, plus the crosshead weight only when the flag is set. With 120 and
        /// 80 the result is 200 with the flag and 120 without.
        /// </summary>
        public float CalculateRecipPartsWeight() => this.PistonAndRodWeight +
            (this.UseCrossheadPinWeightInTotal ? this.CrossheadAndPinWeight : 0);

        /// <summary>
        /// The recip throw type.
        /// </summary>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public RecipThrowClass SafeRecipThrowType
        {
            get { return (RecipThrowClass)this.recipThrowType; }
            // Guarded write against AvailableRecipThrowTypes, the same as SafeFrameType; the
            // notice is raised even when the write is rejected.
            set { if (this.UseActiveRecord && this.AvailableRecipThrowTypes.Any(tuple => tuple.Item2 == (int)value)) this.RecipThrowType = (int)value; this.Notify(nameof(SafeRecipThrowType)); }
        }

        [DataMember, ProtoMember(25)]
        public int RecipThrowType
        {
            get { return this.recipThrowType; }
            set { this.Set(ref this.recipThrowType, value, nameof(this.RecipThrowType)); }
        }

        /// <summary>
        /// The available recip throw types.
        /// </summary>
        public IEnumerable<Tuple<string, int>> AvailableRecipThrowTypes
        {
            // Built from RecipThrowClass through Resolve. Unlike the other lists, this one carries
            // no ignore attributes.
            get { return this.Resolve(() => Enumeration.BuildResult(typeof(RecipThrowClass), true)); }
            set { this.Cache(value, "AvailableRecipThrowTypes"); }
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        [DataMember, ProtoMember(26), IllegalCharacters(@"` * ' "" ; [ ] { } \ ? |", nameof(Name))]
        public string Name
        {
            // The IllegalCharacters attribute lists the characters that Name may not contain.
            get { return this.recipThrowName; }
            set 
            { 
                this.Set(ref this.recipThrowName, value, nameof(this.Name));
                // Grid refresh runs only for an active record that is attached to a store.
                if (this.UseActiveRecord && this.Store.IsNotNull())
                    UI.SetGridItem(UI.CurrentGridItem);
            }
        }

        [IgnoreDataMember,ProtoIgnore]
        public string VerboseName
        {
            // Reads the same field as Name. The setter caches under VerboseName and never changes
            // what the getter returns.
            get { return this.recipThrowName; }
            set { this.Cache(value, nameof(this.VerboseName)); }
        }

        [DataMember, ProtoMember(30)]
        public int ThrowCreationNumber
        {
            // Filled in by SetInitialActivity after creation.
            get { return this.throwCreationNumber; }
            set { this.Set(ref this.throwCreationNumber, value, nameof(this.ThrowCreationNumber)); }
        }
        [Callback("AfterCreate", Against = typeof(RecipThrow))]
        public void SetInitialActivity(RecipThrow rt)
        {
             // Uses the created record rt and its own store, and passes the ThrowCreationNumber
             // property to SetNextRecordValue.
             SetNextRecordValue(rt, rt.Store, rt.GetType().GetProperty(nameof(this.ThrowCreationNumber)));
        }



        /// <summary>
        /// The template id.
        /// </summary>
        [DataMember,ProtoMember(27)]
        public Guid TemplateId
        {
            get { return this.templateId; }
            set { this.Set(ref this.templateId, value, nameof(TemplateId)); }
        }
        /// <summary>
        /// Bounds RodReversalThreshold to 0..100 through the Minimum and Maximum attributes.
        /// </summary>
        [SubSonicIgnore, IgnoreDataMember]
        public float MinimumPercentage { get { return 0; } }
        [SubSonicIgnore, IgnoreDataMember]
        public float MaximumPercentage { get { return 100; } }
        [DataMember, ProtoMember(28), Range, Minimum(nameof(MinimumPercentage)), Maximum(nameof(MaximumPercentage))]
        public float RodReversalThreshold
        {
            get { return this.rodReversalThreshold; }
            set { this.Set(ref this.rodReversalThreshold, value, nameof(this.RodReversalThreshold)); }
        }

        /// <summary>
        /// The max machine RPM.
        /// </summary>
        [DataMember, ProtoMember(31), System.ComponentModel.DefaultValue(1200)]
        public float MaxMachineRpm
        {
            get { return this.maxMachineRpm; }
            set { this.Set(ref this.maxMachineRpm, value, nameof(MaxMachineRpm)); }
        }

        /// <summary>
        /// Slider-crank geometry. distanceForThrow is r·cosθ + sqrt(L² − (r·sinθ)²), and the result
        /// is pin-to-piston divided by (transducer + L + r − distanceForThrow). At θ 0 the distance
        /// is L + r, so the result is pin-to-piston divided by transducer. With stroke 10, L 30, θ
        /// 90, pin-to-piston 20 and transducer 10: distance ≈ 29.58, divisor ≈ 15.42, result ≈
        /// 1.297.
        /// </summary>
        private double ConversionFactor(float B9_angle, float B3_pinToPistonLength, float B4_pintToTransducerLength, float B5_connectingRodLength, float B6_stroke)
        {
             var radius = B6_stroke / 2;
             var radiansFromAngle = B9_angle * Math.PI / 180.0;
             // When r·sinθ exceeds L, Math.Sqrt receives a negative number and returns NaN, which
             // carries through to the result.
             var distanceForThrow = radius * Math.Cos(radiansFromAngle) + Math.Sqrt(Math.Pow(B5_connectingRodLength, 2) - Math.Pow(radius * Math.Sin(radiansFromAngle), 2));
             var localLength = B4_pintToTransducerLength + (B5_connectingRodLength + radius) - distanceForThrow;
             return B3_pinToPistonLength / localLength;
        }

        #region overrides

        public override IList<Record> GetBranch(SubSonic.Repository.IRepository repository)
        {
            // Extends the base branch with every RecipCylinder in the repository whose ThrowId
            // equals this throw's Id.
            var toReturn = base.GetBranch(repository);
            toReturn.Append(repository.All<RecipCylinder>().Where(cyl => cyl.ThrowId == this.Id));
            return toReturn;
        }

        public override System.Collections.Generic.IList<Func<IStore, Advisory>> GetValidations()
        {
            // Lists the two checks, the channels-on-same-module check first and the unused-throw
            // check second; each takes a store and returns an Advisory.
            var toReturn = new List<Func<IStore, Advisory>>();
            toReturn.Append(new List<Func<IStore, Advisory>>() { CheckRecipChannelsOnSameUMM, CheckUnusedRecipAssignment });
            return toReturn;
        }

        /// <summary>
        /// Gathers the cylinders for the throw, then each IsRecipAssociated relationship whose
        /// ChildId is the throw or one of those cylinders. For each relationship it looks up the
        /// channel whose Id equals the relationship's ParentId. Channels that are not found are
        /// skipped. Two relationships that point to the same channel add that channel twice.
        /// </summary>
        public static IEnumerable<Channel> AssociatedRecipVibrationChannels(IStore store, Guid throwId)
        {
            var assignedRecipChannelList = new List<Channel>();
            var cylinderList = store.All<RecipCylinder>(new RecipCylinder()).ToList().Where(cyl => cyl.ThrowId == throwId).ToList();
            foreach(var recipRelationship in store.All<Relationship>(new Relationship()).Where(r => r.TypeId == Relationship.IsRecipAssociated
                && (r.ChildId == throwId || cylinderList.Any(cyl => r.ChildId == cyl.Id))))
            {
                var recipChannel = store.All<Channel>(new Channel()).FirstOrDefault(c => c.Id == recipRelationship.ParentId);
                if(recipChannel.IsNotNull())
                    assignedRecipChannelList.Add(recipChannel);
            }
            return assignedRecipChannelList;
        }

        /// <summary>
        /// Always returns an Advisory for the Name field. The message stays empty unless the
        /// condition below finds the throw unused.
        /// </summary>
        Advisory CheckUnusedRecipAssignment(IStore store)
        {
            string errorString = string.Empty;
            // The throw counts as unused only if every cylinder has no crank, head, vertical or
            // horizontal channel and no recip vibration channel exists. A throw with zero
            // cylinders passes All() and counts as unused unless it has a recip vibration channel
            // or is an assigned rod-drop throw.
            if (store.All<RecipCylinder>(new RecipCylinder()).ToList().Where(cyl => cyl.ThrowId == this.Id).All(cyl => cyl.CrankChannelId == Guid.Empty && cyl.HeadChannelId == Guid.Empty
            && cyl.VerticalChannelId == Guid.Empty && cyl.HorizontalChannelId == Guid.Empty) && AssociatedRecipVibrationChannels(store, this.Id).Any() == false && !this.IsAssignedRodDropThrow(store))
            {
                // The text is looked up from the string table by key.
                errorString = StringTable.Get(UnusedRecipThrowCheckError);
            }
            return new Advisory(this.Id,nameof(Name),errorString,UnusedRecipThrowCheck,typeof(RecipThrow));
        }

        bool IsAssignedRodDropThrow(IStore store)
        {
            // True only for an instrument-based throw whose ParentId matches a channel of the
            // rod-drop type.
            return this.RecipThrowType == (int)RecipThrowClass.RecipInstrumentBased && store.All<Channel>(new Channel()).Any(ch => ch.Id == this.ParentId && ch.TypeId == Channel.RodDropChannelType);
        }

        /// <summary>
        /// Collects the module slot number of each channel tied to the throw and sets an error when
        /// more than one distinct slot appears.
        /// </summary>
        Advisory CheckRecipChannelsOnSameUMM(IStore store)
        {
            string errorString = string.Empty;
            List<RecipCylinder> recipCylinderList = store.All<RecipCylinder>(new RecipCylinder()).ToList().Where(cyl => cyl.ThrowId == this.Id).ToList();
            List<Channel> pressureChannelList = RecipCylinder.DefinedCylinderPressureChannels(store).ToList();
            List<Channel> positionChannelList = RecipCylinder.DefinedRodPositionChannels(store).ToList();
            // Channels that name this throw directly through AssociatedRecipId, apart from the
            // cylinder channel fields.
            List<Channel> assignedRecipChannelList = store.All<Channel>(new Channel()).Where(ch => ch.AssociatedRecipId == this.Id).ToList();

            IList<int> moduleSlotList = new List<int>();
            if (recipCylinderList.IsNotNull())
            {
                foreach (RecipCylinder recipCyl in recipCylinderList)
                {
                    // Horizontal and vertical channels are counted only when the store defines at
                    // least one rod-position channel anywhere.
                    if (positionChannelList.Any())
                    {
                        if (recipCyl.HorizontalChannelId != Guid.Empty)
                        {
                            // Resolves the module through the channel's ModuleId; modules that
                            // cannot be found contribute no slot.
                            var module = store.Single<Module>(recipCyl.HorizontalChannel.ModuleId);
                            if (module.IsNotNull())
                                moduleSlotList.Append(module.SlotNumber);
                        }
                        if (recipCyl.VerticalChannelId != Guid.Empty)
                        {
                            var module = store.Single<Module>(recipCyl.VerticalChannel.ModuleId);
                            if (module.IsNotNull())
                                moduleSlotList.Append(module.SlotNumber);
                        }
                    }

                    // Crank and head channels are counted only when the store defines at least one
                    // cylinder-pressure channel.
                    if (pressureChannelList.Any())
                    {
                        if (recipCyl.CrankChannelId != Guid.Empty)
                        {
                            var module = store.Single<Module>(recipCyl.CrankChannel.ModuleId);
                            if (module.IsNotNull())
                                moduleSlotList.Append(module.SlotNumber);
                        }
                        if (recipCyl.HeadChannelId != Guid.Empty)
                        {
                            var module = store.Single<Module>(recipCyl.HeadChannel.ModuleId);
                            if (module.IsNotNull())
                                moduleSlotList.Append(module.SlotNumber);
                        }
                    }

                    // This runs once for each cylinder, so the same slots repeat; Distinct removes
                    // the repeats. When the throw has no cylinders, these channels are not
                    // counted.
                    if(assignedRecipChannelList.Any())
                    {
                        foreach(var ch in assignedRecipChannelList)
                        {
                            var module = store.Single<Module>(ch.ModuleId);
                            if (module.IsNotNull())
                                moduleSlotList.Append(module.SlotNumber);
                        }
                    }
                }

                // Slots 2 and 2 collapse to one distinct value and pass; slots 2 and 3 give two
                // and produce the error text.
                if (moduleSlotList.Distinct().Count() > 1)
                {
                    errorString = StringTable.Get(RecipChannelsOnSameUMMCheckError);
                }
            }
            return new Advisory(this.Id, nameof(Name), errorString, RecipChannelsOnSameUMMCheck, typeof(RecipThrow));
        }

        public override IList<Record> GetDependencies()
        {
            // The throw itself comes first, followed by its cylinders.
            var toReturn = new List<Record>() { this };

            var cylinders = this.Store.All<RecipCylinder>(new RecipCylinder()).Where(cyl => cyl.ThrowId == this.Id);
            toReturn.Append(cylinders);

            // Adds every cylinder-pressure and rod-position channel in the store, with no filter
            // on this throw.
            var vibeChannels = this.Store.All<Channel>(new Channel()).Where(ch => ch.TypeId == Channel.CylinderPressureChannelType || ch.TypeId == Channel.RodPositionChannelType);
            toReturn.Append(vibeChannels);

            return toReturn;
        }

        /// <summary>
        /// Leaves every field unchanged during template replacement.
        /// </summary>
        public void PreserveFields(int index, Record templateRoot, Record replacementRoot, IEnumerable<TemplateNode> replacementRoots, IStore editStore){ }
        #endregion
        /// <summary>
        /// The throw supplies no default template query.
        /// </summary>
        public Record GetDefaultTemplateQuery() => null;

        [Callback("Send",IsStatic =true)]
        public void BeforeSend()
        {
            // Selects throws with no parent or of the asset-based type, recomputes
            // RecipPartsWeight on each, and writes them back in one UpdateMany call.
            var recipToUpdate = this.Store.All<RecipThrow>(this).Where(t => t.ParentId == Guid.Empty || t.RecipThrowType == (int)RecipThrowClass.RecipAssetBased);
            foreach (var recip in recipToUpdate)
            {
                recip.RecipPartsWeight = recip.CalculateRecipPartsWeight();
            }
            this.Store.UpdateMany(recipToUpdate);
        }

        #region IAsset

        /// <summary>
        /// Gets or sets the view name.
        /// </summary>
        /// <value>
        /// The view name.
        /// </value>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public string ViewName { get; set; }

        /// <summary>
        /// Gets a value indicating whether enable ui.
        /// </summary>
        /// <value>
        /// The enable ui.
        /// </value>
        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public bool EnableUI
        {
            // Always true; this asset never disables its UI.
            get { return true; }
        }

        #endregion
    }
}
