namespace Setpoint.Core {
    public partial class Strings {
        
        public static string Gen_EventsDescription {
            get {
                return ResourceManager.GetString("Gen_EventsDescription", resourceCulture);
            }
        }
        
        public static string Gen_EventSeverity {
            get {
                return ResourceManager.GetString("Gen_EventSeverity", resourceCulture);
            }
        }
        
        public static string Gen_EventsPane {
            get {
                return ResourceManager.GetString("Gen_EventsPane", resourceCulture);
            }
        }
        
        public static string Gen_EventsSet {
            get {
                return ResourceManager.GetString("Gen_EventsSet", resourceCulture);
            }
        }
        
        public static string Gen_EventType {
            get {
                return ResourceManager.GetString("Gen_EventType", resourceCulture);
            }
        }
        
        public static string Gen_ExportPlots {
            get {
                return ResourceManager.GetString("Gen_ExportPlots", resourceCulture);
            }
        }
        
        public static string Gen_ExportTrendtoCSV {
            get {
                return ResourceManager.GetString("Gen_ExportTrendtoCSV", resourceCulture);
            }
        }
        
        public static string Gen_F {
            get {
                return ResourceManager.GetString("Gen_F", resourceCulture);
            }
        }
        
        public static string Gen_FileTab {
            get {
                return ResourceManager.GetString("Gen_FileTab", resourceCulture);
            }
        }
        
        public static string Gen_Filter {
            get {
                return ResourceManager.GetString("Gen_Filter", resourceCulture);
            }
        }
        
        public static string Gen_First {
            get {
                return ResourceManager.GetString("Gen_First", resourceCulture);
            }
        }
        
        public static string Gen_FirstCylinder {
            get {
                return ResourceManager.GetString("Gen_FirstCylinder", resourceCulture);
            }
        }
        
        public static string Gen_FirstCylinderId {
            get {
                return ResourceManager.GetString("Gen_FirstCylinderId", resourceCulture);
            }
        }
        
        public static string Gen_Flags {
            get {
                return ResourceManager.GetString("Gen_Flags", resourceCulture);
            }
        }
        
        public static string Gen_Flowftcubedpersecond {
            get {
                return ResourceManager.GetString("Gen_Flowftcubedpersecond", resourceCulture);
            }
        }
        
        public static string Gen_Flowmeterscubedpersecond {
            get {
                return ResourceManager.GetString("Gen_Flowmeterscubedpersecond", resourceCulture);
            }
        }
        
        public static string Gen_FluxTesla {
            get {
                return ResourceManager.GetString("Gen_FluxTesla", resourceCulture);
            }
        }
        
        public static string Gen_focus {
            get {
                return ResourceManager.GetString("Gen_focus", resourceCulture);
            }
        }
        
        public static string Gen_FootPerSecond {
            get {
                return ResourceManager.GetString("Gen_FootPerSecond", resourceCulture);
            }
        }
        
        public static string Gen_FootPound {
            get {
                return ResourceManager.GetString("Gen_FootPound", resourceCulture);
            }
        }
        
        public static string Gen_Force {
            get {
                return ResourceManager.GetString("Gen_Force", resourceCulture);
            }
        }
        
        public static string Gen_ForwardSpeed {
            get {
                return ResourceManager.GetString("Gen_ForwardSpeed", resourceCulture);
            }
        }
        
        public static string Gen_FrameTypeProperty {
            get {
                return ResourceManager.GetString("Gen_FrameTypeProperty", resourceCulture);
            }
        }
        
        public static string Gen_Frequency {
            get {
                return ResourceManager.GetString("Gen_Frequency", resourceCulture);
            }
        }
        
        public static string Gen_Frequency_2XBallSpin {
            get {
                return ResourceManager.GetString("Gen_Frequency_2XBallSpin", resourceCulture);
            }
        }
        
        public static string Gen_Frequency_BallSpin {
            get {
                return ResourceManager.GetString("Gen_Frequency_BallSpin", resourceCulture);
            }
        }
        
