namespace Setpoint.Core {
    public partial class Strings {
        
        public static string True {
            get {
                return ResourceManager.GetString("True", resourceCulture);
            }
        }
        
        public static string TwelveThousandEightHundred {
            get {
                return ResourceManager.GetString("TwelveThousandEightHundred", resourceCulture);
            }
        }
        
        public static string Twenty {
            get {
                return ResourceManager.GetString("Twenty", resourceCulture);
            }
        }
        
        public static string TwentyFive {
            get {
                return ResourceManager.GetString("TwentyFive", resourceCulture);
            }
        }
        
        public static string TwentyFiveThousand {
            get {
                return ResourceManager.GetString("TwentyFiveThousand", resourceCulture);
            }
        }
        
        public static string TwentyThousand {
            get {
                return ResourceManager.GetString("TwentyThousand", resourceCulture);
            }
        }
        
        public static string TwoFifty {
            get {
                return ResourceManager.GetString("TwoFifty", resourceCulture);
            }
        }
        
        public static string TwoFiftySix {
            get {
                return ResourceManager.GetString("TwoFiftySix", resourceCulture);
            }
        }
        
        public static string TwoHundred {
            get {
                return ResourceManager.GetString("TwoHundred", resourceCulture);
            }
        }
        
        public static string TwoYears {
            get {
                return ResourceManager.GetString("TwoYears", resourceCulture);
            }
        }
        
        public static string UnableToPing {
            get {
                return ResourceManager.GetString("UnableToPing", resourceCulture);
            }
        }
        
        public static string Under {
            get {
                return ResourceManager.GetString("Under", resourceCulture);
            }
        }
        
        public static string UnequalWaveformLength {
            get {
                return ResourceManager.GetString("UnequalWaveformLength", resourceCulture);
            }
        }
        
        public static string Unit {
            get {
                return ResourceManager.GetString("Unit", resourceCulture);
            }
        }
        
        public static string UnitClass {
            get {
                return ResourceManager.GetString("UnitClass", resourceCulture);
            }
        }
        
        public static string UnitGroup {
            get {
                return ResourceManager.GetString("UnitGroup", resourceCulture);
            }
        }
        
        public static string UnitnotconfiguredinAF {
            get {
                return ResourceManager.GetString("UnitnotconfiguredinAF", resourceCulture);
            }
        }
        
        public static string Units {
            get {
                return ResourceManager.GetString("Units", resourceCulture);
            }
        }
        
        public static string Unknown {
            get {
                return ResourceManager.GetString("Unknown", resourceCulture);
            }
        }
        
        public static string unknown_fileDescription {
            get {
                return ResourceManager.GetString("unknown_fileDescription", resourceCulture);
            }
        }
        
        public static string UnknownError {
            get {
                return ResourceManager.GetString("UnknownError", resourceCulture);
            }
        }
        
        public static string UnsavedChanges {
            get {
                return ResourceManager.GetString("UnsavedChanges", resourceCulture);
            }
        }
        
        public static string UpdateAFUOM {
            get {
                return ResourceManager.GetString("UpdateAFUOM", resourceCulture);
            }
        }
        
        public static string UpdateCMSFormat {
            get {
                return ResourceManager.GetString("UpdateCMSFormat", resourceCulture);
            }
        }
        
        public static string UserAccount {
            get {
                return ResourceManager.GetString("UserAccount", resourceCulture);
            }
        }
        
        public static string UserDefinedState {
            get {
                return ResourceManager.GetString("UserDefinedState", resourceCulture);
            }
        }
        
        public static string UserNameString {
            get {
                return ResourceManager.GetString("UserNameString", resourceCulture);
            }
        }
        
        public static string UserOff {
            get {
                return ResourceManager.GetString("UserOff", resourceCulture);
            }
        }
        
        public static string UseSpecifiedAccountString {
            get {
                return ResourceManager.GetString("UseSpecifiedAccountString", resourceCulture);
            }
        }
        
        public static string Valid {
            get {
                return ResourceManager.GetString("Valid", resourceCulture);
            }
        }
        
        public static string ValidateService {
            get {
                return ResourceManager.GetString("ValidateService", resourceCulture);
            }
        }
        
        public static string ValidationAFDatabaseAlreadyCreated {
            get {
                return ResourceManager.GetString("ValidationAFDatabaseAlreadyCreated", resourceCulture);
            }
        }
        
        public static string ValidationAFDatabaseCanCmsConfigureRecipScalars {
            get {
                return ResourceManager.GetString("ValidationAFDatabaseCanCmsConfigureRecipScalars", resourceCulture);
            }
        }
        
        public static string ValidationAFDatabaseCanCmsConfigureSpectralBands {
            get {
                return ResourceManager.GetString("ValidationAFDatabaseCanCmsConfigureSpectralBands", resourceCulture);
            }
        }
        
