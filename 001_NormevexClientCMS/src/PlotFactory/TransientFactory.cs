/*
 * Builds polar (vector) and Bode transient plots for a set of point locations. RetrievePlots picks
 * one plot family from the flags. Polar plots are made once per enabled harmonic filter (1X, 2X,
 * NX) and per point group. Bode plots get all enabled filters joined in one pipe-delimited string.
 * For each point, GetRecords and CreateOneTrace turn child measurement elements into traces and
 * relationships, and AddContainer wraps them in a container. BuildTrendContainer then merges every
 * point's records into a single aggregate plot, reusing a matching plot from originalPlots when
 * GetPlot finds one. FinalizePlot sets the title, asset path and flags.
 */
using Autofac;
using Normevex.Client.CMS.DataConverters;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using Setpoint.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.CoreDisplay.Plots;

namespace Normevex.Client.CMS.PlotFactory
{
    /// <summary>
    /// Factory for transient vector and Bode plots; it relies on BaseFactory for preferences, asset
    /// attribute lookups and plot reuse.
    /// </summary>
    public class TransientFactory : BaseFactory
    {

        private int maximumPoints;

        public int MaximumPoints
        {
            get { return maximumPoints; }
            set { maximumPoints = value; }
        }

        public override bool IsSortSupported
        {
            get { return true; }
        }

        /// <summary>
        /// The point cap starts at 50 and can be changed later through MaximumPoints.
        /// </summary>
        public TransientFactory(IProvider assetProvider, IStore preferenceStore, IStore locationStore, IActiveReferenceData references)
            : base(preferenceStore: preferenceStore, provider: assetProvider, locationStore: locationStore, references: references)
        {
            MaximumPoints = 50;
        }

        protected override IList<Plot> RetrievePlots(uint plotFlags, Location rootLocation, Location currentContext, FactoryLocations locations, IList<Plot> originalPlots)
        {
            // Only the bits in RelevantFlags are kept; the others are dropped before the plot
            // family is chosen.
            var plotTypes = plotFlags & RelevantFlags;
            return AddVectorPlot(plotTypes, locations.Points.ToList(), currentContext, originalPlots);
        }

        #region Vector
        private IList<Plot> AddVectorPlot(uint plotFlags, IList<Location> pointLocations, Location currentContext, IList<Plot> origPlots)
        {
            IList<Plot> elements = new List<Plot>();

            // Vector is checked first, so when both Vector and Bode bits are set only polar plots
            // are built. With neither bit set the result is an empty list.
            if (plotFlags.HasFlag(PlotTypes.Vector))
            {
                elements = AddPolarPlots(plotFlags, pointLocations, currentContext, origPlots);
            }
            else if (plotFlags.HasFlag(PlotTypes.Bode))
            {
                elements = AddBodePlots(plotFlags, pointLocations, currentContext, origPlots);
            }
            return elements;
        }