        public static string Gen_Frequency_Cage {
            get {
                return ResourceManager.GetString("Gen_Frequency_Cage", resourceCulture);
            }
        }
        
        public static string Gen_Frequency_IRBP {
            get {
                return ResourceManager.GetString("Gen_Frequency_IRBP", resourceCulture);
            }
        }
        
        public static string Gen_Frequency_ORBP {
            get {
                return ResourceManager.GetString("Gen_Frequency_ORBP", resourceCulture);
            }
        }
        
        public static string Gen_ft3 {
            get {
                return ResourceManager.GetString("Gen_ft3", resourceCulture);
            }
        }
        
        public static string Gen_ft3s {
            get {
                return ResourceManager.GetString("Gen_ft3s", resourceCulture);
            }
        }
        
        public static string Gen_ftlb {
            get {
                return ResourceManager.GetString("Gen_ftlb", resourceCulture);
            }
        }
        
        public static string Gen_fts {
            get {
                return ResourceManager.GetString("Gen_fts", resourceCulture);
            }
        }
        
        public static string Gen_FullSpectrum {
            get {
                return ResourceManager.GetString("Gen_FullSpectrum", resourceCulture);
            }
        }
        
        public static string Gen_g {
            get {
                return ResourceManager.GetString("Gen_g", resourceCulture);
            }
        }
        
        public static string Gen_gal {
            get {
                return ResourceManager.GetString("Gen_gal", resourceCulture);
            }
        }
        
        public static string Gen_galhr {
            get {
                return ResourceManager.GetString("Gen_galhr", resourceCulture);
            }
        }
        
        public static string Gen_Gallon {
            get {
                return ResourceManager.GetString("Gen_Gallon", resourceCulture);
            }
        }
        
        public static string Gen_GallonPerHour {
            get {
                return ResourceManager.GetString("Gen_GallonPerHour", resourceCulture);
            }
        }
        
        public static string Gen_GallonPerMinute {
            get {
                return ResourceManager.GetString("Gen_GallonPerMinute", resourceCulture);
            }
        }
        
        public static string Gen_galmin {
            get {
                return ResourceManager.GetString("Gen_galmin", resourceCulture);
            }
        }
        
        public static string Gen_Gap {
            get {
                return ResourceManager.GetString("Gen_Gap", resourceCulture);
            }
        }
        
        public static string Gen_GapA {
            get {
                return ResourceManager.GetString("Gen_GapA", resourceCulture);
            }
        }
        
        public static string Gen_GapAlert {
            get {
                return ResourceManager.GetString("Gen_GapAlert", resourceCulture);
            }
        }
        
        public static string Gen_GapAlertOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_GapAlertOverSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_GapAlertUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_GapAlertUnderSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_GapB {
            get {
                return ResourceManager.GetString("Gen_GapB", resourceCulture);
            }
        }
        
        public static string Gen_GapCurrentValue {
            get {
                return ResourceManager.GetString("Gen_GapCurrentValue", resourceCulture);
            }
        }
        
        public static string Gen_GapDanger {
            get {
                return ResourceManager.GetString("Gen_GapDanger", resourceCulture);
            }
        }
        
        public static string Gen_GapDangerOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_GapDangerOverSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_GapDangerUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_GapDangerUnderSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_GapDataValid {
            get {
                return ResourceManager.GetString("Gen_GapDataValid", resourceCulture);
            }
        }
        
        public static string Gen_GapScaledValue {
            get {
                return ResourceManager.GetString("Gen_GapScaledValue", resourceCulture);
            }
        }
        
        public static string Gen_GaugePressure {
            get {
                return ResourceManager.GetString("Gen_GaugePressure", resourceCulture);
            }
        }
        
        public static string Gen_GaugePressureMeasurements {
            get {
                return ResourceManager.GetString("Gen_GaugePressureMeasurements", resourceCulture);
            }
        }
        
        public static string Gen_Gauss {
            get {
                return ResourceManager.GetString("Gen_Gauss", resourceCulture);
            }
        }
        
        public static string Gen_GB {
            get {
                return ResourceManager.GetString("Gen_GB", resourceCulture);
            }
        }
        