        public static string ValidationAFDatabaseHasExistingPIServers {
            get {
                return ResourceManager.GetString("ValidationAFDatabaseHasExistingPIServers", resourceCulture);
            }
        }
        
        public static string ValidationAFDatabasePermissionsValidated {
            get {
                return ResourceManager.GetString("ValidationAFDatabasePermissionsValidated", resourceCulture);
            }
        }
        
        public static string ValidationAFSDK {
            get {
                return ResourceManager.GetString("ValidationAFSDK", resourceCulture);
            }
        }
        
        public static string ValidationAFSDKReasonAFConnection {
            get {
                return ResourceManager.GetString("ValidationAFSDKReasonAFConnection", resourceCulture);
            }
        }
        
        public static string ValidationAFSDKReasonRecipScalarCalculation {
            get {
                return ResourceManager.GetString("ValidationAFSDKReasonRecipScalarCalculation", resourceCulture);
            }
        }
        
        public static string ValidationAFSDKReasonSpectralBandCalculation {
            get {
                return ResourceManager.GetString("ValidationAFSDKReasonSpectralBandCalculation", resourceCulture);
            }
        }
        
        public static string ValidationAFServerConnected {
            get {
                return ResourceManager.GetString("ValidationAFServerConnected", resourceCulture);
            }
        }
        
        public static string ValidationAFServerFound {
            get {
                return ResourceManager.GetString("ValidationAFServerFound", resourceCulture);
            }
        }
        
        public static string ValidationAFServerPermissionsValidated {
            get {
                return ResourceManager.GetString("ValidationAFServerPermissionsValidated", resourceCulture);
            }
        }
        
        public static string ValidationAFServerVersion {
            get {
                return ResourceManager.GetString("ValidationAFServerVersion", resourceCulture);
            }
        }
        
        public static string ValidationAFUOMDatabaseContainsAllSetpointUnits {
            get {
                return ResourceManager.GetString("ValidationAFUOMDatabaseContainsAllSetpointUnits", resourceCulture);
            }
        }
        
        public static string ValidationAFUOMDatabaseExists {
            get {
                return ResourceManager.GetString("ValidationAFUOMDatabaseExists", resourceCulture);
            }
        }
        
        public static string ValidationAFUOMDatabasePermissionsValidated {
            get {
                return ResourceManager.GetString("ValidationAFUOMDatabasePermissionsValidated", resourceCulture);
            }
        }
        
        public static string ValidationErrors {
            get {
                return ResourceManager.GetString("ValidationErrors", resourceCulture);
            }
        }
        
        public static string ValidationErrorsFound {
            get {
                return ResourceManager.GetString("ValidationErrorsFound", resourceCulture);
            }
        }
        
        public static string ValidationPIServerCanWriteToExistingTags {
            get {
                return ResourceManager.GetString("ValidationPIServerCanWriteToExistingTags", resourceCulture);
            }
        }
        
        public static string ValidationPIServerConnected {
            get {
                return ResourceManager.GetString("ValidationPIServerConnected", resourceCulture);
            }
        }
        
        public static string ValidationPIServerFound {
            get {
                return ResourceManager.GetString("ValidationPIServerFound", resourceCulture);
            }
        }
        
        public static string ValidationPIServerIsConfigurationReconciled {
            get {
                return ResourceManager.GetString("ValidationPIServerIsConfigurationReconciled", resourceCulture);
            }
        }
        
        public static string ValidationPIServerMeetsMinimumFeatureSet {
            get {
                return ResourceManager.GetString("ValidationPIServerMeetsMinimumFeatureSet", resourceCulture);
            }
        }
        
        public static string ValidationPIServerPermissions {
            get {
                return ResourceManager.GetString("ValidationPIServerPermissions", resourceCulture);
            }
        }
        
        public static string ValidationPIServerReadIdentitiesPermissions {
            get {
                return ResourceManager.GetString("ValidationPIServerReadIdentitiesPermissions", resourceCulture);
            }
        }
        
        public static string ValidationPIServerSupportsBackfilling {
            get {
                return ResourceManager.GetString("ValidationPIServerSupportsBackfilling", resourceCulture);
            }
        }
        
        public static string ValidationPIServerVersion {
            get {
                return ResourceManager.GetString("ValidationPIServerVersion", resourceCulture);
            }
        }
        
        public static string ValidationRackConfigDeviceTypeNameDataDiode {
            get {
                return ResourceManager.GetString("ValidationRackConfigDeviceTypeNameDataDiode", resourceCulture);
            }
        }
        
        public static string ValidationRackConfigDeviceTypeNameSetpointConnector {
            get {
                return ResourceManager.GetString("ValidationRackConfigDeviceTypeNameSetpointConnector", resourceCulture);
            }
        }
        