        /// <summary>
        /// The three blocks below are identical except for the harmonic key passed on ("1", "2" or
        /// "N"). Each block runs only when its filter preference is selected or preferences are
        /// ignored. For example, with 1X and NX selected and two point groups, four builders are
        /// handed to GetOrCreateOrUpdate.
        /// </summary>
        private IList<Plot> AddPolarPlots(uint plotFlags, IList<Location> pointLocations, Location rootLocation, IList<Plot> originalPlots)
        {
            var plots = new List<Plot>();
            //1X
            var preferences = ControlPreference.GetPreferenceOrDefault("1XFILTER");

            if (IgnorePreferenceSetting || preferences.IsSelected)
            {
                // Points are ordered by Description before grouping by Id, so the points inside
                // each group keep that order. That order later drives the title and AssetPath in
                // FinalizePlot.
                foreach (var group in pointLocations.OrderBy(l => l.Description).GroupBy(l => l.Id))
                {
                    // Polar plots are built as half plots (isHalf true) under the "Polar" name id.
                    plots.Append(GetOrCreateOrUpdate(plotFlags, _ => BuildVectorContainer(plotFlags, group.ToList(), rootLocation, PlotTypes.Vector, "Polar", true, "1", originalPlots), originalPlots));
                }
            }

            //2X
            preferences = ControlPreference.GetPreferenceOrDefault("2XFILTER");
            if (IgnorePreferenceSetting || preferences.IsSelected)
            {
                foreach (var group in pointLocations.OrderBy(l => l.Description).GroupBy(l => l.Id))
                {
                    plots.Append(GetOrCreateOrUpdate(plotFlags, _ => BuildVectorContainer(plotFlags, group.ToList(), rootLocation, PlotTypes.Vector, "Polar", true, "2", originalPlots), originalPlots));
                }
            }

            preferences = ControlPreference.GetPreferenceOrDefault("NXFILTER");
            if (IgnorePreferenceSetting || preferences.IsSelected)
            {
                foreach (var group in pointLocations.OrderBy(l => l.Description).GroupBy(l => l.Id))
                {
                    plots.Append(GetOrCreateOrUpdate(plotFlags, _ => BuildVectorContainer(plotFlags, group.ToList(), rootLocation, PlotTypes.Vector, "Polar", true, "N", originalPlots), originalPlots));
                }
            }

            return plots;
        }

        private IList<Plot> AddBodePlots(uint plotFlags, IList<Location> pointLocations, Location currentContext, IList<Plot> origPlots)
        {
            var plots = new List<Plot>();
            // The location list is filled with a copy of the incoming points, and each entry
            // becomes one Bode plot in GetBodePlots.
            var bodeLocations = new List<Location> { };
            var equipment = pointLocations.ToList();
            bodeLocations.Append(equipment);

            var f1XPreference = ControlPreference.GetPreferenceOrDefault("1XFILTER");
            var f2XPreference = ControlPreference.GetPreferenceOrDefault("2XFILTER");
            var fNXPreference = ControlPreference.GetPreferenceOrDefault("NXFILTER");
            var fDirectPreference = ControlPreference.GetPreferenceOrDefault("DIRECTFILTER");
            var nXFilterString = string.Empty;
            // Builds the pipe-delimited harmonic list that GetRecords splits later. With 1X and
            // direct selected the result is "1|direct|". When preferences are ignored, every
            // TrendFilters id is joined the same way.
            if (IgnorePreferenceSetting)
            {
                nXFilterString = TrendFilters.Aggregate(nXFilterString, (current, id) => current + id + "|");
            }
            else
            {
                // Plain assignment is used here because nXFilterString is still empty at this
                // point; the later lines append.
                if (f1XPreference.IsSelected) { nXFilterString = "1|"; }
                if (f2XPreference.IsSelected) { nXFilterString += "2|"; }
                if (fNXPreference.IsSelected) { nXFilterString += "N|"; }
                if (fDirectPreference.IsSelected) { nXFilterString += "direct|"; }
            }
            plots.Append(GetBodePlots(plotFlags, origPlots, bodeLocations, nXFilterString, currentContext));
            return plots;
        }

        private IList<Plot> GetBodePlots(uint plotFlags, IList<Plot> originalPlots, IList<Location> bodeLocations, string nX, Location currentContext)
        {
            IList<Plot> elements = new List<Plot>();
            foreach (var loc in bodeLocations.OrderBy(l => l.Description))
            {
                // An equipment location stands for all of its child locations, so they share one
                // Bode plot. Any other location becomes a single-point plot.
                var points = loc.AssetType == NormevexAFElementType.Equipment ? loc.ChildLocations.ToList() : new List<Location> { loc };
                // Bode plots are full plots (isHalf false). Unlike polar plots, they get every
                // selected harmonic in one plot.
                elements.Append(GetOrCreateOrUpdate(plotFlags, _ => BuildVectorContainer(plotFlags, points, currentContext, PlotTypes.Bode, "Bode", false, nX, originalPlots), originalPlots));
            }
            return elements;
        }
        #endregion Vector

