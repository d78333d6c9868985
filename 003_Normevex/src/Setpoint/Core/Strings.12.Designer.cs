namespace Setpoint.Core {
    using System;
    
    
    public partial class Strings {
        
        /// <summary>
        ///   Looks up a localized string similar to Setpoint message service..
        /// </summary>
        public static string RMS_Description {
            get {
                return ResourceManager.GetString("RMS_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rod Load.
        /// </summary>
        public static string RodLoad {
            get {
                return ResourceManager.GetString("RodLoad", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rod Load Post Processing Section.
        /// </summary>
        public static string RodLoadDisplay {
            get {
                return ResourceManager.GetString("RodLoadDisplay", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rod Load.
        /// </summary>
        public static string RodLoadTitle {
            get {
                return ResourceManager.GetString("RodLoadTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rod Position.
        /// </summary>
        public static string RodPosition {
            get {
                return ResourceManager.GetString("RodPosition", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rod Position Post Processing Section.
        /// </summary>
        public static string RodPositionDisplay {
            get {
                return ResourceManager.GetString("RodPositionDisplay", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rod Position.
        /// </summary>
        public static string RodPositionTitle {
            get {
                return ResourceManager.GetString("RodPositionTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reverse the direction of the measurement..
        /// </summary>
        public static string RodReverseTooltip {
            get {
                return ResourceManager.GetString("RodReverseTooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Root.
        /// </summary>
        public static string Root {
            get {
                return ResourceManager.GetString("Root", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The physical location of the root directory of the File-based database. The Setpoint CMS Query Service must be restarted for changes to Database Location to take effect..
        /// </summary>
        public static string RootPathDescription {
            get {
                return ResourceManager.GetString("RootPathDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Speed Profile.
        /// </summary>
        public static string RotorProfile {
            get {
                return ResourceManager.GetString("RotorProfile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to RPM Scale Maximum.
        /// </summary>
        public static string RPMScaleMaximum {
            get {
                return ResourceManager.GetString("RPMScaleMaximum", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to  Rise / underswing.
        /// </summary>
        public static string ru {
            get {
                return ResourceManager.GetString("ru", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rule.
        /// </summary>
        public static string Rule {
            get {
                return ResourceManager.GetString("Rule", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Running.
        /// </summary>
        public static string Running {
            get {
                return ResourceManager.GetString("Running", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Run Test.
        /// </summary>
        public static string RunTest {
            get {
                return ResourceManager.GetString("RunTest", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 960 samples per cycle (2 ksps).
        /// </summary>
        public static string Samples960 {
            get {
                return ResourceManager.GetString("Samples960", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Startup Delay and Mode.
        /// </summary>
        public static string SAMStartupDelayAndMode {
            get {
                return ResourceManager.GetString("SAMStartupDelayAndMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Save.
        /// </summary>
        public static string Save {
            get {
                return ResourceManager.GetString("Save", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Save Adapter Settings File.
        /// </summary>
        public static string SaveAdapterSettingsFileTitle {
            get {
                return ResourceManager.GetString("SaveAdapterSettingsFileTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to CSV (Comma Separated)|*.csv.
        /// </summary>
        public static string SaveAsFilterCSV {
            get {
                return ResourceManager.GetString("SaveAsFilterCSV", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Save As: CMS Tag Map.
        /// </summary>
        public static string SaveAsTitleExportCMSTagMap {
            get {
                return ResourceManager.GetString("SaveAsTitleExportCMSTagMap", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You have made changes to the Advanced Attribute settings. Do you want to save your changes?.
        /// </summary>
        public static string SaveAttributeChangesQuestion {
            get {
                return ResourceManager.GetString("SaveAttributeChangesQuestion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Save BBT Message Files.
        /// </summary>
        public static string SaveBulkFilesTitle {
            get {
                return ResourceManager.GetString("SaveBulkFilesTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Save Bulk File Transfer.
        /// </summary>
        public static string SaveBulkFileTransfer {
            get {
                return ResourceManager.GetString("SaveBulkFileTransfer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Do you want to keep the changes?.
        /// </summary>
        public static string SaveChangesQuestion {
            get {
                return ResourceManager.GetString("SaveChangesQuestion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Save Audit Download File.
        /// </summary>
        public static string SaveExportAuditFileTitle {
            get {
                return ResourceManager.GetString("SaveExportAuditFileTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Save Export CSV File.
        /// </summary>
        public static string SaveExportCsvFileTitle {
            get {
                return ResourceManager.GetString("SaveExportCsvFileTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Save Export Data File.
        /// </summary>
        public static string SaveExportDataFileTitle {
            get {
                return ResourceManager.GetString("SaveExportDataFileTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Save Normevex Report.
        /// </summary>
        public static string SaveExportReportFileTitle {
            get {
                return ResourceManager.GetString("SaveExportReportFileTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Save File Format.
        /// </summary>
        public static string SaveFileFormat {
            get {
                return ResourceManager.GetString("SaveFileFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Save Setpoint Configuration File.
        /// </summary>
        public static string SaveSetpointConfigurationFile {
            get {
                return ResourceManager.GetString("SaveSetpointConfigurationFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Save Setpoint CSV Data File.
        /// </summary>
        public static string SaveSetpointCSVDataFile {
            get {
                return ResourceManager.GetString("SaveSetpointCSVDataFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Save Setpoint Matrix Programmer File.
        /// </summary>
        public static string SaveSetpointNormevexFile {
            get {
                return ResourceManager.GetString("SaveSetpointNormevexFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Saving exported files.
        /// </summary>
        public static string SavingExportFiles {
            get {
                return ResourceManager.GetString("SavingExportFiles", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Scale Preference.
        /// </summary>
        public static string ScalePreference {
            get {
                return ResourceManager.GetString("ScalePreference", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Scales.
        /// </summary>
        public static string Scales {
            get {
                return ResourceManager.GetString("Scales", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Scale Type.
        /// </summary>
        public static string ScaleType {
            get {
                return ResourceManager.GetString("ScaleType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Scan Time.
        /// </summary>
        public static string ScanTimeText {
            get {
                return ResourceManager.GetString("ScanTimeText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SD.
        /// </summary>
        public static string SD {
            get {
                return ResourceManager.GetString("SD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;B&gt;Action Required:&lt;/B&gt;&lt;BR&gt;Save the data on the SD card. Ensure the SD card is present in the proper slot, as shown in figure 1, before restarting (cycling power) the Setpoint Collector..
        /// </summary>
        public static string SDCardEventFailed {
            get {
                return ResourceManager.GetString("SDCardEventFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No action required.&lt;br&gt;Normal operation, the SD card became available to store data..
        /// </summary>
        public static string SDCardEventInstalled {
            get {
                return ResourceManager.GetString("SDCardEventInstalled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No action required.&lt;br&gt;Normal operation, no SD card is present in storage..
        /// </summary>
        public static string SDCardEventNotInstalled {
            get {
                return ResourceManager.GetString("SDCardEventNotInstalled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No action required.&lt;br&gt;Normal operation, the SD card is rotating and storing new collected data, overwriting the oldest data..
        /// </summary>
        public static string SDCardEventOverwriting {
            get {
                return ResourceManager.GetString("SDCardEventOverwriting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SD Collection.
        /// </summary>
        public static string SDCollector {
            get {
                return ResourceManager.GetString("SDCollector", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SD Card Free Space (MB).
        /// </summary>
        public static string SDFreeSpaceInMB {
            get {
                return ResourceManager.GetString("SDFreeSpaceInMB", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Search.
        /// </summary>
        public static string Search {
            get {
                return ResourceManager.GetString("Search", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Search here....
        /// </summary>
        public static string SearchDefaultText {
            get {
                return ResourceManager.GetString("SearchDefaultText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Second Duration.
        /// </summary>
        public static string SecondDuration {
            get {
                return ResourceManager.GetString("SecondDuration", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Export {0} {0,plural, =1 {second} other {seconds}}.
        /// </summary>
        public static string SecondsFormatCMS {
            get {
                return ResourceManager.GetString("SecondsFormatCMS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to s.
        /// </summary>
        public static string SecondSymbol {
            get {
                return ResourceManager.GetString("SecondSymbol", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Segment.
        /// </summary>
        public static string Segment {
            get {
                return ResourceManager.GetString("Segment", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Segments.
        /// </summary>
        public static string Segments {
            get {
                return ResourceManager.GetString("Segments", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select Bookmark.
        /// </summary>
        public static string SelectBookmark {
            get {
                return ResourceManager.GetString("SelectBookmark", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Selected Assets.
        /// </summary>
        public static string SelectedAssets {
            get {
                return ResourceManager.GetString("SelectedAssets", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0}x{1}.
        /// </summary>
        public static string SelectedPageFormat {
            get {
                return ResourceManager.GetString("SelectedPageFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select Page(s).
        /// </summary>
        public static string SelectPage {
            get {
                return ResourceManager.GetString("SelectPage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select Point(s).
        /// </summary>
        public static string SelectPoints {
            get {
                return ResourceManager.GetString("SelectPoints", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select Template.
        /// </summary>
        public static string SelectTemplate {
            get {
                return ResourceManager.GetString("SelectTemplate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Self Test Passed.
        /// </summary>
        public static string SelfTestPassed {
            get {
                return ResourceManager.GetString("SelfTestPassed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;B&gt;Action Required:&lt;/B&gt;&lt;br&gt;Stop using the SD card. Contact support..
        /// </summary>
        public static string SelfTestPassed_Description {
            get {
                return ResourceManager.GetString("SelfTestPassed_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Send.
        /// </summary>
        public static string Send {
            get {
                return ResourceManager.GetString("Send", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sent bandwidth limit is based on high definition X axis and buffered features. This value shows amount of memory needed to execute a {0}..
        /// </summary>
        public static string SentBndwthHD {
            get {
                return ResourceManager.GetString("SentBndwthHD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sent bandwidth limit is not based on high definition X axis or buffered features. This value shows amount of memory needed to execute a {0}..
        /// </summary>
        public static string SentBndwthSD {
            get {
                return ResourceManager.GetString("SentBndwthSD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Service.
        /// </summary>
        public static string Service {
            get {
                return ResourceManager.GetString("Service", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The service did not start in a timely fashion.&lt;br&gt;Check that the service has been correctly installed..
        /// </summary>
        public static string ServiceDidNotStartError {
            get {
                return ResourceManager.GetString("ServiceDidNotStartError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The service did not start in a timely fashion.&lt;br&gt;Check that the service has been correctly installed..
        /// </summary>
        public static string ServiceDidNotStartError1 {
            get {
                return ResourceManager.GetString("ServiceDidNotStartError1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The service did not start in a timely fashion.&lt;br&gt;Check that the service has been correctly installed..
        /// </summary>
        public static string ServiceDidNotStartError2 {
            get {
                return ResourceManager.GetString("ServiceDidNotStartError2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The service failed to start properly..
        /// </summary>
        public static string ServiceFailToStart {
            get {
                return ResourceManager.GetString("ServiceFailToStart", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The service is not running and cannot be connected to.
        /// </summary>
        public static string ServiceIsNotRunning {
            get {
                return ResourceManager.GetString("ServiceIsNotRunning", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Do you want to start the service?.
        /// </summary>
        public static string ServiceIsNotRunning_Start {
            get {
                return ResourceManager.GetString("ServiceIsNotRunning_Start", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The service must be started in order to configure database information. Would you like to start the service and continue configuration?.
        /// </summary>
        public static string ServiceMustBeStarted {
            get {
                return ResourceManager.GetString("ServiceMustBeStarted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Services.
        /// </summary>
        public static string ServicesDlg {
            get {
                return ResourceManager.GetString("ServicesDlg", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Service Setup Error.
        /// </summary>
        public static string ServiceSetupError {
            get {
                return ResourceManager.GetString("ServiceSetupError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to An unexpected error occurred while trying to set up the service..
        /// </summary>
        public static string ServiceSetupException {
            get {
                return ResourceManager.GetString("ServiceSetupException", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Service stopped.
        /// </summary>
        public static string ServiceStopped {
            get {
                return ResourceManager.GetString("ServiceStopped", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Set Cursor.
        /// </summary>
        public static string SetCursor {
            get {
                return ResourceManager.GetString("SetCursor", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The position that the cursors marking start and end time will be set to.
        /// </summary>
        public static string SetCursorDateText {
            get {
                return ResourceManager.GetString("SetCursorDateText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Set Cursors.
        /// </summary>
        public static string SetCursors {
            get {
                return ResourceManager.GetString("SetCursors", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The position that the cursors marking start and end time will be set to.
        /// </summary>
        public static string SetCursorTimeText {
            get {
                return ResourceManager.GetString("SetCursorTimeText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Set Global Database.
        /// </summary>
        public static string SetGlobalDatabase {
            get {
                return ResourceManager.GetString("SetGlobalDatabase", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Setpoint.
        /// </summary>
        public static string Setpoint {
            get {
                return ResourceManager.GetString("Setpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Setpoint Database Name.
        /// </summary>
        public static string Setpoint_Database_Name {
            get {
                return ResourceManager.GetString("Setpoint_Database_Name", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The name of the CMS (Setpoint) database that will be connected to. Leave empty to connect to the first database found at the set database location..
        /// </summary>
        public static string Setpoint_Database_Name_Description {
            get {
                return ResourceManager.GetString("Setpoint_Database_Name_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to find Setpoint Connector service..
        /// </summary>
        public static string SetpointConnectorNotFound {
            get {
                return ResourceManager.GetString("SetpointConnectorNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Setpoint Adapter Multiply Factor.
        /// </summary>
        public static string SetpointMultiply {
            get {
                return ResourceManager.GetString("SetpointMultiply", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Make a copy of Setpoint tags to be used in downstream systems..
        /// </summary>
        public static string SetpointMultiply_Description {
            get {
                return ResourceManager.GetString("SetpointMultiply_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bookmark.
        /// </summary>
        public static string SetpointTemplateName_Bookmark {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Bookmark", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Asset Configuration.
        /// </summary>
        public static string SetpointTemplateName_Category_ElementAsset {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Category_ElementAsset", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bearing Configuration.
        /// </summary>
        public static string SetpointTemplateName_Category_ElementBearing {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Category_ElementBearing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Diagram Configuration.
        /// </summary>
        public static string SetpointTemplateName_Category_ElementDiagram {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Category_ElementDiagram", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Device Event.
        /// </summary>
        public static string SetpointTemplateName_Category_ElementEvent {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Category_ElementEvent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Instrument Configuration.
        /// </summary>
        public static string SetpointTemplateName_Category_ElementInstrumentRoot {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Category_ElementInstrumentRoot", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Measurement Configuration.
        /// </summary>
        public static string SetpointTemplateName_Category_ElementMeasurement {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Category_ElementMeasurement", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Point Configuration.
        /// </summary>
        public static string SetpointTemplateName_Category_ElementPoint {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Category_ElementPoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rack Configuration.
        /// </summary>
        public static string SetpointTemplateName_Category_ElementRack {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Category_ElementRack", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Recip Cylinder Configuration.
        /// </summary>
        public static string SetpointTemplateName_Category_ElementRecipCylinder {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Category_ElementRecipCylinder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Recip Throw Configuration.
        /// </summary>
        public static string SetpointTemplateName_Category_ElementRecipThrow {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Category_ElementRecipThrow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reference Data.
        /// </summary>
        public static string SetpointTemplateName_Category_ElementReferenceData {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Category_ElementReferenceData", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Service.
        /// </summary>
        public static string SetpointTemplateName_Category_ElementService {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Category_ElementService", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Waveform Configuration.
        /// </summary>
        public static string SetpointTemplateName_Category_ElementWaveform {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Category_ElementWaveform", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Alarm Configuration.
        /// </summary>
        public static string SetpointTemplateName_Category_EventFrameAlarm {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Category_EventFrameAlarm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Notes.
        /// </summary>
        public static string SetpointTemplateName_Category_EventFrameReferenceData {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Category_EventFrameReferenceData", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to System.
        /// </summary>
        public static string SetpointTemplateName_Category_EventFrameSystem {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Category_EventFrameSystem", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to REB Point Configuration.
        /// </summary>
        public static string SetpointTemplateName_Category_REBPoint {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Category_REBPoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Element.
        /// </summary>
        public static string SetpointTemplateName_Element {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Element", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Asset Configuration.
        /// </summary>
        public static string SetpointTemplateName_Element_Asset {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Element_Asset", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Asset Configuration.
        /// </summary>
        public static string SetpointTemplateName_Element_AssetMode {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Element_AssetMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bearing Configuration.
        /// </summary>
        public static string SetpointTemplateName_Element_Bearing {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Element_Bearing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cylinder Configuration.
        /// </summary>
        public static string SetpointTemplateName_Element_Cylinder {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Element_Cylinder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Diagram Configuration.
        /// </summary>
        public static string SetpointTemplateName_Element_Diagram {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Element_Diagram", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Element _ .
        /// </summary>
        public static string SetpointTemplateName_Element_Display {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Element_Display", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hydro Channel Configuration.
        /// </summary>
        public static string SetpointTemplateName_Element_HydroChannel {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Element_HydroChannel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hydro Generator Configuration.
        /// </summary>
        public static string SetpointTemplateName_Element_HydroGenerator {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Element_HydroGenerator", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Instrument Configuration.
        /// </summary>
        public static string SetpointTemplateName_Element_InstrumentRoot {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Element_InstrumentRoot", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Measurement Configuration.
        /// </summary>
        public static string SetpointTemplateName_Element_Measurement {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Element_Measurement", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Point Configuration.
        /// </summary>
        public static string SetpointTemplateName_Element_Point {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Element_Point", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rack Configuration.
        /// </summary>
        public static string SetpointTemplateName_Element_Rack {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Element_Rack", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Service.
        /// </summary>
        public static string SetpointTemplateName_Element_Service {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Element_Service", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Stateful Machine Configuration.
        /// </summary>
        public static string SetpointTemplateName_Element_StatefulMachine {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Element_StatefulMachine", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Recip Throw Configuration.
        /// </summary>
        public static string SetpointTemplateName_Element_Throw {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Element_Throw", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Waveform Configuration.
        /// </summary>
        public static string SetpointTemplateName_Element_Waveform {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Element_Waveform", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Device Type.
        /// </summary>
        public static string SetpointTemplateName_Enumeration_DeviceType {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Enumeration_DeviceType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Device Type.
        /// </summary>
        public static string SetpointTemplateName_Enumeration_DeviceType_Duplicate_1_ {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Enumeration_DeviceType_Duplicate[1]", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Direction Of Rotation.
        /// </summary>
        public static string SetpointTemplateName_Enumeration_DirectionOfRotation {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Enumeration_DirectionOfRotation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Increasing or Decreasing.
        /// </summary>
        public static string SetpointTemplateName_Enumeration_EventDirection {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Enumeration_EventDirection", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Event Severity.
        /// </summary>
        public static string SetpointTemplateName_Enumeration_EventSeverity {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Enumeration_EventSeverity", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Event Type.
        /// </summary>
        public static string SetpointTemplateName_Enumeration_EventType {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Enumeration_EventType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Orientation Direction.
        /// </summary>
        public static string SetpointTemplateName_Enumeration_OrientationDirection {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Enumeration_OrientationDirection", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pole Count Direction.
        /// </summary>
        public static string SetpointTemplateName_Enumeration_PoleCountDirection {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Enumeration_PoleCountDirection", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cylinder Offset Type.
        /// </summary>
        public static string SetpointTemplateName_Enumeration_RecipOffsetType {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Enumeration_RecipOffsetType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Piston Material.
        /// </summary>
        public static string SetpointTemplateName_Enumeration_RecipPistonMaterialType {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Enumeration_RecipPistonMaterialType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Recip Throw Frame Type.
        /// </summary>
        public static string SetpointTemplateName_Enumeration_RecipThrowFrameType {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Enumeration_RecipThrowFrameType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Setpoint Method.
        /// </summary>
        public static string SetpointTemplateName_Enumeration_SetpointMethod {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Enumeration_SetpointMethod", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Shaft Reference Location.
        /// </summary>
        public static string SetpointTemplateName_Enumeration_ShaftReferenceLocation {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Enumeration_ShaftReferenceLocation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sub-Unit.
        /// </summary>
        public static string SetpointTemplateName_Enumeration_SubUnit {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Enumeration_SubUnit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Waveform Types.
        /// </summary>
        public static string SetpointTemplateName_Enumeration_WaveformTypes {
            get {
                return ResourceManager.GetString("SetpointTemplateName_Enumeration_WaveformTypes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Event.
        /// </summary>
        public static string SetpointTemplateName_EventFrame_Event {
            get {
                return ResourceManager.GetString("SetpointTemplateName_EventFrame_Event", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Job.
        /// </summary>
        public static string SetpointTemplateName_EventFrame_Job {
            get {
                return ResourceManager.GetString("SetpointTemplateName_EventFrame_Job", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reference Data.
        /// </summary>
        public static string SetpointTemplateName_EventFrame_ReferenceData {
            get {
                return ResourceManager.GetString("SetpointTemplateName_EventFrame_ReferenceData", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Note.
        /// </summary>
        public static string SetpointTemplateName_EventFrame_ReferenceDataChild {
            get {
                return ResourceManager.GetString("SetpointTemplateName_EventFrame_ReferenceDataChild", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to State.
        /// </summary>
        public static string SetpointTemplateName_EventFrame_StateEvent {
            get {
                return ResourceManager.GetString("SetpointTemplateName_EventFrame_StateEvent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to REB Channel.
        /// </summary>
        public static string SetpointTemplateName_REBChannelTemplate {
            get {
                return ResourceManager.GetString("SetpointTemplateName_REBChannelTemplate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Speed.
        /// </summary>
        public static string SetpointTemplateName_ReferenceType_Speed {
            get {
                return ResourceManager.GetString("SetpointTemplateName_ReferenceType_Speed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to XY.
        /// </summary>
        public static string SetpointTemplateName_ReferenceType_XY {
            get {
                return ResourceManager.GetString("SetpointTemplateName_ReferenceType_XY", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pair.
        /// </summary>
        public static string SetpointTemplateName_ReferenceTypeCategory_Pair {
            get {
                return ResourceManager.GetString("SetpointTemplateName_ReferenceTypeCategory_Pair", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Speed.
        /// </summary>
        public static string SetpointTemplateName_ReferenceTypeCategory_Speed {
            get {
                return ResourceManager.GetString("SetpointTemplateName_ReferenceTypeCategory_Speed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Set Time.
        /// </summary>
        public static string SetTime {
            get {
                return ResourceManager.GetString("SetTime", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Settings.
        /// </summary>
        public static string Settings {
            get {
                return ResourceManager.GetString("Settings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Setup.
        /// </summary>
        public static string Setup {
            get {
                return ResourceManager.GetString("Setup", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 75 thousand.
        /// </summary>
        public static string SeventyFiveThousand {
            get {
                return ResourceManager.GetString("SeventyFiveThousand", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 70 thousand.
        /// </summary>
        public static string SeventyThousand {
            get {
                return ResourceManager.GetString("SeventyThousand", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Shaft Centerline.
        /// </summary>
        public static string ShaftCenterline {
            get {
                return ResourceManager.GetString("ShaftCenterline", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Shaft Centerline Post Processing Section.
        /// </summary>
        public static string ShaftCenterlineDisplay {
            get {
                return ResourceManager.GetString("ShaftCenterlineDisplay", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Shaft Centerline.
        /// </summary>
        public static string ShaftCenterlinePlot {
            get {
                return ResourceManager.GetString("ShaftCenterlinePlot", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Share Data.
        /// </summary>
        public static string ShareData {
            get {
                return ResourceManager.GetString("ShareData", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Shared / Direct Connection.
        /// </summary>
        public static string SharedOrDirectConnection {
            get {
                return ResourceManager.GetString("SharedOrDirectConnection", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Shared or Direct Connection / Output Direct Group Line.
        /// </summary>
        public static string SharedOrOutputDirectGroupLineConnection {
            get {
                return ResourceManager.GetString("SharedOrOutputDirectGroupLineConnection", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show.
        /// </summary>
        public static string Show {
            get {
                return ResourceManager.GetString("Show", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show 2X Plots.
        /// </summary>
        public static string Show2XPlots {
            get {
                return ResourceManager.GetString("Show2XPlots", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show 3D Plot Walls.
        /// </summary>
        public static string Show3DPlotWallsToggle {
            get {
                return ResourceManager.GetString("Show3DPlotWallsToggle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show Adiabatic Curves.
        /// </summary>
        public static string ShowAdiabaticCurvesToggle {
            get {
                return ResourceManager.GetString("ShowAdiabaticCurvesToggle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show Alarm Limits.
        /// </summary>
        public static string ShowAlarmLimitsToggle {
            get {
                return ResourceManager.GetString("ShowAlarmLimitsToggle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show All.
        /// </summary>
        public static string ShowAll {
            get {
                return ResourceManager.GetString("ShowAll", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show All Trend Measurements.
        /// </summary>
        public static string ShowAllTrendMeasurements {
            get {
                return ResourceManager.GetString("ShowAllTrendMeasurements", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show All Waveforms.
        /// </summary>
        public static string ShowAllWaveforms {
            get {
                return ResourceManager.GetString("ShowAllWaveforms", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show Asset Path.
        /// </summary>
        public static string ShowAssetPath {
            get {
                return ResourceManager.GetString("ShowAssetPath", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show Displaced Volume.
        /// </summary>
        public static string ShowDisplacedVolume {
            get {
                return ResourceManager.GetString("ShowDisplacedVolume", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show 4 Plots per Page.
        /// </summary>
        public static string ShowFourPlotsPerPage {
            get {
                return ResourceManager.GetString("ShowFourPlotsPerPage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show Full Plot Header.
        /// </summary>
        public static string ShowFullPlotHeader {
            get {
                return ResourceManager.GetString("ShowFullPlotHeader", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show Full Spectrum.
        /// </summary>
        public static string ShowFullSpectrum {
            get {
                return ResourceManager.GetString("ShowFullSpectrum", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show Help.
        /// </summary>
        public static string ShowHelp {
            get {
                return ResourceManager.GetString("ShowHelp", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to launch Setpoint Explorer help content:.
        /// </summary>
        public static string ShowHelpFailedMessage {
            get {
                return ResourceManager.GetString("ShowHelpFailedMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show Min / Max / Avg Header.
        /// </summary>
        public static string ShowMinMaxAvgHeader {
            get {
                return ResourceManager.GetString("ShowMinMaxAvgHeader", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show Notes.
        /// </summary>
        public static string ShowNotes {
            get {
                return ResourceManager.GetString("ShowNotes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show NX Plots.
        /// </summary>
        public static string ShowNXPlots {
            get {
                return ResourceManager.GetString("ShowNXPlots", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show One Plot per Page.
        /// </summary>
        public static string ShowOnePlotPerPage {
            get {
                return ResourceManager.GetString("ShowOnePlotPerPage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show Orders of Running Speed.
        /// </summary>
        public static string ShowOrdersOfRunningSpeed {
            get {
                return ResourceManager.GetString("ShowOrdersOfRunningSpeed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show Polar Time.
        /// </summary>
        public static string ShowPolarTime {
            get {
                return ResourceManager.GetString("ShowPolarTime", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show REB Markers.
        /// </summary>
        public static string ShowRebMarkersToggle {
            get {
                return ResourceManager.GetString("ShowRebMarkersToggle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Shaft Centerline Time.
        /// </summary>
        public static string ShowShaftCenterlineTime {
            get {
                return ResourceManager.GetString("ShowShaftCenterlineTime", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show Time.
        /// </summary>
        public static string ShowTime {
            get {
                return ResourceManager.GetString("ShowTime", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show Time Range.
        /// </summary>
        public static string ShowTimeRange {
            get {
                return ResourceManager.GetString("ShowTimeRange", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show Title.
        /// </summary>
        public static string ShowTitle {
            get {
                return ResourceManager.GetString("ShowTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show 2 Plots per Page.
        /// </summary>
        public static string ShowTwoPlotsPerPage {
            get {
                return ResourceManager.GetString("ShowTwoPlotsPerPage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Show 2 Plots per Page (Vertical).
        /// </summary>
        public static string ShowTwoPlotsPerPageVertical {
            get {
                return ResourceManager.GetString("ShowTwoPlotsPerPageVertical", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sideband.
        /// </summary>
        public static string SidebandItemText {
            get {
                return ResourceManager.GetString("SidebandItemText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Simulator.
        /// </summary>
        public static string Simulator {
            get {
                return ResourceManager.GetString("Simulator", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Single Item.
        /// </summary>
        public static string SingleItemText {
            get {
                return ResourceManager.GetString("SingleItemText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 6 Hundred Seconds.
        /// </summary>
        public static string SixHundredSeconds {
            get {
                return ResourceManager.GetString("SixHundredSeconds", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 6 Months.
        /// </summary>
        public static string SixMonths {
            get {
                return ResourceManager.GetString("SixMonths", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1.6 thousand.
        /// </summary>
        public static string SixteenHundred {
            get {
                return ResourceManager.GetString("SixteenHundred", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 65 thousand.
        /// </summary>
        public static string SixtyFiveThousand {
            get {
                return ResourceManager.GetString("SixtyFiveThousand", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 6.4 thousand.
        /// </summary>
        public static string SixtyFourHundered {
            get {
                return ResourceManager.GetString("SixtyFourHundered", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 60 seconds.
        /// </summary>
        public static string SixtySeconds {
            get {
                return ResourceManager.GetString("SixtySeconds", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 60 thousand.
        /// </summary>
        public static string SixtyThousand {
            get {
                return ResourceManager.GetString("SixtyThousand", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ID.
        /// </summary>
        public static string Slot {
            get {
                return ResourceManager.GetString("Slot", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Slot ID failure.
        /// </summary>
        public static string SlotIDfailure {
            get {
                return ResourceManager.GetString("SlotIDfailure", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;B&gt;Action Required:&lt;/B&gt;&lt;br&gt;Stop using the SD card. Contact support..
        /// </summary>
        public static string SlotIdFailure_Description {
            get {
                return ResourceManager.GetString("SlotIdFailure_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Slow Roll.
        /// </summary>
        public static string Slow_Roll {
            get {
                return ResourceManager.GetString("Slow_Roll", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Slow Roll.
        /// </summary>
        public static string Slow_RollShort {
            get {
                return ResourceManager.GetString("Slow_RollShort", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Small Trend.
        /// </summary>
        public static string SmallTrend {
            get {
                return ResourceManager.GetString("SmallTrend", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sort Rules.
        /// </summary>
        public static string SortRulesToolTip {
            get {
                return ResourceManager.GetString("SortRulesToolTip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sound.
        /// </summary>
        public static string Sound {
            get {
                return ResourceManager.GetString("Sound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Connection to Setpoint Personal Advisor is severed. Please close dialogs to reestablish connection.
        ///Problem:  {0}.
        /// </summary>
        public static string SPADisconnectedMessage {
            get {
                return ResourceManager.GetString("SPADisconnectedMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Setpoint Notification.
        /// </summary>
        public static string SPADisconnectedTitle {
            get {
                return ResourceManager.GetString("SPADisconnectedTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Special Alarm Inhibit.
        /// </summary>
        public static string SpecialAlarmInhibit {
            get {
                return ResourceManager.GetString("SpecialAlarmInhibit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Higher &amp; lower minimum alarm limits for different machine states using inhibit tags..
        /// </summary>
        public static string SpecialAlarmInhibit_Description {
            get {
                return ResourceManager.GetString("SpecialAlarmInhibit_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SPECTRAL BAND.
        /// </summary>
        public static string SPECTRALBAND {
            get {
                return ResourceManager.GetString("SPECTRALBAND", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Spectral Band Collection.
        /// </summary>
        public static string SpectralBandCollection {
            get {
                return ResourceManager.GetString("SpectralBandCollection", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Spectral Display Limit.
        /// </summary>
        public static string SpectralDisplayLimit {
            get {
                return ResourceManager.GetString("SpectralDisplayLimit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Spectrum.
        /// </summary>
        public static string Spectrum {
            get {
                return ResourceManager.GetString("Spectrum", resourceCulture);
            }
        }
    }
}
