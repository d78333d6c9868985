/*
 * Builds data-table plots and a Bode amplitude-input variant from location data. RetrievePlots
 * chooses the variants from the requested flags and hands each to GetOrCreateOrUpdate with a
 * builder. The builder reuses a matching original plot or creates one, then adds a container per
 * point or measurement and traces under it. The timeLockList field is rebuilt from the original
 * plot before each build and read while primary traces are created, so lock states carry over to
 * the rebuilt traces. Compensation relationships are only possible for non-primary N-order traces
 * of the data table.
 */
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service;
using Normevex.Core.Subscribers;
using Normevex.CoreDisplay.Model;
using Normevex.CoreDisplay.Plots;
using Normevex.CoreDisplay.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;



namespace Normevex.CoreDisplay.Factory
{
    /// <summary>
    /// Gets its providers and stores from BaseFactory; RelevantFlags limits which requested plot
    /// flags it reacts to.
    /// </summary>
    public class DataTableFactory : BaseFactory
    {
        /// <summary>
        /// Maps a primary trace title to its lock state, taken from the previous unflagged plot of
        /// the type being built; it is replaced on each build, so it only reflects the latest plot
        /// type.
        /// </summary>
        private IDictionary<string, bool> timeLockList;

        public DataTableFactory(IProvider provider, IStore preferenceStore, IStore locationStore, IActiveReferenceData refData) 
            : base(preferenceStore, provider, locationStore, refData)
        {
            // Compensated is kept so it survives the mask in RetrievePlots and reaches CreateTrace
            // and IsCompensated, although it never selects a plot on its own.
            RelevantFlags = (uint)(PlotTypes.DataTable | PlotTypes.Compensated | PlotTypes.BodeAmpInput);
        }

        protected override IList<Plot> RetrievePlots(uint plotFlags, Location rootLocation, Location currentContext, FactoryLocations locations, IList<Plot> origPlots)
        {
            var res = new List<Plot>();

            // Masking drops flags that are not in RelevantFlags, e.g. DataTable|Compensated plus
            // any unrelated flag becomes DataTable|Compensated.
            uint relFlags = plotFlags & RelevantFlags;

            // The context falls back to rootLocation when no current context is set; a newly
            // created plot takes its LocationId from it.
            if (plotFlags.HasFlag(PlotTypes.DataTable))
                res.Append(GetOrCreateOrUpdate(relFlags, f => BuildDataTable(origPlots, relFlags, PlotTypes.DataTable, locations.Points.ToList(), locations.Measurements.ToList(), currentContext.IsNotNull() ? currentContext : rootLocation), origPlots));

            // The Bode variant is keyed on BodeAmpInput alone but still builds with relFlags; a
            // Compensated flag has no effect there because every Bode trace is created with
            // useOriginal true.
            if (plotFlags.HasFlag(PlotTypes.BodeAmpInput))
            {
                var assetLocation = GetAsset(locations);

                // Unless exactly one asset is found, no Bode plot is produced.
                if (assetLocation.IsNotNull())
                {
                    IList<Location> assetPoints = GetPointsOfAsset(assetLocation);
                    // Bode plots use the asset's own points, no measurement containers, and the
                    // asset as context.
                    res.Append(GetOrCreateOrUpdate((uint)PlotTypes.BodeAmpInput, f => BuildDataTable(origPlots, relFlags, PlotTypes.BodeAmpInput, assetPoints, new List<Location>(), assetLocation), origPlots));
                }
            }
            return res;
        }

        private IList<Location> GetPointsOfAsset(Location assetLocation)
        {
            IList<Location> assetPoints = new List<Location>();

            // Takes at most the first 50 point elements of the asset; a null asset yields an empty
            // list.
            if (assetLocation.IsNotNull())
                assetPoints.Append(AssetProvider.GetElements(assetLocation.AssetId, NormevexAFElementType.Point).Take(50));

            return assetPoints;
        }

        /// <summary>
        /// Ignores selectedLocations and queries the event service with LocationStore and
        /// AssetProvider; zero or several assets both give null.
        /// </summary>
        private Location GetAsset(FactoryLocations selectedLocations)
        {
            Location assetLoc = null;

            IList<Location> locations = BaseEventService.FindAssetsForSelectedPoints(LocationStore, AssetProvider);

            if (locations.Count == 1)
                assetLoc = locations[0];

            return assetLoc;
        }