        #region Trends
        /// <summary>
        /// Calls adder once per point and queues each non-empty record list. Draining the queue
        /// merges them: the first list creates the aggregate plot, and the rest are folded into it.
        /// So at most one plot comes back per call.
        /// </summary>
        private List<Plot> BuildTrendContainer(IEnumerable<Location> points, Location context,
            Func<Location, IList<Record>> adder, PlotTypes type, string n, IList<Plot> originalPlots)
        {
            var newPlots = new List<Plot>();
            var elementsCache = new Queue<IList<Record>>();
            Log.It("Build Trend Containers", () =>
            {
                foreach (var point in points)
                {
                    var element = adder(point);

                    // Points with no records (adder returned null or an empty list) add nothing to
                    // the plot.
                    if (element != null && element.Count > 0)
                    {
                        elementsCache.Enqueue(element);
                    }
                }

                while (elementsCache.Any())
                {
                    AddPlotComponentRecordsToMultiUnitPlotContainers(originalPlots, newPlots, elementsCache.Dequeue(), type, n);
                }
            });

            foreach (var plot in newPlots)
            {
                // The plot is tied to the context location, not to the point it was named after.
                plot.LocationId = context.Id;
                if (IsOverlayOn)
                {
                    foreach (var container in plot.Containers)
                    {
                        // Iterates a snapshot of the container's traces, so only the traces
                        // present before overlay handling are visited.
                        foreach (var trace in new List<Trace>(container.Traces))
                        {
                            AddOverlayTrace(plot, container, trace, "transientOverlayTrace");
                        }
                    }
                }
            }
            return newPlots;
        }

        /// <summary>
        /// Merges one point's records into the aggregate plot. On the first call trendAggregates is
        /// empty, and a plot is fetched or created from these records; this requires the records to
        /// hold at least one Trace. Later calls move every trace into the first container of that
        /// plot and add the other non-container records to its components. Containers of later
        /// points are not added themselves.
        /// </summary>
        private void AddPlotComponentRecordsToMultiUnitPlotContainers(IList<Plot> originalPlots, List<Plot> trendAggregates, IList<Record> trendComponentModel, PlotTypes type, string n)
        {
            if (trendComponentModel == null) return;
            var containers = trendComponentModel.OfType<Container>();

            var activeTrendPlot = trendAggregates.FirstOrDefault();

            if (activeTrendPlot == null)
            {
                var trendPoint = trendComponentModel.OfType<Trace>().FirstOrDefault().PointId;
                activeTrendPlot = GetAggregatePlot(originalPlots, type, trendComponentModel, trendPoint, n);
                trendAggregates.Append(activeTrendPlot);
            }
            else
            {
                var otherComponents = trendComponentModel.Where(r => !(r is Container || r is Plot));
                var firstContainer = activeTrendPlot.Containers.First();
                foreach (var container in containers)
                {
                    foreach (var trace in container.Traces)
                    {
                        // Re-parents each trace so that it belongs to the surviving first
                        // container rather than its own discarded one.
                        trace.ParentId = firstContainer.Id;
                    }
                    firstContainer.Traces.Append(container.Traces);
                }
                activeTrendPlot.PlotComponents.Append(otherComponents);
            }
        }