        public static string ValidationRackConfigDeviceTypeNameSetpointConnectorInstruction {
            get {
                return ResourceManager.GetString("ValidationRackConfigDeviceTypeNameSetpointConnectorInstruction", resourceCulture);
            }
        }
        
        public static string ValidationRackConfigDeviceTypeNameVc8000 {
            get {
                return ResourceManager.GetString("ValidationRackConfigDeviceTypeNameVc8000", resourceCulture);
            }
        }
        
        public static string ValidationRackConnected {
            get {
                return ResourceManager.GetString("ValidationRackConnected", resourceCulture);
            }
        }
        
        public static string ValidationRackConnectedWithNewInterface {
            get {
                return ResourceManager.GetString("ValidationRackConnectedWithNewInterface", resourceCulture);
            }
        }
        
        public static string ValidationRackDuplicateNameAf {
            get {
                return ResourceManager.GetString("ValidationRackDuplicateNameAf", resourceCulture);
            }
        }
        
        public static string ValidationRackDuplicateNameXc {
            get {
                return ResourceManager.GetString("ValidationRackDuplicateNameXc", resourceCulture);
            }
        }
        
        public static string ValidationRackXcDatabaseSet {
            get {
                return ResourceManager.GetString("ValidationRackXcDatabaseSet", resourceCulture);
            }
        }
        
        public static string ValidationService {
            get {
                return ResourceManager.GetString("ValidationService", resourceCulture);
            }
        }
        
        public static string ValidationStarting {
            get {
                return ResourceManager.GetString("ValidationStarting", resourceCulture);
            }
        }
        
        public static string ValidationTitle {
            get {
                return ResourceManager.GetString("ValidationTitle", resourceCulture);
            }
        }
        
        public static string ValidationXCDirectoryExists {
            get {
                return ResourceManager.GetString("ValidationXCDirectoryExists", resourceCulture);
            }
        }
        
        public static string ValidationXCSharingActivated {
            get {
                return ResourceManager.GetString("ValidationXCSharingActivated", resourceCulture);
            }
        }
        
        public static string ValidationXCSharingRemoteGroupCount {
            get {
                return ResourceManager.GetString("ValidationXCSharingRemoteGroupCount", resourceCulture);
            }
        }
        
        public static string ValidationXCSharingRemoteGroupFound {
            get {
                return ResourceManager.GetString("ValidationXCSharingRemoteGroupFound", resourceCulture);
            }
        }
        
        public static string Values {
            get {
                return ResourceManager.GetString("Values", resourceCulture);
            }
        }
        
        public static string VC8000PISystemOptions {
            get {
                return ResourceManager.GetString("VC8000PISystemOptions", resourceCulture);
            }
        }
        
        public static string Vector {
            get {
                return ResourceManager.GetString("Vector", resourceCulture);
            }
        }
        
        public static string VectorReportFormat {
            get {
                return ResourceManager.GetString("VectorReportFormat", resourceCulture);
            }
        }
        
        public static string Velocity {
            get {
                return ResourceManager.GetString("Velocity", resourceCulture);
            }
        }
        
        public static string VerticalCenterV {
            get {
                return ResourceManager.GetString("VerticalCenterV", resourceCulture);
            }
        }
        
        public static string VerticalLabel {
            get {
                return ResourceManager.GetString("VerticalLabel", resourceCulture);
            }
        }
        
        public static string View {
            get {
                return ResourceManager.GetString("View", resourceCulture);
            }
        }
        
        public static string View2D {
            get {
                return ResourceManager.GetString("View2D", resourceCulture);
            }
        }
        
        public static string View3DSE {
            get {
                return ResourceManager.GetString("View3DSE", resourceCulture);
            }
        }
        
        public static string View3DSSW {
            get {
                return ResourceManager.GetString("View3DSSW", resourceCulture);
            }
        }
        
        public static string View3DSW {
            get {
                return ResourceManager.GetString("View3DSW", resourceCulture);
            }
        }
        
        public static string Voltage {
            get {
                return ResourceManager.GetString("Voltage", resourceCulture);
            }
        }
        
        public static string WarningAdvisoryLabel {
            get {
                return ResourceManager.GetString("WarningAdvisoryLabel", resourceCulture);
            }
        }
        
        public static string Waterfall {
            get {
                return ResourceManager.GetString("Waterfall", resourceCulture);
            }
        }
        
        public static string WaterfallDisplay {
            get {
                return ResourceManager.GetString("WaterfallDisplay", resourceCulture);
            }
        }
        
        public static string Waveform {
            get {
                return ResourceManager.GetString("Waveform", resourceCulture);
            }
        }
        
        public static string WaveformCalculation {
            get {
                return ResourceManager.GetString("WaveformCalculation", resourceCulture);
            }
        }
        