        /// <summary>
        /// Returns a one-element list; the lock list must be refreshed before GetPlot because
        /// CreateChannel reads it through GetLockState.
        /// </summary>
        private IList<Plot> BuildDataTable(IList<Plot> originalPlots, uint plotFlags, PlotTypes plotType, IList<Location> pointLocations, IList<Location> measLocations, Location context)
        {
            var res = new List<Plot>();

            UpdateTimeLockList(originalPlots, plotType);

            Plot plot = GetPlot(originalPlots, plotFlags, plotType, pointLocations, measLocations, context);
            // A Bode plot is never marked compensated, even when the Compensated flag is present.
            plot.IsCompensated = plotFlags.HasFlag(PlotTypes.Compensated) && plotType == PlotTypes.DataTable;
            res.Add(plot);

            return res;
        }

        private void UpdateTimeLockList(IList<Plot> originalPlots, PlotTypes plotType)
        {
            // Only the first unflagged original plot of the same type contributes.
            Plot orPlot = originalPlots.FirstOrDefault(p => !p.IsFlagged && p.Type == plotType);
            timeLockList = new Dictionary<string, bool>();
            if (orPlot != null)
            {
                foreach (var t in orPlot.Traces)
                {
                    // Only traces named Primary are recorded, and on a repeated title the first
                    // trace's state wins, since Add would throw on a duplicate key.
                    if (!timeLockList.ContainsKey(t.TraceTitle) && t.Name == "Primary")
                    {
                        timeLockList.Add(t.TraceTitle, t.IsLocked);
                    }
                }
            }
        }

        /// <summary>
        /// Reuses the original plot of this type when the base overload finds one, keeping its Id
        /// and location; otherwise a new plot with a fresh Id is anchored to the context.
        /// </summary>
        private Plot GetPlot(IList<Plot> originalPlots, uint types, PlotTypes plotType, IList<Location> pointLocations, IList<Location> measLocations, Location context)
        {
            Plot plot = GetPlot(originalPlots, plotType);
            if (plot == null)
            {
                plot = new Plot(plotType)
                {
                    Id = Guid.NewGuid(),
                    LocationId = context.Id,
                    NameId = "DataTable",
                    Title = plotType.Name().Translate()
                };
            }

            foreach (var point in pointLocations)
            {
                var components = CreateChannel(types, point, plot.Id, plotType);
                // Containers are pulled out so they are also registered in plot.Containers; the
                // other components only go into PlotComponents.
                var conts = components.OfType<Container>().ToList();
                plot.PlotComponents.Append(components);
                conts.Each(c => { plot.Containers.Add(c); });
            }

            foreach (var meas in measLocations)
            {
                CreateMeasurementContainer(types, plotType, plot.Id, plot, meas);
            }

            return plot;
        }

        /// <summary>
        /// Gives a measurement its own container labelled with its NameAndPath and one Primary
        /// trace that always uses the simple value relationship.
        /// </summary>
        private void CreateMeasurementContainer(uint types, PlotTypes plotType, Guid plotId, Plot plot, Location meas)
        {
            var components = new List<Record>();

            // Unlike CreateChannel, only the machine order is passed as the first argument here.
            Container chan = Container.Create(AssetProvider.GetMachineOrder(meas.AssetId),
                meas,
                plotType,
                meas.NameAndPath,
                meas.NameAndPath);
            chan.PlotId = plotId;
            chan.AssetId = meas.AssetId;
            chan.Scale = Scale.CreateFromScaleType(ScaleType.Empty);
            components.Append(chan);

            // For a machine arrangement the measurement name becomes the child source of the value
            // relationship; for other types it stays empty.
            CreateTrace(types, meas, true, components, chan, meas.AssetId, "Primary", 0, meas.AssetType == NormevexAFElementType.MachineArrangement ? meas.Name : string.Empty);
            plot.Containers.Add(chan);
            plot.PlotComponents.Append(components);
        }

