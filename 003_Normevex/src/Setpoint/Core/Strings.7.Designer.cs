namespace Setpoint.Core {
    using System;
    
    
    public partial class Strings {

        /// <summary>
        ///   Looks up a localized string similar to mBar.
        /// </summary>
        public static string Gen_mBar {
            get {
                return ResourceManager.GetString("Gen_mBar", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mbps.
        /// </summary>
        public static string Gen_Mbps {
            get {
                return ResourceManager.GetString("Gen_Mbps", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mb/s.
        /// </summary>
        public static string Gen_Mbs {
            get {
                return ResourceManager.GetString("Gen_Mbs", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to MBytes/s.
        /// </summary>
        public static string Gen_MBytess {
            get {
                return ResourceManager.GetString("Gen_MBytess", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Index:.
        /// </summary>
        public static string Gen_MeasurementIndex {
            get {
                return ResourceManager.GetString("Gen_MeasurementIndex", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Status:.
        /// </summary>
        public static string Gen_MeasurementStatus {
            get {
                return ResourceManager.GetString("Gen_MeasurementStatus", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Name:.
        /// </summary>
        public static string Gen_MeasurementType {
            get {
                return ResourceManager.GetString("Gen_MeasurementType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TypeId:.
        /// </summary>
        public static string Gen_MeasurementTypeId {
            get {
                return ResourceManager.GetString("Gen_MeasurementTypeId", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to UnitId:.
        /// </summary>
        public static string Gen_MeasurementUnitId {
            get {
                return ResourceManager.GetString("Gen_MeasurementUnitId", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Medium Purple.
        /// </summary>
        public static string Gen_MediumPurple {
            get {
                return ResourceManager.GetString("Gen_MediumPurple", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Medium Violet Red.
        /// </summary>
        public static string Gen_MediumVioletRed {
            get {
                return ResourceManager.GetString("Gen_MediumVioletRed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Megabits per second.
        /// </summary>
        public static string Gen_MegabitsPerSecond {
            get {
                return ResourceManager.GetString("Gen_MegabitsPerSecond", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mb.
        /// </summary>
        public static string Gen_Megabytes {
            get {
                return ResourceManager.GetString("Gen_Megabytes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to MBytes/s.
        /// </summary>
        public static string Gen_MegabytesPerSecond {
            get {
                return ResourceManager.GetString("Gen_MegabytesPerSecond", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to MVAR.
        /// </summary>
        public static string Gen_MegaVoltAmpereReactive {
            get {
                return ResourceManager.GetString("Gen_MegaVoltAmpereReactive", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to MW.
        /// </summary>
        public static string Gen_Megawatt {
            get {
                return ResourceManager.GetString("Gen_Megawatt", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Meter.
        /// </summary>
        public static string Gen_Meter {
            get {
                return ResourceManager.GetString("Gen_Meter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Meters per second.
        /// </summary>
        public static string Gen_MeterPerSecond {
            get {
                return ResourceManager.GetString("Gen_MeterPerSecond", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Meter per second squared.
        /// </summary>
        public static string Gen_MeterPerSecondSquared {
            get {
                return ResourceManager.GetString("Gen_MeterPerSecondSquared", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Metric Ton.
        /// </summary>
        public static string Gen_MetricTon {
            get {
                return ResourceManager.GetString("Gen_MetricTon", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Normevex 100-0/9.8-190° Probe.
        /// </summary>
        public static string Gen_Normevex100090_190Probe {
            get {
                return ResourceManager.GetString("Gen_Normevex100090.190Probe", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to "Normevex 100-0/9.8-190° Probe (Index {0})".
        /// </summary>
        public static string Gen_Normevex100090_190Probea {
            get {
                return ResourceManager.GetString("Gen_Normevex100090.190Probea", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Normevex 10-014/9.8-300° Probe.
        /// </summary>
        public static string Gen_Normevex10014_300Probe {
            get {
                return ResourceManager.GetString("Gen_Normevex10014.300Probe", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &quot;Normevex 10-014/9.8-300° Probe (Index {0})&quot;.
        /// </summary>
        public static string Gen_Normevex10014_300Probea {
            get {
                return ResourceManager.GetString("Gen_Normevex10014.300Probea", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Normevex 100-037/100-42X 1 mm.
        /// </summary>
        public static string Gen_Normevex100371004211mm {
            get {
                return ResourceManager.GetString("Gen_Normevex100371004211mm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to "Normevex 100-037/100-42X 1 mm (Index {0})".
        /// </summary>
        public static string Gen_Normevex100371004211mma {
            get {
                return ResourceManager.GetString("Gen_Normevex100371004211mma", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Normevex 100-037/100-42X 1 mm CiDE.
        /// </summary>
        public static string Gen_Normevex100371004211mmcide {
            get {
                return ResourceManager.GetString("Gen_Normevex100371004211mmcide", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Normevex 100-037/100-42X 1 mm DE.
        /// </summary>
        public static string Gen_Normevex100371004211mmde {
            get {
                return ResourceManager.GetString("Gen_Normevex100371004211mmde", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Normevex 100-037/100-42X 1 mm Hydro.
        /// </summary>
        public static string Gen_Normevex100371004211mmHydro {
            get {
                return ResourceManager.GetString("Gen_Normevex100371004211mmHydro", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Normevex 100.XX Series 5 mm or 8 mm.
        /// </summary>
        public static string Gen_Normevex100XXSeries5mmor8mm {
            get {
                return ResourceManager.GetString("Gen_Normevex100XXSeries5mmor8mm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &quot;Normevex 100.XX Series 5 mm or 8 mm (Index {0})&quot;.
        /// </summary>
        public static string Gen_Normevex100XXSeries5mmor8mma {
            get {
                return ResourceManager.GetString("Gen_Normevex100XXSeries5mmor8mma", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Normevex 100.XX Series 5 mm or 8 mm Hydro.
        /// </summary>
        public static string Gen_Normevex100XXSeries5mmor8mmHydro {
            get {
                return ResourceManager.GetString("Gen_Normevex100XXSeries5mmor8mmHydro", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Normevex 1-Inch LVDT.
        /// </summary>
        public static string Gen_Normevex1inchLVDT {
            get {
                return ResourceManager.GetString("Gen_Normevex1inchLVDT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Normevex 2-Inch LVDT.
        /// </summary>
        public static string Gen_Normevex2inchLVDT {
            get {
                return ResourceManager.GetString("Gen_Normevex2inchLVDT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Normevex 330.1xx Series 5 mm or 8 mm.
        /// </summary>
        public static string Gen_Normevex3301XXSeries5mmor8mm {
            get {
                return ResourceManager.GetString("Gen_Normevex3301XXSeries5mmor8mm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to "Normevex 330.1xx Series 5 mm or 8 mm (Index {0})".
        /// </summary>
        public static string Gen_Normevex3301XXSeries5mmor8mma {
            get {
                return ResourceManager.GetString("Gen_Normevex3301XXSeries5mmor8mma", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Normevex 330.9xx Series 5 mm.
        /// </summary>
        public static string Gen_Normevex3309XXSeries5mm {
            get {
                return ResourceManager.GetString("Gen_Normevex3309XXSeries5mm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to "Normevex 330.9xx Series 5 mm (Index {0})".
        /// </summary>
        public static string Gen_Normevex3309XXSeries5mma {
            get {
                return ResourceManager.GetString("Gen_Normevex3309XXSeries5mma", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Normevex MX2032 two-wired proximity driver.
        /// </summary>
        public static string Gen_NormevexMX2032twowiredriver {
            get {
                return ResourceManager.GetString("Gen_NormevexMX2032twowiredriver", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Normevex MX2032_3 3-wire probe driver Hydro.
        /// </summary>
        public static string Gen_NormevexMX20333WireProbeDriverHydro {
            get {
                return ResourceManager.GetString("Gen_NormevexMX20333WireProbeDriverHydro", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to µA.
        /// </summary>
        public static string Gen_microA {
            get {
                return ResourceManager.GetString("Gen_microA", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Microamps.
        /// </summary>
        public static string Gen_Microamperes {
            get {
                return ResourceManager.GetString("Gen_Microamperes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to µin.
        /// </summary>
        public static string Gen_microin {
            get {
                return ResourceManager.GetString("Gen_microin", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Micro-inch.
        /// </summary>
        public static string Gen_Microinch {
            get {
                return ResourceManager.GetString("Gen_Microinch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to µm.
        /// </summary>
        public static string Gen_micrometer {
            get {
                return ResourceManager.GetString("Gen_micrometer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Micrometer.
        /// </summary>
        public static string Gen_MicrometerDescription {
            get {
                return ResourceManager.GetString("Gen_MicrometerDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to µint.
        /// </summary>
        public static string Gen_MicrometerIntegrated {
            get {
                return ResourceManager.GetString("Gen_MicrometerIntegrated", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to mil.
        /// </summary>
        public static string Gen_mil {
            get {
                return ResourceManager.GetString("Gen_mil", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mil.
        /// </summary>
        public static string Gen_MilDescription {
            get {
                return ResourceManager.GetString("Gen_MilDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Miles Per Hour (mph).
        /// </summary>
        public static string Gen_MilePerHour {
            get {
                return ResourceManager.GetString("Gen_MilePerHour", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to mil-int.
        /// </summary>
        public static string Gen_MilIntegrated {
            get {
                return ResourceManager.GetString("Gen_MilIntegrated", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to mil-int.
        /// </summary>
        public static string Gen_milintgr {
            get {
                return ResourceManager.GetString("Gen_milintgr", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to MilliAmps.
        /// </summary>
        public static string Gen_Milliamp {
            get {
                return ResourceManager.GetString("Gen_Milliamp", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Milliamperes.
        /// </summary>
        public static string Gen_Milliamperes {
            get {
                return ResourceManager.GetString("Gen_Milliamperes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Millibars.
        /// </summary>
        public static string Gen_Millibar {
            get {
                return ResourceManager.GetString("Gen_Millibar", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Millimeter.
        /// </summary>
        public static string Gen_Millimeter {
            get {
                return ResourceManager.GetString("Gen_Millimeter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Millimeters per second.
        /// </summary>
        public static string Gen_MillimeterPerSecond {
            get {
                return ResourceManager.GetString("Gen_MillimeterPerSecond", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Millimeter per second integrated.
        /// </summary>
        public static string Gen_MillimeterPerSecondIntegrated {
            get {
                return ResourceManager.GetString("Gen_MillimeterPerSecondIntegrated", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Millimeter per second squared.
        /// </summary>
        public static string Gen_MillimeterPerSecondSquared {
            get {
                return ResourceManager.GetString("Gen_MillimeterPerSecondSquared", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Millimetric Ton.
        /// </summary>
        public static string Gen_MilliMetricTon {
            get {
                return ResourceManager.GetString("Gen_MilliMetricTon", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ms.
        /// </summary>
        public static string Gen_millisecond {
            get {
                return ResourceManager.GetString("Gen_millisecond", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Millisecond.
        /// </summary>
        public static string Gen_MillisecondDescription {
            get {
                return ResourceManager.GetString("Gen_MillisecondDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Millitesla.
        /// </summary>
        public static string Gen_Millitesla {
            get {
                return ResourceManager.GetString("Gen_Millitesla", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to millivolt.
        /// </summary>
        public static string Gen_millivolt {
            get {
                return ResourceManager.GetString("Gen_millivolt", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Min.
        /// </summary>
        public static string Gen_Min {
            get {
                return ResourceManager.GetString("Gen_Min", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Min Alert.
        /// </summary>
        public static string Gen_MinAlert {
            get {
                return ResourceManager.GetString("Gen_MinAlert", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Min Alert Over Setpoint.
        /// </summary>
        public static string Gen_MinAlertOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_MinAlertOverSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Min Alert Under Setpoint.
        /// </summary>
        public static string Gen_MinAlertUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_MinAlertUnderSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to IOSS Min Probe Current Value.
        /// </summary>
        public static string Gen_MinCurrentValue {
            get {
                return ResourceManager.GetString("Gen_MinCurrentValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Min Danger.
        /// </summary>
        public static string Gen_MinDanger {
            get {
                return ResourceManager.GetString("Gen_MinDanger", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Min Danger Over Setpoint.
        /// </summary>
        public static string Gen_MinDangerOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_MinDangerOverSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Min Danger Under Setpoint.
        /// </summary>
        public static string Gen_MinDangerUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_MinDangerUnderSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Min Data Invalid.
        /// </summary>
        public static string Gen_MinDataValid {
            get {
                return ResourceManager.GetString("Gen_MinDataValid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Minimum.
        /// </summary>
        public static string Gen_Minimum {
            get {
                return ResourceManager.GetString("Gen_Minimum", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Minimum Collection Rate.
        /// </summary>
        public static string Gen_MinimumCollectionRate {
            get {
                return ResourceManager.GetString("Gen_MinimumCollectionRate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Minimum Pressure.
        /// </summary>
        public static string Gen_MinimumPressure {
            get {
                return ResourceManager.GetString("Gen_MinimumPressure", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Min Scaled Value.
        /// </summary>
        public static string Gen_MinScaledValue {
            get {
                return ResourceManager.GetString("Gen_MinScaledValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Minute.
        /// </summary>
        public static string Gen_minute {
            get {
                return ResourceManager.GetString("Gen_minute", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Minute.
        /// </summary>
        public static string Gen_MinuteDescription {
            get {
                return ResourceManager.GetString("Gen_MinuteDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to mm.
        /// </summary>
        public static string Gen_mm {
            get {
                return ResourceManager.GetString("Gen_mm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to mm/s.
        /// </summary>
        public static string Gen_mms {
            get {
                return ResourceManager.GetString("Gen_mms", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to mm/s.
        /// </summary>
        public static string Gen_mms_2 {
            get {
                return ResourceManager.GetString("Gen_mms_2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to mm/s2.
        /// </summary>
        public static string Gen_mms2 {
            get {
                return ResourceManager.GetString("Gen_mms2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to mm/s(int).
        /// </summary>
        public static string Gen_mmsintgr {
            get {
                return ResourceManager.GetString("Gen_mmsintgr", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Modbus.
        /// </summary>
        public static string Gen_Modbus {
            get {
                return ResourceManager.GetString("Gen_Modbus", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to mph.
        /// </summary>
        public static string Gen_mph {
            get {
                return ResourceManager.GetString("Gen_mph", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ms.
        /// </summary>
        public static string Gen_ms {
            get {
                return ResourceManager.GetString("Gen_ms", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ms/s.
        /// </summary>
        public static string Gen_ms_2 {
            get {
                return ResourceManager.GetString("Gen_ms_2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ms/s2.
        /// </summary>
        public static string Gen_ms2 {
            get {
                return ResourceManager.GetString("Gen_ms2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mt.
        /// </summary>
        public static string Gen_mt {
            get {
                return ResourceManager.GetString("Gen_mt", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to mTesla.
        /// </summary>
        public static string Gen_mTesla {
            get {
                return ResourceManager.GetString("Gen_mTesla", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to mV.
        /// </summary>
        public static string Gen_mV {
            get {
                return ResourceManager.GetString("Gen_mV", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to MVAR.
        /// </summary>
        public static string Gen_MVAR {
            get {
                return ResourceManager.GetString("Gen_MVAR", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to MW.
        /// </summary>
        public static string Gen_MW {
            get {
                return ResourceManager.GetString("Gen_MW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to MX2032 with 7200 5mm and 8mm.
        /// </summary>
        public static string Gen_MX2032with72005mmand8mm {
            get {
                return ResourceManager.GetString("Gen_MX2032with72005mmand8mm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to MX2032 with MX2030 (5mm and 8mm).
        /// </summary>
        public static string Gen_MX2032withMX20305mmand8mm {
            get {
                return ResourceManager.GetString("Gen_MX2032withMX20305mmand8mm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to MX2033 with 7200 5mm and 8mm.
        /// </summary>
        public static string Gen_MX2033with72005mmand8mm {
            get {
                return ResourceManager.GetString("Gen_MX2033with72005mmand8mm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to "MX2033 with 7200 5mm and 8mm (Index {0})".
        /// </summary>
        public static string Gen_MX2033with72005mmand8mma {
            get {
                return ResourceManager.GetString("Gen_MX2033with72005mmand8mma", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to MX2033 with MX2030 (5mm and 8mm).
        /// </summary>
        public static string Gen_MX2033withMX20305mmand8mm {
            get {
                return ResourceManager.GetString("Gen_MX2033withMX20305mmand8mm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to MX2033 with MX2030 (5mm and 8mm) (Index {0}).
        /// </summary>
        public static string Gen_MX2033withMX20305mmand8mma {
            get {
                return ResourceManager.GetString("Gen_MX2033withMX20305mmand8mma", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to N.
        /// </summary>
        public static string Gen_N {
            get {
                return ResourceManager.GetString("Gen_N", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to N1.
        /// </summary>
        public static string Gen_N1 {
            get {
                return ResourceManager.GetString("Gen_N1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Name:.
        /// </summary>
        public static string Gen_Name {
            get {
                return ResourceManager.GetString("Gen_Name", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Name and Path:.
        /// </summary>
        public static string Gen_NameAndPath {
            get {
                return ResourceManager.GetString("Gen_NameAndPath", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Knots (kn).
        /// </summary>
        public static string Gen_Nauticalmilesperhour {
            get {
                return ResourceManager.GetString("Gen_Nauticalmilesperhour", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Navigation Pane.
        /// </summary>
        public static string Gen_NavigationPane {
            get {
                return ResourceManager.GetString("Gen_NavigationPane", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Newton.
        /// </summary>
        public static string Gen_Newton {
            get {
                return ResourceManager.GetString("Gen_Newton", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Newton Meter.
        /// </summary>
        public static string Gen_NewtonMeter {
            get {
                return ResourceManager.GetString("Gen_NewtonMeter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Nm.
        /// </summary>
        public static string Gen_Nm {
            get {
                return ResourceManager.GetString("Gen_Nm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No unit set.
        /// </summary>
        public static string Gen_no_unit {
            get {
                return ResourceManager.GetString("Gen_no_unit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No unit set.
        /// </summary>
        public static string Gen_no_unitDescription {
            get {
                return ResourceManager.GetString("Gen_no_unitDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Not1X.
        /// </summary>
        public static string Gen_Not1X {
            get {
                return ResourceManager.GetString("Gen_Not1X", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Not1X Alert.
        /// </summary>
        public static string Gen_Not1XAlert {
            get {
                return ResourceManager.GetString("Gen_Not1XAlert", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Not1X Alert Over Setpoint.
        /// </summary>
        public static string Gen_Not1XAlertOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_Not1XAlertOverSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Not1X Alert Under Setpoint.
        /// </summary>
        public static string Gen_Not1XAlertUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_Not1XAlertUnderSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to IOSS Not1X Probe Current Value.
        /// </summary>
        public static string Gen_Not1XCurrentValue {
            get {
                return ResourceManager.GetString("Gen_Not1XCurrentValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Not1X Danger.
        /// </summary>
        public static string Gen_Not1XDanger {
            get {
                return ResourceManager.GetString("Gen_Not1XDanger", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Not1X Danger Over Setpoint.
        /// </summary>
        public static string Gen_Not1XDangerOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_Not1XDangerOverSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Not1X Danger Under Setpoint.
        /// </summary>
        public static string Gen_Not1XDangerUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_Not1XDangerUnderSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Not1X Data Invalid.
        /// </summary>
        public static string Gen_Not1XDataValid {
            get {
                return ResourceManager.GetString("Gen_Not1XDataValid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Not1X Scaled Value.
        /// </summary>
        public static string Gen_Not1XScaledValue {
            get {
                return ResourceManager.GetString("Gen_Not1XScaledValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No Units Set.
        /// </summary>
        public static string Gen_NoUnitsSet {
            get {
                return ResourceManager.GetString("Gen_NoUnitsSet", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Number of Plots per Page.
        /// </summary>
        public static string Gen_NumPlotsPerPage {
            get {
                return ResourceManager.GetString("Gen_NumPlotsPerPage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rev/Min.
        /// </summary>
        public static string Gen_NumRevRotations {
            get {
                return ResourceManager.GetString("Gen_NumRevRotations", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rev/Min Alert.
        /// </summary>
        public static string Gen_NumRevRotationsAlert {
            get {
                return ResourceManager.GetString("Gen_NumRevRotationsAlert", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rev/Min Alert Over Setpoint.
        /// </summary>
        public static string Gen_NumRevRotationsAlertOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_NumRevRotationsAlertOverSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rev/Min Alert Under Setpoint.
        /// </summary>
        public static string Gen_NumRevRotationsAlertUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_NumRevRotationsAlertUnderSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to IOSS NumRevRotations Probe Current Value.
        /// </summary>
        public static string Gen_NumRevRotationsCurrentValue {
            get {
                return ResourceManager.GetString("Gen_NumRevRotationsCurrentValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rev/Min Danger.
        /// </summary>
        public static string Gen_NumRevRotationsDanger {
            get {
                return ResourceManager.GetString("Gen_NumRevRotationsDanger", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rev/Min Danger Over Setpoint.
        /// </summary>
        public static string Gen_NumRevRotationsDangerOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_NumRevRotationsDangerOverSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rev/Min Danger Under Setpoint.
        /// </summary>
        public static string Gen_NumRevRotationsDangerUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_NumRevRotationsDangerUnderSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rev/Min Data Invalid.
        /// </summary>
        public static string Gen_NumRevRotationsDataValid {
            get {
                return ResourceManager.GetString("Gen_NumRevRotationsDataValid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rev/Min Scaled Value.
        /// </summary>
        public static string Gen_NumRevRotationsScaledValue {
            get {
                return ResourceManager.GetString("Gen_NumRevRotationsScaledValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to nX.
        /// </summary>
        public static string Gen_nX {
            get {
                return ResourceManager.GetString("Gen_nX", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to nX Amplitude.
        /// </summary>
        public static string Gen_nXAmplitude {
            get {
                return ResourceManager.GetString("Gen_nXAmplitude", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to nX Phase.
        /// </summary>
        public static string Gen_nXPhase {
            get {
                return ResourceManager.GetString("Gen_nXPhase", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Olive Green.
        /// </summary>
        public static string Gen_OliveGreen {
            get {
                return ResourceManager.GetString("Gen_OliveGreen", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Olive Green, Darker 25%.
        /// </summary>
        public static string Gen_OliveGreenDarker25 {
            get {
                return ResourceManager.GetString("Gen_OliveGreenDarker25", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Olive Green, Darker 50%.
        /// </summary>
        public static string Gen_OliveGreenDarker50 {
            get {
                return ResourceManager.GetString("Gen_OliveGreenDarker50", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Olive Green, Lighter 40%.
        /// </summary>
        public static string Gen_OliveGreenLighter40 {
            get {
                return ResourceManager.GetString("Gen_OliveGreenLighter40", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Olive Green, Lighter 60%.
        /// </summary>
        public static string Gen_OliveGreenLighter60 {
            get {
                return ResourceManager.GetString("Gen_OliveGreenLighter60", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Olive Green, Lighter 80%.
        /// </summary>
        public static string Gen_OliveGreenLighter80 {
            get {
                return ResourceManager.GetString("Gen_OliveGreenLighter80", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to On/Off.
        /// </summary>
        public static string Gen_OnOff {
            get {
                return ResourceManager.GetString("Gen_OnOff", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Open.
        /// </summary>
        public static string Gen_Open {
            get {
                return ResourceManager.GetString("Gen_Open", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Open Bookmark.
        /// </summary>
        public static string Gen_OpenBookmark {
            get {
                return ResourceManager.GetString("Gen_OpenBookmark", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Open Export.
        /// </summary>
        public static string Gen_OpenExport {
            get {
                return ResourceManager.GetString("Gen_OpenExport", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Orange.
        /// </summary>
        public static string Gen_Orange {
            get {
                return ResourceManager.GetString("Gen_Orange", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Orange, Darker 25%.
        /// </summary>
        public static string Gen_OrangeDarker25 {
            get {
                return ResourceManager.GetString("Gen_OrangeDarker25", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Orange, Darker 50%.
        /// </summary>
        public static string Gen_OrangeDarker50 {
            get {
                return ResourceManager.GetString("Gen_OrangeDarker50", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Orange, Lighter 40%.
        /// </summary>
        public static string Gen_OrangeLighter40 {
            get {
                return ResourceManager.GetString("Gen_OrangeLighter40", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Orange, Lighter 60%.
        /// </summary>
        public static string Gen_OrangeLighter60 {
            get {
                return ResourceManager.GetString("Gen_OrangeLighter60", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Orange, Lighter 80%.
        /// </summary>
        public static string Gen_OrangeLighter80 {
            get {
                return ResourceManager.GetString("Gen_OrangeLighter80", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Orbit.
        /// </summary>
        public static string Gen_Orbit {
            get {
                return ResourceManager.GetString("Gen_Orbit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Orbit Timebase.
        /// </summary>
        public static string Gen_OrbitTimebase {
            get {
                return ResourceManager.GetString("Gen_OrbitTimebase", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ORBP.
        /// </summary>
        public static string Gen_ORBP {
            get {
                return ResourceManager.GetString("Gen_ORBP", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ORBP Alert.
        /// </summary>
        public static string Gen_ORBPAlert {
            get {
                return ResourceManager.GetString("Gen_ORBPAlert", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ORBP Alert Over Setpoint.
        /// </summary>
        public static string Gen_ORBPAlertOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_ORBPAlertOverSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ORBP Alert Under Setpoint.
        /// </summary>
        public static string Gen_ORBPAlertUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_ORBPAlertUnderSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to IOSS ORBP Probe Current Value.
        /// </summary>
        public static string Gen_ORBPCurrentValue {
            get {
                return ResourceManager.GetString("Gen_ORBPCurrentValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ORBP Danger.
        /// </summary>
        public static string Gen_ORBPDanger {
            get {
                return ResourceManager.GetString("Gen_ORBPDanger", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ORBP Danger Over Setpoint.
        /// </summary>
        public static string Gen_ORBPDangerOverSetpoint {
            get {
                return ResourceManager.GetString("Gen_ORBPDangerOverSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ORBP Danger Under Setpoint.
        /// </summary>
        public static string Gen_ORBPDangerUnderSetpoint {
            get {
                return ResourceManager.GetString("Gen_ORBPDangerUnderSetpoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ORBP Data Invalid.
        /// </summary>
        public static string Gen_ORBPDataValid {
            get {
                return ResourceManager.GetString("Gen_ORBPDataValid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ORBP Scaled Value.
        /// </summary>
        public static string Gen_ORBPScaledValue {
            get {
                return ResourceManager.GetString("Gen_ORBPScaledValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Orders.
        /// </summary>
        public static string Gen_Orders {
            get {
                return ResourceManager.GetString("Gen_Orders", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Orders Set.
        /// </summary>
        public static string Gen_OrdersSet {
            get {
                return ResourceManager.GetString("Gen_OrdersSet", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Orientation.
        /// </summary>
        public static string Gen_Orientation {
            get {
                return ResourceManager.GetString("Gen_Orientation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ounce.
        /// </summary>
        public static string Gen_Ounce {
            get {
                return ResourceManager.GetString("Gen_Ounce", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Over.
        /// </summary>
        public static string Gen_Over {
            get {
                return ResourceManager.GetString("Gen_Over", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to oz.
        /// </summary>
        public static string Gen_oz {
            get {
                return ResourceManager.GetString("Gen_oz", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pa.
        /// </summary>
        public static string Gen_Pa {
            get {
                return ResourceManager.GetString("Gen_Pa", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Tabs.
        /// </summary>
        public static string Gen_PagesPane {
            get {
                return ResourceManager.GetString("Gen_PagesPane", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pascal.
        /// </summary>
        public static string Gen_Pascal {
            get {
                return ResourceManager.GetString("Gen_Pascal", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Peak Rod Tension.
        /// </summary>
        public static string Gen_PeakRodTension {
            get {
                return ResourceManager.GetString("Gen_PeakRodTension", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Peak Speed.
        /// </summary>
        public static string Gen_PeakSpeed {
            get {
                return ResourceManager.GetString("Gen_PeakSpeed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Percent.
        /// </summary>
        public static string Gen_Percent {
            get {
                return ResourceManager.GetString("Gen_Percent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Closed.
        /// </summary>
        public static string Gen_PercentClosed {
            get {
                return ResourceManager.GetString("Gen_PercentClosed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Percent.
        /// </summary>
        public static string Gen_PercentDescription {
            get {
                return ResourceManager.GetString("Gen_PercentDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Open.
        /// </summary>
        public static string Gen_PercentOpen {
            get {
                return ResourceManager.GetString("Gen_PercentOpen", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Percent.
        /// </summary>
        public static string Gen_PercentSet {
            get {
                return ResourceManager.GetString("Gen_PercentSet", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Phase.
        /// </summary>
        public static string Gen_Phase {
            get {
                return ResourceManager.GetString("Gen_Phase", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Phase1X.
        /// </summary>
        public static string Gen_Phase1X {
            get {
                return ResourceManager.GetString("Gen_Phase1X", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Phase2X.
        /// </summary>
        public static string Gen_Phase2X {
            get {
                return ResourceManager.GetString("Gen_Phase2X", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to PhaseNX.
        /// </summary>
        public static string Gen_PhaseNX {
            get {
                return ResourceManager.GetString("Gen_PhaseNX", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Phase Trigger.
        /// </summary>
        public static string Gen_PhaseTrigger {
            get {
                return ResourceManager.GetString("Gen_PhaseTrigger", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Phase Trigger (Async Waveform).
        /// </summary>
        public static string Gen_PhaseTriggerAsyncWaveform {
            get {
                return ResourceManager.GetString("Gen_PhaseTriggerAsyncWaveform", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pin Plots.
        /// </summary>
        public static string Gen_PinPlots {
            get {
                return ResourceManager.GetString("Gen_PinPlots", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pin To Piston Length.
        /// </summary>
        public static string Gen_PinToPistonLength {
            get {
                return ResourceManager.GetString("Gen_PinToPistonLength", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pin To Transducer Length.
        /// </summary>
        public static string Gen_PinToTransducerLength {
            get {
                return ResourceManager.GetString("Gen_PinToTransducerLength", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to PI server name.
        /// </summary>
        public static string Gen_PIServerName {
            get {
                return ResourceManager.GetString("Gen_PIServerName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Piston and Rod Weight.
        /// </summary>
        public static string Gen_PistonAndRodWeight {
            get {
                return ResourceManager.GetString("Gen_PistonAndRodWeight", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Piston Angle [degrees].
        /// </summary>
        public static string Gen_PistonAngle {
            get {
                return ResourceManager.GetString("Gen_PistonAngle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Piston Bottom Clearance (µm).
        /// </summary>
        public static string Gen_PistonBottomClearanceProperty {
            get {
                return ResourceManager.GetString("Gen_PistonBottomClearanceProperty", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Piston Clearance.
        /// </summary>
        public static string Gen_PistonClearance {
            get {
                return ResourceManager.GetString("Gen_PistonClearance", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Piston Material [lb/in3]:.
        /// </summary>
        public static string Gen_PistonMaterialProperty {
            get {
                return ResourceManager.GetString("Gen_PistonMaterialProperty", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Piston Top Clearance (µm).
        /// </summary>
        public static string Gen_PistonTopClearanceProperty {
            get {
                return ResourceManager.GetString("Gen_PistonTopClearanceProperty", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to pk speed.
        /// </summary>
        public static string Gen_PkSpeed {
            get {
                return ResourceManager.GetString("Gen_PkSpeed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Playback.
        /// </summary>
        public static string Gen_Playback {
            get {
                return ResourceManager.GetString("Gen_Playback", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Plot Area.
        /// </summary>
        public static string Gen_PlotArea {
            get {
                return ResourceManager.GetString("Gen_PlotArea", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Plot Copy &amp; Paste.
        /// </summary>
        public static string Gen_PlotCopyPaste {
            get {
                return ResourceManager.GetString("Gen_PlotCopyPaste", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Move 3D Plot.
        /// </summary>
        public static string Gen_PlotMove3D {
            get {
                return ResourceManager.GetString("Gen_PlotMove3D", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Plots.
        /// </summary>
        public static string Gen_Plots {
            get {
                return ResourceManager.GetString("Gen_Plots", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Size 3D Plot.
        /// </summary>
        public static string Gen_PlotSize3D {
            get {
                return ResourceManager.GetString("Gen_PlotSize3D", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Slide 3D Plot.
        /// </summary>
        public static string Gen_PlotSlide3D {
            get {
                return ResourceManager.GetString("Gen_PlotSlide3D", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Polar.
        /// </summary>
        public static string Gen_Polar {
            get {
                return ResourceManager.GetString("Gen_Polar", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to PopOut Plot.
        /// </summary>
        public static string Gen_PopOutPlot {
            get {
                return ResourceManager.GetString("Gen_PopOutPlot", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Position.
        /// </summary>
        public static string Gen_Position {
            get {
                return ResourceManager.GetString("Gen_Position", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pound.
        /// </summary>
        public static string Gen_Pound {
            get {
                return ResourceManager.GetString("Gen_Pound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lbs.
        /// </summary>
        public static string Gen_pound_lbs {
            get {
                return ResourceManager.GetString("Gen_pound_lbs", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lbf.
        /// </summary>
        public static string Gen_PoundForce {
            get {
                return ResourceManager.GetString("Gen_PoundForce", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to lbf/in².
        /// </summary>
        public static string Gen_PoundForcePerSquareInch {
            get {
                return ResourceManager.GetString("Gen_PoundForcePerSquareInch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to psi.
        /// </summary>
        public static string Gen_PoundForcePerSquareInchCustomary {
            get {
                return ResourceManager.GetString("Gen_PoundForcePerSquareInchCustomary", resourceCulture);
            }
        }
    }
}