        public static string Gen_GenDyn {
            get {
                return ResourceManager.GetString("Gen_GenDyn", resourceCulture);
            }
        }
        
        public static string Gen_GenericDynamic {
            get {
                return ResourceManager.GetString("Gen_GenericDynamic", resourceCulture);
            }
        }
        
        public static string Gen_Gigabytes {
            get {
                return ResourceManager.GetString("Gen_Gigabytes", resourceCulture);
            }
        }
        
        public static string Gen_gr {
            get {
                return ResourceManager.GetString("Gen_gr", resourceCulture);
            }
        }
        
        public static string Gen_Gram {
            get {
                return ResourceManager.GetString("Gen_Gram", resourceCulture);
            }
        }
        
        public static string Gen_Gravity {
            get {
                return ResourceManager.GetString("Gen_Gravity", resourceCulture);
            }
        }
        
        public static string Gen_Gray {
            get {
                return ResourceManager.GetString("Gen_Gray", resourceCulture);
            }
        }
        
        public static string Gen_Green {
            get {
                return ResourceManager.GetString("Gen_Green", resourceCulture);
            }
        }
        
        public static string Gen_gse {
            get {
                return ResourceManager.GetString("Gen_gse", resourceCulture);
            }
        }
        
        public static string Gen_gsenveloped {
            get {
                return ResourceManager.GetString("Gen_gsenveloped", resourceCulture);
            }
        }
        
        public static string Gen_GSI122InterfaceModule {
            get {
                return ResourceManager.GetString("Gen_GSI122InterfaceModule", resourceCulture);
            }
        }
        
        public static string Gen_HalfSpectrum {
            get {
                return ResourceManager.GetString("Gen_HalfSpectrum", resourceCulture);
            }
        }
        
        public static string Gen_HasAverageInput {
            get {
                return ResourceManager.GetString("Gen_HasAverageInput", resourceCulture);
            }
        }
        
        public static string Gen_HasDiffCEInput {
            get {
                return ResourceManager.GetString("Gen_HasDiffCEInput", resourceCulture);
            }
        }
        
        public static string Gen_HasDifferenceInput {
            get {
                return ResourceManager.GetString("Gen_HasDifferenceInput", resourceCulture);
            }
        }
        
        public static string Gen_HD {
            get {
                return ResourceManager.GetString("Gen_HD", resourceCulture);
            }
        }
        
        public static string Gen_HeadChannelIdProperty {
            get {
                return ResourceManager.GetString("Gen_HeadChannelIdProperty", resourceCulture);
            }
        }
        
        public static string Gen_HeadChannelProperty {
            get {
                return ResourceManager.GetString("Gen_HeadChannelProperty", resourceCulture);
            }
        }
        
        public static string Gen_HeadIsentropicExponentProperty {
            get {
                return ResourceManager.GetString("Gen_HeadIsentropicExponentProperty", resourceCulture);
            }
        }
        
        public static string Gen_HeadRodDiameterProperty {
            get {
                return ResourceManager.GetString("Gen_HeadRodDiameterProperty", resourceCulture);
            }
        }
        
        public static string Gen_Hertz {
            get {
                return ResourceManager.GetString("Gen_Hertz", resourceCulture);
            }
        }
        
        public static string Gen_HomeTab {
            get {
                return ResourceManager.GetString("Gen_HomeTab", resourceCulture);
            }
        }
        
        public static string Gen_HorizontalBearingClearance {
            get {
                return ResourceManager.GetString("Gen_HorizontalBearingClearance", resourceCulture);
            }
        }
        
        public static string Gen_HorizontalCalcCenterGap {
            get {
                return ResourceManager.GetString("Gen_HorizontalCalcCenterGap", resourceCulture);
            }
        }
        
        public static string Gen_HorizontalChannelIdProperty {
            get {
                return ResourceManager.GetString("Gen_HorizontalChannelIdProperty", resourceCulture);
            }
        }
        
        public static string Gen_HorizontalChannelProperty {
            get {
                return ResourceManager.GetString("Gen_HorizontalChannelProperty", resourceCulture);
            }
        }
        
