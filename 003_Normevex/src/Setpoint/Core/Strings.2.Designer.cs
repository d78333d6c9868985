namespace Setpoint.Core {
    using System;
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class Strings {

        public static string CompensationSameData {
            get {
                return ResourceManager.GetString("CompensationSameData", resourceCulture);
            }
        }
        
        public static string CompensationSameOverlay {
            get {
                return ResourceManager.GetString("CompensationSameOverlay", resourceCulture);
            }
        }
        
        public static string Complete {
            get {
                return ResourceManager.GetString("Complete", resourceCulture);
            }
        }
        
        public static string Compressing {
            get {
                return ResourceManager.GetString("Compressing", resourceCulture);
            }
        }
        
        public static string CompressingData {
            get {
                return ResourceManager.GetString("CompressingData", resourceCulture);
            }
        }
        
        public static string CompressorMap {
            get {
                return ResourceManager.GetString("CompressorMap", resourceCulture);
            }
        }
        
        public static string ComputerIdString {
            get {
                return ResourceManager.GetString("ComputerIdString", resourceCulture);
            }
        }
        
        public static string Config {
            get {
                return ResourceManager.GetString("Config", resourceCulture);
            }
        }
        
        public static string ConfigSlotDoesNotMatchActualSlot {
            get {
                return ResourceManager.GetString("ConfigSlotDoesNotMatchActualSlot", resourceCulture);
            }
        }
        
        public static string ConfigSlotDoesNotMatchActualSlot_Description {
            get {
                return ResourceManager.GetString("ConfigSlotDoesNotMatchActualSlot_Description", resourceCulture);
            }
        }
        
        public static string ConfigurationFailure {
            get {
                return ResourceManager.GetString("ConfigurationFailure", resourceCulture);
            }
        }
        
        public static string ConfigurationFailure_Description {
            get {
                return ResourceManager.GetString("ConfigurationFailure_Description", resourceCulture);
            }
        }
        
        public static string ConfigurationUpdated {
            get {
                return ResourceManager.GetString("ConfigurationUpdated", resourceCulture);
            }
        }
        
        public static string ConfigurationUpdated_Description {
            get {
                return ResourceManager.GetString("ConfigurationUpdated_Description", resourceCulture);
            }
        }
        
        public static string ConfigureDeviceLicenses {
            get {
                return ResourceManager.GetString("ConfigureDeviceLicenses", resourceCulture);
            }
        }
        
        public static string ConfigureDeviceLicensesTooltip {
            get {
                return ResourceManager.GetString("ConfigureDeviceLicensesTooltip", resourceCulture);
            }
        }
        
        public static string ConfiguredName {
            get {
                return ResourceManager.GetString("ConfiguredName", resourceCulture);
            }
        }
        
        public static string ConfigureMeasurementsTooltip {
            get {
                return ResourceManager.GetString("ConfigureMeasurementsTooltip", resourceCulture);
            }
        }
        
        public static string ConfigurePlotsTooltip {
            get {
                return ResourceManager.GetString("ConfigurePlotsTooltip", resourceCulture);
            }
        }
        
        public static string ConnectAdapter {
            get {
                return ResourceManager.GetString("ConnectAdapter", resourceCulture);
            }
        }
        
        public static string ConnectDirect {
            get {
                return ResourceManager.GetString("ConnectDirect", resourceCulture);
            }
        }
        
        public static string ConnectionFailed {
            get {
                return ResourceManager.GetString("ConnectionFailed", resourceCulture);
            }
        }
        
        public static string ConnectionStatusString {
            get {
                return ResourceManager.GetString("ConnectionStatusString", resourceCulture);
            }
        }
        
        public static string ConnectionSuccessful {
            get {
                return ResourceManager.GetString("ConnectionSuccessful", resourceCulture);
            }
        }
        
        public static string ConnectionUnauthorized {
            get {
                return ResourceManager.GetString("ConnectionUnauthorized", resourceCulture);
            }
        }
        
        public static string ConnectRack {
            get {
                return ResourceManager.GetString("ConnectRack", resourceCulture);
            }
        }
        
        public static string ConnectToRack {
            get {
                return ResourceManager.GetString("ConnectToRack", resourceCulture);
            }
        }
        
        public static string ContactNormevexService {
            get {
                return ResourceManager.GetString("ContactNormevexService", resourceCulture);
            }
        }
        
        public static string ContactPolarityOff {
            get {
                return ResourceManager.GetString("ContactPolarityOff", resourceCulture);
            }
        }
        
        public static string ContactPolarityOn {
            get {
                return ResourceManager.GetString("ContactPolarityOn", resourceCulture);
            }
        }
        
        public static string ContinueAnyway {
            get {
                return ResourceManager.GetString("ContinueAnyway", resourceCulture);
            }
        }
        
        public static string ControlPreferenceMeasurement {
            get {
                return ResourceManager.GetString("ControlPreferenceMeasurement", resourceCulture);
            }
        }
        
        public static string ControlPreferencePlot {
            get {
                return ResourceManager.GetString("ControlPreferencePlot", resourceCulture);
            }
        }
        
        public static string Copy {
            get {
                return ResourceManager.GetString("Copy", resourceCulture);
            }
        }
        
        public static string CopyBookMarkPath {
            get {
                return ResourceManager.GetString("CopyBookMarkPath", resourceCulture);
            }
        }
        
        public static string CopyPlot {
            get {
                return ResourceManager.GetString("CopyPlot", resourceCulture);
            }
        }
        
        public static string CopyZipFail {
            get {
                return ResourceManager.GetString("CopyZipFail", resourceCulture);
            }
        }
        
        public static string CounterClockwise {
            get {
                return ResourceManager.GetString("CounterClockwise", resourceCulture);
            }
        }
        
        public static string CounterClockwise_Description {
            get {
                return ResourceManager.GetString("CounterClockwise_Description", resourceCulture);
            }
        }
        
        public static string CrankAngle {
            get {
                return ResourceManager.GetString("CrankAngle", resourceCulture);
            }
        }
        
        public static string CrankAnglePlot {
            get {
                return ResourceManager.GetString("CrankAnglePlot", resourceCulture);
            }
        }
        
        public static string CrankSide {
            get {
                return ResourceManager.GetString("CrankSide", resourceCulture);
            }
        }
        
        public static string CrashConfig {
            get {
                return ResourceManager.GetString("CrashConfig", resourceCulture);
            }
        }
        
        public static string CrashFile {
            get {
                return ResourceManager.GetString("CrashFile", resourceCulture);
            }
        }
        
        public static string CrashFileIsCorrupt_SaveAsQuestion {
            get {
                return ResourceManager.GetString("CrashFileIsCorrupt_SaveAsQuestion", resourceCulture);
            }
        }
        
        public static string CreateBookmark {
            get {
                return ResourceManager.GetString("CreateBookmark", resourceCulture);
            }
        }
        
        public static string CreateBookmarkDescription {
            get {
                return ResourceManager.GetString("CreateBookmarkDescription", resourceCulture);
            }
        }
        
        public static string CreateCMSFile {
            get {
                return ResourceManager.GetString("CreateCMSFile", resourceCulture);
            }
        }
        
        public static string CreateCMSSDDatabase {
            get {
                return ResourceManager.GetString("CreateCMSSDDatabase", resourceCulture);
            }
        }
        
        public static string CreateCSVDocument {
            get {
                return ResourceManager.GetString("CreateCSVDocument", resourceCulture);
            }
        }
        
        public static string CreateDocument {
            get {
                return ResourceManager.GetString("CreateDocument", resourceCulture);
            }
        }
        
        public static string CreateMarker {
            get {
                return ResourceManager.GetString("CreateMarker", resourceCulture);
            }
        }
        
        public static string CreateQuickView_UriCopied {
            get {
                return ResourceManager.GetString("CreateQuickView_UriCopied", resourceCulture);
            }
        }
        
        public static string CreateReference {
            get {
                return ResourceManager.GetString("CreateReference", resourceCulture);
            }
        }
        
        public static string CreateReferenceTooltip {
            get {
                return ResourceManager.GetString("CreateReferenceTooltip", resourceCulture);
            }
        }
        
        public static string CreateReport {
            get {
                return ResourceManager.GetString("CreateReport", resourceCulture);
            }
        }
        
        public static string CreateReportTemplate {
            get {
                return ResourceManager.GetString("CreateReportTemplate", resourceCulture);
            }
        }
        
        public static string CreateZipFail {
            get {
                return ResourceManager.GetString("CreateZipFail", resourceCulture);
            }
        }
        
        public static string CriticalHardwareFailure {
            get {
                return ResourceManager.GetString("CriticalHardwareFailure", resourceCulture);
            }
        }
        
        public static string CriticalHardwareFailure_Description {
            get {
                return ResourceManager.GetString("CriticalHardwareFailure_Description", resourceCulture);
            }
        }
        
        public static string CSV {
            get {
                return ResourceManager.GetString("CSV", resourceCulture);
            }
        }
        
        public static string csv_fileDescription {
            get {
                return ResourceManager.GetString("csv_fileDescription", resourceCulture);
            }
        }
        
        public static string CSVExportDialogTitle {
            get {
                return ResourceManager.GetString("CSVExportDialogTitle", resourceCulture);
            }
        }
        
        public static string CsvExportStepMeasurements {
            get {
                return ResourceManager.GetString("CsvExportStepMeasurements", resourceCulture);
            }
        }
        
        public static string CsvExportStepPiTags {
            get {
                return ResourceManager.GetString("CsvExportStepPiTags", resourceCulture);
            }
        }
        
        public static string CSVImportDialogTitle {
            get {
                return ResourceManager.GetString("CSVImportDialogTitle", resourceCulture);
            }
        }
        
        public static string currentS {
            get {
                return ResourceManager.GetString("currentS", resourceCulture);
            }
        }
        
        public static string CursorLabel {
            get {
                return ResourceManager.GetString("CursorLabel", resourceCulture);
            }
        }
        
        public static string CursorTime {
            get {
                return ResourceManager.GetString("CursorTime", resourceCulture);
            }
        }
        
        public static string CursorTimeWindow {
            get {
                return ResourceManager.GetString("CursorTimeWindow", resourceCulture);
            }
        }
        
        public static string CursorType {
            get {
                return ResourceManager.GetString("CursorType", resourceCulture);
            }
        }
        
        public static string CustomEventDataNewEventDefaultName {
            get {
                return ResourceManager.GetString("CustomEventDataNewEventDefaultName", resourceCulture);
            }
        }
        
        public static string CustomEventsDisabledDialogTitle {
            get {
                return ResourceManager.GetString("CustomEventsDisabledDialogTitle", resourceCulture);
            }
        }
        
        public static string CylinderOne {
            get {
                return ResourceManager.GetString("CylinderOne", resourceCulture);
            }
        }
        
        public static string CylinderPressure {
            get {
                return ResourceManager.GetString("CylinderPressure", resourceCulture);
            }
        }
        
        public static string CylinderTwo {
            get {
                return ResourceManager.GetString("CylinderTwo", resourceCulture);
            }
        }
        
        public static string CylinderWithOrder {
            get {
                return ResourceManager.GetString("CylinderWithOrder", resourceCulture);
            }
        }
        
        public static string Danger {
            get {
                return ResourceManager.GetString("Danger", resourceCulture);
            }
        }
        
        public static string Danger_Description {
            get {
                return ResourceManager.GetString("Danger_Description", resourceCulture);
            }
        }
        
        public static string Data {
            get {
                return ResourceManager.GetString("Data", resourceCulture);
            }
        }
        
        public static string DataAnnotations {
            get {
                return ResourceManager.GetString("DataAnnotations", resourceCulture);
            }
        }
        
        public static string Database {
            get {
                return ResourceManager.GetString("Database", resourceCulture);
            }
        }
        
        public static string DatabaseName {
            get {
                return ResourceManager.GetString("DatabaseName", resourceCulture);
            }
        }
        
        public static string DataCollectionOptions {
            get {
                return ResourceManager.GetString("DataCollectionOptions", resourceCulture);
            }
        }
        
        public static string DataCollectionOptionsPi {
            get {
                return ResourceManager.GetString("DataCollectionOptionsPi", resourceCulture);
            }
        }
        
        public static string DataCollectionOptionsXc {
            get {
                return ResourceManager.GetString("DataCollectionOptionsXc", resourceCulture);
            }
        }
        
        public static string DataDiodeConfigurationHeader {
            get {
                return ResourceManager.GetString("DataDiodeConfigurationHeader", resourceCulture);
            }
        }
        
        public static string DataDiodeSettings {
            get {
                return ResourceManager.GetString("DataDiodeSettings", resourceCulture);
            }
        }
        
        public static string DataDiodeSourceFolder {
            get {
                return ResourceManager.GetString("DataDiodeSourceFolder", resourceCulture);
            }
        }
        
        public static string DataDiodeStorageDestinationFolderDescription {
            get {
                return ResourceManager.GetString("DataDiodeStorageDestinationFolderDescription", resourceCulture);
            }
        }
        
        public static string DataError_InvalidRecord {
            get {
                return ResourceManager.GetString("DataError_InvalidRecord", resourceCulture);
            }
        }
        
        public static string DataError_ParsingFailure {
            get {
                return ResourceManager.GetString("DataError_ParsingFailure", resourceCulture);
            }
        }
        
        public static string DataHeader_DataType {
            get {
                return ResourceManager.GetString("DataHeader_DataType", resourceCulture);
            }
        }
        
        public static string DataHeader_Id {
            get {
                return ResourceManager.GetString("DataHeader_Id", resourceCulture);
            }
        }
        
        public static string DataHeader_SampleType {
            get {
                return ResourceManager.GetString("DataHeader_SampleType", resourceCulture);
            }
        }
        
        public static string DataHeader_Status {
            get {
                return ResourceManager.GetString("DataHeader_Status", resourceCulture);
            }
        }
        
        public static string DataHeader_Timestamp {
            get {
                return ResourceManager.GetString("DataHeader_Timestamp", resourceCulture);
            }
        }
        
        public static string DataHeader_Value {
            get {
                return ResourceManager.GetString("DataHeader_Value", resourceCulture);
            }
        }
        
        public static string DataRangeHD {
            get {
                return ResourceManager.GetString("DataRangeHD", resourceCulture);
            }
        }
        
        public static string DataRangeSD {
            get {
                return ResourceManager.GetString("DataRangeSD", resourceCulture);
            }
        }
        
        public static string DataTable {
            get {
                return ResourceManager.GetString("DataTable", resourceCulture);
            }
        }
        
        public static string DataTableDisplay {
            get {
                return ResourceManager.GetString("DataTableDisplay", resourceCulture);
            }
        }
        
        public static string DataTableReportHeader {
            get {
                return ResourceManager.GetString("DataTableReportHeader", resourceCulture);
            }
        }
        
        public static string DateTime {
            get {
                return ResourceManager.GetString("DateTime", resourceCulture);
            }
        }
        
        public static string DayDuration {
            get {
                return ResourceManager.GetString("DayDuration", resourceCulture);
            }
        }
        
        public static string DaysRemainingHD {
            get {
                return ResourceManager.GetString("DaysRemainingHD", resourceCulture);
            }
        }
        
        public static string DaysRemainingSD {
            get {
                return ResourceManager.GetString("DaysRemainingSD", resourceCulture);
            }
        }
        
        public static string Debug {
            get {
                return ResourceManager.GetString("Debug", resourceCulture);
            }
        }
        
        public static string DebugEventTaskPoolAlmostEmpty {
            get {
                return ResourceManager.GetString("DebugEventTaskPoolAlmostEmpty", resourceCulture);
            }
        }
        
        public static string Default3DView {
            get {
                return ResourceManager.GetString("Default3DView", resourceCulture);
            }
        }
        
        public static string DefaultConnectorIPAddress {
            get {
                return ResourceManager.GetString("DefaultConnectorIPAddress", resourceCulture);
            }
        }
        
        public static string DefaultIPAddress {
            get {
                return ResourceManager.GetString("DefaultIPAddress", resourceCulture);
            }
        }
        
        public static string DegreeFormat {
            get {
                return ResourceManager.GetString("DegreeFormat", resourceCulture);
            }
        }
        
        public static string Delete {
            get {
                return ResourceManager.GetString("Delete", resourceCulture);
            }
        }
        
        public static string DeleteButton {
            get {
                return ResourceManager.GetString("DeleteButton", resourceCulture);
            }
        }
        
        public static string DeletedItems {
            get {
                return ResourceManager.GetString("DeletedItems", resourceCulture);
            }
        }
        
        public static string DeleteMarker {
            get {
                return ResourceManager.GetString("DeleteMarker", resourceCulture);
            }
        }
        
        public static string DeleteQuickViewToolTip {
            get {
                return ResourceManager.GetString("DeleteQuickViewToolTip", resourceCulture);
            }
        }
        
        public static string DeltaSecondsFormatCMS {
            get {
                return ResourceManager.GetString("DeltaSecondsFormatCMS", resourceCulture);
            }
        }
        
        public static string Description {
            get {
                return ResourceManager.GetString("Description", resourceCulture);
            }
        }
        
        public static string DeviceType {
            get {
                return ResourceManager.GetString("DeviceType", resourceCulture);
            }
        }
        
        public static string DeviceType_DataDiode {
            get {
                return ResourceManager.GetString("DeviceType_DataDiode", resourceCulture);
            }
        }
        
        public static string DeviceType_SetpointConnector {
            get {
                return ResourceManager.GetString("DeviceType_SetpointConnector", resourceCulture);
            }
        }
        
        public static string DeviceType_Vc8000 {
            get {
                return ResourceManager.GetString("DeviceType_Vc8000", resourceCulture);
            }
        }
        
        public static string DeviceTypes {
            get {
                return ResourceManager.GetString("DeviceTypes", resourceCulture);
            }
        }
        
        public static string Diagnostics {
            get {
                return ResourceManager.GetString("Diagnostics", resourceCulture);
            }
        }
        
        public static string DiagramNode {
            get {
                return ResourceManager.GetString("DiagramNode", resourceCulture);
            }
        }
        
        public static string DifferenceItemText {
            get {
                return ResourceManager.GetString("DifferenceItemText", resourceCulture);
            }
        }
        
        public static string DirectHeader {
            get {
                return ResourceManager.GetString("DirectHeader", resourceCulture);
            }
        }
        
        public static string Direction {
            get {
                return ResourceManager.GetString("Direction", resourceCulture);
            }
        }
        
        public static string Disabled {
            get {
                return ResourceManager.GetString("Disabled", resourceCulture);
            }
        }
        
        public static string Disconnected {
            get {
                return ResourceManager.GetString("Disconnected", resourceCulture);
            }
        }
        
        public static string DiskCapacityGBHD {
            get {
                return ResourceManager.GetString("DiskCapacityGBHD", resourceCulture);
            }
        }
        
        public static string DiskCapacityGBSD {
            get {
                return ResourceManager.GetString("DiskCapacityGBSD", resourceCulture);
            }
        }
        
        public static string DiskMBpsReadHD {
            get {
                return ResourceManager.GetString("DiskMBpsReadHD", resourceCulture);
            }
        }
        
        public static string DiskMBpsReadSD {
            get {
                return ResourceManager.GetString("DiskMBpsReadSD", resourceCulture);
            }
        }
        
        public static string DiskMBpsWrittenHD {
            get {
                return ResourceManager.GetString("DiskMBpsWrittenHD", resourceCulture);
            }
        }
        
        public static string DiskMBpsWrittenSD {
            get {
                return ResourceManager.GetString("DiskMBpsWrittenSD", resourceCulture);
            }
        }
        
        public static string DiskReadRateHD {
            get {
                return ResourceManager.GetString("DiskReadRateHD", resourceCulture);
            }
        }
        
        public static string DiskReadRateSD {
            get {
                return ResourceManager.GetString("DiskReadRateSD", resourceCulture);
            }
        }
        
        public static string DiskWrittenRateHD {
            get {
                return ResourceManager.GetString("DiskWrittenRateHD", resourceCulture);
            }
        }
        
        public static string DiskWrittenRateSD {
            get {
                return ResourceManager.GetString("DiskWrittenRateSD", resourceCulture);
            }
        }
        
        public static string DisplacedVolume {
            get {
                return ResourceManager.GetString("DisplacedVolume", resourceCulture);
            }
        }
        
        public static string DisplacedVolumnsPlot {
            get {
                return ResourceManager.GetString("DisplacedVolumnsPlot", resourceCulture);
            }
        }
        
        public static string Displacement {
            get {
                return ResourceManager.GetString("Displacement", resourceCulture);
            }
        }
        
        public static string Display {
            get {
                return ResourceManager.GetString("Display", resourceCulture);
            }
        }
        
        public static string Division {
            get {
                return ResourceManager.GetString("Division", resourceCulture);
            }
        }
        
        public static string docx_fileDescription {
            get {
                return ResourceManager.GetString("docx_fileDescription", resourceCulture);
            }
        }
        
        public static string DomainNameString {
            get {
                return ResourceManager.GetString("DomainNameString", resourceCulture);
            }
        }
        
        public static string DoneButton {
            get {
                return ResourceManager.GetString("DoneButton", resourceCulture);
            }
        }
        
        public static string DuplicateIPAddress {
            get {
                return ResourceManager.GetString("DuplicateIPAddress", resourceCulture);
            }
        }
        
        public static string Edit {
            get {
                return ResourceManager.GetString("Edit", resourceCulture);
            }
        }
        
        public static string EditCustomEventData {
            get {
                return ResourceManager.GetString("EditCustomEventData", resourceCulture);
            }
        }
        
        public static string EditFileSettings {
            get {
                return ResourceManager.GetString("EditFileSettings", resourceCulture);
            }
        }
        
        public static string EditMarker {
            get {
                return ResourceManager.GetString("EditMarker", resourceCulture);
            }
        }
        
        public static string EditPiSettings {
            get {
                return ResourceManager.GetString("EditPiSettings", resourceCulture);
            }
        }
        
        public static string EditRackSettings {
            get {
                return ResourceManager.GetString("EditRackSettings", resourceCulture);
            }
        }
        
        public static string EightFiveThousand {
            get {
                return ResourceManager.GetString("EightFiveThousand", resourceCulture);
            }
        }
        
        public static string EightHundred {
            get {
                return ResourceManager.GetString("EightHundred", resourceCulture);
            }
        }
        
        public static string EightyThousand {
            get {
                return ResourceManager.GetString("EightyThousand", resourceCulture);
            }
        }
        
        public static string EmbeddedCPU {
            get {
                return ResourceManager.GetString("EmbeddedCPU", resourceCulture);
            }
        }
        
        public static string EmbeddedFreeMemory {
            get {
                return ResourceManager.GetString("EmbeddedFreeMemory", resourceCulture);
            }
        }
        
        public static string EmbeddedPrivateBytes {
            get {
                return ResourceManager.GetString("EmbeddedPrivateBytes", resourceCulture);
            }
        }
        
        public static string EmbeddedUpTime {
            get {
                return ResourceManager.GetString("EmbeddedUpTime", resourceCulture);
            }
        }
        
        public static string EmbeddedVirtualBytes {
            get {
                return ResourceManager.GetString("EmbeddedVirtualBytes", resourceCulture);
            }
        }
        
        public static string en {
            get {
                return ResourceManager.GetString("en", resourceCulture);
            }
        }
        
        public static string EnableDescriptorCalculations {
            get {
                return ResourceManager.GetString("EnableDescriptorCalculations", resourceCulture);
            }
        }
        
        public static string EnableDescriptorCalculationsToolTip {
            get {
                return ResourceManager.GetString("EnableDescriptorCalculationsToolTip", resourceCulture);
            }
        }
        
        public static string EnableFilter {
            get {
                return ResourceManager.GetString("EnableFilter", resourceCulture);
            }
        }
        
        public static string EnableWaveformFiltering {
            get {
                return ResourceManager.GetString("EnableWaveformFiltering", resourceCulture);
            }
        }
        
        public static string EndJob {
            get {
                return ResourceManager.GetString("EndJob", resourceCulture);
            }
        }
        
        public static string EndLabel {
            get {
                return ResourceManager.GetString("EndLabel", resourceCulture);
            }
        }
        
        public static string EndTime {
            get {
                return ResourceManager.GetString("EndTime", resourceCulture);
            }
        }
        
        public static string EngineeringBuildEndsInNDays {
            get {
                return ResourceManager.GetString("EngineeringBuildEndsInNDays", resourceCulture);
            }
        }
        
        public static string EngineeringBuildStatement {
            get {
                return ResourceManager.GetString("EngineeringBuildStatement", resourceCulture);
            }
        }
        
        public static string ErrorAdvisoryLabel {
            get {
                return ResourceManager.GetString("ErrorAdvisoryLabel", resourceCulture);
            }
        }
        
        public static string ErrorMessageCannotShowMoreStates {
            get {
                return ResourceManager.GetString("ErrorMessageCannotShowMoreStates", resourceCulture);
            }
        }
        
        public static string EthrAdptRcvedRate {
            get {
                return ResourceManager.GetString("EthrAdptRcvedRate", resourceCulture);
            }
        }
        
        public static string EthrAdptrSentRate {
            get {
                return ResourceManager.GetString("EthrAdptrSentRate", resourceCulture);
            }
        }
        
        public static string EventChannelType {
            get {
                return ResourceManager.GetString("EventChannelType", resourceCulture);
            }
        }
        
        public static string EventData {
            get {
                return ResourceManager.GetString("EventData", resourceCulture);
            }
        }
        
        public static string EventDirection {
            get {
                return ResourceManager.GetString("EventDirection", resourceCulture);
            }
        }
        
        public static string EventFrame {
            get {
                return ResourceManager.GetString("EventFrame", resourceCulture);
            }
        }
        
        public static string EventFrameCollectionRangeDefaultName {
            get {
                return ResourceManager.GetString("EventFrameCollectionRangeDefaultName", resourceCulture);
            }
        }
        
        public static string EventFrameReferences {
            get {
                return ResourceManager.GetString("EventFrameReferences", resourceCulture);
            }
        }
        
        public static string EventFrames {
            get {
                return ResourceManager.GetString("EventFrames", resourceCulture);
            }
        }
        
        public static string EventList {
            get {
                return ResourceManager.GetString("EventList", resourceCulture);
            }
        }
        
        public static string EventListOverwriting {
            get {
                return ResourceManager.GetString("EventListOverwriting", resourceCulture);
            }
        }
        
        public static string EventListOverwriting_Description {
            get {
                return ResourceManager.GetString("EventListOverwriting_Description", resourceCulture);
            }
        }
        
        public static string Events {
            get {
                return ResourceManager.GetString("Events", resourceCulture);
            }
        }
        
        public static string EventSeverity {
            get {
                return ResourceManager.GetString("EventSeverity", resourceCulture);
            }
        }
        
        public static string EventsToggle {
            get {
                return ResourceManager.GetString("EventsToggle", resourceCulture);
            }
        }
        
        public static string EventType {
            get {
                return ResourceManager.GetString("EventType", resourceCulture);
            }
        }
        
        public static string EventTypeNotFound {
            get {
                return ResourceManager.GetString("EventTypeNotFound", resourceCulture);
            }
        }
        
        public static string ExceptionOccurredError {
            get {
                return ResourceManager.GetString("ExceptionOccurredError", resourceCulture);
            }
        }
        
        public static string ExecuteConfigureDeviceLicenses {
            get {
                return ResourceManager.GetString("ExecuteConfigureDeviceLicenses", resourceCulture);
            }
        }
        
        public static string Exit {
            get {
                return ResourceManager.GetString("Exit", resourceCulture);
            }
        }
        
        public static string ExpandAll {
            get {
                return ResourceManager.GetString("ExpandAll", resourceCulture);
            }
        }
        
        public static string Export {
            get {
                return ResourceManager.GetString("Export", resourceCulture);
            }
        }
        
        public static string ExportAdapterSettings {
            get {
                return ResourceManager.GetString("ExportAdapterSettings", resourceCulture);
            }
        }
        
        public static string ExportAF {
            get {
                return ResourceManager.GetString("ExportAF", resourceCulture);
            }
        }
        
        public static string ExportAFAudit {
            get {
                return ResourceManager.GetString("ExportAFAudit", resourceCulture);
            }
        }
        
        public static string ExportAFData {
            get {
                return ResourceManager.GetString("ExportAFData", resourceCulture);
            }
        }
        
        public static string ExportAFReport {
            get {
                return ResourceManager.GetString("ExportAFReport", resourceCulture);
            }
        }
        
        public static string ExportAFToCsv {
            get {
                return ResourceManager.GetString("ExportAFToCsv", resourceCulture);
            }
        }
        
        public static string ExportAuditFileFormat {
            get {
                return ResourceManager.GetString("ExportAuditFileFormat", resourceCulture);
            }
        }
        
        public static string ExportAuditMenu {
            get {
                return ResourceManager.GetString("ExportAuditMenu", resourceCulture);
            }
        }
        
        public static string ExportBackwardsCompatibilityMessage {
            get {
                return ResourceManager.GetString("ExportBackwardsCompatibilityMessage", resourceCulture);
            }
        }
        
        public static string ExportCancelled {
            get {
                return ResourceManager.GetString("ExportCancelled", resourceCulture);
            }
        }
        
        public static string ExportCMSTagMap {
            get {
                return ResourceManager.GetString("ExportCMSTagMap", resourceCulture);
            }
        }
        
        public static string ExportCMSTagMapButton {
            get {
                return ResourceManager.GetString("ExportCMSTagMapButton", resourceCulture);
            }
        }
        
        public static string ExportCMSTagMapTooltip {
            get {
                return ResourceManager.GetString("ExportCMSTagMapTooltip", resourceCulture);
            }
        }
        
        public static string ExportComplete {
            get {
                return ResourceManager.GetString("ExportComplete", resourceCulture);
            }
        }
        
        public static string ExportConfiguration {
            get {
                return ResourceManager.GetString("ExportConfiguration", resourceCulture);
            }
        }
        
        public static string ExportCsvMenu {
            get {
                return ResourceManager.GetString("ExportCsvMenu", resourceCulture);
            }
        }
        
        public static string ExportData {
            get {
                return ResourceManager.GetString("ExportData", resourceCulture);
            }
        }
        
        public static string ExportDataFileFormat {
            get {
                return ResourceManager.GetString("ExportDataFileFormat", resourceCulture);
            }
        }
        
        public static string ExportDurationTooLongException {
            get {
                return ResourceManager.GetString("ExportDurationTooLongException", resourceCulture);
            }
        }
        
        public static string ExportEventData {
            get {
                return ResourceManager.GetString("ExportEventData", resourceCulture);
            }
        }
        
        public static string ExportFailure {
            get {
                return ResourceManager.GetString("ExportFailure", resourceCulture);
            }
        }
        
        public static string ExportFastTrendData {
            get {
                return ResourceManager.GetString("ExportFastTrendData", resourceCulture);
            }
        }
        
        public static string ExportFastTrendDataGroup {
            get {
                return ResourceManager.GetString("ExportFastTrendDataGroup", resourceCulture);
            }
        }
        
        public static string ExportFile {
            get {
                return ResourceManager.GetString("ExportFile", resourceCulture);
            }
        }
        
        public static string ExportFileName {
            get {
                return ResourceManager.GetString("ExportFileName", resourceCulture);
            }
        }
        
        public static string ExportFlushFailed {
            get {
                return ResourceManager.GetString("ExportFlushFailed", resourceCulture);
            }
        }
        
        public static string ExportingConfiguration {
            get {
                return ResourceManager.GetString("ExportingConfiguration", resourceCulture);
            }
        }
        
        public static string ExportingEvent {
            get {
                return ResourceManager.GetString("ExportingEvent", resourceCulture);
            }
        }
        
        public static string ExportingFastTrend {
            get {
                return ResourceManager.GetString("ExportingFastTrend", resourceCulture);
            }
        }
        
        public static string ExportingFastTrendGroup {
            get {
                return ResourceManager.GetString("ExportingFastTrendGroup", resourceCulture);
            }
        }
        
        public static string ExportingFolder {
            get {
                return ResourceManager.GetString("ExportingFolder", resourceCulture);
            }
        }
        
        public static string ExportingFTR {
            get {
                return ResourceManager.GetString("ExportingFTR", resourceCulture);
            }
        }
        
        public static string ExportingReference {
            get {
                return ResourceManager.GetString("ExportingReference", resourceCulture);
            }
        }
        
        public static string ExportingWaveform {
            get {
                return ResourceManager.GetString("ExportingWaveform", resourceCulture);
            }
        }
        
        public static string ExportingWaveformFastTrend {
            get {
                return ResourceManager.GetString("ExportingWaveformFastTrend", resourceCulture);
            }
        }
        
        public static string ExportPiTags {
            get {
                return ResourceManager.GetString("ExportPiTags", resourceCulture);
            }
        }
        
        public static string ExportPlotData {
            get {
                return ResourceManager.GetString("ExportPlotData", resourceCulture);
            }
        }
        
        public static string ExportQuickViewExplanation {
            get {
                return ResourceManager.GetString("ExportQuickViewExplanation", resourceCulture);
            }
        }
        
        public static string ExportQuickViews_Failed {
            get {
                return ResourceManager.GetString("ExportQuickViews_Failed", resourceCulture);
            }
        }
    }
}
