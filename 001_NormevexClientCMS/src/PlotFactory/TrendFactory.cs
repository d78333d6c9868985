/*
 * Builds the trend plot for a location from its points and from its measurement, attribute and
 * waveform locations. RetrievePlots hands CreateTrend to the base factory. CreateTrend fills one
 * "Trend" container with point, measurement, interestingness and state-event traces. For Trend and
 * TorsionalTrend types it also builds two state-bar containers, then wires every container and
 * trace to a single Plot. Which measurements become traces depends on GetMeasurementFilterName,
 * which maps a measurement to a filter name. IsPreferred then checks that name against session
 * control preferences or the base factory's trend filters. Container, plot and relationship ids
 * are reused from the previous plot where one exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Client.CMS.DataConverters;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service;
using Normevex.CoreDisplay.Interfaces;
using Setpoint.Core;
using Setpoint.Core.Extensions;
using Setpoint.Core.Service.Adapter;
using Normevex.CoreDisplay.Plots;

namespace Normevex.Client.CMS.PlotFactory
{
    public partial class TrendFactory : BaseFactory
    {
        /// <summary>
        /// Backing field for TheType. Setting the property instead of this field also keeps
        /// RelevantFlags in step.
        /// </summary>
        private PlotTypes plotType = PlotTypes.Trend;

        /// <summary>
        /// Only these plot types get state-bar containers and user-event relationships on their
        /// measurement traces.
        /// </summary>
        private readonly PlotTypes[] plotsWithStateBars = { PlotTypes.TorsionalTrend, PlotTypes.Trend };

        /// <summary>
        /// Measurement types that GetMeasurementFilterName always classes as "Direct", the same as
        /// a measurement whose "Is Primary" attribute is true.
        /// </summary>
        private static Guid[] forDirectPrimaryFilter = { MeasurementType.DischargePressureTypeId, MeasurementType.SuctionPressureTypeId, MeasurementType.Aero1XTrackingFilterBPAccelTypeId, };
        /// <summary>
        /// Measurement types classed as "Other" unless the measurement is primary or in the direct
        /// list, since those checks come first.
        /// </summary>
        private static Guid[] forOtherFilter = { MeasurementType.PeakToPeakEccentricityTypeId, MeasurementType.TriggeredGapTypeId, MeasurementType.DiffTempTypeId, MeasurementType.AvgTempTypeId };

        public Normevex.Core.Domain.CMS.PlotTypes TheType
        {
            get
            {
                return plotType;
            }
            set
            {
                plotType = value;
                // The plot type's enum value doubles as the flag mask the base factory uses to
                // pick relevant plots.
                RelevantFlags = (uint)plotType;
            }
        }

        public override bool IsSortSupported
        {
            get
            {
                return true;
            }
        }


        public TrendFactory(IStore preferencesConfig, IProvider assetProvider, IStore locationStore)
            : base(preferencesConfig, assetProvider, locationStore, null)
        {
            // Goes through the property, not the field, so RelevantFlags is set from the start.
            TheType = PlotTypes.Trend;
        }


        protected override IList<Normevex.Core.Domain.CMS.Plot> RetrievePlots(uint plotFlags, Normevex.Core.Domain.CMS.Location rootLocation, Normevex.Core.Domain.CMS.Location currentContext, FactoryLocations locations, IList<Normevex.Core.Domain.CMS.Plot> originalPlots)
        {
            // Measurements, attributes and waveforms are merged into one list because
            // BuildMeasurementTraces handles all three kinds, dispatching waveforms to
            // interestingness traces.
            var measurementLocations = locations.Measurements.ToList().Append(locations.Attributes.ToList()).Append(locations.Waveforms.ToList());
            // The current type's flags select the plot to get, create or update, and the lambda
            // builds the replacement from the collected locations.
            return GetOrCreateOrUpdate((uint)TheType, _ => CreateTrend(measurementLocations, locations.Points.ToList(), currentContext, originalPlots), originalPlots);
        }

        protected List<Normevex.Core.Domain.CMS.Plot> CreateTrend(IList<Normevex.Core.Domain.CMS.Location> measurements, IList<Normevex.Core.Domain.CMS.Location> points, Normevex.Core.Domain.CMS.Location context, IList<Normevex.Core.Domain.CMS.Plot> originalPlots)
        {
            // The first unflagged plot of this type from the previous set supplies ids to reuse,
            // so a rebuilt plot keeps its identity.
            var oldPlot = originalPlots.FirstOrDefault(p => p.Type == TheType && p.IsFlagged == false);
            var oldContainer = oldPlot?.ContainerPlotComponents.FirstOrDefault(x => x.NameId == "Trend");
            // Reusing the old "Trend" container's Id keeps the container stable across rebuilds,
            // and a new Guid is used when there is no old plot or no such container.
            var trendContainer = CreateContainer(points, measurements, oldContainer?.Id ?? Guid.NewGuid());
            var containers = new List<Container> { trendContainer };

            // State-bar containers come after the Trend container, so the trend area stays first
            // in the plot.
            if (plotsWithStateBars.Contains(TheType))
            {
                containers.Append(CreateStateBarContainers(points, oldPlot));

            }

            // An existing plot for this type and asset is updated in place; otherwise a new one is
            // made, taking the old plot's Id when there was one.
            var plot = GetPlot(originalPlots, TheType, context.AssetId);
            if (plot == null)
            {
                plot = new Normevex.Core.Domain.CMS.Plot(TheType)
                {
                  Id = oldPlot?.Id ?? Guid.NewGuid(),
                  NameId = "Trend",
                  Title = Strings.Trend,
                  LocationId = context.Id,
                };
            }
            else
            {
                // Old components are removed so the loop below repopulates the reused plot without
                // duplicates.
                plot.PlotComponents.Clear();
            }

            // Don't create the Trend plot if there's no traces.
            if (trendContainer.Traces.Any() == false)
            {
                // An empty list means no trend plot for this context. A state-bar container alone
                // is not enough to produce one.
                return new List<Normevex.Core.Domain.CMS.Plot>();
            }

            foreach (var container in containers)
            {
                // Each container and each of its traces is pointed at its owner, and the traces
                // and their relationships are also registered as plot components.
                container.PlotId = plot.Id;
                plot.PlotComponents.Add(container);
                plot.Containers.Add(container);

                foreach (var trace in container.Traces)
                {
                    trace.ContainerId = container.Id;
                    plot.PlotComponents.Append(trace.Relationships);
                    plot.PlotComponents.Append(trace);
                }
            }

            return new List<Normevex.Core.Domain.CMS.Plot> { plot };
        }

        private static List<Tuple<Normevex.Core.Domain.CMS.Location, Normevex.Core.Domain.CMS.Location>> SortByDisplayName(List<Tuple<Normevex.Core.Domain.CMS.Location, Normevex.Core.Domain.CMS.Location>> unsorted)
        {
            // Machine-backed pairs (Item1 set) sort by machine name and come before asset-only
            // pairs, which sort by asset name. For example, (Pump, a), (null, Fan) and (Comp, b)
            // become Comp, Pump, Fan.
            var sortedState = unsorted.Where(x => x.Item1 != null)
                .OrderBy(x => x.Item1.DisplayName);

            var sortedUser = unsorted.Where(x => x.Item1 == null)
                .OrderBy(x => x.Item2.DisplayName);
            var sorted = new List<Tuple<Normevex.Core.Domain.CMS.Location, Normevex.Core.Domain.CMS.Location>>().Append(sortedState)
                    .Append(sortedUser);
            return sorted;
        }
        private IList<Container> CreateStateBarContainers(IList<Normevex.Core.Domain.CMS.Location> points, Normevex.Core.Domain.CMS.Plot oldPlot)
        {
            // Each point becomes a (machine, asset) pair. Points with no asset are dropped, and
            // pairs are made unique by machine id, or by asset id when there is no machine, so
            // several points on one machine give one state bar.
            var locations =
                points.Select(point => new Tuple<Normevex.Core.Domain.CMS.Location, Normevex.Core.Domain.CMS.Location>(AssetProvider.FindMachine(point.AssetId), ReferenceDataService.FindAsset(point.AssetId, AssetProvider)))
                    .Where(x => x.Item2 != null)
                    .DistinctBy(x => x.Item1?.AssetId ?? x.Item2.AssetId)
                    .ToList();

            // Only two state bars exist, so the first two names in sorted order win.
            var pair = SortByDisplayName(locations)
                .Take(2);

            // The state trace is built on the machine when there is one, otherwise on the asset.
            var traces = pair
                .Select(p => CreateStateEventTrace(p.Item1 ?? p.Item2, "StatesBarTrace"))
                .ToList();

            var containerNames = new[]
                                 {
                                     "FirstStatesBar",
                                     "SecondStatesBar"
                                 };

            var statesBars = new List<Container>();
            // Both containers are always created, even when there are fewer than two traces, so
            // the plot layout stays fixed. With one trace, "SecondStatesBar" stays empty and keeps
            // its default title.
            for (int i = 0; i < containerNames.Length; i++)
            {
                var containerName = containerNames[i];
                // Reuses the Id of the old plot's container with the same name, and falls back to
                // a fresh Guid when there is no old plot or no match.
                var existingContainerId = oldPlot.Coalesce(p =>
                      p.ContainerPlotComponents.FirstOrDefault(c => c.NameId == containerName), null).Coalesce(o => o.Id, Guid.NewGuid());

                var container = BuildContainer(existingContainerId, containerName);
                if (i < traces.Count)
                {
                    traces[i].ContainerId = container.Id;
                    container.Traces.Add(traces[i]);
                    // The bar's title shows the asset path of the trace it holds.
                    container.Title = traces[i].AssetPath;
                }
                statesBars.Add(container);
            }

            return statesBars;
        }

        private Container CreateContainer(IList<Normevex.Core.Domain.CMS.Location> pointLocations, IList<Normevex.Core.Domain.CMS.Location> measurementLocations, Guid containerId)
        {
            var traces = new List<Trace>();
            // Each build step runs through Log.It under its own label. Point traces replace the
            // list, then measurement and event traces are added to it.
            Log.It("Trend Factory Building Traces",
                () => traces = BuildTraces(pointLocations, DataConverterReference.TraceType));
            Log.It("Trend Factory Building Measurement Traces", () => traces.Append(BuildMeasurementTraces(measurementLocations, DataConverterReference.TraceType)));
            Log.It("Trend Factory Building Event Traces", () => traces.Append(CreateEventTraces(pointLocations)));

            var container = BuildContainer(containerId, "Trend");

            // Traces with the same point and title are kept once, for example when a measurement
            // arrives both under a point and in the measurement list. The rest are added in
            // description order.
            var distinctTraces = traces.DistinctBy(x => new { x.PointId, x.TraceTitle }).ToList();
            foreach (var trace in distinctTraces.OrderBy(t => t.Description))
            {
                trace.ContainerId = container.Id;
                container.Traces.Append(trace);
            }

            return container;
        }

        private IList<Normevex.Core.Domain.CMS.Location> GetMeasurements(in Guid<IAsset> assetId)
        {
            // An "in" parameter cannot be captured by the lambda below, so it is copied into a
            // local first.
            var localAssetId = assetId;
            // Scans every location in the store and keeps the measurement and waveform children of
            // the given asset.
            return LocationStore
                .All(new Normevex.Core.Domain.CMS.Location())
                .Where(x => (x.AssetType == NormevexAFElementType.Measurement || x.AssetType == NormevexAFElementType.Waveform) && x.ParentId == localAssetId)
                .ToList();
        }

        private IList<Trace> BuildPointTraces(in Guid<IDataConverter> converterTypeId, Normevex.Core.Domain.CMS.Location point, Func<IList<Guid<IAsset>>, IList<Relationship>> getRelationships)
        {
            var traces = new List<Trace>();
            // The point's direct measurements and waveforms are the starting set, and each one is
            // filtered by user preference below.
            var measurements = GetMeasurements(point.AssetId);
            // The point's speed measurement is trended with its own measurements, even when it
            // hangs under another asset.
            var speedMeasurement = GetAssociatedSpeedMeasurement(point.AssetId);
            if (speedMeasurement != null)
            {
                measurements.Add(speedMeasurement);
            }

            foreach (var measurement in measurements)
            {
                if (measurement.AssetType == NormevexAFElementType.Waveform)
                {
                    // Waveforms are trended as interestingness only while the "Waveform" filter
                    // name is preferred.
                    if (IsPreferred("Waveform"))
                    {
                        traces.Add(CreateInterestingnessTrace(measurement));
                    }
                }
                else if (PreferredMeasurement(measurement.AssetId, AssetProvider))
                {
                    // A measurement under another asset is attributed to that asset, and dropped
                    // when the asset cannot be found.
                    var source = measurement.ParentId == point.AssetId ? point : AssetProvider.GetElement(measurement.ParentId);
                    if (source != null)
                    {
                        traces.Add(CreateSingleTrace(converterTypeId, getRelationships, source, measurement.AssetId));
                    }
                }
            }

            // An interestingness trace whose waveform has no parent asset is null.
            return traces.Where(t => t != null).ToList();
        }


        /// <summary>
        /// Point traces for all points are built with relationships made of the standard value
        /// relationship plus the speed reference relationships of the measurement.
        /// </summary>
        private List<Trace> BuildTraces(IList<Normevex.Core.Domain.CMS.Location> points, in Guid<IDataConverter> converterTypeId)
        {
            var traces = new List<Trace>();

            foreach (var point in points)
            {
                var trace = point;
                // The lambda is called by CreateSingleTrace with the single measurement id, and
                // the point is the fallback child when the id list is empty.
                traces.Append(BuildPointTraces(
                    converterTypeId,
                    point,
                    assets => GetStandardRelationship(assets, trace).Append(GetSpeeds(assets))
                ));
            }

            // When two points yield the same data source, the first trace wins.
            return traces.DistinctBy(t => t.DataSourceId).ToList();
        }

        /// <summary>
        /// Builds one value relationship on the first asset id. An empty list falls back to the
        /// source location's own asset; for example, an empty list with source asset P gives
        /// ChildId P.
        /// </summary>
        private static List<Relationship> GetStandardRelationship(IList<Guid<IAsset>> assets, Normevex.Core.Domain.CMS.Location source)
        {
            var relationships = new List<Relationship>
                                {
                                    new Relationship
                                    {
                                        Id = Guid.NewGuid(),
                                        ChildId = assets.Any() == false ? source.AssetId : assets.First(),
                                        RelationshipType = RelationshipTypes.Descendent,
                                        Name = "Trace",
                                        TypeId = DataReference.HasManyValues,
                                        Order = 0,
                                    }
                                };

            return relationships;
        }


        /// <summary>
        /// Builds a trend trace for one measurement attributed to the given point. For phase
        /// measurements the value graph is replaced by a phase graph.
        /// </summary>
        private Trace CreateSingleTrace(in Guid<IDataConverter> converterTypeId, Func<IList<Guid<IAsset>>, IList<Relationship>> getRelationships, Normevex.Core.Domain.CMS.Location point, in Guid<IAsset> measurementId)
        {
            var graph = getRelationships(new List<Guid<IAsset>> { measurementId });
            // The scale type comes from the first relationship and decides whether the measurement
            // is treated as phase.
            var scaleType = GetPreferredScaleType(graph.First());

            // For degree units, the whole graph is rebuilt as a phase-value relationship plus
            // speed references, and the relationships from getRelationships are dropped.
            if (scaleType.UnitId == Unit.DegreeId)
            {
                graph = GetPhaseRelationship(new List<Guid<IAsset>> { measurementId }, point)
                    .Append(GetSpeeds(new List<Guid<IAsset>> { measurementId }));
            }

            Normevex.Core.Domain.CMS.Location machine = null;
            // Only state-bar plot types whose point belongs to a machine get the user-event
            // relationship, and that machine is passed into CreateTrace.
            if (plotsWithStateBars.Contains(TheType))
            {
                machine = AssetProvider.FindMachine(point.AssetId);
                if (machine != null)
                {
                    graph.Append(GetUserEventRelationship(measurementId, true));
                }
            }

            var tracePath = AssetProvider.GetName(measurementId);

            // The sub-unit is looked up from the measurement id and its display name.
            var unitId = GetElementSubUnit(measurementId, tracePath, false);

            var trace = CreateTrace(
                measurementId, 
                Guid.Empty, 
                point, 
                "TrendTrace",
                graph, 
                scaleType, 
                unitId, 
                machine);

            // Degree-unit traces are renamed so they are handled as phase trends.
            if (trace.UnitId == Unit.DegreeId)
            {
                trace.NameId = "PhaseTrendTrace";
            }
            trace.XPath = "DateTime";
            trace.YPath = "Double";
            // The relationship list is copied into a new List, so the trace does not share the
            // list it was built with.
            trace.Relationships = new List<Relationship>(trace.Relationships);

            trace.ConverterTypeId = converterTypeId;
            trace.TraceTitle = tracePath;

            return trace;
        }


        /// <summary>
        /// Makes an interestingness trace for a waveform, attributed to the waveform's parent
        /// element. Returns null when that parent cannot be found, and callers filter the null out.
        /// </summary>
        private Trace CreateInterestingnessTrace(Normevex.Core.Domain.CMS.Location waveform)
        {
            var element = AssetProvider.GetElement(waveform.ParentId);
            if (element == null) { return null; }

            var scaleType = new ScaleType
            {
                Id = ScaleType.InterestingnessTickGUID,
                UnitId = Unit.PercentId
            };

            var trace = CreateTrace(
                waveform.AssetId,
                Guid.Empty,
                element,
                "TrendTrace",
                GetInterestingnessRelationship(waveform.AssetId, waveform.Name),
                scaleType,
                SubUnits.None,
                null);

            trace.SubUnitId = 3;
            trace.TraceTitle = waveform.Name;
            trace.LineStyle = (int)LineStyle.Dashed;
            // A waveform name containing "Async" (case-sensitive) selects the async converter; any
            // other name selects the sync one.
            trace.ConverterTypeId = waveform.Name.Contains("Async") ? DataConverterReference.AsyncInterestingnessType : DataConverterReference.SyncInterestingnessType;

            return trace;
        }

        /// <summary>
        /// The relationship reads interestingness for the waveform. Names containing "Async" use a
        /// propagation relationship, and all other names use a descendent one.
        /// </summary>
        private static List<Relationship> GetInterestingnessRelationship(in Guid<IAsset> a, string name)
        {
            var relationships = new List<Relationship>
                {
                    new Relationship
                    {
                        Id = Guid.NewGuid(),
                        ChildId = a,
                        RelationshipType = name.Contains("Async") ? RelationshipTypes.Propagation : RelationshipTypes.Descendent,
                        Name = name,
                        TypeId = DataReference.HasManyInterestingnesses,
                        Order = 0,
                        ChildSource = "Interestingness"
                    }
                };

            return relationships;
        }

        private List<Trace> BuildMeasurementTraces(IList<Normevex.Core.Domain.CMS.Location> measurementsAndAttributes, in Guid<IDataConverter> converterTypeId)
        {
            var traces = new Queue<Trace>();
            foreach (var meas in measurementsAndAttributes)
            {
                // Null entries and entries with an empty asset id are skipped rather than failing.
                if (meas == null || meas.AssetId == Guid.Empty)
                {
                    continue;
                }

                // Waveforms become interestingness traces, and measurements and attributes become
                // value traces on DateTime/Double paths. A null from either builder is left out.
                var trace = meas.AssetType == NormevexAFElementType.Waveform ? CreateInterestingnessTrace(meas) : CreateMeasurementOrAttributeTrace(converterTypeId, "DateTime", "Double", meas);

                if (trace != null)
                {
                    traces.Enqueue(trace);
                }
            }

            return traces.ToList();
        }


        /// <summary>
        /// Builds a trace for a measurement or attribute location. It finds the owning point so the
        /// trace is attributed to an asset rather than to the measurement itself. Returns null when
        /// that point cannot be resolved.
        /// </summary>
        private Trace CreateMeasurementOrAttributeTrace(in Guid<IDataConverter> converterTypeId, string xPath, string yPath, Normevex.Core.Domain.CMS.Location meas)
        {
            // For attributes, the description (for example "Alert Over") goes into the
            // relationship's ChildSource. Plain measurements pass an empty string.
            var graph = GetMeasurementRelationship(meas, meas.AssetType == NormevexAFElementType.Attribute ? meas.Description : string.Empty);
            var scaleType = GetPreferredScaleType(graph.First());

            // Same switch as in CreateSingleTrace: a degree scale rebuilds the relationship to
            // read phase values.
            if (scaleType.UnitId == Unit.DegreeId)
            {
                graph = GetMeasurementRelationship(meas, meas.AssetType == NormevexAFElementType.Attribute ? meas.Description : string.Empty, true);
            }

            var traceName = meas.Name;
            var pathSuffix = "TrendTrace";

            var assetId = meas.AssetId;
            var unitId = GetElementSubUnit(meas.AssetId, traceName, false);

            // A measurement is attributed to its parent asset.
            if (meas.AssetType == NormevexAFElementType.Measurement)
            {
                assetId = AssetProvider.GetParent(meas.AssetId);
            }
            else if (meas.AssetType == NormevexAFElementType.Attribute)
            {
                // An attribute hanging under a measurement is attributed to that measurement's
                // parent and titled after both. For example, "Alert Over" under "Overall" gives
                // "Overall\Alert Over " with a trailing space, using the measurement's sub-unit.
                var element = AssetProvider.GetElement(assetId);
                if (element != null)
                {
                    assetId = element.AssetId;

                    if (element.AssetType == NormevexAFElementType.Measurement)
                    {
                        traceName = $"{element.Name}\\{meas.Name} ";
                        assetId = element.ParentId;
                        unitId = GetElementSubUnit(element.AssetId, meas.Name, false);
                    }
                }
            }

            var point = AssetProvider.GetElement(assetId);
            // No resolvable point means no trace; BuildMeasurementTraces skips the null.
            if (point == null) { return null; }

            if (plotsWithStateBars.Contains(TheType))
            {
                var machine = AssetProvider.FindMachine(point.AssetId);
                if (machine != null)
                {
                    // Unlike CreateSingleTrace, the user-event relationship here is built on the
                    // point's asset id, not on the measurement id.
                    graph.Append(GetUserEventRelationship(point.AssetId, true));
                }
            }

            var trace = CreateTrace(
                assetId,
                Guid.Empty,
                point,
                scaleType.UnitId == Unit.DegreeId ? "PhaseTrendTrace" : pathSuffix,
                graph,
                scaleType,
                unitId, null);
            // The attribute description is appended to whatever description CreateTrace produced.
            trace.Description += meas.AssetType == NormevexAFElementType.Attribute ? meas.Description : string.Empty;
            trace.XPath = xPath;
            trace.YPath = yPath;
            trace.Relationships = new List<Relationship>(trace.Relationships);
            trace.ConverterTypeId = converterTypeId;
            trace.TraceTitle = traceName;

            if (meas.AssetType == NormevexAFElementType.Attribute)
            {
                // Limit attributes are colour-coded: alert limits in gold and danger limits in
                // red. Other attributes keep their default colour.
                if (meas.Description == "Alert Over" || meas.Description == "Alert Under")
                {
                    trace.SetColor(System.Windows.Media.Brushes.Gold);
                }
                else if (meas.Description == "Danger Over" || meas.Description == "Danger Under")
                {
                    trace.SetColor(System.Windows.Media.Brushes.Red);
                }
            }

            return trace;
        }

        /// <summary>
        /// Container name and title are derived from nameId; for example, "Trend" gives Name
        /// "TrendContainer" and Title "Trend Container". The container starts with the empty scale
        /// type and the current plot type.
        /// </summary>
        private Container BuildContainer(Guid containerId, string nameId)
        {
            var defaultScaleType = ScaleType.Empty;
            var defaultScale = Scale.CreateFromScaleType(defaultScaleType);
            var container = new Container()
                {
                    Id = containerId,
                    Name = nameId + "Container", 
                    Title = nameId + " Container",
                    NameId = nameId,
                    Type = TheType,
                    Scale = defaultScale,
                    UnitId = defaultScaleType.UnitId,
                    ChildId = Guid<IAsset>.Empty
                };
            
            return container;
        }

        /// <summary>
        /// Builds a step-style 0–1 state trace that reads user events for the asset, so stretches
        /// of an asset state show as raised segments.
        /// </summary>
        private Trace CreateStateEventTrace(Normevex.Core.Domain.CMS.Location asset, string traceTitle)
        {
            const LineStyle lineStyle = LineStyle.Step;
            var scaleType = new ScaleType
                {
                    Id = ScaleType.UserEventId,
                    UnitId = Unit.StateId,
                    Maximum = 1f,
                    Minimum = 0f,
                    Name = "User Event Scale Type"
                };

            var trace = CreateTrace(asset.AssetId, Guid.Empty, asset, "TrendTrace",
                new List<Relationship>
                        {
                            new Relationship
                            {
                                Id = Guid.NewGuid(),
                                ChildId = asset.AssetId,
                                RelationshipType = RelationshipTypes.Descendent,
                                Name = asset.Name,
                                TypeId = DataReference.HasManyStates,
                                Order = 0,
                                ChildSource = "UserEvent"
                            }
                        },
                scaleType, SubUnits.None, null);

            // The title is hidden on the plot and is used only to tell the trace kinds apart.
            // SupportsNoData lets the trace exist while there are no events.
            trace.IsTraceTitleHidden = true;
            trace.TraceTitle = traceTitle;
            trace.LineStyle = (int)lineStyle;
            trace.ConverterTypeId = DataConverterReference.UserEventType;
            trace.SupportsNoData = true;

            return trace;
        }

        /// <summary>
        /// For each point, adds one user-defined-poles trace for its asset and one automated-poles
        /// trace for its machine. Already used location ids are skipped, so points sharing an asset
        /// or machine add no duplicates.
        /// </summary>
        private IEnumerable<Trace> CreateEventTraces(IEnumerable<Normevex.Core.Domain.CMS.Location> points)
        {
            IList<Trace> traces = new List<Trace>();
            IList<Normevex.Core.Domain.CMS.Location> traceAssets = new List<Normevex.Core.Domain.CMS.Location>();
            foreach (var point in points)
            {
                var asset = ReferenceDataService.FindAsset(point.AssetId, AssetProvider);
                // The seen list is shared by assets and machines, so a machine whose Id was
                // already taken as an asset gets no automated trace.
                if (asset != null && !traceAssets.Any(x => x.Id == asset.Id))
                {
                    traces.Add(CreateStateEventTrace(asset, "UserDefinedPolesTrace"));
                    traceAssets.Add(asset);
                }

                var machine = AssetProvider.FindMachine(point.AssetId);
                if (machine != null && !traceAssets.Any(x => x.Id == machine.Id))
                {
                    var t = CreateStateEventTrace(machine, "AutomatedPolesTrace");
                    // Automated traces carry the machine name in addition to their title.
                    t.MachineName = machine.Name;
                    traces.Add(t);
                    traceAssets.Add(machine);
                }
            }

            return traces;
        }

        /// <summary>
        /// One value relationship on the source's own asset. isPhase switches it to phase values,
        /// and attribute is stored as ChildSource.
        /// </summary>
        private static List<Relationship> GetMeasurementRelationship(Normevex.Core.Domain.CMS.Location source, string attribute = "", bool isPhase = false)
        {
            var relationships = new List<Relationship>
                                {
                                    new Relationship
                                    {
                                        Id = Guid.NewGuid(),
                                        ChildId = source.AssetId,
                                        RelationshipType = RelationshipTypes.Descendent,
                                        Name = "Trace",
                                        TypeId = isPhase ? DataReference.HasManyPhaseValues : DataReference.HasManyValues,
                                        Order = 0,
                                        ChildSource = attribute
                                    }
                                };
            return relationships;
        }

        private ScaleType GetPreferredScaleType(Relationship relationship)
        {
            // Scale preferences are always looked up for the plain Trend plot type, whatever
            // TheType is set to.
            return GetPreferredScaleType(relationship, PlotTypes.Trend);
        }

        /// <summary>
        /// Same shape as GetStandardRelationship, but reads phase values; an empty id list falls
        /// back to the source's asset.
        /// </summary>
        private static List<Relationship> GetPhaseRelationship(IList<Guid<IAsset>> measurementIds, Normevex.Core.Domain.CMS.Location source)
        {
            var relationships = new List<Relationship>
                {
                    new Relationship
                    {
                        Id = Guid.NewGuid(),
                        ChildId = measurementIds.Any() == false ? source.AssetId : measurementIds.First(),
                        RelationshipType = RelationshipTypes.Descendent,
                        Name = "Trace",
                        TypeId = DataReference.HasManyPhaseValues,
                        Order = 0,
                    }
                };

            return relationships;
        }

        /// <summary>
        /// Maps a measurement to a filter name from its "Measurement Type Id" and "Is Primary"
        /// attributes read at server time. The first matching rule wins, and the fallback is
        /// "Other".
        /// </summary>
        public static string GetMeasurementFilterName(in Guid<IAsset> measurementId, IProvider assetProvider)
        {
            var measTypeId = Guid.Empty;
            var now = assetProvider.GetServerTime();
            // A non-null attribute value must be a Guid for the cast below. A missing one leaves
            // Guid.Empty, which normally ends in "Other" through the type lookup.
            var x = assetProvider.GetAttributeValue(measurementId, "Measurement Type Id", now);
            if (x != null)
            {
                measTypeId = (Guid)x;
            }

            var isPrimary = false;
            var y = assetProvider.GetAttributeValue(measurementId, "Is Primary", now);
            if (y != null)
            {
                isPrimary = (bool)y;
            }

            // Air-gap min/max/avg types are checked before the store lookup, so they get their own
            // filter even without a stored measurement type.
            if (measTypeId == CalculatedDescriptor.MinimumAirGapTypeId || measTypeId == CalculatedDescriptor.MaximumAirGapTypeId || measTypeId == CalculatedDescriptor.AverageAirGapTypeId)
            {
                return "AirGapMinMaxAvg";
            }

            // The measurement type record comes from the global measurement type store; an unknown
            // id gives "Other".
            var mt = All.AllStores[Stores.MeasurementType].All(new MeasurementType()).FirstOrDefault(type => type.Id == measTypeId);

            if (mt == null) { return "Other"; }
            Log.AtInfo($"{mt.Description} ({mt.Name}, {mt.Id}), Is Primary {isPrimary}");

            var measFilterName = "Other";

            // Primary status overrides every type-based rule. For example, a primary measurement
            // of a type in forOtherFilter still returns "Direct".
            if (isPrimary || forDirectPrimaryFilter.Contains(measTypeId)) { measFilterName = "Direct"; }
            else if (forOtherFilter.Contains(measTypeId)) { measFilterName = "Other"; }
            else if (mt.Name.StartsWith("Segmented", StringComparison.InvariantCultureIgnoreCase))
            {
                measFilterName = "Other";
            }
            else if (mt.Name.Equals("nXAmplitude", StringComparison.InvariantCultureIgnoreCase))
            {
                // nXAmplitude types split on the "N" attribute: "1" gives "1X", "2" gives "2X",
                // and anything else gives "NX".
                measFilterName = GetNXAmplitudeFilter(measurementId, assetProvider);
            }
            else if (mt.UnitSetId == UnitSet.PhaseSetId && !BaseFactory.MeasTypesExcludedFromPhaseGroup.Contains(measTypeId))
            {
                // Phase-unit types not in the base exclusion list split the same way, with a "
                // Phase" suffix.
                measFilterName = GetNXPhaseFilter(measurementId, assetProvider);
            }
            else if (mt.UnitSetId == UnitSet.SpeedSetId || mt.MeasurementGroupId == MeasurementGroup.ReverseSpeedGroupId || mt.MeasurementGroupId == MeasurementGroup.SpeedGroupId)
            {
                measFilterName = "Speed";
            }
            else if (mt.UnitSetId == UnitSet.VoltageSetId)
            {
                measFilterName = "Gap";
            }
            else if (mt.MeasurementGroupId == MeasurementGroup.BandpassGroupId || mt.MeasurementGroupId == MeasurementGroup.EnvelopedGroupId)
            {
                // Bandpass and enveloped measurements with a unitless unit id fall back to
                // "Other"; otherwise they are "Bandpass".
                var unitIdAttr = assetProvider.GetAttributeValue(measurementId, "Measurement Unit Id", assetProvider.GetServerTime());
                if (unitIdAttr is Guid unitId && unitId == Unit.UnitlessId)
                {
                    measFilterName = "Other";
                }
                else
                {
                    measFilterName = "Bandpass";
                }
            }
            else if (mt.MeasurementGroupId == MeasurementGroup.CylinderPressureGroupId)
            {
                measFilterName = "Other";
            }
            else if (mt.MeasurementGroupId == MeasurementGroup.PrimaryGroupId)
            {
                measFilterName = "Direct";
            }
            else if (mt.MeasurementGroupId == MeasurementGroup.Not1xGroupId)
            {
                measFilterName = "NX";
            }

            // A type that matches none of the rules stays "Other".
            return measFilterName;
        }

        private static string GetNXAmplitudeFilter(in Guid<IAsset> measurementId, IProvider assetProvider)
        {
            var nAttr = GetN(measurementId, assetProvider);
            switch (nAttr)
            {
                case "1":
                    return "1X";
                case "2":
                    return "2X";
                default:
                    return "NX";
            }
        }

        private static string GetNXPhaseFilter(in Guid<IAsset> measurementId, IProvider assetProvider)
        {
            var nAttr = GetN(measurementId, assetProvider);
            switch (nAttr)
            {
                case "1":
                    return "1X Phase";
                case "2":
                    return "2X Phase";
                default:
                    return "NX Phase";
            }
        }

        private static string GetN(in Guid<IAsset> measurementId, IProvider assetProvider)
        {
            // Reads "N" at DateTime.MaxValue, which is the latest value. A missing attribute gives
            // "0", which the callers map to the NX filters.
            return assetProvider.GetAttributeValue(measurementId, "N", DateTime.MaxValue)?.ToString() ?? 0f.ToString();
        }

        /// <summary>
        /// True when the measurement's filter name is currently selected for trending.
        /// </summary>
        public static bool PreferredMeasurement(in Guid<IAsset> measurementId, IProvider assetProvider)
        {
            return IsPreferred(GetMeasurementFilterName(measurementId, assetProvider));
        }

        private static bool IsPreferred(string measFilterName)
        {
            var cp = All.AllStores[Stores.Session].All(new ControlPreference()).FirstOrDefault(mf => mf.Name.Equals(measFilterName, StringComparison.InvariantCultureIgnoreCase));

            // With IgnorePreferenceSetting off, a selected session ControlPreference whose name
            // matches (ignoring case) is needed. With it on, the name must appear in
            // BaseFactory.TrendFilters, and session preferences are not consulted.
            return (BaseFactory.IgnorePreferenceSetting == false && cp != null && cp.IsSelected == true) || (BaseFactory.IgnorePreferenceSetting == true && BaseFactory.TrendFilters.Any(x => x.Equals(measFilterName, StringComparison.InvariantCultureIgnoreCase)));
        }

        private static IEnumerable<Relationship> GetSpeeds(IEnumerable<Guid<IAsset>> a)
        {
            // Speed reference relationships added to both the standard and the phase trend graphs.
            return GetSpeedReferenceRelationships(a, true);
        }
    }
}
