/*
 * Declares how plots are built from locations and plot flags, along with the shared string names
 * for plot containers, traces and relationships. CreatePlots receives the previous plot list next
 * to the new context, and GetRelevantPlotTypes returns a PlotTypes value for the factory.
 * PlotObjectsNames holds only constants, grouped by plot family: charting for parent and child, XY
 * plots, trend and recip.
 */
using System.Collections.Generic;
using Normevex.Core.Domain.CMS;
using Normevex.CoreDisplay.Plots;

namespace Normevex.Client.CMS.PlotFactory
{
    public interface IPlotFactory
    {
        /// <summary>
        /// The existing plots are passed in as origPlots alongside the root and current locations,
        /// so an implementation has both the old list and the new context to build from.
        /// </summary>
        IList<Plot> CreatePlots(uint plotFlags, Location rootLocation, Location currentContext, FactoryLocations locations,  IList<Plot> origPlots);
        PlotTypes GetRelevantPlotTypes();
    }

    /// <summary>
    /// The names are const strings, so their values are inlined into calling code and matched by
    /// exact, case-sensitive text.
    /// </summary>
    public static class PlotObjectsNames
    {
        #region Charting for Parent/Child

        public const string WaveformAttributeRelationshipName = "WaveformAttribute";
        public const string DataTablePrimaryTraceNameId = "Primary";
        #endregion

        #region XY Plots
        public const string TimeNameId = "Time";
        public const string TimeTraceNameId = "TimeTrace";

        #region Orbit
        public const string OrbitNameId = "Orbit";            //xy generic
        public const string OrbitXContainerNameId = "X Point";
        public const string OrbitYContainerNameId = "Y Point";
        #endregion

        #region Spectrum
        public const string SpectrumTraceNameId = "SpectrumTrace";
        #endregion


        #region Air Gap
        public const string AirGapTraceNameId = "AirGapTrace";
        #endregion

        #region Rotor Profile
        public const string RotorProfileNameId = "RotorProfile";
        /// <summary>
        /// The rotor and stator trace names contain a space before Trace, unlike the other trace
        /// names, so they must be matched exactly as written.
        /// </summary>
        public const string RotorProfileTraceNameId = "RotorProfile Trace";
        #endregion

        #region Stator Profile
        public const string StatorProfileNameId = "StatorProfile";
        public const string StatorProfileTraceNameId = "StatorProfile Trace";
        #endregion

        #region Shaft Centerline
        /// <summary>
        /// ShaftCenterlineNameId and ShaftCenterlineContainerNameId hold the same text, so a lookup
        /// by that string alone cannot tell the plot from its container.
        /// </summary>
        public const string ShaftCenterlineNameId = "ShaftCenterline";
        public const string ShaftCenterlineContainerNameId = "ShaftCenterline";
        /// <summary>
        /// The X and Y container names here are the words one and two rather than axis letters,
        /// unlike the orbit X Point and Y Point names.
        /// </summary>
        public const string ShaftCenterlineXContainerNameId = "one";
        public const string ShaftCenterlineYContainerNameId = "two";
        public const string ShaftCenterlineTraceNameId = "ShaftCenterlineTrace";
        #endregion

        #region Bode
        public const string BodeContainerNameId = "Bode";
        public const string PolarContainerNameId = "Polar";
        #endregion
        #endregion

        #region Trend
        public const string TrendTraceNameId = "TrendTrace";
        public const string StatesBarTraceNameId = "StatesBarTrace";
        public const string UserDefinedPolesTraceNameId = "UserDefinedPolesTrace";
        public const string AutomatedPolesTraceNameId = "AutomatedPolesTrace";
        public const string TrendContainerNameId = "Trend";
        public const string FirstStatesBarContainerName = "FirstStatesBar";
        public const string SecondStatesBarContainerName = "SecondStatesBar";
        #endregion

        #region Recip
        public const string ThrowRelationship = "Throw";
        public const string CylinderRelationship = "Cylinder";
        public const string CylinderOneRelationship = "CylinderOne";
        public const string CylinderTwoRelationship = "CylinderTwo";

        public const string RecipRodPositionNameId = "RecipRodPosition";
        public const string RecipRodPositionContainerNameId = "RodPosition";
        //Displacement Volume
        public const string DisplacedVolumeNameId = "DisplacedVolume";
        public const string PressureContainerNameId = "PressureContainer";

        //Pressure Traces
        public const string PressureTraceNameId = "PressureTrace";

        //Rod Load Traces
        public const string RodLoadContainerNameId = "RodLoadContainer";

        //Segments
        public const string SegmentsNameId = "Segments";
        public const string SegmentDangerLimitNameId = "SegmentDangerLimit";
        public const string SegmentAlertLimitNameId = "SegmentAlertLimit";
        #endregion

    }
}
