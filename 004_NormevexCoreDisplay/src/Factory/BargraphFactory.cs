/*
 * Builds one bar graph plot per measurement under the root location's asset, the primary
 * measurement first and the rest by name. RetrievePlots builds only when the Bargraph flag is
 * requested. BuildBargraphs creates a Plot and a Container for each measurement and fills it
 * through CreateMeasurement and CreateTraces. Each container gets a limit-line trace for each
 * alert or danger setpoint present, followed by the value trace. Unit, subunit, full scale and
 * setpoints are read from asset attributes at the current server time.
 */
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.DataConverters;
using Normevex.Client.CMS.DataConverters;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Plots;
using System.Collections.Generic;
using System.Linq;
using System;
using Normevex.Client.CMS.PlotFactory;

namespace Normevex.CoreDisplay.Factory
{
    public class BargraphFactory : BaseFactory
    {
        private string measurementName = "Measurement";
        List<IDataConverter> converters = new List<IDataConverter>
        {
            new ExistingDataPointsRemoverConverter(),
            new TrendAdderConverter(null, false, true),
            new StatusEventConverter(ActiveStatusType.TimedActive, false, "ValidDataBrush"),
            new TimeSeriesErrorAndStatusConverter()
        };

        public BargraphFactory(IStore locationStore, IProvider provider, IStore preferences) : base(preferences, provider, locationStore, null)
        {
            // These flags are also passed as the types to CreateMeasurement.
            RelevantFlags = unchecked((uint)PlotTypes.Bargraph);
        }

        protected override IList<Plot> RetrievePlots(uint plot_flags, Location rootLocation, Location currentContext, FactoryLocations locations, IList<Plot> origPlots)
        {
            var plots = new List<Plot>();

            if (plot_flags.HasFlag(PlotTypes.Bargraph))
            {
                BuildBargraphs(plot_flags, rootLocation, plots);
            }

            return plots;
        }
        
        private void BuildBargraphs(uint plot_flags, Location context, IList<Plot> plots)
        {
            // Measurements are looked up as Measurement children of the root location's asset.
            var assets = AssetProvider.GetGuids(context.AssetId, NormevexAFElementType.Measurement);
            var sorted_guids = SortedMeasurements(assets.ToList());
            foreach (var measurement in sorted_guids)
            {
                var name = Convert.ToString(AssetProvider.GetAttributeValue(measurement, "Name", AssetProvider.GetServerTime()));

                Plot bar_plot = new Plot(PlotTypes.Bargraph)
                {
                    NameId = "Bargraph",
                    Id = Guid.NewGuid(),
                    LocationId = context.Id,
                };

                // The container's location points at the measurement asset itself, which ties the
                // bar data to that measurement.
                var bar_container = Container.Create(name, new Location { AssetId = measurement }, PlotTypes.Bargraph, "", "");
                bar_container.PlotId = bar_plot.Id;
                var measurements = CreateMeasurement(measurement, RelevantFlags, bar_container);

                // The container is appended to the components ahead of its trace and relationship.
                bar_plot.PlotComponents.Append(bar_container);
                bar_plot.Containers.Add(bar_container);
                bar_plot.PlotComponents.Append(measurements);

                plots.Add(bar_plot);
            }
        }

        private IList<Record> CreateMeasurement(Guid<IAsset> measurement, uint types, Container meas_container)
        {
            var components = new List<Record>();

            var name = measurementName;
			
            CreateTraces(measurement, components, meas_container, types, name);

            return components;
        }

        private void CreateTraces(Guid<IAsset> meas_id, List<Record> components, Container meas_container, uint types, string name, int order = 0, string child_source = "")
        {
            // A single HasValue relationship to the measurement; setpoint traces clone it and
            // change only Id, Name and ChildSource.
            List<Relationship> relationships = new List<Relationship>
            {
                new Relationship
                {
                    Id = Guid.NewGuid(),
                    ChildId = meas_id,
                    TypeId = DataReference.HasValue,
                    Order = order,
                    RelationshipType = RelationshipTypes.Measurement,
                    Name = "Measurement",
                    ChildSource = child_source
                }
            };

            var list = converters;
            var scale = GetScale(relationships.First());

            // GetScale returns (unit id, subunits), so the items are swapped to match
            // CreateTrace's (subunit, unit) order.
            var trace = CreateTrace(meas_id, meas_container.Id, name, relationships, scale.Item2, scale.Item1);

            SetBargraphProperties(meas_container, trace, meas_id);

            // Overrides the SupportsNoData = true that CreateTrace sets.
            trace.SupportsNoData = false;
            trace.Active = true;
            trace.ConverterTypeId = DataConverterReference.TraceType;

            // Setpoint traces are added first, so the value trace ends up last in the container.
            meas_container.Traces.Append(CreateSetpointTraces(meas_id, meas_container, relationships));
            meas_container.Traces.Add(trace);
            // Only the value trace and its relationship become plot components; the setpoint
            // traces are held by the container.
            components.Append(trace).Append(relationships);
        }

