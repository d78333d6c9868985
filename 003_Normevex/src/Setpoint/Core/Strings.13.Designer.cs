namespace Setpoint.Core {
    using System;
    
    
    /// <summary>
    ///   Strongly-typed and parameterized string resources.
    /// </summary>
    public partial class Strings {
        
        /// <summary>
        ///   Looks up a localized string similar to Spectrum Display.
        /// </summary>
        public static string SpectrumDisplay {
            get {
                return ResourceManager.GetString("SpectrumDisplay", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Spectrum Plots.
        /// </summary>
        public static string SpectrumPlots {
            get {
                return ResourceManager.GetString("SpectrumPlots", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Spectrums.
        /// </summary>
        public static string Spectrums {
            get {
                return ResourceManager.GetString("Spectrums", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to RPM.
        /// </summary>
        public static string SpectrumSubUnits {
            get {
                return ResourceManager.GetString("SpectrumSubUnits", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Spectrum Window Type.
        /// </summary>
        public static string SpectrumWindowType {
            get {
                return ResourceManager.GetString("SpectrumWindowType", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Speed.
        /// </summary>
        public static string Speed {
            get {
                return ResourceManager.GetString("Speed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Speed Header.
        /// </summary>
        public static string SpeedHeader {
            get {
                return ResourceManager.GetString("SpeedHeader", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 1X ({0}).
        /// </summary>
        public static string SR1XHeader {
            get {
                return ResourceManager.GetString("SR1XHeader", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 1X Phase.
        /// </summary>
        public static string SR1XPhaseHeader {
            get {
                return ResourceManager.GetString("SR1XPhaseHeader", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 2X ({0}).
        /// </summary>
        public static string SR2XHeader {
            get {
                return ResourceManager.GetString("SR2XHeader", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 2X Phase.
        /// </summary>
        public static string SR2XPhaseHeader {
            get {
                return ResourceManager.GetString("SR2XPhaseHeader", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to NX ({0}).
        /// </summary>
        public static string SRNXHeader {
            get {
                return ResourceManager.GetString("SRNXHeader", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to NX Phase.
        /// </summary>
        public static string SRNXPhaseHeader {
            get {
                return ResourceManager.GetString("SRNXPhaseHeader", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Rack delayed.
        /// </summary>
        public static string StaleRack {
            get {
                return ResourceManager.GetString("StaleRack", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Standard.
        /// </summary>
        public static string Standard {
            get {
                return ResourceManager.GetString("Standard", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Standard.
        /// </summary>
        public static string StandardColors {
            get {
                return ResourceManager.GetString("StandardColors", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Start.
        /// </summary>
        public static string Start {
            get {
                return ResourceManager.GetString("Start", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Start Here.
        /// </summary>
        public static string StartHere {
            get {
                return ResourceManager.GetString("StartHere", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Background:.
        /// </summary>
        public static string StartHereBackgroundHeader {
            get {
                return ResourceManager.GetString("StartHereBackgroundHeader", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Setpoint is a flexible display program. Various settings allow your units of measurement to be tailored to suit your preferences.
        /// </summary>
        public static string StartHereBackgroundText {
            get {
                return ResourceManager.GetString("StartHereBackgroundText", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Close.
        /// </summary>
        public static string StartHereCloseText {
            get {
                return ResourceManager.GetString("StartHereCloseText", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to You have selected  &quot;{0}&quot;. Setpoint will restart and apply your language of choice.
        /// </summary>
        public static string StartHereLangaugeSelectedMessage {
            get {
                return ResourceManager.GetString("StartHereLangaugeSelectedMessage", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Language Selected.
        /// </summary>
        public static string StartHereLangaugeSelectedTitle {
            get {
                return ResourceManager.GetString("StartHereLangaugeSelectedTitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Language Preference.
        /// </summary>
        public static string StartHereLanguagePreference {
            get {
                return ResourceManager.GetString("StartHereLanguagePreference", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Language Preference:.
        /// </summary>
        public static string StartHereLanguagePreferenceHeader {
            get {
                return ResourceManager.GetString("StartHereLanguagePreferenceHeader", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Plot Groups:.
        /// </summary>
        public static string StartHerePlotGroupsHeader {
            get {
                return ResourceManager.GetString("StartHerePlotGroupsHeader", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Various pieces of information are available for review in Setpoint. It can become overwhelming to see all of this in one place. The plot groups are a way to subdivide and organize the information into logical subsets.
        /// </summary>
        public static string StartHerePlotGroupsText {
            get {
                return ResourceManager.GetString("StartHerePlotGroupsText", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Enable compessor map view.
        /// </summary>
        public static string StartHereShowCompressorMapText {
            get {
                return ResourceManager.GetString("StartHereShowCompressorMapText", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Enable hydro view.
        /// </summary>
        public static string StartHereShowHydroText {
            get {
                return ResourceManager.GetString("StartHereShowHydroText", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Enable recip view.
        /// </summary>
        public static string StartHereShowRecipText {
            get {
                return ResourceManager.GetString("StartHereShowRecipText", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Enable transient view.
        /// </summary>
        public static string StartHereShowTransientText {
            get {
                return ResourceManager.GetString("StartHereShowTransientText", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Setpoint gathers and calculates data about compressors and related equipment. The various plots display this data so that it can be read and understood by people. To help achieve this, several plot groups are available. Each group can be enabled or disabled. The ones both disabled and enabled can be reordered.
        /// </summary>
        public static string StartHereSummary {
            get {
                return ResourceManager.GetString("StartHereSummary", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Units of Measure.
        /// </summary>
        public static string StartHereUnitsOfMeasureHeader {
            get {
                return ResourceManager.GetString("StartHereUnitsOfMeasureHeader", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Setpoint provides a wide ranage of measurement quantities. Each can have its own custom unit. You can either select a pre-defined group or go through each unit individually and adjust its value.
        /// </summary>
        public static string StartHereUnitsOfMeasureText {
            get {
                return ResourceManager.GetString("StartHereUnitsOfMeasureText", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Imperial.
        /// </summary>
        public static string StartHereUseImperialUnitsButtonText {
            get {
                return ResourceManager.GetString("StartHereUseImperialUnitsButtonText", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Imperial Units.
        /// </summary>
        public static string StartHereUseImperialUnitsCaption {
            get {
                return ResourceManager.GetString("StartHereUseImperialUnitsCaption", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to You have selected to use imperial units. If you change your mind later you can change the unit of measure in the Settings window.
        /// </summary>
        public static string StartHereUseImperialUnitsMessage {
            get {
                return ResourceManager.GetString("StartHereUseImperialUnitsMessage", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Standard.
        /// </summary>
        public static string StartHereUseStandardUnitsButtonText {
            get {
                return ResourceManager.GetString("StartHereUseStandardUnitsButtonText", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Standard Units.
        /// </summary>
        public static string StartHereUseStandardUnitsCaption {
            get {
                return ResourceManager.GetString("StartHereUseStandardUnitsCaption", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to You have selected to use standard units. If you change your mind later you can change the unit of measure in the Settings window.
        /// </summary>
        public static string StartHereUseStandardUnitsMessage {
            get {
                return ResourceManager.GetString("StartHereUseStandardUnitsMessage", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Start Here.
        /// </summary>
        public static string StartHereWindowTitle {
            get {
                return ResourceManager.GetString("StartHereWindowTitle", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Start Job.
        /// </summary>
        public static string StartJob {
            get {
                return ResourceManager.GetString("StartJob", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Start Service.
        /// </summary>
        public static string StartService {
            get {
                return ResourceManager.GetString("StartService", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Start Time.
        /// </summary>
        public static string StartTime {
            get {
                return ResourceManager.GetString("StartTime", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Startup.
        /// </summary>
        public static string Startup {
            get {
                return ResourceManager.GetString("Startup", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to State Based Annotations.
        /// </summary>
        public static string StateBasedAnnotations {
            get {
                return ResourceManager.GetString("StateBasedAnnotations", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to State Based Toggle.
        /// </summary>
        public static string StateBasedToggle {
            get {
                return ResourceManager.GetString("StateBasedToggle", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Compressor {0} has entered the {1} state..
        /// </summary>
        public static string StateChangeMessageTemplate {
            get {
                return ResourceManager.GetString("StateChangeMessageTemplate", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to State Filter Selection.
        /// </summary>
        public static string StateFilterSelection {
            get {
                return ResourceManager.GetString("StateFilterSelection", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Static Data.
        /// </summary>
        public static string StaticData {
            get {
                return ResourceManager.GetString("StaticData", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Static Data.
        /// </summary>
        public static string StaticDataGroup {
            get {
                return ResourceManager.GetString("StaticDataGroup", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Stator Profile.
        /// </summary>
        public static string StatorProfile {
            get {
                return ResourceManager.GetString("StatorProfile", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Status.
        /// </summary>
        public static string Status {
            get {
                return ResourceManager.GetString("Status", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Steady State Detector.
        /// </summary>
        public static string SteadyState {
            get {
                return ResourceManager.GetString("SteadyState", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Steel.
        /// </summary>
        public static string Steel {
            get {
                return ResourceManager.GetString("Steel", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Steel.
        /// </summary>
        public static string Steel_Description {
            get {
                return ResourceManager.GetString("Steel_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Stopped.
        /// </summary>
        public static string Stopped {
            get {
                return ResourceManager.GetString("Stopped", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Stopped not recording data.
        /// </summary>
        public static string StoppedNotRecordingData {
            get {
                return ResourceManager.GetString("StoppedNotRecordingData", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Stop Service.
        /// </summary>
        public static string StopService {
            get {
                return ResourceManager.GetString("StopService", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Stream file processor in error.
        /// </summary>
        public static string StreamProcessorError {
            get {
                return ResourceManager.GetString("StreamProcessorError", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to String.
        /// </summary>
        public static string String {
            get {
                return ResourceManager.GetString("String", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Sub Hour Duration.
        /// </summary>
        public static string SubHourDuration {
            get {
                return ResourceManager.GetString("SubHourDuration", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Sub Second Duration.
        /// </summary>
        public static string SubSecondDuration {
            get {
                return ResourceManager.GetString("SubSecondDuration", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Suppress Events to AF.
        /// </summary>
        public static string SuppressEventsToAF {
            get {
                return ResourceManager.GetString("SuppressEventsToAF", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Determines whether or not generated events on this asset will be transmitted back to PI AF.
        /// </summary>
        public static string SuppressEventsToAFTooltip {
            get {
                return ResourceManager.GetString("SuppressEventsToAFTooltip", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Suppress Setting Rack Time.
        /// </summary>
        public static string SuppressSettingRackTime {
            get {
                return ResourceManager.GetString("SuppressSettingRackTime", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Determines whether or not data acquisition racks will have their system time overwritten by the Setpoint host when new sampletime messages are sent (e.g. on system startup).
        /// </summary>
        public static string SuppressSettingRackTimeTooltip {
            get {
                return ResourceManager.GetString("SuppressSettingRackTimeTooltip", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Synchronous.
        /// </summary>
        public static string Synchronous {
            get {
                return ResourceManager.GetString("Synchronous", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Sync Server Time.
        /// </summary>
        public static string SyncServerTime {
            get {
                return ResourceManager.GetString("SyncServerTime", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to System.
        /// </summary>
        public static string System {
            get {
                return ResourceManager.GetString("System", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to System Event Collector Failure.
        /// </summary>
        public static string SystemEventCollectorFailure {
            get {
                return ResourceManager.GetString("SystemEventCollectorFailure", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to System Events.
        /// </summary>
        public static string SystemEvents {
            get {
                return ResourceManager.GetString("SystemEvents", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to System Event Task Pool Almost Empty.
        /// </summary>
        public static string SystemEventTaskPoolAlmostEmpty {
            get {
                return ResourceManager.GetString("SystemEventTaskPoolAlmostEmpty", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to System Monitor Not Communicating.
        /// </summary>
        public static string SystemMonitorNotCommunicating {
            get {
                return ResourceManager.GetString("SystemMonitorNotCommunicating", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Determines whether or not this Setpoint server has a communicating system monitor..
        /// </summary>
        public static string SystemMonitorNotCommunicating_Description {
            get {
                return ResourceManager.GetString("SystemMonitorNotCommunicating_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to System Toggle.
        /// </summary>
        public static string SystemToggle {
            get {
                return ResourceManager.GetString("SystemToggle", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Target.
        /// </summary>
        public static string Target {
            get {
                return ResourceManager.GetString("Target", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Temperature.
        /// </summary>
        public static string Temperature {
            get {
                return ResourceManager.GetString("Temperature", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Alert.
        /// </summary>
        public static string TemplateName_Attribute_Alert {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Alert", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Ambient Pressure.
        /// </summary>
        public static string TemplateName_Attribute_AmbientPressure {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_AmbientPressure", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Typically set `scope=Asset` to allow resolution based on reporting scope.
        /// </summary>
        public static string TemplateName_Attribute_AmbientPressure_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_AmbientPressure_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Asset_Reference.
        /// </summary>
        public static string TemplateName_Attribute_Asset_Reference {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Asset_Reference", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Average Angle.
        /// </summary>
        public static string TemplateName_Attribute_AverageAngle {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_AverageAngle", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Average Angle.
        /// </summary>
        public static string TemplateName_Attribute_AverageAngle_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_AverageAngle_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Average Discharge Temp.
        /// </summary>
        public static string TemplateName_Attribute_AverageDischargeTemp {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_AverageDischargeTemp", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Typically set `scope=Asset` to allow resolution based on reporting scope.
        /// </summary>
        public static string TemplateName_Attribute_AverageDischargeTemp_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_AverageDischargeTemp_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Average Reference Temp.
        /// </summary>
        public static string TemplateName_Attribute_AverageReferenceTemp {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_AverageReferenceTemp", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Typically set `scope=Asset` to allow resolution based on reporting scope.
        /// </summary>
        public static string TemplateName_Attribute_AverageReferenceTemp_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_AverageReferenceTemp_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Average Suction Temp.
        /// </summary>
        public static string TemplateName_Attribute_AverageSuctionTemp {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_AverageSuctionTemp", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Typically set `scope=Asset` to allow resolution based on reporting scope.
        /// </summary>
        public static string TemplateName_Attribute_AverageSuctionTemp_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_AverageSuctionTemp_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Bandpass Waveform.
        /// </summary>
        public static string TemplateName_Attribute_BandpassWaveform {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_BandpassWaveform", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Bearing_First.
        /// </summary>
        public static string TemplateName_Attribute_Bearing_First {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Bearing_First", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Typically set `scope=Asset` to allow resolution based on reporting scope.
        /// </summary>
        public static string TemplateName_Attribute_Bearing_First_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Bearing_First_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Bearing_HorizontalClearance.
        /// </summary>
        public static string TemplateName_Attribute_Bearing_HorizontalClearance {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Bearing_HorizontalClearance", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to In main bearing frame.
        /// </summary>
        public static string TemplateName_Attribute_Bearing_HorizontalClearance_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Bearing_HorizontalClearance_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Bearing_Second.
        /// </summary>
        public static string TemplateName_Attribute_Bearing_Second {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Bearing_Second", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Typically set `scope=Asset` to allow resolution based on reporting scope.
        /// </summary>
        public static string TemplateName_Attribute_Bearing_Second_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Bearing_Second_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Bearing_ShaftReferenceLocation.
        /// </summary>
        public static string TemplateName_Attribute_Bearing_ShaftReferenceLocation {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Bearing_ShaftReferenceLocation", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Bearing_VerticalClearance.
        /// </summary>
        public static string TemplateName_Attribute_Bearing_VerticalClearance {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Bearing_VerticalClearance", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to In main bearing frame.
        /// </summary>
        public static string TemplateName_Attribute_Bearing_VerticalClearance_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Bearing_VerticalClearance_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to BoreDiameter.
        /// </summary>
        public static string TemplateName_Attribute_BoreDiameter {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_BoreDiameter", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Typically set `scope=Asset` to allow resolution based on reporting scope.
        /// </summary>
        public static string TemplateName_Attribute_BoreDiameter_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_BoreDiameter_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to BpFrequencyUnit.
        /// </summary>
        public static string TemplateName_Attribute_Channel_BpFrequencyUnit {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_BpFrequencyUnit", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Bandpass High Frequency.
        /// </summary>
        public static string TemplateName_Attribute_Channel_BpHighFrequency {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_BpHighFrequency", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Bandpass Is Integrated.
        /// </summary>
        public static string TemplateName_Attribute_Channel_BpIsIntegrated {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_BpIsIntegrated", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Bandpass Low Frequency.
        /// </summary>
        public static string TemplateName_Attribute_Channel_BpLowFrequency {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_BpLowFrequency", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Bandpass Subunit.
        /// </summary>
        public static string TemplateName_Attribute_Channel_BpSubunit {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_BpSubunit", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Bandpass Waveform Type.
        /// </summary>
        public static string TemplateName_Attribute_Channel_BpWaveformType {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_BpWaveformType", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Device Type.
        /// </summary>
        public static string TemplateName_Attribute_Channel_DeviceType {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_DeviceType", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Direction.
        /// </summary>
        public static string TemplateName_Attribute_Channel_Direction {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_Direction", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Whether it is radial or axial.
        /// </summary>
        public static string TemplateName_Attribute_Channel_Direction_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_Direction_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Direction Of Rotation.
        /// </summary>
        public static string TemplateName_Attribute_Channel_DirectionOfRotation {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_DirectionOfRotation", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Whether rotation is clockwise or counter-clockwise.
        /// </summary>
        public static string TemplateName_Attribute_Channel_DirectionOfRotation_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_DirectionOfRotation_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Direct Status.
        /// </summary>
        public static string TemplateName_Attribute_Channel_DirectStatus {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_DirectStatus", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to For manual labor channels only; typically set `scope=Point`..
        /// </summary>
        public static string TemplateName_Attribute_Channel_DirectStatus_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_DirectStatus_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Machine Id.
        /// </summary>
        public static string TemplateName_Attribute_Channel_MachineId {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_MachineId", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Number.
        /// </summary>
        public static string TemplateName_Attribute_Channel_Number {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_Number", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to The number of the channel on the device..
        /// </summary>
        public static string TemplateName_Attribute_Channel_Number_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_Number_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Orientation.
        /// </summary>
        public static string TemplateName_Attribute_Channel_Orientation {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_Orientation", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to The orientation of the channel in 2-d space from the inboard-outboard perspective..
        /// </summary>
        public static string TemplateName_Attribute_Channel_Orientation_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_Orientation_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Channel_Rack.
        /// </summary>
        public static string TemplateName_Attribute_Channel_Rack {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_Rack", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Typically set `scope=Asset` to allow resolution based on reporting scope.
        /// </summary>
        public static string TemplateName_Attribute_Channel_Rack_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_Rack_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Recip Reference.
        /// </summary>
        public static string TemplateName_Attribute_Channel_RecipReference {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_RecipReference", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to RecipScalarName.
        /// </summary>
        public static string TemplateName_Attribute_Channel_RecipScalarName {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_RecipScalarName", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to RecipScalarType.
        /// </summary>
        public static string TemplateName_Attribute_Channel_RecipScalarType {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_RecipScalarType", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Sample Rate.
        /// </summary>
        public static string TemplateName_Attribute_Channel_SampleRate {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_SampleRate", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to The sample time between each sample in KHz..
        /// </summary>
        public static string TemplateName_Attribute_Channel_SampleRate_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_SampleRate_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Scaled Zero Position.
        /// </summary>
        public static string TemplateName_Attribute_Channel_ScaledZeroPosition {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_ScaledZeroPosition", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to DC bias that has been scaled by ScaleFactor..
        /// </summary>
        public static string TemplateName_Attribute_Channel_ScaledZeroPosition_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_ScaledZeroPosition_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Scale Factor.
        /// </summary>
        public static string TemplateName_Attribute_Channel_ScaleFactor {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_ScaleFactor", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to How to convert data from ADCs.
        /// </summary>
        public static string TemplateName_Attribute_Channel_ScaleFactor_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_ScaleFactor_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Scale Factor Uom.
        /// </summary>
        public static string TemplateName_Attribute_Channel_ScaleFactorUom {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_ScaleFactorUom", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Specified in slot/channel configuration..
        /// </summary>
        public static string TemplateName_Attribute_Channel_ScaleFactorUom_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_ScaleFactorUom_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Slot Name.
        /// </summary>
        public static string TemplateName_Attribute_Channel_SlotName {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_SlotName", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to The type of instrumentation slot..
        /// </summary>
        public static string TemplateName_Attribute_Channel_SlotName_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_SlotName_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Slot Number.
        /// </summary>
        public static string TemplateName_Attribute_Channel_SlotNumber {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_SlotNumber", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to The 0-based slot number on the device..
        /// </summary>
        public static string TemplateName_Attribute_Channel_SlotNumber_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_SlotNumber_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Spectral Band.
        /// </summary>
        public static string TemplateName_Attribute_Channel_SpectralBand {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_SpectralBand", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Status.
        /// </summary>
        public static string TemplateName_Attribute_Channel_Status {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_Status", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Specified in slot/channel configuration..
        /// </summary>
        public static string TemplateName_Attribute_Channel_Status_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_Status_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Status Mask.
        /// </summary>
        public static string TemplateName_Attribute_Channel_StatusMask {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_StatusMask", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Specified in slot/channel configuration..
        /// </summary>
        public static string TemplateName_Attribute_Channel_StatusMask_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_StatusMask_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Channel_Transducer.
        /// </summary>
        public static string TemplateName_Attribute_Channel_Transducer {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_Transducer", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Typically set `scope=Asset` to allow resolution based on reporting scope.
        /// </summary>
        public static string TemplateName_Attribute_Channel_Transducer_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_Transducer_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Channel_Type.
        /// </summary>
        public static string TemplateName_Attribute_Channel_Type {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_Type", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to The type of channel, which affects features of Setpoint such as plotting..
        /// </summary>
        public static string TemplateName_Attribute_Channel_Type_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_Type_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Channel_Zero Position.
        /// </summary>
        public static string TemplateName_Attribute_Channel_ZeroPosition {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_ZeroPosition", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Typically set `scope=Asset` to allow resolution based on reporting scope.
        /// </summary>
        public static string TemplateName_Attribute_Channel_ZeroPosition_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Channel_ZeroPosition_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Not configured for machine.
        /// </summary>
        public static string TemplateName_Attribute_ConfigString_NotConfigured {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_ConfigString_NotConfigured", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Not configured for machine.
        /// </summary>
        public static string TemplateName_Attribute_ConfigString_SoftwareStatusEnabled {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_ConfigString_SoftwareStatusEnabled", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Configured Name.
        /// </summary>
        public static string TemplateName_Attribute_ConfiguredName {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_ConfiguredName", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Connecting Rod Length.
        /// </summary>
        public static string TemplateName_Attribute_ConnectingRodLength {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_ConnectingRodLength", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Typically set `scope=Asset` to allow resolution based on reporting scope.
        /// </summary>
        public static string TemplateName_Attribute_ConnectingRodLength_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_ConnectingRodLength_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Constant Pressure.
        /// </summary>
        public static string TemplateName_Attribute_ConstantPressure {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_ConstantPressure", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Typically set `scope=Asset` to allow resolution based on reporting scope.
        /// </summary>
        public static string TemplateName_Attribute_ConstantPressure_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_ConstantPressure_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to CrankChannel.
        /// </summary>
        public static string TemplateName_Attribute_CrankChannel {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_CrankChannel", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Channel used for sampling timing..
        /// </summary>
        public static string TemplateName_Attribute_CrankChannel_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_CrankChannel_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Crank Rod Diameter.
        /// </summary>
        public static string TemplateName_Attribute_CrankRodDiameter {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_CrankRodDiameter", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Diameter of the crank rod (if applicable) of the reciprocating compressor equipment..
        /// </summary>
        public static string TemplateName_Attribute_CrankRodDiameter_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_CrankRodDiameter_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Crosshead and Pin Weight Value.
        /// </summary>
        public static string TemplateName_Attribute_CrossheadAndPinWeightValue {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_CrossheadAndPinWeightValue", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Value..
        /// </summary>
        public static string TemplateName_Attribute_CrossheadAndPinWeightValue_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_CrossheadAndPinWeightValue_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Cylinder Clearance Value.
        /// </summary>
        public static string TemplateName_Attribute_CylinderClearance {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_CylinderClearance", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Clearance Value in meters, relative to transducer..
        /// </summary>
        public static string TemplateName_Attribute_CylinderClearance_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_CylinderClearance_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Cylinder Order.
        /// </summary>
        public static string TemplateName_Attribute_CylinderOrder {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_CylinderOrder", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to The Setpoint entity cylinder order is zero ordered while the plant is 1 ordered. So this value needs to be one less than the cylinder order in the plant..
        /// </summary>
        public static string TemplateName_Attribute_CylinderOrder_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_CylinderOrder_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Cylinder Pin To Piston Length.
        /// </summary>
        public static string TemplateName_Attribute_CylinderPinToPistonLength {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_CylinderPinToPistonLength", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Cylinder Pin To Transducer Length.
        /// </summary>
        public static string TemplateName_Attribute_CylinderPinToTransducerLength {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_CylinderPinToTransducerLength", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Danger.
        /// </summary>
        public static string TemplateName_Attribute_Danger {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Danger", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Diagram_AggregateStatus.
        /// </summary>
        public static string TemplateName_Attribute_Diagram_AggregateStatus {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Diagram_AggregateStatus", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Typically set `scope=Channel` to provide a default implementation of `Diagram_AggregateStatus`..
        /// </summary>
        public static string TemplateName_Attribute_Diagram_AggregateStatus_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Diagram_AggregateStatus_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to DisplayLink.
        /// </summary>
        public static string TemplateName_Attribute_DisplayLink {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_DisplayLink", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Event_Direction.
        /// </summary>
        public static string TemplateName_Attribute_Event_Direction {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Event_Direction", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Typically set 'scope=Channel' to allow resolution based on reported channel..
        /// </summary>
        public static string TemplateName_Attribute_Event_Direction_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Event_Direction_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Event_EventColor.
        /// </summary>
        public static string TemplateName_Attribute_Event_EventColor {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Event_EventColor", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Event_Expression.
        /// </summary>
        public static string TemplateName_Attribute_Event_Expression {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Event_Expression", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Event_Severity.
        /// </summary>
        public static string TemplateName_Attribute_Event_Severity {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Event_Severity", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Typically set with `scope=Asset` to provide an asset default..
        /// </summary>
        public static string TemplateName_Attribute_Event_Severity_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Event_Severity_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Event_SourceId.
        /// </summary>
        public static string TemplateName_Attribute_Event_SourceId {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Event_SourceId", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Event_Type.
        /// </summary>
        public static string TemplateName_Attribute_Event_Type {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Event_Type", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Typically set 'scope=Asset' to avoid resolution when an event affects a specific channel..
        /// </summary>
        public static string TemplateName_Attribute_Event_Type_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Event_Type_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to First Cylinder.
        /// </summary>
        public static string TemplateName_Attribute_FirstCylinder {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_FirstCylinder", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to The first (1) cylinder in the equipment..
        /// </summary>
        public static string TemplateName_Attribute_FirstCylinder_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_FirstCylinder_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to FrameType.
        /// </summary>
        public static string TemplateName_Attribute_FrameType {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_FrameType", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to .
        /// </summary>
        public static string TemplateName_Attribute_FrameType_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_FrameType_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to HeadChannel.
        /// </summary>
        public static string TemplateName_Attribute_HeadChannel {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_HeadChannel", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to To be used for calculating rod load..
        /// </summary>
        public static string TemplateName_Attribute_HeadChannel_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_HeadChannel_Description", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Head Rod Diameter.
        /// </summary>
        public static string TemplateName_Attribute_HeadRodDiameter {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_HeadRodDiameter", resourceCulture);
            }
        }

        /// <summary>
        ///    Looks up a localized string similar to Diameter of the head rod (if applicable) of the reciprocating compressor equipment..
        /// </summary>
        public static string TemplateName_Attribute_HeadRodDiameter_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_HeadRodDiameter_Description", resourceCulture);
            }
        }
    }
}