        /// <summary>
        /// Polar descriptions end with the harmonic key, so the 1X and 2X plots of a point are told
        /// apart. For example, a description "Pump A" with n "2" becomes "Pump A2". Bode
        /// descriptions are left unchanged.
        /// </summary>
        private Plot GetAggregatePlot(IList<Plot> originalPlots, PlotTypes type, IList<Record> trendComponents, in Guid<IAsset> point, string n)
        {
            var desc = GetDescription(point);
            if (type == PlotTypes.Vector)
            {
                desc += n;
            }
            var plot = GetPlot(originalPlots, type, point, desc);
            if (plot == null)
            {
                plot = new Plot(type)
                {
                    Id = Guid.NewGuid(),
                    Description = desc,
                    AssetId = point,
                    NameId = type.Name()
                };
            }
            else
            {
                // When an existing plot is reused, its old components are cleared before the new
                // records are added, so components are not duplicated across refreshes.
                plot.PlotComponents.Clear();
            }
            plot.PlotComponents.Append(trendComponents);

            var containers = trendComponents.OfType<Container>().ToList();
            containers.Each(c =>
            {
                // Containers are attached to the plot and stamped with its Id, whether the plot
                // was found or newly created.
                plot.Containers.Add(c);
                c.PlotId = plot.Id;
            });

            return plot;
        }

        private List<Plot> BuildVectorContainer(uint types, IList<Location> points, Location context, PlotTypes type, string name, bool isHalf, string n, IList<Plot> originalPlots)
        {
            // Every point in the list is passed to GetRecords with the same flags, plot type, name
            // and harmonic string.
            var plots = BuildTrendContainer(points, context, point => GetRecords(types, type, name, point, n), type, n, originalPlots);
            plots.Each(p =>
            {
                FinalizePlot(types, points, isHalf, p);
            });

            return plots;
        }
        #endregion Trends

        private static void SetTitle(Plot plot, float nCoefficient, IEnumerable<Location> points)
        {
            // Joins the point names with spaces, then trims. For example, points "A" and "B" give
            // "A B".
            var title = points.Aggregate("", (o, p) => o + p.Name + " ");

            // Bode titles are just the point names. Polar titles go through the TrendFractionNX
            // format, together with the unit/sub-unit and the harmonic coefficient.
            plot.Title = plot.Type == PlotTypes.Bode ? title.Trim() : string.Format(Strings.TrendFractionNX, title.Trim(), plot.GetUnitAndSubUnit(), nCoefficient);
        }

        private void FinalizePlot(uint types, IList<Location> points, bool isHalf, Plot p)
        {
            // The coefficient stays 0 when the plot has no traces or the "N" attribute is null.
            var nCoefficient = 0f;
            if (p.Traces.Any())
            {
                // Reads "N" at the current server time from the child of the first relationship of
                // the first trace.
                nCoefficient = (float)(AssetProvider.GetAttributeValue(Guid<IAsset>.FromRaw(p.Traces.First().Relationships.First().ChildId), "N", AssetProvider.GetServerTime()) ?? 0f);
            }
            // Requires a non-empty point list; the first point's path names the whole plot.
            p.AssetPath = points.First().NameAndPath;
            SetTitle(p, nCoefficient, points);
            p.IsHalfPlot = isHalf;
            p.IsCompensated = types.HasFlag(PlotTypes.Compensated);
        }

        #region Traces

