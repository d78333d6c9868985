using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Client.CMS.DataConverters;
using Normevex.CoreDisplay.ViewModels;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service;
using Normevex.CoreDisplay.Extensions;
using Normevex.CoreDisplay.Services;
using Normevex.CoreDisplay.Plots;
using Strings = Setpoint.Core.Strings;

namespace Normevex.Client.CMS.PlotFactory
{
    /// <summary>
    ///     This class represents the DataTable (individual channels and speed) plot.
    /// </summary>
    public class DataTableFactory : BaseFactory
    {
        private const string AeroVelocityChannel = "Aero Velocity";
        private const string PhaseTrace = "Phase";

        /// List of channels that may be displayed as Position channels (always by setting IsPositionChannel flag mostly done through dualbridgeID,
        /// but in some occurrences when dualbridge has measurement type id not correctly set MeasurementTypeID is used as well).
        private readonly List<string> positionChannels = new List<string>
                                                         {
                                                             Strings.Gen_CaseExpansion2ch,
                                                             Strings.Gen_DiffExpFlat,
                                                             Strings.Gen_DiffExpCompInputB,
                                                             Strings.Gen_DiffExpDualRampB,
                                                             Strings.Gen_ReverseRotation,
                                                             Strings.Gen_ReverseRotationB,
                                                             Strings.Gen_ZeroSpeedB
                                                         };

        /// <inheritdoc />
        public DataTableFactory(IProvider provider, IStore preferenceStore, IStore locationStore, IActiveReferenceData refData)
            : base(preferenceStore, provider, locationStore, refData)
        {
            RelevantFlags = (uint)(PlotTypes.DataTable | PlotTypes.DataTableAsset | PlotTypes.Filter);
        }

        public override bool IsSortSupported => true;
        public override bool UseState => false;

        /// <inheritdoc />
        protected override IList<Plot> RetrievePlots(uint plotFlags, Location rootLocation, Location currentContext, FactoryLocations locations, IList<Plot> originalPlots)
        {
            var plots = new List<Plot>();
            uint flags = plotFlags & RelevantFlags;
            if (plotFlags.HasFlag(PlotTypes.DataTable))
            {
                // The DataTableAsset bit is cleared so this point table is looked up and built
                // apart from the asset table below, while the Filter bit passes through.
                plots.Append(GetOrCreateOrUpdate(flags & ~(uint)PlotTypes.DataTableAsset, f => BuildDataTable(originalPlots, PlotTypes.DataTable, f,
                                                                            locations.Points.ToList(), locations.Measurements.ToList(),
                                                                            currentContext ?? rootLocation), originalPlots));
            }

            if (plotFlags.HasFlag(PlotTypes.DataTableAsset))
            {
                // The asset table is only built when the selected points belong to exactly one
                // asset; with none or several, no asset plot is returned.
                Location assetLocation = GetAsset();
                if (assetLocation != null)
                {
                    IList<Location> assetPoints = GetPointsOfAsset(assetLocation);
                    plots.Append(
                        GetOrCreateOrUpdate(
                            (uint)PlotTypes.DataTableAsset,
                            f => BuildDataTable(originalPlots, PlotTypes.DataTableAsset, f, assetPoints, new List<Location>(), assetLocation),
                            originalPlots));
                }
            }

            return plots;
        }

        /// <summary>
        /// Reads all points that are part of the given asset (up to 50)
        /// </summary>
        /// <param name="assetLocation"></param>
        /// <returns></returns>
        private IList<Location> GetPointsOfAsset(Location assetLocation)
        {
            IList<Location> result = new List<Location>();
            if (assetLocation != null)
            {
                var assetId = assetLocation.AssetId;
                // At most 50 points of the asset become channels; the rest are left out.
                result.Append(AssetProvider.GetElements(ref assetId, NormevexAFElementType.Point).Take(50));
            }

            return result;
        }

        /// <summary>
        /// Tries to determine what the loaded asset is based on loaded location.
        /// </summary>
        /// <returns></returns>
        private Location GetAsset()
        {
            Location result = null;
            var locations = BaseEventService.FindAssetsForSelectedPoints(LocationStore, AssetProvider, null);
            if (locations.Count == 1)
            {
                result = locations[0];
            }

            return result;
        }

