namespace Setpoint.Core {
    using System;
    
    
    /// <summary>
    ///   Строкові константи.
    /// </summary>
    // Цей клас створено автоматично за допомогою StronglyTypedResourceBuilder
    // створено засобами такого класу, як ResGen або Visual Studio.
    // Щоб додати або видалити член, відредагуйте файл .ResX, а потім перезапустіть ResGen
    // з параметром /str або перебудуйте свій проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public partial class Strings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Strings() {
        }
        
        /// <summary>
        ///   Повертає кешований екземпляр ResourceManager, використовуваний цим класом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Setpoint.Core.Strings", typeof(Strings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }        
        
        /// <summary>
        ///   Перевизначає властивість CurrentUICulture поточного потоку для всіх
        ///   звернень до ресурсу з використанням цього типу класу.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        public static string _2X_Ball_Spin {
            get {
                return ResourceManager.GetString("2X_Ball_Spin", resourceCulture);
            }
        }

        public static string About {
            get {
                return ResourceManager.GetString("About", resourceCulture);
            }
        }
        
        public static string Acceleration {
            get {
                return ResourceManager.GetString("Acceleration", resourceCulture);
            }
        }

        public static string Action {
            get {
                return ResourceManager.GetString("Action", resourceCulture);
            }
        }
        
        public static string Adapter {
            get {
                return ResourceManager.GetString("Adapter", resourceCulture);
            }
        }

        public static string AdapterPortString {
            get {
                return ResourceManager.GetString("AdapterPortString", resourceCulture);
            }
        }
        
        public static string AdapterSettings {
            get {
                return ResourceManager.GetString("AdapterSettings", resourceCulture);
            }
        }

        public static string AdaptiveExceptionDeviation {
            get {
                return ResourceManager.GetString("AdaptiveExceptionDeviation", resourceCulture);
            }
        }

        public static string AdaptiveExceptionDeviationTooltip {
            get {
                return ResourceManager.GetString("AdaptiveExceptionDeviationTooltip", resourceCulture);
            }
        }

        public static string Add {
            get {
                return ResourceManager.GetString("Add", resourceCulture);
            }
        }

        public static string AddAdapter {
            get {
                return ResourceManager.GetString("AddAdapter", resourceCulture);
            }
        }
        
        public static string AddAdapterDescription {
            get {
                return ResourceManager.GetString("AddAdapterDescription", resourceCulture);
            }
        }

        public static string AddAFDatabase {
            get {
                return ResourceManager.GetString("AddAFDatabase", resourceCulture);
            }
        }

        public static string AddAFDatabaseDescription {
            get {
                return ResourceManager.GetString("AddAFDatabaseDescription", resourceCulture);
            }
        }

        public static string AddCustomEventData {
            get {
                return ResourceManager.GetString("AddCustomEventData", resourceCulture);
            }
        }
        
        public static string AddDatabase {
            get {
                return ResourceManager.GetString("AddDatabase", resourceCulture);
            }
        }

        public static string AddMarkerDialogColor {
            get {
                return ResourceManager.GetString("AddMarkerDialogColor", resourceCulture);
            }
        }

        public static string AddMarkerDialogDescription {
            get {
                return ResourceManager.GetString("AddMarkerDialogDescription", resourceCulture);
            }
        }

        public static string AddMarkerDialogMarkerName {
            get {
                return ResourceManager.GetString("AddMarkerDialogMarkerName", resourceCulture);
            }
        }

        public static string AddMarkerDialogTime {
            get {
                return ResourceManager.GetString("AddMarkerDialogTime", resourceCulture);
            }
        }

        public static string AddPlotstoReportTemplate {
            get {
                return ResourceManager.GetString("AddPlotstoReportTemplate", resourceCulture);
            }
        }
        
        public static string AddRack {
            get {
                return ResourceManager.GetString("AddRack", resourceCulture);
            }
        }
        
        public static string AddRackDescription {
            get {
                return ResourceManager.GetString("AddRackDescription", resourceCulture);
            }
        }

        public static string AddStateToggle {
            get {
                return ResourceManager.GetString("AddStateToggle", resourceCulture);
            }
        }
        
        public static string Adiabatic {
            get {
                return ResourceManager.GetString("Adiabatic", resourceCulture);
            }
        }
        
        public static string Adjust {
            get {
                return ResourceManager.GetString("Adjust", resourceCulture);
            }
        }
        
        public static string Advanced {
            get {
                return ResourceManager.GetString("Advanced", resourceCulture);
            }
        }

        public static string AF {
            get {
                return ResourceManager.GetString("AF", resourceCulture);
            }
        }

        public static string AFBackfillCollector {
            get {
                return ResourceManager.GetString("AFBackfillCollector", resourceCulture);
            }
        }

        public static string AFBackfillingEnabled {
            get {
                return ResourceManager.GetString("AFBackfillingEnabled", resourceCulture);
            }
        }

        public static string AFBackfillingTooltip {
            get {
                return ResourceManager.GetString("AFBackfillingTooltip", resourceCulture);
            }
        }

        public static string AFBandPassCollector {
            get {
                return ResourceManager.GetString("AFBandPassCollector", resourceCulture);
            }
        }
        
        public static string AFBandPassCreatorCollector {
            get {
                return ResourceManager.GetString("AFBandPassCreatorCollector", resourceCulture);
            }
        }
        
        public static string AFBandpassCreatorCollectorOffline {
            get {
                return ResourceManager.GetString("AFBandpassCreatorCollectorOffline", resourceCulture);
            }
        }

        public static string AFCollector {
            get {
                return ResourceManager.GetString("AFCollector", resourceCulture);
            }
        }

        public static string AFCollectorBackfillOffline {
            get {
                return ResourceManager.GetString("AFCollectorBackfillOffline", resourceCulture);
            }
        }

        public static string AFCollectorConfiguringText {
            get {
                return ResourceManager.GetString("AFCollectorConfiguringText", resourceCulture);
            }
        }

        public static string AFDescriptorCollector {
            get {
                return ResourceManager.GetString("AFDescriptorCollector", resourceCulture);
            }
        }

        public static string AFDescriptorCreatorCollector {
            get {
                return ResourceManager.GetString("AFDescriptorCreatorCollector", resourceCulture);
            }
        }
        
        public static string AFElementNameSuffixForHydroAsset {
            get {
                return ResourceManager.GetString("AFElementNameSuffixForHydroAsset", resourceCulture);
            }
        }

        public static string AFImportFromFile {
            get {
                return ResourceManager.GetString("AFImportFromFile", resourceCulture);
            }
        }

        public static string AFImportFromFileTooltip {
            get {
                return ResourceManager.GetString("AFImportFromFileTooltip", resourceCulture);
            }
        }

        public static string AFInformationToCsv {
            get {
                return ResourceManager.GetString("AFInformationToCsv", resourceCulture);
            }
        }

        public static string AFPIFailedToInitializeConnection {
            get {
                return ResourceManager.GetString("AFPIFailedToInitializeConnection", resourceCulture);
            }
        }

        public static string AFPITestConnection {
            get {
                return ResourceManager.GetString("AFPITestConnection", resourceCulture);
            }
        }

        public static string AFRackAliasHeader {
            get {
                return ResourceManager.GetString("AFRackAliasHeader", resourceCulture);
            }
        }

        public static string AFRecipAttributeCollectorOffline {
            get {
                return ResourceManager.GetString("AFRecipAttributeCollectorOffline", resourceCulture);
            }
        }

        public static string AFRecipConfigCollector {
            get {
                return ResourceManager.GetString("AFRecipConfigCollector", resourceCulture);
            }
        }

        public static string AFRecipScalarCollector {
            get {
                return ResourceManager.GetString("AFRecipScalarCollector", resourceCulture);
            }
        }

        public static string AFSettings {
            get {
                return ResourceManager.GetString("AFSettings", resourceCulture);
            }
        }

        public static string AFSettingsSelect {
            get {
                return ResourceManager.GetString("AFSettingsSelect", resourceCulture);
            }
        }

        public static string AirGap {
            get {
                return ResourceManager.GetString("AirGap", resourceCulture);
            }
        }

        public static string AirGapDisplay {
            get {
                return ResourceManager.GetString("AirGapDisplay", resourceCulture);
            }
        }

        public static string AirGapPlotPoleLabel {
            get {
                return ResourceManager.GetString("AirGapPlotPoleLabel", resourceCulture);
            }
        }

        public static string AirGapPlots {
            get {
                return ResourceManager.GetString("AirGapPlots", resourceCulture);
            }
        }

        public static string AlarmAndEvents {
            get {
                return ResourceManager.GetString("AlarmAndEvents", resourceCulture);
            }
        }

        public static string AlarmEventCollectorFailure {
            get {
                return ResourceManager.GetString("AlarmEventCollectorFailure", resourceCulture);
            }
        }

        public static string AlarmEvents {
            get {
                return ResourceManager.GetString("AlarmEvents", resourceCulture);
            }
        }
        
        public static string AlarmEventTaskPoolAlmostEmpty {
            get {
                return ResourceManager.GetString("AlarmEventTaskPoolAlmostEmpty", resourceCulture);
            }
        }

        public static string AlarmListOverwriting {
            get {
                return ResourceManager.GetString("AlarmListOverwriting", resourceCulture);
            }
        }

        public static string AlarmListOverwriting_Description {
            get {
                return ResourceManager.GetString("AlarmListOverwriting_Description", resourceCulture);
            }
        }
        
        public static string Alarms {
            get {
                return ResourceManager.GetString("Alarms", resourceCulture);
            }
        }
        
        public static string Alert {
            get {
                return ResourceManager.GetString("Alert", resourceCulture);
            }
        }
        
        public static string Alert_Description {
            get {
                return ResourceManager.GetString("Alert_Description", resourceCulture);
            }
        }

        public static string Alias {
            get {
                return ResourceManager.GetString("Alias", resourceCulture);
            }
        }

        public static string AliasPreference {
            get {
                return ResourceManager.GetString("AliasPreference", resourceCulture);
            }
        }
        
        public static string All {
            get {
                return ResourceManager.GetString("All", resourceCulture);
            }
        }
        
        public static string AlphabeticalByName {
            get {
                return ResourceManager.GetString("AlphabeticalByName", resourceCulture);
            }
        }
        
        public static string Aluminum {
            get {
                return ResourceManager.GetString("Aluminum", resourceCulture);
            }
        }
        
        public static string Aluminum_Description {
            get {
                return ResourceManager.GetString("Aluminum_Description", resourceCulture);
            }
        }
        
        public static string AlwaysOff {
            get {
                return ResourceManager.GetString("AlwaysOff", resourceCulture);
            }
        }
        
        public static string AngleOfRotation {
            get {
                return ResourceManager.GetString("AngleOfRotation", resourceCulture);
            }
        }

        public static string Angular_Velocity {
            get {
                return ResourceManager.GetString("Angular_Velocity", resourceCulture);
            }
        }

        public static string AnnotatePlots {
            get {
                return ResourceManager.GetString("AnnotatePlots", resourceCulture);
            }
        }
        
        public static string Any {
            get {
                return ResourceManager.GetString("Any", resourceCulture);
            }
        }
        
        public static string AppendingPlotsComplete {
            get {
                return ResourceManager.GetString("AppendingPlotsComplete", resourceCulture);
            }
        }
        
        public static string AppendingPlotsCompletewithErrors {
            get {
                return ResourceManager.GetString("AppendingPlotsCompletewithErrors", resourceCulture);
            }
        }

        public static string AppendPlotsToReportTemplate {
            get {
                return ResourceManager.GetString("AppendPlotsToReportTemplate", resourceCulture);
            }
        }
        
        public static string ApplicationCrash {
            get {
                return ResourceManager.GetString("ApplicationCrash", resourceCulture);
            }
        }

        public static string ApplicationMustTerminateTitle {
            get {
                return ResourceManager.GetString("ApplicationMustTerminateTitle", resourceCulture);
            }
        }
        
        public static string ApplicationRestartSuggestion {
            get {
                return ResourceManager.GetString("ApplicationRestartSuggestion", resourceCulture);
            }
        }
        
        public static string ApplicationTerminated {
            get {
                return ResourceManager.GetString("ApplicationTerminated", resourceCulture);
            }
        }
        
        public static string ApplicationValidation {
            get {
                return ResourceManager.GetString("ApplicationValidation", resourceCulture);
            }
        }

        public static string ApplyButton {
            get {
                return ResourceManager.GetString("ApplyButton", resourceCulture);
            }
        }
        
        public static string ApplyReferenceData {
            get {
                return ResourceManager.GetString("ApplyReferenceData", resourceCulture);
            }
        }

        public static string ArchivePointHD {
            get {
                return ResourceManager.GetString("ArchivePointHD", resourceCulture);
            }
        }

        public static string Asset {
            get {
                return ResourceManager.GetString("Asset", resourceCulture);
            }
        }
        
        public static string Assets {
            get {
                return ResourceManager.GetString("Assets", resourceCulture);
            }
        }

        public static string AssetSelectionRequiredDialogMessage {
            get {
                return ResourceManager.GetString("AssetSelectionRequiredDialogMessage", resourceCulture);
            }
        }

        public static string AssetSelectionRequiredForCustomEventsDialogMessage {
            get {
                return ResourceManager.GetString("AssetSelectionRequiredForCustomEventsDialogMessage", resourceCulture);
            }
        }

        public static string AssetSource {
            get {
                return ResourceManager.GetString("AssetSource", resourceCulture);
            }
        }
        
        public static string Asynchronous {
            get {
                return ResourceManager.GetString("Asynchronous", resourceCulture);
            }
        }
        
        public static string Attributes {
            get {
                return ResourceManager.GetString("Attributes", resourceCulture);
            }
        }
        
        public static string AttributeUpdated {
            get {
                return ResourceManager.GetString("AttributeUpdated", resourceCulture);
            }
        }
        
        public static string Audit {
            get {
                return ResourceManager.GetString("Audit", resourceCulture);
            }
        }

        public static string AuditData {
            get {
                return ResourceManager.GetString("AuditData", resourceCulture);
            }
        }

        public static string AuditDatabase {
            get {
                return ResourceManager.GetString("AuditDatabase", resourceCulture);
            }
        }

        public static string AuditDataPerformance {
            get {
                return ResourceManager.GetString("AuditDataPerformance", resourceCulture);
            }
        }
        
        public static string AuditDataSummary {
            get {
                return ResourceManager.GetString("AuditDataSummary", resourceCulture);
            }
        }

        public static string AuditDataTag {
            get {
                return ResourceManager.GetString("AuditDataTag", resourceCulture);
            }
        }
        
        public static string AuditDataTransient {
            get {
                return ResourceManager.GetString("AuditDataTransient", resourceCulture);
            }
        }
        
        public static string AuditDataWaveform {
            get {
                return ResourceManager.GetString("AuditDataWaveform", resourceCulture);
            }
        }
        
        public static string AuditEventData {
            get {
                return ResourceManager.GetString("AuditEventData", resourceCulture);
            }
        }
        
        public static string AuditFailure {
            get {
                return ResourceManager.GetString("AuditFailure", resourceCulture);
            }
        }
        
        public static string AuditNow {
            get {
                return ResourceManager.GetString("AuditNow", resourceCulture);
            }
        }
        
        public static string AuditPerformanceData {
            get {
                return ResourceManager.GetString("AuditPerformanceData", resourceCulture);
            }
        }
        
        public static string AuditStaticData {
            get {
                return ResourceManager.GetString("AuditStaticData", resourceCulture);
            }
        }
        
        public static string AuditStepAuditComplete {
            get {
                return ResourceManager.GetString("AuditStepAuditComplete", resourceCulture);
            }
        }
        
        public static string AuditStepGetEventInformation {
            get {
                return ResourceManager.GetString("AuditStepGetEventInformation", resourceCulture);
            }
        }
        
        public static string AuditStepGetPerformanceTagInformation {
            get {
                return ResourceManager.GetString("AuditStepGetPerformanceTagInformation", resourceCulture);
            }
        }

        public static string AuditStepGetPiTagInformation {
            get {
                return ResourceManager.GetString("AuditStepGetPiTagInformation", resourceCulture);
            }
        }

        public static string AuditStepGetSummaryInformation {
            get {
                return ResourceManager.GetString("AuditStepGetSummaryInformation", resourceCulture);
            }
        }
        
        public static string AuditStepGetTransientInformation {
            get {
                return ResourceManager.GetString("AuditStepGetTransientInformation", resourceCulture);
            }
        }
        
        public static string AuditStepGetWaveformInformation {
            get {
                return ResourceManager.GetString("AuditStepGetWaveformInformation", resourceCulture);
            }
        }

        public static string AuditStepGetWaveformTarget {
            get {
                return ResourceManager.GetString("AuditStepGetWaveformTarget", resourceCulture);
            }
        }
        
        public static string AuditStepSavingAuditInformation {
            get {
                return ResourceManager.GetString("AuditStepSavingAuditInformation", resourceCulture);
            }
        }
        
        public static string AuditSummary {
            get {
                return ResourceManager.GetString("AuditSummary", resourceCulture);
            }
        }
        
        public static string AuditToExcel {
            get {
                return ResourceManager.GetString("AuditToExcel", resourceCulture);
            }
        }
        
        public static string AuditTransientData {
            get {
                return ResourceManager.GetString("AuditTransientData", resourceCulture);
            }
        }
        
        public static string AuditWaveformData {
            get {
                return ResourceManager.GetString("AuditWaveformData", resourceCulture);
            }
        }

        public static string AutoAll {
            get {
                return ResourceManager.GetString("AutoAll", resourceCulture);
            }
        }

        public static string AutoEach {
            get {
                return ResourceManager.GetString("AutoEach", resourceCulture);
            }
        }

        public static string AutoRecalculationEnabled {
            get {
                return ResourceManager.GetString("AutoRecalculationEnabled", resourceCulture);
            }
        }

        public static string AutoScaleBehavior {
            get {
                return ResourceManager.GetString("AutoScaleBehavior", resourceCulture);
            }
        }
        
        public static string AvailableRacksString {
            get {
                return ResourceManager.GetString("AvailableRacksString", resourceCulture);
            }
        }
        
        public static string Back {
            get {
                return ResourceManager.GetString("Back", resourceCulture);
            }
        }

        public static string Backup {
            get {
                return ResourceManager.GetString("Backup", resourceCulture);
            }
        }
        
        public static string BackupFolder {
            get {
                return ResourceManager.GetString("BackupFolder", resourceCulture);
            }
        }
        
        public static string BackupFolderExplanation {
            get {
                return ResourceManager.GetString("BackupFolderExplanation", resourceCulture);
            }
        }
        
        public static string BackupFolderHint {
            get {
                return ResourceManager.GetString("BackupFolderHint", resourceCulture);
            }
        }

        public static string BackupFolderSet {
            get {
                return ResourceManager.GetString("BackupFolderSet", resourceCulture);
            }
        }
        
        public static string BandpassBandwidthError {
            get {
                return ResourceManager.GetString("BandpassBandwidthError", resourceCulture);
            }
        }
        
        public static string BandpassDuplicateAttributeNameError {
            get {
                return ResourceManager.GetString("BandpassDuplicateAttributeNameError", resourceCulture);
            }
        }
        
        public static string BandpassDuplicateSettingsError {
            get {
                return ResourceManager.GetString("BandpassDuplicateSettingsError", resourceCulture);
            }
        }
        
        public static string BandpassFrequencyError {
            get {
                return ResourceManager.GetString("BandpassFrequencyError", resourceCulture);
            }
        }
        
        public static string BandpassInvalidAttributehNameError {
            get {
                return ResourceManager.GetString("BandpassInvalidAttributehNameError", resourceCulture);
            }
        }
        
        public static string BandpassLowerBoundError {
            get {
                return ResourceManager.GetString("BandpassLowerBoundError", resourceCulture);
            }
        }

        public static string BandpassUpperBoundError {
            get {
                return ResourceManager.GetString("BandpassUpperBoundError", resourceCulture);
            }
        }

        public static string Baseline {
            get {
                return ResourceManager.GetString("Baseline", resourceCulture);
            }
        }
        
        public static string Bearing {
            get {
                return ResourceManager.GetString("Bearing", resourceCulture);
            }
        }
        
        public static string BearingData {
            get {
                return ResourceManager.GetString("BearingData", resourceCulture);
            }
        }
        
        public static string BeginLabel {
            get {
                return ResourceManager.GetString("BeginLabel", resourceCulture);
            }
        }

        public static string BelowMinimumAmplitude {
            get {
                return ResourceManager.GetString("BelowMinimumAmplitude", resourceCulture);
            }
        }
        
        public static string Blackman {
            get {
                return ResourceManager.GetString("Blackman", resourceCulture);
            }
        }
        
        public static string Bode {
            get {
                return ResourceManager.GetString("Bode", resourceCulture);
            }
        }
        
        public static string BodeDirect {
            get {
                return ResourceManager.GetString("BodeDirect", resourceCulture);
            }
        }
        
        public static string BodeDisplay {
            get {
                return ResourceManager.GetString("BodeDisplay", resourceCulture);
            }
        }
        
        public static string BodePolarVectorPlots {
            get {
                return ResourceManager.GetString("BodePolarVectorPlots", resourceCulture);
            }
        }

        public static string BodyBufferPopFailed {
            get {
                return ResourceManager.GetString("BodyBufferPopFailed", resourceCulture);
            }
        }

        public static string BookmarkDisplayTooltip {
            get {
                return ResourceManager.GetString("BookmarkDisplayTooltip", resourceCulture);
            }
        }
        
        public static string bookmarkPath {
            get {
                return ResourceManager.GetString("bookmarkPath", resourceCulture);
            }
        }
        
        public static string Bookmarks {
            get {
                return ResourceManager.GetString("Bookmarks", resourceCulture);
            }
        }
        
        public static string Bottom {
            get {
                return ResourceManager.GetString("Bottom", resourceCulture);
            }
        }
        
        public static string Browse {
            get {
                return ResourceManager.GetString("Browse", resourceCulture);
            }
        }
        
        public static string Browse___ {
            get {
                return ResourceManager.GetString("Browse...", resourceCulture);
            }
        }
        
        public static string BrowseAdapterString {
            get {
                return ResourceManager.GetString("BrowseAdapterString", resourceCulture);
            }
        }
        
        public static string BrowseCMSFile {
            get {
                return ResourceManager.GetString("BrowseCMSFile", resourceCulture);
            }
        }

        public static string BulkFileTransferDataFileFormat {
            get {
                return ResourceManager.GetString("BulkFileTransferDataFileFormat", resourceCulture);
            }
        }

        public static string BypassChannel {
            get {
                return ResourceManager.GetString("BypassChannel", resourceCulture);
            }
        }

        public static string BypassChannel_Description {
            get {
                return ResourceManager.GetString("BypassChannel_Description", resourceCulture);
            }
        }

        public static string CalculatedHydroMeasurement {
            get {
                return ResourceManager.GetString("CalculatedHydroMeasurement", resourceCulture);
            }
        }

        public static string Calculating {
            get {
                return ResourceManager.GetString("Calculating", resourceCulture);
            }
        }
        
        public static string Cancel {
            get {
                return ResourceManager.GetString("Cancel", resourceCulture);
            }
        }
        
        public static string CannotBackfill {
            get {
                return ResourceManager.GetString("CannotBackfill", resourceCulture);
            }
        }

        public static string CannotBandpass {
            get {
                return ResourceManager.GetString("CannotBandpass", resourceCulture);
            }
        }
        
        public static string CannotImport {
            get {
                return ResourceManager.GetString("CannotImport", resourceCulture);
            }
        }

        public static string Cascade {
            get {
                return ResourceManager.GetString("Cascade", resourceCulture);
            }
        }
        
        public static string CascadeDisplay {
            get {
                return ResourceManager.GetString("CascadeDisplay", resourceCulture);
            }
        }
        
        public static string Center {
            get {
                return ResourceManager.GetString("Center", resourceCulture);
            }
        }

        public static string ChangeScales {
            get {
                return ResourceManager.GetString("ChangeScales", resourceCulture);
            }
        }
        
        public static string ChangingXCFolderDescription {
            get {
                return ResourceManager.GetString("ChangingXCFolderDescription", resourceCulture);
            }
        }
        
        public static string ChangingXCFolderDialogHeading {
            get {
                return ResourceManager.GetString("ChangingXCFolderDialogHeading", resourceCulture);
            }
        }
        
        public static string ChangingXCFolderQuestion {
            get {
                return ResourceManager.GetString("ChangingXCFolderQuestion", resourceCulture);
            }
        }
        
        public static string Channel {
            get {
                return ResourceManager.GetString("Channel", resourceCulture);
            }
        }
        
        public static string Channel2xBallSpinFreqProperty {
            get {
                return ResourceManager.GetString("Channel2xBallSpinFreqProperty", resourceCulture);
            }
        }
        
        public static string ChannelBallSpinFreqProperty {
            get {
                return ResourceManager.GetString("ChannelBallSpinFreqProperty", resourceCulture);
            }
        }
        
        public static string ChannelCageFreqProperty {
            get {
                return ResourceManager.GetString("ChannelCageFreqProperty", resourceCulture);
            }
        }
        
        public static string ChannelFailureNotOK {
            get {
                return ResourceManager.GetString("ChannelFailureNotOK", resourceCulture);
            }
        }
        
        public static string ChannelFailureNotOk_Description {
            get {
                return ResourceManager.GetString("ChannelFailureNotOk_Description", resourceCulture);
            }
        }
        
        public static string ChannelIrbpFreqProperty {
            get {
                return ResourceManager.GetString("ChannelIrbpFreqProperty", resourceCulture);
            }
        }
        
        public static string ChannelOrbpFreqProperty {
            get {
                return ResourceManager.GetString("ChannelOrbpFreqProperty", resourceCulture);
            }
        }
        
        public static string ChannelPairOrder {
            get {
                return ResourceManager.GetString("ChannelPairOrder", resourceCulture);
            }
        }
        
        public static string CheckNodeVoltageFailed {
            get {
                return ResourceManager.GetString("CheckNodeVoltageFailed", resourceCulture);
            }
        }

        public static string CircularRotorProfile {
            get {
                return ResourceManager.GetString("CircularRotorProfile", resourceCulture);
            }
        }
        
        public static string Class {
            get {
                return ResourceManager.GetString("Class", resourceCulture);
            }
        }
        
        public static string ClearAll {
            get {
                return ResourceManager.GetString("ClearAll", resourceCulture);
            }
        }

        public static string ClearLockedPlots {
            get {
                return ResourceManager.GetString("ClearLockedPlots", resourceCulture);
            }
        }
        
        public static string ClearPinnedPlots {
            get {
                return ResourceManager.GetString("ClearPinnedPlots", resourceCulture);
            }
        }
        
        public static string ClickRegister {
            get {
                return ResourceManager.GetString("ClickRegister", resourceCulture);
            }
        }
        
        public static string Clockwise {
            get {
                return ResourceManager.GetString("Clockwise", resourceCulture);
            }
        }
        
        public static string Clockwise_Description {
            get {
                return ResourceManager.GetString("Clockwise_Description", resourceCulture);
            }
        }
        
        public static string Close {
            get {
                return ResourceManager.GetString("Close", resourceCulture);
            }
        }
        
        public static string CMProcessorRebooted {
            get {
                return ResourceManager.GetString("CMProcessorRebooted", resourceCulture);
            }
        }
        
        public static string CMProcessorRebooted_Description {
            get {
                return ResourceManager.GetString("CMProcessorRebooted_Description", resourceCulture);
            }
        }
        
        public static string CMS {
            get {
                return ResourceManager.GetString("CMS", resourceCulture);
            }
        }
        
        public static string CMS_ADAPTER_COMPONENT {
            get {
                return ResourceManager.GetString("CMS_ADAPTER_COMPONENT", resourceCulture);
            }
        }
        
        public static string CMS_CONNECTION_COMPONENT {
            get {
                return ResourceManager.GetString("CMS_CONNECTION_COMPONENT", resourceCulture);
            }
        }
        
        public static string cms_fileDescription {
            get {
                return ResourceManager.GetString("cms_fileDescription", resourceCulture);
            }
        }
        
        public static string CMS_HD_COMPONENT {
            get {
                return ResourceManager.GetString("CMS_HD_COMPONENT", resourceCulture);
            }
        }
        
        public static string CMS_SD_COMPONENT {
            get {
                return ResourceManager.GetString("CMS_SD_COMPONENT", resourceCulture);
            }
        }
        
        public static string CMSAppCompany {
            get {
                return ResourceManager.GetString("CMSAppCompany", resourceCulture);
            }
        }

        public static string CMSAppCompanyShort {
            get {
                return ResourceManager.GetString("CMSAppCompanyShort", resourceCulture);
            }
        }
        
        public static string CMSApplicationName {
            get {
                return ResourceManager.GetString("CMSApplicationName", resourceCulture);
            }
        }
        
        public static string CMSAppTitle {
            get {
                return ResourceManager.GetString("CMSAppTitle", resourceCulture);
            }
        }
        
        public static string cmsdb_fileDescription {
            get {
                return ResourceManager.GetString("cmsdb_fileDescription", resourceCulture);
            }
        }

        public static string CmsdbConnection {
            get {
                return ResourceManager.GetString("CmsdbConnection", resourceCulture);
            }
        }
        
        public static string CmsDbConnectionTooltip {
            get {
                return ResourceManager.GetString("CmsDbConnectionTooltip", resourceCulture);
            }
        }

        public static string CmsFileConnection {
            get {
                return ResourceManager.GetString("CmsFileConnection", resourceCulture);
            }
        }
        
        public static string CmsFileConnectionTooltip {
            get {
                return ResourceManager.GetString("CmsFileConnectionTooltip", resourceCulture);
            }
        }
        
        public static string CMSHelp {
            get {
                return ResourceManager.GetString("CMSHelp", resourceCulture);
            }
        }
        
        public static string CMSSDColTimeSecsHD {
            get {
                return ResourceManager.GetString("CMSSDColTimeSecsHD", resourceCulture);
            }
        }

        public static string CMSSDColTimeSecsSD {
            get {
                return ResourceManager.GetString("CMSSDColTimeSecsSD", resourceCulture);
            }
        }
        
        public static string CMSSDFlushTimeSecsHD {
            get {
                return ResourceManager.GetString("CMSSDFlushTimeSecsHD", resourceCulture);
            }
        }

        public static string CMSSDFlushTimeSecsSD {
            get {
                return ResourceManager.GetString("CMSSDFlushTimeSecsSD", resourceCulture);
            }
        }

        public static string Coastdown {
            get {
                return ResourceManager.GetString("Coastdown", resourceCulture);
            }
        }
        
        public static string CollapseAll {
            get {
                return ResourceManager.GetString("CollapseAll", resourceCulture);
            }
        }

        public static string CollectConfiguration {
            get {
                return ResourceManager.GetString("CollectConfiguration", resourceCulture);
            }
        }

        public static string CollectConfigurationSupportMail {
            get {
                return ResourceManager.GetString("CollectConfigurationSupportMail", resourceCulture);
            }
        }
        
        public static string CollectInfoFail {
            get {
                return ResourceManager.GetString("CollectInfoFail", resourceCulture);
            }
        }

        public static string CollectInformationButton {
            get {
                return ResourceManager.GetString("CollectInformationButton", resourceCulture);
            }
        }
        
        public static string CollectInfoSuccess {
            get {
                return ResourceManager.GetString("CollectInfoSuccess", resourceCulture);
            }
        }

        public static string Collection {
            get {
                return ResourceManager.GetString("Collection", resourceCulture);
            }
        }
        
        public static string CollectionDisabled {
            get {
                return ResourceManager.GetString("CollectionDisabled", resourceCulture);
            }
        }
        
        public static string CollectionSettings {
            get {
                return ResourceManager.GetString("CollectionSettings", resourceCulture);
            }
        }
        
        public static string CollectionStatusString {
            get {
                return ResourceManager.GetString("CollectionStatusString", resourceCulture);
            }
        }
        
        public static string CollectionStatusTimeString {
            get {
                return ResourceManager.GetString("CollectionStatusTimeString", resourceCulture);
            }
        }

        public static string CommonEventPoolAlmostEmpty {
            get {
                return ResourceManager.GetString("CommonEventPoolAlmostEmpty", resourceCulture);
            }
        }
        
        public static string CommunicationPortString {
            get {
                return ResourceManager.GetString("CommunicationPortString", resourceCulture);
            }
        }

        public static string Compensate {
            get {
                return ResourceManager.GetString("Compensate", resourceCulture);
            }
        }

        public static string Compensated {
            get {
                return ResourceManager.GetString("Compensated", resourceCulture);
            }
        }
    }
}