        public static string Gen_HorizontalOffsetTypeProperty {
            get {
                return ResourceManager.GetString("Gen_HorizontalOffsetTypeProperty", resourceCulture);
            }
        }
        
        public static string Gen_HorizontalSetupGapProperty {
            get {
                return ResourceManager.GetString("Gen_HorizontalSetupGapProperty", resourceCulture);
            }
        }
        
        public static string Gen_Horsepower {
            get {
                return ResourceManager.GetString("Gen_Horsepower", resourceCulture);
            }
        }
        
        public static string Gen_Hour {
            get {
                return ResourceManager.GetString("Gen_Hour", resourceCulture);
            }
        }
        
        public static string Gen_hp {
            get {
                return ResourceManager.GetString("Gen_hp", resourceCulture);
            }
        }
        
        public static string Gen_hr {
            get {
                return ResourceManager.GetString("Gen_hr", resourceCulture);
            }
        }
        
        public static string Gen_HydroandLowSpeed {
            get {
                return ResourceManager.GetString("Gen_HydroandLowSpeed", resourceCulture);
            }
        }
        
        public static string Gen_HydroDisplacement {
            get {
                return ResourceManager.GetString("Gen_HydroDisplacement", resourceCulture);
            }
        }
        
        public static string Gen_HydroDisplacementAsyncWaveform {
            get {
                return ResourceManager.GetString("Gen_HydroDisplacementAsyncWaveform", resourceCulture);
            }
        }
        
        public static string Gen_HydroDisplacementSyncWaveform {
            get {
                return ResourceManager.GetString("Gen_HydroDisplacementSyncWaveform", resourceCulture);
            }
        }
        
        public static string Gen_HydroRadialVibration {
            get {
                return ResourceManager.GetString("Gen_HydroRadialVibration", resourceCulture);
            }
        }
        
        public static string Gen_HydroVelocity {
            get {
                return ResourceManager.GetString("Gen_HydroVelocity", resourceCulture);
            }
        }
        
        public static string Gen_HydroVelocityAsyncWaveform {
            get {
                return ResourceManager.GetString("Gen_HydroVelocityAsyncWaveform", resourceCulture);
            }
        }
        
        public static string Gen_HydroVelocitySyncWaveform {
            get {
                return ResourceManager.GetString("Gen_HydroVelocitySyncWaveform", resourceCulture);
            }
        }
        
        public static string Gen_Hz {
            get {
                return ResourceManager.GetString("Gen_Hz", resourceCulture);
            }
        }
        
        public static string Gen_IEPEHighTempAccel {
            get {
                return ResourceManager.GetString("Gen_IEPEHighTempAccel", resourceCulture);
            }
        }
        
        public static string Gen_Impact {
            get {
                return ResourceManager.GetString("Gen_Impact", resourceCulture);
            }
        }
        
        public static string Gen_ImpactCount {
            get {
                return ResourceManager.GetString("Gen_ImpactCount", resourceCulture);
            }
        }
        
        public static string Gen_impacts {
            get {
                return ResourceManager.GetString("Gen_impacts", resourceCulture);
            }
        }
        
        public static string Gen_ImpactsDescription {
            get {
                return ResourceManager.GetString("Gen_ImpactsDescription", resourceCulture);
            }
        }
        
        public static string Gen_in {
            get {
                return ResourceManager.GetString("Gen_in", resourceCulture);
            }
        }
        
        public static string Gen_Inch {
            get {
                return ResourceManager.GetString("Gen_Inch", resourceCulture);
            }
        }
        
        public static string Gen_InchOfMercury {
            get {
                return ResourceManager.GetString("Gen_InchOfMercury", resourceCulture);
            }
        }
        
        public static string Gen_InchOfWater {
            get {
                return ResourceManager.GetString("Gen_InchOfWater", resourceCulture);
            }
        }
        
        public static string Gen_InchPerSecond {
            get {
                return ResourceManager.GetString("Gen_InchPerSecond", resourceCulture);
            }
        }
        
