/*
 * Measurement is a persisted configuration record for one measurement on a channel. It holds
 * range, unit, subunit, hysteresis, setpoint-related and averaging settings, exposes them through
 * change-notifying properties backed by Set, and serializes them through DataContract and numbered
 * protobuf members. Validation has two layers: GetValidations returns functions that map a store
 * to an Advisory, and GetConsolidatedValidations adds per-state alert/danger checks for states 1
 * to 15, whose messages are folded into one advisory. Most computed getters and several setters
 * only do real work when UseActiveRecord is true; then they read Meta, Parent and Store, and a
 * first segmented-analysis measurement copies edits onto its linked other-segment measurements.
 * The averaging properties call one another, so the defaults captured by SetAveragingTimeDefaults
 * and the order of assignments matter, while the AfterCreate and Send callbacks adjust activity,
 * input associations and pressure types in the store.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using System.Windows;
using Normevex.Core.Client;
using Normevex.Core.Client.Display;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using SubSonic.Repository;
using SubSonic.SqlGeneration.Schema;
using Constants = SetpointConnector.Data.Constants;

namespace Normevex.Core.Domain
{
    /// <summary>
    /// Aggregate record for a single measurement; the parent is a Channel, reached through
    /// ChannelId, and the child records it owns are collected by GetMeasurementBranches.
    /// </summary>
    [DataContract]
    [ProtoContract]
    [Aggregate]
    public class Measurement : Record, IChild2, IChild3, INavigable, ITemplateRoot, Normevex.Core.Interfaces.ITyped, IAsset, Normevex.Core.Interfaces.INamed
    {
        /// <summary>
        /// Field initializers supply the starting state, for example a 1-second window length, a
        /// 0.2 ripple filter corner and NumberOfAveragingBinsFirmwareDefault averaging bins.
        /// </summary>
        public Measurement()
        {

        }

        /// <summary>
        /// Index value that marks a measurement as hidden; IsHidden compares Index against it.
        /// </summary>
        public const int HiddenMeasurement = 99;

        /// <summary>
        /// Alert/danger over-value rule used by CrossCheck as (alert, danger). It passes when
        /// either setpoint is disabled; otherwise the alert value must not exceed the danger value.
        /// Example: alert 5, danger 8 passes; alert 9, danger 8 fails and yields the
        /// AlertLessThanDanger message.
        /// </summary>
        private static readonly Func<SetPoint, SetPoint, bool> LessThanOrEqual = (a, d) => (!a.Enable || !d.Enable || a.Value <= d.Value);

        /// <summary>
        /// Under-value counterpart: with both setpoints enabled, the alert under value must be at
        /// or above the danger under value. Example: alert 20, danger 15 passes; alert 10, danger
        /// 15 fails.
        /// </summary>
        private static readonly Func<SetPoint, SetPoint, bool> UnderGreaterThanOrEqual = (a, d) => (!a.Enable || !d.Enable || a.UnderValue >= d.UnderValue);

        /// <summary>
        /// Same over-value rule for one additional state, read through SetpointValue.Enabled
        /// instead of SetPoint.Enable; CrossCheckAdditionalSetpoints applies it to the alert and
        /// danger values of a given state number.
        /// </summary>
        private static readonly Func<Setpoint.Core.Domain.SetpointValue, Setpoint.Core.Domain.SetpointValue, bool> LessThanOrEqualStatesSetpoint = (a, d) => (!a.Enabled || !d.Enabled || a.Value <= d.Value);

        /// <summary>
        /// Under-value rule for one additional state, matching UnderGreaterThanOrEqual but on
        /// SetpointValue pairs.
        /// </summary>
        private static readonly Func<Setpoint.Core.Domain.SetpointValue, Setpoint.Core.Domain.SetpointValue, bool> UnderGreaterThanOrEqualStatesSetpoint = (a, d) => (!a.Enabled || !d.Enabled || a.UnderValue >= d.UnderValue);

        private Guid channelId = Guid.Empty;

        private Guid typeId = Guid.Empty;

        private Guid unitId = Guid.Empty;

        private string name = string.Empty;

        private Guid templateId = Guid.Empty;

        /// <summary>
        /// Backing value for ConfigurableWindowLengthInSeconds; the 1-second start matches its
        /// DefaultValue attribute.
        /// </summary>
        private float configurableWindowLengthInSeconds = 1f;

        /// <summary>
        /// Backing value for ConfigurableRippleFilterCorner; 0.2 matches its DefaultValue attribute
        /// and is the corner SetAveragingTimeDefaults maps to a 1-second averaging time outside
        /// active-record mode.
        /// </summary>
        private float configurableRippleFilterCorner = 0.2f;

        /// <summary>
        /// Stored bin count; AveragingBins ignores it for Smax-type measurements.
        /// </summary>
        private int averagingBins = NumberOfAveragingBinsFirmwareDefault;

        /// <summary>
        /// String forms of type ids; the matching static Guid fields below are parsed from these
        /// constants once, when the type is initialized.
        /// </summary>
        public const string GapMeasurementTypeGUID = "5f0bba19-f596-41ad-b3c4-00ceff89e480";
        public const string PeakRodCompressionTypeGUID = "cd0efec2-3b04-4898-98f1-f3f30808d0e6";
        public const string PeakRodTensionTypeGUID = "9fdc2121-1fdd-457c-8455-8e741bffdd21";
        public const string RodReversalDegreesTypeGUID = "10c26eb2-436c-44e1-b32e-0cda237a4706";
        public const string RodPosMagnitudeTypeGUID = "635ddbd1-38da-4d6f-a7c1-26950cb4bf9a";
        public const string NXVectorAmplitudeRVTypeGUID = "c2e60335-b5b0-4288-aeae-b348781fe055";
        public const string NXAmplitudeRVTypeGUID = "c96c5862-5936-4c5b-bb94-9985a1b18d93";
        public const string NXAmplitudeVelTypeGUID = "2f9a82b6-e5e8-4133-ad06-9cad8e08249f";
        public const string NXVectorAmplitudeVelTypeGUID = "b3af82ed-9a6e-4587-9d93-63a8b7ac4065";
        public const string DirectRVTypeGUID = "dce1654e-0968-4a7a-b418-fa250a571d4a";
        public const string DirectAccelTypeGUID = "34ee6fe6-7de1-4f26-beae-19989719de2f";
        public const string DirectVelocityTypeGUID = "552b0e4a-7050-4c87-bc5d-a5741c4adddb";
        public const string NXPhaseTypeGUID = "265b5ee4-dc4b-405e-98d1-ba6b3c6a2aab";
        public const string RodPosPhaseTypeGUID = "0d73854d-6e08-4f6f-9e6d-bb8ef4478b69";
        public const string CrankAngleTypeGUID = "e71d496a-aa85-4982-b35d-62e9a738dec8";

        /// <summary>
        /// Parsed from GapMeasurementTypeGUID so the string and Guid forms cannot drift apart.
        /// </summary>
        public static readonly Guid GapMeasurementTypeId = new Guid(GapMeasurementTypeGUID);

        public static Guid BiasMeasurementTypeId = new Guid("72be60fa-e850-4ae5-90f8-d8eccb2cd6d2");

        public static Guid SpeedTypeId = new Guid("37e772c0-3bef-42d5-a707-78de0cd528e7");

        public static readonly Guid PeakRodCompressionTypeId = new Guid(PeakRodCompressionTypeGUID);

        public static readonly Guid PeakRodTensionTypeId = new Guid(PeakRodTensionTypeGUID);

        public static readonly Guid RodReversalDegreesTypeId = new Guid(RodReversalDegreesTypeGUID);

        public static readonly Guid RodPosMagnitudeTypeId = new Guid(RodPosMagnitudeTypeGUID);
        public static readonly Guid NXVectorAmplitudeRVTypeId = new Guid(NXVectorAmplitudeRVTypeGUID);
        public static readonly Guid NXAmplitudeRVTypeId = new Guid(NXAmplitudeRVTypeGUID);
        public static readonly Guid NXAmplitudeVelTypeId = new Guid(NXAmplitudeVelTypeGUID);
        public static readonly Guid NXVectorAmplitudeVelTypeId = new Guid(NXVectorAmplitudeVelTypeGUID);
        public static readonly Guid DirectRVTypeId = new Guid(DirectRVTypeGUID);
        public static readonly Guid DirectAccelTypeId = new Guid(DirectAccelTypeGUID);
        public static readonly Guid DirectVelocityTypeId = new Guid(DirectVelocityTypeGUID);
        public static readonly Guid NXPhaseTypeId = new Guid(NXPhaseTypeGUID);
        public static readonly Guid RodPosPhaseTypeId = new Guid(RodPosPhaseTypeGUID);
        public static readonly Guid CrankAngleTypeId = new Guid(CrankAngleTypeGUID);

        public static readonly Guid DisplacementAsyncWaveformTypeId = new Guid("e0555326-be57-4fe9-964a-f14afbec0492");

        public static readonly Guid DisplacementSyncWaveformTypeId = new Guid("5388514b-7fb3-44d8-8dce-619830139d04");

        public static readonly Guid VelocityAsyncWaveformTypeId = new Guid("21b528e5-3c1e-4967-ba17-281018e2423c");

        public static readonly Guid VelocitySyncWaveformTypeId = new Guid("35e7a963-7d0d-4e36-8aa0-89c125717c28");

        public static readonly Guid AccelAsyncWaveformTypeId = new Guid("93f610e7-5f37-42fd-a806-291fa39f88b7");

        public static readonly Guid AccelSyncWaveformTypeId = new Guid("aeb6bf3f-3fda-46f8-8db7-813ab0692827");

        public static readonly Guid VoltsAsyncWaveformTypeId = new Guid("2cad25fb-62c6-46b3-b512-571be3fb47cc");

        public static readonly Guid VoltsSyncWaveformTypeId = new Guid("65d600aa-171f-4c14-8116-4e4744d8494d");

        public static readonly Guid PositionAsyncWaveformTypeId = new Guid("befaa134-ce1a-4286-87a7-dd48f0fc2ee1");

        public static readonly Guid PositionSyncWaveformTypeId = new Guid("d8738e17-ab8d-4531-94d3-f62e6f1e7760");

        public static readonly Guid PressureAsyncWaveformTypeId = new Guid("aee4a21e-0071-4bca-a3ec-06a07ce0f54a");

        public static readonly Guid PressureSyncWaveformTypeId = new Guid("3bf1e4f1-3dcf-4392-942d-bcb221b4d4cb");

        public static readonly Guid CylinderPressureAsyncWaveformTypeId = new Guid("c502528a-d8ef-47e8-96e2-c7c718e7ed59");
        public static readonly Guid CylinderPressureSyncWaveformTypeId = new Guid("9f628c8a-7f0a-4431-b6c2-9bb141ce14b7");
        public static readonly Guid DemodWaveformTypeId = new Guid("c19f738a-994b-4b28-b7d1-0861d155e59a");

        public static readonly Guid SyncAirGapWaveformTypeId = new Guid("e8328d83-463c-4ab6-953e-bd0d8e438a98");

        public static readonly Guid SyncMagFluxWaveformTypeId = new Guid("965b0813-10a0-4951-a62c-de4e81fd5cef");

        public static readonly Guid AsyncMagFluxWaveformTypeId = new Guid("90931274-3477-4841-b59e-3cbadb59458c");

        /// <summary>
        /// Type of the indicator region measurements whose value IndicatorDataService computes
        /// from the spectrum of their synchronous waveforms.
        /// </summary>
        public static readonly Guid IndicatorSynchronousSpectrumRegionId = new Guid("73764655-751f-4d3d-baff-4ce983fe2d69");

        #region NonIntegrated AverageMaxXY Measurements
        /// <summary>
        /// Max XY measurement types; BeforeSend gives any measurement of these types with no
        /// HasInput relationships two input associations built from neighbouring channels.
        /// </summary>
        public static readonly Guid MaxXyRadialVibrationTypeId = new Guid("81a03991-e203-4b6f-bfb5-4032a8796620");

        public static readonly Guid MaxXyVelocityTypeId = new Guid("d8dcd4d5-73de-4baa-8141-3904aa215291");

        public static readonly Guid MaxXyAccelerationTypeId = new Guid("cd14b45a-3987-4b52-b140-94ad41f1a86b");

        /// <summary>
        /// For this type AveragingBins returns a fixed count (radial or hydro radial vibration)
        /// instead of the stored value.
        /// </summary>
        public static readonly Guid SmaxTypeId = new Guid("0b933986-da9d-4b11-a200-472e733c36c5");
        #endregion NonIntegrated AverageMaxXY Measurements

        #region ProcessVariable Measurements
        /// <summary>
        /// Channel template that enables custom hysteresis; CanUseCustomHysteresis and
        /// UseCustomHysteresis compare the parent channel's TemplateId with it.
        /// </summary>
        public static readonly Guid ProcessVariableUmmChannelTemplateId = new Guid("dae63d61-5d23-407e-9499-e486b9da7d71");
        /// <summary>
        /// Only measurements of this type on a channel with the template above keep
        /// UseCustomHysteresis set; every other measurement has it forced back to false.
        /// </summary>
        public static readonly Guid ProcessVariableDirectMeasurementTypeId = new Guid("b3590d66-ff80-4f29-9995-aca1c354cfd8");
        #endregion

        #region Segmented Analysis Measurements
        public static readonly Guid RecipSegmentMeasurementTemplateId = new Guid("2f2efb64-e00b-4473-be8e-bcd12deb80e0");
        /// <summary>
        /// The three "First" ids are what IsFirstSegmentMeasurement tests; a first-segment
        /// measurement copies edits to Maximum, Minimum, unit, Clamp, subunit and TripMultiply onto
        /// its linked "Others" measurements.
        /// </summary>
        public static readonly Guid RecipSegmentAccelFirstMeasurementTypeId = new Guid("ad7385ba-0de6-478a-a924-c2ac2d41047b");
        public static readonly Guid RecipSegmentAccelOthersMeasurementTypeId = new Guid("f3b24609-f828-4bf7-b91b-628748d9b402");
        public static readonly Guid RecipSegmentRVFirstMeasurementTypeId = new Guid("cd874bc0-4c0d-47e0-91ef-3c7f8056d521");
        /// <summary>
        /// The three "Others" ids are what IsOthersSegmentMeasurement tests;
        /// ValidateSegmentsSameSettings compares such a measurement with the first-segment
        /// measurement on the same channel.
        /// </summary>
        public static readonly Guid RecipSegmentRVOthersMeasurementTypeId = new Guid("f9d07517-196a-4e02-a697-aa98f0e7456b");
        public static readonly Guid RecipSegmentVelFirstMeasurementTypeId = new Guid("3139b8de-a5c0-426a-9940-2094ef177d8d");
        public static readonly Guid RecipSegmentVelOthersMeasurementTypeId = new Guid("4d16e7e9-a139-48a3-ad7f-022c72a17cc4");
        #endregion

        #region Configurable Rolling Measurements

        /// <summary>
        /// Measurement types allowed to use custom averaging; WhitelistBlacklistCheck accepts a
        /// type listed here for any subunit unless an earlier blacklist or RMS-only rule rejects
        /// it. Several entries share values with the Direct type ids above.
        /// </summary>
        public static readonly Guid[] CustomAveragingWhitelist = {
            new Guid("33faca8e-2db0-49b4-a16e-3c34b5dfefe2"), //Bearing Temperature
            new Guid("b52aa59e-4a81-426e-9787-67149f7bdcfd"), //Driver Temperature
            new Guid("a19dcef6-612c-49e8-93ad-90287b2690c5"), //Jacket Vibration X
            new Guid("9def7424-541c-41a4-a209-2e45b4d84ef8"), //Jacket Vibration Y
            new Guid("dce1654e-0968-4a7a-b418-fa250a571d4a"), //Direct R.V       
            new Guid("f0dfbcb0-3366-4698-a05b-a44c7d324d98"), //SmaxTemplate R.V  Used for NX-style.
            new Guid("2982eb11-9d30-4038-98f2-2bd28d63dca0"), //Cylinder Gas Temperature
            new Guid("af86ed1f-5b20-4b79-ad67-404a988624a3"), //Cylinder Vibration Temperature
            new Guid("57ca4062-4fb0-4410-a28f-e62146c2c6b0"), //Cylinder Vibration X
            new Guid("7a48402a-5696-49dd-8d53-8725678f48f7"), //Cylinder Vibration Y
            new Guid("fe9c2cc2-8d81-47a0-8d60-71d883cc748d"), //Cylinder Vibration XY
            new Guid("2f3aec3d-3ab5-408c-8c17-d6aa5cb88218"), //Valve Cap Temperature
            new Guid("87f7a55a-2591-47cf-983d-fb2c3fc6b1fb"), //Valve Cap Vibration X
            new Guid("54197423-6ff1-4d6e-a7aa-758265a0103c"), //Direct RMS
            new Guid("552b0e4a-7050-4c87-bc5d-a5741c4adddb"), //Direct Velocity
            new Guid("33158ef9-5c9b-4860-8ad4-df4ce84a8fed"), //Valve Cap Vibration Y
            new Guid("34ee6fe6-7de1-4f26-beae-19989719de2f"), //Direct Accel
            new Guid("04df4d1e-3afe-4cbe-957f-d51ea050c05b"), //Direct Vibration
            new Guid("33c233dc-3e2f-4998-b1d8-fff3be01202b"), //Vibration Temperature
            new Guid("335d12af-dbad-43be-952e-ea9449f66ab8"), //Vibration X
            new Guid("113e4fe8-e3e7-4e4d-a5e2-4f0c48f01804"), //Vibration Y
            new Guid("f5f48aa2-b29a-432f-ac0f-184225e76a52"), //Vibration XY

        };

        /// <summary>
        /// Types listed here pass WhitelistBlacklistCheck when the subunit is RMS; Direct RMS
        /// appears both here and in the general whitelist.
        /// </summary>
        public static readonly Guid[] CustomAveragingRMSOnlyWhitelist =
        {
            new Guid("59912224-4cf7-4d77-9959-1728e62d38e9"), //Bearing Temp Rod. (uses Peak)
            new Guid("54197423-6ff1-4d6e-a7aa-758265a0103c")  //Direct RMS
        };

        /// <summary>
        /// Template ids that, together with membership in both type lists, turn a non-RMS subunit
        /// into a rejection.
        /// </summary>
        public static readonly Guid[] CustomAveragingRMSOnlyTemplateIdWhitelist =
        {
            new Guid("4a3a84ad-3811-4d30-8cae-db9fc1c70180")  //Generic Temperature
        };

        /// <summary>
        /// Parent channel types for the channel blacklist; a channel is rejected only when both its
        /// type and its template are listed.
        /// </summary>
        public static readonly Guid[] CustomAveragingChannelTypeBlacklist =
        {
            new Guid("d9bbb594-997a-48ed-9a76-ddd3eaf88e3b"), //Linear Against Pressure
            new Guid("63ee3b4e-8677-4a62-a5db-75ad3addc71f")  //Simple Process Variable
        };
        
        /// <summary>
        /// Parent channel templates paired with the channel type blacklist above.
        /// </summary>
        public static readonly Guid[] CustomAveragingChannelTemplateIdBlacklist =
        {
            new Guid("3d17ae5b-e0bc-4665-8675-0cf3273f20d9"), //Four - 20 mA Input Board
            new Guid("bf94ebcf-adc2-4c72-b677-af9b789b5653")  //Four - Range Configurable Trips and Alarms
        };
        
        /// <summary>
        /// Measurement types that never allow custom averaging, checked right after the channel
        /// blacklist.
        /// </summary>
        public static readonly Guid[] CustomAveragingMeasurementTypeBlacklist =
        {
            new Guid("3f278d8d-665e-4168-ad56-f7bbc7afec52"), //D/P point 1
            new Guid("dba671f7-4d92-4679-88cc-a1d0802dd9f4")  //D/P point 2
        };

        /// <summary>
        /// Decides whether custom averaging is allowed, checking the rules in order and returning
        /// at the first match. Example: Direct RMS with the Generic Temperature template and a Peak
        /// subunit is rejected by the third rule; the same type with another template falls past
        /// the fourth rule (not RMS) and is accepted by the general whitelist. A type only in the
        /// RMS-only list is accepted with RMS and rejected otherwise.
        /// </summary>
        public static bool WhitelistBlacklistCheck(Guid TypeId, Guid ParentChannelTypeId, SubUnits subunit, Guid ParentChannelTemplateId, Guid TemplateId)
        {
            // The channel rule needs both the channel type and the channel template blacklisted;
            // one alone does not reject.
            if (CustomAveragingChannelTypeBlacklist.Contains(ParentChannelTypeId) && CustomAveragingChannelTemplateIdBlacklist.Contains(ParentChannelTemplateId))
            {
                return false;
            }
            if(CustomAveragingMeasurementTypeBlacklist.Contains(TypeId))
            {
                return false;
            }
            // Rejects a non-RMS subunit only when the type is in both type whitelists and the
            // template is in the RMS-only template list.
            if (CustomAveragingRMSOnlyWhitelist.Contains(TypeId) && CustomAveragingRMSOnlyTemplateIdWhitelist.Contains(TemplateId) && CustomAveragingWhitelist.Contains(TypeId) && subunit != SubUnits.RMS)
            {
                return false;
            }
            // RMS-only types are accepted only with the RMS subunit; with any other subunit they
            // continue to the general whitelist check.
            if (CustomAveragingRMSOnlyWhitelist.Contains(TypeId) && subunit == SubUnits.RMS)
            {
                return true;
            }
            if (CustomAveragingWhitelist.Contains(TypeId))
            {
                return true;
            }
            return false;
        }

        #endregion Rolling Averge Measurements

        public const float DefaultCustomAveragingValue = 1f;

        /// <summary>
        /// Number of decimals to which ConfigurableRippleFilterCorner,
        /// DefaultConfigurableRippleFilterCorner and AveragingTime are rounded when read.
        /// </summary>
        public const int PrecisionDigits = 6;

        #region Translatables
        /// <summary>
        /// Translation keys rather than display text; the shown code translates other keys with
        /// Translate or StringTable before showing them.
        /// </summary>
        public const string IncompatibleDiscreteInputUnitCheckError = "IncompatibleDiscreteInputUnitCheckError";
        public const string IncompatibleDiscreteInputUnitCheckLogicLow_MeasurementText = "IncompatibleDiscreteInputUnitCheckLogicLow_MeasurementText";
        public const string IncompatibleDiscreteInputUnitCheckLogicHigh_MeasurementText = "IncompatibleDiscreteInputUnitCheckLogicHigh_MeasurementText";

        /// <summary>
        /// Shared by all instances: after UseCustomHysteresis shows its warning box once, later
        /// true assignments on any measurement skip it while this stays true.
        /// </summary>
        public static bool hysteresisHasShownWarning = false;

        public const string SegmentsInconsistentSettings = "SegmentsInconsistentSettings";

        #endregion
        /// <summary>
        /// Stored default bin count, also used in the AveragingBins DefaultValue attribute.
        /// </summary>
        public const int NumberOfAveragingBinsFirmwareDefault = 10;

        /// <summary>
        /// Bins returned for Smax measurements whose parent is not a hydro radial vibration
        /// channel.
        /// </summary>
        public const int NumberOfAveragingBinsRadialVibration = 50;

        /// <summary>
        /// Bins returned for Smax measurements once the Parent getter has seen a HydroRVWithSmax
        /// channel.
        /// </summary>
        public const int NumberOfAveragingBinsHydroRadialVibration = 25;

        /// <summary>
        /// Hysteresis limits are divisors: HysteresisPercentage is 100 / Hysteresis, so 10 to 1000
        /// allows 10% down to 0.1% of the range.
        /// </summary>
        public const int HysteresisMaximumValue = 1000;

        public const int HysteresisMinimumValue = 10;

        /// <summary>
        /// Hysteresis restored when custom hysteresis is switched off on a process-variable direct
        /// measurement; 100 / 65 is about 1.54%.
        /// </summary>
        public const float ProcessVariableDefaultHysteresisValue = 65f;

        /// <summary>
        /// Set to true by the Parent getter and never reset in the shown code, so AveragingBins
        /// reports the hydro count only after Parent has been read on this instance.
        /// </summary>
        private bool isHydroRadialVibration = false;

        private float maximum;

        private float minimum;

        private bool isPrimary;

        private bool isActive;

        private float clamp;

        /// <summary>
        /// Held only through the setter; in active-record mode the getter builds a list without
        /// storing it while this is null.
        /// </summary>
        private List<Tuple<string, int>> availableSubUnits;

        private SubUnits subunit;

        private UnitGroup subUnitGroup;

        private float tripMultiply;

        private float integrationCorner;

        private float hysteresis;

        private bool canUseCustomHysteresis;

        private bool useCustomHysteresis;

        private float chargeRate;

        private float dischargeRate;

        private bool isValidOnFault;

        private int index;

        private bool isAero;

        private bool useConfigurableRMSWindowLength = false;

        private bool useConfigurableRippleFilter = false;

        /// <summary>
        /// Defaults captured once by SetAveragingTimeDefaults; SubUnit and UseCustomAveraging
        /// restore settings from these values.
        /// </summary>
        private float defaultConfigurableRippleFilterCorner = 0;

        private float defaultConfigurableWindowLengthInSeconds = 0;

        private bool defaultUseConfigurableRippleFilter = false;

        private bool defaultUseConfigurableRMSWindowLength = false;

        /// <summary>
        /// Persisted markers saying the RMS and ripple filter defaults have been captured, so the
        /// capture does not run again after a reload.
        /// </summary>
        private bool hasSetDefaultRMS = false;

        private bool hasSetDefaultRippleFilter = false;

        private bool canUseCustomAveraging;

        private bool useCustomAveraging = false;

        /// <summary>
        /// One-shot guards: the first eligible assignment to the corner or window length triggers
        /// SetAveragingTimeDefaults, and any set guard makes later calls return early.
        /// </summary>
        private bool isConfigurableRippleFilterCornerSet = false;

        private bool isConfigurableWindowLengthInSecondsSet = false;

        /// <summary>
        /// Raw averaging time in seconds; the AveragingTime getter rounds it to PrecisionDigits.
        /// </summary>
        private float averagingTime;

        private bool isDisplayHidden;

        private bool allowAlarmTypesBesidesOver;

        /// <summary>
        /// True for the three first-segment type ids; such a measurement is the source copied to
        /// its linked other-segment measurements.
        /// </summary>
        public bool IsFirstSegmentMeasurement()
        {
            return (TypeId == RecipSegmentAccelFirstMeasurementTypeId || TypeId == RecipSegmentRVFirstMeasurementTypeId || TypeId == RecipSegmentVelFirstMeasurementTypeId);
        }

        /// <summary>
        /// True for the three other-segment type ids; these receive copied values and are checked
        /// against the first segment.
        /// </summary>
        public bool IsOthersSegmentMeasurement()
        {
            return (TypeId == RecipSegmentAccelOthersMeasurementTypeId || TypeId == RecipSegmentRVOthersMeasurementTypeId || TypeId == RecipSegmentVelOthersMeasurementTypeId);
        }

        /// <summary>
        /// Builds the per-measurement validators. Each entry is a function from a store to an
        /// Advisory; the property name, message and validation key in each Advisory identify the
        /// check, and an empty message is produced when a check finds nothing.
        /// </summary>
        public override IList<Func<IStore, Advisory>> GetValidations()
        {
            var validations = new List<Func<IStore, Advisory>>();

            // The AdditionalSetpointsCrossCheck entry evaluates
            // Advisory.RunConsolidatedValidations now, while the list is being built, so its
            // messages reflect the setpoints at the time GetValidations runs.
            validations.Append(new List<Func<IStore, Advisory>>
            {
                CrossCheck("Value", s => s.OverValueEnabled, LessThanOrEqual, "AlertLessThanDanger"),             // Check only if Overvalue enabled
                CrossCheck("UnderValue", s => s.UnderValueEnabled, UnderGreaterThanOrEqual, "AlertUnderGreaterThanAlert"),

                ConsolidatedValidation("AdditionalSetpointsCrossCheck", Advisory.RunConsolidatedValidations(this, Store), "AdditionalSetpointsCrossCheck"),

                store =>
                {
                    // Minimum check: when the type makes the minimum read-only,
                    // RangeAttribute.Check is passed DefaultMinimum as both bounds. When not
                    // read-only an Advisory with an empty message is still returned.
                    var meta = Meta as MeasurementType;
                    string message = String.Empty;
                    // Validation for custom minimum
                    if (meta.IsMinimumReadOnly)
                    {
                        message = new RangeAttribute().Check(meta.DefaultMinimum, meta.DefaultMinimum, Minimum, "Minimum", true);
                    }
                    return new Advisory(Id, "Minimum", message, "RangeErrorMinimum", typeof(Measurement));
                },

                store =>
                {
                    // Maximum check: unlike the minimum check, this returns null when the maximum
                    // is not read-only.
                    var meta = (MeasurementType)Meta;
                    // Validation for custom maximum
                    if (meta.IsMaximumReadOnly)
                    {
                        // Before comparing with DefaultMaximum, the maximum is converted with
                        // ConvertSlope for differential types and with ConvertBackToBase
                        // otherwise.
                        var maximum = meta.IsDifferential ? Unit.ConvertSlope(Maximum) : Unit.ConvertBackToBase(Maximum);
                        var message = new RangeAttribute().Check(meta.DefaultMaximum, meta.DefaultMaximum, maximum, "Maximum", true);
                        return new Advisory(Id, "Maximum", message, "RangeError", typeof(Measurement));
                    }
                    return null;
                },
                ValidateTransducersMinimumSpan,

                ValidateMeasurementAssociations,

                // Validation for Integrated Measurements with Trip Multiply greater than 1
                ValidateIntegratedTripMultiplyRangeWarning,

                ValidateNxBmaFirmwareRevision,

                ValidateCustomAveragingFirmwareRevision,

                ValidateNxBmaInUseWarning,

                ValidateMeasurementNames,

                // Check valid Hysteresis range
                ValidateHysteresisLimits,

                UsingCustomHysteresisWarning,

                // Ensures Alert Setpoint State 0 hysteresis doesnt exceed the Measurements Hysteresis
                ValidateAlertSetpointHysteresis,

                // Ensures Danger Setpoint State 0 hysteresis doesnt exceed the Measurements Hysteresis
                ValidateDangerSetpointHysteresis,

                ValidateSegmentedAnalysisFirmwareRevision,

                ValidateSegmentsSameSettings

            });
            return validations;
        }

        /// <summary>
        /// Warning only: an integrated unit with at least one enabled setpoint and TripMultiply
        /// above 1 (for example 1.5) gets the message; exactly 1 does not.
        /// </summary>
        private Advisory ValidateIntegratedTripMultiplyRangeWarning(IStore store)
        {
            var message = string.Empty;
            if (IsIntegrated && HasEnabledSetpoints && TripMultiply > 1)
                message = "IntegratedMeasurementsWithTripMultiplyWarning".Translate();

            return new Advisory(Id, "TripMultiply", message, "IntegratedTripMultiplyRangeWarning", typeof(Measurement), AdvisoryType.Warning);
        }

        /// <summary>
        /// Duplicate name check within one channel.
        /// </summary>
        private Advisory ValidateMeasurementNames(IStore store)
        {
            // Duplicate Name validation.
            var message = String.Empty;

            // The count includes this measurement itself, hence the test for more than one. Names
            // are trimmed and compared case-insensitively, so "Gap " and "gap" on the same channel
            // clash. It uses the store passed in, not this record's Store.
            if (store.All(new Measurement()).Count(x => x.ChannelId == ChannelId && string.Compare(x.Name.Trim(), Name.Trim(), true) == 0) > 1)
                message = "DuplicateMeasurementName".Translate();

            return new Advisory(Id, "Name", message, "MeasurementNames", typeof(Measurement));
        }

        /// <summary>
        /// Runs only for measurement types that some RelationshipType names as its
        /// AssociationInputParentId; other types return an empty message.
        /// </summary>
        private Advisory ValidateMeasurementAssociations(IStore store)
        {
            var message = String.Empty;
            if (Meta.IsNotNull() && Meta.Store.IsNotNull() && Meta.Store.All(new RelationshipType()).Any(relType => relType.AssociationInputParentId == TypeId))
            {
                // Association relationships whose parent is this measurement; the query is
                // re-enumerated by each check below.
                var associations = store.All(new Relationship()).Where(rel => rel.RelationshipType == RelationshipTypes.Association)
                    .Where(rel => rel.ParentId == Id);
                // Each later check overwrites the message, so the last failing rule wins. Example:
                // one association at order 1 first sets OrderZeroCannotBeEmpty, then
                // MustHaveTwoInputsPane replaces it.
                if (!associations.Any(rel => rel.Order == 0))
                    message = "OrderZeroCannotBeEmpty".Translate();
                if (associations.Count() < 2)
                    message = "MustHaveTwoInputsPane".Translate();
                // Every input must share this measurement's IsActive value; the loop stops at the
                // first mismatch and names this measurement in the message.
                foreach (Relationship association in associations)
                {
                    var childMeas = store.Single<Measurement>(association.ChildId);
                    if (childMeas.IsNotNull() && childMeas.IsActive != IsActive)
                    {
                        message = string.Format("CannotHaveDisabledMeasurements".Translate(), DisplayName);
                        break;
                    }
                }
            }
            return new Advisory(Id, "AssociationInput", message, "MeasurementAssociation", typeof(Measurement));
        }

        /// <summary>
        /// Checks that the configured span is not smaller than the transducer type's MinimumSpan;
        /// skipped for integrated units, types without a range check, or when there is no parent
        /// channel.
        /// </summary>
        private Advisory ValidateTransducersMinimumSpan(IStore store)
        {
            var message = string.Empty;
            if (Parent.IsNotNull() && ((MeasurementType)Meta).RangeCheck != RangeChecks.NoRangeCheck && !IsIntegrated)
            {
                var transducer = store.Single<Transducer>(Parent.TransducerId);
                // Compared only when the transducer unit and the measurement unit share a
                // ConversionUnitId.
                if (transducer.IsNotNull() && transducer.Unit.ConversionUnitId == Unit.ConversionUnitId)
                {
                    // The span is converted to base units before comparing. Example: Maximum 10
                    // and Minimum 2 give a span of 8, which is converted and then compared with
                    // MinimumSpan.
                    if (Unit.ConvertToBase(Parent, this, Maximum - Minimum) < ((TransducerType)transducer.Meta).MinimumSpan)
                        message = "Measurement Range is below the minimum allowed span";
                }
            }
            return new Advisory(Id, "Maximum", message, "MinimumSpan", typeof(Measurement));
        }

        /// <summary>
        /// Flags a BmaLowerValueMillivolt other than 5 when the module firmware is too old or
        /// unknown; the advisory is attached to the NX phase id when an NX record exists.
        /// </summary>
        private Advisory ValidateNxBmaFirmwareRevision(IStore store)
        {
            var message = string.Empty;
            var id = Id;
            if (NX.IsNotNull())
                id = NX.PhaseId;
            if (Parent.IsNotNull() && Module.IsNotNull() && Module.ModuleInfo.IsNotNull())
            {
                var major = Module.ModuleInfo.FirmwareMajorRevision;
                var minor = Module.ModuleInfo.FirmwareMinorRevision;
                // Firmware 7.9 or later is accepted: 7.8 fails, 7.9 and 8.0 pass.
                var validRevision = major > 7 || (major == 7 && minor >= 9);
                if (NX.IsNotNull() && !validRevision && NX.BmaLowerValueMillivolt != 5f)
                        message = "BmaFirmwareOutdated".Translate();
            }
            else
            {
                // Without module information the firmware cannot be checked, so any NX with a
                // non-5 value gets the message.
                if (NX.IsNotNull() && NX.BmaLowerValueMillivolt != 5f)
                {
                    message = "BmaFirmwareOutdated".Translate();
                }
            }

            return new Advisory(id, "Maximum", message, "BmaFwRevision", typeof(Measurement));
        }

        /// <summary>
        /// Same firmware gate (7.9 or later) for custom averaging, reading the backing field
        /// directly; without module information any use of custom averaging is flagged.
        /// </summary>
        private Advisory ValidateCustomAveragingFirmwareRevision(IStore store)
        {
            var message = string.Empty;
            if (Parent.IsNotNull() && Module.IsNotNull() && Module.ModuleInfo.IsNotNull())
            {
                var major = Module.ModuleInfo.FirmwareMajorRevision;
                var minor = Module.ModuleInfo.FirmwareMinorRevision;
                var validRevision = major > 7 || (major == 7 && minor >= 9);
                if (!validRevision && useCustomAveraging)
                {
                    message = "CustomAveragingFirmwareOutdated".Translate();
                }
            }
            else
            {
                if (useCustomAveraging)
                {
                    message = "CustomAveragingFirmwareOutdated".Translate();
                }
            }

            return new Advisory(Id, "useCustomAveraging", message, "CustomAveragingFwRevision", typeof(Measurement));
        }

        /// <summary>
        /// Warning whenever an NX record has BmaLowerValueMillivolt other than 5, regardless of
        /// firmware.
        /// </summary>
        private Advisory ValidateNxBmaInUseWarning(IStore store)
        {
            var id = Id;
            var message = string.Empty;
            if (NX.IsNotNull())
                id = NX.PhaseId;
            if (NX.IsNotNull() && NX.BmaLowerValueMillivolt != 5f)
                message = "BmaInUseValidationWarning".Translate();

            return new Advisory(id, "Maximum", message, "BmaInUseValidationWarning", typeof(Measurement), AdvisoryType.Warning);
        }

        /// <summary>
        /// Checks Hysteresis against 10..1000, but only on a parent channel with ChannelNumberUI
        /// below 100 and at least one setpoint whose method is neither AlwaysOff nor UserOff.
        /// </summary>
        private Advisory ValidateHysteresisLimits(IStore store)
        {
            var type = AdvisoryType.Error;
            var message = string.Empty;
            if (Parent.IsNotNull())
            {
                if (Setpoints.Any(s => s.Method != SetpointMethod.AlwaysOff && s.Method != SetpointMethod.UserOff) && Parent.ChannelNumberUI < 100)
                {
                    if (Hysteresis < HysteresisMinimumValue || Hysteresis > HysteresisMaximumValue)
                    { 
                        // The last two format arguments give the limits as percentages: 100/1000 =
                        // 0.1 and 100/10 = 10.
                        message = string.Format("HysteresisValueLimitation".Translate(),HysteresisMinimumValue,HysteresisMaximumValue,
                                                    (100f/HysteresisMaximumValue),(100f/HysteresisMinimumValue));
                    }
                }
            }

            return new Advisory(Id, "Maximum", message, "HysteresisValueLimitation", typeof(Measurement),type);
        }

        /// <summary>
        /// Warning whenever custom hysteresis is in use.
        /// </summary>
        private Advisory UsingCustomHysteresisWarning(IStore store)
        {
            var message = string.Empty;
            if (UseCustomHysteresis)
            {
                message = "UsingCustomHysteresisWarning".Translate();
            }

            return new Advisory(Id, "Maximum", message, "UsingCustomHysteresisWarning", typeof(Measurement), AdvisoryType.Warning);
        }

        /// <summary>
        /// Runs only when Hysteresis is inside the allowed range, which also keeps the division in
        /// SetpointHysteresisGapExceeded away from zero; checks the first alert-severity setpoint.
        /// </summary>
        private Advisory ValidateAlertSetpointHysteresis(IStore store)
        {
            var type = AdvisoryType.Error;
            var message = string.Empty;
            if (Hysteresis >= HysteresisMinimumValue && Hysteresis <= HysteresisMaximumValue)
            {
                if (Setpoints.Any())
                {
                    var _alertSetpoint = Setpoints.FirstOrDefault(s => s.Severity == Severity.AlertSeverity);
                    if (_alertSetpoint.IsNotNull() && SetpointHysteresisGapExceeded(_alertSetpoint))
                        message = "AlertSetpointHysteresisExceeded".Translate();
                }
            }

            return new Advisory(Id, "Maximum", message, "AlertSetpointHysteresisExceeded", typeof(Measurement),type);
        }

        /// <summary>
        /// Same check as the alert version, applied to the first danger-severity setpoint.
        /// </summary>
        private Advisory ValidateDangerSetpointHysteresis(IStore store)
        {
            var type = AdvisoryType.Error;
            var message = string.Empty;
            if (Hysteresis >= HysteresisMinimumValue && Hysteresis <= HysteresisMaximumValue)
            {
                if (Setpoints.Any())
                {
                    var _dangerSetpoint = Setpoints.FirstOrDefault(s => s.Severity == Severity.DangerSeverity);
                    if (_dangerSetpoint.IsNotNull() && SetpointHysteresisGapExceeded(_dangerSetpoint))
                        message = "DangerSetpointHysteresisExceeded".Translate();
                }
            }

            return new Advisory(Id, "Maximum", message, "DangerSetpointHysteresisExceeded", typeof(Measurement),type);
        }

        /// <summary>
        /// Returns true when a setpoint sits within one hysteresis band of the range edge it moves
        /// away from, or when a band setpoint's own gap is that small.
        /// </summary>
        private bool SetpointHysteresisGapExceeded(SetPoint sp)
        {
            if (!sp.IsNotNull()) return false;

            // The band is Hysteresis percent of the span. Example: Maximum 100, Minimum 0,
            // Hysteresis 50 gives 2 (2%); an Over setpoint at 1.5 is 1.5 from Minimum, which is
            // within 2, so the result is true, while one at 5 is not.
            var hysteresisDegree = ((Maximum - Minimum) / Hysteresis); // % value of Hysteresis

            switch (sp.Method)
            {
                // In-band is flagged only when both the over value is near Maximum and the under
                // value is near Minimum.
                case SetpointMethod.InBand:
                    if (((Maximum - sp.Value) <= hysteresisDegree) && ((sp.UnderValue - Minimum) <= hysteresisDegree))
                        return true;
                    break;
                // Out-of-band compares the setpoint's own over/under gap with the band.
                case SetpointMethod.OutOfBand:
                    if ((sp.Value - sp.UnderValue) <= hysteresisDegree) 
                        return true;
                    break;
                case SetpointMethod.Over:
                    if ((sp.Value - Minimum) <= hysteresisDegree) 
                        return true;
                    break;
                case SetpointMethod.Under:
                    if ((Maximum - sp.UnderValue) <= hysteresisDegree) 
                        return true;
                    break;
            }

            // Any other method is never flagged.
            return false;
        }

        /// <summary>
        /// Segmented-analysis measurements need firmware 7.11 or later (7.10 fails); when there is
        /// no module information no message is produced.
        /// </summary>
        private Advisory ValidateSegmentedAnalysisFirmwareRevision(IStore store)
        {
            var message = string.Empty;
            if (IsOthersSegmentMeasurement() || IsFirstSegmentMeasurement())
            {
                if (Parent.IsNotNull() && Module.IsNotNull() && Module.ModuleInfo.IsNotNull())
                {
                    var major = Module.ModuleInfo.FirmwareMajorRevision;
                    var minor = Module.ModuleInfo.FirmwareMinorRevision;
                    var validRevision = major > 7 || (major == 7 && minor >= 11);
                    if (!validRevision)
                    {
                        message = "SegmentedAnalysisFirmwareOutdated".Translate();
                    }
                }
            }
            return new Advisory(Id, "Maximum", message, "SegmentedAnalysisFirmwareOutdated", typeof(Measurement));
        }

        /// <summary>
        /// For an other-segment measurement, lists each setting that differs from the first-segment
        /// measurement on the same channel.
        /// </summary>
        private Advisory ValidateSegmentsSameSettings(IStore store)
        {
            var message = string.Empty;
            var error = string.Empty;
            var max = string.Empty;
            var min = string.Empty;
            var unit = string.Empty;
            var subUnit = string.Empty;
            if (IsOthersSegmentMeasurement() && Parent.IsNotNull())
            {
                // Reads through this record's Store rather than the store parameter, matching on
                // the same ParentId (the channel).
                var firstSegmentMeasurement = Store.All(new Measurement()).FirstOrDefault(m => m.IsFirstSegmentMeasurement() && m.ParentId == ParentId);
                if (firstSegmentMeasurement.IsNotNull())
                {
                    if (firstSegmentMeasurement.Maximum != Maximum)
                    {
                        // error only records that something differs; each mismatch fills its own
                        // placeholder with a leading space so the translated text reads as a list.
                        error = SegmentsInconsistentSettings;
                        max = " " + "Maximum".Translate();
                    }
                    if (firstSegmentMeasurement.Minimum != Minimum)
                    {
                        error = SegmentsInconsistentSettings;
                        min = " " + "Minimum".Translate();
                    }
                    if (firstSegmentMeasurement.Unit != Unit)
                    {
                        error = SegmentsInconsistentSettings;
                        unit = " " + "Unit".Translate();
                    }
                    if (firstSegmentMeasurement.SubUnit != SubUnit)
                    {
                        error = SegmentsInconsistentSettings;
                        subUnit = " " + "SubUnit".Translate();
                    }
                    if (!error.Equals(string.Empty))
                    {
                        // The four arguments are either empty or a translated name, so only
                        // differing settings appear.
                        message = string.Format(SegmentsInconsistentSettings.Translate(), max, min, unit, subUnit);
                    }
                }
            }
            return new Advisory(Id, "Maximum", message, SegmentsInconsistentSettings, typeof(Measurement));
        }

        /// <summary>
        /// Builds the additional-state cross-checks for states 1 to 15 of this measurement's alert
        /// and danger setpoints.
        /// </summary>
        public override IList<Func<IStore, Advisory>> GetConsolidatedValidations()
        {
            var advisories = new List<Func<IStore, Advisory>>();

            // The setpoint list and the alert and danger setpoints are captured here and reused by
            // every check built below, rather than re-read when a check runs.
            var setpoints = Store.All(new SetPoint()).Where(sp => sp.MeasurementId == Id).ToList();
            // Expects at most one setpoint of each severity; SingleOrDefault throws if there are
            // more.
            var alert = setpoints.SingleOrDefault(x => x.Severity == Severity.AlertSeverity);
            var danger = setpoints.SingleOrDefault(x => x.Severity == Severity.DangerSeverity);

            // The additional-state checks run only when both an alert and a danger setpoint exist. Each of states 1
            // to 15 is added only when that state is enabled on the alert or the danger setpoint.
            if (alert.IsNotNull() && danger.IsNotNull())
            {
                // Check only if Overvalue enabled
                AddConsolidatedValidation(CrossCheckAdditionalSetpoints("Value", s => s.OverValueEnabled, LessThanOrEqualStatesSetpoint, 1, setpoints, alert, danger, "AlertLessThanDangerState"),
                    advisories, alert.GetSetpointValue(1).Enabled || danger.GetSetpointValue(1).Enabled);

                // Each state gets an over-value and an under-value check, added only when the
                // state is enabled on the alert or the danger setpoint.
                AddConsolidatedValidation(CrossCheckAdditionalSetpoints("UnderValue", s => s.UnderValueEnabled, UnderGreaterThanOrEqualStatesSetpoint, 1, setpoints, alert, danger, "AlertUnderGreaterThanAlertState"),
                    advisories, alert.GetSetpointValue(1).Enabled || danger.GetSetpointValue(1).Enabled);

                // States 2 to 15 repeat the same pair with their own state number, which also
                // becomes the suffix of the validation key when the check runs its comparison.
                AddConsolidatedValidation(CrossCheckAdditionalSetpoints("Value", s => s.OverValueEnabled, LessThanOrEqualStatesSetpoint, 2, setpoints, alert, danger, "AlertLessThanDangerState"),
                    advisories, alert.GetSetpointValue(2).Enabled || danger.GetSetpointValue(2).Enabled);

                AddConsolidatedValidation(CrossCheckAdditionalSetpoints("UnderValue", s => s.UnderValueEnabled, UnderGreaterThanOrEqualStatesSetpoint, 2, setpoints, alert, danger, "AlertUnderGreaterThanAlertState"),
                    advisories, alert.GetSetpointValue(2).Enabled || danger.GetSetpointValue(2).Enabled);

                AddConsolidatedValidation(CrossCheckAdditionalSetpoints("Value", s => s.OverValueEnabled, LessThanOrEqualStatesSetpoint, 3, setpoints, alert, danger, "AlertLessThanDangerState"),
                    advisories, alert.GetSetpointValue(3).Enabled || danger.GetSetpointValue(3).Enabled);

                AddConsolidatedValidation(CrossCheckAdditionalSetpoints("UnderValue", s => s.UnderValueEnabled, UnderGreaterThanOrEqualStatesSetpoint, 3, setpoints, alert, danger, "AlertUnderGreaterThanAlertState"),
                    advisories, alert.GetSetpointValue(3).Enabled || danger.GetSetpointValue(3).Enabled);

                AddConsolidatedValidation(CrossCheckAdditionalSetpoints("Value", s => s.OverValueEnabled, LessThanOrEqualStatesSetpoint, 4, setpoints, alert, danger, "AlertLessThanDangerState"),
                    advisories, alert.GetSetpointValue(4).Enabled || danger.GetSetpointValue(4).Enabled);

                AddConsolidatedValidation(CrossCheckAdditionalSetpoints("UnderValue", s => s.UnderValueEnabled, UnderGreaterThanOrEqualStatesSetpoint, 4, setpoints, alert, danger, "AlertUnderGreaterThanAlertState"),
                    advisories, alert.GetSetpointValue(4).Enabled || danger.GetSetpointValue(4).Enabled);

                AddConsolidatedValidation(CrossCheckAdditionalSetpoints("Value", s => s.OverValueEnabled, LessThanOrEqualStatesSetpoint, 5, setpoints, alert, danger, "AlertLessThanDangerState"),
                    advisories, alert.GetSetpointValue(5).Enabled || danger.GetSetpointValue(5).Enabled);

                AddConsolidatedValidation(CrossCheckAdditionalSetpoints("UnderValue", s => s.UnderValueEnabled, UnderGreaterThanOrEqualStatesSetpoint, 5, setpoints, alert, danger, "AlertUnderGreaterThanAlertState"),
                    advisories, alert.GetSetpointValue(5).Enabled || danger.GetSetpointValue(5).Enabled);

                AddConsolidatedValidation(CrossCheckAdditionalSetpoints("Value", s => s.OverValueEnabled, LessThanOrEqualStatesSetpoint, 6, setpoints, alert, danger, "AlertLessThanDangerState"),
                    advisories, alert.GetSetpointValue(6).Enabled || danger.GetSetpointValue(6).Enabled);

                AddConsolidatedValidation(CrossCheckAdditionalSetpoints("UnderValue", s => s.UnderValueEnabled, UnderGreaterThanOrEqualStatesSetpoint, 6, setpoints, alert, danger, "AlertUnderGreaterThanAlertState"),
                    advisories, alert.GetSetpointValue(6).Enabled || danger.GetSetpointValue(6).Enabled);

                AddConsolidatedValidation(CrossCheckAdditionalSetpoints("Value", s => s.OverValueEnabled, LessThanOrEqualStatesSetpoint, 7, setpoints, alert, danger, "AlertLessThanDangerState"),
                    advisories, alert.GetSetpointValue(7).Enabled || danger.GetSetpointValue(7).Enabled);

                AddConsolidatedValidation(CrossCheckAdditionalSetpoints("UnderValue", s => s.UnderValueEnabled, UnderGreaterThanOrEqualStatesSetpoint, 7, setpoints, alert, danger, "AlertUnderGreaterThanAlertState"),
                    advisories, alert.GetSetpointValue(7).Enabled || danger.GetSetpointValue(7).Enabled);

                AddConsolidatedValidation(CrossCheckAdditionalSetpoints("Value", s => s.OverValueEnabled, LessThanOrEqualStatesSetpoint, 8, setpoints, alert, danger, "AlertLessThanDangerState"),
                    advisories, alert.GetSetpointValue(8).Enabled || danger.GetSetpointValue(8).Enabled);

                AddConsolidatedValidation(CrossCheckAdditionalSetpoints("UnderValue", s => s.UnderValueEnabled, UnderGreaterThanOrEqualStatesSetpoint, 8, setpoints, alert, danger, "AlertUnderGreaterThanAlertState"),
                    advisories, alert.GetSetpointValue(8).Enabled || danger.GetSetpointValue(8).Enabled);

                AddConsolidatedValidation(CrossCheckAdditionalSetpoints("Value", s => s.OverValueEnabled, LessThanOrEqualStatesSetpoint, 9, setpoints, alert, danger, "AlertLessThanDangerState"),
                    advisories, alert.GetSetpointValue(9).Enabled || danger.GetSetpointValue(9).Enabled);

                AddConsolidatedValidation(CrossCheckAdditionalSetpoints("UnderValue", s => s.UnderValueEnabled, UnderGreaterThanOrEqualStatesSetpoint, 9, setpoints, alert, danger, "AlertUnderGreaterThanAlertState"),
                    advisories, alert.GetSetpointValue(9).Enabled || danger.GetSetpointValue(9).Enabled);

                AddConsolidatedValidation(CrossCheckAdditionalSetpoints("Value", s => s.OverValueEnabled, LessThanOrEqualStatesSetpoint, 10, setpoints, alert, danger, "AlertLessThanDangerState"),
                    advisories, alert.GetSetpointValue(10).Enabled || danger.GetSetpointValue(10).Enabled);

                AddConsolidatedValidation(CrossCheckAdditionalSetpoints("UnderValue", s => s.UnderValueEnabled, UnderGreaterThanOrEqualStatesSetpoint, 10, setpoints, alert, danger, "AlertUnderGreaterThanAlertState"),
                    advisories, alert.GetSetpointValue(10).Enabled || danger.GetSetpointValue(10).Enabled);

                AddConsolidatedValidation(CrossCheckAdditionalSetpoints("Value", s => s.OverValueEnabled, LessThanOrEqualStatesSetpoint, 11, setpoints, alert, danger, "AlertLessThanDangerState"),
                    advisories, alert.GetSetpointValue(11).Enabled || danger.GetSetpointValue(11).Enabled);

                AddConsolidatedValidation(CrossCheckAdditionalSetpoints("UnderValue", s => s.UnderValueEnabled, UnderGreaterThanOrEqualStatesSetpoint, 11, setpoints, alert, danger, "AlertUnderGreaterThanAlertState"),
                    advisories, alert.GetSetpointValue(11).Enabled || danger.GetSetpointValue(11).Enabled);

                AddConsolidatedValidation(CrossCheckAdditionalSetpoints("Value", s => s.OverValueEnabled, LessThanOrEqualStatesSetpoint, 12, setpoints, alert, danger, "AlertLessThanDangerState"),
                    advisories, alert.GetSetpointValue(12).Enabled || danger.GetSetpointValue(12).Enabled);

                AddConsolidatedValidation(CrossCheckAdditionalSetpoints("UnderValue", s => s.UnderValueEnabled, UnderGreaterThanOrEqualStatesSetpoint, 12, setpoints, alert, danger, "AlertUnderGreaterThanAlertState"),
                    advisories, alert.GetSetpointValue(12).Enabled || danger.GetSetpointValue(12).Enabled);

                AddConsolidatedValidation(CrossCheckAdditionalSetpoints("Value", s => s.OverValueEnabled, LessThanOrEqualStatesSetpoint, 13, setpoints, alert, danger, "AlertLessThanDangerState"),
                    advisories, alert.GetSetpointValue(13).Enabled || danger.GetSetpointValue(13).Enabled);

                AddConsolidatedValidation(CrossCheckAdditionalSetpoints("UnderValue", s => s.UnderValueEnabled, UnderGreaterThanOrEqualStatesSetpoint, 13, setpoints, alert, danger, "AlertUnderGreaterThanAlertState"),
                    advisories, alert.GetSetpointValue(13).Enabled || danger.GetSetpointValue(13).Enabled);

                AddConsolidatedValidation(CrossCheckAdditionalSetpoints("Value", s => s.OverValueEnabled, LessThanOrEqualStatesSetpoint, 14, setpoints, alert, danger, "AlertLessThanDangerState"),
                    advisories, alert.GetSetpointValue(14).Enabled || danger.GetSetpointValue(14).Enabled);

                AddConsolidatedValidation(CrossCheckAdditionalSetpoints("UnderValue", s => s.UnderValueEnabled, UnderGreaterThanOrEqualStatesSetpoint, 14, setpoints, alert, danger, "AlertUnderGreaterThanAlertState"),
                    advisories, alert.GetSetpointValue(14).Enabled || danger.GetSetpointValue(14).Enabled);

                AddConsolidatedValidation(CrossCheckAdditionalSetpoints("Value", s => s.OverValueEnabled, LessThanOrEqualStatesSetpoint, 15, setpoints, alert, danger, "AlertLessThanDangerState"),
                    advisories, alert.GetSetpointValue(15).Enabled || danger.GetSetpointValue(15).Enabled);

                // State 15 is the last state checked.
                AddConsolidatedValidation(CrossCheckAdditionalSetpoints("UnderValue", s => s.UnderValueEnabled, UnderGreaterThanOrEqualStatesSetpoint, 15, setpoints, alert, danger, "AlertUnderGreaterThanAlertState"),
                    advisories, alert.GetSetpointValue(15).Enabled || danger.GetSetpointValue(15).Enabled);
            }
            return advisories;
        }

        /// <summary>
        /// Wraps messages already computed into a validator; the returned function ignores its
        /// store argument and always reports the same text.
        /// </summary>
        private Func<IStore, Advisory> ConsolidatedValidation(string property, string consolidatedMessages, string validation)
        {
            return store => Advisory.Create(Id, property, consolidatedMessages, validation, typeof(Measurement));
        }

        /// <summary>
        /// Adds the validator only when its state is configured, so disabled states produce no
        /// advisory at all.
        /// </summary>
        private static void AddConsolidatedValidation(Func<IStore, Advisory> validation, IList<Func<IStore, Advisory>> list, bool configured)
        {
            if (configured)
            {
                list.Add(validation);
            }
        }

        /// <summary>
        /// Query object used by the Record base class for this type.
        /// </summary>
        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<Measurement>(this);
        }

        /// <summary>
        /// Dependencies are the child branch from the store followed by the parent, which is the
        /// channel or, without one, the first template owner.
        /// </summary>
        public override IList<Record> GetDependencies()
        {
            return Store.RetrieveBranch(this).ToList().Append(GetParent());
        }

        /// <summary>
        /// The branch is every child record of this measurement followed by the measurement itself.
        /// </summary>
        public override IList<Record> GetBranch(IRepository repository)
        {
            return GetMeasurementBranches(repository, new List<Guid> { Id }).Append(this);
        }

        /// <summary>
        /// Collects the child records of all given measurement ids across each child table. Passing
        /// several ids at once lets callers gather many branches in one pass; an empty id list
        /// matches nothing.
        /// </summary>
        public static IList<Record> GetMeasurementBranches(IRepository repository, IList<Guid> ids)
        {
            var query = new List<Record>();
            var branch = repository.All<SetPoint>().Where(s => ids.Any(id => s.MeasurementId == id));
            query.AddRange(branch);
            var queryBp = repository.All<BandPass>().Where(b => ids.Any(id => b.MeasurementId == id));
            query.AddRange(queryBp);
            // setPointGroups holds the Speed records that point at these measurements.
            var setPointGroups = repository.All<Speed>().Where(s => ids.Any(id => s.MeasurementId == id));
            query.AddRange(setPointGroups);
            // NX records are matched by AmplitudeId only, unlike the NX property, which also
            // matches PhaseId.
            var nx = repository.All<NX>().Where(n => ids.Any(id => n.AmplitudeId == id));
            query.AddRange(nx);
            var trackingFilter = repository.All<TrackingFilter>().Where(tf => ids.Any(id => tf.MeasurementId == id));
            query.AddRange(trackingFilter);
            var windowSpan = repository.All<WindowSpan>().Where(w => ids.Any(id => w.MeasurementId == id));
            query.AddRange(windowSpan);
            // Only relationships whose RelationshipTypeId is 7 or 8 and whose parent is one of
            // these measurements are included; BeforeSend creates its input associations with id
            // 7.
            var relationships = repository.All<Relationship>().Where(r => ids.Any(id => r.ParentId == id) && (r.RelationshipTypeId == 7 || r.RelationshipTypeId == 8));
            query.AddRange(relationships);
            var waveforms = repository.All<Waveform>().Where(r => ids.Any(id => r.MeasurementId == id));
            query.AddRange(waveforms);
            var segmentRanges = repository.All<SegmentRange>().Where(x => ids.Any(id => x.MeasurementId == id));
            query.AddRange(segmentRanges);
            

            return query;
        }

        /// <summary>
        /// Builds a validator comparing this measurement's alert and danger setpoints with check,
        /// reading the setpoints from the store at the time it runs.
        /// </summary>
        private Func<IStore, Advisory> CrossCheck(string property, Predicate<SetPoint> condition, Func<SetPoint, SetPoint, bool> check, string validation)
        {
            return store =>
            {
                // Region measurement types skip the check and get an empty advisory keyed on the
                // measurement id.
                if (!((MeasurementType)Meta).IsRegion)
                {
                    var setPoints = store.All(new SetPoint()).Where(sp => sp.MeasurementId == Id).ToList();
                    var alert = setPoints.SingleOrDefault(x => x.Severity == Severity.AlertSeverity);
                    if (alert != null)
                    {
                        // condition must hold for every setpoint of the measurement (for example
                        // OverValueEnabled on all of them); otherwise an empty advisory is
                        // returned on the alert.
                        if (setPoints.All(s => condition(s)))
                        {
                            // Single throws when there is no danger setpoint or more than one, so
                            // an alert setpoint is expected to have exactly one danger partner.
                            var danger = setPoints.Single(x => x.Severity == Severity.DangerSeverity);
                            var message = string.Empty;
                            // Example with LessThanOrEqual: alert 7 and danger 5, both enabled,
                            // fail the check, so the translated validation text is attached to the
                            // alert setpoint.
                            if (!check(alert, danger))
                            {
                                message = Client.StringTable.Get(validation);
                            }

                            return Advisory.Create(alert.Id, property, message, validation, typeof(Measurement));
                        }
                        // An empty message under the same key is returned when the condition does
                        // not hold for every setpoint.
                        return Advisory.Create(alert.Id, property, string.Empty, validation, typeof(Measurement));
                    }
                }
                return Advisory.Create(Id, property, string.Empty, validation, typeof(Measurement));
            };
        }

        /// <summary>
        /// Per-state version of CrossCheck; it works on the setpoints captured by
        /// GetConsolidatedValidations and on the SetpointValue for stateNumber.
        /// </summary>
        private Func<IStore, Advisory> CrossCheckAdditionalSetpoints(string property, Predicate<SetPoint> condition, Func<Setpoint.Core.Domain.SetpointValue, Setpoint.Core.Domain.SetpointValue, bool> check,
            int stateNumber, IEnumerable<SetPoint> setpoints, SetPoint alert, SetPoint danger, string validation)
        {
            return store =>
            {
                if (!((MeasurementType)Meta).IsRegion && alert != null)
                {
                    // As in CrossCheck, every setpoint must satisfy condition before the values
                    // are compared.
                    if (setpoints.All(s => condition(s)))
                    {
                        var message = string.Empty;
                        if (!check(alert.GetSetpointValue(stateNumber), danger.GetSetpointValue(stateNumber)))
                        {
                            // The message is formatted with the danger setpoint's name for this
                            // state.
                            message = String.Format(Client.StringTable.Get(validation), danger.GetSetpointStateName(stateNumber));
                        }

                        // The state number is appended to the key, so state 3 reports under
                        // "AlertLessThanDangerState3" and each state's advisory stays separate.
                        return Advisory.Create(alert.Id, property, message, validation + stateNumber.ToString(), typeof(Measurement));
                    }
                    // When the condition is not met, the unsuffixed key is used.
                    return Advisory.Create(alert.Id, property, string.Empty, validation, typeof(Measurement));

                }
                return Advisory.Create(Id, property, string.Empty, validation, typeof(Measurement));
            };
        }
        #region IChild2
        /// <summary>
        /// Foreign key to the owning Channel; ParentId reads and writes the same value.
        /// </summary>
        [DataMember]
        [ProtoMember(1)]
        [Parent(typeof(Channel))]
        public Guid ChannelId
        {
            get { return channelId; }
            set { Set(ref channelId, value, "ChannelId"); }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [Value(Name = "ChannelId")]
        public Channel Parent
        {
            get
            {
                // Besides returning the resolved channel, this records whether it is a
                // HydroRVWithSmax channel for AveragingBins.
                var parent = ResolveFromAttribute(() => Parent, "Parent");
                if (parent.IsNotNull() && parent.TypeId == Channel.HydroRVWithSmax)
                {
                    isHydroRadialVibration = true;
                }
                return parent;
            }
            set { Cache(value, "Parent"); }
        }
        #endregion IChild

        #region IBelongTo
        /// <summary>
        /// Templates that own this measurement; GetParent falls back to the first of them when
        /// there is no channel.
        /// </summary>
        [BelongsTo]
        [IgnoreDataMember]
        [ProtoIgnore]
        public IEnumerable<Template> TemplateOwner
        {
            get { return ResolveRelationship(() => TemplateOwner, "TemplateOwner"); }
            set { Cache(value, "TemplateOwner"); }
        }
        #endregion

        [DataMember]
        [ProtoMember(2)]
        [RequiredRevision("Module")]
        public Guid TypeId
        {
            get { return typeId; }
            set { Set(ref typeId, value, "TypeId"); }
        }

        /// <summary>
        /// Setting this on a first-segment measurement in active-record mode also copies it to
        /// every linked other-segment measurement.
        /// </summary>
        [DataMember]
        [ProtoMember(3)]
        [UnitAssociation("UnitId")]
        public float Maximum
        {
            get { return maximum; }
            set
            {
                // The value is stored on this record before the copies are made.
                Set(ref maximum, value, "Maximum");
                // Maximum may have been updated through UI so we need to duplicate value to children measurements
                if (UseActiveRecord && IsFirstSegmentMeasurement())
                {
                    var modifiedOtherSegmentTransactions = new List<Record>();

                    // Linked measurements are children of StrongAssociation relationships whose
                    // parent is this measurement; ToList fixes the id list before the loop changes
                    // records.
                    foreach (var relatedOtherSegmentGuid in Store.All(new Relationship()).Where(r => r.ParentId == this.Id && r.RelationshipType == RelationshipTypes.StrongAssociation).Select(r => r.ChildId).ToList())
                    {
                        // Only a child that is itself an other-segment measurement is updated; ids
                        // that resolve to anything else are skipped.
                        var relatedOtherSegmentMeasurement = Store.All(new Measurement())
                                                                .FirstOrDefault(meas => meas.Id == relatedOtherSegmentGuid && meas.IsOthersSegmentMeasurement());

                        if (relatedOtherSegmentMeasurement.IsNotNull())
                        {   //continue updating all other segment measurements
                            // The child is not a first segment, so its own setter stores the value
                            // without copying further.
                            relatedOtherSegmentMeasurement.Maximum = value;
                            modifiedOtherSegmentTransactions.Add(relatedOtherSegmentMeasurement);
                        }
                    }

                    if (modifiedOtherSegmentTransactions.Any())
                    {
                        // Changed children are written back in one UpdateMany call and then
                        // revalidated so their advisories reflect the copied value.
                        Store.UpdateMany(modifiedOtherSegmentTransactions);
                        Engine.Validate(modifiedOtherSegmentTransactions);
                    }
                }
            }
        }

        /// <summary>
        /// Same copy-to-other-segments behaviour as Maximum, applied to Minimum.
        /// </summary>
        [DataMember]
        [ProtoMember(4)]
        [UnitAssociation("UnitId")]
        public float Minimum
        {
            get { return minimum; }
            set
            {
                Set(ref minimum, value, "Minimum");
                // Minimum may have been updated through UI so we need to duplicate value to children measurements
                if (UseActiveRecord && IsFirstSegmentMeasurement())
                {
                    var modifiedOtherSegmentTransactions = new List<Record>();

                    foreach (var relatedOtherSegmentGuid in Store.All(new Relationship()).Where(r => r.ParentId == this.Id && r.RelationshipType == RelationshipTypes.StrongAssociation).Select(r => r.ChildId).ToList())
                    {
                        var relatedOtherSegmentMeasurement = Store.All(new Measurement())
                                                                .FirstOrDefault(meas => meas.Id == relatedOtherSegmentGuid && meas.IsOthersSegmentMeasurement());
                        
                        if (relatedOtherSegmentMeasurement.IsNotNull())
                        {   // continue updating all other segment measurements
                            relatedOtherSegmentMeasurement.Minimum = value;
                            modifiedOtherSegmentTransactions.Add(relatedOtherSegmentMeasurement);
                        }
                    }

                    if (modifiedOtherSegmentTransactions.Any())
                    {
                        Store.UpdateMany(modifiedOtherSegmentTransactions);
                        Engine.Validate(modifiedOtherSegmentTransactions);
                    }
                }
            }
        }

        /// <summary>
        /// Units offered by the measurement type; empty outside active-record mode or without Meta,
        /// and the setter ignores assignments.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public IEnumerable<Unit> AvailableUnits
        {
            get
            {
                return UseActiveRecord && Meta != null ? ((MeasurementType)Meta).UnitSet.Units : new List<Unit>();
            }
            set
            {
            }
        }

        /// <summary>
        /// UI-facing unit selector that accepts only ids found in AvailableUnits.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public Guid SafeUnitId
        {
            get { return unitId; }
            set
            {
                // A rejected id leaves UnitId unchanged, but Notify still runs at the end so bound
                // views reread the stored unit.
                if (UseActiveRecord && AvailableUnits.Any(unit => unit.Id == value))
                {
                    UnitId = value;
                    // Measurement is first segment and it has been updated through UI so we duplicate the change to children measurements
                    if (IsFirstSegmentMeasurement())
                    {
                        var modifiedOtherSegmentTransactions = new List<Record>();

                        foreach (var relatedOtherSegmentGuid in Store.All(new Relationship()).Where(r => r.ParentId == this.Id && r.RelationshipType == RelationshipTypes.StrongAssociation).Select(r => r.ChildId).ToList())
                        {
                            var relatedOtherSegmentMeasurement = Store.All(new Measurement())
                                                                    .FirstOrDefault(meas => meas.Id == relatedOtherSegmentGuid && meas.IsOthersSegmentMeasurement());

                            if (relatedOtherSegmentMeasurement.IsNotNull())
                            {   // continue updating all other segment measurements
                                // Children go through their own SafeUnitId, so each child checks
                                // the id against its own AvailableUnits.
                                relatedOtherSegmentMeasurement.SafeUnitId = value;
                                modifiedOtherSegmentTransactions.Add(relatedOtherSegmentMeasurement);
                            }
                        }

                        if (modifiedOtherSegmentTransactions.Any())
                        {
                            Store.UpdateMany(modifiedOtherSegmentTransactions);
                            Engine.Validate(modifiedOtherSegmentTransactions);
                        }
                    }
                }
                Notify("SafeUnitId");
            }
        }

        /// <summary>
        /// Raw unit id with no check against the available units; SafeUnitId adds that check.
        /// </summary>
        [DataMember]
        [ProtoMember(5)]
        [Model.Meta.ScaleType("", UseMetadata = true)]
        public Guid UnitId
        {
            get { return unitId; }
            set { Set(ref unitId, value, "UnitId"); }
        }

        /// <summary>
        /// Resolved through the metadata store rather than the record store.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [Value(Name = "UnitId", IsStatic = true)]
        public Unit Unit
        {
            get { return ResolveFromAttribute(() => Unit, Metadata.Store, "Unit"); }
            set { Cache(value, "Unit"); }
        }

        [DataMember]
        [ProtoMember(6)]
        public bool IsPrimary
        {
            get { return isPrimary; }
            set { Set(ref isPrimary, value, "IsPrimary"); }
        }

        [DataMember]
        [ProtoMember(7)]
        public bool IsActive
        {
            get { return isActive; }
            set { Set(ref isActive, value, "IsActive"); }
        }

        /// <summary>
        /// Computed from the unit and sent over protobuf; the empty setter drops incoming values.
        /// </summary>
        [IgnoreDataMember]
        [ProtoMember(8)]
        [SubSonicIgnore]
        public float UnitGain
        {
            get { return Unit != null ? Unit.Gain : 0; }
            set
            {
            }
        }

        /// <summary>
        /// Offset sent with the measurement: 0 for differential types, the range midpoint for
        /// composite half-range types, otherwise the unit's offset (0 without a unit).
        /// </summary>
        [IgnoreDataMember]
        [ProtoMember(9)]
        [SubSonicIgnore]
        public float UnitOffset
        {
            get
            {
                var measurementTypes = Meta as MeasurementType;
                if (measurementTypes != null)
                {
                    if (measurementTypes.IsDifferential)
                        return 0;

                    // Composite measurements use midpoint as offset
                    if (measurementTypes.RangeCheck == RangeChecks.CompositeHalfRange)
                    {
                        // Example: Minimum -10 and Maximum 30 give (30 - (-10)) / 2 + (-10) = 10.
                        var offset = (Maximum - Minimum) / 2 + Minimum;
                        if (Parent.IsNotNull() && Parent.UseLinearization)
                        {
                            // Linearizing channels may replace the offset through the ref
                            // argument; when that call returns false the midpoint is recomputed.
                            if (!Parent.DetermineUnitOffsetForLinearization(ref offset, Unit))
                                offset = (Maximum - Minimum) / 2 + Minimum;
                        }
                        return offset;
                    }
                }
                return Unit != null ? Unit.Offset : 0;
            }

            set
            {

            }
        }

        /// <summary>
        /// Range-checked between Minimum and Maximum in the measurement's unit; also copied to
        /// linked other-segment measurements like Maximum.
        /// </summary>
        [DataMember]
        [ProtoMember(10)]
        [Range]
        [Minimum("Minimum")]
        [Maximum("Maximum")]
        [UnitAssociation("UnitId")]
        public float Clamp
        {
            get { return clamp; }
            set
            {
                Set(ref clamp, value, "Clamp");
                // Clamp may have been updated through UI so we need to duplicate value to children measurements
                if (UseActiveRecord && IsFirstSegmentMeasurement())
                {
                    var modifiedOtherSegmentTransactions = new List<Record>();

                    foreach (var relatedOtherSegmentGuid in Store.All(new Relationship()).Where(r => r.ParentId == this.Id && r.RelationshipType == RelationshipTypes.StrongAssociation).Select(r => r.ChildId).ToList())
                    {
                        var relatedOtherSegmentMeasurement = Store.All(new Measurement())
                                                                .FirstOrDefault(meas => meas.Id == relatedOtherSegmentGuid && meas.IsOthersSegmentMeasurement());
                        
                        if (relatedOtherSegmentMeasurement.IsNotNull())
                        {   // continue updating all other segment measurements
                            relatedOtherSegmentMeasurement.Clamp = value;
                            modifiedOtherSegmentTransactions.Add(relatedOtherSegmentMeasurement);
                        }
                    }

                    if (modifiedOtherSegmentTransactions.Any())
                    {
                        Store.UpdateMany(modifiedOtherSegmentTransactions);
                        Engine.Validate(modifiedOtherSegmentTransactions);
                    }
                }
            }
        }

        /// <summary>
        /// Subunits offered to the UI as name/value pairs whose Item2 is the SubUnits value.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public List<Tuple<string, int>> AvailableSubUnits
        {
            get
            {
                if (UseActiveRecord)
                {
                    // While no list has been assigned, a fresh list is built from SubUnitGroup on
                    // every read and not kept.
                    if (availableSubUnits.IsNull() && UseActiveRecord)
                    {
                        if (availableSubUnits.IsNull())
                            return Client.Helpers.Enumeration.BuildResult(Client.Helpers.UnitGroupConverter.GetUnitGroup(SubUnitGroup), true);
                    }
                }
                else
                {
                    // Outside active-record mode the field is replaced by an empty list on every
                    // read, so an assigned list is not returned there.
                    availableSubUnits = new List<Tuple<string, int>>();
                }

                return availableSubUnits;
            }
            set
            {
                availableSubUnits = value;
            }
        }

        /// <summary>
        /// UI-facing subunit selector that accepts only values present in AvailableSubUnits.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public SubUnits SafeSubUnit
        {
            get { return subunit; }
            set
            {
                // A rejected value changes nothing, but Notify still runs at the end.
                if (UseActiveRecord && AvailableSubUnits.Any(unit => unit.Item2 == (int)value))
                {
                    // The assignment goes through SubUnitId, so the SubUnit setter and its
                    // averaging reset run.
                    SubUnitId = (int)value;
                    // Measurement is first segment and it has been updated through UI so we duplicate the change to children measurements
                    if (IsFirstSegmentMeasurement())
                    {
                        var modifiedOtherSegmentTransactions = new List<Record>();

                        foreach (var relatedOtherSegmentGuid in Store.All(new Relationship()).Where(r => r.ParentId == this.Id && r.RelationshipType == RelationshipTypes.StrongAssociation).Select(r => r.ChildId).ToList())
                        {
                            var relatedOtherSegmentMeasurement = Store.All(new Measurement())
                                                                    .FirstOrDefault(meas => meas.Id == relatedOtherSegmentGuid && meas.IsOthersSegmentMeasurement());

                            if (relatedOtherSegmentMeasurement.IsNotNull())
                            {   // continue updating all other segment measurements
                                relatedOtherSegmentMeasurement.SafeSubUnit = value;
                                modifiedOtherSegmentTransactions.Add(relatedOtherSegmentMeasurement);
                            }
                        }

                        if (modifiedOtherSegmentTransactions.Any())
                        {
                            Store.UpdateMany(modifiedOtherSegmentTransactions);
                            Engine.Validate(modifiedOtherSegmentTransactions);
                        }
                    }
                }
                Notify("SafeSubUnit");
            }
        }

        /// <summary>
        /// Stores the state number that DangerSetPoint and AlertSetPoint push into their setpoint
        /// on each read, then notifies both properties.
        /// </summary>
        public void SetCurrentState(int stateNumber)
        {
            currentStateNumber = stateNumber;
            Notify("DangerSetPoint");
            Notify("AlertSetPoint");
        }

        /// <summary>
        /// Integer view of SubUnit carried by protobuf (member 11), while SubUnit itself is
        /// ProtoIgnore.
        /// </summary>
        [IgnoreDataMember]
        [ProtoMember(11)]
        public int SubUnitId
        {
            get
            {
                return (int)SubUnit;
            }
            set
            {
                SubUnit = (SubUnits)value;
            }
        }

        /// <summary>
        /// Changing the subunit resets averaging to the captured defaults once both defaults are
        /// known.
        /// </summary>
        [DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public SubUnits SubUnit
        {
            get { return subunit; }
            set
            {
                Set(ref subunit, value, "SubUnit");

                // The reset needs non-zero defaults, active-record mode and both HasSetDefault
                // flags; otherwise only the subunit changes.
                if (DefaultConfigurableWindowLengthInSeconds != 0 && DefaultConfigurableRippleFilterCorner != 0
                    && UseActiveRecord && HasSetDefaultRippleFilter && HasSetDefaultRMS)
                {
                    //Changing subunit, reset all configuration options to default.
                    //Prefer to have issues with subunit changes rather than use custom averaging when conversions are on.
                    ConfigurableRippleFilterCorner = DefaultConfigurableRippleFilterCorner;
                    ConfigurableWindowLengthInSeconds = DefaultConfigurableWindowLengthInSeconds;
                    UseConfigurableRippleFilter = DefaultUseConfigurableRippleFilter;
                    UseConfigurableRMSWindowLength = DefaultUseConfigurableRMSWindowLength;
                    // Custom averaging is switched off on any subunit change that passes the gate
                    // above.
                    UseCustomAveraging = false;

                    // RMS uses the default window length directly as the averaging time.
                    if (value == SubUnits.RMS)
                    {
                        AveragingTime = DefaultConfigurableWindowLengthInSeconds;
                    }
                    if (value == SubUnits.Peak || value == SubUnits.None)
                    {
                        // Peak and None convert the default corner to a time constant as 3 / (2π ×
                        // corner). Example: a 0.2 corner gives 3 / 1.2566 ≈ 2.387 s.
                        AveragingTime = 3f / (2 * (float)Math.PI *
                                              DefaultConfigurableRippleFilterCorner); //Convert to Time Constant
                    }
                }
            }
        }

        /// <summary>
        /// Looks up the subunit group of the current unit in the type's UnitSet; without a lookup
        /// entry, Meta or active-record mode the result is NoSubUnits.
        /// </summary>
        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public UnitGroup SubUnitGroup
        {
            get
            {
                return UseActiveRecord && Meta != null
                    ? ((MeasurementType)Meta).UnitSet.UnitLookups.FirstOrDefault(s => s.UnitId == UnitId)?.SubUnitGroup ?? UnitGroup.NoSubUnits
                    : UnitGroup.NoSubUnits;
            }
            set
            {
                this.subUnitGroup = value;
            }
        }

        /// <summary>
        /// Taken from the unit; false without a unit, and incoming values are discarded.
        /// </summary>
        [IgnoreDataMember]
        [ProtoMember(12)]
        [SubSonicIgnore]
        public bool IsIntegrated
        {
            get { return Unit != null ? Unit.IsIntegrated : false; }
            set
            {
            }
        }

        /// <summary>
        /// Copied to linked other-segment measurements like Maximum.
        /// </summary>
        [DataMember]
        [ProtoMember(13)]
        public float TripMultiply
        {
            get { return tripMultiply; }
            set
            {                                                        
                Set(ref tripMultiply, value, "TripMultiply");
                // Trip may have been updated through UI so we need to duplicate value to children measurements
                if (UseActiveRecord && IsFirstSegmentMeasurement())
                {
                    var modifiedOtherSegmentTransactions = new List<Record>();

                    foreach (var relatedOtherSegmentGuid in Store.All(new Relationship()).Where(r => r.ParentId == this.Id && r.RelationshipType == RelationshipTypes.StrongAssociation).Select(r => r.ChildId).ToList())
                    {
                        var relatedOtherSegmentMeasurement = Store.All(new Measurement())
                                                                .FirstOrDefault(meas => meas.Id == relatedOtherSegmentGuid && meas.IsOthersSegmentMeasurement());

                        if (relatedOtherSegmentMeasurement.IsNotNull())
                        {
                            relatedOtherSegmentMeasurement.TripMultiply = value;
                            modifiedOtherSegmentTransactions.Add(relatedOtherSegmentMeasurement);
                        }
                    }

                    if (modifiedOtherSegmentTransactions.Any())
                    {
                        Store.UpdateMany(modifiedOtherSegmentTransactions);
                        Engine.Validate(modifiedOtherSegmentTransactions);
                    }
                }
            }
        }

        [DataMember]
        [ProtoMember(14)]
        public float IntegrationCorner
        {
            get { return integrationCorner; }
            set { Set(ref integrationCorner, value, "IntegrationCorner"); }
        }

        /// <summary>
        /// Stored as a divisor, not a percentage; see HysteresisPercentage.
        /// </summary>
        [DataMember]
        [ProtoMember(15)]
        public float Hysteresis
        {
            get { return hysteresis; }
            set { Set(ref hysteresis, value, "Hysteresis");
                // HysteresisPercentage is derived from this value, so it is notified too.
                Notify("HysteresisPercentage");
            }
        }

        /// <summary>
        /// True only when the parent channel uses the process-variable channel template; false
        /// outside active-record mode.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [DefaultValue(false)]
        [SubSonicIgnore]
        public bool CanUseCustomHysteresis
        {
            get 
            {
                if (UseActiveRecord && Parent.IsNotNull())
                    return Parent.TemplateId.Equals(ProcessVariableUmmChannelTemplateId);

                return false;
            }
        }


        /// <summary>
        /// The flag is stored first and may then be corrected in active-record mode.
        /// </summary>
        [DataMember]
        [ProtoMember(39)]
        public bool UseCustomHysteresis
        {
            get { return useCustomHysteresis; }
            set 
            {
                Set(ref useCustomHysteresis, value, "UseCustomHysteresis");
                if (UseActiveRecord)
                {
                    // Only the process-variable direct type on the process-variable channel
                    // template may keep custom hysteresis.
                    if (Parent.IsNotNull() && Parent.TemplateId.Equals(ProcessVariableUmmChannelTemplateId) && TypeId.Equals(ProcessVariableDirectMeasurementTypeId))
                    {
                        if (!value)
                        {
                            // Turning custom hysteresis off restores the 65 default (about 1.54%).
                            Hysteresis = ProcessVariableDefaultHysteresisValue;
                        }
                    }
                    else
                    {
                        // For any other measurement the flag is forced back to false, whatever was
                        // assigned.
                        Set(ref useCustomHysteresis, false, "UseCustomHysteresis");
                    }

                    // The warning box is shown when true is assigned and the shared static flag is
                    // still false, and that flag is set before the box opens.
                    if (!hysteresisHasShownWarning)
                    {
                        if (value == true)
                        {
                            hysteresisHasShownWarning = true;
                            MessageBox.Show("HysteresisWarningBody".Translate(), "HysteresisWarningTitle".Translate());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Hysteresis expressed as a percentage: 100 / Hysteresis.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [DefaultValue(1 / ProcessVariableDefaultHysteresisValue)]
        public float HysteresisPercentage
        {
            // Example: Hysteresis 65 reads as about 1.54, and setting 2 stores Hysteresis 50. Zero
            // or negative values read as 0 and are ignored when set, as is anything outside
            // active-record mode.
            get { return (UseActiveRecord && Hysteresis > 0) ? 100 / Hysteresis : 0; }
            set { if (UseActiveRecord && value > 0) Hysteresis = 100 / value; }
        }

        [DataMember]
        [ProtoMember(16)]
        public float ChargeRate
        {
            get { return chargeRate; }
            set { Set(ref chargeRate, value, "ChargeRate"); }
        }

        [DataMember]
        [ProtoMember(17)]
        public float DischargeRate
        {
            get { return dischargeRate; }
            set { Set(ref dischargeRate, value, "DischargeRate"); }
        }

        [DataMember]
        [ProtoMember(18)]
        public bool IsValidOnFault
        {
            get { return isValidOnFault; }
            set { Set(ref isValidOnFault, value, "IsValidOnFault"); }
        }

        /// <summary>
        /// At most 40 characters, and none of the listed characters are allowed.
        /// </summary>
        [DataMember]
        [ProtoMember(19)]
        [Length(40)]
        [IllegalCharacters(@"` * ' "" ; [ ] { } \ ? |", "Measurement")]
        public string Name
        {
            get { return name; }
            set { Set(ref name, value, "Name"); }
        }

        /// <summary>
        /// Must be unique per channel and measurement group at design time, and must match a
        /// ModbusGroup entry for that group and index.
        /// </summary>
        [DataMember]
        [ProtoMember(20)]
        [NaturalKey("ChannelId", "Meta.MeasurementGroupId", Where = ValidationIn.Design)]
        [ForeignKey(typeof(ModbusGroup), "Meta.MeasurementGroupId=MeasurementGroupId",
                                        "Index=MeasurementIndex",
                                        "RegisterType[ModbusRegisterTypeValue]",
                                        Where = ValidationIn.Design)]
        public int Index
        {
            get { return index; }
            set { Set(ref index, value, "Index"); }
        }

        [DataMember]
        [ProtoMember(21)]
        public Guid TemplateId
        {
            get { return templateId; }
            set { Set(ref templateId, value, "TemplateId"); }
        }

        /// <summary>
        /// Gain of the unit's integration unit for integrated units, otherwise 1; incoming values
        /// are discarded.
        /// </summary>
        [IgnoreDataMember]
        [ProtoMember(22)]
        [SubSonicIgnore]
        public float IntegrationGain
        {
            get { return IsIntegrated ? (Unit != null && Unit.IntegrationUnit != null ? Unit.IntegrationUnit.Gain : 1) : 1; }
            set
            {
            }
        }

        [DataMember]
        [ProtoMember(23)]
        public bool IsAero
        {
            get { return isAero; }
            set { Set(ref isAero, value, "IsAero"); }
        }

        /// <summary>
        /// True when Index equals HiddenMeasurement (99).
        /// </summary>
        [ProtoIgnore]
        [IgnoreDataMember]
        [SubSonicIgnore]
        public bool IsHidden
        {
            get { return Index == HiddenMeasurement; }
        }

        [DataMember]
        [ProtoMember(25)]
        [DefaultValue(false)]
        public bool UseConfigurableRMSWindowLength
        {
            get { return useConfigurableRMSWindowLength; }
            set { Set(ref useConfigurableRMSWindowLength, value, "UseConfigurableRMSWindowLength"); }
        }

        /// <summary>
        /// RMS averaging window, limited by the type's MinimumWindow and MaximumWindow.
        /// </summary>
        [DataMember]
        [ProtoMember(26)]
        [DefaultValue(1f)]
        [Range]
        [Minimum("Meta.MinimumWindow")]
        [Maximum("Meta.MaximumWindow")]
        public float ConfigurableWindowLengthInSeconds
        {
            get { return configurableWindowLengthInSeconds; }
            set
            {
                Set(ref configurableWindowLengthInSeconds, value, "ConfigurableWindowLengthInSeconds");
                // The first assignment made while custom averaging is allowed captures defaults;
                // the guard is set after the call, so SetAveragingTimeDefaults still sees it unset
                // during that call.
                if (!isConfigurableWindowLengthInSecondsSet && CanUseCustomAveraging)
                {
                    SetAveragingTimeDefaults();
                    isConfigurableWindowLengthInSecondsSet = true;
                }

            }
        }


        [DataMember]
        [ProtoMember(27)]
        [DefaultValue(false)]
        public bool UseConfigurableRippleFilter
        {
            get { return useConfigurableRippleFilter; }
            set { Set(ref useConfigurableRippleFilter, value, "UseConfigurableRippleFilter"); }
        }

        /// <summary>
        /// Ripple filter corner for Peak and None subunits; reads are rounded to six decimals, so
        /// comparisons elsewhere use the rounded value.
        /// </summary>
        [DataMember]
        [ProtoMember(28)]
        [DefaultValue(0.2f)]
        public float ConfigurableRippleFilterCorner
        {
            get { return (float)Math.Round(configurableRippleFilterCorner,PrecisionDigits); }
            set
            {
                Set(ref configurableRippleFilterCorner, value, "ConfigurableRippleFilterCorner");
                // First eligible assignment captures defaults, as with the window length.
                if (!isConfigurableRippleFilterCornerSet && CanUseCustomAveraging)
                {
                    SetAveragingTimeDefaults();
                    isConfigurableRippleFilterCornerSet = true;
                }
            }
        }

        /// <summary>
        /// Corner restored when custom averaging is turned off or the subunit changes.
        /// </summary>
        [DataMember]
        [ProtoMember(32)]
        public float DefaultConfigurableRippleFilterCorner
        {
            get { return (float)Math.Round(defaultConfigurableRippleFilterCorner, PrecisionDigits); }
            set
            {
                Set(ref defaultConfigurableRippleFilterCorner, value, "DefaultConfigurableRippleFilterCorner");
                // In active-record mode a zero default is replaced with the current corner, so the
                // default is never left at zero there.
                if (defaultConfigurableRippleFilterCorner == 0 && UseActiveRecord)
                {
                    Set(ref defaultConfigurableRippleFilterCorner, ConfigurableRippleFilterCorner, "DefaultConfigurableRippleFilterCorner");
                }
            }
        }

        [DataMember]
        [ProtoMember(33)]
        public float DefaultConfigurableWindowLengthInSeconds
        {
            get { return defaultConfigurableWindowLengthInSeconds; }
            set
            { 
                Set(ref defaultConfigurableWindowLengthInSeconds, value, "DefaultConfigurableWindowLengthInSeconds");
                // Same zero replacement for the window length default.
                if (defaultConfigurableWindowLengthInSeconds == 0 && UseActiveRecord)
                {
                    Set(ref defaultConfigurableWindowLengthInSeconds, ConfigurableWindowLengthInSeconds, "DefaultConfigurableWindowLengthInSeconds");
                }
            }
        }

        [DataMember]
        [ProtoMember(34)]
        public bool DefaultUseConfigurableRippleFilter
        {
            get { return defaultUseConfigurableRippleFilter; }
            set { Set(ref defaultUseConfigurableRippleFilter, value, "DefaultUseConfigurableRippleFilter"); }
        }

        [DataMember]
        [ProtoMember(35)]
        public bool DefaultUseConfigurableRMSWindowLength
        {
            get { return defaultUseConfigurableRMSWindowLength; }
            set { Set(ref defaultUseConfigurableRMSWindowLength, value, "DefaultUseConfigurableRMSWindowLength"); }
        }

        /// <summary>
        /// Persisted so the RMS defaults are captured only once per record, even across loads.
        /// </summary>
        [DataMember]
        [ProtoMember(36)]
        public bool HasSetDefaultRMS
        {
            get { return hasSetDefaultRMS; }
            set { Set(ref hasSetDefaultRMS, value, "HasSetDefaultRMS"); }
        }

        [DataMember]
        [ProtoMember(37)]
        public bool HasSetDefaultRippleFilter
        {
            get { return hasSetDefaultRippleFilter; }
            set { Set(ref hasSetDefaultRippleFilter, value, "HasSetDefaultRippleFilter"); }
        }


        /// <summary>
        /// In active-record mode, custom averaging is possible when WhitelistBlacklistCheck passes
        /// and the subunit is Peak, None or RMS.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [DefaultValue(false)]
        [SubSonicIgnore]
        public bool CanUseCustomAveraging
        {
            get
            {
                if (UseActiveRecord)
                {
                    var sub = subunit;
                    // Reads the parent channel's type and template, so a parent channel is
                    // expected in active-record mode.
                    if (!WhitelistBlacklistCheck(TypeId, Parent.TypeId, sub, Parent.TemplateId, TemplateId))
                    {
                        // A failing check also clears the stored flag, so reading this property
                        // can switch custom averaging off.
                        useCustomAveraging = false;
                        return false;
                    }
                    else if (sub == SubUnits.Peak || sub == SubUnits.None || sub == SubUnits.RMS)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Turning custom averaging off restores the default for the current subunit; turning it on
        /// enables the matching configurable option.
        /// </summary>
        [DataMember]
        [ProtoMember(38)]
        public bool UseCustomAveraging
        {
            get { return useCustomAveraging; }
            set
            {
                if (UseActiveRecord)
                {
                    // The nested setters run before the new flag is stored, so AveragingTime still
                    // sees the previous UseCustomAveraging value while this runs.
                    if (!value)
                    {
                        // RMS restores window length, averaging time and the RMS option together
                        // when a default window exists.
                        if (subunit == SubUnits.RMS && DefaultConfigurableWindowLengthInSeconds != 0)
                        {
                            ConfigurableWindowLengthInSeconds = DefaultConfigurableWindowLengthInSeconds;
                            AveragingTime = DefaultConfigurableWindowLengthInSeconds;
                            UseConfigurableRMSWindowLength = DefaultUseConfigurableRMSWindowLength;
                        }
                        else if ((subunit == SubUnits.Peak || subunit == SubUnits.None) && DefaultConfigurableRippleFilterCorner != 0)
                        {
                            ConfigurableRippleFilterCorner = DefaultConfigurableRippleFilterCorner;
                            // Peak and None restore the corner and derive the time constant from
                            // it; example: a 0.2 default gives ≈ 2.387 s.
                            AveragingTime = 3f / (2 * (float)Math.PI * DefaultConfigurableRippleFilterCorner); //Convert to Time Constant
                            UseConfigurableRippleFilter = DefaultUseConfigurableRippleFilter;
                        }
                    }
                    else
                    {
                        //Changing to true sets the respective configure UI option to a recommended default.
                        if (subunit == SubUnits.RMS)
                        {
                            UseConfigurableRMSWindowLength = true;
                        }
                        else if (subunit == SubUnits.Peak || subunit == SubUnits.None)
                        {
                            UseConfigurableRippleFilter = true;
                        }
                    }
                }
                // The flag is stored last, also outside active-record mode, where none of the
                // adjustments above run.
                Set(ref useCustomAveraging, value, "UseCustomAveraging");
            }
        }

        /// <summary>
        /// Captures the averaging defaults once and, while the averaging time is still 0, derives
        /// it from the current subunit and settings.
        /// </summary>
        private void SetAveragingTimeDefaults()
        {
            // Returns once either one-shot guard is set, so this runs its full logic only during
            // the first eligible assignment.
            if (isConfigurableRippleFilterCornerSet || isConfigurableWindowLengthInSecondsSet)
            {
                return; //Default values need to be set already
            }

            // Defaults are captured only when both the corner and the window length are non-zero.
            if (ConfigurableRippleFilterCorner != 0 && ConfigurableWindowLengthInSeconds != 0)
            {
                if (!hasSetDefaultRippleFilter)
                {
                    DefaultUseConfigurableRippleFilter = UseConfigurableRippleFilter;

                    if (DefaultUseConfigurableRippleFilter)
                    {
                        DefaultConfigurableRippleFilterCorner = ConfigurableRippleFilterCorner;
                    }
                    else
                    {
                        // Without the ripple option in use, the factory corner becomes the
                        // default; 3 / (2π × 0.47746482) ≈ 1 s.
                        DefaultConfigurableRippleFilterCorner = 0.47746482f; // Factory Default value.
                        // When no averaging time exists yet, the corner is also set to the
                        // default.
                        if (AveragingTime == 0)
                        {
                            // The guard is set before assigning the corner so the corner setter
                            // does not call back into this method.
                            isConfigurableRippleFilterCornerSet = true;
                            ConfigurableRippleFilterCorner = DefaultConfigurableRippleFilterCorner;
                        }
                    }

                    HasSetDefaultRippleFilter = true;
                }

                if (!hasSetDefaultRMS)
                {
                    DefaultUseConfigurableRMSWindowLength = UseConfigurableRMSWindowLength;
                    if (DefaultUseConfigurableRMSWindowLength)
                    {
                        DefaultConfigurableWindowLengthInSeconds = ConfigurableWindowLengthInSeconds;
                    }
                    else
                    {
                        // Without the RMS option in use, a 1-second window becomes the default,
                        // and when no averaging time exists the window length is set to it under
                        // the same guard.
                        DefaultConfigurableWindowLengthInSeconds = 1.0f;
                        if (AveragingTime == 0)
                        {
                            isConfigurableWindowLengthInSecondsSet = true;
                            ConfigurableWindowLengthInSeconds = DefaultConfigurableWindowLengthInSeconds;
                        }
                    }

                    HasSetDefaultRMS = true;
                }
            }

            // The averaging time is derived only when it is still 0, so a stored value is never
            // overwritten here.
            if (averagingTime == 0)
            {
                // RMS: use the window length when the RMS option is the default, 1 s when the
                // window equals its default, otherwise the window length.
                if (subunit == SubUnits.RMS && DefaultConfigurableWindowLengthInSeconds != 0)
                {
                    if (DefaultUseConfigurableRMSWindowLength)
                    {
                        Set(ref averagingTime, ConfigurableWindowLengthInSeconds, "SetAveragingTimeDefaults");
                    }
                    else if (ConfigurableWindowLengthInSeconds == DefaultConfigurableWindowLengthInSeconds)
                    {
                        Set(ref averagingTime, 1f, "SetAveragingTimeDefaults");
                    }
                    else
                    {
                        Set(ref averagingTime, ConfigurableWindowLengthInSeconds, "SetAveragingTimeDefaults");
                    }
                }
                // Peak and None: time constant from the corner when the ripple option is the
                // default, 1 s when the corner equals its default, otherwise 3 / (2π × corner).
                if (subunit == SubUnits.Peak || subunit == SubUnits.None)
                {
                    if (DefaultConfigurableRippleFilterCorner != 0)
                    {
                        if (DefaultUseConfigurableRippleFilter)
                        {
                            // Example: a 0.2 corner gives 3 / (2π × 0.2) ≈ 2.387 s.
                            Set(ref averagingTime, 3f / (2 * (float)Math.PI * ConfigurableRippleFilterCorner), "SetAveragingTimeDefaults"); //Convert to Time Constant
                        }
                        else if (ConfigurableRippleFilterCorner == DefaultConfigurableRippleFilterCorner)
                        {
                            Set(ref averagingTime, 1f, "SetAveragingTimeDefaults");
                        }
                        else if (ConfigurableRippleFilterCorner == 0.2f && !UseActiveRecord)
                        {   //To match the firmware, enclosure is in design mode to force 1 sec. Default from Expert. not factory default 
                            Set(ref averagingTime, 1f, "SetAveragingTimeDefaults");
                        }
                        else
                        {
                            // Same conversion for a corner that differs from its default, outside
                            // the 0.2 design-mode case above.
                            Set(ref averagingTime, 3f / (2 * (float)Math.PI * ConfigurableRippleFilterCorner), "SetAveragingTimeDefaults"); //Convert to Time Constant
                        }
                    }
                }
            }
        }

        // Averaging time is not to be confused with averaging bins, which are a completely different feature.
        // All this is doing is converting to something the LDF-D can understand.
        [DataMember]
        [ProtoIgnore]
        public float AveragingTime
        {
            // Rounded to six decimals on read; the stored value keeps full precision.
            get
            {
                return (float)Math.Round(averagingTime, PrecisionDigits);
            }
            set
            {
                // With custom averaging on, a positive time updates the setting it came from: the
                // window length for RMS or the corner for Peak and None.
                if (UseCustomAveraging && value > 0 && UseActiveRecord) //set Corner or Time Const from time constant
                {
                    // Inverse of the time-constant formula; example: 2 s gives 3 / (2π × 2) ≈
                    // 0.2387.
                    float calculatedFilterCorner = (3f / (2 * (float)Math.PI * value));
                    float calculatedTimeConstant = value;

                    if (subunit == SubUnits.RMS)
                    {
                        ConfigurableWindowLengthInSeconds = calculatedTimeConstant;
                    }
                    if (subunit == SubUnits.Peak || subunit == SubUnits.None)
                    {
                        ConfigurableRippleFilterCorner = calculatedFilterCorner;  //Convert to Corner
                    }
                }
                //RMS UI time constant doesn't change even when time constant is changed
                if (value <= 0 && UseActiveRecord)
                {
                    // A zero or negative time in active-record mode is not stored; it is rebuilt
                    // from the window length for RMS or from the corner for Peak and None, and is
                    // left unchanged when those are 0.
                    if (subunit == SubUnits.RMS && configurableWindowLengthInSeconds != 0) 
                    {
                        Set(ref averagingTime, configurableWindowLengthInSeconds, "AveragingTime");
                    }
                    if ((subunit == SubUnits.Peak || subunit == SubUnits.None) && configurableRippleFilterCorner != 0)
                    {
                        float calculatedTimeConstant = (3f / (2 * (float)Math.PI * configurableRippleFilterCorner));
                        Set(ref averagingTime, calculatedTimeConstant, "AveragingTime");
                    }
                }
                else
                {
                    // Any positive value, and any value outside active-record mode, is stored as
                    // given.
                    Set(ref averagingTime, value, "AveragingTime");
                }
                // Runs after every assignment, though it returns early once a one-shot guard is
                // set.
                SetAveragingTimeDefaults();
            }
        }

        [DataMember]
        [ProtoMember(29)]
        public bool IsDisplayHidden
        {
            get { return isDisplayHidden; }
            set { Set(ref isDisplayHidden, value, "IsDisplayHidden"); }
        }

        [DataMember]
        [ProtoMember(30)]
        public bool AllowAlarmTypesBesidesOver
        {
            get { return allowAlarmTypesBesidesOver; }
            set { Set(ref allowAlarmTypesBesidesOver, value, "AllowAlarmTypesBesidesOver"); }
        }

        /// <summary>
        /// Smax measurements always report 50 bins, or 25 on a hydro radial vibration channel;
        /// other types return the stored count.
        /// </summary>
        [DataMember]
        [ProtoMember(31)]
        [DefaultValue(NumberOfAveragingBinsFirmwareDefault)]
        public int AveragingBins
        {
            get // Always use rad vib smax for templateId measurements made in WinEnclosure. Other Mpac apps would have null metadata since these measurements are only on WinEnclosure
            {
                if (TypeId == SmaxTypeId)
                {
                    if (!isHydroRadialVibration)
                    {
                        return NumberOfAveragingBinsRadialVibration;
                    }
                    else
                    {
                        return NumberOfAveragingBinsHydroRadialVibration;
                    }
                }
                return averagingBins;
            }
            set { Set(ref averagingBins, value, "AveragingBins"); }
        }

        #region Logic ignored by all JSON-RPC Commands

        [IgnoreDataMember]
        [ProtoIgnore]
        public Client.Display.MeasurementDisplay MeasurementDisplay { get; set; }
        #endregion

        /// <summary>
        /// State number pushed into setpoints by DangerSetPoint and AlertSetPoint; changed only
        /// through SetCurrentState.
        /// </summary>
        private int currentStateNumber;

        /// <summary>
        /// The parent channel's parent in active-record mode, otherwise null; the firmware checks
        /// read ModuleInfo from it.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public Module Module
        {
            get { return UseActiveRecord ? Parent.Parent : null; }
        }

        /// <summary>
        /// Alias for ChannelId used by the parent and dual-purpose attributes.
        /// </summary>
        [Parent(typeof(Channel))]
        [DualPurpose("ChannelId")]
        public Guid ParentId
        {
            get { return ChannelId; }
            set { ChannelId = value; }
        }

        /// <summary>
        /// Danger-severity setpoint with the current state applied.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public SetPoint DangerSetPoint
        {
            get
            {
                SetPoint setpoint;

                if (dangerSetPoint.IsNotNull() && dangerSetPoint.Method == SetpointMethod.AlwaysOff)
                {
                    setpoint = dangerSetPoint;
                }

                // In active-record mode the first danger setpoint of the store wins; otherwise the
                // cached field is returned.
                if (UseActiveRecord)
                {
                    setpoint = Setpoints.FirstOrDefault(sp => sp.Severity == Severity.DangerSeverity);
                }
                else {
                    setpoint = dangerSetPoint;
                }

                // Every read pushes currentStateNumber into the setpoint, so callers see the
                // values of the selected state.
                setpoint?.SetCurrentState(currentStateNumber);

                return setpoint;
            }
            set { Set(ref dangerSetPoint, value, "DangerSetPoint"); }
        }

        private SetPoint dangerSetPoint;

        /// <summary>
        /// Alert-severity counterpart of DangerSetPoint, chosen and state-applied the same way.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public SetPoint AlertSetPoint
        {
            get
            {
                SetPoint setpoint;

                if (alertSetPoint.IsNotNull() && alertSetPoint.Method == SetpointMethod.AlwaysOff)
                {
                    setpoint = alertSetPoint;
                }

                if (UseActiveRecord)
                {
                    setpoint = Setpoints.FirstOrDefault(sp => sp.Severity == Severity.AlertSeverity);
                }
                else {
                    setpoint = alertSetPoint;
                }

                setpoint?.SetCurrentState(currentStateNumber);

                return setpoint;
            }
            set { Set(ref alertSetPoint, value, "AlertSetPoint"); }
        }

        private SetPoint alertSetPoint;

        /// <summary>
        /// Band-pass filters of this measurement; the setter hands values to Cache under the same
        /// key the getter gives to Resolve.
        /// </summary>
        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public IEnumerable<BandPass> BandPassFilters
        {
            get { return Resolve(() => Store.All(new BandPass()).Where(bp => bp.MeasurementId == Id).ToList(), "BandPassFilters"); }
            set { Cache(value, "BandPassFilters"); }
        }

        /// <summary>
        /// Setpoints of this measurement, resolved and cached under the "Setpoints" key like
        /// BandPassFilters.
        /// </summary>
        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public IEnumerable<SetPoint> Setpoints
        {
            get { return Resolve(()=> Store.All(new SetPoint()).Where(sp => sp.MeasurementId == Id).ToList(), "Setpoints"); }
            set { Cache(value, "Setpoints"); }
        }

        /// <summary>
        /// False when Setpoints is null; otherwise true if any setpoint is enabled.
        /// </summary>
        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public bool HasEnabledSetpoints
        {
            get
            {
                return (Setpoints.IsNotNull()) ? Setpoints.Any(sp => sp.Enable) : false;
            }
        }

        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public bool HasAlertSetpoints
        {
            get
            {
                return (Setpoints.IsNotNull()) ? Setpoints.Any(sp => sp.Severity == Severity.AlertSeverity) : false;
            }
        }

        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public bool HasDangerSetpoints
        {
            get
            {
                return (Setpoints.IsNotNull()) ? Setpoints.Any(sp => sp.Severity == Severity.DangerSeverity) : false;
            }
        }

        /// <summary>
        /// NX record linked to this measurement as either its amplitude or its phase.
        /// </summary>
        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public NX NX
        {
            get { return Resolve(() => Store.All(new NX()).FirstOrDefault(nx => nx.AmplitudeId == Id || nx.PhaseId == Id), "NX"); }
            set { Cache(value, "NX"); }
        }

        /// <summary>
        /// Shows the measurement type name, or an empty string without Meta.
        /// </summary>
        public override string ToString()
        {
            if (Meta == null) return string.Empty;

            return ((MeasurementType)Meta).Name;
        }

        public Tuple<Guid, Type> GetParentInfo()
        {
            return Tuple.Create(ParentId, typeof(Channel));
        }

        /// <summary>
        /// Falls back to the first template owner when there is no channel, and returns null when
        /// there is neither.
        /// </summary>
        public Record GetParent()
        {
            if (Parent == null) return TemplateOwner.FirstOrDefault();

            return Parent;
        }

        /// <summary>
        /// Type name plus Index + 1 when Index is above 0: Index 0 gives the plain name, Index 2
        /// gives the name with 3; null outside active-record mode or without Meta.
        /// </summary>
        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public object RelativeId
        {
            get { return UseActiveRecord && Meta != null ? ((MeasurementType)Meta).Name + (Index > 0 ? (Index + 1).ToString() : string.Empty) : null; }
        }

        /// <summary>
        /// When a template is reapplied, keeps the replacement's channel and template ids on this
        /// record; other fields are left as they are.
        /// </summary>
        public void PreserveFields(int index, Record localRoot, Record replacementRoot, IEnumerable<TemplateNode> replacementRoots, IStore editStore)
        {
            var measurement = replacementRoot as Measurement;

            if (measurement != null)
            {
                ChannelId = measurement.ChannelId;
                TemplateId = measurement.TemplateId;
            }
        }

        public Record GetDefaultTemplateQuery()
        {
            return null;
        }

        /// <summary>
        /// After a measurement is created, aligns its IsActive with its channel and phase trigger
        /// and writes back each change.
        /// </summary>
        [Callback("AfterCreate", Against = typeof(Measurement))]
        public void SetInitialActivity(Measurement measurement)
        {
            // Synchronous types become active only on an active channel that has a phase trigger
            // association.
            if (((MeasurementType)measurement.Meta).IsSynchronous && measurement.Parent.PhaseTriggerAssociation != Guid.Empty && measurement.Parent.IsActive)
            {
                measurement.IsActive = true;
                measurement.Store.Update(measurement);
            }
            else if ((!measurement.Parent.IsActive && measurement.IsActive) || (((MeasurementType)measurement.Meta).IsSynchronous && measurement.Parent.PhaseTriggerAssociation == Guid.Empty))
            {
                // Deactivated when the channel is inactive, or when a synchronous type has no
                // phase trigger; non-synchronous measurements on active channels are left as they
                // are.
                measurement.IsActive = false;
                measurement.Store.Update(measurement);
            }
        }

        /// <summary>
        /// Static send callback that repairs store data in three passes before sending: Max XY
        /// inputs, bandpass pressure types, and active measurements on inactive channels.
        /// </summary>
        [Callback("Send", IsStatic = true)]
        public void BeforeSend()
        {
            // Every Max XY measurement in the store is considered, not only this record.
            var maxXyMeasurements = Store.All(new Measurement()).Where(meas => meas.TypeId == MaxXyRadialVibrationTypeId || meas.TypeId == MaxXyVelocityTypeId || meas.TypeId == MaxXyAccelerationTypeId).ToList();
            var transactions = new List<Record>();

            foreach (var maxXyMeasurement in maxXyMeasurements)
            {
                // Measurements whose channel cannot be found are skipped.
                var aChannel = Store.All(new Channel()).FirstOrDefault(c => c.Id == maxXyMeasurement.ChannelId);

                if (aChannel != null)
                {
                    //Get all the inputs to the max x/y
                    var existingAssociations = Store.All(new Relationship()).Where(rel => rel.ParentId == maxXyMeasurement.Id && rel.TypeId == Relationship.HasInput);

                    //If the max x/y doesn't have inputs, create two using the channels on either side of this one
                    var bChannelNumber = aChannel.Number + 1;
                    // The partner is the channel numbered one higher on the same module.
                    var pairedBChannel = Store.All(new Channel()).FirstOrDefault(c => c.ModuleId == aChannel.ModuleId && c.Number == bChannelNumber);

                    // Associations are created only when none exist and the partner channel is
                    // present, so repeated sends do not duplicate them.
                    if (!existingAssociations.Any() && pairedBChannel.IsNotNull())
                    {
                        //Find the primary measurements on both channels
                        var aMeasurement = Store.All(new Measurement()).FirstOrDefault(meas => meas.ChannelId == aChannel.Id && meas.IsPrimary);
                        // Inputs are the primary measurements of the two channels, and both must
                        // exist.
                        var bMeasurement = Store.All(new Measurement()).FirstOrDefault(meas => meas.ChannelId == pairedBChannel.Id && meas.IsPrimary);

                        if (aMeasurement.IsNotNull() && bMeasurement.IsNotNull())
                        {
                            //Create two associations
                            var firstAssociation = new Relationship
                            {
                                Id = Guid.NewGuid(),
                                ParentId = maxXyMeasurement.Id,
                                ChildId = aMeasurement.Id,
                                TypeId = Relationship.HasInput,
                                Order = 0,
                                RelationshipTypeId = 7
                            };
                            // Order 0 and order 1 give two inputs including order 0, which is what
                            // ValidateMeasurementAssociations requires; RelationshipTypeId 7
                            // places them in GetMeasurementBranches.
                            var secondAssociation = new Relationship
                            {
                                Id = Guid.NewGuid(),
                                ParentId = maxXyMeasurement.Id,
                                ChildId = bMeasurement.Id,
                                TypeId = Relationship.HasInput,
                                Order = 1,
                                RelationshipTypeId = 7
                            };
                            transactions.Add(firstAssociation);
                            transactions.Add(secondAssociation);
                        }
                    }
                }
            }

            // New associations are added in one batch after the loop.
            if (transactions.Any()) Store.AddMany(transactions);

            // Auto-heal Bandpass Static Pressure measurements with weird Configs/Metadata
            var staticPressureBandpassMeasurements = Store.All(new Measurement()).Where(m => m.TypeId == MeasurementType.BandpassDynamicPressureId && m.Index == 4).ToList();

            // Bandpass dynamic pressure measurements at Index 4 are converted to the static
            // pressure type when their module firmware is 7.10 or later.
            foreach (var staticPressureBandpassMeasurement in staticPressureBandpassMeasurements)
            {
                var channel = Store.All(new Channel()).FirstOrDefault(c => c.Id == staticPressureBandpassMeasurement.ChannelId);
                if (channel.IsNotNull())
                {
                    // Firmware comes from the in-memory store's ModuleInformation, not from this
                    // measurement's Module.
                    var moduleInfo = Client.Helpers.All.AllStores[Stores.InMemory].All(new ModuleInformation()).FirstOrDefault(m => m.Id == channel.ModuleId);
                    if (moduleInfo.IsNotNull())
                    {
                        if (moduleInfo.FirmwareMajorRevision > 7 || (moduleInfo.FirmwareMajorRevision == 7 && moduleInfo.FirmwareMinorRevision >= 10))
                        {
                            // Type, subunit group, subunit and template change together; setting
                            // SubUnit to None may also reset averaging settings through the
                            // SubUnit setter.
                            staticPressureBandpassMeasurement.TypeId = MeasurementType.BandpassStaticPressureId;
                            staticPressureBandpassMeasurement.SubUnitGroup = UnitGroup.NoSubUnits;
                            staticPressureBandpassMeasurement.SubUnit = SubUnits.None;
                            // Not accurate but proper metadata will make this match design
                            staticPressureBandpassMeasurement.TemplateId = ConfigurationRetrieve.ADDABLE_STATIC_PRESSURE_MEASUREMENT_TEMPLATE_ID;
                            Store.Update(staticPressureBandpassMeasurement);
                        }
                    }
                }
            }

            //Prevent Orphan Measurements
            var orphanMeasurements = Store.All(new Measurement()).Where(m => m.IsActive && m.Parent.IsNotNull() && !m.Parent.IsActive).ToList();
            // Any active measurement whose channel is inactive is deactivated and written back.
            foreach (var orphanMeasurement in orphanMeasurements)
            {
                orphanMeasurement.IsActive = false;
                Store.Update(orphanMeasurement);
            }
        }
    }
}
