/*
 * Builds the timeline plot for a location context. From the factory's locations it keeps the
 * points and the measurements, attributes and waveforms that are flagged for the timeline, and it
 * collects each point's primary measurement and its speed-reference channel. If no point yields
 * anything, it falls back to the first flagged measurement. It then builds trend plots from that
 * list. The first plot is turned into a timeline by setting the converter type on its traces and
 * restyling its RPM traces. Speed channels are found through the "Speed Reference ID" attribute,
 * read at the provider's server time.
 */
using System;
using Normevex.Client.CMS.DataConverters;
using Normevex.Client.CMS.ViewModels;
using Normevex.Client.CMS.Views.Trends;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using System.Linq;
using System.Collections.Generic;


namespace Normevex.Client.CMS.PlotFactory
{
    public class TimelineFactory : TrendFactory
    {
        public TimelineFactory(IProvider assetProvider, IStore preferencesConfig, IStore locationStore) : base(preferencesConfig, assetProvider, locationStore)
        {
            // The base constructor takes the preferences store before the asset provider, so the
            // arguments are passed in a different order from this constructor's parameters.
            // TheType is the key that RetrievePlots passes to GetOrCreateOrUpdate.
            TheType = PlotTypes.Timeline;
        }

        protected override IList<Plot> RetrievePlots(uint plotFlags, Location rootLocation, Location currentContext, FactoryLocations locations, IList<Plot> originalPlots)
        {
            return GetOrCreateOrUpdate((uint)TheType, type =>
            {
                // Measurements, attributes and waveforms are treated as one candidate pool, and
                // the IsOnTimeline filter below is applied to all of them alike.
                var applicableMeasurements = locations.Measurements.ToList().Append(locations.Attributes).Append(locations.Waveforms);
                var points = locations.Points.Where(x => x.IsOnTimeline).ToList();
                var waveforms = applicableMeasurements.Where(x => x.IsOnTimeline).ToList();
                IList<Location> choosenTimelineMeasurements = GetPrimaryAndSpeedMeasurements(points, waveforms);
                // No additional locations are passed, so the trend is built only from the chosen
                // primary and speed measurements.
                IList<Plot> plotsForEachSelectedCurve = CreateTrend(choosenTimelineMeasurements, new List<Location>(), currentContext, originalPlots);
                return GetTimelinePlot(plotsForEachSelectedCurve);
            }, originalPlots);
        }

        /// <summary>
        /// Reads the speed reference from the measurement's parent asset and appends the resolved
        /// element to the list. It returns without change if the attribute is null or Guid.Empty,
        /// or if the element does not resolve.
        /// </summary>
        private void AddAssociatedSpeedChannelIfAny(IList<Location> points, Location measurement)
        {
            if (measurement == null) return;

            Object speedRefID = AssetProvider.GetAttributeValue(measurement.ParentId, "Speed Reference ID", AssetProvider.GetServerTime(), null);
            if (speedRefID == null || speedRefID.Equals(System.Guid.Empty)) return;
            // The cast requires the attribute value to be a boxed Guid; any other type throws
            // InvalidCastException.
            var speedLocation = AssetProvider.GetElement(Guid<IAsset>.FromRaw((System.Guid)speedRefID));
            if (speedLocation == null) return;

            points.Add(speedLocation);
        }

        private IList<Location> GetPrimaryAndSpeedMeasurements(IList<Location> pointLocations, IList<Location> measurementAndAttributeLocations)
        {
            IList<Location> applicableMeas = new List<Location>();
            IList<Location> pointsToConsider = new List<Location>();

            //If pointLocations is not empty
            if (pointsToConsider.Count == 0 && pointLocations.Count > 0)
            {
                pointLocations.Each(x => pointsToConsider.Add(x));
            }
            
            foreach (var point in pointsToConsider)
            {
                // A null result only skips the primary measurement, and the speed lookup below
                // still runs for the same point.
                Location primaryMeas = GetPrimaryMeasurement(point);
                if (primaryMeas != null)
                {
                    applicableMeas.Add(primaryMeas);
                }
                // A point's speed channel is added even when the point has no primary measurement.
                object speedRefID = AssetProvider.GetAttributeValue(point.AssetId, "Speed Reference ID", AssetProvider.GetServerTime(), null);
                if (speedRefID != null && !speedRefID.Equals(System.Guid.Empty))
                {
                    Location speedPoint = AssetProvider.GetElement(Guid<IAsset>.FromRaw((System.Guid)speedRefID));
                    if (speedPoint != null)
                    {
                        applicableMeas.Add(speedPoint);
                    }
                }
            }

            //in case if the measurements/attributes were selected for display and not the points(on Daily Trend Display for example), then
            //target measurement should already be in #measurements collection, so we can return if measurements > 0 
            bool measSelected = measurementAndAttributeLocations.Any();
            // The fallback applies only when the points produced nothing. For example, with no
            // flagged points and two flagged measurements, only the first measurement and its
            // speed channel are used.
            if (applicableMeas.Count == 0 && measSelected)
            {
                Location meas = measurementAndAttributeLocations.FirstOrDefault();
                applicableMeas.Add(meas);
                AddAssociatedSpeedChannelIfAny(applicableMeas, meas);
            }

            // Distinct drops a speed channel shared by several points.
            return applicableMeas.Distinct().ToList();
        }

        /// <summary>
        /// Returns the first measurement under the point whose "Is Primary" value converts to true.
        /// A null attribute converts to false. The result is null for a null point or when no
        /// measurement is primary.
        /// </summary>
        private Location GetPrimaryMeasurement(Location pointLoc)
        {
            Location loc = null;
            if (pointLoc != null)
            {
                //Get all measurements for current point
                IList<Location> meas = AssetProvider.GetElements(pointLoc.AssetId, NormevexAFElementType.Measurement);
                //find primary measurement
                loc = meas.FirstOrDefault(meas1 => Convert.ToBoolean(AssetProvider.GetAttributeValue(meas1.AssetId, "Is Primary", AssetProvider.GetServerTime(), null)));
            }

            return loc;
        }

        private static IList<Plot> GetTimelinePlot(IList<Plot> plots)
        {
            // Only the first plot is converted to a timeline, and any other plots are returned
            // unchanged.
            var timelinePlot = plots.FirstOrDefault();

            if (timelinePlot != null)
            {
                timelinePlot.Traces.Each(t => t.ConverterTypeId = DataConverterReference.TimeLineType);

                UpdateSpeedTraceOnTimeline(timelinePlot);
            }
            return plots;
        }

        private static void UpdateSpeedTraceOnTimeline(Plot timelinePlot)
        {
            // Traces are recognised as speed traces solely by their RPM unit. Each one gets the
            // speed trace name, sub-unit 3, no-data support and a fixed line color.
            timelinePlot.Traces.Where(t => t.UnitId == Unit.RPMId).Each(trace =>
            {
                trace.NameId = "SpeedTrendTrace";
                trace.SubUnitId = 3;
                trace.SupportsNoData = true;
                trace.LineColor = 0xFFL;
            });
        }

        /// <summary>
        /// A new Palette is created on each call. Every Trace among the plot components gets the
        /// speed color when its unit is RPM and the timeline color otherwise. A null plot is
        /// ignored.
        /// </summary>
        protected override void AssignTraceColors(Plot plot)
        {
            if (plot != null)
            {
                Palette palette = new Palette();
                foreach (var trace in plot.PlotComponents.OfType<Trace>())
                {
                    trace.LineColor = trace.UnitId == Unit.RPMId ? palette.GetSpeedColor() : palette.GetTimelineColor();
                }
            }
        }
    }
}