        public static string Gen_InchPerSecondIntegrated {
            get {
                return ResourceManager.GetString("Gen_InchPerSecondIntegrated", resourceCulture);
            }
        }
        
        public static string Gen_InchPerSecondSquared {
            get {
                return ResourceManager.GetString("Gen_InchPerSecondSquared", resourceCulture);
            }
        }
        
        public static string Gen_Index {
            get {
                return ResourceManager.GetString("Gen_Index", resourceCulture);
            }
        }
        
        public static string Gen_InError {
            get {
                return ResourceManager.GetString("Gen_InError", resourceCulture);
            }
        }
        
        public static string Gen_inH2O {
            get {
                return ResourceManager.GetString("Gen_inH2O", resourceCulture);
            }
        }
        
        public static string Gen_inHg {
            get {
                return ResourceManager.GetString("Gen_inHg", resourceCulture);
            }
        }
        
        public static string Gen_ins {
            get {
                return ResourceManager.GetString("Gen_ins", resourceCulture);
            }
        }
        
        public static string Gen_ins_2 {
            get {
                return ResourceManager.GetString("Gen_ins_2", resourceCulture);
            }
        }
        
        public static string Gen_ins2 {
            get {
                return ResourceManager.GetString("Gen_ins2", resourceCulture);
            }
        }
        
        public static string Gen_insintgr {
            get {
                return ResourceManager.GetString("Gen_insintgr", resourceCulture);
            }
        }
        
        public static string Gen_Interestingness {
            get {
                return ResourceManager.GetString("Gen_Interestingness", resourceCulture);
            }
        }
        
        public static string Gen_IntgVelocity {
            get {
                return ResourceManager.GetString("Gen_IntgVelocity", resourceCulture);
            }
        }
        
        public static string Gen_IRBP {
            get {
                return ResourceManager.GetString("Gen_IRBP", resourceCulture);
            }
        }
        
        public static string Gen_IRBPAlert {
            get {
                return ResourceManager.GetString("Gen_IRBPAlert", resourceCulture);
            }
        }
        
        public static string Gen_IRBPAlertOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_IRBPAlertOverSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_IRBPAlertUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_IRBPAlertUnderSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_IRBPCurrentValue {
            get {
                return ResourceManager.GetString("Gen_IRBPCurrentValue", resourceCulture);
            }
        }
        
        public static string Gen_IRBPDanger {
            get {
                return ResourceManager.GetString("Gen_IRBPDanger", resourceCulture);
            }
        }
        
        public static string Gen_IRBPDangerOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_IRBPDangerOverSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_IRBPDangerUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_IRBPDangerUnderSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_IRBPDataValid {
            get {
                return ResourceManager.GetString("Gen_IRBPDataValid", resourceCulture);
            }
        }
        
        public static string Gen_IRBPScaledValue {
            get {
                return ResourceManager.GetString("Gen_IRBPScaledValue", resourceCulture);
            }
        }
        
        public static string Gen_IsActive {
            get {
                return ResourceManager.GetString("Gen_IsActive", resourceCulture);
            }
        }
        
        public static string Gen_IsDCCoupled {
            get {
                return ResourceManager.GetString("Gen_IsDCCoupled", resourceCulture);
            }
        }
        
        public static string Gen_IsPrimary {
            get {
                return ResourceManager.GetString("Gen_IsPrimary", resourceCulture);
            }
        }
        
        public static string Gen_IsSynchronous {
            get {
                return ResourceManager.GetString("Gen_IsSynchronous", resourceCulture);
            }
        }
        
        public static string Gen_IT681XImpactTransmitterDynamic {
            get {
                return ResourceManager.GetString("Gen_IT681XImpactTransmitterDynamic", resourceCulture);
            }
        }
        
        public static string Gen_J {
            get {
                return ResourceManager.GetString("Gen_J", resourceCulture);
            }
        }
        
        public static string Gen_Joule {
            get {
                return ResourceManager.GetString("Gen_Joule", resourceCulture);
            }
        }
        
        public static string Gen_JustPkAccel {
            get {
                return ResourceManager.GetString("Gen_JustPkAccel", resourceCulture);
            }
        }
        
