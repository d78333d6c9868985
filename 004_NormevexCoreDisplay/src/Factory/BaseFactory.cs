using Normevex.Core.Model;

namespace Normevex.CoreDisplay.Factory
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Normevex.Core;
    using Normevex.Core.Domain;
    using Normevex.Core.Domain.CMS;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.CoreDisplay.Interfaces;
    using Normevex.CoreDisplay.Model;
    using Normevex.CoreDisplay.Plots;
    using Normevex.CoreDisplay.ViewModels;

    /// <summary>
    /// The base factory.
    /// </summary>
    public abstract class BaseFactory : IPlotFactory
    {
        #region Static Fields

        /// <summary>
        /// The MeasurementTypes that should be filtered out in order to avoid
        ///   creating a PhaseGroup relationship for a Trace.
        /// </summary>
        protected static IList<Guid> MeasTypesExcludedFromPhaseGroup =
            new List<Guid>
                {
                    Normevex.Core.Domain.MeasurementType.RodReversalDegreesTypeId, 
                    Normevex.Core.Domain.MeasurementType.RodPositionPhaseTypeId,
                    Normevex.Core.Domain.MeasurementType.CrankAngleTypeId,
                };
        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the trend filters.
        /// </summary>
        public static string[] TrendFilters { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether ignore preference setting.
        /// </summary>
        public static bool IgnorePreferenceSetting { get; set; }

        /// <summary>
        /// Gets or sets the time source.
        /// </summary>
        public TimeSources TimeSource { get; set; }


        protected IActiveReferenceData References { get; private set; }

        /// <summary>
        /// Local Store which the Factory uses to gather information about user preferences.
        ///   These preferences include at least ScaleTypes and ControlPreferences.
        ///   The PreferenceStore is must be in a state where Query\Find operations
        ///   are possible, not strictly necessary for Reading or Writing Data
        /// </summary>
        protected IStore PreferenceStore { get; private set; }

        /// <summary>
        /// Local Source which the Factory uses in order to gain ability to explore the
        ///   underlying system model.  The AssetProvider is required for Exploration\Query
        ///   operations and not strictly necessary for Data operations
        /// </summary>
        protected IProvider AssetProvider { get; private set; }

        /// <summary>
        /// Gets or sets the flags this instance of the factory is interested in.
        /// </summary>
        /// <value>
        /// The relevant flags.
        /// </value>
        public uint RelevantFlags { get; set; }

        #endregion
        #region Public Methods and Operators

        /// <summary>
        /// Gets the relevant plot types based to the RelevantFlags.
        /// </summary>
        /// <returns>
        /// The <see cref="PlotTypes"/>.
        /// </returns>
        public PlotTypes GetRelevantPlotTypes()
        {
            // Clears the time-correlation, table and frequency-response-table bits from
            // RelevantFlags, so these plot types are never reported even when the factory handles
            // them. For example, flags holding a table bit and one other plot bit give back only
            // the other bit.
            return (PlotTypes)((int)this.RelevantFlags & ~((int)PlotTypes.PlotTimeCorrelation)
                                                     & ~((int)PlotTypes.PlotTable)
                                                     & ~((int)PlotTypes.PlotFrequencyResponseTable));

        }


        #endregion


        /// <summary>
        /// Initializes a new instance of the <see cref="BaseFactory"/> class. 
        /// </summary>
        /// <param name="preferenceStore">
        /// The preferenceStore.
        /// </param>
        /// <param name="provider">
        /// The provider.
        /// </param>
        /// <param name="locationStore">
        /// The location store.
        /// </param>
        /// <param name="references">
        /// The references.
        /// </param>
        protected BaseFactory(IStore preferenceStore, IProvider provider, IStore locationStore, IActiveReferenceData references)
        {
            PreferenceStore = preferenceStore;
            AssetProvider = provider;
            LocationStore = locationStore;
            References = references;

            #pragma warning disable 219, 618
            DataConverterReference dcr = new DataConverterReference();
            #pragma warning restore 219, 618
        }

        protected IStore LocationStore;

        /// <summary>
        /// Pulls the Nx (shaft order) from the given elements RequiredAttributeData.
        /// N can be found under the single attribute RequiredAttributeData.
        /// </summary>
        /// <param name="assetProvider">
        /// The asset provider.
        /// </param>
        /// <param name="elementId">
        /// The element Id.
        /// </param>
        /// <returns>
        /// The <see cref="float"/>.
        /// </returns>
        public static float GetNx(IProvider assetProvider, Guid elementId)
        {
            const string Order = "N";

            // DateTime.MaxValue asks for the latest value of "N". A missing attribute gives 0. The
            // unboxing cast needs the value boxed as float; another boxed numeric type is not
            // converted and throws.
            return (float)(assetProvider.GetAttributeValue(elementId, Order, DateTime.MaxValue) ?? 0f);
        }

        /// <summary>
        /// Picks a scale type in a fixed order: for object-component plots, the first valid one;
        /// otherwise an exact plot-type match, then an UnAssigned one, then a hidden copy of the
        /// first. ScaleType.Empty is returned when nothing is configured.
        /// </summary>
        private static ScaleType SelectScaleTypeOf(IProvider provider, Guid id, string attribute, PlotTypes pt)
        {
            // This is a direct cast, so a preference result of another non-null type throws here
            // rather than falling back.
            IList<ScaleType> scaleTypes = (IList<ScaleType>)provider.GetPreferred(id, attribute, PreferenceType.ScaleType);

            var validScales = scaleTypes.IsNotNull() ? scaleTypes.Where(x => x != null).ToList() : new List<ScaleType>();

            // Object-component plots take the first preferred scale whatever plot type it carries.
            if (pt == PlotTypes.PlotObjectComponent)
            {
                return validScales.FirstOrDefault();
            }
            var scaleMatches = validScales.Where(x => x.PlotTypes == pt).ToList();

            // Duplicate matches are only logged; the first one in preference order still wins.
            if (scaleMatches.Count > 1)
            {
                Log.AtWarning(string.Format("Found {0} matching scale types for {1}", scaleMatches.Count, pt));
            }

            var scaleType = scaleMatches.FirstOrDefault();

            if (scaleType != null)
            {
                return scaleType;
            }

            var unassignedScale = validScales.FirstOrDefault(x => x.PlotTypes == PlotTypes.UnAssigned);

            if (unassignedScale != null)
            {
                return unassignedScale;
            }

            // No match by plot type remains here, so a hidden UnAssigned copy with a fresh Id
            // borrows the first scale's unit and unit set. The stored scale type itself is left
            // unchanged.
            var scaleMatch = validScales.FirstOrDefault();

            if (scaleMatch != null)
            {
                ScaleType phantomScale = new ScaleType
                {
                        Id = Guid.NewGuid(),
                        UnitId = scaleMatch.UnitId,
                        Unit = scaleMatch.Unit,
                        UnitSetId = scaleMatch.UnitSetId,
                        UnitSet = scaleMatch.UnitSet,
                        PlotTypes = PlotTypes.UnAssigned,
                        Name = scaleMatch.Name,
                        IsHidden = true
                };

                return phantomScale;
            }

            return ScaleType.Empty;
        }

        #region Methods

        /// <summary>
        /// This method is used to create new Plots, this is the main work horse of the 
        ///   factories and the primary reason why there are more than one in the system.
        ///   The calling application of the factory will need to use the extension
        ///   IList&lt;Plot>.Merge, or use the ActivePlot property of PlotRecord to update
        ///   the active instance with the new Plots created during this execution.
        /// </summary>
        /// <param name="plotFlags">
        /// This is the flag that identifies which types of plots are requested
        /// </param>
        /// <param name="rootLocation">
        /// This is a Location that identifies the starting point for the assets that are being
        ///   requested.  If extremely general plots are being requested, for example a very general
        ///   View level plot, then the root element will be equal to the current context supplied.
        ///   On the other hand, if a plot is being requested for one bearing of one pump, then the rootLocation
        ///   will be the bearing, while the currentContext will identify the pump
        /// </param>
        /// <param name="currentContext">
        /// This is the current viewing space for the plot, for example under Asset Analysis, 
        ///   the currentContext will identify what asset is being viewed.
        /// </param>
        /// <param name="locations">
        /// This is an identification of what measurements to use.  In a lot of contexts this parameter will be null.
        /// </param>
        /// <param name="origPlots">
        /// This is an optional parameter that is used to preseed the Factory with existing data.  If 
        ///   provided, this factory will attempt to merge this plot with any of the newly created plots.  The merge 
        ///   semantics are such that this plot becomes canonical, so if something exists in the list of Plots and is
        ///   absent in the original list, that information will be preserved, updates to matching information and changes
        ///   to form will repopulate this list with the new generated plots, etc.
        /// </param>
        /// <returns>
        /// The <see cref="IList"/>.
        /// </returns>
        public IList<Plot> CreatePlots(uint plotFlags, Location rootLocation, Location currentContext, FactoryLocations locations, IList<Plot> origPlots)
        {
            // A null list is treated as having no existing plots.
            origPlots = origPlots ?? new List<Plot>();
            // Only existing plots whose type this factory handles are considered; all others are
            // dropped from the result.
            var backupPlots = origPlots.Where(p => p.IsNotNull() && this.RelevantFlags.HasFlag(p.Type)).ToList();
            // Flagged plots are kept as they are and only refreshed from preferences; they are
            // never passed to RetrievePlots, so regeneration cannot replace them.
            var flaggedPlots = backupPlots.Where(p => p.IsFlagged).ToList();
            UpdateClonedPlots(flaggedPlots);
            // With no overlap between the requested flags and this factory's flags, only the
            // refreshed flagged plots come back and nothing is generated.
            if ((plotFlags & this.RelevantFlags) == 0)
            {
                // This is an optimization for factories to ignore information it doesn't plan
                //   to produce.
                return flaggedPlots;
            }

            var unflaggedPlots = backupPlots.Where(p => !p.IsFlagged).ToList();
            var retrievedPlots = RetrievePlots(plotFlags, rootLocation, currentContext, locations, unflaggedPlots).ToList();

            foreach (var p in retrievedPlots)
            {
                // A container can appear both as a plot component and in Containers, so duplicates
                // are removed before scales are shared.
                var containers = p.ContainerPlotComponents.Concat(p.Containers).Distinct().ToList();

                var traces = containers.SelectMany(c => c.Traces).Distinct().ToList();

                var containerScales = containers.Select(c => c.Scale).Where(s=>s.IsNotNull()).ToList();
                var traceScales = traces.Select(t => t.Scale).Where(s=>s.IsNotNull()).ToList();
                // Collapses equivalent scales to one instance each, so that an axis and its traces
                // end up pointing at the same Scale object.
                var allScales = containerScales.Concat(traceScales).Distinct((s1, s2) => s1.IsEquivalent(s2)).ToList();

                foreach (var container in containers)
                {
                    // SingleOrDefault throws if two entries are equivalent to the same scale. The
                    // Distinct by IsEquivalent above keeps this to at most one, as long as
                    // IsEquivalent is consistent.
                    var equivalentScale = allScales.SingleOrDefault(s => s.IsEquivalent(container.Scale));

                    // A scale is reassigned only when it is an equivalent but separate instance. A
                    // null scale finds no match and is left as it is.
                    if (equivalentScale.IsNotNull() && !ReferenceEquals(equivalentScale, container.Scale))
                    {
                        container.Scale = equivalentScale;
                    }
                }

                foreach (var trace in traces)
                {
                    var equivalentScale = allScales.SingleOrDefault(s => s.IsEquivalent(trace.Scale));

                    if (equivalentScale.IsNotNull() && !ReferenceEquals(equivalentScale, trace.Scale))
                    {
                        trace.Scale = equivalentScale;
                    }
                }

                // Scales already in the plot's components are skipped so that they are not added
                // twice.
                var allScalesFromPlot = p.PlotComponents.OfType<Scale>().ToList();

                p.PlotComponents.Append(containerScales.Append(traceScales).Except(allScalesFromPlot).ToList());
            }

            // Flagged plots come first, followed by the newly retrieved ones.
            return backupPlots.Where(p => p.IsFlagged).Concat(retrievedPlots).ToList();
        }

        /// <summary>
        /// Brings flagged plots up to date with the current stored scale types. Each UnitId is kept
        /// in step with its refreshed scale type, and an entry missing from the store is left
        /// untouched.
        /// </summary>
        protected virtual void UpdateClonedPlots(List<Plot> clonedPlots)
        {
            foreach (var plot in clonedPlots)
            {
                foreach (var container in plot.Containers)
                {
                    var scaleType = this.PreferenceStore.Single(container.ScaleType);

                    if (scaleType != null)
                    {
                        container.ScaleType.Update(scaleType);
                        container.UnitId = scaleType.UnitId;
                    }

                    foreach (var trace in container.Traces)
                    {
                        var valueScaleType = this.PreferenceStore.Single(trace.ScaleType);

                        if (valueScaleType != null)
                        {
                            trace.ScaleType.Update(valueScaleType);
                            trace.UnitId = valueScaleType.UnitId;
                        }

                        // The X-axis scale type is refreshed separately from the value scale type;
                        // each has its own unit id.
                        var indepScaleType = this.PreferenceStore.Single(trace.XScaleType);

                        if (indepScaleType != null)
                        {
                            trace.XScaleType.Update(indepScaleType);
                            trace.XScaleUnitId = indepScaleType.UnitId;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds Overlay type traces based on the reference information contained within the reference data provider/
        ///   LDR attribute information of the measurements.
        /// </summary>
        /// <param name="plot">
        /// The plot.
        /// </param>
        /// <param name="container">
        /// The container.
        /// </param>
        /// <param name="original">
        /// The original trace.
        /// </param>
        /// <param name="overlayTraceName">
        /// The overlay trace name
        /// </param>
        protected void AddOverlayTrace(
            Plot plot,
            Container container,
            Trace original,
            string overlayTraceName)
        {
            // Without a container there is nowhere to hang the overlay, so nothing is added.
            if (container.IsNull())
            {
                return;
            }

            // The active overlay reference is the default. A provider can override it with a
            // reference tied to the asset hierarchy.
            ReferenceData selectedOverlay = References.Get(TimeSources.Overlay);
            if (this.References is IReferenceDataProvider)
            {
                var referenceData = ((IReferenceDataProvider)this.References).GetReferenceData();

                var thisAsset = AssetProvider.GetElement(original.PointId);

                var assetHierarchy = AssetProvider.GetAncestors(thisAsset);

                ReferenceData lastFoundReference = null;

                // Ancestors are checked in the order the provider returns them, and the first
                // asset with an overlay reference wins.
                foreach (var asset in assetHierarchy)
                {
                    lastFoundReference =
                        referenceData.FirstOrDefault(x => x.AssetId == asset.AssetId && x.Flags.HasFlag(TimeSources.Overlay));

                    if (lastFoundReference.IsNotNull())
                    {
                        selectedOverlay = lastFoundReference;
                        break;
                    }
                }
            }

            // No overlay reference from either source means no overlay trace.
            if (selectedOverlay.IsNull())
            {
                return;
            }

            var overlayTrace = original.Clone<Trace>();

            // The reference name is appended so that the overlay reads apart from the original,
            // e.g. "Title (Name)".
            overlayTrace.TraceTitle = overlayTrace.TraceTitle + " (" + selectedOverlay.Name + ")";

            // A colour of 0 counts as unassigned in AssignTraceColors, so the overlay gets its own
            // colour there instead of reusing the original's.
            overlayTrace.LineColor = 0L;
            overlayTrace.NameId = overlayTraceName;

            var clonedRelationships = original.Relationships.Clone().ToList();

            // Only relationships with Order 0 are moved to the overlay time source. Relationships
            // already tied to another source keep their order.
            clonedRelationships.Where(clone => clone.Order == 0).Each(rel => rel.Order = (int)TimeSources.Overlay);
                
            overlayTrace.Relationships = clonedRelationships;

            // The clone and its relationships get fresh ids so they do not collide with the
            // original trace's records.
            Record.ReassignIds(new List<Record>().Append(overlayTrace).Append(clonedRelationships), false);

            container.Traces.Append(overlayTrace);
                
            plot.PlotComponents.Add(overlayTrace);

            // The relationships are added to the plot components too, alongside the trace.
            plot.PlotComponents.Append(clonedRelationships);
        }

        /// <summary>
        /// The get plot.
        /// </summary>
        /// <param name="originalPlots">
        /// The original plots.
        /// </param>
        /// <param name="type">
        /// The type.
        /// </param>
        /// <param name="assetId">
        /// The asset id.
        /// </param>
        /// <param name="description">
        /// The description.
        /// </param>
        /// <returns>
        /// The <see cref="Plot"/>.
        /// </returns>
        protected Plot GetPlot(IList<Plot> originalPlots, PlotTypes type, Guid assetId, string description)
        {
            // Only unflagged plots can be reused, matched on type, asset and description together;
            // null is returned when none matches.
            var plot = originalPlots.FirstOrDefault(
                p => !p.IsFlagged && p.Type == type && p.AssetId == assetId && p.Description == description);
            if (plot != null)
            {
                // A clone is returned so that changes by the caller do not touch the plot held in
                // the original list.
                plot = plot.Clone<Plot>();
            }

            return plot;
        }

        /// <summary>
        /// The get list of plot useful for merging P&amp;ID diagrams.
        /// </summary>
        /// <param name="type">
        /// The type.
        /// </param>
        /// <param name="create">
        /// The create.
        /// </param>
        /// <param name="oldPlots">
        /// The old plots.
        /// </param>
        /// <returns>
        /// The <see cref="IList{Plot}"/>.
        /// </returns>
        protected IList<Plot> GetOrCreateOrUpdate(uint type, Func<uint, IList<Plot>> create, IList<Plot> oldPlots)
        {
            // Plots are matched to old ones by Id, and the old data is merged into the newly
            // created plot. Old plots without a matching new plot are not returned.
            IList<Plot> plots = new List<Plot>();
            var newPlots = create(type).Where(p => p.IsNotNull()).ToList();

            // merge newPlots into oldPlots
            var workset = newPlots.Join(oldPlots, plot => plot.Id, plot => plot.Id, (newPlot, oldPlot) => Tuple.Create(newPlot, oldPlot));

            foreach (var item in workset)
            {
                item.Item1.Merge(item.Item2);
            }

            // after merging everything, assign colors.
            foreach (var newPlot in newPlots)
            {
                // Colours are assigned after merging, so colours carried over from old plots are
                // counted as used and are not handed out again.
                this.AssignTraceColors(newPlot);
            }

            plots.Append(newPlots);

            return plots;
        }

        /// <summary>
        /// The assign trace colors.
        /// </summary>
        /// <param name="plot">The plot.</param>
        protected virtual void AssignTraceColors(Plot plot)
        {
            // Zero marks a trace with no colour yet. Only such traces are coloured here; existing
            // colours are kept.
            const long NoColor = 0;
            // The speed flag spans every container, so only the first uncoloured RPM trace in the
            // whole plot gets the speed colour.
            var foundSpeed = false;
            // Containers are walked in title order and traces in SortKey order, so the same plot
            // gets the same colours each time.
            foreach (var container in plot.ContainerPlotComponents.OrderBy(x => x.Title))
            {
                var palette = new Palette(); // want to start over in coloring the traces in the container since it is a new axis
                // All existing colours in the container are collected before any are assigned, so
                // a new colour never repeats one already present.
                var usedColors = new List<long>();
                var traces = plot.Traces.Where(t => t.ContainerId == container.Id).OrderBy(t => t.SortKey);
                foreach (var trace in traces)
                {
                    var color = trace.LineColor;
                    usedColors.Add(color);
                }
                foreach (var trace in traces)
                {
                    if (trace.LineColor == NoColor)
                    {
                        if (trace.UnitId == Unit.RPMId && !foundSpeed)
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
                            var color = palette.GetNextUnusedColor(usedColors);
                            trace.LineColor = color;
                            usedColors.Add(color);
                        }
                    }
                    // Any RPM trace, coloured or not, uses up the speed colour for the rest of the
                    // plot.
                    if (trace.UnitId == Unit.RPMId)
                    {
                        foundSpeed = true;
                    }
                }
            }
        }

        private bool ShouldCreateStateBasedRelationships()
        {
            // Only the first general preference is read; without one, state-based relationships
            // are off.
            GeneralPreference generalPrefs = this.PreferenceStore.All(new GeneralPreference()).FirstOrDefault();
            return generalPrefs.IsNotNull() && generalPrefs.IsStateBased;
        }

        /// <summary>
        /// Enumerates a collection of UserEvents and creates the Standard Relationship
        ///   that links associated Events to Containers.
        /// </summary>
        /// <param name="userEvents">
        /// A collection of UserEvents associated to the plot.
        /// </param>
        /// <returns>
        /// The user event relationships.
        /// </returns>
        protected IEnumerable<Relationship> GetUserEventRelationship(IEnumerable<Guid> userEvents)
        {
            // The list is empty unless state-based relationships are enabled.
            var result = new List<Relationship>();

            if (ShouldCreateStateBasedRelationships())
            {
                // Only the first event is linked. An empty sequence gives a ChildId of Guid.Empty.
                result.Add(new Relationship { Id = Guid.NewGuid(), ChildId = userEvents.FirstOrDefault(), RelationshipType = RelationshipTypes.State, Name = "UserEvent", TypeId = DataReference.HasManyStates, Order = 0});
            }

            return result;
        }

        /// <summary>
        /// A factory method to create a new Trace with everything but X and Y DataSources
        ///   applied.  It creates the item with an appropriate Id, identifies the container
        ///   and other key working items as long as they are supplied as inputs.
        /// </summary>
        /// <param name="sourceDataId">
        /// The source data id (PointId).
        /// </param>
        /// <param name="containerId">
        /// The container id.
        /// </param>
        /// <param name="source">
        /// The source.
        /// </param>
        /// <param name="nameId">
        /// The name id.
        /// </param>
        /// <param name="relationships">
        /// The relationships.
        /// </param>
        /// <param name="scaleType">
        /// The scale Type.
        /// </param>
        /// <returns>
        /// The <see cref="Trace"/>.
        /// </returns>
        public Trace CreateTrace(
            Guid sourceDataId, 
            Guid containerId, 
            Location source, 
            string nameId, 
            IList<Relationship> relationships,
            ScaleType scaleType)
        {
            Guid traceId = Guid.NewGuid();
            // The caller's relationships are changed in place to point at the new trace.
            relationships.Each(r => r.ParentId = traceId);

            var scale = Scale.CreateFromScaleType(scaleType);

            // PointId comes from the location's asset, while the subunit and DataSourceId come
            // from sourceDataId.
            var trace = new Trace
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
                    SubUnitId = (int)GetElementSubUnit(sourceDataId),
                    DataSourceId = sourceDataId,
                    YPath = "Double",
                    SupportsNoData = true,
                    IsReversed = false,
                };

            return trace;
        }

        /// <summary>
        /// A factory method to create a new Trace with everything but X and Y DataSources
        ///   applied.  It creates the item with an appropriate Id, identifies the container
        ///   and other key working items as long as they are supplied as inputs.
        /// </summary>
        /// <param name="sourceDataId">
        /// The source data id.
        /// </param>
        /// <param name="containerId">
        /// The container id.
        /// </param>
        /// <param name="source">
        /// The source.
        /// </param>
        /// <param name="palette">
        /// The palette.
        /// </param>
        /// <param name="nameId">
        /// The name id.
        /// </param>
        /// <param name="relationships">
        /// The relationships.
        /// </param>
        /// <param name="scale">
        /// The scale.
        /// </param>
        /// <param name="usePreferenceSubunit">
        /// The use Preference Subunit.
        /// </param>
        /// <returns>
        /// The <see cref="Trace"/>.
        /// </returns>
        public Trace CreateTrace(
            Guid sourceDataId, 
            Guid containerId, 
            Location source, 
            Palette palette, 
            string nameId, 
            List<Relationship> relationships, 
            Scale scale,
            bool usePreferenceSubunit = false)
        {
        	Guid traceId = Guid.NewGuid();
            // Here PointId is sourceDataId, unlike the overload above, and TraceTitle is set from
            // the location name.
            relationships.ForEach(r => r.ParentId = traceId);

            var trace = new Trace
                {
                    Id = traceId,
                    ContainerId = containerId,
                    TraceTitle = source.Name,
                    AssetPath = source.NameAndPath,
                    Description = GetDescription(source.AssetId),
                    XPath = "DateTime",
                    PointId = sourceDataId,
                    NameId = nameId, 
                    Relationships = relationships,
                    Active = true,
                    Scale = scale,
                    UnitId = scale.ScaleType.UnitId,
                    Unit = scale.ScaleType.Unit,
                    SubUnitId = (int)GetElementSubUnit(sourceDataId, usePreferenceSubunit),
                    YPath = "Double",
                    SupportsNoData = true,
                    IsReversed = false
                };

            // Without a palette the colour is left for AssignTraceColors to fill in later.
            if (palette != null)
            {
                trace.LineColor = palette.Get();
            }

            return trace;
        }

        /// <summary>
        /// The get element sub unit.
        /// </summary>
        /// <param name="guid">
        /// The GUID.
        /// </param>
        /// <param name="usePreferred">
        /// The use preferred.
        /// </param>
        /// <returns>
        /// The <see cref="SubUnits"/>.
        /// </returns>
        protected SubUnits GetElementSubUnit(Guid guid, bool usePreferred = false)
        {
            // Velocity is the fallback when the asset provider gives nothing usable.
            SubUnits result = SubUnits.Velocity;
            try
            {
                object subunit = AssetProvider.GetAttributeValue(guid, "Subunit", AssetProvider.GetServerTime());
                if (subunit.IsNotNull())
                {
                    result = (SubUnits)subunit;
                }

                // When the stored subunit is missing or preferences are asked for, the first
                // preferred scale type decides. None is used if it has none.
                if (usePreferred || subunit.IsNull())
                {
                    result = SubUnits.None;
                    IList<ScaleType> prefs =
                        AssetProvider.GetPreferred(guid, string.Empty, PreferenceType.ScaleType) as IList<ScaleType>;

                    // A null preference list makes FirstOrDefault throw; the catch below then
                    // leaves the result as None.
                    ScaleType pref = prefs.FirstOrDefault();
                    if (pref.IsNotNull())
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

        protected virtual ScaleType GetPreferredScaleType(Relationship relationship, PlotTypes pt)
        {
            ScaleType scaleType = SelectScaleTypeOf(AssetProvider, relationship.ChildId, relationship.ChildSource, pt);

            // A unitless placeholder with an empty Id stands in when no scale type is found, so
            // callers always receive an object.
            if (scaleType.IsNull())
            {
                scaleType = new ScaleType
                                {
                                    Id = Guid.Empty,
                                    Unit = new Unit
                                        {
                                            Id = Unit.UnitlessId
                                        },
                                    UnitId = Unit.UnitlessId,
                                    UseNoneSubUnit = true
								};
            }

            return scaleType;
        }

        /// <summary>
        /// The has sync waveform.
        /// </summary>
        /// <param name="location">
        /// The location.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        protected bool HasSyncWaveform(Location location)
        {
            IList<Guid> waveforms = AssetProvider.GetGuids(
                location.AssetId, 
                NormevexAFElementType.Waveform);

            // Convert.ToBoolean treats a missing (null) attribute as false, so such waveforms do
            // not count as synchronous.
            return waveforms.Any(
                wf => Convert.ToBoolean(AssetProvider.GetAttributeValue(wf, "Is Synchronous", AssetProvider.GetServerTime())));
        }
        
        private string GetDescription(Guid guid)
        {
            return AssetProvider.GetMachineOrder(guid);
        }

        /// <summary>
        /// The add speed data for dynamic plots.
        /// </summary>
        /// <param name="measId">
        /// The meas id.
        /// </param>
        /// <param name="trace">
        /// The trace.
        /// </param>
        /// <param name="isFiltered">
        /// The is Filtered.
        /// </param>
        /// <param name="hasMany">
        /// The has Many.
        /// </param>
        /// <param name="source">
        /// The source.
        /// </param>
        /// <returns>
        /// The <see cref="IEnumerable"/>.
        /// </returns>
        protected IEnumerable<Record> AddSpeedReferenceForDynamicPlots(Guid measId, Trace trace, bool isFiltered = false, bool hasMany = false, TimeSources source = TimeSources.None)
        {
            // At most one speed relationship comes back. Each one is re-tagged as an annotation of
            // this trace and ordered by the given time source.
            var speedRel = GetSpeedReferenceRelationships(new List<Guid> { measId }, hasMany, isFiltered, true).ToList();
            speedRel.Each(s =>
                {
                    s.RelationshipType = RelationshipTypes.Annotation;
                    s.ParentId = trace.Id;
                    s.Order = (int)source;
                });
            // A new list is assigned rather than added to the existing one, so other holders of
            // the old list do not see the speed link.
            trace.Relationships = new List<Relationship>(trace.Relationships).Append(speedRel).ToList();
            return speedRel.Select(r => (Record)r);
        }

        /// <summary>
        /// The get speed reference relationships.
        /// </summary>
        /// <param name="guids">
        /// The guids.
        /// </param>
        /// <param name="hasMany">
        /// The has many.
        /// </param>
        /// <param name="isFiltered">
        /// The is filtered.
        /// </param>
        /// <param name="isDynamic">
        /// The is dynamic.
        /// </param>
        /// <param name="source">
        /// The source.
        /// </param>
        /// <returns>
        /// The <see cref="IList"/>.
        /// </returns>
        public static IList<Relationship> GetSpeedReferenceRelationships(
            IEnumerable<Guid> guids, 
            bool hasMany, 
            bool isFiltered, 
            bool isDynamic,
            TimeSources source = TimeSources.None)
        {
            const string SpeedReferenceAttributeName = "Speed Reference ID";
            IList<Relationship> list = new List<Relationship>();

            foreach (var guid in guids)
            {
                // Reads the latest value through the shared Container.Provider, not an instance
                // provider, so this can be called statically.
                var o = Container.Provider.GetAttributeValue(guid, SpeedReferenceAttributeName, DateTime.MaxValue);

                // Assets without a speed reference, or with an empty one, are skipped.
                if (o == null || o.Equals(Guid.Empty))
                {
                    continue;
                }

                list.Add(
                    new Relationship
                        {
                            Id = Guid.NewGuid(), 
                            ChildId = (Guid)o, 
                            RelationshipType = RelationshipTypes.Annotation,
                            Order = (int)source,
                            TypeId = hasMany ? isDynamic ? DataReference.HasAssociatedSpeed : DataReference.HasManySpeeds : isFiltered ? DataReference.HasFilteredSpeed : DataReference.HasSpeed, 
                            Name = "Speed"
                        });

                // Stops after the first asset with a speed reference, so the list holds zero or
                // one relationship.
                break;
            }

            return list;
        }

        /// <summary>
        /// The get scale type.
        /// </summary>
        /// <param name="relationships">
        /// The relationships.
        /// </param>
        /// <param name="plotType">
        /// The PlotType.
        /// </param>
        /// <param name="noSpeed">
        /// The no speed.
        /// </param>
        /// <param name="noSubunits">
        /// The no Subunits.
        /// </param>
        /// <returns>
        /// The <see cref="ScaleType"/>.
        /// </returns>
        protected ScaleType GetScaleType(IEnumerable<Relationship> relationships, PlotTypes plotType, bool noSpeed = true, bool noSubunits = false)
        {
            // With noSpeed true this takes the first non-speed relationship; with false it takes
            // the first "Speed" one.
            Relationship relLookup = relationships.FirstOrDefault(rel => noSpeed == (rel.Name != "Speed"));
            if (relLookup.IsNull())
            {
                // With no matching relationship, a placeholder with an "N/A" unit is returned
                // instead of null.
                return new ScaleType
                {
                    UseActiveRecord = true,
                    Store = this.PreferenceStore,
                    Unit = new Unit { Name = "N/A", Description = "UnitnotconfiguredinAF".Translate() }
                };
            }
            var scaleTypeLookup = this.PreferenceStore.All(new ScaleType()).Where(s => s.Unit != null && this.AssetProvider.ElementAndUnitInSameClass(s.Unit.Name, s.Unit.Description, relLookup.ChildId, relLookup.ChildSource)).ToList();

            ScaleType st = null;

            // Several candidates are narrowed by subunit and plot type; a single candidate is
            // taken whatever its plot type.
            if (scaleTypeLookup.Count > 1)
            {
                var subunit = this.AssetProvider.GetAttributeValue(relLookup.ChildId, "Subunit", this.AssetProvider.GetServerTime());

                if (noSubunits)
                {
                    // noSubunits forces the velocity path, so the UseNoneSubUnit candidates can be
                    // picked.
                    subunit = SubUnits.Velocity;
                }

                foreach (var scaleType in scaleTypeLookup)
                {
                    // A UseNoneSubUnit scale is chosen only for a velocity subunit and the
                    // matching plot type.
                    if (scaleType.UseNoneSubUnit && subunit != null && scaleType.PlotTypes == plotType && ((SubUnits)subunit) == SubUnits.Velocity)
                    {
                        st = scaleType;
                        break;
                    }
                }

                if (st.IsNull())
                {
                    // Otherwise the first candidate for this plot type that keeps subunits is
                    // used.
                    st = scaleTypeLookup.FirstOrDefault(
                        s => s.PlotTypes == plotType && !s.UseNoneSubUnit);
                }
            }
            else if (scaleTypeLookup.Count == 1)
            {
                st = scaleTypeLookup.Single();
            }

            // The preferred scale is always worked out, but it is only used when the candidate
            // search found nothing.
            var selectedScaleType = SelectScaleTypeOf(this.AssetProvider, relLookup.ChildId, relLookup.ChildSource, plotType);

            return st ?? selectedScaleType;
        }
        #endregion

        #region Abstract Methods

        protected abstract IList<Plot> RetrievePlots(uint plotFlags, Location rootLocation, Location currentContext, FactoryLocations locations, IList<Plot> origPlots);

        #endregion

        protected bool IsOverlayOn
        {
            get
            {
                // Only the first "Overlaid" control preference counts; a missing one means
                // overlays are off.
                var overlayControl = this.PreferenceStore.All(new ControlPreference())
                                         .Where(cp => cp.Name == "Overlaid")
                                         .ToList();
                var cPreference = overlayControl.FirstOrDefault();
                return cPreference.IsNotNull() && cPreference.IsSelected;
            }
        }
    }
}
