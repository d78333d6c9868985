namespace Normevex.CoreDisplay.Factory
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Media;

    using Normevex.Core;
    using Normevex.Core.Domain;
    using Normevex.Core.Domain.CMS;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Service;
    using Normevex.CoreDisplay.Model;
    using Normevex.CoreDisplay.Plots;

    public class TrendFactory : BaseFactory
    {
        /// <summary>
        ///  The type of plots this factory is capable of building.
        /// </summary>
#pragma warning disable 169
        private PlotTypes plotType = PlotTypes.Trend;
#pragma warning restore 169
        /// <summary>
        ///  Gets or sets the type of plots this factory is capable of building.
        /// </summary>
        public PlotTypes TheType
        {
            get
            {
                return this.plotType;
            }

            set
            {
                // Setting the type also resets RelevantFlags to the same bits, which keeps the
                // factory's build flags in step with the plot type it produces.
                this.plotType = value;
                this.RelevantFlags = (uint)this.plotType;
            }
        }

        /// <summary>
        /// Sets up the building flags and a series of factory dependencies.
        /// </summary>
        public TrendFactory(IStore preferencesConfig, IProvider assetProvider, IStore locationStore)
            : base(preferencesConfig, assetProvider, locationStore)
        {
            // Set the Plot type that the Plot must be flagged as to be built here.
            this.TheType = PlotTypes.Trend;
        }

        /// <summary>
        /// This retrieves the plots for a specific location and constructs new plots (waveforms, trends, and orbits where appropriate)
        /// using buildup techniques. Buildup techniques allow you to quickly construct a plot for display then continue to enhance the
        /// plot if it deems necessary. For example, you may first build a waveform with just raw data (no pre-calculated spectrums).  You
        /// then display the waveform in quick form to the user for analysis. You then go back and build up the spectrum if the user
        /// wishes to see it.
        /// </summary>
        /// <param name="plotFlags">Flags that we will use to determine plot types to construct.</param>
        /// <param name="rootLocation">The asset location that started the plot retrieval.</param>
        /// <param name="currentContext">The context at which we should build a plot if any.</param>
        /// <param name="locations">A set of locations that are relevant to the particular plot factory being constructed.</param>
        /// <param name="origPlots">The original set of plots that are cached on the client.</param>
        /// <returns>A list of plots to be cached and used by the requesting process.</returns>
        protected override IList<Plot> RetrievePlots(
            uint plotFlags, Location rootLocation, Location currentContext, FactoryLocations locations, IList<Plot> origPlots)
        {
            // Measurement, attribute and waveform locations are merged into one list, because
            // BuildMeasurementTraces picks the trace kind per location by its AssetType.
            List<Location> measurementLocations = locations.Measurements.ToList().Append(locations.Attributes.ToList()).Append(locations.Waveforms.ToList());
            // The builder lambda captures the merged locations and the current context, so the
            // trend is built only when GetOrCreateOrUpdate calls it.
            return this.GetOrCreateOrUpdate((uint)this.TheType, type => this.CreateTrend(measurementLocations, locations.Points.ToList(), currentContext, origPlots), origPlots);
        }

        /// <summary>
        /// Creates a Trend Plot
        /// </summary>
        /// <param name="measurements">The individually specified measurement, attribute and waveform locations.</param>
        /// <param name="points">The point locations whose measurements are trended.</param>
        /// <param name="context">The location the plot belongs to.</param>
        /// <param name="originalPlots">The original set of plots that are cached on the client.</param>
        /// <returns>A list holding the trend plot, or an empty list if there are no traces.</returns>
        protected List<Plot> CreateTrend(IList<Location> measurements, IList<Location> points, Location context, IList<Plot> originalPlots)
        {
            // Only the first unflagged cached plot of this factory's type is reused as the source
            // of the plot and container ids. Flagged plots are never reused.
            Plot originalPlot = originalPlots.FirstOrDefault(p => p.Type == this.TheType && !p.IsFlagged);

            // Use the container that matches the type of trend -- thus CMS and Bandpass Trend would have separate containers
            Container container = originalPlot.Coalesce(p => p.ContainerPlotComponents.FirstOrDefault(), (Container)null);

            // Use the Container Id or if null generate a new one. This is done so if you add a new Point to a Trend the plot
            // component in this trend can be easily reconsituted with a new Id after updating with the original.
            var containerId = container.Coalesce(o => o.Id, Guid.NewGuid());

            Container newContainer = this.CreateContainer(points, measurements, containerId);

            // Use an existing plot or create a new one
            Plot newPlot = this.GetPlot(originalPlots, this.TheType, context.Id);

            // Get the original Plot Id or generate a new one
            var plotId = originalPlot.Coalesce(o => o.Id, Guid.NewGuid());

            // Create a plot if the one you requested is not found
            if (newPlot == null)
            {
                newPlot = new Plot(this.TheType)
                {
                    Id = plotId,
                    NameId = "Trend",
                    Title = "Trend".Translate(),
                    LocationId = context.Id
                };
            }
            else
            {
                // Trend factories consume all available traces, therefore we do not care about merging values from the
                // orginal.
                newPlot.PlotComponents.Clear();
            }

            // With no traces, an empty list is returned instead of an empty plot. The plot fetched
            // or created above is then left without components, because they were already cleared.
            if (!newContainer.Traces.Any())
            {
                return new List<Plot>();
            }

            // The container, and each trace after it, is stamped with the ids of its owner before
            // being added, so the plot, container and trace ids agree.
            newContainer.PlotId = newPlot.Id;
            newPlot.PlotComponents.Add(newContainer);
            newPlot.Containers.Add(newContainer);
            foreach (var trace in newContainer.Traces)
            {
                trace.ContainerId = newContainer.Id;
                // Relationships are added as plot components ahead of their trace, so every trace
                // in the plot's component list follows the relationships it refers to.
                newPlot.PlotComponents.Append(trace.Relationships);
                newPlot.PlotComponents.Append(trace);
            }

            return new List<Plot> { newPlot };
        }

        private Container CreateContainer(IList<Location> pointLocations, IList<Location> measurementLocations, Guid containerId)
        {
            List<Trace> traces = null;

            // Get all the measurements for each point and create traces for each of them
            Log.It("Trend Factory Building Traces", () => traces = this.BuildTraces(pointLocations, DataConverterReference.TraceType));

            // Get all the individually specified measurement locations and build traces out of them.
            Log.It("Trend Factory Building Measurement Traces", () => traces.Append(this.BuildMeasurementTraces(measurementLocations, DataConverterReference.TraceType)));

            // Build event traces
            Log.It("Trend Factory Building Event Traces", () => traces.Append(this.CreateEventTraces(pointLocations)));

            // Construct a container to hold the traces.
            Container containerComponent = this.BuildContainer(containerId);
            // Traces are de-duplicated on the point and title pair, so one measurement reached
            // both through a point and by direct selection gives one trace. The first one built is
            // kept, which makes point-derived traces win over individually specified ones.
            List<Trace> distincts = traces.DistinctBy(x => new { x.PointId, x.TraceTitle }).ToList();
            // Traces are added in Description order, so the container's trace order does not
            // depend on the order the points and measurements were supplied in.
            foreach (Trace t in distincts.OrderBy(t => t.Description))
            {
                t.ContainerId = containerComponent.Id;
                containerComponent.Traces.Append(t);
            }

            return containerComponent;
        }

        private IList<Location> GetMeasurements(Guid assetId)
        {
            return this.LocationStore.All(new Location())
                .Where(loc => (loc.AssetType == NormevexAFElementType.Measurement || loc.AssetType == NormevexAFElementType.Waveform) && loc.ParentId == assetId).ToList();
        }

        private Location GetAssociatedSpeedMeasurement(Guid assetId)
        {
            Location speedMeas = null;

            var speedRef = this.AssetProvider.GetAttributeValue(assetId, "Speed Reference ID", this.AssetProvider.GetServerTime());
            if (speedRef != null && !speedRef.Equals(Guid.Empty))
            {
                speedMeas = this.AssetProvider.GetElement((Guid)speedRef);
            }

            return speedMeas;
        }

        private List<Trace> BuildTraces(IList<Location> points, Guid converterTypeId)
        {
            var traces = new List<Trace>();
            foreach (Location point in points)
            {
                Location point1 = point;
                // point1 is a per-iteration copy, so each relationship function falls back to its
                // own point's asset.
                Func<IList<Guid>, IList<Relationship>> relationship = a => this.GetStandardRelationship(a, point1).Append(GetSpeeds(a));
                traces.Append(this.BuildPointTraces(converterTypeId, point, relationship));
            }

            // This de-duplicates on DataSourceId across all points, so a measurement shared by
            // several points, such as the same speed reference, is trended once.
            return traces.DistinctBy(t => t.DataSourceId).ToList();
        }

        private List<Relationship> GetStandardRelationship(IEnumerable<Guid> a, Location source)
        {
            return new List<Relationship>
            {
                new Relationship
                {
                    Id = Guid.NewGuid(),
                    ChildId = a.FirstOrDefault().IsNull() ? source.AssetId : a.FirstOrDefault(),
                    RelationshipType = RelationshipTypes.UnOrdered,
                    Name = "Trace",
                    TypeId = DataReference.HasManyValues,
                    Order = (int)this.TimeSource
                }
            };
        }

        private IList<Trace> BuildPointTraces(Guid converterTypeId, Location point, Func<IList<Guid>, IList<Relationship>> relationshipsFunc)
        {
            IList<Trace> traces = new List<Trace>();
            IList<Location> measurements = this.GetMeasurements(point.AssetId);
            // The associated speed measurement is added to every point's list even when it belongs
            // to another asset. That is why its parent is looked up separately further down.
            Location speedMeas = this.GetAssociatedSpeedMeasurement(point.AssetId);
            if (speedMeas.IsNotNull())
            {
                measurements.Append(speedMeas);
            }

            foreach (Location mf in measurements)
            {
                // Null entries are logged and skipped rather than stopping the rest of the point's
                // traces from being built.
                if (mf == null)
                {
                    Log.AtWarning("Invalid measurement location found in store");
                }
                else if (mf.AssetType == NormevexAFElementType.Waveform && IsPreferred("Waveform"))
                {
                    traces.Append(this.CreateInterestingnessTrace(mf));
                }
                else if (mf.AssetType != NormevexAFElementType.Waveform && PreferredMeasurement(mf.AssetId, this.AssetProvider))
                {
                    Guid assetId = mf.ParentId;
                    Location sourceAsset = point;
                    // A measurement whose parent is not this point, typically the speed reference,
                    // is attributed to its own parent asset. It is dropped when that asset cannot
                    // be found.
                    if (assetId != point.AssetId)
                    {
                        sourceAsset = this.AssetProvider.GetElement(assetId);
                    }

                    if (sourceAsset != null)
                    {
                        traces.Append(this.CreateSingleTrace(converterTypeId, relationshipsFunc, sourceAsset, mf.AssetId));
                    }
                }
            }

            return traces;
        }

        private Trace CreateSingleTrace(Guid converterTypeId, Func<IList<Guid>, IList<Relationship>> getRelationships, Location point, Guid measurementId, bool isForceMeasurement = false)
        {
            const string XPath = "DateTime";
            const string YPath = "Double";
            IList<Relationship> relationships = getRelationships(new List<Guid> { measurementId });
            // The scale is chosen from the standard value relationship first. Only when that scale
            // is in degrees are the relationships replaced with phase-value ones, plus the speed
            // references.
            ScaleType scaleType = this.GetPreferredScaleType(relationships.First());
            if (scaleType.UnitId == Unit.DegreeId)
            {
                List<Guid> measurementIdList = new List<Guid> { measurementId };
                relationships = this.GetPhaseRelationship(measurementIdList, point).Append(GetSpeeds(measurementIdList));
            }

            string measName = this.AssetProvider.GetName(measurementId);
            Trace t = this.CreateTrace(measurementId, Guid.Empty, point, "TrendTrace", relationships, scaleType);
            // This is checked on the created trace's unit rather than the scale type's.
            if (t.UnitId == Unit.DegreeId)
            {
                t.NameId = "PhaseTrendTrace";
            }

            t.XPath = XPath;
            t.YPath = YPath;
            // Relationships are copied into a new List, so later appends to the trace do not alter
            // the collection passed to CreateTrace.
            t.Relationships = new List<Relationship>(t.Relationships);
            t.ConverterTypeId = converterTypeId;
            t.TraceTitle = measName;
            return t;
        }

        private Trace CreateInterestingnessTrace(Location waveform)
        {
            Location parentAsset = this.AssetProvider.GetElement(waveform.ParentId);
            if (parentAsset == null)
            {
                // A waveform whose parent asset cannot be resolved yields null.
                // BuildMeasurementTraces drops null traces.
                return null;
            }

            ScaleType st = new ScaleType { Id = ScaleType.InterestingnessTickGUID, UnitId = Unit.PercentId };

            Trace t = this.CreateTrace(waveform.AssetId, Guid.Empty, parentAsset, "TrendTrace", this.GetInterestingnessRelationship(waveform.AssetId, waveform.Name), st);
            t.SubUnitId = 3;
            t.TraceTitle = waveform.Name;
            t.LineStyle = 2;
            // Both the converter and the relationship ordering choose asynchronous handling only
            // when the waveform name contains "Async". The match is case-sensitive.
            t.ConverterTypeId = waveform.Name.Contains("Async")
                                    ? DataConverterReference.AsyncInterestingnessType
                                    : DataConverterReference.SyncInterestingnessType;
            return t;
        }

        private List<Relationship> GetInterestingnessRelationship(Guid a, string name)
        {
            return new List<Relationship>
            {
                new Relationship
                {
                    Id = Guid.NewGuid(),
                    ChildId = a,
                    RelationshipType = name.Contains("Async") ? RelationshipTypes.OrderedAsynchronous : RelationshipTypes.UnOrdered,
                    Name = name,
                    TypeId = DataReference.HasManyInterestingnesses,
                    Order = 0,
                    ChildSource = "Interestingness"
                }
            };
        }

        private List<Trace> BuildMeasurementTraces(IList<Location> measurementsAndAttributes, Guid converterTypeId)
        {
            const string XPath = "DateTime";
            const string YPath = "Double";
            var queue = new Queue<Trace>();
            foreach (Location meas in measurementsAndAttributes)
            {
                // Locations that are null, or have an empty asset id, are skipped silently.
                if (meas == null || meas.AssetId == Guid.Empty)
                {
                    continue;
                }

                Trace t;
                if (meas.AssetType == NormevexAFElementType.Waveform)
                {
                    t = this.CreateInterestingnessTrace(meas);
                }
                else
                {
                    t = this.CreateMeasurementOrAttributeTrace(converterTypeId, XPath, YPath, meas);
                }

                if (t != null)
                {
                    queue.Enqueue(t);
                }
            }

            return queue.ToList();
        }

        private Trace CreateMeasurementOrAttributeTrace(Guid converterTypeId, string xpath, string ypath, Location meas)
        {
            // For attributes, the Description is passed as the relationship's ChildSource and
            // appended to the trace description. For other kinds an empty string is used.
            List<Relationship> relationships = this.GetMeasurementRelationship(meas, meas.AssetType == NormevexAFElementType.Attribute ? meas.Description : string.Empty);
            ScaleType scaleType = this.GetPreferredScaleType(relationships.First());
            // As for point traces, a degree-unit preferred scale turns the relationship into a
            // phase-value relationship. The trace name then becomes "PhaseTrendTrace".
            if (scaleType.UnitId == Unit.DegreeId)
            {
                relationships = this.GetMeasurementRelationship(meas, meas.AssetType == NormevexAFElementType.Attribute ? meas.Description : string.Empty, true);
            }

            string measName = meas.Name;
            string traceNameId = "TrendTrace";
            // A measurement's trace is owned by its parent asset. Attributes and waveforms use
            // their own element as the source.
            Guid sourceId = meas.AssetType == NormevexAFElementType.Measurement ? this.AssetProvider.GetParent(meas.AssetId) : meas.AssetId;
            Location sourceLoc = this.AssetProvider.GetElement(sourceId);
            if (sourceLoc == null)
            {
                return null;
            }

            Trace t = this.CreateTrace(meas.AssetId, Guid.Empty, sourceLoc, scaleType.UnitId == Unit.DegreeId ? "PhaseTrendTrace" : traceNameId, relationships, scaleType);
            t.Description += meas.AssetType == NormevexAFElementType.Attribute ? meas.Description : string.Empty;
            t.SubUnitId = meas.AssetType == NormevexAFElementType.Attribute ? 3 : t.SubUnitId;
            t.XPath = xpath;
            t.YPath = ypath;
            t.Relationships = new List<Relationship>(t.Relationships); // Copy to list
            t.ConverterTypeId = converterTypeId; // Override with converter type for trend trace
            t.TraceTitle = measName;

            // Colour alarm level attributes by severity
            if (meas.AssetType == NormevexAFElementType.Attribute)
            {
                // Colour is decided by an exact, case-sensitive match on the attribute
                // description. Any other attribute keeps the colour CreateTrace gave it.
                if (meas.Description == "Alert Over" || meas.Description == "Alert Under")
                {
                    t.SetColor(Brushes.Gold);
                }
                else if (meas.Description == "Danger Over" || meas.Description == "Danger Under")
                {
                    t.SetColor(Brushes.Red);
                }
            }

            return t;
        }

        private Container BuildContainer(Guid containerId)
        {
            // The container starts on an empty scale type, so the container itself has no unit of
            // its own.
            ScaleType st = ScaleType.Empty;
            Scale scale = Scale.CreateFromScaleType(st);
            var newContainer = new Container
            {
                Id = containerId,
                Name = "TrendContainer",
                Title = "Trend Container",
                NameId = "Trend",
                Type = this.TheType,
                Scale = scale,
                UnitId = st.UnitId,
                ChildId = Guid.Empty
            };
            return newContainer;
        }

        private Trace CreateUserEventTrace(Location asset)
        {
            // A 0 to 1 state scale represents user events as on/off markers.
            ScaleType st = new ScaleType
            {
                Id = ScaleType.UserEventId,
                UnitId = Unit.StateId,
                Maximum = 1,
                Minimum = 0,
                Name = "User Event Scale Type"
            };

            Trace t = this.CreateTrace(asset.AssetId, Guid.Empty, asset, "TrendTrace", new List<Relationship>
            {
                new Relationship
                {
                    Id = Guid.NewGuid(),
                    ChildId = asset.AssetId,
                    RelationshipType = RelationshipTypes.UnOrdered,
                    Name = asset.Name,
                    TypeId = DataReference.HasManyAnnotations,
                    Order = 0,
                    ChildSource = "UserEvent"
                }
            }, st);
            t.SubUnitId = 3;
            t.IsTraceTitleHidden = true;
            t.TraceTitle = "UserEvents_TraceTitle";
            t.LineStyle = 6;
            t.ConverterTypeId = DataConverterReference.UserEventType;
            // SupportsNoData is set so that the event trace is kept even when the asset has no
            // user events.
            t.SupportsNoData = true;
            return t;
        }

        private IEnumerable<Trace> CreateEventTraces(IEnumerable<Location> points)
        {
            IList<Trace> traces = new List<Trace>();
            // toRemove records assets that already have an event trace, so several points on one
            // asset produce a single user event trace.
            IList<Location> toRemove = new List<Location>();
            foreach (var point in points)
            {
                Location asset = ReferenceDataService.FindAsset(point.AssetId, this.AssetProvider);
                if (asset == null || toRemove.Any(loc => loc.AssetId == asset.AssetId))
                {
                    continue;
                }

                traces.Add(this.CreateUserEventTrace(asset));
                toRemove.Add(asset);
            }

            return traces;
        }

        private List<Relationship> GetMeasurementRelationship(Location source, string attribute = "", bool isPhase = false)
        {
            return new List<Relationship>
            {
                new Relationship
                {
                    Id = Guid.NewGuid(),
                    ChildId = source.AssetId,
                    RelationshipType = RelationshipTypes.UnOrdered,
                    Name = "Trace",
                    TypeId = isPhase ? DataReference.HasManyPhaseValues : DataReference.HasManyValues,
                    Order = (int)this.TimeSource,
                    ChildSource = attribute
                },
            };
        }

        private ScaleType GetPreferredScaleType(Relationship relationship)
        {
            return this.GetPreferredScaleType(relationship, PlotTypes.Trend);
        }

        private List<Relationship> GetPhaseRelationship(IList<Guid> measurementIds, Location source)
        {
            return new List<Relationship>
            {
                new Relationship
                {
                    Id = Guid.NewGuid(),
                    ChildId = measurementIds.FirstOrDefault().IsNull() ? source.AssetId : measurementIds.FirstOrDefault(),
                    RelationshipType = RelationshipTypes.UnOrdered,
                    Name = "Trace",
                    TypeId = DataReference.HasManyPhaseValues,
                    Order = (int)this.TimeSource,
                }
            };
        }

        private static string GetMeasurementFilterName(Guid measurementId, IProvider assetProvider)
        {
            var measTypeId = Guid.Empty;

            // The measurement type is read as of the server's current time.
            var val = assetProvider.GetAttributeValue(measurementId, "Measurement Type Id", assetProvider.GetServerTime());

            if (val.IsNotNull())
            {
                // A missing attribute leaves Guid.Empty, which matches no stored measurement type,
                // so the result is "Other".
                measTypeId = (Guid)val;
            }

            const string Other = "Other";

            var mt = Normevex.Core.Client.Helpers.All.AllStores[Stores.MeasurementType].All(new MeasurementType()).FirstOrDefault(mf => mf.Id == measTypeId);

            // An unknown measurement type falls into the "Other" category. It is then shown only
            // if that preference is selected.
            if (mt.IsNull())
            {
                return Other;
            }

            // The checks are ordered, and the first match decides the category. nX amplitude is
            // tested before phase, then speed, then the unit-set and group categories.
            if (mt.Name.Equals("nXAmplitude", StringComparison.InvariantCultureIgnoreCase))
            {
                return GetNX(measurementId, assetProvider);
            }

            // If the unit set is equal to phase then use nX* + Phase
            if (mt.UnitSetId == UnitSet.PhaseSetId && !MeasTypesExcludedFromPhaseGroup.Contains(measTypeId))
            {
                return GetNX(measurementId, assetProvider) + " Phase";
            }

            if (mt.UnitSetId == UnitSet.SpeedSetId || mt.MeasurementGroupId == MeasurementGroup.ReverseSpeedGroupId || mt.MeasurementGroupId == MeasurementGroup.SpeedGroupId)
            {
                return "Speed";
            }

            if (mt.UnitSetId == UnitSet.TemperatureSetId)
            {
                return "Temperature";
            }

            if (mt.UnitSetId == UnitSet.PositionSetId)
            {
                return "Position";
            }

            // Measurement types on the voltage unit set are grouped under the "Gap" preference.
            if (mt.UnitSetId == UnitSet.VoltageSetId)
            {
                return "Gap";
            }

            if (mt.MeasurementGroupId == MeasurementGroup.BandpassGroupId || mt.MeasurementGroupId == MeasurementGroup.EnvelopedGroupId)
            {
                return "Bandpass";
            }

            if (mt.MeasurementGroupId == MeasurementGroup.CylinderPressureGroupId)
            {
                return "CylinderPressure";
            }

            if (mt.MeasurementGroupId == MeasurementGroup.PrimaryGroupId)
            {
                return "Direct";
            }

            if (mt.MeasurementGroupId == MeasurementGroup.Not1xGroupId)
            {
                return "NX";
            }

            if (mt.MeasurementGroupId == MeasurementGroup.RodPositionGroupId)
            {
                return "Position";
            }

            // This type is checked by its id because it is not in any of the groups tested above.
            if (measTypeId == MeasurementType.Aero1XTrackingFilterBPAccelTypeId) // Special Case for Aero 1X Tracking Filtered Bandpass (this type is not assigned to any relevant group)
            {
                return "Direct";
            }

            return Other;
        }

        protected static string GetNX(Guid measurementId, IProvider assetProvider)
        {
            // The order is read at DateTime.MaxValue, meaning the latest value. A missing value
            // falls back to 0F, which maps to "NX".
            var nVal = assetProvider.GetAttributeValue(measurementId, "N", DateTime.MaxValue) ?? 0F;
            var nString = string.Empty;

            if (nVal.IsNotNull())
            {
                nString = nVal.ToString();
            }

            // Only the exact strings "1" and "2" give "1X" and "2X". Every other N, including a
            // fractional one, gives "NX".
            return nString.Equals("1", StringComparison.InvariantCultureIgnoreCase) ? "1X" : nString.Equals("2", StringComparison.InvariantCultureIgnoreCase) ? "2X" : "NX";
        }

        public static bool PreferredMeasurement(Guid measurementId, IProvider assetProvider)
        {
            string measFilterName = GetMeasurementFilterName(measurementId, assetProvider);
            return IsPreferred(measFilterName);
        }

        private static bool IsPreferred(string measFilterName)
        {
            var measFilter = Normevex.Core.Client.Helpers.All.AllStores[Stores.MeasurementFilterStore].All(new ControlPreference())
                .FirstOrDefault(mf => mf.Name.Equals(measFilterName, StringComparison.InvariantCultureIgnoreCase));
            // Normally the user's selected measurement filter preference decides. When
            // IgnorePreferenceSetting is set, a fixed TrendFilters name list is used instead.
            // Names are matched case-insensitively either way.
            return (!IgnorePreferenceSetting && measFilter != null && measFilter.IsSelected) || (IgnorePreferenceSetting && TrendFilters.Any(x => x.Equals(measFilterName, StringComparison.InvariantCultureIgnoreCase)));
        }

        private static IEnumerable<Relationship> GetSpeeds(IEnumerable<Guid> a)
        {
            // The true argument is passed straight to GetSpeedReferenceRelationships for every
            // trend trace's speed relationships.
            return GetSpeedReferenceRelationships(a, true);
        }
    }
}