        public static string Gen_K {
            get {
                return ResourceManager.GetString("Gen_K", resourceCulture);
            }
        }
        
        public static string Gen_kA {
            get {
                return ResourceManager.GetString("Gen_kA", resourceCulture);
            }
        }
        
        public static string Gen_Kbps {
            get {
                return ResourceManager.GetString("Gen_Kbps", resourceCulture);
            }
        }
        
        public static string Gen_kBs {
            get {
                return ResourceManager.GetString("Gen_kBs", resourceCulture);
            }
        }
        
        public static string Gen_KBytess {
            get {
                return ResourceManager.GetString("Gen_KBytess", resourceCulture);
            }
        }
        
        public static string Gen_kg {
            get {
                return ResourceManager.GetString("Gen_kg", resourceCulture);
            }
        }
        
        public static string Gen_kgcm2a {
            get {
                return ResourceManager.GetString("Gen_kgcm2a", resourceCulture);
            }
        }
        
        public static string Gen_kgcm2g {
            get {
                return ResourceManager.GetString("Gen_kgcm2g", resourceCulture);
            }
        }
        
        public static string Gen_kghr {
            get {
                return ResourceManager.GetString("Gen_kghr", resourceCulture);
            }
        }
        
        public static string Gen_kgs {
            get {
                return ResourceManager.GetString("Gen_kgs", resourceCulture);
            }
        }
        
        public static string Gen_Kiloamperes {
            get {
                return ResourceManager.GetString("Gen_Kiloamperes", resourceCulture);
            }
        }
        
        public static string Gen_KilobitsPerSecond {
            get {
                return ResourceManager.GetString("Gen_KilobitsPerSecond", resourceCulture);
            }
        }
        
        public static string Gen_KilobytesPerSecond {
            get {
                return ResourceManager.GetString("Gen_KilobytesPerSecond", resourceCulture);
            }
        }
        
        public static string Gen_Kilogram {
            get {
                return ResourceManager.GetString("Gen_Kilogram", resourceCulture);
            }
        }
        
        public static string Gen_KilogramPerHour {
            get {
                return ResourceManager.GetString("Gen_KilogramPerHour", resourceCulture);
            }
        }
        
        public static string Gen_KilogramPerSecond {
            get {
                return ResourceManager.GetString("Gen_KilogramPerSecond", resourceCulture);
            }
        }
        
        public static string Gen_KilogramPerSquareCentimeterAbsolute {
            get {
                return ResourceManager.GetString("Gen_KilogramPerSquareCentimeterAbsolute", resourceCulture);
            }
        }
        
        public static string Gen_KilogramPerSquareCentimeterGauge {
            get {
                return ResourceManager.GetString("Gen_KilogramPerSquareCentimeterGauge", resourceCulture);
            }
        }
        
        public static string Gen_Kilojoule {
            get {
                return ResourceManager.GetString("Gen_Kilojoule", resourceCulture);
            }
        }
        
        public static string Gen_Kilometer {
            get {
                return ResourceManager.GetString("Gen_Kilometer", resourceCulture);
            }
        }
        
        public static string Gen_KilometerPerHour {
            get {
                return ResourceManager.GetString("Gen_KilometerPerHour", resourceCulture);
            }
        }
        
        public static string Gen_KiloNewton {
            get {
                return ResourceManager.GetString("Gen_KiloNewton", resourceCulture);
            }
        }
        
        public static string Gen_Kilopascal {
            get {
                return ResourceManager.GetString("Gen_Kilopascal", resourceCulture);
            }
        }
        
        public static string Gen_KiloPascalAbsolute {
            get {
                return ResourceManager.GetString("Gen_KiloPascalAbsolute", resourceCulture);
            }
        }
        
        public static string Gen_KiloPascalGauge {
            get {
                return ResourceManager.GetString("Gen_KiloPascalGauge", resourceCulture);
            }
        }
        
        public static string Gen_Kilovolt {
            get {
                return ResourceManager.GetString("Gen_Kilovolt", resourceCulture);
            }
        }
        