        public static string WaveformData {
            get {
                return ResourceManager.GetString("WaveformData", resourceCulture);
            }
        }
        
        public static string WaveformMeasurement {
            get {
                return ResourceManager.GetString("WaveformMeasurement", resourceCulture);
            }
        }
        
        public static string WaveformPlots {
            get {
                return ResourceManager.GetString("WaveformPlots", resourceCulture);
            }
        }
        
        public static string WaveformPreference {
            get {
                return ResourceManager.GetString("WaveformPreference", resourceCulture);
            }
        }
        
        public static string Waveforms {
            get {
                return ResourceManager.GetString("Waveforms", resourceCulture);
            }
        }
        
        public static string WaveformShort {
            get {
                return ResourceManager.GetString("WaveformShort", resourceCulture);
            }
        }
        
        public static string WaveformTicks {
            get {
                return ResourceManager.GetString("WaveformTicks", resourceCulture);
            }
        }
        
        public static string WeekDuration {
            get {
                return ResourceManager.GetString("WeekDuration", resourceCulture);
            }
        }
        
        public static string WeekPlotLabel {
            get {
                return ResourceManager.GetString("WeekPlotLabel", resourceCulture);
            }
        }
        
        public static string WritePiDataOnly {
            get {
                return ResourceManager.GetString("WritePiDataOnly", resourceCulture);
            }
        }
        
        public static string WritePiDataOnlyTooltip {
            get {
                return ResourceManager.GetString("WritePiDataOnlyTooltip", resourceCulture);
            }
        }
        
        public static string XBeforeY {
            get {
                return ResourceManager.GetString("XBeforeY", resourceCulture);
            }
        }
        
        public static string XC {
            get {
                return ResourceManager.GetString("XC", resourceCulture);
            }
        }
        
        public static string XCCollecting {
            get {
                return ResourceManager.GetString("XCCollecting", resourceCulture);
            }
        }
        
        public static string XcConnection {
            get {
                return ResourceManager.GetString("XcConnection", resourceCulture);
            }
        }
        
        public static string XCDatabaseNameHeader {
            get {
                return ResourceManager.GetString("XCDatabaseNameHeader", resourceCulture);
            }
        }
        
        public static string XCDatabaseNameHint {
            get {
                return ResourceManager.GetString("XCDatabaseNameHint", resourceCulture);
            }
        }
        
        public static string XcDbConnectionTooltip {
            get {
                return ResourceManager.GetString("XcDbConnectionTooltip", resourceCulture);
            }
        }
        
        public static string XCoordinate {
            get {
                return ResourceManager.GetString("XCoordinate", resourceCulture);
            }
        }
        
        public static string XCSettings {
            get {
                return ResourceManager.GetString("XCSettings", resourceCulture);
            }
        }
        
        public static string XCSharing {
            get {
                return ResourceManager.GetString("XCSharing", resourceCulture);
            }
        }
        
        public static string XY {
            get {
                return ResourceManager.GetString("XY", resourceCulture);
            }
        }
        
        public static string XYPlot {
            get {
                return ResourceManager.GetString("XYPlot", resourceCulture);
            }
        }
        
        public static string XYRodPositionPlot {
            get {
                return ResourceManager.GetString("XYRodPositionPlot", resourceCulture);
            }
        }
        
        public static string YBeforeX {
            get {
                return ResourceManager.GetString("YBeforeX", resourceCulture);
            }
        }
        
        public static string YCoordinate {
            get {
                return ResourceManager.GetString("YCoordinate", resourceCulture);
            }
        }
        
        public static string YearDuration {
            get {
                return ResourceManager.GetString("YearDuration", resourceCulture);
            }
        }
        
        public static string ZeroNodeVoltageReadError {
            get {
                return ResourceManager.GetString("ZeroNodeVoltageReadError", resourceCulture);
            }
        }
        
        public static string zh {
            get {
                return ResourceManager.GetString("zh", resourceCulture);
            }
        }
        
        public static string Zoom {
            get {
                return ResourceManager.GetString("Zoom", resourceCulture);
            }
        }
        
        public static string ZoomIn {
            get {
                return ResourceManager.GetString("ZoomIn", resourceCulture);
            }
        }
        
        public static string ZoomInTimeline {
            get {
                return ResourceManager.GetString("ZoomInTimeline", resourceCulture);
            }
        }
        
        public static string ZoomOut {
            get {
                return ResourceManager.GetString("ZoomOut", resourceCulture);
            }
        }
        
        public static string ZoomOutTimeline {
            get {
                return ResourceManager.GetString("ZoomOutTimeline", resourceCulture);
            }
        }
        
        public static string ZoomTrend {
            get {
                return ResourceManager.GetString("ZoomTrend", resourceCulture);
            }
        }
    }
}
