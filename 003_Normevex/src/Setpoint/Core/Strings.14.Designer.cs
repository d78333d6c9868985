namespace Setpoint.Core {
    using System;
    
    
    public partial class Strings {
        
        /// <summary>
        ///   Looks up a localized string similar to Bin Width (V).
        /// </summary>
        public static string TemplateName_Attribute_HistogramBinWidthVoltage {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_HistogramBinWidthVoltage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Horizontal Calc Center Gap.
        /// </summary>
        public static string TemplateName_Attribute_HorizontalCalcCenterGap {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_HorizontalCalcCenterGap", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The signed distance between the null voltage level of the horizontal sensor (in volts) and the setup gap voltage. This distance is always between the null voltage level and the center position of the bearing/journal inside surface diameter. The sensor null voltage level varies between 7 and 12 VDC depending upon the vendor and the sensor type being used..
        /// </summary>
        public static string TemplateName_Attribute_HorizontalCalcCenterGap_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_HorizontalCalcCenterGap_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Horizontal Channel.
        /// </summary>
        public static string TemplateName_Attribute_HorizontalChannel {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_HorizontalChannel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The rack input window that corresponds to the horizontal probe channel.
        /// </summary>
        public static string TemplateName_Attribute_HorizontalChannel_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_HorizontalChannel_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Horizontal Offset Type.
        /// </summary>
        public static string TemplateName_Attribute_HorizontalOffsetType {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_HorizontalOffsetType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Used with the main bearing or main journal offset gap that is a result of the machine rotor container weight and not due to machine misalignment..
        /// </summary>
        public static string TemplateName_Attribute_HorizontalOffsetType_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_HorizontalOffsetType_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Horizontal Setup Gap.
        /// </summary>
        public static string TemplateName_Attribute_HorizontalSetupGap {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_HorizontalSetupGap", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The adjusted horizontal gap voltage value including any necessary bearing/journal offset gap.
        ///This gap is based upon the actual bearing/journal surface diameter to sensor distance minus the sensor tip mounting surface thickness..
        /// </summary>
        public static string TemplateName_Attribute_HorizontalSetupGap_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_HorizontalSetupGap_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hydro Name.
        /// </summary>
        public static string TemplateName_Attribute_HydroName {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_HydroName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hydro Number.
        /// </summary>
        public static string TemplateName_Attribute_HydroNumber {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_HydroNumber", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Installed Sensor Thickness.
        /// </summary>
        public static string TemplateName_Attribute_InstalledSensorThickness {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_InstalledSensorThickness", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Leading Pole.
        /// </summary>
        public static string TemplateName_Attribute_LeadingPole {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_LeadingPole", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Lower OK Limit.
        /// </summary>
        public static string TemplateName_Attribute_LowerOKLimit {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_LowerOKLimit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Machine Orientation.
        /// </summary>
        public static string TemplateName_Attribute_MachineOrientation {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_MachineOrientation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Alert.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_Alert {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_Alert", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The value of the measurement that triggers an alarm when exceeded..
        /// </summary>
        public static string TemplateName_Attribute_Measurement_Alert_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_Alert_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Alert Method.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_AlertMethod {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_AlertMethod", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Alert Over.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_AlertOver {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_AlertOver", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Alert Under.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_AlertUnder {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_AlertUnder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Channel Name.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_ChannelName {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_ChannelName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Critical Over.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_Critical_Over {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_Critical_Over", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Danger.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_Danger {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_Danger", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The value of the measurement that triggers a fault when exceeded..
        /// </summary>
        public static string TemplateName_Attribute_Measurement_Danger_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_Danger_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Alert Method.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_DangerMethod {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_DangerMethod", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Danger Over.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_DangerOver {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_DangerOver", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Danger Under.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_DangerUnder {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_DangerUnder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enable Software Alarms.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_Enable_Software_Alarms {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_Enable_Software_Alarms", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Measurement Health Status.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_HealthStatus {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_HealthStatus", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to High.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_Hi {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_Hi", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to High High.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_HiHi {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_HiHi", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Is In Alert.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_InAlert {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_InAlert", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Is In Danger.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_InDanger {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_InDanger", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Channel Index.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_Index {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_Index", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The input window index number where this channel measurement originated..
        /// </summary>
        public static string TemplateName_Attribute_Measurement_Index_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_Index_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Is In Fault.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_InFault {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_InFault", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Is Primary.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_IsPrimary {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_IsPrimary", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The designated primary measurement value stored for a channel..
        /// </summary>
        public static string TemplateName_Attribute_Measurement_IsPrimary_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_IsPrimary_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Manufacturer.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_Manufacturer {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_Manufacturer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Measurement Invalid.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_MaskedMeasurementStatus {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_MaskedMeasurementStatus", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The measurement status reduced down to two possible values of Valid or Invalid. A Invalid state indicates the measurement should be ignored, as it did not pass one or more quality criteria. A Valid state indicates the value should be use or stored as an actual measurement..
        /// </summary>
        public static string TemplateName_Attribute_Measurement_MaskedMeasurementStatus_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_MaskedMeasurementStatus_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Maximum.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_Maximum {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_Maximum", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This field('s) is no longer used..
        /// </summary>
        public static string TemplateName_Attribute_Measurement_Maximum_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_Maximum_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Minimum.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_Minimum {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_Minimum", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This field('s) is no longer used..
        /// </summary>
        public static string TemplateName_Attribute_Measurement_Minimum_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_Minimum_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Minor Over.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_Minor_Over {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_Minor_Over", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to n.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_N {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_N", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The internal measurement sample counter value..
        /// </summary>
        public static string TemplateName_Attribute_Measurement_N_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_N_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Over Speed.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_Over {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_Over", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The measured rotor, or input window, speed value..
        /// </summary>
        public static string TemplateName_Attribute_Measurement_Over_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_Over_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Phase Value.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_PhaseMeasurement {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_PhaseMeasurement", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Scaled Data.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_ScaledData {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_ScaledData", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to An optional grouping of the channel measurements packed into a numeric value. This may or may not contain values of interest. A binary decode is approach using bit shifting the displays color coded values to the browser interface code..
        /// </summary>
        public static string TemplateName_Attribute_Measurement_ScaledData_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_ScaledData_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Scale ID.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_ScaleId {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_ScaleId", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This field('s) is no longer used..
        /// </summary>
        public static string TemplateName_Attribute_Measurement_ScaleId_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_ScaleId_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Slow Roll Value.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_SlowrollValue {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_SlowrollValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to When this is set to True, alerts are suppressed so that the measurement values taken during turning gear can be excluded from the values taken while the machine is in normal operating mode..
        /// </summary>
        public static string TemplateName_Attribute_Measurement_SlowrollValue_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_SlowrollValue_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Speed Reference.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_SpeedReference {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_SpeedReference", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This field('s) is no longer used..
        /// </summary>
        public static string TemplateName_Attribute_Measurement_SpeedReference_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_SpeedReference_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to State.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_State {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_State", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to State Definitions.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_StateDefinitions {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_StateDefinitions", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Measurement Status.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_Status {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_Status", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This data is a binary encoded field(s) value used to store the ongoing status of the channel measurement. This field can represent multiple measurement status's at once and contain additional information about the state of the measurement (Stranding, Out of Range, etc.). This data can be masked into individual values with the value of the Status Mask field and the bitwise operation of the data..
        /// </summary>
        public static string TemplateName_Attribute_Measurement_Status_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_Status_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Status Mask.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_StatusMask {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_StatusMask", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This data is a binary encoded mask value used to extract the information from the Status binary encoded data. The inclusion of the measurement masked status mask into the commonly use measurement status data type that is used to distinguish and isolate the function of each bit in the data..
        /// </summary>
        public static string TemplateName_Attribute_Measurement_StatusMask_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_StatusMask_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Measurement Sub Unit.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_SubUnit {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_SubUnit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The subsystem type of engineering unit the measurement is in such as lube oil, water or Temperature where the primary units are pressure, temperature or airflow range (ium)..
        /// </summary>
        public static string TemplateName_Attribute_Measurement_SubUnit_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_SubUnit_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Over Speed.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_Type {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_Type", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The measured rotor, or input window, speed value..
        /// </summary>
        public static string TemplateName_Attribute_Measurement_Type_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_Type_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Type ID.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_TypeId {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_TypeId", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This identifies the corresponding Measurement Type Definition in the SetpointReference database. Existing defined types, 1-18, cannot be changed..
        /// </summary>
        public static string TemplateName_Attribute_Measurement_TypeId_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_TypeId_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Under.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_Under {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_Under", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This field('s) is no longer used..
        /// </summary>
        public static string TemplateName_Attribute_Measurement_Under_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_Under_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Measurement Value.
        /// </summary>
        public static string TemplateName_Attribute_Measurement_Value {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_Value", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The value of any single measurement items that is specific to a monitoring subsystem such that the meaning of the measured result is not global meaning with a recognized unit type..
        /// </summary>
        public static string TemplateName_Attribute_Measurement_Value_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Measurement_Value_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Name.
        /// </summary>
        public static string TemplateName_Attribute_Name {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Name", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pin To Piston Length.
        /// </summary>
        public static string TemplateName_Attribute_PinToPistonLength {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_PinToPistonLength", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The distance between the crosshead pin centerline and the crosshead end of the piston rod..
        /// </summary>
        public static string TemplateName_Attribute_PinToPistonLength_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_PinToPistonLength_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pin To Transducer Length.
        /// </summary>
        public static string TemplateName_Attribute_PinToTransducerLength {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_PinToTransducerLength", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The distance between the crosshead pin centerline and the end of the crosshead articulated rod holding the displacement transducer between the sensor body mounting face and the crosshead pin..
        /// </summary>
        public static string TemplateName_Attribute_PinToTransducerLength_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_PinToTransducerLength_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Piston And Rod Weight.
        /// </summary>
        public static string TemplateName_Attribute_PistonAndRodWeight {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_PistonAndRodWeight", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The mass of the piston and piston rod that make up the reciprocating machinery to a rotational unit..
        /// </summary>
        public static string TemplateName_Attribute_PistonAndRodWeight_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_PistonAndRodWeight_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Piston Angle.
        /// </summary>
        public static string TemplateName_Attribute_PistonAngle {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_PistonAngle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The angle of the piston rod to the vertical drop line of the cylinder ranging from 0-90 degrees..
        /// </summary>
        public static string TemplateName_Attribute_PistonAngle_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_PistonAngle_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Piston Bottom Clearance.
        /// </summary>
        public static string TemplateName_Attribute_PistonBottomClearance {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_PistonBottomClearance", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The distance between the bottom dead center position of the piston ring sets and the fixed core diameter of the cylinder..
        /// </summary>
        public static string TemplateName_Attribute_PistonBottomClearance_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_PistonBottomClearance_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Piston Clearance.
        /// </summary>
        public static string TemplateName_Attribute_PistonClearance {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_PistonClearance", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to An indication of the actual space between the rotating piston and the static cylinder core diameter by measuring the changing dimension in the top dead center position of the stroke or the bottom dead center position of the stroke..
        /// </summary>
        public static string TemplateName_Attribute_PistonClearance_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_PistonClearance_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Piston Material.
        /// </summary>
        public static string TemplateName_Attribute_PistonMaterial {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_PistonMaterial", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The material makeup of the reciprocating assembly double act piston..
        /// </summary>
        public static string TemplateName_Attribute_PistonMaterial_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_PistonMaterial_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Piston Top Clearance.
        /// </summary>
        public static string TemplateName_Attribute_PistonTopClearance {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_PistonTopClearance", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The distance between the top dead center position of the piston ring sets and the fixed core diameter of the cylinder..
        /// </summary>
        public static string TemplateName_Attribute_PistonTopClearance_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_PistonTopClearance_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pole Count Direction.
        /// </summary>
        public static string TemplateName_Attribute_PoleCountDirection {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_PoleCountDirection", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pole Quantity.
        /// </summary>
        public static string TemplateName_Attribute_Poles {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Poles", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pole Sample Percentage.
        /// </summary>
        public static string TemplateName_Attribute_PoleSamplePercentage {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_PoleSamplePercentage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Quick View.
        /// </summary>
        public static string TemplateName_Attribute_QuickView {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_QuickView", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Alarm Event Sequence Number.
        /// </summary>
        public static string TemplateName_Attribute_Rack_AlarmEventSequenceNumber {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Rack_AlarmEventSequenceNumber", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This value is used by the protection software to track the sequence number of the alarm data when used within an alarm record from the PFSL or DFSL software as a measure of assessing if the record is newer, older, or still current in comparison to other event records..
        /// </summary>
        public static string TemplateName_Attribute_Rack_AlarmEventSequenceNumber_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Rack_AlarmEventSequenceNumber_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This contains the base64 encoded information that identifies the supported measurement and configuration properties of the Rack..
        /// </summary>
        public static string TemplateName_Attribute_Rack_Config {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Rack_Config", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The IPv4 address string of the rack..
        /// </summary>
        public static string TemplateName_Attribute_Rack_IPAddress {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Rack_IPAddress", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to PI Server Name.
        /// </summary>
        public static string TemplateName_Attribute_Rack_PiServerName {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Rack_PiServerName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The collector/PI Server associated with this Rack based on the default Collector where new Racks are automatically assigned..
        /// </summary>
        public static string TemplateName_Attribute_Rack_PiServerName_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Rack_PiServerName_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Root Path.
        /// </summary>
        public static string TemplateName_Attribute_Rack_RootPath {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Rack_RootPath", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rack/machine path in the Asset Framework where Rack/machine are defined..
        /// </summary>
        public static string TemplateName_Attribute_Rack_RootPath_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Rack_RootPath_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Status.
        /// </summary>
        public static string TemplateName_Attribute_Rack_Status {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Rack_Status", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The binary encoded information about the current status of the service..
        /// </summary>
        public static string TemplateName_Attribute_Rack_Status_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Rack_Status_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to System Event Sequence Number.
        /// </summary>
        public static string TemplateName_Attribute_Rack_SystemEventSequenceNumber {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Rack_SystemEventSequenceNumber", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This value is used by the protection software to track the sequence number of the event data final sequence number in the rack cache files used to control the starting archive position on startup in the Extractor Service.
        /// </summary>
        public static string TemplateName_Attribute_Rack_SystemEventSequenceNumber_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Rack_SystemEventSequenceNumber_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This contains the base64 encoded information (Machines and Points) that will be used when configuring the rack..
        /// </summary>
        public static string TemplateName_Attribute_Rack_TagConfig {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Rack_TagConfig", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This value is the firmware version string of the protection system software version reporting in the device data..
        /// </summary>
        public static string TemplateName_Attribute_Rack_Version {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Rack_Version", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rack Component Status.
        /// </summary>
        public static string TemplateName_Attribute_RackComponentStatus {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_RackComponentStatus", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reciprocating Parts Mass.
        /// </summary>
        public static string TemplateName_Attribute_RecipPartsMass {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_RecipPartsMass", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This field is no longer used..
        /// </summary>
        public static string TemplateName_Attribute_RecipPartsMass_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_RecipPartsMass_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Annotation.
        /// </summary>
        public static string TemplateName_Attribute_ReferenceData_Annotation {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_ReferenceData_Annotation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Flags.
        /// </summary>
        public static string TemplateName_Attribute_ReferenceData_Flags {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_ReferenceData_Flags", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This field('s) is no longer used..
        /// </summary>
        public static string TemplateName_Attribute_ReferenceData_Flags_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_ReferenceData_Flags_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Is Manual.
        /// </summary>
        public static string TemplateName_Attribute_ReferenceData_IsManual {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_ReferenceData_IsManual", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Manual Value.
        /// </summary>
        public static string TemplateName_Attribute_ReferenceData_ManualValue {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_ReferenceData_ManualValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Name.
        /// </summary>
        public static string TemplateName_Attribute_ReferenceData_Name {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_ReferenceData_Name", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Time Range End.
        /// </summary>
        public static string TemplateName_Attribute_ReferenceData_TimeRangeEnd {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_ReferenceData_TimeRangeEnd", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The date stamp of the end of the measurement collection time range for this measurement as recorded by the rack..
        /// </summary>
        public static string TemplateName_Attribute_ReferenceData_TimeRangeEnd_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_ReferenceData_TimeRangeEnd_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Time Range Start.
        /// </summary>
        public static string TemplateName_Attribute_ReferenceData_TimeRangeStart {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_ReferenceData_TimeRangeStart", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The date stamp of the beginning of the measurement collection time range for this measurement as recorded by the rack..
        /// </summary>
        public static string TemplateName_Attribute_ReferenceData_TimeRangeStart_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_ReferenceData_TimeRangeStart_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Timestamp byte[ ].
        /// </summary>
        public static string TemplateName_Attribute_ReferenceData_Timestamp {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_ReferenceData_Timestamp", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to A timestamp byte[] (This field is not settable by the user interface.).
        /// </summary>
        public static string TemplateName_Attribute_ReferenceData_Timestamp_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_ReferenceData_Timestamp_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rod To Transducer Length.
        /// </summary>
        public static string TemplateName_Attribute_RodToTransducerLength {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_RodToTransducerLength", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The distance between the piston rod centerline and the installed sensor body mounting face..
        /// </summary>
        public static string TemplateName_Attribute_RodToTransducerLength_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_RodToTransducerLength_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Scaling Factor.
        /// </summary>
        public static string TemplateName_Attribute_ScalingFactor_CompressorMap {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_ScalingFactor_CompressorMap", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Second Cylinder.
        /// </summary>
        public static string TemplateName_Attribute_SecondCylinder {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_SecondCylinder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The cylinder stroke position (0 for the first cylinder/outboard cylinder, 1 for the second cylinder/inboard cylinder).
        /// </summary>
        public static string TemplateName_Attribute_SecondCylinder_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_SecondCylinder_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sensor Count.
        /// </summary>
        public static string TemplateName_Attribute_SensorCount {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_SensorCount", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sensor Gap Distance.
        /// </summary>
        public static string TemplateName_Attribute_SensorGapDistance {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_SensorGapDistance", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sensor Gap Voltage.
        /// </summary>
        public static string TemplateName_Attribute_SensorGapVoltage {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_SensorGapVoltage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Extractor Service Version.
        /// </summary>
        public static string TemplateName_Attribute_Service_ExtractorVersion {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Service_ExtractorVersion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Service Heartbeat.
        /// </summary>
        public static string TemplateName_Attribute_Service_Heartbeat {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Service_Heartbeat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This is a UTC timestamp value, in Unix Epoch Time, that is provided as a system generated response to configuration calls made to the service. The initial value is set at service start up time and remains at that value until a configuration call is made at which time the timestamp is updated to be the current value.
        ///In addition, the Heartbeat field will be updated with a new value for only the system generated calls to the SetRackConfig or GetRackConfig methods. Setting the Heartbeat field alone does not produce a new Heartbeat UTC timestamp.
        ///The system logic generates this value to insure configuration updates are applied correctly by the service and to inform users/clients the configuration update er [rest of string was truncated]&quot;;.
        /// </summary>
        public static string TemplateName_Attribute_Service_Heartbeat_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Service_Heartbeat_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to IP Address.
        /// </summary>
        public static string TemplateName_Attribute_Service_IPAdress {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Service_IPAdress", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Run As Account.
        /// </summary>
        public static string TemplateName_Attribute_Service_RunAsAccount {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Service_RunAsAccount", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Service Status.
        /// </summary>
        public static string TemplateName_Attribute_Service_Status {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Service_Status", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The binary encoded information about the current status of the service..
        /// </summary>
        public static string TemplateName_Attribute_Service_Status_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Service_Status_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Service Version.
        /// </summary>
        public static string TemplateName_Attribute_Service_Version {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Service_Version", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The revision number of the service assembly expressed in the form &lt;major version&gt;.&lt;minor version&gt;.&lt;build/patch version&gt;..
        /// </summary>
        public static string TemplateName_Attribute_Service_Version_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Service_Version_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Setup Crank Angle.
        /// </summary>
        public static string TemplateName_Attribute_SetupCrankAngle {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_SetupCrankAngle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The cylinder stroke position (0 for the first cylinder/outboard cylinder, 1 for the second cylinder/inboard cylinder).
        /// </summary>
        public static string TemplateName_Attribute_SetupCrankAngle_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_SetupCrankAngle_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Stateful Current State.
        /// </summary>
        public static string TemplateName_Attribute_StatefulMachine_CurrentState {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_StatefulMachine_CurrentState", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The current state of the source object..
        /// </summary>
        public static string TemplateName_Attribute_StatefulMachine_CurrentState_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_StatefulMachine_CurrentState_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Stateful Data Status.
        /// </summary>
        public static string TemplateName_Attribute_StatefulMachine_DataStatus {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_StatefulMachine_DataStatus", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rack.
        /// </summary>
        public static string TemplateName_Attribute_StatefulMachine_Rack {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_StatefulMachine_Rack", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The Rack that contains this machine..
        /// </summary>
        public static string TemplateName_Attribute_StatefulMachine_Rack_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_StatefulMachine_Rack_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Stateful State Color.
        /// </summary>
        public static string TemplateName_Attribute_StatefulMachine_StateColor {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_StatefulMachine_StateColor", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The current UI representation color of the state..
        /// </summary>
        public static string TemplateName_Attribute_StatefulMachine_StateColor_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_StatefulMachine_StateColor_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Stateful State Name.
        /// </summary>
        public static string TemplateName_Attribute_StatefulMachine_StateName {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_StatefulMachine_StateName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The current name of the state..
        /// </summary>
        public static string TemplateName_Attribute_StatefulMachine_StateName_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_StatefulMachine_StateName_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Stroke.
        /// </summary>
        public static string TemplateName_Attribute_Stroke {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Stroke", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to A decimal value representing the stroke position by rounding the crank angle up, to the nearest .25 value greater or equal to the crank angle value; or 0 if the crank angle does not have a valid value..
        /// </summary>
        public static string TemplateName_Attribute_Stroke_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_Stroke_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Trigger Angle.
        /// </summary>
        public static string TemplateName_Attribute_TriggerAngle {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_TriggerAngle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The angle of the crankshaft position in the cylinder that is used as the reference signal for all measurements. The trigger angle is measured in degrees between 0 and 360 where 0 is the top dead center (30 degrees BTDC is equal to 330 degrees) for the stroke on the correct stroke pair..
        /// </summary>
        public static string TemplateName_Attribute_TriggerAngle_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_TriggerAngle_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Upper OK Limit.
        /// </summary>
        public static string TemplateName_Attribute_UpperOKLimit {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_UpperOKLimit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Use Crosshead Pin Weight Total.
        /// </summary>
        public static string TemplateName_Attribute_UseCrossheadPinWeightTotal {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_UseCrossheadPinWeightTotal", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The reciprocating mass of the piston and the full mass of the piston rod with the attached crosshead removed with the applicable transducer installed..
        /// </summary>
        public static string TemplateName_Attribute_UseCrossheadPinWeightTotal_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_UseCrossheadPinWeightTotal_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Vertical Calc Center Gap.
        /// </summary>
        public static string TemplateName_Attribute_VerticalCalcCenterGap {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_VerticalCalcCenterGap", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The signed distance between the null voltage level of the vertical sensor (in volts) and the setup gap voltage. This distance is always between the null voltage level and the center position of the bearing/journal inside surface diameter. The sensor null voltage level varies between 7 and 12 VDC, depending upon the vendor and sensor type used..
        /// </summary>
        public static string TemplateName_Attribute_VerticalCalcCenterGap_Description {
            get {
                return ResourceManager.GetString("TemplateName_Attribute_VerticalCalcCenterGap_Description", resourceCulture);
            }
        }
    }
}