        public static string Gen_Kilowatt {
            get {
                return ResourceManager.GetString("Gen_Kilowatt", resourceCulture);
            }
        }
        
        public static string Gen_kJ {
            get {
                return ResourceManager.GetString("Gen_kJ", resourceCulture);
            }
        }
        
        public static string Gen_km {
            get {
                return ResourceManager.GetString("Gen_km", resourceCulture);
            }
        }
        
        public static string Gen_kmhr {
            get {
                return ResourceManager.GetString("Gen_kmhr", resourceCulture);
            }
        }
        
        public static string Gen_kN {
            get {
                return ResourceManager.GetString("Gen_kN", resourceCulture);
            }
        }
        
        public static string Gen_Knots {
            get {
                return ResourceManager.GetString("Gen_Knots", resourceCulture);
            }
        }
        
        public static string Gen_kPa {
            get {
                return ResourceManager.GetString("Gen_kPa", resourceCulture);
            }
        }
        
        public static string Gen_kPaa {
            get {
                return ResourceManager.GetString("Gen_kPaa", resourceCulture);
            }
        }
        
        public static string Gen_kPag {
            get {
                return ResourceManager.GetString("Gen_kPag", resourceCulture);
            }
        }
        
        public static string Gen_KSCFH {
            get {
                return ResourceManager.GetString("Gen_KSCFH", resourceCulture);
            }
        }
        
        public static string Gen_kV {
            get {
                return ResourceManager.GetString("Gen_kV", resourceCulture);
            }
        }
        
        public static string Gen_kW {
            get {
                return ResourceManager.GetString("Gen_kW", resourceCulture);
            }
        }
        
        public static string Gen_l {
            get {
                return ResourceManager.GetString("Gen_l", resourceCulture);
            }
        }
        
        public static string Gen_lb {
            get {
                return ResourceManager.GetString("Gen_lb", resourceCulture);
            }
        }
        
        public static string Gen_lbf {
            get {
                return ResourceManager.GetString("Gen_lbf", resourceCulture);
            }
        }
        
        public static string Gen_lbhr {
            get {
                return ResourceManager.GetString("Gen_lbhr", resourceCulture);
            }
        }
        
        public static string Gen_lbmin {
            get {
                return ResourceManager.GetString("Gen_lbmin", resourceCulture);
            }
        }
        
        public static string Gen_lbs {
            get {
                return ResourceManager.GetString("Gen_lbs", resourceCulture);
            }
        }
        
        public static string Gen_Length {
            get {
                return ResourceManager.GetString("Gen_Length", resourceCulture);
            }
        }
        
        public static string Gen_LightBlue {
            get {
                return ResourceManager.GetString("Gen_LightBlue", resourceCulture);
            }
        }
        
        public static string Gen_LightGreen {
            get {
                return ResourceManager.GetString("Gen_LightGreen", resourceCulture);
            }
        }
        
        public static string Gen_LightSeaGreen {
            get {
                return ResourceManager.GetString("Gen_LightSeaGreen", resourceCulture);
            }
        }
        
        public static string Gen_LimeGreen {
            get {
                return ResourceManager.GetString("Gen_LimeGreen", resourceCulture);
            }
        }
        
        public static string Gen_Liter {
            get {
                return ResourceManager.GetString("Gen_Liter", resourceCulture);
            }
        }
        
        public static string Gen_LiterPerMinute {
            get {
                return ResourceManager.GetString("Gen_LiterPerMinute", resourceCulture);
            }
        }
        
        public static string Gen_Live {
            get {
                return ResourceManager.GetString("Gen_Live", resourceCulture);
            }
        }
        
        public static string Gen_lmin {
            get {
                return ResourceManager.GetString("Gen_lmin", resourceCulture);
            }
        }
        
        public static string Gen_Load {
            get {
                return ResourceManager.GetString("Gen_Load", resourceCulture);
            }
        }
        
        public static string Gen_LowFAccelerationAsyncWaveform {
            get {
                return ResourceManager.GetString("Gen_LowFAccelerationAsyncWaveform", resourceCulture);
            }
        }
        
