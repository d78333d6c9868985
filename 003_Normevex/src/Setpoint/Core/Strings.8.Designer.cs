namespace Setpoint.Core {
    public partial class Strings {
        
        public static string Gen_PoundForcePerSquareInchGauge {
            get {
                return ResourceManager.GetString("Gen_PoundForcePerSquareInchGauge", resourceCulture);
            }
        }
        
        public static string Gen_PoundPerHour {
            get {
                return ResourceManager.GetString("Gen_PoundPerHour", resourceCulture);
            }
        }
        
        public static string Gen_PoundPerMinute {
            get {
                return ResourceManager.GetString("Gen_PoundPerMinute", resourceCulture);
            }
        }
        
        public static string Gen_PoundPerSecond {
            get {
                return ResourceManager.GetString("Gen_PoundPerSecond", resourceCulture);
            }
        }
        
        public static string Gen_PPEccentricity {
            get {
                return ResourceManager.GetString("Gen_PPEccentricity", resourceCulture);
            }
        }
        
        public static string Gen_PressureandSound {
            get {
                return ResourceManager.GetString("Gen_PressureandSound", resourceCulture);
            }
        }
        
        public static string Gen_PressureBandpass1 {
            get {
                return ResourceManager.GetString("Gen_PressureBandpass1", resourceCulture);
            }
        }
        
        public static string Gen_PressureBandpass2 {
            get {
                return ResourceManager.GetString("Gen_PressureBandpass2", resourceCulture);
            }
        }
        
        public static string Gen_PressureBandpass3 {
            get {
                return ResourceManager.GetString("Gen_PressureBandpass3", resourceCulture);
            }
        }
        
        public static string Gen_PressureVolume {
            get {
                return ResourceManager.GetString("Gen_PressureVolume", resourceCulture);
            }
        }
        
        public static string Gen_Primary2Alert {
            get {
                return ResourceManager.GetString("Gen_Primary2Alert", resourceCulture);
            }
        }
        
        public static string Gen_Primary2AlertOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_Primary2AlertOverSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_Primary2AlertUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_Primary2AlertUnderSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_Primary2CurrentValue {
            get {
                return ResourceManager.GetString("Gen_Primary2CurrentValue", resourceCulture);
            }
        }
        
        public static string Gen_Primary2Danger {
            get {
                return ResourceManager.GetString("Gen_Primary2Danger", resourceCulture);
            }
        }
        
        public static string Gen_Primary2DangerOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_Primary2DangerOverSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_Primary2DangerUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_Primary2DangerUnderSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_Primary2DataValid {
            get {
                return ResourceManager.GetString("Gen_Primary2DataValid", resourceCulture);
            }
        }
        
        public static string Gen_Primary2ScaledValue {
            get {
                return ResourceManager.GetString("Gen_Primary2ScaledValue", resourceCulture);
            }
        }
        
        public static string Gen_ProblemNoOrdersOfRunningSpeed {
            get {
                return ResourceManager.GetString("Gen_ProblemNoOrdersOfRunningSpeed", resourceCulture);
            }
        }
        
        public static string Gen_Process {
            get {
                return ResourceManager.GetString("Gen_Process", resourceCulture);
            }
        }
        
        public static string Gen_Processing {
            get {
                return ResourceManager.GetString("Gen_Processing", resourceCulture);
            }
        }
        
        public static string Gen_ProcessVariable0to10 {
            get {
                return ResourceManager.GetString("Gen_ProcessVariable0to10", resourceCulture);
            }
        }
        
        public static string Gen_ProcessVariable0to5V {
            get {
                return ResourceManager.GetString("Gen_ProcessVariable0to5V", resourceCulture);
            }
        }
        
        public static string Gen_ProcessVariable1to5V {
            get {
                return ResourceManager.GetString("Gen_ProcessVariable1to5V", resourceCulture);
            }
        }
        
        public static string Gen_ProcessVariable4to20mA {
            get {
                return ResourceManager.GetString("Gen_ProcessVariable4to20mA", resourceCulture);
            }
        }
        
        public static string Gen_ProcessVariable4to20mathrough68ohms {
            get {
                return ResourceManager.GetString("Gen_ProcessVariable4to20mathrough68ohms", resourceCulture);
            }
        }
        
        public static string Gen_ProcessVariableTMM {
            get {
                return ResourceManager.GetString("Gen_ProcessVariableTMM", resourceCulture);
            }
        }
        
        public static string Gen_ProcessVariableUMM {
            get {
                return ResourceManager.GetString("Gen_ProcessVariableUMM", resourceCulture);
            }
        }
        
        public static string Gen_ProcessVariableUMMPowered4to20mA {
            get {
                return ResourceManager.GetString("Gen_ProcessVariableUMMPowered4to20mA", resourceCulture);
            }
        }
        
        public static string Gen_psi {
            get {
                return ResourceManager.GetString("Gen_psi", resourceCulture);
            }
        }
        
        public static string Gen_psia {
            get {
                return ResourceManager.GetString("Gen_psia", resourceCulture);
            }
        }
        
        public static string Gen_psig {
            get {
                return ResourceManager.GetString("Gen_psig", resourceCulture);
            }
        }
        
        public static string Gen_Purple {
            get {
                return ResourceManager.GetString("Gen_Purple", resourceCulture);
            }
        }
        
        public static string Gen_PurpleDarker25 {
            get {
                return ResourceManager.GetString("Gen_PurpleDarker25", resourceCulture);
            }
        }
        
        public static string Gen_PurpleDarker50 {
            get {
                return ResourceManager.GetString("Gen_PurpleDarker50", resourceCulture);
            }
        }
        
        public static string Gen_PurpleLighter40 {
            get {
                return ResourceManager.GetString("Gen_PurpleLighter40", resourceCulture);
            }
        }
        
        public static string Gen_PurpleLighter60 {
            get {
                return ResourceManager.GetString("Gen_PurpleLighter60", resourceCulture);
            }
        }
        
        public static string Gen_PurpleLighter80 {
            get {
                return ResourceManager.GetString("Gen_PurpleLighter80", resourceCulture);
            }
        }
        
        public static string Gen_PVMeasurements {
            get {
                return ResourceManager.GetString("Gen_PVMeasurements", resourceCulture);
            }
        }
        
        public static string Gen_Q2_RED {
            get {
                return ResourceManager.GetString("Gen_Q2_RED", resourceCulture);
            }
        }
        
        public static string Gen_Q2Reduced {
            get {
                return ResourceManager.GetString("Gen_Q2Reduced", resourceCulture);
            }
        }
        
        public static string Gen_Q2Reducedx1000 {
            get {
                return ResourceManager.GetString("Gen_Q2Reducedx1000", resourceCulture);
            }
        }
        
        public static string Gen_QSquaredReduced {
            get {
                return ResourceManager.GetString("Gen_QSquaredReduced", resourceCulture);
            }
        }
        
        public static string Gen_QSquaredReducedTimes1000 {
            get {
                return ResourceManager.GetString("Gen_QSquaredReducedTimes1000", resourceCulture);
            }
        }
        
        public static string Gen_QuickAccessButtons {
            get {
                return ResourceManager.GetString("Gen_QuickAccessButtons", resourceCulture);
            }
        }
        
        public static string Gen_Rack {
            get {
                return ResourceManager.GetString("Gen_Rack", resourceCulture);
            }
        }
        
        public static string Gen_RackConfig {
            get {
                return ResourceManager.GetString("Gen_RackConfig", resourceCulture);
            }
        }
        
        public static string Gen_RackFault {
            get {
                return ResourceManager.GetString("Gen_RackFault", resourceCulture);
            }
        }
        
        public static string Gen_RackId {
            get {
                return ResourceManager.GetString("Gen_RackId", resourceCulture);
            }
        }
        
        public static string Gen_RackInhibit {
            get {
                return ResourceManager.GetString("Gen_RackInhibit", resourceCulture);
            }
        }
        
        public static string Gen_RackPower1 {
            get {
                return ResourceManager.GetString("Gen_RackPower1", resourceCulture);
            }
        }
        
        public static string Gen_RackPower2 {
            get {
                return ResourceManager.GetString("Gen_RackPower2", resourceCulture);
            }
        }
        
        public static string Gen_RackReset {
            get {
                return ResourceManager.GetString("Gen_RackReset", resourceCulture);
            }
        }
        
        public static string Gen_RackSpecialAlarmInhibit {
            get {
                return ResourceManager.GetString("Gen_RackSpecialAlarmInhibit", resourceCulture);
            }
        }
        
        public static string Gen_RackStatus {
            get {
                return ResourceManager.GetString("Gen_RackStatus", resourceCulture);
            }
        }
        
        public static string Gen_RacktoAdapter {
            get {
                return ResourceManager.GetString("Gen_RacktoAdapter", resourceCulture);
            }
        }
        
        public static string Gen_RackTripMultiply {
            get {
                return ResourceManager.GetString("Gen_RackTripMultiply", resourceCulture);
            }
        }
        
        public static string Gen_RackVersion {
            get {
                return ResourceManager.GetString("Gen_RackVersion", resourceCulture);
            }
        }
        
        public static string Gen_Rad {
            get {
                return ResourceManager.GetString("Gen_Rad", resourceCulture);
            }
        }
        
        public static string Gen_RadialVibration {
            get {
                return ResourceManager.GetString("Gen_RadialVibration", resourceCulture);
            }
        }
        
        public static string Gen_RadialVibrationAsyncWaveform {
            get {
                return ResourceManager.GetString("Gen_RadialVibrationAsyncWaveform", resourceCulture);
            }
        }
        
        public static string Gen_RadialVibrationSyncWaveform {
            get {
                return ResourceManager.GetString("Gen_RadialVibrationSyncWaveform", resourceCulture);
            }
        }
        
        public static string Gen_RadianPerSecond {
            get {
                return ResourceManager.GetString("Gen_RadianPerSecond", resourceCulture);
            }
        }
        
        public static string Gen_Radians {
            get {
                return ResourceManager.GetString("Gen_Radians", resourceCulture);
            }
        }
        
        public static string Gen_rads {
            get {
                return ResourceManager.GetString("Gen_rads", resourceCulture);
            }
        }
        
        public static string Gen_ratio {
            get {
                return ResourceManager.GetString("Gen_ratio", resourceCulture);
            }
        }
        
        public static string Gen_ratioDescription {
            get {
                return ResourceManager.GetString("Gen_ratioDescription", resourceCulture);
            }
        }
        
        public static string Gen_RatioSet {
            get {
                return ResourceManager.GetString("Gen_RatioSet", resourceCulture);
            }
        }
        
        public static string Gen_Rc {
            get {
                return ResourceManager.GetString("Gen_Rc", resourceCulture);
            }
        }
        
        public static string Gen_Rc1 {
            get {
                return ResourceManager.GetString("Gen_Rc1", resourceCulture);
            }
        }
        
        public static string Gen_RCM {
            get {
                return ResourceManager.GetString("Gen_RCM", resourceCulture);
            }
        }
        
        public static string Gen_RecipControls {
            get {
                return ResourceManager.GetString("Gen_RecipControls", resourceCulture);
            }
        }
        
        public static string Gen_RecipCrankcaseVelocity {
            get {
                return ResourceManager.GetString("Gen_RecipCrankcaseVelocity", resourceCulture);
            }
        }
        
        public static string Gen_RecipCrankcaseVelocityAsyncWaveform {
            get {
                return ResourceManager.GetString("Gen_RecipCrankcaseVelocityAsyncWaveform", resourceCulture);
            }
        }
        
        public static string Gen_RecipCrankcaseVelocitySyncWaveform {
            get {
                return ResourceManager.GetString("Gen_RecipCrankcaseVelocitySyncWaveform", resourceCulture);
            }
        }
        
        public static string Gen_RecipImpact {
            get {
                return ResourceManager.GetString("Gen_RecipImpact", resourceCulture);
            }
        }
        
        public static string Gen_RecipImpactAsyncWaveform {
            get {
                return ResourceManager.GetString("Gen_RecipImpactAsyncWaveform", resourceCulture);
            }
        }
        
        public static string Gen_RecipImpactSyncWaveform {
            get {
                return ResourceManager.GetString("Gen_RecipImpactSyncWaveform", resourceCulture);
            }
        }
        
        public static string Gen_RecipPartsMass {
            get {
                return ResourceManager.GetString("Gen_RecipPartsMass", resourceCulture);
            }
        }
        
        public static string Gen_Reciprocating {
            get {
                return ResourceManager.GetString("Gen_Reciprocating", resourceCulture);
            }
        }
        
        public static string Gen_RecipRodDrop {
            get {
                return ResourceManager.GetString("Gen_RecipRodDrop", resourceCulture);
            }
        }
        
        public static string Gen_RecipRodDropAsyncWaveform {
            get {
                return ResourceManager.GetString("Gen_RecipRodDropAsyncWaveform", resourceCulture);
            }
        }
        
        public static string Gen_RecipRodDropSyncWaveform {
            get {
                return ResourceManager.GetString("Gen_RecipRodDropSyncWaveform", resourceCulture);
            }
        }
        
        public static string Gen_Red {
            get {
                return ResourceManager.GetString("Gen_Red", resourceCulture);
            }
        }
        
        public static string Gen_RedDarker25 {
            get {
                return ResourceManager.GetString("Gen_RedDarker25", resourceCulture);
            }
        }
        
        public static string Gen_RedDarker50 {
            get {
                return ResourceManager.GetString("Gen_RedDarker50", resourceCulture);
            }
        }
        
        public static string Gen_RedipPlots {
            get {
                return ResourceManager.GetString("Gen_RedipPlots", resourceCulture);
            }
        }
        
        public static string Gen_RedLighter40 {
            get {
                return ResourceManager.GetString("Gen_RedLighter40", resourceCulture);
            }
        }
        
        public static string Gen_RedLighter60 {
            get {
                return ResourceManager.GetString("Gen_RedLighter60", resourceCulture);
            }
        }
        
        public static string Gen_RedLighter80 {
            get {
                return ResourceManager.GetString("Gen_RedLighter80", resourceCulture);
            }
        }
        
        public static string Gen_Reduced {
            get {
                return ResourceManager.GetString("Gen_Reduced", resourceCulture);
            }
        }
        
        public static string Gen_ReferenceDataPane {
            get {
                return ResourceManager.GetString("Gen_ReferenceDataPane", resourceCulture);
            }
        }
        
        public static string Gen_ReferenceDataTable {
            get {
                return ResourceManager.GetString("Gen_ReferenceDataTable", resourceCulture);
            }
        }
        
        public static string Gen_Relay {
            get {
                return ResourceManager.GetString("Gen_Relay", resourceCulture);
            }
        }
        
        public static string Gen_RelayOutput1 {
            get {
                return ResourceManager.GetString("Gen_RelayOutput1", resourceCulture);
            }
        }
        
        public static string Gen_RelayOutput2 {
            get {
                return ResourceManager.GetString("Gen_RelayOutput2", resourceCulture);
            }
        }
        
        public static string Gen_RelayOutput3 {
            get {
                return ResourceManager.GetString("Gen_RelayOutput3", resourceCulture);
            }
        }
        
        public static string Gen_RelayOutput4 {
            get {
                return ResourceManager.GetString("Gen_RelayOutput4", resourceCulture);
            }
        }
        
        public static string Gen_RemoveableMedia {
            get {
                return ResourceManager.GetString("Gen_RemoveableMedia", resourceCulture);
            }
        }
        
        public static string Gen_ReversePeakSpeedAlert {
            get {
                return ResourceManager.GetString("Gen_ReversePeakSpeedAlert", resourceCulture);
            }
        }
        
        public static string Gen_ReversePeakSpeedAlertOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_ReversePeakSpeedAlertOverSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_ReversePeakSpeedAlertUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_ReversePeakSpeedAlertUnderSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_ReversePeakSpeedCurrentValue {
            get {
                return ResourceManager.GetString("Gen_ReversePeakSpeedCurrentValue", resourceCulture);
            }
        }
        
        public static string Gen_ReversePeakSpeedDanger {
            get {
                return ResourceManager.GetString("Gen_ReversePeakSpeedDanger", resourceCulture);
            }
        }
        
        public static string Gen_ReversePeakSpeedDangerOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_ReversePeakSpeedDangerOverSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_ReversePeakSpeedDangerUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_ReversePeakSpeedDangerUnderSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_ReversePeakSpeedDataValid {
            get {
                return ResourceManager.GetString("Gen_ReversePeakSpeedDataValid", resourceCulture);
            }
        }
        
        public static string Gen_ReversePeakSpeedScaledValue {
            get {
                return ResourceManager.GetString("Gen_ReversePeakSpeedScaledValue", resourceCulture);
            }
        }
        
        public static string Gen_ReverseRotation {
            get {
                return ResourceManager.GetString("Gen_ReverseRotation", resourceCulture);
            }
        }
        
        public static string Gen_ReverseRotationAsyncWaveform {
            get {
                return ResourceManager.GetString("Gen_ReverseRotationAsyncWaveform", resourceCulture);
            }
        }
        
        public static string Gen_ReverseRotationB {
            get {
                return ResourceManager.GetString("Gen_ReverseRotationB", resourceCulture);
            }
        }
        
        public static string Gen_ReverseRotationBAsyncWaveform {
            get {
                return ResourceManager.GetString("Gen_ReverseRotationBAsyncWaveform", resourceCulture);
            }
        }
        
        public static string Gen_ReverseSpeed {
            get {
                return ResourceManager.GetString("Gen_ReverseSpeed", resourceCulture);
            }
        }
        
        public static string Gen_ReverseSpeedAlert {
            get {
                return ResourceManager.GetString("Gen_ReverseSpeedAlert", resourceCulture);
            }
        }
        
        public static string Gen_ReverseSpeedAlertOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_ReverseSpeedAlertOverSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_ReverseSpeedAlertUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_ReverseSpeedAlertUnderSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_ReverseSpeedCurrentValue {
            get {
                return ResourceManager.GetString("Gen_ReverseSpeedCurrentValue", resourceCulture);
            }
        }
        
        public static string Gen_ReverseSpeedDanger {
            get {
                return ResourceManager.GetString("Gen_ReverseSpeedDanger", resourceCulture);
            }
        }
        
        public static string Gen_ReverseSpeedDangerOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_ReverseSpeedDangerOverSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_ReverseSpeedDangerUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_ReverseSpeedDangerUnderSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_ReverseSpeedDataValid {
            get {
                return ResourceManager.GetString("Gen_ReverseSpeedDataValid", resourceCulture);
            }
        }
        
        public static string Gen_ReverseSpeedScaledValue {
            get {
                return ResourceManager.GetString("Gen_ReverseSpeedScaledValue", resourceCulture);
            }
        }
        
        public static string Gen_RevolutionPerMinute {
            get {
                return ResourceManager.GetString("Gen_RevolutionPerMinute", resourceCulture);
            }
        }
        
        public static string Gen_RevolutionPerMinutePerMinute {
            get {
                return ResourceManager.GetString("Gen_RevolutionPerMinutePerMinute", resourceCulture);
            }
        }
        
        public static string Gen_Revolutions {
            get {
                return ResourceManager.GetString("Gen_Revolutions", resourceCulture);
            }
        }
        
        public static string Gen_RevolutionsSet {
            get {
                return ResourceManager.GetString("Gen_RevolutionsSet", resourceCulture);
            }
        }
        
        public static string Gen_RevPeakSpeed {
            get {
                return ResourceManager.GetString("Gen_RevPeakSpeed", resourceCulture);
            }
        }
        
        public static string Gen_revs {
            get {
                return ResourceManager.GetString("Gen_revs", resourceCulture);
            }
        }
        
        public static string Gen_Ribbon {
            get {
                return ResourceManager.GetString("Gen_Ribbon", resourceCulture);
            }
        }
        
        public static string Gen_RodLoad {
            get {
                return ResourceManager.GetString("Gen_RodLoad", resourceCulture);
            }
        }
        
        public static string Gen_RodPositionPlot {
            get {
                return ResourceManager.GetString("Gen_RodPositionPlot", resourceCulture);
            }
        }
        
        public static string Gen_RodPosMagnitude {
            get {
                return ResourceManager.GetString("Gen_RodPosMagnitude", resourceCulture);
            }
        }
        
        public static string Gen_RodReversalDegrees {
            get {
                return ResourceManager.GetString("Gen_RodReversalDegrees", resourceCulture);
            }
        }
        
        public static string Gen_RodRunout {
            get {
                return ResourceManager.GetString("Gen_RodRunout", resourceCulture);
            }
        }
        
        public static string Gen_RodRunoutAlert {
            get {
                return ResourceManager.GetString("Gen_RodRunoutAlert", resourceCulture);
            }
        }
        
        public static string Gen_RodRunoutAlertOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_RodRunoutAlertOverSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_RodRunoutAlertUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_RodRunoutAlertUnderSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_RodRunoutCurrentValue {
            get {
                return ResourceManager.GetString("Gen_RodRunoutCurrentValue", resourceCulture);
            }
        }
        
        public static string Gen_RodRunoutDanger {
            get {
                return ResourceManager.GetString("Gen_RodRunoutDanger", resourceCulture);
            }
        }
        
        public static string Gen_RodRunoutDangerOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_RodRunoutDangerOverSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_RodRunoutDangerUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_RodRunoutDangerUnderSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_RodRunoutDataValid {
            get {
                return ResourceManager.GetString("Gen_RodRunoutDataValid", resourceCulture);
            }
        }
        
        public static string Gen_RodRunoutScaledValue {
            get {
                return ResourceManager.GetString("Gen_RodRunoutScaledValue", resourceCulture);
            }
        }
        
        public static string Gen_RodToTransducerLength {
            get {
                return ResourceManager.GetString("Gen_RodToTransducerLength", resourceCulture);
            }
        }
        
        public static string Gen_RollingElementBearing {
            get {
                return ResourceManager.GetString("Gen_RollingElementBearing", resourceCulture);
            }
        }
        
        public static string Gen_RootPath {
            get {
                return ResourceManager.GetString("Gen_RootPath", resourceCulture);
            }
        }
        
        public static string Gen_RotatePlot {
            get {
                return ResourceManager.GetString("Gen_RotatePlot", resourceCulture);
            }
        }
        
        public static string Gen_RotationandSpeed {
            get {
                return ResourceManager.GetString("Gen_RotationandSpeed", resourceCulture);
            }
        }
        
        public static string Gen_RotationDirection {
            get {
                return ResourceManager.GetString("Gen_RotationDirection", resourceCulture);
            }
        }
        
        public static string Gen_RotorAcceleration {
            get {
                return ResourceManager.GetString("Gen_RotorAcceleration", resourceCulture);
            }
        }
        
        public static string Gen_RPM {
            get {
                return ResourceManager.GetString("Gen_RPM", resourceCulture);
            }
        }
        
        public static string Gen_rpmmin {
            get {
                return ResourceManager.GetString("Gen_rpmmin", resourceCulture);
            }
        }
        
        public static string Gen_RunningSpeed {
            get {
                return ResourceManager.GetString("Gen_RunningSpeed", resourceCulture);
            }
        }
        
        public static string Gen_s {
            get {
                return ResourceManager.GetString("Gen_s", resourceCulture);
            }
        }
        
        public static string Gen_SA6200AGeneralPurposeAccelerometer {
            get {
                return ResourceManager.GetString("Gen_SA6200AGeneralPurposeAccelerometer", resourceCulture);
            }
        }
        
        public static string Gen_SA6350HighTemperatureAccelerometer {
            get {
                return ResourceManager.GetString("Gen_SA6350HighTemperatureAccelerometer", resourceCulture);
            }
        }
        
        public static string Gen_SAM {
            get {
                return ResourceManager.GetString("Gen_SAM", resourceCulture);
            }
        }
        
        public static string Gen_SampleRate {
            get {
                return ResourceManager.GetString("Gen_SampleRate", resourceCulture);
            }
        }
        
        public static string Gen_SaveCMSFile {
            get {
                return ResourceManager.GetString("Gen_SaveCMSFile", resourceCulture);
            }
        }
        
        public static string Gen_ScaledData {
            get {
                return ResourceManager.GetString("Gen_ScaledData", resourceCulture);
            }
        }
        
        public static string Gen_ScaledZeroPosition {
            get {
                return ResourceManager.GetString("Gen_ScaledZeroPosition", resourceCulture);
            }
        }
        
        public static string Gen_ScaleFactor {
            get {
                return ResourceManager.GetString("Gen_ScaleFactor", resourceCulture);
            }
        }
        
        public static string Gen_ScaleFactorUOM {
            get {
                return ResourceManager.GetString("Gen_ScaleFactorUOM", resourceCulture);
            }
        }
        
        public static string Gen_ScaleFactorUOMID {
            get {
                return ResourceManager.GetString("Gen_ScaleFactorUOMID", resourceCulture);
            }
        }
        
        public static string Gen_ScaleId {
            get {
                return ResourceManager.GetString("Gen_ScaleId", resourceCulture);
            }
        }
        
        public static string Gen_SDCard {
            get {
                return ResourceManager.GetString("Gen_SDCard", resourceCulture);
            }
        }
        
        public static string Gen_Second {
            get {
                return ResourceManager.GetString("Gen_Second", resourceCulture);
            }
        }
        
        public static string Gen_SecondCylinder {
            get {
                return ResourceManager.GetString("Gen_SecondCylinder", resourceCulture);
            }
        }
        
        public static string Gen_SecondCylinderId {
            get {
                return ResourceManager.GetString("Gen_SecondCylinderId", resourceCulture);
            }
        }
        
        public static string Gen_SelectCompensationSample {
            get {
                return ResourceManager.GetString("Gen_SelectCompensationSample", resourceCulture);
            }
        }
        
        public static string Gen_SelectedPoint {
            get {
                return ResourceManager.GetString("Gen_SelectedPoint", resourceCulture);
            }
        }
        
        public static string Gen_SelectedTime {
            get {
                return ResourceManager.GetString("Gen_SelectedTime", resourceCulture);
            }
        }
        
        public static string Gen_SelectMeasurements {
            get {
                return ResourceManager.GetString("Gen_SelectMeasurements", resourceCulture);
            }
        }
        
        public static string Gen_SelectPlot {
            get {
                return ResourceManager.GetString("Gen_SelectPlot", resourceCulture);
            }
        }
        
        public static string Gen_ServiceHeartbeat {
            get {
                return ResourceManager.GetString("Gen_ServiceHeartbeat", resourceCulture);
            }
        }
        
        public static string Gen_ServiceStatus {
            get {
                return ResourceManager.GetString("Gen_ServiceStatus", resourceCulture);
            }
        }
        
        public static string Gen_SetDefaultDatabase {
            get {
                return ResourceManager.GetString("Gen_SetDefaultDatabase", resourceCulture);
            }
        }
        
        public static string Gen_Setpoints {
            get {
                return ResourceManager.GetString("Gen_Setpoints", resourceCulture);
            }
        }
        
        public static string Gen_SetupCrankAngleProperty {
            get {
                return ResourceManager.GetString("Gen_SetupCrankAngleProperty", resourceCulture);
            }
        }
        
        public static string Gen_ShaftAbsDirect {
            get {
                return ResourceManager.GetString("Gen_ShaftAbsDirect", resourceCulture);
            }
        }
        
        public static string Gen_ShaftAbsolute {
            get {
                return ResourceManager.GetString("Gen_ShaftAbsolute", resourceCulture);
            }
        }
        
        public static string Gen_ShaftAbsoluteRV {
            get {
                return ResourceManager.GetString("Gen_ShaftAbsoluteRV", resourceCulture);
            }
        }
        
        public static string Gen_ShaftAbsoluteRVAsyncWaveform {
            get {
                return ResourceManager.GetString("Gen_ShaftAbsoluteRVAsyncWaveform", resourceCulture);
            }
        }
        
        public static string Gen_ShaftAbsoluteRVSyncWaveform {
            get {
                return ResourceManager.GetString("Gen_ShaftAbsoluteRVSyncWaveform", resourceCulture);
            }
        }
        
        public static string Gen_ShaftAbsRV {
            get {
                return ResourceManager.GetString("Gen_ShaftAbsRV", resourceCulture);
            }
        }
        
        public static string Gen_ShaftAbsVel {
            get {
                return ResourceManager.GetString("Gen_ShaftAbsVel", resourceCulture);
            }
        }
        
        public static string Gen_ShaftAbsVelocity {
            get {
                return ResourceManager.GetString("Gen_ShaftAbsVelocity", resourceCulture);
            }
        }
        
        public static string Gen_ShaftAbsVelocityAsyncWaveform {
            get {
                return ResourceManager.GetString("Gen_ShaftAbsVelocityAsyncWaveform", resourceCulture);
            }
        }
        
        public static string Gen_ShaftAbsVelocitySyncWaveform {
            get {
                return ResourceManager.GetString("Gen_ShaftAbsVelocitySyncWaveform", resourceCulture);
            }
        }
        
        public static string Gen_ShaftCenterline {
            get {
                return ResourceManager.GetString("Gen_ShaftCenterline", resourceCulture);
            }
        }
        
        public static string Gen_ShaftCenterlineInitialGap {
            get {
                return ResourceManager.GetString("Gen_ShaftCenterlineInitialGap", resourceCulture);
            }
        }
        
        public static string Gen_ShaftCenterlineStartPosition {
            get {
                return ResourceManager.GetString("Gen_ShaftCenterlineStartPosition", resourceCulture);
            }
        }
        
        public static string Gen_ShaftReferenceLocation {
            get {
                return ResourceManager.GetString("Gen_ShaftReferenceLocation", resourceCulture);
            }
        }
        
        public static string Gen_ShowAlarms {
            get {
                return ResourceManager.GetString("Gen_ShowAlarms", resourceCulture);
            }
        }
        
        public static string Gen_ShowEvents {
            get {
                return ResourceManager.GetString("Gen_ShowEvents", resourceCulture);
            }
        }
        
        public static string Gen_ShowOverlay {
            get {
                return ResourceManager.GetString("Gen_ShowOverlay", resourceCulture);
            }
        }
        
        public static string Gen_SlotNumber {
            get {
                return ResourceManager.GetString("Gen_SlotNumber", resourceCulture);
            }
        }
        
        public static string Gen_SlowrollData {
            get {
                return ResourceManager.GetString("Gen_SlowrollData", resourceCulture);
            }
        }
        
        public static string Gen_Smax {
            get {
                return ResourceManager.GetString("Gen_Smax", resourceCulture);
            }
        }
        
        public static string Gen_Sound {
            get {
                return ResourceManager.GetString("Gen_Sound", resourceCulture);
            }
        }
        
        public static string Gen_SoundMeasurements {
            get {
                return ResourceManager.GetString("Gen_SoundMeasurements", resourceCulture);
            }
        }
        
        public static string Gen_Spectrum {
            get {
                return ResourceManager.GetString("Gen_Spectrum", resourceCulture);
            }
        }
        
        public static string Gen_SpectrumControls {
            get {
                return ResourceManager.GetString("Gen_SpectrumControls", resourceCulture);
            }
        }
    }
}