        /// <summary>
        ///     convenience method as checking if we have a DataTableType plot or not must be done often
        /// </summary>
        /// <param name="originalPlots">
        ///     The list of plots that the new plot, if it did not exist before, would be appended to, if a
        ///     plot could not be found there this method will create a new plot.
        /// </param>
        /// <param name="pointLocations">
        ///     The locations (Points) that should be used as channels to plot.
        /// </param>
        /// <param name="measLocations">
        ///     The locations (Measurements) that should be used in the meas group and whether it should be shown.
        /// </param>
        /// <param name="context">Plot context</param>
        /// <param name="plotType">Type of plot (DataTable or DataTableAsset)</param>
        /// <param name="plotFlags">Plot Flags</param>
        /// <returns>
        ///     The Plot object that should be added to the UI.
        ///     The Plot may be a newly created one or an existing one, but always has all required Traces
        ///     and other sub-elements. Existing elements may have been changed.
        /// </returns>
        private IList<Plot> BuildDataTable(IList<Plot> originalPlots, PlotTypes plotType, uint plotFlags, IList<Location> pointLocations,
                                           IList<Location> measLocations, Location context)
        {
            var retVal = new List<Plot>();

            Plot plot = GetPlot(originalPlots, plotType, plotFlags, pointLocations, measLocations, context);
            // Filter compensation applies only to the point table, never to the asset table, even
            // when the Filter flag is set.
            plot.IsCompensated = plotFlags.HasFlag(PlotTypes.Filter) && plotType == PlotTypes.DataTable;

            retVal.Add(plot);
            return retVal;
        }

        /// <summary>
        /// Gets the plot instance for the defined inputs.
        /// Either a previously created instance, or a newly created plot.
        /// </summary>
        /// <param name="originalPlots">The plots collection which may contain the plot instance previously</param>
        /// <param name="plotType">The plot type.</param>
        /// <param name="plotFlags">The plot flags.</param>
        /// <param name="pointLocations">The point locations.</param>
        /// <param name="measLocations">The measurement locations.</param>
        /// <param name="context">The Plot context</param>
        /// <returns>Plot instance</returns>
        private Plot GetPlot(IList<Plot> originalPlots, PlotTypes plotType, uint plotFlags, IList<Location> pointLocations,
                             IList<Location> measLocations, Location context)
        {
            // An existing plot of this type is reused, and its channels and measurement containers
            // are added to it again on every call; new plots get a fresh id and the context
            // location.
            Plot plot = GetPlot(originalPlots, plotType, Guid<IAsset>.Empty, "");
            if (plot == null)
            {
                plot = new Plot(plotType);
                plot.Id = Guid.NewGuid();
                plot.LocationId = context.Id;
                plot.NameId = "DataTable";
                plot.Title = plotType.Name().Translate();
            }

            foreach (Location location in pointLocations)
            {
                // Channel records contain the container, its traces and their relationships; only
                // the containers go into plot.Containers, while all records go into
                // PlotComponents.
                IList<Record> channelRecordsList = CreateChannel(plotType, plotFlags, location, plot.Id);
                var containers = channelRecordsList.OfType<Container>().ToList();
                plot.PlotComponents.Append(channelRecordsList);
                containers.Each(c => plot.Containers.Add(c));
            }

            foreach (Location meas in measLocations)
            {
                CreateMeasurementContainer(plotType, plot.Id, plot, meas);
            }

            return plot;
        }

        /// <summary>
        /// Creates a measurement container into a given plot.
        /// </summary>
        /// <param name="plotType">Type of the plot.</param>
        /// <param name="plotId">The plot identifier.</param>
        /// <param name="plot">The plot instance.</param>
        /// <param name="meas">The measurement.</param>
        private void CreateMeasurementContainer(PlotTypes plotType, Guid plotId, Plot plot, Location meas)
        {
            var components = new List<Record>();
            var measAssetId = meas.AssetId;
            var measurement =
                Container.Create(GetDescription(AssetProvider.GetParent(ref measAssetId)) + "." + meas.Name, meas, plotType, meas.NameAndPath,
                                 meas.NameAndPath);
            measurement.PlotId = plotId;
            measurement.AssetId = meas.AssetId;
            measurement.Scale = Scale.CreateFromScaleType(ScaleType.Empty);
            components.Append(measurement);
            CreateScalarTrace(plotType, meas, components, measurement, meas.AssetId, "Primary", 0,
                              meas.AssetType == NormevexAFElementType.Measurement ? meas.Name : string.Empty);
            plot.Containers.Add(measurement);
            plot.PlotComponents.Append(components);
        }

