/*
 * Holds string constants for plot parts, traces, containers and relationships, so code that builds
 * plot objects and code that looks them up spell each name the same way. Some constant names do
 * not match their values, so search by the constant and not by its text.
 */
namespace Normevex.CoreDisplay.Factory
{
    public static class PlotObjectsNames
    {
        public const string WaveformAttributeRelationshipName = "WaveformAttribute";
        public const string DataTablePrimaryTraceNameId = "Primary";
        public const string TimeNameId = "Time";
        public const string TimeTraceNameId = "TimeTrace";
        public const string OrbitNameId = "Orbit";
        public const string OrbitXContainerNameId = "X Point";
        public const string OrbitYContainerNameId = "Y Point";
        public const string SpectrumTraceNameId = "SpectrumTrace";
        public const string AirGapTraceNameId = "AirGapTrace";
        public const string ShaftCenterlineNameId = "ShaftCenterline";
        /// <summary>
        /// Same value as ShaftCenterlineNameId, so a lookup by either constant matches the same
        /// objects.
        /// </summary>
        public const string ShaftCenterlineContainerNameId = "ShaftCenterline";
        /// <summary>
        /// The shaft centerline X and Y containers use the values "one" and "two", unlike the orbit
        /// containers, which use "X Point" and "Y Point".
        /// </summary>
        public const string ShaftCenterlineXContainerNameId = "one";
        public const string ShaftCenterlineYContainerNameId = "two";
        public const string ShaftCenterlineTraceNameId = "ShaftCenterlineTrace";
        public const string BodeContainerNameId = "Bode";
        public const string PolarContainerNameId = "Polar";
        public const string TrendTraceNameId = "TrendTrace";
        public const string TrendContainerNameId = "Trend";

        public const string ThrowRelationship = "Throw";

        public const string CylinderRelationship = "Cylinder";
        public const string CylinderOneRelationship = "CylinderOne";
        public const string CylinderTwoRelationship = "CylinderTwo";

        /// <summary>
        /// These trace constants drop the NameId suffix, and InertialLoadTrace holds
        /// "InertialForce", not "InertialLoad".
        /// </summary>
        public const string GasForceTrace = "GasForce";
        public const string InertialLoadTrace = "InertialForce";
        public const string RodLoadTrace = "RodLoad";
        public const string RecipRodPositionNameId = "RecipRodPosition";
        public const string RecipRodPositionContainerNameId = "RodPosition";

        public const string DisplacedVolumeNameId = "DisplacedVolume";

        public const string PressureContainerNameId = "PressureContainer";
        public const string PressureTraceNameId = "PressureTrace";
        public const string RodLoadContainerNameId = "RodLoadContainer";
    }
}