        /// <summary>
        /// Builds one container for the point plus traces for its child measurements, returning
        /// container, traces and relationships together for GetPlot to split.
        /// </summary>
        private IList<Record> CreateChannel(uint types, Location location, Guid plotId, PlotTypes plotType)
        {
            var components = new List<Record>();

            string order = AssetProvider.GetMachineOrder(location.AssetId);

            // The machine order and point name are joined with no separator, e.g. order "2" and
            // name "DE" give "2DE".
            Container chan = Container.Create((order + location.Name),
                                        location,
                                        plotType,
                                        location.Name,
                                        location.Name);
            chan.PlotId = plotId;
            chan.AssetId = location.AssetId;
            chan.Scale = Scale.CreateFromScaleType(ScaleType.Empty);
            components.Append(chan);

            
            // Child measurements are matched by ParentId equal to the point's AssetId, scanning
            // all stored locations for each point.
            var tmpPoints = LocationStore.All(new Location()).Where(loc => (loc.AssetType == NormevexAFElementType.Measurement) && (loc.ParentId == location.AssetId)).ToList();
            List<Guid> points = tmpPoints.ConvertAll(loc => loc.AssetId);
            int version = AssetProvider.GetVersion();
            foreach (Guid element in points)
            {
                bool isPrimary = Convert.ToBoolean(AssetProvider.GetAttributeValue(element, "Is Primary", AssetProvider.GetServerTime()));
                string measurementType = (string)AssetProvider.GetAttributeValue(element, "Measurement Type", AssetProvider.GetServerTime());
                Guid measurementTypeId = Guid.Empty;

                // Measurement Type Id is only read on version 12 or later; earlier versions leave
                // measurementTypeId as Guid.Empty.
                if (version >= 12)
                {
                    object id = AssetProvider.GetAttributeValue(element, "Measurement Type Id", AssetProvider.GetServerTime());

                    if (id.IsNotNull())
                    {
                        measurementTypeId = (Guid) id;
                    }
                }

                // A missing N attribute counts as 0, which sends the measurement to the
                // named-trace branch below.
                float nVal = (float)(AssetProvider.GetAttributeValue(element, "N", AssetProvider.GetServerTime()) ?? 0f);

                // Non-primary measurements with non-zero N become order traces; in a data table
                // they pass useOriginal false and can receive compensation relationships, while in
                // a Bode plot they keep the simple relationship with order 8.
                if (nVal != 0 && !isPrimary)
                {
                    // Only orders 1 and 2 keep their number, e.g. N=2 with type "nXPhase" gives
                    // "2Phase" and N=3 gives "N".
                    string n = nVal == 1f || nVal == 2f ? nVal.ToString() : "N";
                    // ToLower makes the match case-insensitive.
                    if (measurementType.ToLower().Contains("nxphase"))
                    {
                        n += "Phase";
                    }
                    CreateTrace(types, location, plotType == PlotTypes.BodeAmpInput, components, chan, element, n, (plotType == PlotTypes.BodeAmpInput) ? 8 : 0);
                }
                else
                {
                    // Primary measurements are named Primary whatever their type; others take the
                    // Measurement Type text, replaced by Gap when the type id matches the gap
                    // type.
                    if (measurementTypeId == MeasurementType.GapTypeId)
                    {
                        measurementType = "Gap";
                    }
                    CreateTrace(types, location, true, components, chan, element, isPrimary ? "Primary" : measurementType, (plotType == PlotTypes.BodeAmpInput) ? 8 : 0);
                }

                if (isPrimary)
                {
                    // Picks the first trace whose ChildId matches this measurement element.
                    var trace = components.OfType<Trace>().FirstOrDefault(t => t.ChildId == element);

                    if (trace.IsNotNull())
                    {
                        // The lookup uses the new trace's TraceTitle, so a lock carries over only
                        // when it equals a title stored from the original plot.
                        trace.IsLocked = GetLockState(trace.TraceTitle, plotType);
                        var speedLink = AssetProvider.GetAttributeValue(element, "Speed Reference ID", AssetProvider.GetServerTime());
                        // A speed link holding Guid.Empty counts as absent; Equals compares
                        // against the boxed value.
                        if (speedLink != null && !speedLink.Equals(Guid.Empty))
                        {
                            // In a Bode plot the speed becomes a SampleSpeed relationship with
                            // order 8, matching the Bode measurement relationships; otherwise it
                            // becomes its own Speed trace in the same container.
                            if (plotType == PlotTypes.BodeAmpInput)
                            {
                                var sampSpeedRel = new Relationship
                                {
                                    Id = Guid.NewGuid(),
                                    ParentId = trace.Id,
                                    ChildId = (Guid)speedLink,
                                    TypeId = DataReference.HasSampleSpeed,
                                    Order = 8,
                                    RelationshipType = RelationshipTypes.SampleSpeed,
                                    Name = "Speed",
                                    ChildSource = string.Empty
                                };
                                trace.Relationships.Add(sampSpeedRel);
                                // Adding it to components as well lets the relationship reach
                                // PlotComponents.
                                components.Add(sampSpeedRel);
                            }
                            else
                            {
                                CreateTrace(types, location, true, components, chan, (Guid)speedLink, "Speed", 0);
                            }
                        }
                    }
                }
            }

            return components;

        }