        /// <summary>
        /// Creates the channel.
        /// </summary>
        /// <param name="plotType">Type of the plot.</param>
        /// <param name="plotFlags">The plot flags.</param>
        /// <param name="location">The location.</param>
        /// <param name="plotId">The plot identifier.</param>
        /// <returns></returns>
        private IList<Record> CreateChannel(PlotTypes plotType, uint plotFlags, Location location, Guid plotId)
        {
            var components = new List<Record>();

            string description = GetDescription(location.AssetId);
            Container channel = Container.Create(description, location, plotType, location.Name, location.Name);
            channel.PlotId = plotId;
            channel.AssetId = location.AssetId;
            channel.Scale = Scale.CreateFromScaleType(ScaleType.Empty);
            components.Append(channel);

            // Measurements are taken from the location store, so only those under this point that
            // are already loaded there get traces.
            IList<Location> measurements =
                LocationStore.All(new Location()).Where(l => l.AssetType == NormevexAFElementType.Measurement && l.ParentId == location.AssetId)
                             .ToList();
            int version = AssetProvider.GetVersion();
            // Asset-table traces use relationship order 8, point-table traces order 0.
            bool referenceDataTable = plotType == PlotTypes.DataTableAsset;

            foreach (Location meas in measurements)
            {
                var elementId = meas.AssetId;
                bool isPrimary = Convert.ToBoolean(AssetProvider.GetAttributeValue(ref elementId, "Is Primary", AssetProvider.GetServerTime(), null, false, null));
                string measurementType = (string)AssetProvider.GetAttributeValue(ref elementId, "Measurement Type", AssetProvider.GetServerTime(), null, false, null);
                Guid measurementTypeId = Guid.Empty;

                string elementName = AssetProvider.GetName(ref elementId);

                // GetAttributeValue takes the id by ref, so the channel id is copied into a local
                // and reset before the second read.
                var channelAssetId = channel.AssetId;
                object channelTypeValue = AssetProvider.GetAttributeValue(ref channelAssetId, "Channel Type", AssetProvider.GetServerTime(), null, false, null);
                channelAssetId = channel.AssetId;
                object dualBridgeTypeValue = AssetProvider.GetAttributeValue(ref channelAssetId, "Device Type", AssetProvider.GetServerTime(), null, false, null);
                // The "Measurement Type Id" attribute is only read at AF version 12 or later;
                // below that the id stays Guid.Empty, so no id-based rule further down can match.
                if (version >= 12)
                {
                    object measurementTypeIdValue = AssetProvider.GetAttributeValue(ref elementId, "Measurement Type Id", AssetProvider.GetServerTime(), null, false, null);
                    if (measurementTypeIdValue != null)
                    {
                        measurementTypeId = (Guid)measurementTypeIdValue;
                    }
                }

                // A missing "N" attribute reads as 0 and takes the scalar branch. A stored value
                // that is not a boxed float fails the cast here.
                float nMeasurementTypeInt = (float)(AssetProvider.GetAttributeValue(ref elementId, "N", AssetProvider.GetServerTime(), null, false, null) ?? 0f);
                if (nMeasurementTypeInt != 0)
                {
                    // Only 1 and 2 map to NX and NXX; any other non-zero N, such as 3, becomes the
                    // generic N filter, and the trace is then named "N" rather than after the
                    // number.
                    NXFilters filterPeriod = nMeasurementTypeInt switch
                                             {
                                                 1f => NXFilters.Filter1X,
                                                 2f => NXFilters.Filter2X,
                                                 _ => NXFilters.FilterNX
                                             };
                    // For N = 1 or 2 the trace name is the number itself, "1" or "2"; an nxphase
                    // measurement then gets "1Phase" or "2Phase".
                    string filterPeriodName = filterPeriod == NXFilters.FilterNX ? "N" : nMeasurementTypeInt.ToString();

                    // measurementType comes from an attribute cast to string and is null when a
                    // measurement with N set has no "Measurement Type".
                    if (measurementType != null && measurementType.ToLower().Contains("nxphase"))
                    {
                        filterPeriodName = filterPeriodName + PhaseTrace;
                    }

                    CreateNxTrace(plotType, plotFlags, location, components, channel, elementId, filterPeriod, filterPeriodName,
                                  referenceDataTable ? 8 : 0);
                }
                else
                {
                    var devicetype = dualBridgeTypeValue?.ToString();
                    bool isDualBridgeNetModule = devicetype == "MqttLicenseDeviceTypeBkvCollect".Translate();

                    // Gap and bias measurements are only primary on a device whose type equals
                    // Strings.MqttLicenseDeviceTypeBkvCollect, and only if already flagged
                    // primary; there the element name labels the trace, elsewhere the Gap string
                    // does.
                    if (measurementTypeId == MeasurementType.GapTypeId || measurementTypeId == MeasurementType.BiasTypeId)
                    {
                        measurementType = isDualBridgeNetModule ? elementName : Strings.Gap;
                        isPrimary = isDualBridgeNetModule && isPrimary;
                    }

                    // On an Aero Velocity channel the stored "Is Primary" flag is ignored; the
                    // bandpass measurement is always the primary and every other measurement never
                    // is.
                    if (channelTypeValue != null && channelTypeValue.ToString() == AeroVelocityChannel)
                    {
                        isPrimary = measurementTypeId == MeasurementType.AeroVelocityBandpassTypeId;
                    }

                    if ((measurementTypeId == MeasurementType.DifferentialExpansionDirectTypeId ||
                         measurementTypeId == MeasurementType.CaseExpansionDirectTypeId ||
                         measurementTypeId == MeasurementType.SpeedBTypeId) &&
                        channelTypeValue != null && positionChannels.Contains(channelTypeValue))
                    {
                        continue;
                    }

                    // A primary trace is named "Primary" so it can be told from the other traces
                    // of the channel; non-primary traces take the measurement type as their name.
                    CreateScalarTrace(plotType, location, components, channel, elementId, isPrimary ? "Primary" : measurementType,
                                      referenceDataTable ? 8 : 0, string.Empty, elementName);
                }

                if (isPrimary)
                {
                    // The trace just added is found by its asset id. Only the NX and scalar
                    // branches add traces, so with no trace for this element nothing is locked or
                    // linked to speed.
                    Trace mainTrace = components.OfType<Trace>().FirstOrDefault(t => t.PointId == elementId);

                    if (mainTrace != null)
                    {
                        // Primary traces are locked only in the asset table.
                        mainTrace.IsLocked = GetLockState(plotType);

                        // Find the SpeedAdc trace that references the data source of this DT trace. It is necessary to add
                        // as to include the information in the cvs.
                        object speedRefId = AssetProvider.GetAttributeValue(ref elementId, "Speed Reference ID", AssetProvider.GetServerTime(), null, false, null);
                        // Both null and an empty Guid mean the measurement has no speed reference.
                        if (speedRefId != null && !speedRefId.Equals(Guid.Empty))
                        {
                            // In an asset table the speed source is attached to the primary trace
                            // as a sample-speed relationship with order 8, matching the order of
                            // the asset table's traces; in a point table it becomes a separate
                            // "Speed" trace instead.
                            if (plotType == PlotTypes.DataTableAsset)
                            {
                                var relation = new Relationship
                                               {
                                                   Id = Guid.NewGuid(),
                                                   ParentId = mainTrace.Id,
                                                   ChildId = (Guid)speedRefId,
                                                   TypeId = DataReference.HasSampleSpeed,
                                                   Order = 8,
                                                   RelationshipType = RelationshipTypes.ShaftCenterlineRelationship,
                                                   Name = @"Speed",
                                                   ChildSource = string.Empty
                                               };
                                mainTrace.Relationships.Add(relation);
                                components.Add(relation);
                            }
                            else
                            {
                                CreateScalarTrace(plotType, location, components, channel, Guid<IAsset>.FromRaw((Guid)speedRefId), "Speed", 0);
                            }
                        }
                    }
                }
            }

            return components;
        }

