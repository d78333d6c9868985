/*
 * Builds polar and Bode plots of vector (amplitude and phase) data for a set of point locations.
 * RetrievePlots routes the points to the polar or Bode builder, which turns preference switches
 * into harmonic orders (1X, 2X, NX, direct) and calls BuildVectorContainer once per plot to build.
 * For each point and order, GetRecords finds measurement children by their "Measurement Type", "N"
 * and "Is Primary" attributes and wraps them into traces with amplitude, phase, speed and
 * user-event relationships, plus one container per point. BuildTrendContainer then merges every
 * point's records into a single plot, reusing a matching plot from originalPlots when one exists,
 * and FinalizePlot sets its title and flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Calculations;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Model;
using Plot = Normevex.Core.Domain.CMS.Plot;

namespace Normevex.CoreDisplay.Factory
{
    /// <summary>
    /// Plot factory for transient vector plots; it reads attributes through AssetProvider at the
    /// server's current time, so the same build can yield different traces as attribute values
    /// change.
    /// </summary>
    public class TransientFactory : BaseFactory
    {
        #region Public

        /// <summary>
        /// Defaults to 50 in the constructor.
        /// </summary>
        public int MaximumPoints { get; set; }

        /// <summary>
        /// Forwards the stores and provider to BaseFactory, whose constructor takes the preference
        /// store first and the asset provider second.
        /// </summary>
        public TransientFactory(IProvider assetProvider, IStore preferenceStore, IStore locationStore, IActiveReferenceData references) : base(preferenceStore, assetProvider, locationStore, references)
        {
            MaximumPoints = 50;
        }
        #endregion

        /// <summary>
        /// Keeps only the flags in RelevantFlags and passes the context location down as the plots'
        /// owning location.
        /// </summary>
        protected override IList<Plot> RetrievePlots(uint plotFlags, Location rootLocation, Location currentContext, Plots.FactoryLocations locations, IList<Plot> origPlots)
        {
            return AddVectorPlot(plotFlags & RelevantFlags, locations.Points.ToList(), currentContext, origPlots);
        }

        /// <summary>
        /// Polar wins when both flags are set; with neither flag the result is an empty list.
        /// </summary>
        private IList<Plot> AddVectorPlot(uint plotFlags, IList<Location> pointLocations, Location currentContext, IList<Plot> origPlots)
        {
            IList<Plot> newPlots = new List<Plot>();

            if (plotFlags.HasFlag(PlotTypes.Polar))
            {
                newPlots = AddPolarPlots(plotFlags, pointLocations, currentContext, origPlots);
            }
            else if (plotFlags.HasFlag(PlotTypes.Bode))
            {
                newPlots = AddBodePlots(plotFlags, pointLocations, currentContext, origPlots);
            }

            return newPlots;
        }

        /// <summary>
        /// Builds one polar plot per distinct location Id for each enabled order, so with 1X and NX
        /// switched on and three points there are up to six plot builds.
        /// </summary>
        private IList<Plot> AddPolarPlots(uint plotFlags, IList<Location> pointLocations, Location rootLocation, IList<Plot> originalPlots)
        {
            // Overwrites each input location's Description with its machine order; the ordering
            // below and GetBodePlots' ordering both rely on this value.
            pointLocations.Each(l =>
                {
                    l.Description = AssetProvider.GetMachineOrder(l.AssetId);
                });
            var newPlots = new List<Plot>();

            // A missing preference counts as switched off, unless IgnorePreferenceSetting forces
            // every order on.
            var f = PreferenceStore.All<ControlPreference>(new ControlPreference()).FirstOrDefault(mf => mf.Name.ToUpper() == "1XFILTER");
            if (IgnorePreferenceSetting || f.IsNotNull() && f.IsSelected)
            {
                // Grouping by Id after ordering means duplicate entries for the same location
                // share one plot, built in machine-order sequence.
                foreach (var group in pointLocations.OrderBy(l => l.Description).GroupBy(l => l.Id))
                {
                    // Polar plots are half plots and carry a single order token, so each plot
                    // holds traces for one harmonic only.
                    newPlots.Append(GetOrCreateOrUpdate(plotFlags, _ => BuildVectorContainer(plotFlags, group.ToList(), rootLocation, PlotTypes.Polar, "Polar", true, "1", originalPlots), originalPlots));
                }
            }

            f = PreferenceStore.All<ControlPreference>(new ControlPreference()).FirstOrDefault(mf => mf.Name.ToUpper() == "2XFILTER");
            if (IgnorePreferenceSetting || f.IsNotNull() && f.IsSelected)
            {
                foreach (var group in pointLocations.OrderBy(l => l.Description).GroupBy(l => l.Id))
                {
                    newPlots.Append(GetOrCreateOrUpdate(plotFlags, _ => BuildVectorContainer(plotFlags, group.ToList(), rootLocation, PlotTypes.Polar, "Polar", true, "2", originalPlots), originalPlots));
                }
            }

            f = PreferenceStore.All<ControlPreference>(new ControlPreference()).FirstOrDefault(mf => mf.Name.ToUpper() == "NXFILTER");
            if (IgnorePreferenceSetting || f != null && f.IsSelected)
            {
                foreach (var group in pointLocations.OrderBy(l => l.Description).GroupBy(l => l.Id))
                {
                    newPlots.Append(GetOrCreateOrUpdate(plotFlags, _ => BuildVectorContainer(plotFlags, group.ToList(), rootLocation, PlotTypes.Polar, "Polar", true, "N", originalPlots), originalPlots));
                }
            }

            return newPlots;
        }

        /// <summary>
        /// Bode plots carry all enabled orders in one plot, encoded as a pipe-separated token
        /// string that GetRecords splits again.
        /// </summary>
        private IList<Plot> AddBodePlots(uint plotFlags, IList<Location> pointLocations, Location currentContext, IList<Plot> origPlots)
        {
            var newPlots = new List<Plot>();
            // Works on a copy of the incoming locations.
            IList<Location> points = new List<Location>();
            var points2 = pointLocations.ToList();
            points.Append(points2);
            var trendFilter = PreferenceStore.All<ControlPreference>(new ControlPreference()).FirstOrDefault(mf => mf.Name.ToUpper() == "1XFILTER");
            var trendFilter2 = PreferenceStore.All<ControlPreference>(new ControlPreference()).FirstOrDefault(mf => mf.Name.ToUpper() == "2XFILTER");
            var trendFilterN = PreferenceStore.All<ControlPreference>(new ControlPreference()).FirstOrDefault(mf => mf.Name.ToUpper() == "NXFILTER");
            var trendFilterDirect = PreferenceStore.All<ControlPreference>(new ControlPreference()).FirstOrDefault(mf => mf.Name.ToUpper() == "DIRECTFILTER");
            // Each enabled order adds a token followed by "|"; with 1X and direct enabled the
            // string is "1|direct|", and the trailing empty token is skipped later.
            var nX = "";
            // When preferences are ignored, every entry of TrendFilters is used as a token.
            if (IgnorePreferenceSetting)
            {
                foreach (var filter in TrendFilters)
                {
                    nX = nX + filter + "|";
                }
            }
            else
            {
                if (trendFilter.IsNotNull() && trendFilter.IsSelected) { nX = "1|"; }
                if (trendFilter2.IsNotNull() && trendFilter2.IsSelected) { nX = nX + "2" + "|"; }
                if (trendFilterN.IsNotNull() && trendFilterN.IsSelected) { nX = nX + "N" + "|"; }
                if (trendFilterDirect.IsNotNull() && trendFilterDirect.IsSelected) { nX = nX + "direct" + "|"; }
            }
            // A missing preference is treated as not selected.
            newPlots.Append(GetBodePlots(plotFlags, origPlots, points, nX, currentContext));

            return newPlots;
        }

        /// <summary>
        /// Each location gets its own Bode plot build; a Volume asset is plotted through its child
        /// locations, any other asset through itself.
        /// </summary>
        private IList<Plot> GetBodePlots(uint plotFlags, IList<Plot> originalPlots, IList<Location> bodeLocations, string nX, Location currentContext)
        {
            IList<Plot> newPlots = new List<Plot>();

            foreach (var group in bodeLocations.OrderBy(l => l.Description))
            {
                var points = group.AssetType == NormevexAFElementType.Volume ? group.ChildLocations.ToList() : new List<Location> { group };
                // isHalf is false, so Bode plots get a full-size title length.
                newPlots.Append(GetOrCreateOrUpdate(plotFlags, c => BuildVectorContainer(plotFlags, points, currentContext, PlotTypes.Bode, "Bode", false, nX, originalPlots), originalPlots));
            }
            return newPlots;
        }

        /// <summary>
        /// Collects records per point through the adder, merges them into at most one plot, then
        /// stamps the context location and optional overlay traces on that plot.
        /// </summary>
        protected List<Plot> BuildTrendContainer(uint types, IEnumerable<Location> points, Location context, Func<Location, IList<Record>> adder, PlotTypes type, string n, IList<Plot> originalPlots)
        {
            var newPlots = new List<Plot>();
            var elementsCache = new Queue<IList<Record>>();

            Log.It("Build Trend Containers", () =>
            {
                foreach (var point in points)
                {
                    // Points whose adder returns null or nothing contribute no records and no
                    // traces.
                    var records = adder(point);
                    if (records != null && records.Count > 0)
                    {
                        elementsCache.Enqueue(records);
                    }
                }

                // The first queued record set creates the plot; every later set is merged into its
                // first container, so queue order decides which point's container and name the
                // plot uses.
                while (elementsCache.Any())
                {
                    AddPlotComponentRecordsToMultiUnitPlotContainers(originalPlots, newPlots, elementsCache.Dequeue(), type, n);
                }
            });

            foreach (var plot in newPlots)
            {
                // The plot belongs to the context location, not to any single point.
                plot.LocationId = context.Id;
                if (IsOverlayOn == true)
                {
                    foreach (var container in plot.Containers)
                    {
                        // Iterates over a snapshot of the traces so the loop is unaffected if
                        // AddOverlayTrace changes the container's trace collection.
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
        /// Merges one point's records into the single aggregate plot held in trendAggregates; that
        /// list only grows while it is empty, so it never holds more than one plot.
        /// </summary>
        private void AddPlotComponentRecordsToMultiUnitPlotContainers(IList<Plot> originalPlots, List<Plot> trendAggregates, IList<Record> trendComponentModel, PlotTypes type, string n)
        {
            if (trendComponentModel == null)
            {
                return;
            }
            var records = trendComponentModel;
            var containers = records.OfType<Container>();
            // An empty list means this is the first record set, which becomes the plot itself.
            var t = trendAggregates.FirstOrDefault();
            if (t == null)
            {
                // The plot's asset is the point of the first trace in this record set.
                var point = records.OfType<Trace>().FirstOrDefault().PointId;
                t = GetAggregatePlot(originalPlots, type, records, point, n);
                trendAggregates.Append(t);
                return;
            }
            // Everything except containers and plots is kept as a plot component; containers of
            // later points are dissolved into the first one.
            var otherPlotComponents = records.Where(r => !(r is Container) && !(r is Plot));
            var container1 = t.Containers.First();
            foreach (var container in containers)
            {
                foreach (var trace in container.Traces)
                {
                    // Re-parents each trace to the surviving first container before moving it
                    // there.
                    trace.ParentId = container1.Id;
                }
                container1.Traces.Append(container.Traces);
            }

            t.PlotComponents.Append(otherPlotComponents);
        }

        /// <summary>
        /// Finds or creates the plot for one point and type and fills it with the given records and
        /// containers.
        /// </summary>
        private Plot GetAggregatePlot(IList<Plot> originalPlots, PlotTypes type, IList<Record> trendComponents, Guid point, string n)
        {
            Plot retPlot = null;
            var name = AssetProvider.GetMachineOrder(point);
            
            // Polar plot names get the order token appended to the machine order, so each order
            // gets its own reusable plot; Bode names do not.
            if (type == PlotTypes.Polar)
            {
                name += n;
            }
            
            // A plot found here is reused, which keeps its Id stable across rebuilds.
            retPlot = GetPlot(originalPlots, type, point, name);

            if (retPlot == null)
            {
                retPlot = new Plot(type)
                {
                    Id = Guid.NewGuid(),
                    Description = name,
                    AssetId = point,
                    NameId = type.Name()
                };
            }
            else
            {
                // A reused plot drops its old components before the new ones are added.
                retPlot.PlotComponents.Clear();
            }

            retPlot.PlotComponents.Append(trendComponents);
            var containers = trendComponents.OfType<Container>().ToList();

            // Links each container both ways: the plot lists it and it points back at the plot Id.
            containers.Each(c =>
                {
                    retPlot.Containers.Add(c);
                    c.PlotId = retPlot.Id;
                });
            return retPlot;
        }

        /// <summary>
        /// Glues the record builder to the container builder for one plot, then finalizes every
        /// resulting plot with the same points.
        /// </summary>
        private List<Plot> BuildVectorContainer(uint types, IList<Location> points, Location context, PlotTypes type, string name, bool isHalf, string n, IList<Plot> originalPlots)
        {
            // The adder is called once per point and yields that point's traces, relationships and
            // container, or null.
            var tp = BuildTrendContainer(types, points, context, point => GetRecords(types, context, type, name, point, n), type, n, originalPlots);

            tp.Each(
                p =>
                    {
                        // Runs after merging, so the title and N coefficient come from the merged
                        // plot.
                        FinalizePlot(types, points, isHalf, p);
                    });

            return tp;
        }

        /// <summary>
        /// Bode titles are just the point names; other types use the translated "TrendFractionNX"
        /// format with names, unit and N coefficient.
        /// </summary>
        protected void SetTitle(Plot plot, float nCoeff, int characterLength, IEnumerable<Location> points)
        {
            // Joins names with a space after each, e.g. "A B ", trimmed below to "A B".
            var betterNameCandidate = points.Aggregate("", (o, p) => o + p.Name + " ");

            if (plot.Type == PlotTypes.Bode)
            {
                plot.Title = betterNameCandidate.Trim();
            }
            else
            {
                plot.Title = string.Format("TrendFractionNX".Translate(), betterNameCandidate.Trim(), plot.UnitSubUnit(), nCoeff);
            }
        }

        /// <summary>
        /// Sets path, title and flags from the points and the plot's first trace.
        /// </summary>
        private void FinalizePlot(uint types, IList<Location> points, bool isHalf, Plot p)
        {
            var plot = p;
            float nCoeff = 0;
            if (plot.Traces.Any())
            {
                // Reads "N" from the first relationship's child of the first trace; with no traces
                // or a missing attribute nCoeff stays 0.
                nCoeff = (float)(AssetProvider.GetAttributeValue(plot.Traces.First().Relationships.First().ChildId, "N", AssetProvider.GetServerTime()) ?? 0.0f);
            }

            plot.AssetPath = points.First().NameAndPath;
            // Half plots get 20 as the character length, full plots 50.
            SetTitle(plot, nCoeff, isHalf ? 20 : 50, points);
            plot.IsHalfPlot = isHalf;
            // Mirrors the Compensated flag that also made CreateOneTrace add compensated
            // relationships.
            plot.IsCompensated = types.HasFlag(PlotTypes.Compensated);
        }


        /// <summary>
        /// Maps an order token to its phase test; any other token, such as "direct", yields null.
        /// </summary>
        private Predicate<Guid> GetPhasePredicate(string n)
        {
            Predicate<Guid> isPhase = null;
            switch (n)
            {
                case "1":
                    isPhase = Is1XPhase;
                    break;
                case "2":
                    isPhase = Is2XPhase;
                    break;
                case "N":
                    isPhase = IsNXPhase;
                    break;
            }
            return isPhase;
        }

        /// <summary>
        /// Same mapping as GetPhasePredicate, for amplitude measurements.
        /// </summary>
        private Predicate<Guid> GetAmpPredicate(string n)
        {
            Predicate<Guid> isAmp = null;

            switch (n)
            {
                case "1":
                    isAmp = Is1XAmplitude;
                    break;
                case "2":
                    isAmp = Is2XAmplitude;
                    break;
                case "N":
                    isAmp = IsNXAmplitude;
                    break;
            }
            return isAmp;
        }

        private string GetYPath()
        {
            return "Double";
        }

        /// <summary>
        /// Polar traces plot against "RawY", Bode traces against "Speed".
        /// </summary>
        private string GetXPath(PlotTypes type)
        {
            return type == PlotTypes.Polar ? "RawY" : "Speed";
        }

        private Guid GetConverterType(PlotTypes type)
        {
            return type == PlotTypes.Polar ? DataConverterReference.PolarType : DataConverterReference.BodeType;
        }

        /// <summary>
        /// Builds one point's records for every order token in n; returns null when no token
        /// produced anything, which BuildTrendContainer skips.
        /// </summary>
        private IList<Record> GetRecords(uint types, Location context, PlotTypes type, string name, Location point, string n)
        {
            var converterTypeId =  GetConverterType(type);
            var records = new List<Record>();
            // "1|direct|" splits into "1", "direct" and an empty last token, which the check below
            // ignores.
            var nArray = n.Split('|');
            foreach (var n1 in nArray)
            {
                if (!string.IsNullOrEmpty(n1))
                {
                    // A failing token is logged and skipped, so the other orders of the same point
                    // are still built.
                    try
                    {
                        records.Append(CreateOneTrace(type, types, point, context, n1, converterTypeId, name));
                    }
                    catch(Exception ex)
                    {

                        ex.Log("Yooo");
                    }
                }
            }
            if (records.Count == 0)
            {
                return null;
            }
            // The container is added last, after all traces and relationships of every token.
            var trendContainer = AddContainer(type, point, name, records, converterTypeId);
            records.Add(trendContainer);
            return records;
        }

        /// <summary>
        /// Builds the trace records for one point and one order token.
        /// </summary>
        private IList<Record> CreateOneTrace(PlotTypes type, uint types, Location point, Location context, string n, Guid converterTypeId, string name)
        {
            var isPhase = GetPhasePredicate(n);
            var isAmp = GetAmpPredicate(n);
            var yPath = GetYPath();
            var xPath = GetXPath(type);

            // A point's elements are the asset ids of Measurement locations whose ParentId equals
            // the point's asset id.
            Func<Guid, IList<Guid>> getElement = g => LocationStore.All<Location>(new Location()).Where(loc => loc.AssetType == NormevexAFElementType.Measurement && loc.ParentId == g).ToList().ConvertAll(loc => loc.AssetId);
            // Amplitude and phase relationships always come with speed and user-event
            // relationships for the same elements.
            Func<IList<Guid>, IList<Relationship>> getAmpPhase = a => GetAmpPhase(a, isAmp, isPhase).Append(GetSpeeds(a)).Append(GetUserEventRelationship(a));

            Func<IList<Guid>, IList<Relationship>> getRelationships;
            // Compensated plots add a second amplitude/phase pair on top of the normal one.
            if (types.HasFlag(PlotTypes.Compensated))
            {
                getRelationships = a => getAmpPhase(a).Append(GetAmpPhaseCompensated(a, isAmp, isPhase));
            }
            else
            {
                getRelationships = getAmpPhase;
            }

            // Matching is case-insensitive, so "direct" and "Direct" both select the direct
            // branch.
            var isDirect = n.ToLower().Contains("direct");

            // Direct traces use primary measurements and the direct-versus-speed converter; other
            // orders use the amplitude predicate and the polar or Bode converter.
            return (isDirect ? BuildTrendRecords(types, new List<Location> { point }, context, IsPrimary, name, "Direct", DataConverterReference.DirectVSpeedType, type, GetDirect, getElement, xPath, yPath) : BuildTrendRecords(types, new List<Location> { point }, context, isAmp, name, "TrendTrace", converterTypeId, type, isDirect ? (Func<IList<Guid>, IList<Relationship>>)GetDirect : getRelationships, getElement, xPath, yPath));
        }

        /// <summary>
        /// Wraps one point's traces into a container titled with the point name and scaled like its
        /// first relationship.
        /// </summary>
        private Container AddContainer(PlotTypes type, Location point, string name, List<Record> records, Guid converterTypeId)
        {
            var t = records.OfType<Trace>().ToList();
            // BuildTrendRecords only returns records that include relationships, so there is a
            // first relationship here.
            var scaleType = GetPreferredScaleType(records.OfType<Relationship>().First(), type);
            var scale = Normevex.Core.Domain.CMS.Scale.CreateFromScaleType(scaleType);
            var contextAsset = point;
            var aggContainer = new Container { Id = Guid.NewGuid(), Name = contextAsset.NameAndPath, Title = contextAsset.Name, Traces = new System.Collections.ObjectModel.ObservableCollection<Trace>(t), NameId = name, Type = type, Scale = scale, UnitId = scaleType.UnitId, ChildId = contextAsset.AssetId };
            foreach (var trace in t)
            {
                // A "Direct" trace keeps the direct-versus-speed converter even inside a Bode
                // container.
                trace.ConverterTypeId = trace.Name == "Direct" ? DataConverterReference.DirectVSpeedType : converterTypeId;
                trace.ContainerId = aggContainer.Id;
            }
            return aggContainer;
        }

        /// <summary>
        /// Creates traces for the given points and returns them with their distinct relationships,
        /// or an empty list when nothing usable was found.
        /// </summary>
        protected IList<Record> BuildTrendRecords(uint types, IEnumerable<Location> points, Location context, Predicate<Guid> where, string name, string traceName, Guid converterTypeId, PlotTypes containerType, Func<IList<Guid>, IList<Relationship>> getRelationships, Func<Guid, IList<Guid>> getElements, string xPath = "DateTime", string yPath = "Double")
        {
            IList<Record> records = new List<Record>();

            // This container id is only provisional; AddContainer later assigns the real
            // container's id to each trace.
            var containerId = Guid.NewGuid();
            var traces = CreateTraces(points, traceName, where, getRelationships, getElements, containerId, xPath, yPath).ToList();

            // Without traces there is nothing to scale or relate.
            if (!traces.Any())
            {
                return new List<Record>();
            }

            // Relationships shared by several traces are listed once.
            var relationships = traces.SelectMany(t => t.Relationships).Distinct().ToList();

            // Traces backed only by speed or user-event relationships are left out, since those
            // carry no measured values.
            if (relationships.Any(r => r.Name != "Speed" && r.Name != "UserEvent"))
            {
                var preferredScale = GetPreferredScaleType(relationships.First(), containerType);
                var scale = Normevex.Core.Domain.CMS.Scale.CreateFromScaleType(preferredScale);
                foreach (var t in traces)
                {
                    t.ConverterTypeId = converterTypeId;
                    t.Scale = scale;
                    t.UnitId = preferredScale.UnitId;
                }

                records = records.Append(traces).Append(relationships);
            }

            // Record sets without any speed relationship are discarded entirely.
            if (relationships.All(r => r.Name != "Speed"))
            {
                //Yes this actually happens
                return new List<Record>();
            }

            return records.ToList();
        }

        /// <summary>
        /// Makes one trace per main measurement of each point, each linked to every element with
        /// the same rounded N.
        /// </summary>
        private IEnumerable<Trace> CreateTraces(IEnumerable<Location> points, string nameId, Predicate<Guid> isMainMeasurement, Func<IList<Guid>, IList<Relationship>> getRelationships, Func<Guid, IList<Guid>> getElement, Guid containerId, string xPath = "DateTime", string yPath = "Double")
        {
            var traces = new List<Trace>();
            foreach (var p in points)
            {
                // Elements are fetched once per point and reused for both the main-measurement
                // test and the N matching.
                var machineElements = getElement(p.AssetId).ToList();
                var machineMainMeasurements = machineElements.Where(e => isMainMeasurement(e)).ToList();
                foreach (var mainMeasurement in machineMainMeasurements)
                {
                    if (machineElements.Count > 0 && mainMeasurement != Guid.Empty)
                    {
                        // With no "N" attribute, matchingN stays empty, so only elements whose N
                        // also formats as empty are selected.
                        string matchingN = string.Empty;
                        object nObject = AssetProvider.GetAttributeValue(mainMeasurement, "N", AssetProvider.GetServerTime());
                        if (nObject.IsNotNull())
                        {
                            // "#.##" rounds to two decimals and drops zeros: 2.0 gives "2", 2.504
                            // gives "2.5", and 0 gives an empty string.
                            matchingN = ((float)nObject).ToString("#.##");
                        }
                        
                        //Get elements for mainMeasurement
                        //Based on the n value of the main measurement,
                        //find the measurements with that n value from the eleements list.
                        var selectedElements = machineElements.Where(m =>{
                            var result = false;
                            // An element without "N" counts as 0, which formats as an empty string
                            // and so matches a main measurement that also has no N.
                            nObject = AssetProvider.GetAttributeValue(m, "N", AssetProvider.GetServerTime()) ?? 0.0f;
                            if (nObject.IsNotNull())
                            {
                                result = (matchingN == ((float)nObject).ToString("#.##"));
                            }
                            return result;
                        }
                        ).ToList();
                        // Relationships may hold only speed and user-event entries here;
                        // BuildTrendRecords filters such traces out later.
                        var traceRelationships = getRelationships(selectedElements);

                        // A trace is kept only if at least one relationship was found.
                        if (traceRelationships.Any())
                        {
                            // The scale is set later in BuildTrendRecords from the preferred scale
                            // type.
                            var scaleType = ScaleType.Empty;
                            var t = CreateTrace(mainMeasurement, containerId, p, nameId, traceRelationships, scaleType);
                            t.SupportsNoData = false;

                            t.XPath = xPath;
                            t.YPath = yPath;
                            if (nameId == "Direct")
                            {
                                t.TraceTitle = "Direct".TranslateGeneratedString();
                            }
                            else
                            {
                                // Order traces are titled by their N, e.g. "2X" or "2.5X".
                                t.TraceTitle = matchingN + "X";
                            }
                            // Gives the trace its own relationship list.
                            t.Relationships = new List<Relationship>(t.Relationships);
                            traces.Append(t);
                        }
                    }
                }
            }

            return traces;
        }

        /// <summary>
        /// Speed-reference relationships for the given elements, added to every amplitude, phase
        /// and direct relationship set.
        /// </summary>
        private static IEnumerable<Relationship> GetSpeeds(IEnumerable<Guid> a)
        {
            return GetSpeedReferenceRelationships(a, true, false, false, TimeSources.None);
        }

        /// <summary>
        /// Returns an amplitude and a phase relationship for the first matching element of each, or
        /// nothing unless both are found.
        /// </summary>
        IList<Relationship> GetAmpPhase(IList<Guid> a, Predicate<Guid> whereIsAmplitude, Predicate<Guid> whereIsPhase)
        {
            var ampMeasurement = a.FirstOrDefault(e => whereIsAmplitude(e));
            var phaseMeasurement = a.FirstOrDefault(e => whereIsPhase(e));
            // FirstOrDefault yields Guid.Empty when no element matches.
            if (ampMeasurement != Guid.Empty && phaseMeasurement != Guid.Empty)
            {
                var result = new List<Relationship>()
                {
                    new Relationship { Id = Guid.NewGuid(), ChildId = ampMeasurement, RelationshipType = RelationshipTypes.Many, Name = "AmpTrace", TypeId = DataReference.HasManyAmplitudes, Order = 0},
                    new Relationship{Id = Guid.NewGuid(), ChildId = phaseMeasurement, RelationshipType = RelationshipTypes.Many, Name = "Trace", TypeId = DataReference.HasManyPhase, Order = 0}
                };
                return result;
            }
            return new List<Relationship>();
        }

        /// <summary>
        /// Links the first primary element as a "Direct" amplitude plus speed and user-event
        /// relationships; without a primary element, returns nothing.
        /// </summary>
        IList<Relationship> GetDirect(IList<Guid> a)
        {
            if (a.Any(IsPrimary))
            {
                return new List<Relationship>
                {
                    new Relationship { Id = Guid.NewGuid(), ChildId = a.First(IsPrimary), RelationshipType = RelationshipTypes.Many, Name = "Direct", TypeId = DataReference.HasManyAmplitudes, Order = 0}
                }.Append(GetSpeeds(a)).Append(GetUserEventRelationship(a));
            }
            return new List<Relationship>();
        }

        /// <summary>
        /// Like GetAmpPhase but with the single-value amplitude and phase types, both named
        /// "Trace", at order 2.
        /// </summary>
        IList<Relationship> GetAmpPhaseCompensated(IList<Guid> a, Predicate<Guid> whereIsAmplitude, Predicate<Guid> whereIsPhase)
        {
            var ampMeasurement = a.FirstOrDefault(e => whereIsAmplitude(e));
            var phaseMeasurement = a.FirstOrDefault(e => whereIsPhase(e));
            if (ampMeasurement != Guid.Empty && phaseMeasurement != Guid.Empty)
            {
                var result = new List<Relationship>()
                {
                    new Relationship { Id = Guid.NewGuid(), ChildId = ampMeasurement, RelationshipType = RelationshipTypes.Many, Name = "Trace", TypeId = DataReference.HasAmplitude, Order = 2},
                    new Relationship{Id = Guid.NewGuid(), ChildId = phaseMeasurement, RelationshipType = RelationshipTypes.Many, Name = "Trace", TypeId = DataReference.HasPhase, Order = 2}
                };
                return result;
            }
            return new List<Relationship>();
        }

        /// <summary>
        /// True only when the "Is Primary" attribute exists and is true.
        /// </summary>
        bool IsPrimary(Guid elementId)
        {
            var attribute = AssetProvider.GetAttributeValue(elementId, "Is Primary", AssetProvider.GetServerTime());
            return attribute.IsNotNull() && (bool)attribute;
        }

        /// <summary>
        /// Matches the "Measurement Type" attribute against "nxamplitude", ignoring case.
        /// </summary>
        bool IsAnyNXAmplitude(Guid elementId)
        {
            var attribute = AssetProvider.GetAttributeValue(elementId, "Measurement Type", AssetProvider.GetServerTime());
            return attribute.IsNotNull() && ((string)attribute).Equals("nxamplitude", StringComparison.InvariantCultureIgnoreCase);
        }
        bool IsAnyNXPhase(Guid elementId)
        {
            var attribute = AssetProvider.GetAttributeValue(elementId, "Measurement Type", AssetProvider.GetServerTime());
            return attribute.IsNotNull() && ((string)attribute).Equals("nxphase", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// The "N" bucket covers every order except 0, 1 and 2, e.g. 3 or 0.5.
        /// </summary>
        bool IsNXAmplitude(Guid elementId)
        {
            var nx = GetNx(AssetProvider, elementId);
            return IsAnyNXAmplitude(elementId) && nx != 0 && nx != 1 && nx != 2;
        }

        bool IsNXPhase(Guid elementId)
        {
            var nx = GetNx(AssetProvider, elementId);
            return IsAnyNXPhase(elementId) && nx != 0 && nx != 1 && nx != 2;
        }

        /// <summary>
        /// Exact order matches for the 1X and 2X buckets.
        /// </summary>
        bool Is1XPhase(Guid elementId)
        {
            return IsAnyNXPhase(elementId) && GetNx(AssetProvider, elementId) == 1;
        }

        bool Is1XAmplitude(Guid elementId)
        {
            return IsAnyNXAmplitude(elementId) && GetNx(AssetProvider, elementId) == 1;
        }

        bool Is2XPhase(Guid elementId)
        {
            return IsAnyNXPhase(elementId) && GetNx(AssetProvider, elementId) == 2;
        }

        bool Is2XAmplitude(Guid elementId)
        {
            return IsAnyNXAmplitude(elementId) && GetNx(AssetProvider, elementId) == 2;
        }
    }
}