        /// <summary>
        /// Defaults to locked for Bode plots and unlocked otherwise, then prefers any stored state,
        /// e.g. Bode with a stored false gives false, and a data table with no entry gives false.
        /// </summary>
        private bool GetLockState(string primaryTraceTitle, PlotTypes plotType)
        {
            bool ret = (plotType == PlotTypes.BodeAmpInput);
            if (timeLockList != null)
            {
                ret = timeLockList.ContainsKey(primaryTraceTitle) ? timeLockList[primaryTraceTitle] : ret;
            }
            return ret;
        }

        /// <summary>
        /// Returns one HasValue relationship to the element, carrying the caller's order and child
        /// source.
        /// </summary>
        private List<Relationship> GetSimpleRelation(Guid element, int order = 0, string child_source = "")
        {
            var relations = new List<Relationship>();

            // For total measurement amplitude as a single time series
            relations = new List<Relationship>
            {
                new Relationship
                {
                    Id = Guid.NewGuid(),
                    Name = "measurement",
                    ChildId = element,
                    TypeId = DataReference.HasValue,
                    Order = order,
                    ChildSource = child_source
                }
            };

            return relations;
        }

        /// <summary>
        /// Returns four relationships to the same element, amplitude and phase at order 0 then
        /// slow-roll amplitude and phase at order 2, so amplitude is first when CreateTrace picks
        /// the scale.
        /// </summary>
        private List<Relationship> GetCompensationRelation(Guid element)
        {
            var relations = new List<Relationship>();

            var amplitude = new Relationship
            {
                Id = Guid.NewGuid(),
                Name = "amplitude",
                ChildId = element,
                TypeId = DataReference.HasAmplitude,
                Order = 0,
                RelationshipType = RelationshipTypes.BodeAmpplitudeCompensation
            };

            var phase = new Relationship
            {
                Id = Guid.NewGuid(),
                Name = "phase",
                ChildId = element,
                TypeId = DataReference.HasPhase,
                Order = 0,
                RelationshipType = RelationshipTypes.BodeAmpplitudeCompensation
            };

            // Slow roll amplitude
            var slowRollAmplitude = new Relationship
            {
                Id = Guid.NewGuid(),
                Name = "ampSlowRoll",
                ChildId = element,
                TypeId = DataReference.HasAmplitude,
                Order = 2,
                RelationshipType = RelationshipTypes.BodeAmpplitudeCompensation
            };
            // Slow roll phase 
            var slowRollPhase = new Relationship
            {
                Id = Guid.NewGuid(),
                Name = "phaseSlowRoll",
                ChildId = element,
                TypeId = DataReference.HasPhase,
                Order = 2,
                RelationshipType = RelationshipTypes.BodeAmpplitudeCompensation
            };

            // Original relationships
            var originalRelations = new List<Relationship> { amplitude, phase };
            // Slow roll relationship
            var slowRollRelations = new List<Relationship> { slowRollAmplitude, slowRollPhase };
            // Concat and add to relations
            originalRelations.AddRange(slowRollRelations);
            relations = originalRelations;

            return relations;
        }


        /// <summary>
        /// Compensation relationships are used only when useOriginal is false, the Compensated flag
        /// is set and References holds a RunState time source; otherwise one value relationship is
        /// used.
        /// </summary>
        private void CreateTrace(uint types, Location location, bool useOriginal, List<Record> components, Container channel, Guid element, string name, int order = 0, string child_source = "")
        {
            // Simple relationship to point attribute - Target derived time series (timestamps from the measurement points)
            // See if we are compensated
            List<Relationship> relations = !useOriginal && types.HasFlag(PlotTypes.Compensated)
                                                        && References.IsNotNull() && References.Get(TimeSources.RunState).IsNotNull()
                                                ? GetCompensationRelation(element)
                                                : GetSimpleRelation(element, order, child_source);

            // The scale type comes from the first relationship and always uses the DataTable plot
            // type, even for Bode traces.
            var scale = Core.Domain.CMS.Scale.CreateFromScaleType(GetPreferredScaleType(relations.First(), PlotTypes.DataTable));
            // Each trace gets a new Palette.
            Trace trace = CreateTrace(element, channel.Id, location, new Palette(), name, relations, scale);
            trace.SupportsNoData = false;
            trace.Active = true;
            trace.ConverterTypeId = DataConverterReference.DataTableType;
            // The trace is linked to its channel, and components receive the trace followed by its
            // relationships.
            channel.Traces.Add(trace);
            components.Append(trace).Append(relations);
        }
    }
}