        private static bool GetLockState(PlotTypes plotType)
        {
            return plotType == PlotTypes.DataTableAsset;
        }

        /// <summary>
        /// One "measurement" value relationship per scalar trace; its order and child source come
        /// from the caller.
        /// </summary>
        private static List<Relationship> GetSimpleRelation(in Guid<IAsset> element, int order, [NotNull] string childSource)
        {
            var relationships = new List<Relationship>();
            relationships.Add(new Relationship
                              {
                                  Id = Guid.NewGuid(),
                                  Name = "measurement",
                                  ChildId = element,
                                  TypeId = DataReference.HasValue,
                                  Order = order,
                                  ChildSource = childSource
                              });
            return relationships;
        }

        /// <summary>
        /// Amplitude and phase relationships are created twice, at order 0 for the live value and
        /// at order 2 for the slow-roll value, all of type Nx.
        /// </summary>
        private new static List<Relationship> GetNxCompensationRelationships(in Guid<IAsset> amplitudeElement, in Guid<IAsset> phaseElement)
        {
            var relationships = new List<Relationship>();

            var relationshipsNormal = new List<Relationship>();

            relationshipsNormal.Add(new Relationship
                                    {
                                        Id = Guid.NewGuid(),
                                        Name = "amplitude",
                                        ChildId = amplitudeElement,
                                        TypeId = DataReference.HasAmplitude,
                                        Order = 0,
                                        RelationshipType = RelationshipTypes.Nx
                                    });
            relationshipsNormal.Add(new Relationship
                                    {
                                        Id = Guid.NewGuid(),
                                        Name = "phase",
                                        ChildId = phaseElement,
                                        TypeId = DataReference.HasPhase,
                                        Order = 0,
                                        RelationshipType = RelationshipTypes.Nx
                                    });
            relationshipsNormal.Add(new Relationship
                                    {
                                        Id = Guid.NewGuid(),
                                        Name = "ampSlowRoll",
                                        ChildId = amplitudeElement,
                                        TypeId = DataReference.HasAmplitude,
                                        Order = 2,
                                        RelationshipType = RelationshipTypes.Nx
                                    });
            relationshipsNormal.Add(new Relationship
                                    {
                                        Id = Guid.NewGuid(),
                                        Name = "phaseSlowRoll",
                                        ChildId = phaseElement,
                                        TypeId = DataReference.HasPhase,
                                        Order = 2,
                                        RelationshipType = RelationshipTypes.Nx
                                    });
            relationships.AddRange(relationshipsNormal);
            return relationships;
        }

