/*
 * Builds and refreshes plot definitions for a plot factory. CreatePlots keeps only the plots whose
 * type fits RelevantFlags and refreshes the scale types of flagged (cloned) plots from the
 * preference store. Only when the requested flags overlap RelevantFlags does it ask the subclass's
 * RetrievePlots for fresh plots, then collapses their container and trace scales to one shared
 * instance per equivalent scale. The protected helpers give subclasses the parts: traces and their
 * relationships, speed and user-event relationships, overlay traces on reference data,
 * per-container trace colours, and scale-type and subunit choice from element preferences. Static
 * settings and the global preference read by SortRuleId are shared by every factory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Normevex.Client.CMS.DataConverters;
using Normevex.CoreDisplay.ViewModels;
using Normevex.CoreDisplay.DataConverters;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using Normevex.Core;
using Normevex.Core.DataTranslator;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Setpoint.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.CoreDisplay.Plots;


namespace Normevex.Client.CMS.PlotFactory
{
    public abstract partial class BaseFactory: IPlotFactory
    {
        protected readonly IStore LocationStore;

        #region Public List of TrendFilters 

        /// <summary>
        /// Static, so one array is shared by every factory instance and by any code that sets it.
        /// </summary>
        public static string[] TrendFilters
        {
            get;
            set;
        }

        /// <summary>
        /// Static like TrendFilters: one value for all factories.
        /// </summary>
        public static bool IgnorePreferenceSetting { get; set; }

        protected IActiveReferenceData References { get; }
        protected IStore PreferenceStore { get; }
        protected IProvider AssetProvider { get; }
        /// <summary>
        /// CreatePlots calls this only when the requested flags share a bit with RelevantFlags, and
        /// originalPlots then holds the relevant plots that are not flagged. The result is passed
        /// to ToList, so it must not be null.
        /// </summary>
        protected abstract IList<Plot> RetrievePlots(uint plotFlags, Location rootLocation, Location currentContext,
            FactoryLocations locations, IList<Plot> originalPlots);

        /// <summary>
        /// The plot flags that this factory is relevant to. Either all for each type, or limited to certain categories of plot flag.
        /// </summary>
        public uint RelevantFlags { get; set; }

        /// <summary>
        /// Clears the overlay and state-data bits, leaving the plot-type bits. Example:
        /// RelevantFlags = Spectrum | Overlay gives Spectrum, and flags made only of those three
        /// bits give 0.
        /// </summary>
        public PlotTypes GetRelevantPlotTypes()
        {
            var flags = (int)RelevantFlags;
            flags &= ~(int)PlotTypes.Overlay;
            flags &= ~(int)PlotTypes.StickyStateData;
            flags &= ~(int)PlotTypes.FixedStateData;
            return (PlotTypes)flags;
        }

        /// <summary>
        /// Reads the global preference on every access, so GetDescription follows a changed sort
        /// rule without a new factory.
        /// </summary>
        protected static int SortRuleId => GeneralPreference.GetGlobalPreference().SortRuleId;
        /// <summary>
        /// When false, GetDescription ignores the sort rule and returns the machine order.
        /// </summary>
        public virtual bool IsSortSupported => false;
        /// <summary>
        /// When false, CreateTrace does no machine lookup and MachineName stays empty.
        /// </summary>
        public virtual bool UseState => true;
        #endregion

        private readonly PropertyMap propertyMap = new PropertyMap(CultureInfo.CurrentCulture);

        /// <summary>
        /// The injected provider and preference store serve the helpers below, and References
        /// serves AddOverlayTrace.
        /// </summary>
        protected BaseFactory(IStore preferenceStore, IProvider provider, IStore locationStore, IActiveReferenceData references)
        {
            PreferenceStore = preferenceStore;
            AssetProvider = provider;
            LocationStore = locationStore;
            References = references;

            IDataConverterProvider provider1 =
                new DataConverterReference();
        }

        /// <summary>
        /// Reads the element's N attribute at DateTime.MaxValue. A missing value becomes 0, which
        /// the FilterNX branch of GetNxElementId counts as neither 1X nor 2X.
        /// </summary>
        public static float GetNx(IProvider assetProvider, in Guid<IAsset> elementId)
        {
            return (float)(assetProvider.GetAttributeValue(in elementId, "N", DateTime.MaxValue) ?? 0f);
        }
        public static Guid<IAsset> GetNxAmplitudeElementId(IProvider assetProvider, in Guid<IAsset> measurementId, NXFilters nxFilter)
        {
            return GetNxElementId(assetProvider, measurementId, "nXAmplitude", nxFilter);
        }
        public static Guid<IAsset> GetNxPhaseElementId(IProvider assetProvider, in Guid<IAsset> measurementId, NXFilters nxFilter)
        {
            return GetNxElementId(assetProvider, measurementId, "nXPhase", nxFilter);
        }

        public static int GetFillHeaderSubunit(ScaleType scaleType)
        {
            //select the preferred subunit handling based on unit set/unit for plot title and trace title
            var unitSetId = Guid<UnitSet>.FromRaw(scaleType.UnitSetId);
            var requireFiltered = UnitSet.IsAcceleration(in unitSetId) ||
                                  UnitSet.IsVelocity(in unitSetId);

            return requireFiltered ? 1 : 0; // 1 = Filtered, 0 = Overall or None
        }
        /// <summary>
        /// Finds a child measurement of the given Measurement Type whose N fits the filter, or
        /// Guid&lt;IAsset&gt;.Empty when none fits.
        /// </summary>
        private static Guid<IAsset> GetNxElementId(IProvider assetProvider, in Guid<IAsset> measurementId, string propertyType, NXFilters nxFilter)
        {
            // The server time is read once, so every measurement's type is compared at the same
            // instant.
            var time = assetProvider.GetServerTime();
            // Measurements without a Measurement Type coalesce to an empty string, so they never
            // match a non-empty propertyType. The comparison ignores case.
            var measIds = assetProvider.GetGuids(in measurementId, NormevexAFElementType.Measurement).Where(meas => (assetProvider.GetAttributeValue(in meas, "Measurement Type", time).Coalesce(a => a.ToString(), String.Empty)).Equals(propertyType, StringComparison.InvariantCultureIgnoreCase));
            // Filter1X and Filter2X match a measurement whose N value, formatted invariantly, equals the
            // filter's string form; FilterNX takes the first measurement whose N is neither 1 nor 2; any
            // other filter yields Guid<IAsset>.Empty.
            return nxFilter switch
            {
                NXFilters.Filter1X or NXFilters.Filter2X => measIds.FirstOrDefault(meas => GetNx(assetProvider, in meas).ToString(CultureInfo.InvariantCulture).Equals(nxFilter.ConvertToString(), StringComparison.InvariantCultureIgnoreCase)),
                NXFilters.FilterNX => measIds.FirstOrDefault(meas =>
                {
                    var nxVal = GetNx(assetProvider, in meas);
                    return nxVal != 1f && nxVal != 2f;
                }), _ => Guid<IAsset>.Empty
            };
        }
        /// <summary>
        /// A null origPlots is treated as empty. Flagged plots are refreshed and returned as they
        /// are, and only unflagged ones go to RetrievePlots. The result lists flagged plots first,
        /// then the new ones.
        /// </summary>
        public IList<Plot> CreatePlots(uint plotFlags, Location rootLocation, Location currentContext,
            FactoryLocations locations, IList<Plot> origPlots)
        {
            origPlots ??= new List<Plot>();
            // Null entries and plots whose type is not in RelevantFlags are dropped here and are
            // absent from the result.
            var filteredPlots = origPlots.Where(p => p != null && RelevantFlags.HasFlag(p.Type)).ToList();
            var flaggedPlots = filteredPlots.Where(p => p.IsFlagged).ToList();
            // Flagged plots get their scale types refreshed even when the early return below skips
            // everything else. Example: plotFlags 0b0100 and RelevantFlags 0b0011 share no bit, so
            // only these flagged plots come back.
            UpdateClonedPlots(flaggedPlots);
            // make sure the factory is relevant before doing extra work in case the overlaid plots change for example
            if (!((plotFlags & RelevantFlags) > 0)) return flaggedPlots;
            // Get the non-cloned plots (not to be cached)
            var unflaggedPlots = filteredPlots.Where(p => !p.IsFlagged).ToList();
            var newPlots = RetrievePlots(plotFlags, rootLocation, currentContext, locations, unflaggedPlots).ToList();
            foreach (var plot in newPlots)
            {   // Create a unique list of scales for all plots
                //   (Combine scales in plot.PlotComponents and traces and containers)
                var containers = plot.ContainerPlotComponents.Concat(plot.Containers).Distinct().ToList();
                var traces = containers.SelectMany(c => c.Traces).Distinct().ToList();
                var cscales = containers.Select(c => c.Scale).Where(s => s != null).ToList();
                var tscales = traces.Select(t => t.Scale).Where(s => s != null).ToList();
                // Scales are keyed by TypeId. When several carry the same TypeId, the first one
                // met becomes the shared instance, and container scales are met before trace
                // scales.
                var uniqueScales = cscales.Concat(tscales).DistinctBy(s => s.TypeId).ToList();
                foreach (var container in containers)
                {
                    // SingleOrDefault throws InvalidOperationException if more than one unique
                    // scale is equivalent to this one, so equivalent scales are expected to share
                    // a TypeId. A container whose scale matches nothing keeps its own.
                    var replacement = uniqueScales.SingleOrDefault(s => s.IsEquivalent(container.Scale));
                    if (replacement != null && replacement != container.Scale)
                    {
                        container.Scale = replacement;
                    }
                }
                // Traces get the same replacement as containers, so equivalent container and trace
                // scales end up as one Scale object.
                foreach (var trace in traces)
                {
                    var replacement = uniqueScales.SingleOrDefault(s => s.IsEquivalent(trace.Scale));
                    if (replacement != null && replacement != trace.Scale)
                    {
                        trace.Scale = replacement;
                    }
                }
                // add the container and trace scales to plot.PlotComponents unless they are already there
                var pscales = plot.PlotComponents.OfType<Scale>().ToList();
                plot.PlotComponents.Append(cscales.Append(tscales).Except(pscales).ToList());
            }

            return flaggedPlots.Concat(newPlots).ToList();
        }


        /// <summary>
        /// Re-reads each container scale type, trace scale type and trace X scale type from the
        /// preference store, so flagged plots take its current unit set and unit. A lookup that
        /// returns null leaves that scale type and unit id unchanged.
        /// </summary>
        protected virtual void UpdateClonedPlots(List<Plot> clonedPlots)
        {
            foreach (var plot in clonedPlots)
            {
                foreach (var container in plot.Containers)
                {
                    //update unitSetId/UnitId in containers
                    var containerScaleType = PreferenceStore.Single(container.ScaleType);
                    if (containerScaleType != null)
                    {
                        container.ScaleType.Update(containerScaleType);
                        container.UnitId = containerScaleType.UnitId;
                    }

                    //update unitSetId/UnitId in traces
                    foreach (var trace in container.Traces)
                    {
                        var traceScaleType = PreferenceStore.Single(trace.ScaleType);
                        if (traceScaleType != null)
                        {
                            trace.ScaleType.Update(traceScaleType);
                            trace.UnitId = traceScaleType.UnitId;
                        }

                        var xscaleType = PreferenceStore.Single(trace.XScaleType);
                        if (xscaleType != null)
                        {
                            trace.XScaleType.Update(xscaleType);
                            trace.XScaleUnitId = xscaleType.UnitId;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds a copy of original, drawn on reference data, to both container and plot. Nothing is
        /// added when container is null or no reference data is found.
        /// </summary>
        protected void AddOverlayTrace(Plot plot, Container container, Trace original, string overlayTraceName)
        {
            if (container is null)
            {
                return;
            }

            //Get the reference data object that has the same assetId as the current one;
            //assume the reference data if none are available
            var overlayReference = References.Get(TimeSources.ReferenceData);
            // A reference-data entry whose AssetId equals the parent of the original trace's point
            // element replaces the default. Without a match, the value from References.Get stays.
            if (References is IReferenceDataProvider refData)
            {
                var assetId = AssetProvider.GetElement(original.PointId).ParentId;
                var refMatch = refData.GetReferenceData().FirstOrDefault(x => x.AssetId == assetId);
                overlayReference = refMatch ?? overlayReference;
            }

            if (overlayReference is null)
            {
                return;
            }

            // The clone gets LineColor 0, which AssignTraceColors treats as unset and fills from
            // the palette. Its title carries the reference name, e.g. "Bearing 1" becomes "Bearing
            // 1 (Baseline)".
            var nt = original.Clone();
            nt.TraceTitle += " (" + overlayReference.Name + ")";
            nt.LineColor = 0L;
            nt.NameId = overlayTraceName;

            var relationships = original.Relationships.Clone().ToList();

            // Relationships still at order 0 are moved to the reference data source so the overlay
            // reads the same data on that time base; relationships with another order keep it.
            relationships.Where(clone => clone.Order == 0).Each(rel => rel.Order = (int)TimeSources.ReferenceData);
            nt.Relationships = relationships;

            Record.ReassignIds(new List<Record>().Append(nt).Append(relationships), false);

            container.Traces.Append(nt);
            plot.PlotComponents.Add(nt);
            plot.PlotComponents.Append(relationships);
        }

        protected static Plot GetPlot(IList<Plot> originalPlots, PlotTypes type, in Guid<IAsset> assetId, string description = "")
        {
            // An in parameter cannot be captured by a lambda, so the id is copied to a local
            // first.
            var localAssetId = assetId;
            var plot = originalPlots.FirstOrDefault(p =>
                p.Type == type && p.AssetId == localAssetId && p.Description == description);
            // Returns a Clone of the first match, or null when no plot matches type, asset and
            // description. The default description "" matches only plots whose description is
            // empty.
            plot = plot?.Clone();
            return plot;
        }

        /// <summary>
        /// Calls create once and drops null plots. Each new plot is merged with every old plot of
        /// the same Id, then its traces get colours. Old plots whose Id matches no new plot are not
        /// carried over, since Join is an inner join.
        /// </summary>
        protected IList<Plot> GetOrCreateOrUpdate(uint type, Func<uint, IList<Plot>> create, IList<Plot> oldPlots)
        {
            IList<Plot> newPlots = new List<Plot>();
            var plots = create(type).Where(p => p != null).ToList();
            foreach (var (nPlot, oPlot) in plots.Join(oldPlots, plot => plot.Id, plot => plot.Id,
                (plot, plot1) => Tuple.Create(plot, plot1)))
            {
                nPlot.Merge(oPlot);
            }

            foreach (var plot in plots)
            {
                AssignTraceColors(plot);
            }

            newPlots.Append(plots);
            return newPlots;
        }

        /// <summary>
        /// Colours are chosen per container, each with a fresh Palette and used-colour list, so two
        /// containers can repeat colours. Containers go in Title order; inside each, primary traces
        /// come first, then SortKey order. State-bar and pole traces are neither coloured nor
        /// counted.
        /// </summary>
        protected virtual void AssignTraceColors(Plot plot)
        {
            var foundSpeedColor = false;
            foreach (var container in plot.ContainerPlotComponents
                         .OrderBy(x => x.Title))
            {
                var assignedColors = new List<long>();
                var palette = new Palette();

                //Set trace colors:
                var traces = plot.Traces
                    .Where(t => t.ContainerId == container.Id)
                    .OrderByDescending(t => t.IsPrimary)
                    .ThenBy(t => t.SortKey)
                    .Where(t => t.DisplayName != @"StatesBarTrace"
                                && t.TraceTitle != @"UserDefinedPolesTrace"
                                && t.TraceTitle != @"AutomatedPolesTrace")
                    .ToList();

                // The colours traces already carry, including 0 for unset ones, seed
                // assignedColors before any new colour is drawn.
                var usedColors = traces.Select(t => t.LineColor)
                    .Where(brush => !assignedColors.Contains(brush));
                assignedColors.AddRange(usedColors);

                foreach (var trace in traces)
                {
                    // Only traces with LineColor 0 get a colour; preset colours are kept.
                    if (trace.LineColor == 0L)
                    {
                        // foundSpeedColor spans all containers, so only the first RPM trace of the
                        // whole plot can get the speed colour. Example: uncoloured RPM traces in
                        // containers "A" and "B": the one in "A" gets GetSpeedColor, the one in
                        // "B" a palette colour.
                        if (trace.UnitId == Unit.RPMId && !foundSpeedColor)
                        {
                            trace.LineColor = palette.GetSpeedColor();
                            Log.AtDebug("assigning first speed color: " + trace.LineColor);
                        }
                        else
                        {
                            if (trace.UnitId == Unit.RPMId)
                            {
                                Log.AtDebug("Assigning second speed trace color");
                            }

                            var lineColor = palette.GetNextUnusedColor(assignedColors);
                            trace.LineColor = lineColor;
                            assignedColors.Add(lineColor);
                        }
                    }

                    // Set for any RPM trace, even one that already had a colour, so a preset RPM
                    // colour also keeps later RPM traces from the speed colour.
                    if (trace.UnitId == Unit.RPMId)
                    {
                        foundSpeedColor = true;
                    }
                }
            }
        }

        private static bool ShouldCreateStateBasedRelationships()
        {
            return GeneralPreference.GetGlobalPreference().ShowDataAnnotations;
        }

        /// <summary>
        /// Returns one UserEvent relationship with Order 0 when alwaysAddRelationship is true or
        /// the global ShowDataAnnotations preference is on, otherwise an empty list. ParentId is
        /// not set here; both CreateTrace overloads set it on the relationships they get.
        /// </summary>
        protected IEnumerable<Relationship> GetUserEventRelationship(in Guid<IAsset> assetId, bool alwaysAddRelationship = false)
        {
            IList<Relationship> relationships = new List<Relationship>();
            if (alwaysAddRelationship || ShouldCreateStateBasedRelationships())
            {
                relationships.Add(new Relationship
                {
                    Id = Guid.NewGuid(),
                    ChildId = assetId,
                    RelationshipType = RelationshipTypes.UserDefinedData,
                    Name = "UserEvent",
                    TypeId = DataReference.HasManyStates,
                    Order = 0
                });
            }
            return relationships;
        }

        /// <summary>
        /// Each relationship's ParentId is set to the new trace id before the trace is built, and
        /// the trace keeps a new list of those same objects. PointId is source.AssetId here, while
        /// the public overload uses sourceDataId.
        /// </summary>
        protected Trace CreateTrace(in Guid<IAsset> sourceDataId, Guid containerId, Location source, string nameId, IList<Relationship> relationships, ScaleType scaleType, SubUnits traceSubunit, Location machine = null)
        {
            var traceId = Guid.NewGuid();
            relationships.Each(r => r.ParentId = traceId);
            var machineName = string.Empty;

            if (UseState)
            {
                // A machine passed in is used as given; otherwise it is looked up from
                // sourceDataId. When no machine is found, MachineName is empty.
                machine ??= AssetProvider.FindMachine(in sourceDataId);
                machineName = machine?.Name ?? string.Empty;
            }
            var scale = Scale.CreateFromScaleType(scaleType);
            var newTrace = new Trace
            {
                Id = traceId,
                ContainerId = containerId,
                AssetPath = source.NameAndPath,
                Description = GetDescription(source.AssetId),
                XPath = "DateTime",
                Relationships = relationships.ToList(),
                PointId = source.AssetId,
                NameId = nameId,
                Active = true,
                Scale = scale,
                UnitId = scaleType.UnitId,
                SubUnitId = (int)traceSubunit,
                DataSourceId = sourceDataId,
                YPath = "Double",
                SupportsNoData = true,
                IsReversed = false,
                MachineName = machineName
            };
            return newTrace;
        }

        /// <summary>
        /// Unlike the protected overload, the trace keeps the caller's relationships list itself
        /// and takes its unit from scale.ScaleType. Its subunit is derived from the element.
        /// </summary>
        public Trace CreateTrace(in Guid<IAsset> sourceDataId, Guid containerId, Location source, Palette palette, string nameId, List<Relationship> relationships, Scale scale, bool usePreferenceSubunit = false)
        {
            var traceId = Guid.NewGuid();
            relationships.ForEach(r => r.ParentId = traceId);
            // The first relationship's ChildSource is the attribute whose preferred scale types
            // GetElementSubUnit consults. With no relationships it is the empty string.
            var af = relationships.Any() ? relationships.First().ChildSource : String.Empty;
            var machine = UseState ? AssetProvider.FindMachine(in sourceDataId) : null;

            var trace = new Trace
            {
                Id = traceId,
                ContainerId = containerId,
                TraceTitle = source.Name,
                Description = GetDescription(source.AssetId),
                AssetPath = source.NameAndPath,
                XPath = "DateTime",
                PointId = sourceDataId,
                NameId = nameId,
                Relationships = relationships,
                Active = true,
                Scale = scale,
                UnitId = scale.ScaleType.UnitId,
                Unit = scale.ScaleType.Unit,
                SubUnitId = (int)GetElementSubUnit(sourceDataId, af, usePreferenceSubunit),

                YPath = "Double",
                SupportsNoData = true,
                IsReversed = false,
                MachineName = machine?.Name ?? string.Empty,
            };
            // Without a palette, no colour is set here.
            if (palette != null)
            {
                trace.LineColor = palette.Get();
            }
            return trace;
        }

        /// <summary>
        /// The element's stored subunit; when it has none, or preferences are asked for, the
        /// first preferred scale type of the attribute decides (None if there is none).
        /// </summary>
        protected SubUnits GetElementSubUnit(in Guid<IAsset> guid, string attribute, bool usePreferred = false)
        {
            // Unknown stands when reading the element fails.
            var result = SubUnits.Unknown;
            // Example: a Subunit value of 2 with usePreferred false gives (SubUnits)2. With
            // usePreferred true, the stored value is replaced by None or by the first preferred
            // scale type's SpectrumSubUnit. If a call throws, the exception is logged and the last
            // value assigned is returned: Unknown, or None once the preference branch has started.
            try
            {
                var subunit = AssetProvider.GetAttributeValue(in guid, "Subunit", AssetProvider.GetServerTime());
                if (subunit != null)
                {
                    result = (SubUnits)subunit;
                }

                if (usePreferred || subunit == null)
                {
                    result = SubUnits.None;
                    // The as cast yields null when GetPreferred returns anything other than a
                    // ScaleType sequence, and the result then stays None.
                    var prefs = AssetProvider.GetPreferred(in guid, attribute, PreferenceType.ScaleType) as IEnumerable<ScaleType>;
                    var pref = prefs?.FirstOrDefault();
                    if (pref != null)
                    {
                        result = pref.SpectrumSubUnit;
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to get subunit");
            }

            return result;
        }

        /// <summary>
        /// Picks among the attribute's preferred scale types, with nulls removed. For Spectrum it
        /// takes the first, or null if there are none. Otherwise it takes the one whose PlotTypes
        /// equals pt, then one with PlotTypes None, then a hidden None copy of the first one's unit
        /// and unit set with a new Id. With an empty list it returns ScaleType.Empty.
        /// </summary>
        private static ScaleType SelectScaleTypeOf(IProvider provider, in Guid<IAsset> id, string attribute, PlotTypes pt)
        {
            var scaleTypes = (provider.GetPreferred(in id, attribute, PreferenceType.ScaleType) as IEnumerable<ScaleType>)?.Where(x => x != null).ToList().ToList() ??
                             new List<ScaleType>();
            if (pt == PlotTypes.Spectrum)
            {
                return scaleTypes.FirstOrDefault();
            }

            var matched = scaleTypes.Where(x => x.PlotTypes == pt).ToList();
            // Several matches only log a warning; the first match is used.
            if (matched.Count > 1)
            {
                Log.AtWarning(String.Format("Found {0} matching scale types for {1}", matched.Count, pt));
            }
            var st = matched.FirstOrDefault();

            if (st != null)
            {
                return st;
            }

            var none = scaleTypes.FirstOrDefault(x => x.PlotTypes == PlotTypes.None);
            if (none != null)
            {
                return none;
            }

            var first = scaleTypes.FirstOrDefault();

            if (first != null)
            {
                var noneType = new ScaleType
                {
                    Id = Guid.NewGuid(),
                    UnitId = first.UnitId,
                    Unit = first.Unit,
                    UnitSetId = first.UnitSetId,
                    UnitSet = first.UnitSet,
                    PlotTypes = PlotTypes.None,
                    Name = first.Name,
                    IsHidden = true // having this flag means that it's a replacement of none
                };
                return noneType;
            }

            return ScaleType.Empty;
        }

        protected ScaleType GetPreferredScaleType(Relationship relationship, PlotTypes pt)
        {
            var st = SelectScaleTypeOf(AssetProvider, Guid<IAsset>.FromRaw(relationship.ChildId), relationship.ChildSource, pt);
            // The Spectrum branch of SelectScaleTypeOf returns null when the attribute has no
            // preferred scale types. That case becomes a unitless scale type with an empty Id that
            // uses the None subunit.
            if (st is null)
            {
                st = new ScaleType { Id = Guid.Empty, Unit = new Unit { Id = Unit.UnitlessId }, UnitId = Unit.UnitlessId, UseNoneSubUnit = true };
            }
            return st;
        }

        /// <summary>
        /// One static list, shared by all factories, holding three measurement type ids.
        /// </summary>
        protected static readonly IList<Guid> MeasTypesExcludedFromPhaseGroup = new List<Guid> { MeasurementType.RodReversalDegreesTypeId, MeasurementType.RodPositionPhaseTypeId, MeasurementType.CrankAngleTypeId };


        /// <summary>
        /// True when any Wave child of the location has an "Is Synchronous" value that converts to
        /// true. Convert.ToBoolean returns false for null, so waveforms without the attribute count
        /// as not synchronous. Server time is read again for each waveform.
        /// </summary>
        protected bool HasSyncWaveform(Location location)
        {
            var waveforms = AssetProvider.GetGuids(location.AssetId, NormevexAFElementType.Wave);
            return waveforms.Any(wf =>
                Convert.ToBoolean(AssetProvider.GetAttributeValue(in wf, "Is Synchronous", AssetProvider.GetServerTime())));
        }

        /// <summary>
        /// With sorting supported, SortRuleId picks the form. 1 gives the element's name, or empty
        /// when the element is missing; 2 gives a shortened machine order; any other value gives
        /// the full machine order.
        /// </summary>
        protected string GetDescription(in Guid<IAsset> guid)
        {
            if (!IsSortSupported)
            {
                return AssetProvider.GetMachineOrder(in guid);
            }
            var element = AssetProvider.GetElement(in guid);
            var name = element?.Name ?? string.Empty;
            switch (SortRuleId)
            {
                case 1:
                    {
                        return name;
                    }
                case 2:
                    {
                        // Keeps segments 0, 4 and 5 of the dotted machine order: "a.b.c.d.e.f"
                        // gives "a.e.f", while a five-segment "a.b.c.d.e" gives an empty string.
                        var path = AssetProvider.GetMachineOrder(in guid).Split('.');
                        return path != null && path.Length > 5 ? string.Join(".", path[0], path[4], path[5]) : string.Empty;
                    }
                default:
                    {
                        return AssetProvider.GetMachineOrder(in guid);
                    }
            }
        }

        /// <summary>
        /// Builds at most one speed relationship for measId, with isDynamic set. It is then typed
        /// Speed, parented to trace and given Order from source. The trace receives a new
        /// relationship list with these appended, and the same objects are returned.
        /// </summary>
        protected static IEnumerable<Record> AddSpeedReferenceForDynamicPlots(in Guid<IAsset> measId, Trace trace,
            bool isFiltered = false,
            bool hasMany = false, TimeSources source = default)
        {
            var speedReferenceRelations = GetSpeedReferenceRelationships(new List<Guid<IAsset>> { measId }, hasMany,
                    isFiltered, true)
                .ToList();

            speedReferenceRelations.Each(s =>
            {
                s.RelationshipType = RelationshipTypes.Speed;
                s.ParentId = trace.Id;
                s.Order = (int)source;
            });

            trace.Relationships =
                new List<Relationship>(trace.Relationships).Append(speedReferenceRelations).ToList();

            return speedReferenceRelations;
        }

        /// <summary>
        /// Returns relationships which map sensors to speed devices.  
        /// In general,  sensors are associated with speed trace (i.e. relationship child id is NOT the guid of the trace)
        /// However if this xPath is filtered, then the speed must be filtered as well.
        /// Speed is typically linked to the related probe start's speed since live values are always up to date.
        /// But if provided, a non-live source could also have been used. (i.e. sensor vs dynamic 60)
        /// </summary>
        /// <param name="source">Where the speed originated from</param>
        public static IList<Relationship> GetSpeedReferenceRelationships(IEnumerable<Guid<IAsset>> guids, bool hasMany = false,
            bool isFiltered = false, bool isDynamic = false, TimeSources source = default)
        {
            // guids are tried in order, and the loop stops at the first with a non-empty Speed
            // Reference ID, so the list has zero or one entry. The id is read at DateTime.MaxValue
            // through the static Container.Provider.
            IList<Relationship> relationships = new List<Relationship>();
            foreach (var guid in guids)
            {
                var s = guid;
                var speedId = Container.Provider.GetAttributeValue(in s, "Speed Reference ID", DateTime.MaxValue);
                if (speedId != null && !speedId.Equals(Guid.Empty))
                {
                    // TypeId rules: hasMany with isDynamic gives HasAssociatedSpeed, and hasMany
                    // alone gives HasManySpeeds. Otherwise isFiltered gives HasFilteredSpeed, and
                    // neither gives HasSpeed. isDynamic is ignored when hasMany is false.
                    relationships.Add(new Relationship
                    {
                        Id = Guid.NewGuid(),
                        ChildId = (Guid)speedId,
                        RelationshipType = RelationshipTypes.Speed,
                        Order = (int)source,
                        TypeId = hasMany
                        ? isDynamic
                            ? DataReference.HasAssociatedSpeed
                            : DataReference.HasManySpeeds
                        : isFiltered ? DataReference.HasFilteredSpeed : DataReference.HasSpeed,
                        Name = "Speed"
                    });
                    break;
                }
            }

            return relationships;
        }

        /// <summary>
        /// Uses the first relationship not named "Speed", or with noSpeed false the first one named
        /// "Speed". With none, it returns a placeholder N/A scale type tied to the preference
        /// store. Candidates are the preference-store scale types whose unit is in the same class
        /// as that relationship's element attribute.
        /// </summary>
        protected ScaleType GetScaleType(IEnumerable<Relationship> relationships, PlotTypes plotType, bool noSpeed = true, bool noSubunits = false)
        {
            var relLookup = relationships.FirstOrDefault(rel => noSpeed == (rel.Name != "Speed"));
            if (relLookup is null)
            {
                return new ScaleType
                {
                    UseActiveRecord = true,
                    Store = PreferenceStore,
                    Unit = new Unit { Name = "N/A", Description = Strings.UnitnotconfiguredinAF }
                };
            }
            var scaleTypes = PreferenceStore.All(new ScaleType()).Where(s => s.Unit != null && AssetProvider.ElementAndUnitInSameClass(s.Unit.Name,
                s.Unit.Description, Guid<IAsset>.FromRaw(relLookup.ChildId), relLookup.ChildSource));
            ScaleType scaleType = null;
            var scaleTypesList = scaleTypes as IList<ScaleType> ?? scaleTypes.ToList();
            // With several candidates, a None subunit (or noSubunits) picks a UseNoneSubUnit
            // candidate for plotType; otherwise the first plotType candidate without
            // UseNoneSubUnit wins. Example: A (UseNoneSubUnit, Trend) and B (Trend): a None
            // subunit picks A, any other value picks B. A missing Subunit attribute also picks B.
            if (scaleTypesList.Count > 1)
            {
                //fill case: need to distinguish the subunit. 
                var subunit = AssetProvider.GetAttributeValue(Guid<IAsset>.FromRaw(relLookup.ChildId), "Subunit",
                    AssetProvider.GetServerTime());
                if (noSubunits)
                {
                    subunit = (int)SubUnits.None;
                }
                foreach (var type in scaleTypesList)
                {
                    if (type.UseNoneSubUnit && subunit != null && type.PlotTypes == plotType && ((int)subunit) == (int)SubUnits.None)
                    {
                        scaleType = type;
                        break;
                    }
                }

                scaleType ??= scaleTypesList.FirstOrDefault(s => s.PlotTypes == plotType && !s.UseNoneSubUnit);
            }
            else if (scaleTypesList.Count == 1)
            {
                // A single candidate is taken whatever its PlotTypes.
                scaleType = scaleTypesList.Single();
            }

            //If we don't have a scaletype for this type of plot of this measurement, select the most likely candidate (plot type == none typically).
            var fallback = SelectScaleTypeOf(AssetProvider, Guid<IAsset>.FromRaw(relLookup.ChildId),
                relLookup.ChildSource, plotType);
            // The fallback is computed on every path, even when a candidate was found, and is used
            // only when none was.
            return scaleType ?? fallback;
        }

        protected bool IsOverlayOn
        {
            get
            {
                // Read from the preference store on every access. It is false when no control
                // preference named "Overlaid" exists.
                var pref = PreferenceStore.All(new ControlPreference()).FirstOrDefault(cp => cp.Name == "Overlaid");
                return pref != null && pref.IsSelected;
            }
        }

        /// <summary>
        /// Null when the asset has no non-empty Speed Reference ID. Unlike
        /// GetSpeedReferenceRelationships, this reads the value at server time through the instance
        /// AssetProvider.
        /// </summary>
        protected Location GetAssociatedSpeedMeasurement(in Guid<IAsset> assetId)
        {
            Location measurement = null;
            var speedVal = AssetProvider.GetAttributeValue(in assetId, "Speed Reference ID", AssetProvider.GetServerTime());
            if (speedVal != null && !speedVal.Equals(Guid.Empty))
            {
                measurement = AssetProvider.GetElement(Guid<IAsset>.FromRaw((Guid)speedVal));
            }

            return measurement;
        }
    }
}
