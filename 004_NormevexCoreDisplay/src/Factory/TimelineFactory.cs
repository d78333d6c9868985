/*
 * Builds a single timeline plot by choosing which channels to trend. From the points flagged
 * IsOnTimeline it takes each point's primary measurement and the point's speed reference element.
 * If that yields nothing, it uses the first flagged measurement, attribute or waveform together
 * with its parent's speed reference. The chosen channels go to the inherited CreateTrend, and only
 * the first resulting plot is kept; its traces get the timeline converter type and RPM traces are
 * restyled as speed traces. Trace colours come from a palette, with RPM traces taking the speed
 * colour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Client.CMS.DataConverters;
using Normevex.CoreDisplay.Plots;
using Normevex.CoreDisplay.ViewModels;
using Normevex.Client.CMS.PlotFactory;

namespace Normevex.CoreDisplay.Factory
{
    public class TimelineFactory : TrendFactory
    {
        public TimelineFactory(IProvider assetProvider, IStore preferencesConfig, IStore locationStore)
            : base(preferencesConfig, assetProvider, locationStore)
        {
            TheType = PlotTypes.Timeline;
        }

        protected override IList<Plot> RetrievePlots(uint plotFlags, Location rootLocation, Location currentContext, FactoryLocations locations, IList<Plot> origPlots)
        {
            return GetOrCreateOrUpdate((uint) TheType,
                                     (type) =>
                                     {
                                         // Measurements come before attributes and waveforms, so
                                         // the fallback in GetPrimaryAndSpeedMeasurements prefers
                                         // a flagged measurement.
                                         var holder = locations.Measurements.ToList().Append(locations.Attributes).Append(locations.Waveforms);
                                     
                                         var pointLoc = locations.Points.Where(x => x.IsOnTimeline).ToList();
                                         var measAndAttrs = holder.Where(x => x.IsOnTimeline).ToList();

                                         IList<Location> primaryAndSpeedChannels = GetPrimaryAndSpeedMeasurements(pointLoc, measAndAttrs);
                                         // An empty second list is passed, so the trend is built
                                         // from the chosen channels alone.
                                         var res = CreateTrend(primaryAndSpeedChannels, new List<Location>(), currentContext, origPlots);
                                         return GetTimelinePlot(res);
                                     }, origPlots);
       
        }

        private void AddAssociatedSpeedChannelIfAny(IList<Location> points, Location measurement)
        {
            // Does nothing for a null measurement, for a missing or Guid.Empty speed reference on
            // its parent, or for an id the provider does not resolve to an element.
            if (measurement == null)
            {
                return;
            }
            var speedReferenceAttr = AssetProvider.GetAttributeValue(measurement.ParentId, "Speed Reference ID", AssetProvider.GetServerTime());
            if (speedReferenceAttr == null || speedReferenceAttr.Equals(Guid.Empty))
            {
                return;
            }

            var speedRefId = (Guid)speedReferenceAttr;
            var speedRefLoc = AssetProvider.GetElement((Guid<IAsset>)speedRefId);
            if (speedRefLoc == null)
            {
                return;
            }

            points.Add(speedRefLoc);
            return;
        }

        private IList<Location> GetPrimaryAndSpeedMeasurements(IList<Location> pointLocations, IList<Location> measurementAndAttributeLocations)
        {
            // For each point, adds the primary measurement and then the point's speed reference
            // element. Example: P1 (primary M1, speed S1) and P2 (no primary, speed S1) give [M1,
            // S1, S1] before Distinct drops entries that Location equality treats as the same.
            IList<Location> primaryAndSpeedChannels = new List<Location>();
            IList<Location> pointsToConsider = new List<Location>();
            if (pointsToConsider.Count == 0 && pointLocations.Count > 0)
            {
                pointLocations.Each(x => pointsToConsider.Add(x));
            }

            foreach (var pointLoc in pointsToConsider)
            {

                //Primary measurements
                var primaryMeasurement = GetPrimaryMeasurement(pointLoc);
                if (primaryMeasurement.IsNotNull())
                {
                    primaryAndSpeedChannels.Add(primaryMeasurement);
                }

                //Speed Reference measurements
                var speedReferenceAttr = AssetProvider.GetAttributeValue(pointLoc.AssetId, "Speed Reference ID", AssetProvider.GetServerTime());
                // A null or Guid.Empty attribute means the point has no speed reference.
                if (speedReferenceAttr.IsNotNull() && !speedReferenceAttr.Equals(Guid.Empty))
                {
                    var speedRefId = (Guid) speedReferenceAttr;
                    var speedRefLoc = AssetProvider.GetElement((Guid<IAsset>)speedRefId);
                    if (speedRefLoc.IsNotNull())
                    {
                        primaryAndSpeedChannels.Add(speedRefLoc);
                    }
                }
            }

            // The fallback runs only when no point produced any channel.
            if (primaryAndSpeedChannels.Count == 0 && measurementAndAttributeLocations.Any())
            {
                var measurementLocation = measurementAndAttributeLocations.FirstOrDefault();
                primaryAndSpeedChannels.Add(measurementLocation);
                AddAssociatedSpeedChannelIfAny(primaryAndSpeedChannels, measurementLocation);
            }

            return primaryAndSpeedChannels.Distinct().ToList();
        }

        private Location GetPrimaryMeasurement(Location pointLoc)
        {
            Location primaryMeasurement = null;
            if (pointLoc.IsNotNull())
            {
                var measurements = AssetProvider.GetElements(pointLoc.AssetId, NormevexAFElementType.Measurement);
                // Convert.ToBoolean turns a null attribute into false, so an unflagged measurement
                // is never primary. The first flagged measurement wins, and null is returned when
                // none is flagged.
                primaryMeasurement = measurements.FirstOrDefault(meas => Convert.ToBoolean(AssetProvider.GetAttributeValue(meas.AssetId, "Is Primary", AssetProvider.GetServerTime())));
            }
            return primaryMeasurement;
        }

        private IList<Plot> GetTimelinePlot(IList<Plot> plots)
        {
            // Only the first plot from CreateTrend is kept; an empty input gives an empty list.
            var plot = plots.FirstOrDefault();
            if (plot.IsNotNull())
            {
                // TheType is Timeline as set in the constructor, so TimeLineType is chosen unless
                // TheType has been set to Logger.
                plot.Traces.Each(t => t.ConverterTypeId = (int) TheType == (int)PlotTypes.Logger ? DataConverterReference.TraceType : DataConverterReference.TimeLineType);
                UpdateSpeedTraceOnTimeline(plot);
                return new List<Plot>(){ plot };
            }
            return new List<Plot>();
        }

        private void UpdateSpeedTraceOnTimeline(Plot timelinePlot)
        {
            foreach (var trace in timelinePlot.Traces)
            {
                // Traces in RPM units are renamed as speed traces and flagged SupportsNoData;
                // their converter type follows the same rule as in GetTimelinePlot.
                if (trace.UnitId == Unit.RPMId)
                {
                    trace.NameId = "SpeedTrendTrace";

                    trace.SubUnitId = 3;
                    trace.ConverterTypeId = (int)TheType == (int)PlotTypes.Logger ? DataConverterReference.TraceType : DataConverterReference.TimeLineType;
                    trace.SupportsNoData = true;
                    trace.LineColor = 255;
                }
            }
        }

        protected override void AssignTraceColors(Plot plot)
        {
            // Walks PlotComponents for Trace instances and colours each trace by its unit alone; a
            // null plot is left unchanged.
            var palette = new Palette();

            if (plot.IsNotNull())
            {
                foreach (var trace in plot.PlotComponents.OfType<Trace>())
                {
                    trace.LineColor = trace.UnitId == Unit.RPMId ? palette.GetSpeedColor() : palette.GetTimelineColor();
                }
            }
        }
    }
}