        public static string Gen_LowFAccelerationSyncWaveform {
            get {
                return ResourceManager.GetString("Gen_LowFAccelerationSyncWaveform", resourceCulture);
            }
        }
        
        public static string Gen_LowFIntgAcceleration {
            get {
                return ResourceManager.GetString("Gen_LowFIntgAcceleration", resourceCulture);
            }
        }
        
        public static string Gen_LowFIntgVelocity {
            get {
                return ResourceManager.GetString("Gen_LowFIntgVelocity", resourceCulture);
            }
        }
        
        public static string Gen_LowFVelocityAsyncWaveform {
            get {
                return ResourceManager.GetString("Gen_LowFVelocityAsyncWaveform", resourceCulture);
            }
        }
        
        public static string Gen_LowFVelocitySyncWaveform {
            get {
                return ResourceManager.GetString("Gen_LowFVelocitySyncWaveform", resourceCulture);
            }
        }
        
        public static string Gen_m {
            get {
                return ResourceManager.GetString("Gen_m", resourceCulture);
            }
        }
        
        public static string Gen_m3 {
            get {
                return ResourceManager.GetString("Gen_m3", resourceCulture);
            }
        }
        
        public static string Gen_m3hr {
            get {
                return ResourceManager.GetString("Gen_m3hr", resourceCulture);
            }
        }
        
        public static string Gen_m3s {
            get {
                return ResourceManager.GetString("Gen_m3s", resourceCulture);
            }
        }
        
        public static string Gen_mA {
            get {
                return ResourceManager.GetString("Gen_mA", resourceCulture);
            }
        }
        
        public static string Gen_MachineOrientation {
            get {
                return ResourceManager.GetString("Gen_MachineOrientation", resourceCulture);
            }
        }
        
        public static string Gen_MagFlux {
            get {
                return ResourceManager.GetString("Gen_MagFlux", resourceCulture);
            }
        }
        
        public static string Gen_MagneticFlux {
            get {
                return ResourceManager.GetString("Gen_MagneticFlux", resourceCulture);
            }
        }
        
        public static string Gen_MagneticSpeedPickup {
            get {
                return ResourceManager.GetString("Gen_MagneticSpeedPickup", resourceCulture);
            }
        }
        
        public static string Gen_ManuallyCompensate {
            get {
                return ResourceManager.GetString("Gen_ManuallyCompensate", resourceCulture);
            }
        }
        
        public static string Gen_Max {
            get {
                return ResourceManager.GetString("Gen_Max", resourceCulture);
            }
        }
        
        public static string Gen_MaxAlert {
            get {
                return ResourceManager.GetString("Gen_MaxAlert", resourceCulture);
            }
        }
        
        public static string Gen_MaxAlertOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_MaxAlertOverSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_MaxAlertUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_MaxAlertUnderSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_MaxCurrentValue {
            get {
                return ResourceManager.GetString("Gen_MaxCurrentValue", resourceCulture);
            }
        }
        
        public static string Gen_MaxDanger {
            get {
                return ResourceManager.GetString("Gen_MaxDanger", resourceCulture);
            }
        }
        
        public static string Gen_MaxDangerOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_MaxDangerOverSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_MaxDangerUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_MaxDangerUnderSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_MaxDataValid {
            get {
                return ResourceManager.GetString("Gen_MaxDataValid", resourceCulture);
            }
        }
        
        public static string Gen_Maximum {
            get {
                return ResourceManager.GetString("Gen_Maximum", resourceCulture);
            }
        }
        
        public static string Gen_Maximum1 {
            get {
                return ResourceManager.GetString("Gen_Maximum1", resourceCulture);
            }
        }
        
        public static string Gen_MaximumPressure {
            get {
                return ResourceManager.GetString("Gen_MaximumPressure", resourceCulture);
            }
        }
        
        public static string Gen_MaxScaledValue {
            get {
                return ResourceManager.GetString("Gen_MaxScaledValue", resourceCulture);
            }
        }
        
        public static string Gen_MB {
            get {
                return ResourceManager.GetString("Gen_MB", resourceCulture);
            }
        }
    }
}
