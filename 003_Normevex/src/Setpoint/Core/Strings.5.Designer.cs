namespace Setpoint.Core {
    public partial class Strings {
        
        public static string Gen_BN720014mmcide {
            get {
                return ResourceManager.GetString("Gen_BN720014mmcide", resourceCulture);
            }
        }
        
        public static string Gen_BN720014mmde {
            get {
                return ResourceManager.GetString("Gen_BN720014mmde", resourceCulture);
            }
        }
        
        public static string Gen_BN72005mmor8mm {
            get {
                return ResourceManager.GetString("Gen_BN72005mmor8mm", resourceCulture);
            }
        }
        
        public static string Gen_BN72005mmor8mma {
            get {
                return ResourceManager.GetString("Gen_BN72005mmor8mma", resourceCulture);
            }
        }
        
        public static string Gen_BN86497InterfaceModule {
            get {
                return ResourceManager.GetString("Gen_BN86497InterfaceModule", resourceCulture);
            }
        }
        
        public static string Gen_BN86517InterfaceModule {
            get {
                return ResourceManager.GetString("Gen_BN86517InterfaceModule", resourceCulture);
            }
        }
        
        public static string Gen_BN92002Wire {
            get {
                return ResourceManager.GetString("Gen_BN92002Wire", resourceCulture);
            }
        }
        
        public static string Gen_BNVelomitor {
            get {
                return ResourceManager.GetString("Gen_BNVelomitor", resourceCulture);
            }
        }
        
        public static string Gen_BNVelomitorCT {
            get {
                return ResourceManager.GetString("Gen_BNVelomitorCT", resourceCulture);
            }
        }
        
        public static string Gen_Bode {
            get {
                return ResourceManager.GetString("Gen_Bode", resourceCulture);
            }
        }
        
        public static string Gen_BoostMode {
            get {
                return ResourceManager.GetString("Gen_BoostMode", resourceCulture);
            }
        }
        
        public static string Gen_BoreDiameterProperty {
            get {
                return ResourceManager.GetString("Gen_BoreDiameterProperty", resourceCulture);
            }
        }
        
        public static string Gen_BritishThermalUnit {
            get {
                return ResourceManager.GetString("Gen_BritishThermalUnit", resourceCulture);
            }
        }
        
        public static string Gen_BritishThermalUnitPerHour {
            get {
                return ResourceManager.GetString("Gen_BritishThermalUnitPerHour", resourceCulture);
            }
        }
        
        public static string Gen_btu {
            get {
                return ResourceManager.GetString("Gen_btu", resourceCulture);
            }
        }
        
        public static string Gen_btuhr {
            get {
                return ResourceManager.GetString("Gen_btuhr", resourceCulture);
            }
        }
        
        public static string Gen_C {
            get {
                return ResourceManager.GetString("Gen_C", resourceCulture);
            }
        }
        
        public static string Gen_Cage {
            get {
                return ResourceManager.GetString("Gen_Cage", resourceCulture);
            }
        }
        
        public static string Gen_CageAlert {
            get {
                return ResourceManager.GetString("Gen_CageAlert", resourceCulture);
            }
        }
        
        public static string Gen_CageAlertOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_CageAlertOverSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_CageAlertUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_CageAlertUnderSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_CageCurrentValue {
            get {
                return ResourceManager.GetString("Gen_CageCurrentValue", resourceCulture);
            }
        }
        
        public static string Gen_CageDanger {
            get {
                return ResourceManager.GetString("Gen_CageDanger", resourceCulture);
            }
        }
        
        public static string Gen_CageDangerOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_CageDangerOverSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_CageDangerUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_CageDangerUnderSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_CageDataValid {
            get {
                return ResourceManager.GetString("Gen_CageDataValid", resourceCulture);
            }
        }
        
        public static string Gen_CageScaledValue {
            get {
                return ResourceManager.GetString("Gen_CageScaledValue", resourceCulture);
            }
        }
        
        public static string Gen_cantdelete {
            get {
                return ResourceManager.GetString("Gen_cantdelete", resourceCulture);
            }
        }
        
        public static string Gen_cantdelete2 {
            get {
                return ResourceManager.GetString("Gen_cantdelete2", resourceCulture);
            }
        }
        
        public static string Gen_cantdelete3 {
            get {
                return ResourceManager.GetString("Gen_cantdelete3", resourceCulture);
            }
        }
        
        public static string Gen_Cascade {
            get {
                return ResourceManager.GetString("Gen_Cascade", resourceCulture);
            }
        }
        
        public static string Gen_CaseExp {
            get {
                return ResourceManager.GetString("Gen_CaseExp", resourceCulture);
            }
        }
        
        public static string Gen_CaseExpansion {
            get {
                return ResourceManager.GetString("Gen_CaseExpansion", resourceCulture);
            }
        }
        
        public static string Gen_CaseExpansion2ch {
            get {
                return ResourceManager.GetString("Gen_CaseExpansion2ch", resourceCulture);
            }
        }
        
        public static string Gen_CaseExpDualCh {
            get {
                return ResourceManager.GetString("Gen_CaseExpDualCh", resourceCulture);
            }
        }
        
        public static string Gen_cfm {
            get {
                return ResourceManager.GetString("Gen_cfm", resourceCulture);
            }
        }
        
        public static string Gen_ChangeScales {
            get {
                return ResourceManager.GetString("Gen_ChangeScales", resourceCulture);
            }
        }
        
        public static string Gen_ChangeSpectrumLines {
            get {
                return ResourceManager.GetString("Gen_ChangeSpectrumLines", resourceCulture);
            }
        }
        
        public static string Gen_ChangeThreshold {
            get {
                return ResourceManager.GetString("Gen_ChangeThreshold", resourceCulture);
            }
        }
        
        public static string Gen_ChangingAttributes {
            get {
                return ResourceManager.GetString("Gen_ChangingAttributes", resourceCulture);
            }
        }
        
        public static string Gen_ChannelAlert {
            get {
                return ResourceManager.GetString("Gen_ChannelAlert", resourceCulture);
            }
        }
        
        public static string Gen_ChannelBypass {
            get {
                return ResourceManager.GetString("Gen_ChannelBypass", resourceCulture);
            }
        }
        
        public static string Gen_ChannelDanger {
            get {
                return ResourceManager.GetString("Gen_ChannelDanger", resourceCulture);
            }
        }
        
        public static string Gen_ChannelDataValid {
            get {
                return ResourceManager.GetString("Gen_ChannelDataValid", resourceCulture);
            }
        }
        
        public static string Gen_ChannelFault {
            get {
                return ResourceManager.GetString("Gen_ChannelFault", resourceCulture);
            }
        }
        
        public static string Gen_ChannelNumber {
            get {
                return ResourceManager.GetString("Gen_ChannelNumber", resourceCulture);
            }
        }
        
        public static string Gen_ChannelRelay {
            get {
                return ResourceManager.GetString("Gen_ChannelRelay", resourceCulture);
            }
        }
        
        public static string Gen_ChannelStatus {
            get {
                return ResourceManager.GetString("Gen_ChannelStatus", resourceCulture);
            }
        }
        
        public static string Gen_ChannelTripMultiply {
            get {
                return ResourceManager.GetString("Gen_ChannelTripMultiply", resourceCulture);
            }
        }
        
        public static string Gen_ChannelType {
            get {
                return ResourceManager.GetString("Gen_ChannelType", resourceCulture);
            }
        }
        
        public static string Gen_Chocolate {
            get {
                return ResourceManager.GetString("Gen_Chocolate", resourceCulture);
            }
        }
        
        public static string Gen_ClearanceProperty {
            get {
                return ResourceManager.GetString("Gen_ClearanceProperty", resourceCulture);
            }
        }
        
        public static string Gen_ClearPins {
            get {
                return ResourceManager.GetString("Gen_ClearPins", resourceCulture);
            }
        }
        
        public static string Gen_Closed {
            get {
                return ResourceManager.GetString("Gen_Closed", resourceCulture);
            }
        }
        
        public static string Gen_cm3 {
            get {
                return ResourceManager.GetString("Gen_cm3", resourceCulture);
            }
        }
        
        public static string Gen_Compensate {
            get {
                return ResourceManager.GetString("Gen_Compensate", resourceCulture);
            }
        }
        
        public static string Gen_Compensation {
            get {
                return ResourceManager.GetString("Gen_Compensation", resourceCulture);
            }
        }
        
        public static string Gen_Composite {
            get {
                return ResourceManager.GetString("Gen_Composite", resourceCulture);
            }
        }
        
        public static string Gen_CompressionRatio {
            get {
                return ResourceManager.GetString("Gen_CompressionRatio", resourceCulture);
            }
        }
        
        public static string Gen_CompressorMap {
            get {
                return ResourceManager.GetString("Gen_CompressorMap", resourceCulture);
            }
        }
        
        public static string Gen_Configured {
            get {
                return ResourceManager.GetString("Gen_Configured", resourceCulture);
            }
        }
        
        public static string Gen_Configuring {
            get {
                return ResourceManager.GetString("Gen_Configuring", resourceCulture);
            }
        }
        
        public static string Gen_ConnectingRodLength {
            get {
                return ResourceManager.GetString("Gen_ConnectingRodLength", resourceCulture);
            }
        }
        
        public static string Gen_ConnectServer {
            get {
                return ResourceManager.GetString("Gen_ConnectServer", resourceCulture);
            }
        }
        
        public static string Gen_ConnectXC {
            get {
                return ResourceManager.GetString("Gen_ConnectXC", resourceCulture);
            }
        }
        
        public static string Gen_ConstantPressureValueProperty {
            get {
                return ResourceManager.GetString("Gen_ConstantPressureValueProperty", resourceCulture);
            }
        }
        
        public static string Gen_cpm {
            get {
                return ResourceManager.GetString("Gen_cpm", resourceCulture);
            }
        }
        
        public static string Gen_cpmmin {
            get {
                return ResourceManager.GetString("Gen_cpmmin", resourceCulture);
            }
        }
        
        public static string Gen_CrankChannelIdProperty {
            get {
                return ResourceManager.GetString("Gen_CrankChannelIdProperty", resourceCulture);
            }
        }
        
        public static string Gen_CrankChannelProperty {
            get {
                return ResourceManager.GetString("Gen_CrankChannelProperty", resourceCulture);
            }
        }
        
        public static string Gen_CrankIsentropicExponentProperty {
            get {
                return ResourceManager.GetString("Gen_CrankIsentropicExponentProperty", resourceCulture);
            }
        }
        
        public static string Gen_CrankRodDiameterProperty {
            get {
                return ResourceManager.GetString("Gen_CrankRodDiameterProperty", resourceCulture);
            }
        }
        
        public static string Gen_Created {
            get {
                return ResourceManager.GetString("Gen_Created", resourceCulture);
            }
        }
        
        public static string Gen_CrossheadAndPinWeight {
            get {
                return ResourceManager.GetString("Gen_CrossheadAndPinWeight", resourceCulture);
            }
        }
        
        public static string Gen_CubicCentimeter {
            get {
                return ResourceManager.GetString("Gen_CubicCentimeter", resourceCulture);
            }
        }
        
        public static string Gen_CubicFoot {
            get {
                return ResourceManager.GetString("Gen_CubicFoot", resourceCulture);
            }
        }
        
        public static string Gen_CubicFootPerMinute {
            get {
                return ResourceManager.GetString("Gen_CubicFootPerMinute", resourceCulture);
            }
        }
        
        public static string Gen_CubicMeter {
            get {
                return ResourceManager.GetString("Gen_CubicMeter", resourceCulture);
            }
        }
        
        public static string Gen_Cubicmetersperhour {
            get {
                return ResourceManager.GetString("Gen_Cubicmetersperhour", resourceCulture);
            }
        }
        
        public static string Gen_CurrentRackTime {
            get {
                return ResourceManager.GetString("Gen_CurrentRackTime", resourceCulture);
            }
        }
        
        public static string Gen_CurrentTime {
            get {
                return ResourceManager.GetString("Gen_CurrentTime", resourceCulture);
            }
        }
        
        public static string Gen_Cursor3D {
            get {
                return ResourceManager.GetString("Gen_Cursor3D", resourceCulture);
            }
        }
        
        public static string Gen_Cursors {
            get {
                return ResourceManager.GetString("Gen_Cursors", resourceCulture);
            }
        }
        
        public static string Gen_Custom3WireAccelerationSensor {
            get {
                return ResourceManager.GetString("Gen_Custom3WireAccelerationSensor", resourceCulture);
            }
        }
        
        public static string Gen_CustomAeroIEPEVelocitySensor {
            get {
                return ResourceManager.GetString("Gen_CustomAeroIEPEVelocitySensor", resourceCulture);
            }
        }
        
        public static string Gen_CustomAeroInterfaceModule {
            get {
                return ResourceManager.GetString("Gen_CustomAeroInterfaceModule", resourceCulture);
            }
        }
        
        public static string Gen_CustomAxialProbeDrivera {
            get {
                return ResourceManager.GetString("Gen_CustomAxialProbeDrivera", resourceCulture);
            }
        }
        
        public static string Gen_CustomCIDEProbeDriver {
            get {
                return ResourceManager.GetString("Gen_CustomCIDEProbeDriver", resourceCulture);
            }
        }
        
        public static string Gen_CustomDCLVDT {
            get {
                return ResourceManager.GetString("Gen_CustomDCLVDT", resourceCulture);
            }
        }
        
        public static string Gen_CustomDEProbeDriver {
            get {
                return ResourceManager.GetString("Gen_CustomDEProbeDriver", resourceCulture);
            }
        }
        
        public static string Gen_CustomDynamicPressureSensor {
            get {
                return ResourceManager.GetString("Gen_CustomDynamicPressureSensor", resourceCulture);
            }
        }
        
        public static string Gen_CustomHighTemp3WireAccelerometer {
            get {
                return ResourceManager.GetString("Gen_CustomHighTemp3WireAccelerometer", resourceCulture);
            }
        }
        
        public static string Gen_CustomHydroDisplacementSensor {
            get {
                return ResourceManager.GetString("Gen_CustomHydroDisplacementSensor", resourceCulture);
            }
        }
        
        public static string Gen_CustomHydroVelocitySensor {
            get {
                return ResourceManager.GetString("Gen_CustomHydroVelocitySensor", resourceCulture);
            }
        }
        
        public static string Gen_CustomIEPEAccelerationSensor {
            get {
                return ResourceManager.GetString("Gen_CustomIEPEAccelerationSensor", resourceCulture);
            }
        }
        
        public static string Gen_CustomIEPEVelocitySensor {
            get {
                return ResourceManager.GetString("Gen_CustomIEPEVelocitySensor", resourceCulture);
            }
        }
        
        public static string Gen_CustomLVDTTransmitter {
            get {
                return ResourceManager.GetString("Gen_CustomLVDTTransmitter", resourceCulture);
            }
        }
        
        public static string Gen_CustomMovingCoilVelocitySensor {
            get {
                return ResourceManager.GetString("Gen_CustomMovingCoilVelocitySensor", resourceCulture);
            }
        }
        
        public static string Gen_CustomProbeDriver {
            get {
                return ResourceManager.GetString("Gen_CustomProbeDriver", resourceCulture);
            }
        }
        
        public static string Gen_CyclePerMinute {
            get {
                return ResourceManager.GetString("Gen_CyclePerMinute", resourceCulture);
            }
        }
        
        public static string Gen_CyclePerMinutePerMinute {
            get {
                return ResourceManager.GetString("Gen_CyclePerMinutePerMinute", resourceCulture);
            }
        }
        
        public static string Gen_cycles {
            get {
                return ResourceManager.GetString("Gen_cycles", resourceCulture);
            }
        }
        
        public static string Gen_CyclesDescription {
            get {
                return ResourceManager.GetString("Gen_CyclesDescription", resourceCulture);
            }
        }
        
        public static string Gen_CylinderAlertProperty {
            get {
                return ResourceManager.GetString("Gen_CylinderAlertProperty", resourceCulture);
            }
        }
        
        public static string Gen_CylinderDangerProperty {
            get {
                return ResourceManager.GetString("Gen_CylinderDangerProperty", resourceCulture);
            }
        }
        
        public static string Gen_CylinderOrderProperty {
            get {
                return ResourceManager.GetString("Gen_CylinderOrderProperty", resourceCulture);
            }
        }
        
        public static string Gen_CylinderPinToPistonLengthProperty {
            get {
                return ResourceManager.GetString("Gen_CylinderPinToPistonLengthProperty", resourceCulture);
            }
        }
        
        public static string Gen_CylinderPinToTransducerLengthProperty {
            get {
                return ResourceManager.GetString("Gen_CylinderPinToTransducerLengthProperty", resourceCulture);
            }
        }
        
        public static string Gen_d {
            get {
                return ResourceManager.GetString("Gen_d", resourceCulture);
            }
        }
        
        public static string Gen_Danger {
            get {
                return ResourceManager.GetString("Gen_Danger", resourceCulture);
            }
        }
        
        public static string Gen_DangerMethod {
            get {
                return ResourceManager.GetString("Gen_DangerMethod", resourceCulture);
            }
        }
        
        public static string Gen_DangerOver {
            get {
                return ResourceManager.GetString("Gen_DangerOver", resourceCulture);
            }
        }
        
        public static string Gen_DangerUnder {
            get {
                return ResourceManager.GetString("Gen_DangerUnder", resourceCulture);
            }
        }
        
        public static string Gen_DarkBlue {
            get {
                return ResourceManager.GetString("Gen_DarkBlue", resourceCulture);
            }
        }
        
        public static string Gen_DarkBlueDarker25 {
            get {
                return ResourceManager.GetString("Gen_DarkBlueDarker25", resourceCulture);
            }
        }
        
        public static string Gen_DarkBlueDarker50 {
            get {
                return ResourceManager.GetString("Gen_DarkBlueDarker50", resourceCulture);
            }
        }
        
        public static string Gen_DarkBlueLighter40 {
            get {
                return ResourceManager.GetString("Gen_DarkBlueLighter40", resourceCulture);
            }
        }
        
        public static string Gen_DarkBlueLighter60 {
            get {
                return ResourceManager.GetString("Gen_DarkBlueLighter60", resourceCulture);
            }
        }
        
        public static string Gen_DarkBlueLighter80 {
            get {
                return ResourceManager.GetString("Gen_DarkBlueLighter80", resourceCulture);
            }
        }
        
        public static string Gen_DarkGoldenrod {
            get {
                return ResourceManager.GetString("Gen_DarkGoldenrod", resourceCulture);
            }
        }
        
        public static string Gen_DarkRed {
            get {
                return ResourceManager.GetString("Gen_DarkRed", resourceCulture);
            }
        }
        
        public static string Gen_Data {
            get {
                return ResourceManager.GetString("Gen_Data", resourceCulture);
            }
        }
        
        public static string Gen_DataRate {
            get {
                return ResourceManager.GetString("Gen_DataRate", resourceCulture);
            }
        }
        
        public static string Gen_DataSize {
            get {
                return ResourceManager.GetString("Gen_DataSize", resourceCulture);
            }
        }
        
        public static string Gen_DataStatus {
            get {
                return ResourceManager.GetString("Gen_DataStatus", resourceCulture);
            }
        }
        
        public static string Gen_Day {
            get {
                return ResourceManager.GetString("Gen_Day", resourceCulture);
            }
        }
        
        public static string Gen_dB {
            get {
                return ResourceManager.GetString("Gen_dB", resourceCulture);
            }
        }
        
        public static string Gen_dba {
            get {
                return ResourceManager.GetString("Gen_dba", resourceCulture);
            }
        }
        
        public static string Gen_Decibels {
            get {
                return ResourceManager.GetString("Gen_Decibels", resourceCulture);
            }
        }
        
        public static string Gen_Default {
            get {
                return ResourceManager.GetString("Gen_Default", resourceCulture);
            }
        }
        
        public static string Gen_DefaultDiscreteInputUnit {
            get {
                return ResourceManager.GetString("Gen_DefaultDiscreteInputUnit", resourceCulture);
            }
        }
        
        public static string Gen_DefaultScalesPane {
            get {
                return ResourceManager.GetString("Gen_DefaultScalesPane", resourceCulture);
            }
        }
        
        public static string Gen_DefaultUMM {
            get {
                return ResourceManager.GetString("Gen_DefaultUMM", resourceCulture);
            }
        }
        
        public static string Gen_DefaultUnits {
            get {
                return ResourceManager.GetString("Gen_DefaultUnits", resourceCulture);
            }
        }
        
        public static string Gen_DegreeCelsius {
            get {
                return ResourceManager.GetString("Gen_DegreeCelsius", resourceCulture);
            }
        }
        
        public static string Gen_DegreeFahrenheit {
            get {
                return ResourceManager.GetString("Gen_DegreeFahrenheit", resourceCulture);
            }
        }
        
        public static string Gen_DegreeKelvin {
            get {
                return ResourceManager.GetString("Gen_DegreeKelvin", resourceCulture);
            }
        }
        
        public static string Gen_degrees {
            get {
                return ResourceManager.GetString("Gen_degrees", resourceCulture);
            }
        }
        
        public static string Gen_DegreesDescription {
            get {
                return ResourceManager.GetString("Gen_DegreesDescription", resourceCulture);
            }
        }
        
        public static string Gen_Description {
            get {
                return ResourceManager.GetString("Gen_Description", resourceCulture);
            }
        }
        
        public static string Gen_DiffCaseExp {
            get {
                return ResourceManager.GetString("Gen_DiffCaseExp", resourceCulture);
            }
        }
        
        public static string Gen_Difference {
            get {
                return ResourceManager.GetString("Gen_Difference", resourceCulture);
            }
        }
        
        public static string Gen_DifferentialTempAlert {
            get {
                return ResourceManager.GetString("Gen_DifferentialTempAlert", resourceCulture);
            }
        }
        
        public static string Gen_DifferentialTempAlertOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_DifferentialTempAlertOverSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_DifferentialTempAlertUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_DifferentialTempAlertUnderSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_DifferentialTempCurrentValue {
            get {
                return ResourceManager.GetString("Gen_DifferentialTempCurrentValue", resourceCulture);
            }
        }
        
        public static string Gen_DifferentialTempDanger {
            get {
                return ResourceManager.GetString("Gen_DifferentialTempDanger", resourceCulture);
            }
        }
        
        public static string Gen_DifferentialTempDangerOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_DifferentialTempDangerOverSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_DifferentialTempDangerUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_DifferentialTempDangerUnderSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_DifferentialTempDataValid {
            get {
                return ResourceManager.GetString("Gen_DifferentialTempDataValid", resourceCulture);
            }
        }
        
        public static string Gen_DifferentialTempScaledValue {
            get {
                return ResourceManager.GetString("Gen_DifferentialTempScaledValue", resourceCulture);
            }
        }
        
        public static string Gen_DiffExpCompInput {
            get {
                return ResourceManager.GetString("Gen_DiffExpCompInput", resourceCulture);
            }
        }
        
        public static string Gen_DiffExpCompInputB {
            get {
                return ResourceManager.GetString("Gen_DiffExpCompInputB", resourceCulture);
            }
        }
        
        public static string Gen_DiffExpDualRamp {
            get {
                return ResourceManager.GetString("Gen_DiffExpDualRamp", resourceCulture);
            }
        }
        
        public static string Gen_DiffExpDualRampB {
            get {
                return ResourceManager.GetString("Gen_DiffExpDualRampB", resourceCulture);
            }
        }
        
        public static string Gen_DiffExpFlat {
            get {
                return ResourceManager.GetString("Gen_DiffExpFlat", resourceCulture);
            }
        }
        
        public static string Gen_DiffExpsingleprobe {
            get {
                return ResourceManager.GetString("Gen_DiffExpsingleprobe", resourceCulture);
            }
        }
        
        public static string Gen_DiffExpSingleRamp {
            get {
                return ResourceManager.GetString("Gen_DiffExpSingleRamp", resourceCulture);
            }
        }
        
        public static string Gen_DiffTemperature {
            get {
                return ResourceManager.GetString("Gen_DiffTemperature", resourceCulture);
            }
        }
        
        public static string Gen_DigitalState {
            get {
                return ResourceManager.GetString("Gen_DigitalState", resourceCulture);
            }
        }
        
        public static string Gen_Direct {
            get {
                return ResourceManager.GetString("Gen_Direct", resourceCulture);
            }
        }
        
        public static string Gen_DirectA {
            get {
                return ResourceManager.GetString("Gen_DirectA", resourceCulture);
            }
        }
        
        public static string Gen_DirectAlertOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_DirectAlertOverSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_DirectAlertUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_DirectAlertUnderSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_DirectB {
            get {
                return ResourceManager.GetString("Gen_DirectB", resourceCulture);
            }
        }
        
        public static string Gen_DirectCurrentValue {
            get {
                return ResourceManager.GetString("Gen_DirectCurrentValue", resourceCulture);
            }
        }
        
        public static string Gen_DirectDangerOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_DirectDangerOverSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_DirectDangerUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_DirectDangerUnderSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_Direction {
            get {
                return ResourceManager.GetString("Gen_Direction", resourceCulture);
            }
        }
        
        public static string Gen_DirectionOfRotation {
            get {
                return ResourceManager.GetString("Gen_DirectionOfRotation", resourceCulture);
            }
        }
        
        public static string Gen_DirectionOfRotationThrow {
            get {
                return ResourceManager.GetString("Gen_DirectionOfRotationThrow", resourceCulture);
            }
        }
        
        public static string Gen_DirectScaledValue {
            get {
                return ResourceManager.GetString("Gen_DirectScaledValue", resourceCulture);
            }
        }
        
        public static string Gen_DiscreteInput {
            get {
                return ResourceManager.GetString("Gen_DiscreteInput", resourceCulture);
            }
        }
        
        public static string Gen_Displacement {
            get {
                return ResourceManager.GetString("Gen_Displacement", resourceCulture);
            }
        }
        
        public static string Gen_DisplayName {
            get {
                return ResourceManager.GetString("Gen_DisplayName", resourceCulture);
            }
        }
        
        public static string Gen_DisplayPath {
            get {
                return ResourceManager.GetString("Gen_DisplayPath", resourceCulture);
            }
        }
        
        public static string Gen_DockPanes {
            get {
                return ResourceManager.GetString("Gen_DockPanes", resourceCulture);
            }
        }
        
        public static string Gen_Document {
            get {
                return ResourceManager.GetString("Gen_Document", resourceCulture);
            }
        }
        
        public static string Gen_DryContactRelay {
            get {
                return ResourceManager.GetString("Gen_DryContactRelay", resourceCulture);
            }
        }
        
        public static string Gen_Duration {
            get {
                return ResourceManager.GetString("Gen_Duration", resourceCulture);
            }
        }
        
        public static string Gen_DynamicCursor {
            get {
                return ResourceManager.GetString("Gen_DynamicCursor", resourceCulture);
            }
        }
        
        public static string Gen_DynamicPressure {
            get {
                return ResourceManager.GetString("Gen_DynamicPressure", resourceCulture);
            }
        }
        
        public static string Gen_DynamicPressureAsyncWaveform {
            get {
                return ResourceManager.GetString("Gen_DynamicPressureAsyncWaveform", resourceCulture);
            }
        }
        
        public static string Gen_DynamicPressureMeasurements {
            get {
                return ResourceManager.GetString("Gen_DynamicPressureMeasurements", resourceCulture);
            }
        }
        
        public static string Gen_DynamicPressureSyncWaveform {
            get {
                return ResourceManager.GetString("Gen_DynamicPressureSyncWaveform", resourceCulture);
            }
        }
        
        public static string Gen_Dytran2006V2 {
            get {
                return ResourceManager.GetString("Gen_Dytran2006V2", resourceCulture);
            }
        }
        
        public static string Gen_Eccentricity {
            get {
                return ResourceManager.GetString("Gen_Eccentricity", resourceCulture);
            }
        }
        
        public static string Gen_EccentricityAsyncWaveform {
            get {
                return ResourceManager.GetString("Gen_EccentricityAsyncWaveform", resourceCulture);
            }
        }
        
        public static string Gen_EccentricityPositionAlert {
            get {
                return ResourceManager.GetString("Gen_EccentricityPositionAlert", resourceCulture);
            }
        }
        
        public static string Gen_EccentricityPositionAlertOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_EccentricityPositionAlertOverSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_EccentricityPositionAlertUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_EccentricityPositionAlertUnderSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_EccentricityPositionCurrentValue {
            get {
                return ResourceManager.GetString("Gen_EccentricityPositionCurrentValue", resourceCulture);
            }
        }
        
        public static string Gen_EccentricityPositionDanger {
            get {
                return ResourceManager.GetString("Gen_EccentricityPositionDanger", resourceCulture);
            }
        }
        
        public static string Gen_EccentricityPositionDangerOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_EccentricityPositionDangerOverSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_EccentricityPositionDangerUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_EccentricityPositionDangerUnderSetpoint", resourceCulture);
            }
        }
        
        public static string Gen_EccentricityPositionDataValid {
            get {
                return ResourceManager.GetString("Gen_EccentricityPositionDataValid", resourceCulture);
            }
        }
        
        public static string Gen_EccentricityPositionScaledValue {
            get {
                return ResourceManager.GetString("Gen_EccentricityPositionScaledValue", resourceCulture);
            }
        }
        
        public static string Gen_EccentricitySyncWaveform {
            get {
                return ResourceManager.GetString("Gen_EccentricitySyncWaveform", resourceCulture);
            }
        }
        
        public static string Gen_EccPosition {
            get {
                return ResourceManager.GetString("Gen_EccPosition", resourceCulture);
            }
        }
        
        public static string Gen_eDAQ {
            get {
                return ResourceManager.GetString("Gen_eDAQ", resourceCulture);
            }
        }
        
        public static string Gen_EditChannelName {
            get {
                return ResourceManager.GetString("Gen_EditChannelName", resourceCulture);
            }
        }
        
        public static string Gen_Empty {
            get {
                return ResourceManager.GetString("Gen_Empty", resourceCulture);
            }
        }
        
        public static string Gen_EndTime {
            get {
                return ResourceManager.GetString("Gen_EndTime", resourceCulture);
            }
        }
        
        public static string Gen_EnvelopedAcceleration {
            get {
                return ResourceManager.GetString("Gen_EnvelopedAcceleration", resourceCulture);
            }
        }
        
        public static string Gen_EnvelopedAccelerationAsyncWaveform {
            get {
                return ResourceManager.GetString("Gen_EnvelopedAccelerationAsyncWaveform", resourceCulture);
            }
        }
        
        public static string Gen_EnvelopedAccelerationSyncWaveform {
            get {
                return ResourceManager.GetString("Gen_EnvelopedAccelerationSyncWaveform", resourceCulture);
            }
        }
        
        public static string Gen_Error {
            get {
                return ResourceManager.GetString("Gen_Error", resourceCulture);
            }
        }
        
        public static string Gen_EventDirection {
            get {
                return ResourceManager.GetString("Gen_EventDirection", resourceCulture);
            }
        }
        
        public static string Gen_events {
            get {
                return ResourceManager.GetString("Gen_events", resourceCulture);
            }
        }
    }
}
