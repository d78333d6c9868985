namespace Setpoint.Core {
    using System;
    
    
    public partial class Strings {

        public static string ExportQuickViews_FoundNone {
            get {
                return ResourceManager.GetString("ExportQuickViews_FoundNone", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Export Quick Views.
        /// </summary>
        public static string ExportQuickViewTitle {
            get {
                return ResourceManager.GetString("ExportQuickViewTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Export Quick Views.
        /// </summary>
        public static string ExportQuickViewToolTip {
            get {
                return ResourceManager.GetString("ExportQuickViewToolTip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Export Reference &amp; Probe Data.
        /// </summary>
        public static string ExportReferenceData {
            get {
                return ResourceManager.GetString("ExportReferenceData", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Export Report.
        /// </summary>
        public static string ExportReport {
            get {
                return ResourceManager.GetString("ExportReport", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Comma Separated Data (*.csv).
        /// </summary>
        public static string ExportReportFileFormat {
            get {
                return ResourceManager.GetString("ExportReportFileFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to E&amp;xport Report....
        /// </summary>
        public static string ExportReportMenu {
            get {
                return ResourceManager.GetString("ExportReportMenu", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unknown data export error. Cannot export data.
        /// </summary>
        public static string ExportUnknownException {
            get {
                return ResourceManager.GetString("ExportUnknownException", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Validating data.
        /// </summary>
        public static string ExportValidateData {
            get {
                return ResourceManager.GetString("ExportValidateData", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Data validation failed.
        /// </summary>
        public static string ExportValidationFailed {
            get {
                return ResourceManager.GetString("ExportValidationFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Exporting Waveform Data.
        /// </summary>
        public static string ExportWaveformData {
            get {
                return ResourceManager.GetString("ExportWaveformData", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Writing File.
        /// </summary>
        public static string ExportWritingFile {
            get {
                return ResourceManager.GetString("ExportWritingFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Zipping File.
        /// </summary>
        public static string ExportZippingFile {
            get {
                return ResourceManager.GetString("ExportZippingFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed.
        /// </summary>
        public static string Failed {
            get {
                return ResourceManager.GetString("Failed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Connect: Failed to connect to selected Setpoint Servers.
        /// </summary>
        public static string FailedConnections {
            get {
                return ResourceManager.GetString("FailedConnections", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Failed to import AF Extensions.
        /// </summary>
        public static string FailedImportAfExtensions {
            get {
                return ResourceManager.GetString("FailedImportAfExtensions", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Export Tag Map: Failed to export each Machine signal tag association to the CMS tag.
        /// </summary>
        public static string FailedToExport {
            get {
                return ResourceManager.GetString("FailedToExport", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Export Tag Map: failed to write CMS Tag Map.
        /// </summary>
        public static string FailToExportCMSTagMap {
            get {
                return ResourceManager.GetString("FailToExportCMSTagMap", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Export Tag Map.
        /// </summary>
        public static string FailToExportCMSTagMapTitle {
            get {
                return ResourceManager.GetString("FailToExportCMSTagMapTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failure - Not OK.
        /// </summary>
        public static string FailureNotOK {
            get {
                return ResourceManager.GetString("FailureNotOK", resourceCulture);
            }
        }

        public static string FailureNotOk_Description {
            get {
                return ResourceManager.GetString("FailureNotOk_Description", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to False.
        /// </summary>
        public static string False {
            get {
                return ResourceManager.GetString("False", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Fifity.
        /// </summary>
        public static string Fifity {
            get {
                return ResourceManager.GetString("Fifity", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Fifteen Thousand.
        /// </summary>
        public static string FifteenThousand {
            get {
                return ResourceManager.GetString("FifteenThousand", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Fifty.
        /// </summary>
        public static string Fifty {
            get {
                return ResourceManager.GetString("Fifty", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Fifty-Five Thousand.
        /// </summary>
        public static string FiftyFiveThousand {
            get {
                return ResourceManager.GetString("FiftyFiveThousand", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Fifty Thousand.
        /// </summary>
        public static string FiftyThousand {
            get {
                return ResourceManager.GetString("FiftyThousand", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Appending data to the current session might not save the data in the event of a program crash..
        /// </summary>
        public static string FileAppendWarning {
            get {
                return ResourceManager.GetString("FileAppendWarning", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &amp;File.
        /// </summary>
        public static string FileMenu {
            get {
                return ResourceManager.GetString("FileMenu", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Filter.
        /// </summary>
        public static string Filter {
            get {
                return ResourceManager.GetString("Filter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1X Filter.
        /// </summary>
        public static string Filter1X {
            get {
                return ResourceManager.GetString("Filter1X", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Filter.
        /// </summary>
        public static string Filter2X {
            get {
                return ResourceManager.GetString("Filter2X", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Filtered.
        /// </summary>
        public static string Filtered {
            get {
                return ResourceManager.GetString("Filtered", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Filter Flagged Plots.
        /// </summary>
        public static string FilterFlaggedPlots {
            get {
                return ResourceManager.GetString("FilterFlaggedPlots", resourceCulture);
            }
        }
        
        public static string FilterNX {
            get {
                return ResourceManager.GetString("FilterNX", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Per Plot.
        /// </summary>
        public static string FilterNXLabel {
            get {
                return ResourceManager.GetString("FilterNXLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Five.
        /// </summary>
        public static string Five {
            get {
                return ResourceManager.GetString("Five", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Five Hundred.
        /// </summary>
        public static string FiveHundred {
            get {
                return ResourceManager.GetString("FiveHundred", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Five Thousand.
        /// </summary>
        public static string FiveThousand {
            get {
                return ResourceManager.GetString("FiveThousand", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Fixed Drive Location.
        /// </summary>
        public static string FixedDriveLocation {
            get {
                return ResourceManager.GetString("FixedDriveLocation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Flag Plot.
        /// </summary>
        public static string FlagPlot {
            get {
                return ResourceManager.GetString("FlagPlot", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Flattop.
        /// </summary>
        public static string Flattop {
            get {
                return ResourceManager.GetString("Flattop", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Following.
        /// </summary>
        public static string Following {
            get {
                return ResourceManager.GetString("Following", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to For All Plots.
        /// </summary>
        public static string ForAllPlots {
            get {
                return ResourceManager.GetString("ForAllPlots", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Forward.
        /// </summary>
        public static string Forward {
            get {
                return ResourceManager.GetString("Forward", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Four Hundred.
        /// </summary>
        public static string FourHundred {
            get {
                return ResourceManager.GetString("FourHundred", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Forty.
        /// </summary>
        public static string Fourty {
            get {
                return ResourceManager.GetString("Fourty", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Forty-Five Thousand.
        /// </summary>
        public static string FourtyFiveThousand {
            get {
                return ResourceManager.GetString("FourtyFiveThousand", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Forty Thousand.
        /// </summary>
        public static string FourtyThousand {
            get {
                return ResourceManager.GetString("FourtyThousand", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Free Space.
        /// </summary>
        public static string FreeSpaceInMBHD {
            get {
                return ResourceManager.GetString("FreeSpaceInMBHD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Free Space.
        /// </summary>
        public static string FreeSpaceInMBSD {
            get {
                return ResourceManager.GetString("FreeSpaceInMBSD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Front Panel.
        /// </summary>
        public static string FrontPanelAppTitle {
            get {
                return ResourceManager.GetString("FrontPanelAppTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error Advisory.
        /// </summary>
        public static string FSErrorAdvisoryLabel {
            get {
                return ResourceManager.GetString("FSErrorAdvisoryLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Information Advisory.
        /// </summary>
        public static string FSInfoAdvisoryLabel {
            get {
                return ResourceManager.GetString("FSInfoAdvisoryLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Full.
        /// </summary>
        public static string Full {
            get {
                return ResourceManager.GetString("Full", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Full Scale:.
        /// </summary>
        public static string FullScale {
            get {
                return ResourceManager.GetString("FullScale", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to fullscreen.
        /// </summary>
        public static string Fullscreen {
            get {
                return ResourceManager.GetString("Fullscreen", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Fullscreen (Ctrl+Alt+Enter to exit).
        /// </summary>
        public static string FullscreenToolTip {
            get {
                return ResourceManager.GetString("FullscreenToolTip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Firmware CRC took too long.
        /// </summary>
        public static string FW_Crc_Took_Too_Long_Error {
            get {
                return ResourceManager.GetString("FW_Crc_Took_Too_Long_Error", resourceCulture);
            }
        }
        
        public static string FW_Debug_List_Started {
            get {
                return ResourceManager.GetString("FW_Debug_List_Started", resourceCulture);
            }
        }
        
        public static string FW_Inhibit_State_Changed {
            get {
                return ResourceManager.GetString("FW_Inhibit_State_Changed", resourceCulture);
            }
        }
        
        public static string FW_Reset_State_Changed {
            get {
                return ResourceManager.GetString("FW_Reset_State_Changed", resourceCulture);
            }
        }
        
        public static string FW_TM_State_Changed {
            get {
                return ResourceManager.GetString("FW_TM_State_Changed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Gap.
        /// </summary>
        public static string Gap {
            get {
                return ResourceManager.GetString("Gap", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Gap.
        /// </summary>
        public static string GapHeader {
            get {
                return ResourceManager.GetString("GapHeader", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Gap Reference.
        /// </summary>
        public static string GapReference {
            get {
                return ResourceManager.GetString("GapReference", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Gp.
        /// </summary>
        public static string GapShort {
            get {
                return ResourceManager.GetString("GapShort", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Gas Force.
        /// </summary>
        public static string GasForce {
            get {
                return ResourceManager.GetString("GasForce", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to g (Gravity or 9.8066 m/s²).
        /// </summary>
        public static string Gen__g {
            get {
                return ResourceManager.GetString("Gen__g", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 100 Copper RTD.
        /// </summary>
        public static string Gen_100CopperRTD {
            get {
                return ResourceManager.GetString("Gen_100CopperRTD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 100 Platinum (0.385 RTD).
        /// </summary>
        public static string Gen_100Platinum0_385RTD {
            get {
                return ResourceManager.GetString("Gen_100Platinum0.385RTD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 100 Platinum (0.392 RTD).
        /// </summary>
        public static string Gen_100Platinum0_392RTD {
            get {
                return ResourceManager.GetString("Gen_100Platinum0.392RTD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 10 Copper RTD.
        /// </summary>
        public static string Gen_10CopperRTD {
            get {
                return ResourceManager.GetString("Gen_10CopperRTD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 120 Nickel RTD.
        /// </summary>
        public static string Gen_120NickelRTD {
            get {
                return ResourceManager.GetString("Gen_120NickelRTD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1X.
        /// </summary>
        public static string Gen_1X {
            get {
                return ResourceManager.GetString("Gen_1X", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1X Alert.
        /// </summary>
        public static string Gen_1XAlert {
            get {
                return ResourceManager.GetString("Gen_1XAlert", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1X Alert Over Setpoint.
        /// </summary>
        public static string Gen_1XAlertOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_1XAlertOverSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1X Alert Under Setpoint.
        /// </summary>
        public static string Gen_1XAlertUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_1XAlertUnderSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1X Amplitude.
        /// </summary>
        public static string Gen_1XAmplitude {
            get {
                return ResourceManager.GetString("Gen_1XAmplitude", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1X Current Value.
        /// </summary>
        public static string Gen_1XCurrentValue {
            get {
                return ResourceManager.GetString("Gen_1XCurrentValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1X Danger.
        /// </summary>
        public static string Gen_1XDanger {
            get {
                return ResourceManager.GetString("Gen_1XDanger", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1X Danger Over Setpoint.
        /// </summary>
        public static string Gen_1XDangerOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_1XDangerOverSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1X Danger Under Setpoint.
        /// </summary>
        public static string Gen_1XDangerUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_1XDangerUnderSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1X Data Valid.
        /// </summary>
        public static string Gen_1XDataValid {
            get {
                return ResourceManager.GetString("Gen_1XDataValid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1X Notch Filter.
        /// </summary>
        public static string Gen_1XNotchFilter {
            get {
                return ResourceManager.GetString("Gen_1XNotchFilter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1X Phase.
        /// </summary>
        public static string Gen_1XPhase {
            get {
                return ResourceManager.GetString("Gen_1XPhase", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1X Scaled Value.
        /// </summary>
        public static string Gen_1XScaledValue {
            get {
                return ResourceManager.GetString("Gen_1XScaledValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1X Tracking Filter.
        /// </summary>
        public static string Gen_1XTrackingFilter {
            get {
                return ResourceManager.GetString("Gen_1XTrackingFilter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1X Vector Amplitude Alert.
        /// </summary>
        public static string Gen_1XVectorAmplitudeAlert {
            get {
                return ResourceManager.GetString("Gen_1XVectorAmplitudeAlert", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1X Vector Amplitude Alert Over Setpoint.
        /// </summary>
        public static string Gen_1XVectorAmplitudeAlertOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_1XVectorAmplitudeAlertOverSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1X Vector Amplitude Alert Under Setpoint.
        /// </summary>
        public static string Gen_1XVectorAmplitudeAlertUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_1XVectorAmplitudeAlertUnderSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1X Vector Amplitude Current Value.
        /// </summary>
        public static string Gen_1XVectorAmplitudeCurrentValue {
            get {
                return ResourceManager.GetString("Gen_1XVectorAmplitudeCurrentValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1X Vector Amplitude Danger.
        /// </summary>
        public static string Gen_1XVectorAmplitudeDanger {
            get {
                return ResourceManager.GetString("Gen_1XVectorAmplitudeDanger", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1X Vector Amplitude Danger Over Setpoint.
        /// </summary>
        public static string Gen_1XVectorAmplitudeDangerOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_1XVectorAmplitudeDangerOverSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1X Vector Amplitude Danger Under Setpoint.
        /// </summary>
        public static string Gen_1XVectorAmplitudeDangerUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_1XVectorAmplitudeDangerUnderSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1X Vector Amplitude Data Valid.
        /// </summary>
        public static string Gen_1XVectorAmplitudeDataValid {
            get {
                return ResourceManager.GetString("Gen_1XVectorAmplitudeDataValid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1X Vector Amplitude Scaled Value.
        /// </summary>
        public static string Gen_1XVectorAmplitudeScaledValue {
            get {
                return ResourceManager.GetString("Gen_1XVectorAmplitudeScaledValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1X Vector Phase Alert.
        /// </summary>
        public static string Gen_1XVectorPhaseAlert {
            get {
                return ResourceManager.GetString("Gen_1XVectorPhaseAlert", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1X Vector Phase Alert Over Setpoint.
        /// </summary>
        public static string Gen_1XVectorPhaseAlertOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_1XVectorPhaseAlertOverSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1X Vector Phase Alert Under Setpoint.
        /// </summary>
        public static string Gen_1XVectorPhaseAlertUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_1XVectorPhaseAlertUnderSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1X Vector Phase Current Value.
        /// </summary>
        public static string Gen_1XVectorPhaseCurrentValue {
            get {
                return ResourceManager.GetString("Gen_1XVectorPhaseCurrentValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1X Vector Phase Danger.
        /// </summary>
        public static string Gen_1XVectorPhaseDanger {
            get {
                return ResourceManager.GetString("Gen_1XVectorPhaseDanger", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1X Vector Phase Danger Over Setpoint.
        /// </summary>
        public static string Gen_1XVectorPhaseDangerOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_1XVectorPhaseDangerOverSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1X Vector Phase Danger Under Setpoint.
        /// </summary>
        public static string Gen_1XVectorPhaseDangerUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_1XVectorPhaseDangerUnderSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1X Vector Phase Data Valid.
        /// </summary>
        public static string Gen_1XVectorPhaseDataValid {
            get {
                return ResourceManager.GetString("Gen_1XVectorPhaseDataValid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1X Vector Phase Scaled Value.
        /// </summary>
        public static string Gen_1XVectorPhaseScaledValue {
            get {
                return ResourceManager.GetString("Gen_1XVectorPhaseScaledValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 24V Probe Driver.
        /// </summary>
        public static string Gen_24VProbeDriver {
            get {
                return ResourceManager.GetString("Gen_24VProbeDriver", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 24v Proximity Switch.
        /// </summary>
        public static string Gen_24VProximitySwitch {
            get {
                return ResourceManager.GetString("Gen_24VProximitySwitch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 25mm cide.
        /// </summary>
        public static string Gen_25mmcide {
            get {
                return ResourceManager.GetString("Gen_25mmcide", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 25mm Extended Range.
        /// </summary>
        public static string Gen_25mmExtendedRange {
            get {
                return ResourceManager.GetString("Gen_25mmExtendedRange", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X.
        /// </summary>
        public static string Gen_2X {
            get {
                return ResourceManager.GetString("Gen_2X", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Alert.
        /// </summary>
        public static string Gen_2XAlert {
            get {
                return ResourceManager.GetString("Gen_2XAlert", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Alert Over Setpoint.
        /// </summary>
        public static string Gen_2XAlertOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_2XAlertOverSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Alert Under Setpoint.
        /// </summary>
        public static string Gen_2XAlertUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_2XAlertUnderSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Amplitude.
        /// </summary>
        public static string Gen_2XAmplitude {
            get {
                return ResourceManager.GetString("Gen_2XAmplitude", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Ball Spin.
        /// </summary>
        public static string Gen_2XBallSpin {
            get {
                return ResourceManager.GetString("Gen_2XBallSpin", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Ball Spin Alert.
        /// </summary>
        public static string Gen_2XBallSpinAlert {
            get {
                return ResourceManager.GetString("Gen_2XBallSpinAlert", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Ball Spin Alert Over Setpoint.
        /// </summary>
        public static string Gen_2XBallSpinAlertOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_2XBallSpinAlertOverSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Ball Spin Alert Under Setpoint.
        /// </summary>
        public static string Gen_2XBallSpinAlertUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_2XBallSpinAlertUnderSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Ball Spin Current Value.
        /// </summary>
        public static string Gen_2XBallSpinCurrentValue {
            get {
                return ResourceManager.GetString("Gen_2XBallSpinCurrentValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Ball Spin Danger.
        /// </summary>
        public static string Gen_2XBallSpinDanger {
            get {
                return ResourceManager.GetString("Gen_2XBallSpinDanger", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Ball Spin Danger Over Setpoint.
        /// </summary>
        public static string Gen_2XBallSpinDangerOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_2XBallSpinDangerOverSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Ball Spin Danger Under Setpoint.
        /// </summary>
        public static string Gen_2XBallSpinDangerUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_2XBallSpinDangerUnderSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Ball Spin Data Valid.
        /// </summary>
        public static string Gen_2XBallSpinDataValid {
            get {
                return ResourceManager.GetString("Gen_2XBallSpinDataValid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Ball Spin Scaled Value.
        /// </summary>
        public static string Gen_2XBallSpinScaledValue {
            get {
                return ResourceManager.GetString("Gen_2XBallSpinScaledValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Current Value.
        /// </summary>
        public static string Gen_2XCurrentValue {
            get {
                return ResourceManager.GetString("Gen_2XCurrentValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Danger.
        /// </summary>
        public static string Gen_2XDanger {
            get {
                return ResourceManager.GetString("Gen_2XDanger", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Danger Over Setpoint.
        /// </summary>
        public static string Gen_2XDangerOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_2XDangerOverSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Danger Under Setpoint.
        /// </summary>
        public static string Gen_2XDangerUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_2XDangerUnderSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Data Valid.
        /// </summary>
        public static string Gen_2XDataValid {
            get {
                return ResourceManager.GetString("Gen_2XDataValid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Phase.
        /// </summary>
        public static string Gen_2XPhase {
            get {
                return ResourceManager.GetString("Gen_2XPhase", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Scaled Value.
        /// </summary>
        public static string Gen_2XScaledValue {
            get {
                return ResourceManager.GetString("Gen_2XScaledValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Vector Amplitude Alert.
        /// </summary>
        public static string Gen_2XVectorAmplitudeAlert {
            get {
                return ResourceManager.GetString("Gen_2XVectorAmplitudeAlert", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Vector Amplitude Alert Over Setpoint.
        /// </summary>
        public static string Gen_2XVectorAmplitudeAlertOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_2XVectorAmplitudeAlertOverSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Vector Amplitude Alert Under Setpoint.
        /// </summary>
        public static string Gen_2XVectorAmplitudeAlertUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_2XVectorAmplitudeAlertUnderSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Vector Amplitude Current Value.
        /// </summary>
        public static string Gen_2XVectorAmplitudeCurrentValue {
            get {
                return ResourceManager.GetString("Gen_2XVectorAmplitudeCurrentValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Vector Amplitude Danger.
        /// </summary>
        public static string Gen_2XVectorAmplitudeDanger {
            get {
                return ResourceManager.GetString("Gen_2XVectorAmplitudeDanger", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Vector Amplitude Danger Over Setpoint.
        /// </summary>
        public static string Gen_2XVectorAmplitudeDangerOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_2XVectorAmplitudeDangerOverSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Vector Amplitude Danger Under Setpoint.
        /// </summary>
        public static string Gen_2XVectorAmplitudeDangerUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_2XVectorAmplitudeDangerUnderSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Vector Amplitude Data Valid.
        /// </summary>
        public static string Gen_2XVectorAmplitudeDataValid {
            get {
                return ResourceManager.GetString("Gen_2XVectorAmplitudeDataValid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Vector Amplitude Scaled Value.
        /// </summary>
        public static string Gen_2XVectorAmplitudeScaledValue {
            get {
                return ResourceManager.GetString("Gen_2XVectorAmplitudeScaledValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Vector Phase Alert.
        /// </summary>
        public static string Gen_2XVectorPhaseAlert {
            get {
                return ResourceManager.GetString("Gen_2XVectorPhaseAlert", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Vector Phase Alert Over Setpoint.
        /// </summary>
        public static string Gen_2XVectorPhaseAlertOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_2XVectorPhaseAlertOverSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Vector Phase Alert Under Setpoint.
        /// </summary>
        public static string Gen_2XVectorPhaseAlertUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_2XVectorPhaseAlertUnderSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Vector Phase Current Value.
        /// </summary>
        public static string Gen_2XVectorPhaseCurrentValue {
            get {
                return ResourceManager.GetString("Gen_2XVectorPhaseCurrentValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Vector Phase Danger.
        /// </summary>
        public static string Gen_2XVectorPhaseDanger {
            get {
                return ResourceManager.GetString("Gen_2XVectorPhaseDanger", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Vector Phase Danger Over Setpoint.
        /// </summary>
        public static string Gen_2XVectorPhaseDangerOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_2XVectorPhaseDangerOverSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Vector Phase Danger Under Setpoint.
        /// </summary>
        public static string Gen_2XVectorPhaseDangerUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_2XVectorPhaseDangerUnderSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Vector Phase Data Valid.
        /// </summary>
        public static string Gen_2XVectorPhaseDataValid {
            get {
                return ResourceManager.GetString("Gen_2XVectorPhaseDataValid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2X Vector Phase Scaled Value.
        /// </summary>
        public static string Gen_2XVectorPhaseScaledValue {
            get {
                return ResourceManager.GetString("Gen_2XVectorPhaseScaledValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 3.3V or 5V Logic.
        /// </summary>
        public static string Gen_3_3Vor5VLogic {
            get {
                return ResourceManager.GetString("Gen_3.3Vor5VLogic", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 35mm cide.
        /// </summary>
        public static string Gen_35mmcide {
            get {
                return ResourceManager.GetString("Gen_35mmcide", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 35mm Extended Range.
        /// </summary>
        public static string Gen_35mmExtendedRange {
            get {
                return ResourceManager.GetString("Gen_35mmExtendedRange", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 50mm cide.
        /// </summary>
        public static string Gen_50mmcide {
            get {
                return ResourceManager.GetString("Gen_50mmcide", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 50mm Extended Range.
        /// </summary>
        public static string Gen_50mmExtendedRange {
            get {
                return ResourceManager.GetString("Gen_50mmExtendedRange", resourceCulture);
            }
        }
        
        public static string Gen_5485C105mVins {
            get {
                return ResourceManager.GetString("Gen_5485C105mVins", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 5485C  = 145mV/in/s.
        /// </summary>
        public static string Gen_5485C145mVins {
            get {
                return ResourceManager.GetString("Gen_5485C145mVins", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 5485C  = 150mV/in/s.
        /// </summary>
        public static string Gen_5485C150mVins {
            get {
                return ResourceManager.GetString("Gen_5485C150mVins", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 5485C  = 200mV/in/s.
        /// </summary>
        public static string Gen_5485C200mVins {
            get {
                return ResourceManager.GetString("Gen_5485C200mVins", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to A.
        /// </summary>
        public static string Gen_A {
            get {
                return ResourceManager.GetString("Gen_A", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to About Setpoint.
        /// </summary>
        public static string Gen_AboutSoftware {
            get {
                return ResourceManager.GetString("Gen_AboutSoftware", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Absolute Measurements.
        /// </summary>
        public static string Gen_AbsolutePressureMeasurements {
            get {
                return ResourceManager.GetString("Gen_AbsolutePressureMeasurements", resourceCulture);
            }
        }
        
        public static string Gen_Acceleration {
            get {
                return ResourceManager.GetString("Gen_Acceleration", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Async Acceleration.
        /// </summary>
        public static string Gen_AccelerationAsyncWaveform {
            get {
                return ResourceManager.GetString("Gen_AccelerationAsyncWaveform", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Acceleration.
        /// </summary>
        public static string Gen_AccelerationMeasurements {
            get {
                return ResourceManager.GetString("Gen_AccelerationMeasurements", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sync Acceleration.
        /// </summary>
        public static string Gen_AccelerationSyncWaveform {
            get {
                return ResourceManager.GetString("Gen_AccelerationSyncWaveform", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ACMH.
        /// </summary>
        public static string Gen_ACMH {
            get {
                return ResourceManager.GetString("Gen_ACMH", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Acoustic Overall.
        /// </summary>
        public static string Gen_Acoustic {
            get {
                return ResourceManager.GetString("Gen_Acoustic", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Actual Cubic Meters per Hour.
        /// </summary>
        public static string Gen_ActualCubicMetersperHour {
            get {
                return ResourceManager.GetString("Gen_ActualCubicMetersperHour", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Adaptor Overall.
        /// </summary>
        public static string Gen_AdapterOverall {
            get {
                return ResourceManager.GetString("Gen_AdapterOverall", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to nX Phase.
        /// </summary>
        public static string Gen_AddableNxPhaseMeasurement {
            get {
                return ResourceManager.GetString("Gen_AddableNxPhaseMeasurement", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add Bookmark.
        /// </summary>
        public static string Gen_AddBookmark {
            get {
                return ResourceManager.GetString("Gen_AddBookmark", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Extended: nX Vector Amplitude Alert.
        /// </summary>
        public static string Gen_AddednXVectorAmplitudeAlert {
            get {
                return ResourceManager.GetString("Gen_AddednXVectorAmplitudeAlert", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Extended: nX Vector Amplitude Alert Over Setpoint.
        /// </summary>
        public static string Gen_AddednXVectorAmplitudeAlertOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_AddednXVectorAmplitudeAlertOverSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Extended: nX Vector Amplitude Alert Under Setpoint.
        /// </summary>
        public static string Gen_AddednXVectorAmplitudeAlertUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_AddednXVectorAmplitudeAlertUnderSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Extended: nX Vector Amplitude Current Value.
        /// </summary>
        public static string Gen_AddednXVectorAmplitudeCurrentValue {
            get {
                return ResourceManager.GetString("Gen_AddednXVectorAmplitudeCurrentValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Extended: nX Vector Amplitude Danger.
        /// </summary>
        public static string Gen_AddednXVectorAmplitudeDanger {
            get {
                return ResourceManager.GetString("Gen_AddednXVectorAmplitudeDanger", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Extended: nX Vector Amplitude Danger Over Setpoint.
        /// </summary>
        public static string Gen_AddednXVectorAmplitudeDangerOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_AddednXVectorAmplitudeDangerOverSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Extended: nX Vector Amplitude Danger Under Setpoint.
        /// </summary>
        public static string Gen_AddednXVectorAmplitudeDangerUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_AddednXVectorAmplitudeDangerUnderSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Extended: nX Vector Amplitude Data Valid.
        /// </summary>
        public static string Gen_AddednXVectorAmplitudeDataValid {
            get {
                return ResourceManager.GetString("Gen_AddednXVectorAmplitudeDataValid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Extended: nX Vector Amplitude Scaled Value.
        /// </summary>
        public static string Gen_AddednXVectorAmplitudeScaledValue {
            get {
                return ResourceManager.GetString("Gen_AddednXVectorAmplitudeScaledValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Extended: nX Vector Phase Alert.
        /// </summary>
        public static string Gen_AddednXVectorPhaseAlert {
            get {
                return ResourceManager.GetString("Gen_AddednXVectorPhaseAlert", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Extended: nX Vector Phase Alert Over Setpoint.
        /// </summary>
        public static string Gen_AddednXVectorPhaseAlertOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_AddednXVectorPhaseAlertOverSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Extended: nX Vector Phase Alert Under Setpoint.
        /// </summary>
        public static string Gen_AddednXVectorPhaseAlertUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_AddednXVectorPhaseAlertUnderSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Extended: nX Vector Phase Current Value.
        /// </summary>
        public static string Gen_AddednXVectorPhaseCurrentValue {
            get {
                return ResourceManager.GetString("Gen_AddednXVectorPhaseCurrentValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Extended: nX Vector Phase Danger.
        /// </summary>
        public static string Gen_AddednXVectorPhaseDanger {
            get {
                return ResourceManager.GetString("Gen_AddednXVectorPhaseDanger", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Extended: nX Vector Phase Danger Over Setpoint.
        /// </summary>
        public static string Gen_AddednXVectorPhaseDangerOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_AddednXVectorPhaseDangerOverSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Extended: nX Vector Phase Danger Under Setpoint.
        /// </summary>
        public static string Gen_AddednXVectorPhaseDangerUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_AddednXVectorPhaseDangerUnderSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Extended: nX Vector Phase Data Valid.
        /// </summary>
        public static string Gen_AddednXVectorPhaseDataValid {
            get {
                return ResourceManager.GetString("Gen_AddednXVectorPhaseDataValid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Extended: nX Vector Phase Scaled Value.
        /// </summary>
        public static string Gen_AddednXVectorPhaseScaledValue {
            get {
                return ResourceManager.GetString("Gen_AddednXVectorPhaseScaledValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add Reference.
        /// </summary>
        public static string Gen_AddReference {
            get {
                return ResourceManager.GetString("Gen_AddReference", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Aero Scaled.
        /// </summary>
        public static string Gen_AeroAccel {
            get {
                return ResourceManager.GetString("Gen_AeroAccel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Async Aero Acceleration.
        /// </summary>
        public static string Gen_AeroAccelAsyncWaveform {
            get {
                return ResourceManager.GetString("Gen_AeroAccelAsyncWaveform", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sync Aero Acceleration.
        /// </summary>
        public static string Gen_AeroAccelSyncWaveform {
            get {
                return ResourceManager.GetString("Gen_AeroAccelSyncWaveform", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Aeroderivative.
        /// </summary>
        public static string Gen_Aeroderivative {
            get {
                return ResourceManager.GetString("Gen_Aeroderivative", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Aero Velocity.
        /// </summary>
        public static string Gen_AeroVelocity {
            get {
                return ResourceManager.GetString("Gen_AeroVelocity", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Async Aero Velocity.
        /// </summary>
        public static string Gen_AeroVelocityAsyncWaveform {
            get {
                return ResourceManager.GetString("Gen_AeroVelocityAsyncWaveform", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sync Aero Velocity.
        /// </summary>
        public static string Gen_AeroVelocitySyncWaveform {
            get {
                return ResourceManager.GetString("Gen_AeroVelocitySyncWaveform", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to A/F to Adapter.
        /// </summary>
        public static string Gen_AFtoAdapter {
            get {
                return ResourceManager.GetString("Gen_AFtoAdapter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Aggregate Status.
        /// </summary>
        public static string Gen_AggregateStatus {
            get {
                return ResourceManager.GetString("Gen_AggregateStatus", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Air Gap.
        /// </summary>
        public static string Gen_AirGapPlot {
            get {
                return ResourceManager.GetString("Gen_AirGapPlot", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Alarm/Event Log Sequence Number.
        /// </summary>
        public static string Gen_AlarmEventSequenceNumber {
            get {
                return ResourceManager.GetString("Gen_AlarmEventSequenceNumber", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Alarm Marker.
        /// </summary>
        public static string Gen_AlarmMarker {
            get {
                return ResourceManager.GetString("Gen_AlarmMarker", resourceCulture);
            }
        }
    }
}
