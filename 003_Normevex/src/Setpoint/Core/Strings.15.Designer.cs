namespace Setpoint.Core {
    using System;
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class Strings {
        
        /// <summary>
        ///   Looks up a localized string similar to Vertical Channel.
        /// </summary>
        public static string TemplateName_Attribute_VerticalChannel {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_VerticalChannel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Vertical Dual Probe Channel.
        /// </summary>
        public static string TemplateName_Attribute_VerticalChannel_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_VerticalChannel_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Vertical Offset Type.
        /// </summary>
        public static string TemplateName_Attribute_VerticalOffsetType {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_VerticalOffsetType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Vertical, Offset Type.
        /// </summary>
        public static string TemplateName_Attribute_VerticalOffsetType_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_VerticalOffsetType_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Vertical Setup Gap.
        /// </summary>
        public static string TemplateName_Attribute_VerticalSetupGap {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_VerticalSetupGap", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Vertical Setup Gap.
        /// </summary>
        public static string TemplateName_Attribute_VerticalSetupGap_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_VerticalSetupGap_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Change Threshold.
        /// </summary>
        public static string TemplateName_Attribute_Waveform_ChangeThreshold {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Waveform_ChangeThreshold", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Change Threshold.
        /// </summary>
        public static string TemplateName_Attribute_Waveform_ChangeThreshold_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Waveform_ChangeThreshold_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Data Length.
        /// </summary>
        public static string TemplateName_Attribute_Waveform_DataLength {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Waveform_DataLength", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Data Rate.
        /// </summary>
        public static string TemplateName_Attribute_Waveform_DataRate {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Waveform_DataRate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Interestingness.
        /// </summary>
        public static string TemplateName_Attribute_Waveform_Interestingness {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Waveform_Interestingness", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Change with respect to historical data.
        /// </summary>
        public static string TemplateName_Attribute_Waveform_Interestingness_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Waveform_Interestingness_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Is DC Coupled.
        /// </summary>
        public static string TemplateName_Attribute_Waveform_IsDcCoupled {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Waveform_IsDcCoupled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Is DC Coupled.
        /// </summary>
        public static string TemplateName_Attribute_Waveform_IsDcCoupled_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Waveform_IsDcCoupled_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Is Synchronous.
        /// </summary>
        public static string TemplateName_Attribute_Waveform_IsSyncronous {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Waveform_IsSyncronous", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Is Synchronous.
        /// </summary>
        public static string TemplateName_Attribute_Waveform_IsSyncronous_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Waveform_IsSyncronous_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Minimum Collection Rate.
        /// </summary>
        public static string TemplateName_Attribute_Waveform_MinimumCollectionRate {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Waveform_MinimumCollectionRate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Minimum condition seconds.
        /// </summary>
        public static string TemplateName_Attribute_Waveform_MinimumCollectionRate_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Waveform_MinimumCollectionRate_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Associated Element.
        /// </summary>
        public static string TemplateName_BookmarkAssociatedElement {
            get {
                return ResourceManager.GetString("TemplateName_BookmarkAssociatedElement", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Data.
        /// </summary>
        public static string TemplateName_BookmarkData {
            get {
                return ResourceManager.GetString("TemplateName_BookmarkData", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Name.
        /// </summary>
        public static string TemplateName_BookmarkName {
            get {
                return ResourceManager.GetString("TemplateName_BookmarkName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Url.
        /// </summary>
        public static string TemplateName_BookmarkUrl {
            get {
                return ResourceManager.GetString("TemplateName_BookmarkUrl", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Element Template Asset.
        /// </summary>
        public static string TemplateName_Category_ElementAsset {
            get {
                return ResourceManager.GetString("TemplateName_Category_ElementAsset", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Element Template Bearing.
        /// </summary>
        public static string TemplateName_Category_ElementBearing {
            get {
                return ResourceManager.GetString("TemplateName_Category_ElementBearing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Element Template Diagram.
        /// </summary>
        public static string TemplateName_Category_ElementDiagram {
            get {
                return ResourceManager.GetString("TemplateName_Category_ElementDiagram", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Measurement.
        /// </summary>
        public static string TemplateName_Category_ElementMeasurement {
            get {
                return ResourceManager.GetString("TemplateName_Category_ElementMeasurement", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to One for Element.
        /// </summary>
        public static string TemplateName_Category_ElementMeasurement_Description {
            get {
                return ResourceManager.GetString("TemplateName_Category_ElementMeasurement_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Point.
        /// </summary>
        public static string TemplateName_Category_ElementPoint {
            get {
                return ResourceManager.GetString("TemplateName_Category_ElementPoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to One for Element.
        /// </summary>
        public static string TemplateName_Category_ElementPoint_Description {
            get {
                return ResourceManager.GetString("TemplateName_Category_ElementPoint_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rack.
        /// </summary>
        public static string TemplateName_Category_ElementRack {
            get {
                return ResourceManager.GetString("TemplateName_Category_ElementRack", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to One for Period crossing.
        /// </summary>
        public static string TemplateName_Category_ElementRack_Description {
            get {
                return ResourceManager.GetString("TemplateName_Category_ElementRack_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Element Template Reciprocating Cylinder.
        /// </summary>
        public static string TemplateName_Category_ElementRecipCylinder {
            get {
                return ResourceManager.GetString("TemplateName_Category_ElementRecipCylinder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to  Recip Throw.
        /// </summary>
        public static string TemplateName_Category_ElementRecipThrow {
            get {
                return ResourceManager.GetString("TemplateName_Category_ElementRecipThrow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reference Data.
        /// </summary>
        public static string TemplateName_Category_ElementReferenceData {
            get {
                return ResourceManager.GetString("TemplateName_Category_ElementReferenceData", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to One per Reference Pair.
        /// </summary>
        public static string TemplateName_Category_ElementReferenceData_Description {
            get {
                return ResourceManager.GetString("TemplateName_Category_ElementReferenceData_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Service Data.
        /// </summary>
        public static string TemplateName_Category_ElementService {
            get {
                return ResourceManager.GetString("TemplateName_Category_ElementService", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Data for each gauging period.
        /// </summary>
        public static string TemplateName_Category_ElementService_Description {
            get {
                return ResourceManager.GetString("TemplateName_Category_ElementService_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Waveform.
        /// </summary>
        public static string TemplateName_Category_ElementWaveform {
            get {
                return ResourceManager.GetString("TemplateName_Category_ElementWaveform", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to One for element.
        /// </summary>
        public static string TemplateName_Category_ElementWaveform_Description {
            get {
                return ResourceManager.GetString("TemplateName_Category_ElementWaveform_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Alarm Status.
        /// </summary>
        public static string TemplateName_Category_EventFrameAlarm {
            get {
                return ResourceManager.GetString("TemplateName_Category_EventFrameAlarm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Alarm Status.
        /// </summary>
        public static string TemplateName_Category_EventFrameAlarm_Description {
            get {
                return ResourceManager.GetString("TemplateName_Category_EventFrameAlarm_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reference Data.
        /// </summary>
        public static string TemplateName_Category_EventFrameReferenceData {
            get {
                return ResourceManager.GetString("TemplateName_Category_EventFrameReferenceData", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reference Data.
        /// </summary>
        public static string TemplateName_Category_EventFrameReferenceData_Description {
            get {
                return ResourceManager.GetString("TemplateName_Category_EventFrameReferenceData_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to System Monitoring.
        /// </summary>
        public static string TemplateName_Category_EventFrameSystem {
            get {
                return ResourceManager.GetString("TemplateName_Category_EventFrameSystem", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Machine State Monitoring.
        /// </summary>
        public static string TemplateName_Category_EventFrameSystem_Description {
            get {
                return ResourceManager.GetString("TemplateName_Category_EventFrameSystem_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Element Template Bearing.
        /// </summary>
        public static string TemplateName_Element_Bearing {
            get {
                return ResourceManager.GetString("TemplateName_Element_Bearing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bearing Element Template.
        /// </summary>
        public static string TemplateName_Element_Bearing_Description {
            get {
                return ResourceManager.GetString("TemplateName_Element_Bearing_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Element Template Cylinder.
        /// </summary>
        public static string TemplateName_Element_Cylinder {
            get {
                return ResourceManager.GetString("TemplateName_Element_Cylinder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reciprocating Cylinder Element Template.
        /// </summary>
        public static string TemplateName_Element_Cylinder_Description {
            get {
                return ResourceManager.GetString("TemplateName_Element_Cylinder_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Element Template Diagram.
        /// </summary>
        public static string TemplateName_Element_Diagram {
            get {
                return ResourceManager.GetString("TemplateName_Element_Diagram", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Diagram Element Template.
        /// </summary>
        public static string TemplateName_Element_Diagram_Description {
            get {
                return ResourceManager.GetString("TemplateName_Element_Diagram_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Setpoint Instrument Root Element.
        /// </summary>
        public static string TemplateName_Element_InstrumentRoot {
            get {
                return ResourceManager.GetString("TemplateName_Element_InstrumentRoot", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Element Template Measurement.
        /// </summary>
        public static string TemplateName_Element_Measurement {
            get {
                return ResourceManager.GetString("TemplateName_Element_Measurement", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Machine Condition Element Template.
        /// </summary>
        public static string TemplateName_Element_Measurement_Analysis_StatusAlarmEvent {
            get {
                return ResourceManager.GetString("TemplateName_Element_Measurement_Analysis_StatusAlarmEvent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Measurement Element Template.
        /// </summary>
        public static string TemplateName_Element_Measurement_Description {
            get {
                return ResourceManager.GetString("TemplateName_Element_Measurement_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Element Template Point.
        /// </summary>
        public static string TemplateName_Element_Point {
            get {
                return ResourceManager.GetString("TemplateName_Element_Point", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Monitoring Point Element Template.
        /// </summary>
        public static string TemplateName_Element_Point_Description {
            get {
                return ResourceManager.GetString("TemplateName_Element_Point_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Element Template Rack.
        /// </summary>
        public static string TemplateName_Element_Rack {
            get {
                return ResourceManager.GetString("TemplateName_Element_Rack", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reciprocating Rack Element Template.
        /// </summary>
        public static string TemplateName_Element_Rack_Description {
            get {
                return ResourceManager.GetString("TemplateName_Element_Rack_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Element Template Service.
        /// </summary>
        public static string TemplateName_Element_Service {
            get {
                return ResourceManager.GetString("TemplateName_Element_Service", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Service Element Template.
        /// </summary>
        public static string TemplateName_Element_Service_Description {
            get {
                return ResourceManager.GetString("TemplateName_Element_Service_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Element Template Throw.
        /// </summary>
        public static string TemplateName_Element_Throw {
            get {
                return ResourceManager.GetString("TemplateName_Element_Throw", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reciprocating Throw Element Template.
        /// </summary>
        public static string TemplateName_Element_Throw_Description {
            get {
                return ResourceManager.GetString("TemplateName_Element_Throw_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Compressor Map Element Template.
        /// </summary>
        public static string TemplateName_Element_TTA_Compressor_Map {
            get {
                return ResourceManager.GetString("TemplateName_Element_TTA_Compressor_Map", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Element Template Waveform.
        /// </summary>
        public static string TemplateName_Element_Waveform {
            get {
                return ResourceManager.GetString("TemplateName_Element_Waveform", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Waveform Element Template.
        /// </summary>
        public static string TemplateName_Element_Waveform_Description {
            get {
                return ResourceManager.GetString("TemplateName_Element_Waveform_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to  Throw.
        /// </summary>
        public static string TemplateName_Enumeration_DirectionOfRotation {
            get {
                return ResourceManager.GetString("TemplateName_Enumeration_DirectionOfRotation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enumeration Throw Orientation Direction.
        /// </summary>
        public static string TemplateName_Enumeration_DirectionOfRotation_Description {
            get {
                return ResourceManager.GetString("TemplateName_Enumeration_DirectionOfRotation_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enumeration Event Direction.
        /// </summary>
        public static string TemplateName_Enumeration_EventDirection {
            get {
                return ResourceManager.GetString("TemplateName_Enumeration_EventDirection", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to  Enumeration Event Direction.
        /// </summary>
        public static string TemplateName_Enumeration_EventDirection_Description {
            get {
                return ResourceManager.GetString("TemplateName_Enumeration_EventDirection_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to  Enumeration Event Category.
        /// </summary>
        public static string TemplateName_Enumeration_EventSeverity {
            get {
                return ResourceManager.GetString("TemplateName_Enumeration_EventSeverity", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enumeration Event Category.
        /// </summary>
        public static string TemplateName_Enumeration_EventSeverity_Description {
            get {
                return ResourceManager.GetString("TemplateName_Enumeration_EventSeverity_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enumeration Event Type.
        /// </summary>
        public static string TemplateName_Enumeration_EventType {
            get {
                return ResourceManager.GetString("TemplateName_Enumeration_EventType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enumeration Eventt Type.
        /// </summary>
        public static string TemplateName_Enumeration_EventType_Description {
            get {
                return ResourceManager.GetString("TemplateName_Enumeration_EventType_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enumeration Orientation Direction.
        /// </summary>
        public static string TemplateName_Enumeration_OrientationDirection {
            get {
                return ResourceManager.GetString("TemplateName_Enumeration_OrientationDirection", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enumeration Orientation Direction.
        /// </summary>
        public static string TemplateName_Enumeration_OrientationDirection_Description {
            get {
                return ResourceManager.GetString("TemplateName_Enumeration_OrientationDirection_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to  Enumeration Recip Offset Type.
        /// </summary>
        public static string TemplateName_Enumeration_RecipOffsetType {
            get {
                return ResourceManager.GetString("TemplateName_Enumeration_RecipOffsetType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enumeration Recip Offset Type. 
        /// </summary>
        public static string TemplateName_Enumeration_RecipOffsetType_Description {
            get {
                return ResourceManager.GetString("TemplateName_Enumeration_RecipOffsetType_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enumeration Piston Material Type.
        /// </summary>
        public static string TemplateName_Enumeration_RecipPistonMaterialType {
            get {
                return ResourceManager.GetString("TemplateName_Enumeration_RecipPistonMaterialType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enumeration Piston Material Type.
        /// </summary>
        public static string TemplateName_Enumeration_RecipPistonMaterialType_Description {
            get {
                return ResourceManager.GetString("TemplateName_Enumeration_RecipPistonMaterialType_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enumeration Throw Frame Type.
        /// </summary>
        public static string TemplateName_Enumeration_RecipThrowFrameType {
            get {
                return ResourceManager.GetString("TemplateName_Enumeration_RecipThrowFrameType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enumeration Throw Frame Type.
        /// </summary>
        public static string TemplateName_Enumeration_RecipThrowFrameType_Description {
            get {
                return ResourceManager.GetString("TemplateName_Enumeration_RecipThrowFrameType_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Setpoint Enumeration Asset Variable Protection.
        /// </summary>
        public static string TemplateName_Enumeration_SetpointAssetMode {
            get {
                return ResourceManager.GetString("TemplateName_Enumeration_SetpointAssetMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enumeration Setpoint Method.
        /// </summary>
        public static string TemplateName_Enumeration_SetpointMethod {
            get {
                return ResourceManager.GetString("TemplateName_Enumeration_SetpointMethod", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to  Pair.
        /// </summary>
        public static string TemplateName_Enumeration_ShaftReferenceLocation {
            get {
                return ResourceManager.GetString("TemplateName_Enumeration_ShaftReferenceLocation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enumeration SI Unit of Measure.
        /// </summary>
        public static string TemplateName_Enumeration_SubUnit {
            get {
                return ResourceManager.GetString("TemplateName_Enumeration_SubUnit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unit Class Enumeration.
        /// </summary>
        public static string TemplateName_Enumeration_SubUnit_Description {
            get {
                return ResourceManager.GetString("TemplateName_Enumeration_SubUnit_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Event.
        /// </summary>
        public static string TemplateName_EventFrame_Event {
            get {
                return ResourceManager.GetString("TemplateName_EventFrame_Event", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Event.
        /// </summary>
        public static string TemplateName_EventFrame_Event_Description {
            get {
                return ResourceManager.GetString("TemplateName_EventFrame_Event_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Generic Event Frame.
        /// </summary>
        public static string TemplateName_EventFrame_Job {
            get {
                return ResourceManager.GetString("TemplateName_EventFrame_Job", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Job Event Frame.
        /// </summary>
        public static string TemplateName_EventFrame_Job_Description {
            get {
                return ResourceManager.GetString("TemplateName_EventFrame_Job_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Referenced Data.
        /// </summary>
        public static string TemplateName_EventFrame_ReferenceData {
            get {
                return ResourceManager.GetString("TemplateName_EventFrame_ReferenceData", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bearing pair data.
        /// </summary>
        public static string TemplateName_EventFrame_ReferenceData_Description {
            get {
                return ResourceManager.GetString("TemplateName_EventFrame_ReferenceData_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Child Reference Data.
        /// </summary>
        public static string TemplateName_EventFrame_ReferenceDataChild {
            get {
                return ResourceManager.GetString("TemplateName_EventFrame_ReferenceDataChild", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Speed.
        /// </summary>
        public static string TemplateName_ReferenceType_Speed {
            get {
                return ResourceManager.GetString("TemplateName_ReferenceType_Speed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Speed Source.
        /// </summary>
        public static string TemplateName_ReferenceType_Speed_Child_Name {
            get {
                return ResourceManager.GetString("TemplateName_ReferenceType_Speed_Child_Name", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Speed Destination.
        /// </summary>
        public static string TemplateName_ReferenceType_Speed_Parent_Name {
            get {
                return ResourceManager.GetString("TemplateName_ReferenceType_Speed_Parent_Name", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to XY.
        /// </summary>
        public static string TemplateName_ReferenceType_XY {
            get {
                return ResourceManager.GetString("TemplateName_ReferenceType_XY", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Y axis.
        /// </summary>
        public static string TemplateName_ReferenceType_XY_Child_Name {
            get {
                return ResourceManager.GetString("TemplateName_ReferenceType_XY_Child_Name", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to X axis.
        /// </summary>
        public static string TemplateName_ReferenceType_XY_Parent_Name {
            get {
                return ResourceManager.GetString("TemplateName_ReferenceType_XY_Parent_Name", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reference Type Pairs.
        /// </summary>
        public static string TemplateName_ReferenceTypeCategory_Pair {
            get {
                return ResourceManager.GetString("TemplateName_ReferenceTypeCategory_Pair", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pair data.
        /// </summary>
        public static string TemplateName_ReferenceTypeCategory_Pair_Description {
            get {
                return ResourceManager.GetString("TemplateName_ReferenceTypeCategory_Pair_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reference Type Speed.
        /// </summary>
        public static string TemplateName_ReferenceTypeCategory_Speed {
            get {
                return ResourceManager.GetString("TemplateName_ReferenceTypeCategory_Speed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Speed Pair Data.
        /// </summary>
        public static string TemplateName_ReferenceTypeCategory_Speed_Description {
            get {
                return ResourceManager.GetString("TemplateName_ReferenceTypeCategory_Speed_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Template Options.
        /// </summary>
        public static string TemplateOptions {
            get {
                return ResourceManager.GetString("TemplateOptions", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Templates.
        /// </summary>
        public static string Templates {
            get {
                return ResourceManager.GetString("Templates", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 10.
        /// </summary>
        public static string Ten {
            get {
                return ResourceManager.GetString("Ten", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 10 Seconds.
        /// </summary>
        public static string TenSeconds {
            get {
                return ResourceManager.GetString("TenSeconds", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 10,000.
        /// </summary>
        public static string TenThousand {
            get {
                return ResourceManager.GetString("TenThousand", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to the test rack connection string.
        /// </summary>
        public static string TestRackConnectionString {
            get {
                return ResourceManager.GetString("TestRackConnectionString", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Theme Colors.
        /// </summary>
        public static string ThemeColors {
            get {
                return ResourceManager.GetString("ThemeColors", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 30.
        /// </summary>
        public static string Thirty {
            get {
                return ResourceManager.GetString("Thirty", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 35,000.
        /// </summary>
        public static string ThirtyFiveThousand {
            get {
                return ResourceManager.GetString("ThirtyFiveThousand", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 30 Seconds.
        /// </summary>
        public static string ThirtySeconds {
            get {
                return ResourceManager.GetString("ThirtySeconds", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 3,600.
        /// </summary>
        public static string ThirtySixHundred {
            get {
                return ResourceManager.GetString("ThirtySixHundred", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 30,000.
        /// </summary>
        public static string ThirtyThousand {
            get {
                return ResourceManager.GetString("ThirtyThousand", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 3,200.
        /// </summary>
        public static string ThirtyTwoHundered {
            get {
                return ResourceManager.GetString("ThirtyTwoHundered", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This product is registered to.
        /// </summary>
        public static string ThisProductIsRegisteredTo {
            get {
                return ResourceManager.GetString("ThisProductIsRegisteredTo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 3D Cursors.
        /// </summary>
        public static string ThreeDCursor {
            get {
                return ResourceManager.GetString("ThreeDCursor", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 3D Plot Options.
        /// </summary>
        public static string ThreeDPlotOptions {
            get {
                return ResourceManager.GetString("ThreeDPlotOptions", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 300 Seconds.
        /// </summary>
        public static string ThreeHundredSeconds {
            get {
                return ResourceManager.GetString("ThreeHundredSeconds", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 3 Months.
        /// </summary>
        public static string ThreeMonths {
            get {
                return ResourceManager.GetString("ThreeMonths", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Time.
        /// </summary>
        public static string Time {
            get {
                return ResourceManager.GetString("Time", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Timebase.
        /// </summary>
        public static string Timebase {
            get {
                return ResourceManager.GetString("Timebase", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Time Control Preference.
        /// </summary>
        public static string TimeControlPreference {
            get {
                return ResourceManager.GetString("TimeControlPreference", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Time Display.
        /// </summary>
        public static string TimeDisplay {
            get {
                return ResourceManager.GetString("TimeDisplay", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Time Duration.
        /// </summary>
        public static string TimeDuration {
            get {
                return ResourceManager.GetString("TimeDuration", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Time.
        /// </summary>
        public static string TimeLabel {
            get {
                return ResourceManager.GetString("TimeLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Timeline.
        /// </summary>
        public static string Timeline {
            get {
                return ResourceManager.GetString("Timeline", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Timeline Details.
        /// </summary>
        public static string TimelineDetails {
            get {
                return ResourceManager.GetString("TimelineDetails", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Day.
        /// </summary>
        public static string TimelineFilter1day {
            get {
                return ResourceManager.GetString("TimelineFilter1day", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Filter the time line to show only 1 day of analyses, alarms, and events around the selected time.
        /// </summary>
        public static string TimelineFilter1dayTT {
            get {
                return ResourceManager.GetString("TimelineFilter1dayTT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hour.
        /// </summary>
        public static string TimelineFilter1hour {
            get {
                return ResourceManager.GetString("TimelineFilter1hour", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Filter the time line to show only 1 hour of analyses, alarms, and events around the selected time.
        /// </summary>
        public static string TimelineFilter1hourTT {
            get {
                return ResourceManager.GetString("TimelineFilter1hourTT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Week.
        /// </summary>
        public static string TimelineFilter1week {
            get {
                return ResourceManager.GetString("TimelineFilter1week", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Filter the time line to show only 1 week of analyses, alarms, and events around the selected time.
        /// </summary>
        public static string TimelineFilter1weekTT {
            get {
                return ResourceManager.GetString("TimelineFilter1weekTT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Timeline Overview.
        /// </summary>
        public static string TimelineOverview {
            get {
                return ResourceManager.GetString("TimelineOverview", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Time Navigation.
        /// </summary>
        public static string TimeNavigation {
            get {
                return ResourceManager.GetString("TimeNavigation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1 Day.
        /// </summary>
        public static string TimePeriodOneDay {
            get {
                return ResourceManager.GetString("TimePeriodOneDay", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1 Hour.
        /// </summary>
        public static string TimePeriodOneHour {
            get {
                return ResourceManager.GetString("TimePeriodOneHour", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1 Week.
        /// </summary>
        public static string TimePeriodOneWeek {
            get {
                return ResourceManager.GetString("TimePeriodOneWeek", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Time Span.
        /// </summary>
        public static string TimeSpan {
            get {
                return ResourceManager.GetString("TimeSpan", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Title.
        /// </summary>
        public static string Title {
            get {
                return ResourceManager.GetString("Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Export to CSV.
        /// </summary>
        public static string ToCsv {
            get {
                return ResourceManager.GetString("ToCsv", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Toggle Auto Scale.
        /// </summary>
        public static string ToggleAutoScaleButton {
            get {
                return ResourceManager.GetString("ToggleAutoScaleButton", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Toggle Plot On/Off.
        /// </summary>
        public static string TogglePlotOnButton {
            get {
                return ResourceManager.GetString("TogglePlotOnButton", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Toggle Running Status.
        /// </summary>
        public static string ToggleRunningStatus {
            get {
                return ResourceManager.GetString("ToggleRunningStatus", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Tools.
        /// </summary>
        public static string Tools {
            get {
                return ResourceManager.GetString("Tools", resourceCulture);
            }
        }
		
        /// <summary>
        ///   Looks up a localized string similar to Filter the time line to show only 1 day of analyses, alarms, and events around the selected time..
        /// </summary>
        public static string ToolTip_1DayTimeRange {
            get {
                return ResourceManager.GetString("ToolTip_1DayTimeRange", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Change trace time range to 1 day.
        /// </summary>
        public static string ToolTip_1DayTimeRangeTitle {
            get {
                return ResourceManager.GetString("ToolTip_1DayTimeRangeTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Filter the time line to show only 1 hour of analyses, alarms, and events around the selected time..
        /// </summary>
        public static string ToolTip_1HourTimeRange {
            get {
                return ResourceManager.GetString("ToolTip_1HourTimeRange", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Change trace time range to 1 hour.
        /// </summary>
        public static string ToolTip_1HourTimeRangeTitle {
            get {
                return ResourceManager.GetString("ToolTip_1HourTimeRangeTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Filter the time line to show only 1 week of analyses, alarms, and events around the selected time..
        /// </summary>
        public static string ToolTip_1WeekTimeRange {
            get {
                return ResourceManager.GetString("ToolTip_1WeekTimeRange", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Change trace time range to 1 week.
        /// </summary>
        public static string ToolTip_1WeekTimeRangeTitle {
            get {
                return ResourceManager.GetString("ToolTip_1WeekTimeRangeTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Search Bookmarks.
        /// </summary>
        public static string ToolTip_AddBookmark {
            get {
                return ResourceManager.GetString("ToolTip_AddBookmark", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Search for saved bookmarks..
        /// </summary>
        public static string ToolTip_AddBookmarkTitle {
            get {
                return ResourceManager.GetString("ToolTip_AddBookmarkTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Include vibration-vs-time from the speed sensor. The speed sensor must be a throw pair with keyphasor..
        /// </summary>
        public static string ToolTip_AddtheSpeedChannel {
            get {
                return ResourceManager.GetString("ToolTip_AddtheSpeedChannel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add the speed channel.
        /// </summary>
        public static string ToolTip_AddtheSpeedChannelTitle {
            get {
                return ResourceManager.GetString("ToolTip_AddtheSpeedChannelTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add a new machine state to detect when the machine is starting or stopping vibration analysis will ignore all data during transitions..
        /// </summary>
        public static string ToolTip_AddUserDefinedState {
            get {
                return ResourceManager.GetString("ToolTip_AddUserDefinedState", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add a machine start or stop state.
        /// </summary>
        public static string ToolTip_AddUserDefinedStateTitle {
            get {
                return ResourceManager.GetString("ToolTip_AddUserDefinedStateTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to If the machine runs the same path or rack each time sensors are placed closer to or further from the machine, cross-compensation between the sensors may be used to improve 1X, slow roll, and temperature trend data. Upon successful cross-compensation, the threshold checking will use the cross-corrected values and new cross-corrected data will be created..
        /// </summary>
        public static string ToolTip_ApplyDataCompensation {
            get {
                return ResourceManager.GetString("ToolTip_ApplyDataCompensation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Apply data compensation.
        /// </summary>
        public static string ToolTip_ApplyDataCompensationTitle {
            get {
                return ResourceManager.GetString("ToolTip_ApplyDataCompensationTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to View and edit the attributes of the selected item..
        /// </summary>
        public static string ToolTip_Attributes {
            get {
                return ResourceManager.GetString("ToolTip_Attributes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edit attributes.
        /// </summary>
        public static string ToolTip_AttributesTitle {
            get {
                return ResourceManager.GetString("ToolTip_AttributesTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Scale the trace to fit the plot view..
        /// </summary>
        public static string ToolTip_AutoScalePlots {
            get {
                return ResourceManager.GetString("ToolTip_AutoScalePlots", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Auto scale the plots.
        /// </summary>
        public static string ToolTip_AutoScalePlotsTitle {
            get {
                return ResourceManager.GetString("ToolTip_AutoScalePlotsTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Toggle with care: The scale-lock normalizes vibration signal amplitudes (as percentages) so they are visually comparable. Butt they are not comparing vibration amplitude from sensors at different locations.
        /// </summary>
        public static string ToolTip_AutoScaletoComparePlots {
            get {
                return ResourceManager.GetString("ToolTip_AutoScaletoComparePlots", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Compare traces.
        /// </summary>
        public static string ToolTip_AutoScaletoComparePlotsTitle {
            get {
                return ResourceManager.GetString("ToolTip_AutoScaletoComparePlotsTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Change the scale and units of the traces.
        /// </summary>
        public static string ToolTip_ChangeScalesPane {
            get {
                return ResourceManager.GetString("ToolTip_ChangeScalesPane", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Change trace scale and units.
        /// </summary>
        public static string ToolTip_ChangeScalesPaneTitle {
            get {
                return ResourceManager.GetString("ToolTip_ChangeScalesPaneTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Set the default cursor type and cursor coordinate systems..
        /// </summary>
        public static string ToolTip_Choose3DCursorType {
            get {
                return ResourceManager.GetString("ToolTip_Choose3DCursorType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Choose 3D cursor options.
        /// </summary>
        public static string ToolTip_Choose3DCursorTypeTitle {
            get {
                return ResourceManager.GetString("ToolTip_Choose3DCursorTypeTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Click here to remove any pinned plots.
        /// </summary>
        public static string ToolTip_ClearAllPinnedPlots {
            get {
                return ResourceManager.GetString("ToolTip_ClearAllPinnedPlots", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remove pinned plots.
        /// </summary>
        public static string ToolTip_ClearAllPinnedPlotsTitle {
            get {
                return ResourceManager.GetString("ToolTip_ClearAllPinnedPlotsTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Click here to remove plot locks on all time displays..
        /// </summary>
        public static string ToolTip_ClearallTimeLockedPlots {
            get {
                return ResourceManager.GetString("ToolTip_ClearallTimeLockedPlots", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remove time locks.
        /// </summary>
        public static string ToolTip_ClearallTimeLockedPlotsTitle {
            get {
                return ResourceManager.GetString("ToolTip_ClearallTimeLockedPlotsTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Create a sample reference shape or data files. If a technician or operator must use software independent of Setpoint.Learn, a semi-automatic graphics program such as Microsoft&apos;s Paint program can be used to fit reference shape data to each mathematical function..
        /// </summary>
        public static string ToolTip_CreateReferenceDataSample {
            get {
                return ResourceManager.GetString("ToolTip_CreateReferenceDataSample", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Create reference data templates.
        /// </summary>
        public static string ToolTip_CreateReferenceDataSampleTitle {
            get {
                return ResourceManager.GetString("ToolTip_CreateReferenceDataSampleTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Place bearing scope cursors at bearings..
        /// </summary>
        public static string ToolTip_EnableBearingCursors {
            get {
                return ResourceManager.GetString("ToolTip_EnableBearingCursors", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Arrange cursors.
        /// </summary>
        public static string ToolTip_EnableBearingCursorsTitle {
            get {
                return ResourceManager.GetString("ToolTip_EnableBearingCursorsTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remove noise from 1X and 2X. If 1X fluctuates slightly both during startup and throughout normal operation, 1X and 2X data can be observed more easily when a low-pass filter is applied..
        /// </summary>
        public static string ToolTip_EnableFilter {
            get {
                return ResourceManager.GetString("ToolTip_EnableFilter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Filter out high frequencies.
        /// </summary>
        public static string ToolTip_EnableFilterTitle {
            get {
                return ResourceManager.GetString("ToolTip_EnableFilterTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add a title and description to the timeline event.
        /// </summary>
        public static string ToolTip_EnterTitle {
            get {
                return ResourceManager.GetString("ToolTip_EnterTitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Enter event title.
        /// </summary>
        public static string ToolTip_EnterTitleTitle {
            get {
                return ResourceManager.GetString("ToolTip_EnterTitleTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Alarms, warnings, and startup and shutdown events which have occured within the time line time range are listed here..
        /// </summary>
        public static string ToolTip_EventList {
            get {
                return ResourceManager.GetString("ToolTip_EventList", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to List of vibration alarms and events.
        /// </summary>
        public static string ToolTip_EventListTitle {
            get {
                return ResourceManager.GetString("ToolTip_EventListTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Filter alerts.
        /// </summary>
        public static string ToolTip_FilterEventList_Alert {
            get {
                return ResourceManager.GetString("ToolTip_FilterEventList_Alert", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Filter danger events.
        /// </summary>
        public static string ToolTip_FilterEventList_Danger {
            get {
                return ResourceManager.GetString("ToolTip_FilterEventList_Danger", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Filter system events.
        /// </summary>
        public static string ToolTip_FilterEventList_System {
            get {
                return ResourceManager.GetString("ToolTip_FilterEventList_System", resourceCulture);
            }
        }
    }
}