        /// <summary>
        /// An nX trace reads its measurement; on a compensated table it reads the point's nX
        /// amplitude and phase for the filter instead, live and at slow roll.
        /// </summary>
        private void CreateNxTrace(PlotTypes plotType, uint plotFlags, Location location, List<Record> components, Container channel,
                                   in Guid<IAsset> elementId, NXFilters filter, string name, int order)
        {
            var relationships = GetSimpleRelation(elementId, order, string.Empty);
            if (plotFlags.HasFlag(PlotTypes.Filter) && plotType == PlotTypes.DataTable)
            {
                relationships = GetNxCompensationRelationships(GetNxAmplitudeElementId(AssetProvider, location.AssetId, filter),
                                                               GetNxPhaseElementId(AssetProvider, location.AssetId, filter));
            }

            CreateTrace(plotType, name, elementId, location, components, channel, relationships);
        }

        private void
            CreateScalarTrace(PlotTypes plotType, Location location, List<Record> components, Container channel,
                              in Guid<IAsset> elementId, string name, int order = 0, string childSource = "", string specialInfo = "")
        {
            List<Relationship> relationships = GetSimpleRelation(elementId, order, childSource);
            CreateTrace(plotType, name, elementId, location, components, channel, relationships, specialInfo);
        }

        /// <summary>
        ///     Creates a trace individual and creates a DataReference record which is
        ///     what will be used to actually source data information.
        ///     The type of trace is determined with a sample trace definition.
        ///     It has all non sample specific properties.
        ///     The resulting DataReference  / Relationship object is added to the list of objects
        ///     to create and store.
        /// </summary>
        /// <param name="plotType">
        ///     PlotType of the plot that that this trace is being used.
        /// </param>
        /// <param name="element">
        ///     The element identifier for which the trace is being constructed for.
        /// </param>
        /// <param name="location">
        ///     The location is used in the creation of the trace id in those cases in which
        ///     the source of the trace (element id) is repeated.
        /// </param>
        /// <param name="components">
        ///     List of all components that are being created and eventually
        ///     will be stored in the Database.
        /// </param>
        /// <param name="channel">
        ///     The channel to which to add the trace.
        /// </param>
        /// <param name="name">
        ///     An identifying name for the new trace.
        /// </param>
        /// <param name="relationships">
        ///     The relationships.
        /// </param>
        /// <param name="specialInfo">
        ///     Additional description item
        /// </param>
        private void CreateTrace(PlotTypes plotType, string name, in Guid<IAsset> element, Location location, List<Record> components, Container channel,
                                 List<Relationship> relationships, string specialInfo = "")
        {
            // The scale is picked from the first relationship and always as for a point table,
            // whatever the plot type.
            Normevex.Core.Domain.CMS.ScaleType scaleType = GetPreferredScaleType(relationships.First(), PlotTypes.DataTable);
            Scale scale = Scale.CreateFromScaleType(scaleType);
            Trace trace = CreateTrace(element, channel.Id, location, new Palette(), name, relationships, scale, false);
            trace.Unit = scaleType.Unit;
            trace.UnitId = scaleType.UnitId;
            trace.SupportsNoData = false;
            trace.Active = true;
            // The converter is the point-table type only for DataTable; any other plot type gets
            // the reference-table converter.
            trace.ConverterTypeId = plotType == PlotTypes.DataTable ? DataConverterReference.DataTableType : DataConverterReference.ReferenceDataTableType;
            trace.Description = specialInfo;
            channel.Traces.Add(trace);
            // The trace and its relationships are added to components so they are stored together
            // with the channel.
            components.Append(trace).Append(relationships);
        }
    }
}
