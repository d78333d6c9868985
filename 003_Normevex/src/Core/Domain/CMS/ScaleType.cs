using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Domain.CMS
{
    /// <summary>
    /// To Preferences
    /// </summary>
    [Serializable]
    [ProtoContract]
    public class ScaleType : Record, INamed
    {
        #region Created Constants

        /// <summary>
        /// The gl asse_ displacement.
        /// </summary>
        public const string DisplacementGUID = "F508C7D1-C18C-49C3-A43A-DB9EC72699FC";

        /// <summary>
        /// The gl asse_ acceleration.
        /// </summary>
        public const string AccelerationGUID = "7285382C-A604-462E-ADAA-7DD19F9407F8";

        /// <summary>
        /// The gl asse_ position.
        /// </summary>
        public const string PositionGUID = "F9884FE0-4CEB-4EB7-8F84-A79AF94AD8EC";

        /// <summary>
        /// The gl asse_ temperature.
        /// </summary>
        public const string TemperatureGUID = "d3367ab6-b251-4374-9f24-17cca8372f4e";

        /// <summary>
        /// The gl asse_ length.
        /// </summary>
        public const string LengthGUID = "ac6e0c95-4fe4-402a-839d-c435f300965e";

        /// <summary>
        /// The gl asse_ weight.
        /// </summary>
        public const string WeightGUID = "528e2c04-5b84-49b3-86d2-8f814c776dff";

        /// <summary>
        /// The gl asse_ absolute pressure.
        /// </summary>
        public const string AbsolutePressureGUID = "a48119cb-aa69-4929-bc4a-9b58158f34c0";

        /// <summary>
        /// The gl asse_ gauge pressure.
        /// </summary>
        public const string GaugePressureGUID = "a11b01c2-fef9-4314-b187-694d69a83f23";

        /// <summary>
        /// The display volume gauge pressure for recip units.
        /// </summary>
        public const string DisplacedVolumeGaugePressureGuid = "696cfc5f-3a2c-471f-85f0-61b8af3741a8";

        /// <summary>
        /// The gl asse_ force.
        /// </summary>
        public const string ForceGUID = "2571bbc3-e142-408e-864e-5b55ac13b9c3";

        /// <summary>
        /// Recip Crank Angle Guid
        /// </summary>
        public const string RecipCrankAngleGUID = "d1399f5e-d53c-4599-be2f-a866ee78d9b2";

        /// <summary>
        /// Recip Displaced Volume Guid
        /// </summary>
        public const string RecipDisplacedVolumeGUID = "cfd63e61-f2d7-4180-8f8f-b0c95f29653f";

        /// <summary>
        /// The GUID for Displaced Volume Displacement scale types.
        /// </summary>
        public const string DisplacedVolumeDisplacementGuid = "e2e97014-2b42-4d1d-b0bd-39675001c0ce";

        /// <summary>
        /// The GUID for Displaced Volume Acceleration scale types.
        /// </summary>
        public const string DisplacedVolumeAccelerationGuid = "248f007a-b687-4a79-9376-5a7159dbab65";

        /// <summary>
        /// The GUID for Displaced Volume Velocity scale types.
        /// </summary>
        public const string DisplacedVolumeVelocityGuid = "76c760c3-2444-4521-b6e4-8c2dc65f62d6";

        /// <summary>
        /// The GUID for Displaced Volume Force scale types.
        /// </summary>
        public const string DisplacedVolumeForceGuid = "8b09af4b-8706-4e5b-91ed-5171b1e57aa5";

        /// <summary>
        /// The GUID for Displaced Volume Position scale types.
        /// </summary>
        public const string DisplacedVolumePositionGuid = "a1058e41-de1d-441f-a9d7-dabc9f881b2e";
        #endregion Created Constants

        #region Constants
        /// <summary>
        /// The max larger than min check.
        /// </summary>
        public const string MaxLargerThanMinCheck = "MaxLargerThanMinCheck";

        /// <summary>
        /// The max not larger than min error.
        /// </summary>
        public const string MaxNotLargerThanMinError = "MaxNotLargerThanMinError";
        #endregion

        #region Static Guids
        /// <summary>
        /// Scale Type For Cascade Speed Data.
        /// </summary>
        public static readonly Guid<ScaleType> CascadeSpeedId = new Guid<ScaleType>("fdfb3a27-cf9d-407c-a004-de003aa08b05");

        /// <summary>
        /// Scale Type for Time Series Spectrum Orders
        /// </summary>
        public static readonly Guid<ScaleType> SpectrumOrdersId = new Guid<ScaleType>("492c1312-ab69-4094-b5aa-af5648cf5047");

        /// <summary>
        /// Scale Type for Time Series Spectrum Frequency
        /// </summary>
        public static readonly Guid<ScaleType> SpectrumFrequencyId = new Guid<ScaleType>("ac3df98b-16f6-4c70-a952-af51af4520b5");

        /// <summary>
        /// Scale Type for Waterfall Spectrum Orders
        /// </summary>
        public static readonly Guid<ScaleType> WaterfallOrdersId = new Guid<ScaleType>("51d73f5c-92aa-4326-9b3d-5f775ddfe607");

        /// <summary>
        /// Scale Type for Waterfall Spectrum Frequency
        /// </summary>
        public static readonly Guid<ScaleType> WaterfallFrequencyId = new Guid<ScaleType>("822e4711-e89d-4b78-8ac8-385d285bbae6");

        /// <summary>
        /// Scale Type for Cascade Spectrum Orders
        /// </summary>
        public static readonly Guid<ScaleType> CascadeOrdersId = new Guid<ScaleType>("47461b6d-268c-4faa-9b24-fad269d16797");

        /// <summary>
        /// Scale Type for Cascade Spectrum Frequency
        /// </summary>
        public static readonly Guid<ScaleType> CascadeFrequencyId = new Guid<ScaleType>("d630a550-4155-4c84-9783-b8882ff2dff3");

        /// <summary>
        /// Scale Type for Displacement Data.
        /// </summary>
        public static readonly Guid<ScaleType> DisplacementId = new Guid<ScaleType>("F508C7D1-C18C-49C3-A43A-DB9EC72699FC");

        /// <summary>
        /// Scale Type for Orbit and Orbit TimeBase Plots
        /// </summary>
        public static readonly Guid<ScaleType> OrbitDisplacementId = new Guid<ScaleType>("31e9c24c-ffdb-4f3b-9cf5-af436bcdd705");

        /// <summary>
        /// Scale Type for Orbit and Orbit TimeBase Plots
        /// </summary>
        public static readonly Guid<ScaleType> OrbitAccelerationId = new Guid<ScaleType>("a51bcbaa-9524-4b32-99bc-aeb9e3975808");

        /// <summary>
        /// Scale Type for Orbit and Orbit TimeBase Plots
        /// </summary>
        public static readonly Guid<ScaleType> OrbitVelocityId = new Guid<ScaleType>("d42574ea-33f8-47a5-a839-26029d0307e5");

        /// <summary>
        /// Scale Type for Velocity data.
        /// </summary>
        public static readonly Guid<ScaleType> VelocityId = new Guid<ScaleType>("AC3017CF-1DF9-4E29-8F6E-14712A8EE5B5");

        /// <summary>
        /// Scale Type for Acceleration Data
        /// </summary>
        public static readonly Guid<ScaleType> AccelerationId = new Guid<ScaleType>("7285382C-A604-462E-ADAA-7DD19F9407F8");

        /// <summary>
        /// Scale Type for Acceleration Spectrum Plots
        /// </summary>
        public static readonly Guid<ScaleType> SpectralAccelerationId = new Guid<ScaleType>("d19d0ebc-e38a-442c-9158-87a26bc33e84");

        /// <summary>
        /// Scale Type for Velocity Spectrum Plots
        /// </summary>
        public static readonly Guid<ScaleType> SpectralVelocityId = new Guid<ScaleType>("10e145b2-8f57-459c-b159-a4a627746b2f");

        /// <summary>
        /// Scale Type for Displacement Spectrum Plots
        /// </summary>
        public static readonly Guid<ScaleType> SpectralDisplacementId = new Guid<ScaleType>("a8c06544-0d86-4aa2-a89a-0f4b5a4fa358");

        /// <summary>
        /// Scale Type for Position Data.
        /// </summary>
        public static readonly Guid<ScaleType> PositionId = new Guid<ScaleType>("F9884FE0-4CEB-4EB7-8F84-A79AF94AD8EC");

        /// <summary>
        /// Scale Type used for Position plots (e.g. Rod Drop, Time, Orbit, Shaft LOcation) for recip rod position
        /// </summary>
        public static readonly Guid<ScaleType> RecipRodPosPositionId = new Guid<ScaleType>("90d15b9e-510a-41f3-8741-996dc89d286d");

        /// <summary>
        /// Scale Type used for Position plots for recip crank angle
        /// </summary>
        public static readonly Guid<ScaleType> RecipCrankAnglePositionId = new Guid<ScaleType>("548bcad0-770a-4fa1-8d84-18fee727d0cc");

        /// <summary>
        /// Scale type for temperature.
        /// </summary>
        public static readonly Guid<ScaleType> TemperatureId = new Guid<ScaleType>("d3367ab6-b251-4374-9f24-17cca8372f4e");

        /// <summary>
        /// The length scale type.
        /// </summary>
        public static readonly Guid<ScaleType> LengthId = new Guid<ScaleType>("ac6e0c95-4fe4-402a-839d-c435f300965e");

        /// <summary>
        /// The weight scale type.
        /// </summary>
        public static readonly Guid<ScaleType> WeightId = new Guid<ScaleType>("528e2c04-5b84-49b3-86d2-8f814c776dff");

        /// <summary>
        /// The absolute pressure scale type.
        /// </summary>
        public static readonly Guid<ScaleType> AbsolutePressureId = new Guid<ScaleType>("a48119cb-aa69-4929-bc4a-9b58158f34c0");

        /// <summary>
        /// The gauge pressure scale type.
        /// </summary>
        public static readonly Guid<ScaleType> GaugePressureId = new Guid<ScaleType>("a11b01c2-fef9-4314-b187-694d69a83f23");

        /// <summary>
        /// Gauge pressure scale type for crank angle.
        /// </summary>
        public static readonly Guid<ScaleType> CrankAngleGaugePressureId = new Guid<ScaleType>("fe111bf8-229c-4b6b-bc2c-b7e0c4425954");

        /// <summary>
        /// Gauge pressure scale type for recip diagram.
        /// </summary>
        public static readonly Guid<ScaleType> DisplacedVolumeGaugePressureId = new Guid<ScaleType>("696cfc5f-3a2c-471f-85f0-61b8af3741a8");

        /// <summary>
        /// The force scale type.
        /// </summary>
        public static readonly Guid<ScaleType> ForceId = new Guid<ScaleType>("2571bbc3-e142-408e-864e-5b55ac13b9c3");

        /// <summary>
        /// The force scale type for crank angle.
        /// </summary>
        public static readonly Guid<ScaleType> CrankAngleForceId = new Guid<ScaleType>("95d24b0a-2f2d-43e0-8493-1d535bc4d354");

        /// <summary>
        /// The RecipCrank Angle scale for the xaxis.
        /// </summary>
        public static readonly Guid<ScaleType> RecipCrankAngleId = new Guid<ScaleType>("d1399f5e-d53c-4599-be2f-a866ee78d9b2");

        /// <summary>
        /// The identifier of the scale type associated with user event interestingness ticks.
        /// </summary>
        public static readonly Guid<ScaleType> InterestingnessTickGUID = new Guid<ScaleType>("0abf3fbc-2a66-4352-bc56-4b066af035a9");

        /// <summary>
        /// The Id of the scaletype for user events
        /// </summary>
        public static readonly Guid<ScaleType> UserEventId = new Guid<ScaleType>("C3B6167F-8D7B-484E-9ACF-949CC7ED9AA1");

        /// <summary>
        /// RecipDisplacedVolume guid.
        /// </summary>
        public static readonly Guid<ScaleType> RecipDisplacedVolumeId = new Guid<ScaleType>("cfd63e61-f2d7-4180-8f8f-b0c95f29653f");

        /// <summary>
        /// The compressor map scale type for actual flow.
        /// </summary>
        public static readonly Guid<ScaleType> CompressorMapRcId = new Guid<ScaleType>("c5b4e77e-bfe4-403a-ae10-dbb3d51815af");

        /// <summary>
        /// The compressor map scale type for std volume flow.
        /// </summary>
        public static readonly Guid<ScaleType> CompressorMapQ2ReducedId = new Guid<ScaleType>("feba25c8-e897-4224-ad1d-8d67514e6849");

        /// <summary>
        /// The GUID for Displaced Volume Displacement scale types.
        /// </summary>
        public static readonly Guid<ScaleType> DisplacedVolumeDisplacementId = new Guid<ScaleType>("e2e97014-2b42-4d1d-b0bd-39675001c0ce");

        /// <summary>
        /// The GUID for Displaced Volume Acceleration scale types.
        /// </summary>
        public static readonly Guid<ScaleType> DisplacedVolumeAccelerationId = new Guid<ScaleType>("248f007a-b687-4a79-9376-5a7159dbab65");

        /// <summary>
        /// The GUID for Displaced Volume Velocity scale types.
        /// </summary>
        public static readonly Guid<ScaleType> DisplacedVolumeVelocityId = new Guid<ScaleType>("76c760c3-2444-4521-b6e4-8c2dc65f62d6");

        /// <summary>
        /// The GUID for Displaced Volume Force scale types.
        /// </summary>
        public static readonly Guid<ScaleType> DisplacedVolumeForceId = new Guid<ScaleType>("8b09af4b-8706-4e5b-91ed-5171b1e57aa5");

        /// <summary>
        /// The GUID for Displaced Volume Position scale types.
        /// </summary>
        public static readonly Guid<ScaleType> DisplacedVolumePositionId = new Guid<ScaleType>("a1058e41-de1d-441f-a9d7-dabc9f881b2e");
        #endregion

        #region Fields
        /// <summary>
        /// Backing fields. Minimum and Range are stored as entered whatever the plot types;
        /// Minimum's getter decides whether the stored minimum is used.
        /// </summary>
        private float maximum;
        private float minimum;
        private Guid unitId = Guid.Empty;
        private Guid unitSetId = Guid.Empty;
        private float range;
        /// <summary>
        /// Stays null unless a caller assigns a list; while null, AvailableSpectrumSubUnits builds
        /// the list fresh on each read in active-record mode.
        /// </summary>
        private List<Tuple<string, int>> availableSubUnits;
        /// <summary>
        /// Shared by SpectrumSubUnit, SafeSpectrumSubUnit and SpectrumSubUnitId, so all three
        /// always read the same value.
        /// </summary>
        private SubUnits spectrumSubunit;
        private bool useNoneSubUnit;
        private string name = string.Empty;
        private bool isHidden;
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the maximum.
        /// </summary>
        [DataMember]
        [ProtoMember(1)]
        public float Maximum
        {
            // Maximum is returned as stored; only the minimum depends on the plot types.
            get
            {
                return this.maximum;
            }

            set
            {
                Set(ref this.maximum, value, "Maximum");
            }
        }

        /// <summary>
        /// Gets the minimum.
        /// </summary>
        [DataMember]
        [ProtoMember(2)]
        public float Minimum
        {
            // The stored minimum is kept but hidden when the plot types do not accept a manual
            // minimum. Example: for a Time plot with a stored minimum of -5, this returns 0.
            get
            {
                #region Preconditions
                // AcceptsManualMinimum depends on PlotTypes and UnitSetId, so the same stored
                // value can read differently after either of them changes.
                if (!AcceptsManualMinimum)
                {
                    return 0;
                }
                #endregion

                return this.minimum;
            }

            // The raw value is always stored, so switching back to a plot type that accepts a
            // manual minimum brings back the earlier minimum.
            set
            {
                Set(ref this.minimum, value, "Minimum");
            }
        }

        /// <summary>
        /// Gets the unit identifier.
        /// </summary>
        [DataMember]
        [ProtoMember(4)]
        [ForeignKey(typeof(Unit), Store = Stores.Templates, Where = ValidationIn.Design)]
        public Guid UnitId
        {
            get
            {
                return unitId;
            }

            // Unit is resolved from UnitId, so listeners of Unit are told only when the id
            // actually changed.
            set
            {
                if (Set(ref unitId, value, "UnitId"))
                {
                    Change("Unit");
                }
            }
        }

        /// <summary>
        /// Gets the unit.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        public Unit Unit
        {
            // A missing or unresolved unit gives Unit.Empty rather than null, so callers can read
            // members without a null check.
            get
            {
                return Resolve(() => Metadata.Store.Single<Unit>(UnitId)) ?? Unit.Empty;
            }

            // The assigned unit is only cached and UnitId is left as it was; callers set both, as
            // Update and Empty do.
            set
            {
                Cache(value);
            }
        }

        /// <summary>
        /// Gets the unit set Identifier.
        /// </summary>
        [DataMember]
        [ProtoMember(5)]
        [Version(2, 50)]
        [ForeignKey(typeof(UnitSet), Store = Stores.Templates, Where = ValidationIn.Design)]
        public Guid UnitSetId
        {
            get { return unitSetId; }
            set { Set(ref unitSetId, value, "UnitSetId"); }
        }

        /// <summary>
        /// Gets the unit set.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        public UnitSet UnitSet
        {
            // Unlike Unit, there is no Empty fallback here, so this can be null when UnitSetId
            // does not resolve.
            get { return Resolve(() => Metadata.Store.Single<UnitSet>(UnitSetId)); }
            set { Cache(value); }
        }

        /// <summary>
        /// Gets the Range out of the maximum and the minimum.
        /// </summary>
        [DataMember]
        [ProtoMember(6)]
        public float Range
        {
            get
            {
                return range;
            }

            // Range is stored on its own and is not derived from Maximum and Minimum here, even
            // though the summary says so.
            set
            {
                Set(ref range, value, "Range");
            }
        }

        #endregion

        #region ActiveRecord Only Properties
        /// <summary>
        /// Gets and sets the Available Spectrum Sub Units if being used on UI
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public List<Tuple<string, int>> AvailableSpectrumSubUnits
        {
            // While no list has been assigned and active-record mode is on, the list is built from
            // the SubUnits group each time it is read. Outside active-record mode the result can
            // be null.
            get
            {
                if (this.availableSubUnits.IsNull() && UseActiveRecord && this.availableSubUnits.IsNull())
                {
                    return Enumeration.BuildResult(UnitGroupConverter.GetUnitGroup(this.SpectrumSubUnitGroup), true);
                }

                return this.availableSubUnits;
            }

            set
            {
                availableSubUnits = value;
            }
        }
        #endregion

        #region Safe Properties

        /// <summary>
        /// The Safe Spectrum Sub Unit that maps to SpectrumSubUnitId that maps to SpectrumSubUnit
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public SubUnits SafeSpectrumSubUnit
        {
            get
            {
                return this.spectrumSubunit;
            }

            // The value is applied only in active-record mode and only when it appears in the
            // available list; otherwise it is dropped. Notifications are raised either way so that
            // a UI bound to this property reverts to the stored value.
            set
            {
                // The value is routed through SpectrumSubUnitId so it lands in the same backing
                // field as SpectrumSubUnit.
                if (UseActiveRecord && AvailableSpectrumSubUnits.Any(unit => unit.Item2 == (int)value))
                {
                    SpectrumSubUnitId = (int)value;
                }

                Notify("SafeSubUnit");
                Notify("SafeSpectrumSubUnit");
                Notify("SpectrumSubUnit");
            }
        }
        #endregion

        #region Protected Serialized Properties

        /// <summary>
        /// The Spectrum Sub Unit for Serialization
        /// </summary>
        [IgnoreDataMember]
        [ProtoMember(7)]
        public int SpectrumSubUnitId
        {
            // This is the protobuf form of SpectrumSubUnit, because the enum itself is excluded
            // from protobuf. DataContract serialization uses the enum instead, and SubSonic uses
            // this int.
            get
            {
                return (int)SpectrumSubUnit;
            }

            // The cast does not check the value, so an int with no matching SubUnits member is
            // stored as is.
            set
            {
                SpectrumSubUnit = (SubUnits)value;
            }
        }

        /// <summary>
        /// The Unit's Spectrum Sub Unit
        /// </summary>
        [DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public SubUnits SpectrumSubUnit
        {
            get
            {
                return this.spectrumSubunit;
            }

            set
            {
                Set(ref this.spectrumSubunit, value, "SpectrumSubUnit");
            }
        }

        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public UnitGroup SpectrumSubUnitGroup => UnitGroup.SubUnits;

        /// <summary>
        /// Value to determine if spectrum will use NoneSubUnit: default = True
        /// </summary>
        [DataMember]
        [ProtoMember(8)]
        [Version(2, 0)]
        public bool UseNoneSubUnit
        {
            // The default bool is false. Only ScaleType.Empty sets it to true, whatever the
            // summary says.
            get
            {
                return this.useNoneSubUnit;
            }

            set
            {
                Set(ref this.useNoneSubUnit, value, "UseNoneSubUnit");
            }
        }

        /// <summary>
        /// The Name Property (changeable state variable)
        /// </summary>
        [DataMember]
        [ProtoMember(9)]
        [Version(2, 50)]
        public string Name
        {
            get
            {
                return this.name;
            }

            set { this.Set(ref name, value, "Name"); }
        }

        [DataMember]
        [ProtoMember(10)]
        public bool IsHidden
        {
            get
            {
                return this.isHidden;
            }

            set
            {
                Set(ref isHidden, value, "IsHidden");
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Gets the validations.
        /// </summary>
        public override IList<Func<IStore, Advisory>> GetValidations()
        {
            // There is a single rule: Maximum must be greater than Minimum.
            return new List<Func<IStore, Advisory>> { MaxGreaterThanMin };
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Validates the info max greater than min.
        /// </summary>
        private Advisory MaxGreaterThanMin(IStore store)
        {
            // An empty message still yields an Advisory, which presumably means the check passed;
            // callers are expected to tell pass from fail by the message.
            string message = string.Empty;

            // Minimum is the effective value, so for plot types that do not accept a manual
            // minimum this compares against 0. Equal values fail too. Example: Min 0 and Max 0
            // fail; Min 0 and Max 0.1 pass.
            if (Maximum <= Minimum)
            {
                message = MaxNotLargerThanMinError.Translate();
            }

            return new Advisory(Id, "MinMax", message, MaxLargerThanMinCheck, typeof(ScaleType));
        }
        #endregion

        #region Legacy
        /// <summary>
        /// The plot types this scale type is being used in.
        /// </summary>
        [DataMember]
        [ProtoMember(11)]
        public int InternalPlotType
        {
            // PlotTypes is serialized as an int through this property. Flag combinations
            // round-trip as their combined bit value.
            get
            {
                return (int)PlotTypes;
            }

            set
            {
                this.PlotTypes = (PlotTypes)value;
            }
        }

        /// <summary>
        /// The plot types this scale type is being used in.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public PlotTypes PlotTypes
        {
            get
            {
                return plotTypes;
            }

            // The dependent properties are notified because AcceptsManualMinimum, Minimum and
            // IsScaledByRange are all computed from PlotTypes.
            set
            {
                Set(ref plotTypes, value, "PlotTypes");

                Notify("AcceptsManualMinimum");
                Notify("Minimum");
                Notify("IsScaledByRange");
            }
        }

        /// <summary>
        /// Determines whether or not the minimum cares about the Minimum.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public bool AcceptsManualMinimum
        {
            get
            {
                // Some plot types qualify on their own. Bode qualifies only with the speed unit
                // set, and Spectrum, Waterfall and Cascade only with the frequency or order unit
                // set. Any one matching flag is enough.
                return PlotTypes.HasFlag(PlotTypes.Trend) ||
                       PlotTypes.HasFlag(PlotTypes.RecipCrankAngle) ||
                       PlotTypes.HasFlag(PlotTypes.RecipDisplacedVolume) ||
                       (PlotTypes.HasFlag(PlotTypes.Bode) &&
                       UnitSetId == UnitSet.SpeedSetId) ||
                       (PlotTypes.HasFlag(PlotTypes.Spectrum) &&
                       (UnitSetId == UnitSet.FrequencySetId || UnitSetId == UnitSet.OrderSetId)) ||
                       (PlotTypes.HasFlag(PlotTypes.Waterfall) &&
                       (UnitSetId == UnitSet.FrequencySetId || UnitSetId == UnitSet.OrderSetId)) ||
                       (PlotTypes.HasFlag(PlotTypes.Cascade) &&
                       (UnitSetId == UnitSet.FrequencySetId || UnitSetId == UnitSet.OrderSetId)) ||
                       PlotTypes.HasFlag(PlotTypes.AirGap);
            }
        }

        /// <summary>
        /// Determines whether or not the minimum cares about the Range.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public bool IsScaledByRange
        {
            get
            {
                // Any one of these flags makes the scale driven by Range rather than by Minimum
                // and Maximum. A value can be both scaled by range and accept a manual minimum.
                return PlotTypes.HasFlag(PlotTypes.Orbit) ||
                       PlotTypes.HasFlag(PlotTypes.OrbitTimeBase) ||
                       PlotTypes.HasFlag(PlotTypes.Time) ||
                       PlotTypes.HasFlag(PlotTypes.ShaftCenterline) ||
                       PlotTypes.HasFlag(PlotTypes.RecipRodPosition);
            }
        }

        /// <summary>
        /// The Empty Scaletype.
        /// </summary>
        public static readonly ScaleType Empty = new ScaleType
        {
            Id = Guid.Empty,
            Unit = Unit.Empty,
            UnitId = Unit.Empty.Id,
            UseNoneSubUnit = true
        }; 

        /// <summary>
        /// The Scale Types Legacy Plot Types.
        /// </summary>
        private PlotTypes plotTypes;

        /// <summary>
        /// Gets the query associated with this type.
        /// </summary>
        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<ScaleType>(this);
        }

        /// <summary>
        /// Resolve a Scale Type
        /// </summary>
        /// <param name="scaleTypeId"></param>
        /// <returns></returns>
        public static ScaleType Resolve(Guid scaleTypeId)
        {
            // The lookup goes only to the Preferences store, using a probe record that carries
            // just the id.
            return All.AllStores[Stores.Preferences].Single(new ScaleType { Id = scaleTypeId });
        }

        /// <summary>
        /// Update the ScaleType
        /// </summary>
        /// <param name="updatedScaleType"></param>
        /// <returns></returns>
        public bool Update(ScaleType updatedScaleType)
        {
            // Updating from itself is a no-op and returns false. Any other source returns true,
            // even when nothing differs.
            if (ReferenceEquals(this, updatedScaleType))
            {
                return false;
            }

            // Minimum is read through its getter, so when the source does not accept a manual
            // minimum, 0 is copied rather than the source's stored minimum.
            Minimum = updatedScaleType.Minimum;
            Maximum = updatedScaleType.Maximum;
            SpectrumSubUnit = updatedScaleType.SpectrumSubUnit;

            // UnitId is set before Unit so the cached Unit comes from the source and matches the
            // new id. Range, UnitSetId, PlotTypes, Name and IsHidden are not copied.
            UnitId = updatedScaleType.UnitId;
            Unit = updatedScaleType.Unit;

            return true;
        }
        #endregion
    }
}
