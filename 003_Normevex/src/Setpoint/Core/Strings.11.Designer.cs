namespace Setpoint.Core {
    using System;
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class Strings {

        public static string PhaseTriggerLost_Description {
            get {
                return ResourceManager.GetString("PhaseTriggerLost_Description", resourceCulture);
            }
        }
        
        public static string PhaseTriggerOverSpeedError {
            get {
                return ResourceManager.GetString("PhaseTriggerOverSpeedError", resourceCulture);
            }
        }
        
        public static string PhaseTriggerOverSpeedError_Description {
            get {
                return ResourceManager.GetString("PhaseTriggerOverSpeedError_Description", resourceCulture);
            }
        }
        
        public static string PhaseTriggerUnderSpeedError {
            get {
                return ResourceManager.GetString("PhaseTriggerUnderSpeedError", resourceCulture);
            }
        }
        
        public static string PhaseTriggerUnderSpeedError_Description {
            get {
                return ResourceManager.GetString("PhaseTriggerUnderSpeedError_Description", resourceCulture);
            }
        }
        
        public static string PI {
            get {
                return ResourceManager.GetString("PI", resourceCulture);
            }
        }
        
        public static string PIAdapterAppTitle {
            get {
                return ResourceManager.GetString("PIAdapterAppTitle", resourceCulture);
            }
        }
        
        public static string PIAFDatabase {
            get {
                return ResourceManager.GetString("PIAFDatabase", resourceCulture);
            }
        }
        
        public static string PIAFDatabaseNoDbVersion {
            get {
                return ResourceManager.GetString("PIAFDatabaseNoDbVersion", resourceCulture);
            }
        }
        
        public static string PIAFDatabaseToolTip {
            get {
                return ResourceManager.GetString("PIAFDatabaseToolTip", resourceCulture);
            }
        }
        
        public static string PIAFServer {
            get {
                return ResourceManager.GetString("PIAFServer", resourceCulture);
            }
        }
        
        public static string PIBackfillingWarning {
            get {
                return ResourceManager.GetString("PIBackfillingWarning", resourceCulture);
            }
        }
        
        public static string PICollection {
            get {
                return ResourceManager.GetString("PICollection", resourceCulture);
            }
        }
        
        public static string PiConnection {
            get {
                return ResourceManager.GetString("PiConnection", resourceCulture);
            }
        }
        
        public static string PiConnectionError {
            get {
                return ResourceManager.GetString("PiConnectionError", resourceCulture);
            }
        }
        
        public static string PIDataServer {
            get {
                return ResourceManager.GetString("PIDataServer", resourceCulture);
            }
        }
        
        public static string PiDataSummary {
            get {
                return ResourceManager.GetString("PiDataSummary", resourceCulture);
            }
        }
        
        public static string PiDataTag {
            get {
                return ResourceManager.GetString("PiDataTag", resourceCulture);
            }
        }
        
        public static string PiDbConnectionTooltip {
            get {
                return ResourceManager.GetString("PiDbConnectionTooltip", resourceCulture);
            }
        }
        
        public static string PinPlot {
            get {
                return ResourceManager.GetString("PinPlot", resourceCulture);
            }
        }
        
        public static string PiServerNameDescription {
            get {
                return ResourceManager.GetString("PiServerNameDescription", resourceCulture);
            }
        }
        
        public static string PIServerNotSupportDeleteRange {
            get {
                return ResourceManager.GetString("PIServerNotSupportDeleteRange", resourceCulture);
            }
        }
        
        public static string PIServerString {
            get {
                return ResourceManager.GetString("PIServerString", resourceCulture);
            }
        }
        
        public static string PISystem {
            get {
                return ResourceManager.GetString("PISystem", resourceCulture);
            }
        }
        
        public static string PISystemOptions {
            get {
                return ResourceManager.GetString("PISystemOptions", resourceCulture);
            }
        }
        
        public static string PITagAppenderInstrumentStatus {
            get {
                return ResourceManager.GetString("PITagAppenderInstrumentStatus", resourceCulture);
            }
        }
        
        public static string PITagAppenderInterestingness {
            get {
                return ResourceManager.GetString("PITagAppenderInterestingness", resourceCulture);
            }
        }
        
        public static string PITagAppenderQuality {
            get {
                return ResourceManager.GetString("PITagAppenderQuality", resourceCulture);
            }
        }
        
        public static string PITagAppenderStatus {
            get {
                return ResourceManager.GetString("PITagAppenderStatus", resourceCulture);
            }
        }
        
        public static string PITagSubstitutionHeader_AlternateExceptionDeviation {
            get {
                return ResourceManager.GetString("PITagSubstitutionHeader_AlternateExceptionDeviation", resourceCulture);
            }
        }
        
        public static string PITagSubstitutionHeader_ChannelPath {
            get {
                return ResourceManager.GetString("PITagSubstitutionHeader_ChannelPath", resourceCulture);
            }
        }
        
        public static string PITagSubstitutionHeader_ChannelType {
            get {
                return ResourceManager.GetString("PITagSubstitutionHeader_ChannelType", resourceCulture);
            }
        }
        
        public static string PITagSubstitutionHeader_CompressionDeviation {
            get {
                return ResourceManager.GetString("PITagSubstitutionHeader_CompressionDeviation", resourceCulture);
            }
        }
        
        public static string PITagSubstitutionHeader_CompressionMaximum {
            get {
                return ResourceManager.GetString("PITagSubstitutionHeader_CompressionMaximum", resourceCulture);
            }
        }
        
        public static string PITagSubstitutionHeader_CustomizedTag {
            get {
                return ResourceManager.GetString("PITagSubstitutionHeader_CustomizedTag", resourceCulture);
            }
        }
        
        public static string PITagSubstitutionHeader_DataSecurity {
            get {
                return ResourceManager.GetString("PITagSubstitutionHeader_DataSecurity", resourceCulture);
            }
        }
        
        public static string PITagSubstitutionHeader_Description {
            get {
                return ResourceManager.GetString("PITagSubstitutionHeader_Description", resourceCulture);
            }
        }
        
        public static string PITagSubstitutionHeader_EngineeringUnits {
            get {
                return ResourceManager.GetString("PITagSubstitutionHeader_EngineeringUnits", resourceCulture);
            }
        }
        
        public static string PITagSubstitutionHeader_ExceptionDeviation {
            get {
                return ResourceManager.GetString("PITagSubstitutionHeader_ExceptionDeviation", resourceCulture);
            }
        }
        
        public static string PITagSubstitutionHeader_ExceptionMaximum {
            get {
                return ResourceManager.GetString("PITagSubstitutionHeader_ExceptionMaximum", resourceCulture);
            }
        }
        
        public static string PITagSubstitutionHeader_ExceptionMinimum {
            get {
                return ResourceManager.GetString("PITagSubstitutionHeader_ExceptionMinimum", resourceCulture);
            }
        }
        
        public static string PITagSubstitutionHeader_FullScaleMaximum {
            get {
                return ResourceManager.GetString("PITagSubstitutionHeader_FullScaleMaximum", resourceCulture);
            }
        }
        
        public static string PITagSubstitutionHeader_FullScaleMinimum {
            get {
                return ResourceManager.GetString("PITagSubstitutionHeader_FullScaleMinimum", resourceCulture);
            }
        }
        
        public static string PITagSubstitutionHeader_GeneratedTag {
            get {
                return ResourceManager.GetString("PITagSubstitutionHeader_GeneratedTag", resourceCulture);
            }
        }
        
        public static string PITagSubstitutionHeader_IsArchiving {
            get {
                return ResourceManager.GetString("PITagSubstitutionHeader_IsArchiving", resourceCulture);
            }
        }
        
        public static string PITagSubstitutionHeader_IsCompressing {
            get {
                return ResourceManager.GetString("PITagSubstitutionHeader_IsCompressing", resourceCulture);
            }
        }
        
        public static string PITagSubstitutionHeader_IsStep {
            get {
                return ResourceManager.GetString("PITagSubstitutionHeader_IsStep", resourceCulture);
            }
        }
        
        public static string PITagSubstitutionHeader_PointSecurity {
            get {
                return ResourceManager.GetString("PITagSubstitutionHeader_PointSecurity", resourceCulture);
            }
        }
        
        public static string PITagSubstitutionHeader_PointSource {
            get {
                return ResourceManager.GetString("PITagSubstitutionHeader_PointSource", resourceCulture);
            }
        }
        
        public static string PITagSubstitutionHeader_RunningAverageSeconds {
            get {
                return ResourceManager.GetString("PITagSubstitutionHeader_RunningAverageSeconds", resourceCulture);
            }
        }
        
        public static string PITagSubstitutionHeader_Span {
            get {
                return ResourceManager.GetString("PITagSubstitutionHeader_Span", resourceCulture);
            }
        }
        
        public static string PITagSubstitutionHeader_Zero {
            get {
                return ResourceManager.GetString("PITagSubstitutionHeader_Zero", resourceCulture);
            }
        }
        
        public static string Playback {
            get {
                return ResourceManager.GetString("Playback", resourceCulture);
            }
        }
        
        public static string Plot {
            get {
                return ResourceManager.GetString("Plot", resourceCulture);
            }
        }
        
        public static string PlotHeader {
            get {
                return ResourceManager.GetString("PlotHeader", resourceCulture);
            }
        }
        
        public static string PlotOptions {
            get {
                return ResourceManager.GetString("PlotOptions", resourceCulture);
            }
        }
        
        public static string PlotPages {
            get {
                return ResourceManager.GetString("PlotPages", resourceCulture);
            }
        }
        
        public static string Plots {
            get {
                return ResourceManager.GetString("Plots", resourceCulture);
            }
        }
        
        public static string PlotScales {
            get {
                return ResourceManager.GetString("PlotScales", resourceCulture);
            }
        }
        
        public static string PlotScaling {
            get {
                return ResourceManager.GetString("PlotScaling", resourceCulture);
            }
        }
        
        public static string PlotSettings {
            get {
                return ResourceManager.GetString("PlotSettings", resourceCulture);
            }
        }
        
        public static string PlotSettingsDialogMaximumLabel {
            get {
                return ResourceManager.GetString("PlotSettingsDialogMaximumLabel", resourceCulture);
            }
        }
        
        public static string PlotSettingsDialogRadiusLabel {
            get {
                return ResourceManager.GetString("PlotSettingsDialogRadiusLabel", resourceCulture);
            }
        }
        
        public static string PlotSettingsDialogRangeLabel {
            get {
                return ResourceManager.GetString("PlotSettingsDialogRangeLabel", resourceCulture);
            }
        }
        
        public static string PlotsPerPage {
            get {
                return ResourceManager.GetString("PlotsPerPage", resourceCulture);
            }
        }
        
        public static string PointList {
            get {
                return ResourceManager.GetString("PointList", resourceCulture);
            }
        }
        
        public static string PointOrder {
            get {
                return ResourceManager.GetString("PointOrder", resourceCulture);
            }
        }
        
        public static string Points {
            get {
                return ResourceManager.GetString("Points", resourceCulture);
            }
        }
        
        public static string Polar {
            get {
                return ResourceManager.GetString("Polar", resourceCulture);
            }
        }
        
        public static string PolarDisplay {
            get {
                return ResourceManager.GetString("PolarDisplay", resourceCulture);
            }
        }
        
        public static string PoleCountDecreasing {
            get {
                return ResourceManager.GetString("PoleCountDecreasing", resourceCulture);
            }
        }
        
        public static string PoleCountIncreasing {
            get {
                return ResourceManager.GetString("PoleCountIncreasing", resourceCulture);
            }
        }
        
        public static string Port {
            get {
                return ResourceManager.GetString("Port", resourceCulture);
            }
        }
        
        public static string Position {
            get {
                return ResourceManager.GetString("Position", resourceCulture);
            }
        }
        
        public static string PostiveOrienationInputRequired {
            get {
                return ResourceManager.GetString("PostiveOrienationInputRequired", resourceCulture);
            }
        }
        
        public static string Power1Lost {
            get {
                return ResourceManager.GetString("Power1Lost", resourceCulture);
            }
        }
        
        public static string Power1Lost_Description {
            get {
                return ResourceManager.GetString("Power1Lost_Description", resourceCulture);
            }
        }
        
        public static string Power2Lost {
            get {
                return ResourceManager.GetString("Power2Lost", resourceCulture);
            }
        }
        
        public static string Power2Lost_Description {
            get {
                return ResourceManager.GetString("Power2Lost_Description", resourceCulture);
            }
        }
        
        public static string Preceeding {
            get {
                return ResourceManager.GetString("Preceeding", resourceCulture);
            }
        }
        
        public static string Preferences {
            get {
                return ResourceManager.GetString("Preferences", resourceCulture);
            }
        }
        
        public static string PreferencesFileFormat {
            get {
                return ResourceManager.GetString("PreferencesFileFormat", resourceCulture);
            }
        }
        
        public static string PressEscapeToExit {
            get {
                return ResourceManager.GetString("PressEscapeToExit", resourceCulture);
            }
        }
        
        public static string PressureTitle {
            get {
                return ResourceManager.GetString("PressureTitle", resourceCulture);
            }
        }
        
        public static string PreviousPage {
            get {
                return ResourceManager.GetString("PreviousPage", resourceCulture);
            }
        }
        
        public static string Primary_Secondary_Selection {
            get {
                return ResourceManager.GetString("Primary_Secondary_Selection", resourceCulture);
            }
        }
        
        public static string PrimaryHeader {
            get {
                return ResourceManager.GetString("PrimaryHeader", resourceCulture);
            }
        }
        
        public static string PSI {
            get {
                return ResourceManager.GetString("PSI", resourceCulture);
            }
        }
        
        public static string PublishAdapterSettings {
            get {
                return ResourceManager.GetString("PublishAdapterSettings", resourceCulture);
            }
        }
        
        public static string PublishAllPlots {
            get {
                return ResourceManager.GetString("PublishAllPlots", resourceCulture);
            }
        }
        
        public static string PublishCMSData {
            get {
                return ResourceManager.GetString("PublishCMSData", resourceCulture);
            }
        }
        
        public static string PublishCMSDatabase {
            get {
                return ResourceManager.GetString("PublishCMSDatabase", resourceCulture);
            }
        }
        
        public static string PublishCSVData {
            get {
                return ResourceManager.GetString("PublishCSVData", resourceCulture);
            }
        }
        
        public static string PublishReport {
            get {
                return ResourceManager.GetString("PublishReport", resourceCulture);
            }
        }
        
        public static string PvcmsNotSupported {
            get {
                return ResourceManager.GetString("PvcmsNotSupported", resourceCulture);
            }
        }
        
        public static string Q2_RED {
            get {
                return ResourceManager.GetString("Q2_RED", resourceCulture);
            }
        }
        
        public static string QuickLinks {
            get {
                return ResourceManager.GetString("QuickLinks", resourceCulture);
            }
        }
        
        public static string QuickViews {
            get {
                return ResourceManager.GetString("QuickViews", resourceCulture);
            }
        }
        
        public static string QuickViewTitle {
            get {
                return ResourceManager.GetString("QuickViewTitle", resourceCulture);
            }
        }
        
        public static string QuickViewTooltip {
            get {
                return ResourceManager.GetString("QuickViewTooltip", resourceCulture);
            }
        }
        
        public static string Rack {
            get {
                return ResourceManager.GetString("Rack", resourceCulture);
            }
        }
        
        public static string RackAliasDescription {
            get {
                return ResourceManager.GetString("RackAliasDescription", resourceCulture);
            }
        }
        
        public static string RackDisplayOrder {
            get {
                return ResourceManager.GetString("RackDisplayOrder", resourceCulture);
            }
        }
        
        public static string RackErrorStatus_CannotConnect {
            get {
                return ResourceManager.GetString("RackErrorStatus_CannotConnect", resourceCulture);
            }
        }
        
        public static string RackErrorStatus_CannotConnectToPIServer {
            get {
                return ResourceManager.GetString("RackErrorStatus_CannotConnectToPIServer", resourceCulture);
            }
        }
        
        public static string RackErrorStatus_CannotCreatePointsOnPIServer {
            get {
                return ResourceManager.GetString("RackErrorStatus_CannotCreatePointsOnPIServer", resourceCulture);
            }
        }
        
        public static string RackErrorStatus_CannotFindPIServer {
            get {
                return ResourceManager.GetString("RackErrorStatus_CannotFindPIServer", resourceCulture);
            }
        }
        
        public static string RackErrorStatus_CollectorsNotConfigured {
            get {
                return ResourceManager.GetString("RackErrorStatus_CollectorsNotConfigured", resourceCulture);
            }
        }
        
        public static string RackErrorStatus_CorruptData {
            get {
                return ResourceManager.GetString("RackErrorStatus_CorruptData", resourceCulture);
            }
        }
        
        public static string RackErrorStatus_CorruptFastTrendData {
            get {
                return ResourceManager.GetString("RackErrorStatus_CorruptFastTrendData", resourceCulture);
            }
        }
        
        public static string RackErrorStatus_DACNotEnabled {
            get {
                return ResourceManager.GetString("RackErrorStatus_DACNotEnabled", resourceCulture);
            }
        }
        
        public static string RackErrorStatus_DuplicateRackName {
            get {
                return ResourceManager.GetString("RackErrorStatus_DuplicateRackName", resourceCulture);
            }
        }
        
        public static string RackErrorStatus_FailToBuildAF {
            get {
                return ResourceManager.GetString("RackErrorStatus_FailToBuildAF", resourceCulture);
            }
        }
        
        public static string RackErrorStatus_FailToCommunicate {
            get {
                return ResourceManager.GetString("RackErrorStatus_FailToCommunicate", resourceCulture);
            }
        }
        
        public static string RackErrorStatus_FailToConnectPISystem {
            get {
                return ResourceManager.GetString("RackErrorStatus_FailToConnectPISystem", resourceCulture);
            }
        }
        
        public static string RackErrorStatus_FailToFindAF {
            get {
                return ResourceManager.GetString("RackErrorStatus_FailToFindAF", resourceCulture);
            }
        }
        
        public static string RackErrorStatus_FailToGetConfiguration {
            get {
                return ResourceManager.GetString("RackErrorStatus_FailToGetConfiguration", resourceCulture);
            }
        }
        
        public static string RackErrorStatus_FailToProcessData {
            get {
                return ResourceManager.GetString("RackErrorStatus_FailToProcessData", resourceCulture);
            }
        }
        
        public static string RackErrorStatus_FailToWritePITags {
            get {
                return ResourceManager.GetString("RackErrorStatus_FailToWritePITags", resourceCulture);
            }
        }
        
        public static string RackErrorStatus_FailToWriteToPI {
            get {
                return ResourceManager.GetString("RackErrorStatus_FailToWriteToPI", resourceCulture);
            }
        }
        
        public static string RackErrorStatus_InsufficientPrivileges {
            get {
                return ResourceManager.GetString("RackErrorStatus_InsufficientPrivileges", resourceCulture);
            }
        }
        
        public static string RackErrorStatus_InvalidConfigurationNothingToCollect {
            get {
                return ResourceManager.GetString("RackErrorStatus_InvalidConfigurationNothingToCollect", resourceCulture);
            }
        }
        
        public static string RackErrorStatus_InvalidRackConfiguration {
            get {
                return ResourceManager.GetString("RackErrorStatus_InvalidRackConfiguration", resourceCulture);
            }
        }
        
        public static string RackErrorStatus_MissingBaseUOM {
            get {
                return ResourceManager.GetString("RackErrorStatus_MissingBaseUOM", resourceCulture);
            }
        }
        
        public static string RackErrorStatus_MissingRackName {
            get {
                return ResourceManager.GetString("RackErrorStatus_MissingRackName", resourceCulture);
            }
        }
        
        public static string RackErrorStatus_MissingSAMModule {
            get {
                return ResourceManager.GetString("RackErrorStatus_MissingSAMModule", resourceCulture);
            }
        }
        
        public static string RackErrorStatus_MissingXCDatabaseName {
            get {
                return ResourceManager.GetString("RackErrorStatus_MissingXCDatabaseName", resourceCulture);
            }
        }
        
        public static string RackErrorStatus_ObsoleteData {
            get {
                return ResourceManager.GetString("RackErrorStatus_ObsoleteData", resourceCulture);
            }
        }
        
        public static string RackErrorStatus_PIServerSecurityError {
            get {
                return ResourceManager.GetString("RackErrorStatus_PIServerSecurityError", resourceCulture);
            }
        }
        
        public static string RackErrorStatus_RackConfigurationMismatch {
            get {
                return ResourceManager.GetString("RackErrorStatus_RackConfigurationMismatch", resourceCulture);
            }
        }
        
        public static string RackErrorStatus_SetpointTemplateFileNotFound {
            get {
                return ResourceManager.GetString("RackErrorStatus_SetpointTemplateFileNotFound", resourceCulture);
            }
        }
        
        public static string RackErrorStatus_SetpointTemplateMismatch {
            get {
                return ResourceManager.GetString("RackErrorStatus_SetpointTemplateMismatch", resourceCulture);
            }
        }
        
        public static string RackErrorStatus_SetpointTemplatesNotImported {
            get {
                return ResourceManager.GetString("RackErrorStatus_SetpointTemplatesNotImported", resourceCulture);
            }
        }
        
        public static string RackErrorStatus_SetpointTemplatesNotImported_CultureChange {
            get {
                return ResourceManager.GetString("RackErrorStatus_SetpointTemplatesNotImported_CultureChange", resourceCulture);
            }
        }
        
        public static string RackErrorStatus_SetpointTemplatesNotImported_EnumerationConflict {
            get {
                return ResourceManager.GetString("RackErrorStatus_SetpointTemplatesNotImported_EnumerationConflict", resourceCulture);
            }
        }
        
        public static string RackErrorStatus_UnknownAFException {
            get {
                return ResourceManager.GetString("RackErrorStatus_UnknownAFException", resourceCulture);
            }
        }
        
        public static string RackHeartbeatMeasurement {
            get {
                return ResourceManager.GetString("RackHeartbeatMeasurement", resourceCulture);
            }
        }
        
        public static string RackIPAddressString {
            get {
                return ResourceManager.GetString("RackIPAddressString", resourceCulture);
            }
        }
        
        public static string RackPortString {
            get {
                return ResourceManager.GetString("RackPortString", resourceCulture);
            }
        }
        
        public static string Racks {
            get {
                return ResourceManager.GetString("Racks", resourceCulture);
            }
        }
        
        public static string RackSlotChannel {
            get {
                return ResourceManager.GetString("RackSlotChannel", resourceCulture);
            }
        }
        
        public static string RackStatus_BuildAF {
            get {
                return ResourceManager.GetString("RackStatus_BuildAF", resourceCulture);
            }
        }
        
        public static string RackStatus_Collecting {
            get {
                return ResourceManager.GetString("RackStatus_Collecting", resourceCulture);
            }
        }
        
        public static string RackStatus_ConfigurationCancelled {
            get {
                return ResourceManager.GetString("RackStatus_ConfigurationCancelled", resourceCulture);
            }
        }
        
        public static string RackStatus_ConnectingToAF {
            get {
                return ResourceManager.GetString("RackStatus_ConnectingToAF", resourceCulture);
            }
        }
        
        public static string RackStatus_Created {
            get {
                return ResourceManager.GetString("RackStatus_Created", resourceCulture);
            }
        }
        
        public static string RackStatus_GetConfiguration {
            get {
                return ResourceManager.GetString("RackStatus_GetConfiguration", resourceCulture);
            }
        }
        
        public static string RackStatus_RestartingRack {
            get {
                return ResourceManager.GetString("RackStatus_RestartingRack", resourceCulture);
            }
        }
        
        public static string RackStatus_Stopped {
            get {
                return ResourceManager.GetString("RackStatus_Stopped", resourceCulture);
            }
        }
        
        public static string RackTimeColHeader {
            get {
                return ResourceManager.GetString("RackTimeColHeader", resourceCulture);
            }
        }
        
        public static string RackTimeSetpointConnectorText {
            get {
                return ResourceManager.GetString("RackTimeSetpointConnectorText", resourceCulture);
            }
        }
        
        public static string RackVersionViaDataDiode {
            get {
                return ResourceManager.GetString("RackVersionViaDataDiode", resourceCulture);
            }
        }
        
        public static string Range {
            get {
                return ResourceManager.GetString("Range", resourceCulture);
            }
        }
        
        public static string RcvdBndwthHD {
            get {
                return ResourceManager.GetString("RcvdBndwthHD", resourceCulture);
            }
        }
        
        public static string RcvdBndwthSD {
            get {
                return ResourceManager.GetString("RcvdBndwthSD", resourceCulture);
            }
        }
        
        public static string RecentFiles {
            get {
                return ResourceManager.GetString("RecentFiles", resourceCulture);
            }
        }
        
        public static string Recip {
            get {
                return ResourceManager.GetString("Recip", resourceCulture);
            }
        }
        
        public static string RecipAluminumMaterial {
            get {
                return ResourceManager.GetString("RecipAluminumMaterial", resourceCulture);
            }
        }
        
        public static string RecipCastIronMaterial {
            get {
                return ResourceManager.GetString("RecipCastIronMaterial", resourceCulture);
            }
        }
        
        public static string RecipCrankAngle {
            get {
                return ResourceManager.GetString("RecipCrankAngle", resourceCulture);
            }
        }
        
        public static string RecipDisplacedVolume {
            get {
                return ResourceManager.GetString("RecipDisplacedVolume", resourceCulture);
            }
        }
        
        public static string RecipPreferences {
            get {
                return ResourceManager.GetString("RecipPreferences", resourceCulture);
            }
        }
        
        public static string RecipRodPosition {
            get {
                return ResourceManager.GetString("RecipRodPosition", resourceCulture);
            }
        }
        
        public static string RECIPSCALAR {
            get {
                return ResourceManager.GetString("RECIPSCALAR", resourceCulture);
            }
        }
        
        public static string RecipScalarCollection {
            get {
                return ResourceManager.GetString("RecipScalarCollection", resourceCulture);
            }
        }
        
        public static string RecipSteelMaterial {
            get {
                return ResourceManager.GetString("RecipSteelMaterial", resourceCulture);
            }
        }
        
        public static string RecipThrowHorizontal {
            get {
                return ResourceManager.GetString("RecipThrowHorizontal", resourceCulture);
            }
        }
        
        public static string RecipThrowHorizontal_Description {
            get {
                return ResourceManager.GetString("RecipThrowHorizontal_Description", resourceCulture);
            }
        }
        
        public static string RecipThrowVertical {
            get {
                return ResourceManager.GetString("RecipThrowVertical", resourceCulture);
            }
        }
        
        public static string RecipThrowVertical_Description {
            get {
                return ResourceManager.GetString("RecipThrowVertical_Description", resourceCulture);
            }
        }
        
        public static string RecipThrowVFrame {
            get {
                return ResourceManager.GetString("RecipThrowVFrame", resourceCulture);
            }
        }
        
        public static string RecipThrowVFrame_Description {
            get {
                return ResourceManager.GetString("RecipThrowVFrame_Description", resourceCulture);
            }
        }
        
        public static string Recording {
            get {
                return ResourceManager.GetString("Recording", resourceCulture);
            }
        }
        
        public static string Records {
            get {
                return ResourceManager.GetString("Records", resourceCulture);
            }
        }
        
        public static string RecordStatusString {
            get {
                return ResourceManager.GetString("RecordStatusString", resourceCulture);
            }
        }
        
        public static string RecordsValidated {
            get {
                return ResourceManager.GetString("RecordsValidated", resourceCulture);
            }
        }
        
        public static string Reference {
            get {
                return ResourceManager.GetString("Reference", resourceCulture);
            }
        }
        
        public static string ReferenceData {
            get {
                return ResourceManager.GetString("ReferenceData", resourceCulture);
            }
        }
        
        public static string ReferenceDataTable {
            get {
                return ResourceManager.GetString("ReferenceDataTable", resourceCulture);
            }
        }
        
        public static string ReferencesDisabledDialogTitle {
            get {
                return ResourceManager.GetString("ReferencesDisabledDialogTitle", resourceCulture);
            }
        }
        
        public static string ReimportUnits {
            get {
                return ResourceManager.GetString("ReimportUnits", resourceCulture);
            }
        }
        
        public static string RelayActivated {
            get {
                return ResourceManager.GetString("RelayActivated", resourceCulture);
            }
        }
        
        public static string RelayActivated_Description {
            get {
                return ResourceManager.GetString("RelayActivated_Description", resourceCulture);
            }
        }
        
        public static string RelayDeActivated {
            get {
                return ResourceManager.GetString("RelayDeActivated", resourceCulture);
            }
        }
        
        public static string RelayDeactivated_Description {
            get {
                return ResourceManager.GetString("RelayDeactivated_Description", resourceCulture);
            }
        }
        
        public static string RelayFailure {
            get {
                return ResourceManager.GetString("RelayFailure", resourceCulture);
            }
        }
        
        public static string RelayFailure_Description {
            get {
                return ResourceManager.GetString("RelayFailure_Description", resourceCulture);
            }
        }
        
        public static string RemoteGroupDescription {
            get {
                return ResourceManager.GetString("RemoteGroupDescription", resourceCulture);
            }
        }
        
        public static string RemoteUserConfigDescription {
            get {
                return ResourceManager.GetString("RemoteUserConfigDescription", resourceCulture);
            }
        }
        
        public static string RemoteUserConfigDisplayName {
            get {
                return ResourceManager.GetString("RemoteUserConfigDisplayName", resourceCulture);
            }
        }
        
        public static string RemoteUserDescription {
            get {
                return ResourceManager.GetString("RemoteUserDescription", resourceCulture);
            }
        }
        
        public static string RemoteUserDisplayName {
            get {
                return ResourceManager.GetString("RemoteUserDisplayName", resourceCulture);
            }
        }
        
        public static string RemoteUserViewDescription {
            get {
                return ResourceManager.GetString("RemoteUserViewDescription", resourceCulture);
            }
        }
        
        public static string RemoteUserViewDisplayName {
            get {
                return ResourceManager.GetString("RemoteUserViewDisplayName", resourceCulture);
            }
        }
        
        public static string RemoveDatabase {
            get {
                return ResourceManager.GetString("RemoveDatabase", resourceCulture);
            }
        }
        
        public static string RemoveManualReferenceTooltip {
            get {
                return ResourceManager.GetString("RemoveManualReferenceTooltip", resourceCulture);
            }
        }
        
        public static string RemovePerPlotScaleToolTip {
            get {
                return ResourceManager.GetString("RemovePerPlotScaleToolTip", resourceCulture);
            }
        }
        
        public static string RenameBookmarkToolTip {
            get {
                return ResourceManager.GetString("RenameBookmarkToolTip", resourceCulture);
            }
        }
        
        public static string RenameQuickViewToolTip {
            get {
                return ResourceManager.GetString("RenameQuickViewToolTip", resourceCulture);
            }
        }
        
        public static string ReportComplete {
            get {
                return ResourceManager.GetString("ReportComplete", resourceCulture);
            }
        }
        
        public static string ReportCompletedWithErrorsText {
            get {
                return ResourceManager.GetString("ReportCompletedWithErrorsText", resourceCulture);
            }
        }
        
        public static string ResetCompressionSettings {
            get {
                return ResourceManager.GetString("ResetCompressionSettings", resourceCulture);
            }
        }
        
        public static string ResetHeldValuesEvent {
            get {
                return ResourceManager.GetString("ResetHeldValuesEvent", resourceCulture);
            }
        }
        
        public static string ResetHeldValuesEvent_Description {
            get {
                return ResourceManager.GetString("ResetHeldValuesEvent_Description", resourceCulture);
            }
        }
        
        public static string ResetLatchedStatus {
            get {
                return ResourceManager.GetString("ResetLatchedStatus", resourceCulture);
            }
        }
        
        public static string ResetLatchedStatus_Description {
            get {
                return ResourceManager.GetString("ResetLatchedStatus_Description", resourceCulture);
            }
        }
        
        public static string ResetPeakHold {
            get {
                return ResourceManager.GetString("ResetPeakHold", resourceCulture);
            }
        }
        
        public static string ResetPITagCOMP {
            get {
                return ResourceManager.GetString("ResetPITagCOMP", resourceCulture);
            }
        }
        
        public static string ResetPiTagSettings {
            get {
                return ResourceManager.GetString("ResetPiTagSettings", resourceCulture);
            }
        }
        
        public static string ResetView {
            get {
                return ResourceManager.GetString("ResetView", resourceCulture);
            }
        }
        
        public static string ResetZoom {
            get {
                return ResourceManager.GetString("ResetZoom", resourceCulture);
            }
        }
        
        public static string Revolutions {
            get {
                return ResourceManager.GetString("Revolutions", resourceCulture);
            }
        }
        
        public static string Right {
            get {
                return ResourceManager.GetString("Right", resourceCulture);
            }
        }
        
        public static string Right_Description {
            get {
                return ResourceManager.GetString("Right_Description", resourceCulture);
            }
        }
        
        public static string RightAxis {
            get {
                return ResourceManager.GetString("RightAxis", resourceCulture);
            }
        }
        
        public static string RMS {
            get {
                return ResourceManager.GetString("RMS", resourceCulture);
            }
        }
    }
}