        /// <summary>
        /// The primary measurement first, then the others by name.
        /// </summary>
        private IList<Guid<IAsset>> SortedMeasurements(List<Guid<IAsset>> measurements)
        {
            var now = AssetProvider.GetServerTime();
            // OrderByDescending on a bool puts true first; a missing Is Primary value converts to
            // false.
            return measurements.OrderByDescending(m => Convert.ToBoolean(AssetProvider.GetAttributeValue(m, "Is Primary", now)))
                               .ThenBy(m => AssetProvider.GetName(m))
                               .ToList();
        }

        /// <summary>
        /// One limit line for each alert and danger setpoint the measurement has, read from that
        /// setpoint attribute.
        /// </summary>
        private IEnumerable<Trace> CreateSetpointTraces(Guid<IAsset> meas_id, Container meas_container, List<Relationship> relationships)
        {
            var scale = GetScale(relationships.First());
            // As an iterator, these attribute reads run only when the caller enumerates the
            // result.
            foreach (var setpoint in new[] { "Alert Over", "Alert Under", "Danger Over", "Danger Under" })
            {
                // A setpoint with no value at server time gets no trace.
                if (AssetProvider.GetAttributeValue(meas_id, setpoint, AssetProvider.GetServerTime()) == null)
                {
                    continue;
                }

                var relationship = relationships.First().Clone();
                relationship.Id = Guid.NewGuid();
                relationship.Name = setpoint;
                relationship.ChildSource = setpoint;
                var trace = CreateTrace(meas_id, meas_container.Id, setpoint, new List<Relationship> { relationship }, scale.Item2, scale.Item1);
                // Alert setpoints get the alert line style and Danger ones the danger style.
                trace.LineStyle = (int)(setpoint.StartsWith("Alert") ? LineStyle.AlertLimit : LineStyle.DangerLimit);
                trace.SupportsNoData = false;
                trace.ConverterTypeId = DataConverterReference.TraceType;
                yield return trace;
            }
        }

        private void SetBargraphProperties(Container meas_container, Trace trace, Guid<IAsset> meas_id)
        {
            SetFullScale(trace, meas_id);
            // set bar graph min max values
        }

        private void SetFullScale(Trace trace, Guid<IAsset> meas_id)
        {
            // A missing Maximum or Minimum becomes 0; a stored value must be a boxed float for the
            // cast to succeed.
            trace.AmplitudeMaximum = (float)(AssetProvider.GetAttributeValue(meas_id, "Maximum", AssetProvider.GetServerTime()) ?? 0.0f);
            trace.AmplitudeMinimum = (float)(AssetProvider.GetAttributeValue(meas_id, "Minimum", AssetProvider.GetServerTime()) ?? 0.0f);
        }

        protected Tuple<Guid, SubUnits> GetScale(Relationship relationship)
        {
            var childId = Guid<IAsset>.FromRaw(relationship.ChildId);
            // Both attributes are cast directly, so they must hold a Unit and a SubUnits value.
            var unit = (Unit)AssetProvider.GetAttributeValue(childId, "Unit", AssetProvider.GetServerTime());
            SubUnits subUnits = (SubUnits)AssetProvider.GetAttributeValue(childId, "Subunit", AssetProvider.GetServerTime());
            return Tuple.Create(unit.Id, subUnits);
        }

        public Trace CreateTrace(Guid<IAsset> meas_id, Guid container_id, string nameId, List<Relationship> relationships, SubUnits subunit, Guid unit)
        {
            var trace_id = Guid.NewGuid();

            // Each relationship's ParentId is pointed at the new trace before the trace is built.
            relationships.ForEach(r => r.ParentId = trace_id);

            // X binds to the samples' DateTime and Y to their Double.
            return new Trace
            {
                Id = trace_id,
                ContainerId = container_id,
                TraceTitle = AssetProvider.GetName(meas_id),
                Description = GetDescription(meas_id),
                XPath = "DateTime",
                PointId = meas_id,
                NameId = nameId,
                Relationships = relationships,
                Active = true,
                SubUnitId = (int)subunit,
                UnitId = unit,
                YPath = "Double",
                SupportsNoData = true,
                IsReversed = false
            };
        }
    }
}