        /// <summary>
        /// Returns null for any key other than "1", "2" or "N", such as "direct". CreateOneTrace
        /// does not use the phase/amplitude pair in the direct case, so null does no harm there.
        /// </summary>
        private Predicate<Guid<IAsset>> GetPhasePredicate(string n)
        {
            switch (n)
            {
                case "1":
                    return Is1XPhase;
                case "2":
                    return Is2XPhase;
                case "N":
                    return IsNXPhase;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Same mapping as GetPhasePredicate, but for amplitude elements; unknown keys also give
        /// null.
        /// </summary>
        private Predicate<Guid<IAsset>> GetAmpPredicate(string n)
        {
            switch (n)
            {
                case "1":
                    return Is1XAmplitude;
                case "2":
                    return Is2XAmplitude;
                case "N":
                    return IsNXAmplitude;
                default:
                    return null;
            }
        }

        private static string GetXPath(PlotTypes type)
        {
            // Polar traces take X from "RawY", and Bode traces from "Speed".
            return type == PlotTypes.Vector ? "RawY" : "Speed";
        }

        private static Guid<IDataConverter> GetConverterType(PlotTypes type)
        {
            return type == PlotTypes.Vector ? DataConverterReference.PolarType : DataConverterReference.BodeType;
        }

        /// <summary>
        /// Splits the harmonic string and skips empty parts. For example, "1|2|direct|" yields "1",
        /// "2" and "direct"; the trailing empty part is dropped. Each part adds its own trace
        /// records.
        /// </summary>
        private IList<Record> GetRecords(uint types, PlotTypes type, string name, Location point, string n)
        {
            var converterTypeId = GetConverterType(type);

            var records = new List<Record>();
            var nXes = n.Split('|');
            foreach (var f in nXes.Where(f => !string.IsNullOrEmpty(f)))
            {
                try
                {
                    records.Append(CreateOneTrace(type, types, point, f, converterTypeId));
                }
                catch (Exception e)
                {
                    // If one harmonic throws, it is logged and skipped, and the others are still
                    // built.
                    e.Log("Yooo");

                }
            }

            // Returning null, rather than an empty list, still works because BuildTrendContainer
            // skips null and empty results.
            if (records.Count == 0)
            {
                return null;
            }
            // The container is added last, after the traces and relationships it describes.
            var baseContainer = AddContainer(type, point, name, records, converterTypeId);
            records.Add(baseContainer);
            return records;
        }

        /// <summary>
        /// Builds the records for one point and one harmonic key. Direct keys are detected by a
        /// case-insensitive "direct" substring; they switch the measurement test to IsPrimary, the
        /// relationships to GetDirect, the trace name to "Direct" and the converter to
        /// DirectVSpeedType.
        /// </summary>
        private IList<Record> CreateOneTrace(PlotTypes type, uint types, Location point, string n, in Guid<IDataConverter> converterTypeId)
        {
            var isPhase = GetPhasePredicate(n);
            var isAmp = GetAmpPredicate(n);
            var xPath = GetXPath(type);

            Func<IList<Guid<IAsset>>, IList<Relationship>> getRelationships;

            // With the Compensated flag, the amplitude and phase elements are linked twice: once
            // as plain data (Order 0) and once through GetAmpPhaseCompensated (Order 2).
            if (types.HasFlag(PlotTypes.Compensated))
            {
                getRelationships = a => GetAmpPhase(a, isAmp, isPhase).Append(GetSpeeds(a)).Append(GetUserEventRelationship(a.FirstOrDefault(), false)).Append(GetAmpPhaseCompensated(a, isAmp, isPhase));
            }
            else
            {
                getRelationships = a => GetAmpPhase(a, isAmp, isPhase).Append(GetSpeeds(a)).Append(GetUserEventRelationship(a.FirstOrDefault(), false));
            }

            bool isDirect = n.ToLower().Contains("direct");
            var converter = isDirect ? DataConverterReference.DirectVSpeedType : converterTypeId;

            // Candidate elements for a point are the asset ids of every stored location whose
            // ParentId equals the point's asset id.
            return BuildTrendRecords(new List<Location> { point }, isDirect ? IsPrimary : isAmp, isDirect ? "Direct" : "TrendTrace",
            converter,
            type, isDirect ? GetDirect : getRelationships,
            a =>
                LocationStore.All(new Location()).Where(l => l.ParentId == a).Select(l => l.AssetId).ToList(),
                xPath);
        }

        /// <summary>
        /// Takes the scale from the first Relationship in the records, so the list must contain at
        /// least one. Each Trace record becomes a member of the new container.
        /// </summary>
        private Container AddContainer(PlotTypes type, Location containerLocation, string name, List<Record> records, in Guid<IDataConverter> converterTypeId)
        {
            var traceRecords = records.OfType<Trace>().ToList();
            var units = GetPreferredScaleType(records.OfType<Relationship>().First(), type);
            var scale = Scale.CreateFromScaleType(units);

            var container = new Container
            {
                Id = Guid.NewGuid(),
                Name = containerLocation.Name,
                Title = containerLocation.NameAndPath,
                Traces = new System.Collections.ObjectModel.ObservableCollection<Trace>(traceRecords),
                NameId = name,
                Type = type,
                Scale = scale,
                UnitId = units.UnitId,
                ChildId = containerLocation.AssetId
            };
            foreach (var trace in traceRecords)
            {
                // Direct traces always get the DirectVSpeed converter; all other traces get the
                // converter chosen for the plot type.
                trace.ConverterTypeId = trace.Name == "Direct" ? DataConverterReference.DirectVSpeedType : converterTypeId;
                trace.ContainerId = container.Id;
            }

            return container;

        }

        /// <summary>
        /// Returns traces plus their distinct relationships only when there is both a data
        /// relationship (one not named "Speed" or "UserEvent") and at least one "Speed"
        /// relationship. In every other case the list is empty.
        /// </summary>
        private IList<Record> BuildTrendRecords(IEnumerable<Location> points, Predicate<Guid<IAsset>> where, string traceName,
            in Guid<IDataConverter> converterTypeId, PlotTypes containerType,
            Func<IList<Guid<IAsset>>, IList<Relationship>> getRelationships,
            Func<Guid<IAsset>, IList<Guid<IAsset>>> getElements, string xPath = "DateTime", string yPath = "Double")
        {
            IList<Record> componentsToSave = new List<Record>();
            var containerId = Guid.NewGuid();
            var traces = CreateTraces(points, traceName, where, getRelationships, getElements, containerId, xPath, yPath).ToList();

            if (!traces.Any()) { return new List<Record>(); }

            var relationshipsNeeded = traces.SelectMany(t => t.Relationships).Distinct().ToList();

            // Scale, unit and converter come from the first distinct relationship and are applied
            // to all traces of this call.
            if (relationshipsNeeded.Any(r => r.Name != "Speed" && r.Name != "UserEvent"))
            {
                var units = GetPreferredScaleType(relationshipsNeeded.First(), containerType);
                var scale = Scale.CreateFromScaleType(units);
                foreach (var trace in traces)
                {
                    trace.ConverterTypeId = converterTypeId;
                    trace.Scale = scale;
                    trace.UnitId = units.UnitId;
                }
                componentsToSave.Append(traces).Append(relationshipsNeeded);
            }
            
            // The test passes when any relationship is named "Speed". Without a speed reference
            // the traces built above are dropped.
            if (!relationshipsNeeded.All(r => r.Name != "Speed"))
            {
                return componentsToSave.ToList();
            }

            return new List<Record>();
        }
        
        /// <summary>
        /// Yields one trace per main-measurement element of each location. Each trace is linked to
        /// every sibling element that shares the same formatted "N".
        /// </summary>
        private IEnumerable<Trace> CreateTraces(IEnumerable<Location> points, string nameId,
            Predicate<Guid<IAsset>> isMainMeasurement, Func<IList<Guid<IAsset>>,
            IList<Relationship>> getRelationships, Func<Guid<IAsset>, IList<Guid<IAsset>>> getElement,
            Guid containerId, string xPath = "DateTime", string yPath = "Double"
        )
        {
            var traces = new List<Trace>();
            foreach (var location in points)
            {
                var nonOffIndexElements = getElement(location.AssetId).ToList();

                // The main-measurement predicate is the amplitude test for a harmonic, or
                // IsPrimary for direct traces.
                foreach (var element in nonOffIndexElements.Where(e => isMainMeasurement(e)).ToList())
                {
                    if (nonOffIndexElements.Count <= 0 || element == Guid<IAsset>.Empty) continue;
                    var matchingN = string.Empty;
                    object nObject = AssetProvider.GetAttributeValue(element, "N", AssetProvider.GetServerTime());
                    if (nObject != null)
                    {
                        // "#.##" drops trailing zeros and a leading zero. For example, 1.0 gives
                        // "1", 2.25 gives "2.25" and 0.5 gives ".5".
                        matchingN = ((float)nObject).ToString("#.##");
                    }

                    var elementsOfTypeN = nonOffIndexElements.Where(m =>
                    {
                        var result = false;
                        // A sibling with no "N" is read as 0, which "#.##" formats as an empty
                        // string. That matches an element whose own "N" was missing, since
                        // matchingN then stays empty.
                        nObject = AssetProvider.GetAttributeValue(m, "N", AssetProvider.GetServerTime()) ?? 0f;
                        if (nObject != null)
                        {
                            result = matchingN == ((float)nObject).ToString("#.##");
                        }

                        return result;
                    }).ToList();

                    var relationships = getRelationships(elementsOfTypeN);

                    // Elements that yield no relationships, such as an amplitude with no matching
                    // phase, produce no trace.
                    if (!relationships.Any()) continue;

                    var scaleType = ScaleType.Empty;
                    var elementUnitSubUnit = GetElementSubUnit(element, nameId);
                    var trace = CreateTrace(element, containerId, location, nameId, relationships,
                        scaleType, elementUnitSubUnit);

                    trace.SupportsNoData = false;
                    trace.XPath = xPath;
                    trace.YPath = yPath;

                    if (nameId == "Direct")
                        trace.TraceTitle = "Direct".TranslateGeneratedString();
                    else
                        trace.TraceTitle = $"{matchingN}X";

                    // Gives the trace its own relationship list, built from the one CreateTrace
                    // set.
                    trace.Relationships = new List<Relationship>(trace.Relationships);
                    traces.Append(trace);
                }
            }

            return traces;
        }

        private static IEnumerable<Relationship> GetSpeeds(IEnumerable<Guid<IAsset>> a)
        {
            return GetSpeedReferenceRelationships(a, true);
        }

        /// <summary>
        /// Takes the first amplitude and the first phase element. Both must be found, or nothing is
        /// returned. The amplitude link is named "AmpTrace" and the phase link "Trace", both with
        /// Order 0.
        /// </summary>
        private static IList<Relationship> GetAmpPhase(IList<Guid<IAsset>> a, Predicate<Guid<IAsset>> whereIsAmplitude, Predicate<Guid<IAsset>> whereIsPhase)
        {
            Guid<IAsset> amp = a.FirstOrDefault(e => whereIsAmplitude(e));
            Guid<IAsset> phase = a.FirstOrDefault(e => whereIsPhase(e));

            if (amp != Guid<IAsset>.Empty && phase != Guid<IAsset>.Empty)
            {
                return new List<Relationship>
                {
                    new Relationship
                    {
                        Id = Guid.NewGuid(),
                        ChildId = amp,
                        RelationshipType = RelationshipTypes.Data,
                        Name = "AmpTrace",
                        TypeId = DataReference.HasManyAmplitudes,
                        Order = 0
                    },
                    new Relationship
                    {
                        Id = Guid.NewGuid(),
                        ChildId = phase,
                        RelationshipType = RelationshipTypes.Data,
                        Name = "Trace",
                        TypeId = DataReference.HasManyPhase,
                        Order = 0
                    }
                };
            }
            return new List<Relationship>();
        }

        private IList<Relationship> GetDirect(IList<Guid<IAsset>> a)
        {
            // Links the first primary element as the "Direct" amplitude, along with the speed and
            // user-event relationships. Without a primary element nothing is returned.
            if (a.Any(IsPrimary))
            {
                return (new List<Relationship>
                {
                    new Relationship
                    {
                        Id = Guid.NewGuid(),
                        ChildId = a.First(IsPrimary),
                        RelationshipType = RelationshipTypes.Data,
                        Name = "Direct",
                        TypeId = DataReference.HasManyAmplitudes,
                        Order = 0
                    }
                }).Append(GetSpeeds(a)).Append(GetUserEventRelationship(a.FirstOrDefault(), false));
            }
            return new List<Relationship>();
        }

        /// <summary>
        /// Mirrors GetAmpPhase, but uses the single-value HasAmplitude/HasPhase types, names both
        /// links "Trace" and gives them Order 2.
        /// </summary>
        private IList<Relationship> GetAmpPhaseCompensated(IList<Guid<IAsset>> a, Predicate<Guid<IAsset>> whereIsAmplitude, Predicate<Guid<IAsset>> whereIsPhase)
        {
            var amp = a.FirstOrDefault(e => whereIsAmplitude(e));
            var phase = a.FirstOrDefault(e => whereIsPhase(e));

            if (amp != Guid<IAsset>.Empty && phase != Guid<IAsset>.Empty)
            {
                return new List<Relationship>
                {
                    new Relationship
                    {
                        Id = Guid.NewGuid(),
                        ChildId = amp,
                        RelationshipType = RelationshipTypes.Data,
                        Name = "Trace",
                        TypeId = DataReference.HasAmplitude,
                        Order = 2
                    },
                    new Relationship
                    {
                        Id = Guid.NewGuid(),
                        ChildId = phase,
                        RelationshipType = RelationshipTypes.Data,
                        Name = "Trace",
                        TypeId = DataReference.HasPhase,
                        Order = 2
                    }
                };
            }
            return new List<Relationship>();
        }

        private bool IsAnyNXAmplitude(in Guid<IAsset> elementId)
        {
            var measurementType = AssetProvider.GetAttributeValue(elementId, "Measurement Type", AssetProvider.GetServerTime()) as String;
            // Compares the "Measurement Type" attribute with "nxamplitude", ignoring case; a
            // missing or non-string attribute gives false.
            return measurementType != null && measurementType.Equals("nxamplitude", StringComparison.InvariantCultureIgnoreCase);
        }

        private bool IsAnyNXPhase(in Guid<IAsset> elementId)
        {
            var measurementType = AssetProvider.GetAttributeValue(elementId, "Measurement Type", AssetProvider.GetServerTime()) as String;
            return measurementType != null && measurementType.Equals("nxphase", StringComparison.InvariantCultureIgnoreCase);
        }

        private bool IsPrimary(Guid<IAsset> elementId)
        {
            var isPrimary = AssetProvider.GetAttributeValue(elementId, "Is Primary", AssetProvider.GetServerTime()) as bool?;
            return isPrimary != null && isPrimary.Value;
        }

        private bool IsNXAmplitude(Guid<IAsset> elementId)
        {
            float nX = GetNx(AssetProvider, elementId);
            // Covers the harmonics not handled by the 1X and 2X filters. For example, N values of
            // 3 or 0.5 qualify, while 0, 1 and 2 do not.
            return (IsAnyNXAmplitude(in elementId) && (nX != 0) && (nX != 1) && (nX != 2));
        }

        private bool IsNXPhase(Guid<IAsset> elementId)
        {
            float nX = GetNx(AssetProvider, elementId);
            // Phase counterpart of IsNXAmplitude, with the same exclusion of 0, 1 and 2.
            return (IsAnyNXPhase(in elementId) && (nX != 0) && (nX != 1) && (nX != 2));
        }

        private bool Is1XPhase(Guid<IAsset> elementId)
        {
            // True only for an nxphase element whose N equals exactly 1.
            return IsAnyNXPhase(in elementId) && GetNx(AssetProvider, elementId) == 1;
        }

        private bool Is1XAmplitude(Guid<IAsset> elementId)
        {
            return IsAnyNXAmplitude(in elementId) && GetNx(AssetProvider, elementId) == 1;
        }

        private bool Is2XPhase(Guid<IAsset> elementId)
        {
            return IsAnyNXPhase(in elementId) && GetNx(AssetProvider, elementId) == 2;
        }

        private bool Is2XAmplitude(Guid<IAsset> elementId)
        {
            // True only for an nxamplitude element whose N equals exactly 2.
            return IsAnyNXAmplitude(in elementId) && GetNx(AssetProvider, elementId) == 2;
        }
        #endregion Traces
    }
}
