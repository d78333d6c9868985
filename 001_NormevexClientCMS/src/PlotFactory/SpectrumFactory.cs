/*
 * Builds spectrum, waterfall and cascade plot descriptions for a location context from asset data,
 * and reuses the ids of plots and containers that already exist. RetrievePlots masks the requested
 * flags to those relevant to the container type fixed at construction, then passes the work to
 * CreatePlots through the base class's GetOrCreateOrUpdate. CreatePlots first pairs the first and
 * last child points of each bearing into full-spectrum plots. It then gives every remaining point,
 * and every waveform's uncovered parent, its own spectrum plots, using shared location lists so no
 * point is plotted twice. Each plot gets a container and a trace with waveform relationships,
 * along with chosen axis scale types, a data converter, and optional integration, overlay and
 * marker traces. The isOverlayOn field is set by RetrievePlots and read while plots are built, so
 * a plot built outside a RetrievePlots call sees the value from the last call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Client.CMS.DataConverters;
using Normevex.Client.CMS.Extensions;
using Normevex.CoreDisplay.Extensions;
using Normevex.Client.CMS.Services;
using System.Collections.ObjectModel;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Core.Service;
using Normevex.CoreDisplay.Plots;

namespace Normevex.Client.CMS.PlotFactory
{
    /// <summary>
    /// Plot factory for one spectral container type. Which of Spectrum, CascadeSpectral or
    /// WaterfallSpectral it serves is fixed by the constructor argument, and that choice drives
    /// flag masking, axis choice and relationship types throughout.
    /// </summary>
    public class SpectrumFactory : BaseFactory
    {
        /// <summary>
        /// The plot type this factory builds. It is compared with exact equality in several places,
        /// so Spectrum, CascadeSpectral and WaterfallSpectral each take their own branches.
        /// </summary>
        private readonly PlotTypes containerType;
        /// <summary>
        /// Snapshot of IsOverlayOn &amp;&amp; OverlayApplies, taken at the start of each
        /// RetrievePlots call. CreateFullSpectrumPlot and CreateSpectrumPlot add an overlay trace
        /// only while it is true; before the first call it is false.
        /// </summary>
        private bool isOverlayOn;
        /// <summary>
        /// Lets the owner switch overlays off for this factory even when IsOverlayOn is set. The
        /// constructor starts it at true.
        /// </summary>
        public bool OverlayApplies { get; set; }

        /// <summary>
        /// Tells the base class that plots from this factory may be sorted.
        /// </summary>
        public override bool IsSortSupported => true;

        public SpectrumFactory(IProvider provider, IStore preferenceStore, IStore locationStore, PlotTypes containerType, IActiveReferenceData references)
            : base(preferenceStore, provider, locationStore, references)
        {
            OverlayApplies = true;

            this.containerType = containerType;

            // Only the Spectrum mask keeps AsynchronousSpectral. For cascade and waterfall
            // containers that bit is therefore cleared by the mask in RetrievePlots, so WantsSync,
            // when preferences are ignored, always asks for synchronous waveforms.
            if (this.containerType == PlotTypes.Spectrum)
            {
                RelevantFlags = (uint)(PlotTypes.Spectrum | PlotTypes.Compensated | PlotTypes.FullSpectrum | PlotTypes.Integrated | PlotTypes.AsynchronousSpectral);
            }
            else if (this.containerType == PlotTypes.CascadeSpectral)
            {
                RelevantFlags = (uint)(PlotTypes.CascadeSpectral | PlotTypes.Compensated | PlotTypes.FullSpectrum | PlotTypes.Integrated);
            }
            else
            {
                RelevantFlags = (uint)(PlotTypes.WaterfallSpectral | PlotTypes.Compensated | PlotTypes.FullSpectrum | PlotTypes.Integrated);
            }
        }

        protected override IList<Plot> RetrievePlots(uint plotFlags, Location rootLocation, Location currentContext, FactoryLocations locations, IList<Plot> originalPlots)
        {
            // A request that doesn't include this factory's own plot type yields an empty list, so
            // several factories can receive the same flags and only the matching one builds plots.
            if (plotFlags.HasFlag(containerType) == false)
            {
                return new List<Plot>();
            }

            // Both lists start empty on each call and are filled by CreatePlots through the lambda
            // below. They record which points already have a full-spectrum or single spectrum
            // plot.
            IList<Location> fullSpectrumLocations = new List<Location>();
            IList<Location> spectrumLocations = new List<Location>();
            var waveformLocations = locations.Waveforms.ToList();
            // Example: for a Spectrum factory, flags Spectrum | Integrated | WaterfallSpectral
            // become Spectrum | Integrated, because WaterfallSpectral is outside RelevantFlags.
            var types = plotFlags & RelevantFlags;
            var controlPreference = All.AllStores[Stores.Preference].All(new SpectrumPreference()).FirstOrDefault();
            isOverlayOn = IsOverlayOn && OverlayApplies;

            // The stored preference can add the full-spectrum bit even when the caller didn't ask
            // for it. With IgnorePreferenceSetting set, only the caller's masked flags count.
            if (IgnorePreferenceSetting == false && controlPreference != null && controlPreference.IsShowFullSpectrum)
            {
                types |= (uint)PlotTypes.FullSpectrum;
            }

            // The lambda ignores its argument and casts the masked bits back to PlotTypes for
            // CreatePlots.
            return GetOrCreateOrUpdate(types, (c) => CreatePlots(currentContext, locations, originalPlots, (PlotTypes)types, fullSpectrumLocations, spectrumLocations, waveformLocations), originalPlots);
        }

        private IList<Plot> CreatePlots(Location currentContext, FactoryLocations locations, IList<Plot> origPlots, PlotTypes types, IList<Location> fullSpectrumLocations, IList<Location> spectrumLocations, List<Location> waveformLocations)
        {
            var plots = new List<Plot>();

            // First pass: a bearing gets a full-spectrum plot from its first and last child
            // locations. A bearing with one child uses that location as both probes, and any
            // middle children fall through to the point pass.
            if (types.HasFlag(PlotTypes.FullSpectrum))
            {
                foreach (var bearing in locations.Bearings)
                {
                    var firstLocation = bearing.ChildLocations.FirstOrDefault();
                    var lastLocation = bearing.ChildLocations.LastOrDefault();

                    if (firstLocation != null && lastLocation != null && HasSyncWaveform(firstLocation) && HasSyncWaveform(lastLocation))
                    {
                        var plot = CreateFullSpectrumPlot(types, bearing, firstLocation, lastLocation, origPlots, containerType.Name());
                        if (plot != null)
                        {
                            // Full-spectrum plots are pinned to the maximum sample count and
                            // locked against changes to it.
                            plot.SampleCount = int.MaxValue;
                            plot.AllowSampleCountChange = false;
                            plot.LocationId = currentContext.Id;
                            plots.Add(plot);
                            // Both probes are recorded only after a plot is built, so a pair
                            // rejected by CreateFullSpectrumPlot still gets single plots in the
                            // next loop.
                            fullSpectrumLocations.Add(firstLocation);
                            fullSpectrumLocations.Add(lastLocation);
                        }
                    }
                }
            }

            // Second pass: each point not used by a full-spectrum plot gets one plot per chosen
            // waveform. The point is recorded in spectrumLocations even when BuildSpectrumPlots
            // returns no plots.
            foreach (var point in locations.Points)
            {
                var isFullSpectrum = fullSpectrumLocations.Any((s) => s == point);

                if (isFullSpectrum == false)
                {
                    spectrumLocations.Add(point);
                    var spectrumPlots = BuildSpectrumPlots(types, point, containerType, origPlots, containerType.Name());
                    foreach (var spectrumPlot in spectrumPlots)
                    {
                        spectrumPlot.LocationId = currentContext.Id;
                        plots.Add(spectrumPlot);
                    }
                }
            }

            // Third pass: a waveform whose parent point is not yet covered still gets that parent
            // plotted, once. Adding the parent to spectrumLocations makes later waveforms of the
            // same parent skip it.
            foreach (var waveform in waveformLocations)
            {
                var wfParentId = AssetProvider.GetParent(waveform.AssetId);
                // Matching here is by AssetId, while the point pass above compares locations with
                // ==.
                var isFullSpectrum = spectrumLocations.Any((s) => s.AssetId == wfParentId) || fullSpectrumLocations.Any((s) => s.AssetId == wfParentId);

                if (isFullSpectrum == false)
                {
                    var point = AssetProvider.GetElement(wfParentId);
                    // A parent id that GetElement can't resolve gives null, and that waveform is
                    // skipped.
                    if (point != null)
                    {
                        spectrumLocations.Add(point);
                        var spectrumPlots = BuildSpectrumPlots(types, point, containerType, origPlots, containerType.Name());
                        foreach (var spectrumPlot in spectrumPlots)
                        {
                            spectrumPlot.LocationId = currentContext.Id;
                            plots.Add(spectrumPlot);
                        }
                    }
                }
            }

            // Waterfall and cascade plots turn off auto-scale padding on every one of their
            // containers.
            foreach (var plot in plots.Where(p => HasManyWaveforms(p.Type)))
            {
                plot.Containers.Each(c => c.PadAutoScale = false);
            }

            return plots;
        }

        /// <summary>
        /// True when either multi-waveform type bit is set. It is called with the container type, a
        /// plot's type or a flag set.
        /// </summary>
        private static bool HasManyWaveforms(PlotTypes types)
        {
            return types.HasFlag(PlotTypes.WaterfallSpectral) || types.HasFlag(PlotTypes.CascadeSpectral);
        }

        /// <summary>
        /// Picks the A-side relationship type. The multi-waveform id is used only for raw data in a
        /// waterfall or cascade container; computed data, and every Spectrum container, use the
        /// spectral waveform id.
        /// </summary>
        private Guid WaveformReferenceA(TimeSources source)
        {
            return HasManyWaveforms(containerType) && source == TimeSources.Raw ? DataReference.HasManyWaveformsA : DataReference.HasSpectralWaveformA;
        }

        /// <summary>
        /// B-side counterpart of WaveformReferenceA, following the same choice rule.
        /// </summary>
        private Guid WaveformReferenceB(TimeSources source)
        {
            return HasManyWaveforms(containerType) && source == TimeSources.Raw ? DataReference.HasManyWaveformsB : DataReference.HasSpectralWaveformB;
        }

        /// <summary>
        /// Reduces a flag set to one category, with cascade taking precedence over waterfall and
        /// Spectrum as the fallback. For example, WaterfallSpectral | Compensated gives
        /// WaterfallSpectral, and Compensated alone gives Spectrum.
        /// </summary>
        private static PlotTypes GetSpectralCategory(PlotTypes types)
        {
            if (types.HasFlag(PlotTypes.CascadeSpectral))
            {
                return PlotTypes.CascadeSpectral;
            }
            else if (types.HasFlag(PlotTypes.WaterfallSpectral))
            {
                return PlotTypes.WaterfallSpectral;
            }
            else
            {
                return PlotTypes.Spectrum;
            }
        }

        /// <summary>
        /// Builds one full-spectrum plot for a bearing from two probe points. It returns null when
        /// either probe lacks a waveform of the wanted kind or the preferred unit is voltage. The
        /// name argument becomes the container's NameId prefix.
        /// </summary>
        private Plot CreateFullSpectrumPlot(PlotTypes types, Location bearing, Location point1, Location point2, IList<Plot> originalPlots, string name = "Time")
        {
            // The sync choice comes from WantsSync, and MakeFullSpectrumTrace calls WantsSync and
            // GetWaveforms again with the same inputs, so both find the same waveform pair.
            var wantSync = WantsSync(types);
            var isCompensated = IsCompensated(types, wantSync);

            // A pair without a waveform of the wanted kind on both probes has no full spectrum, and
            // its points get single plots.
            var waveforms = GetWaveforms(point1, point2, wantSync);
            if (waveforms.Item1 == Guid<IAsset>.Empty || waveforms.Item2 == Guid<IAsset>.Empty)
            {
                return null;
            }

            var newPlot = MakeFullSpectrumBasePlot(bearing, isCompensated, wantSync, name, originalPlots);

            // Takes the first container component, which MakeFullSpectrumBasePlot adds, and also
            // lists it in Containers. First throws if no container component exists.
            var newContainer = newPlot.ContainerPlotComponents.First();
            newPlot.Containers.Add(newContainer);

            var newTrace = MakeFullSpectrumTrace(
                point1,
                point2,
                types,
                bearing,
                wantSync,
                TimeSources.Raw,
                "SpectrumTrace",
                new Normevex.CoreDisplay.ViewModels.Palette());

            newTrace.ContainerId = newContainer.Id;
            newContainer.Traces.Add(newTrace);

            newPlot.PlotComponents.Add(newTrace);
            newPlot.PlotComponents.Append(newTrace.Relationships);

            // The y scale type is derived from the first Relationship among the plot components,
            // combined with the spectral category of the flags.
            var cat = GetSpectralCategory(types);
            var scaleType = GetPreferredScaleType(newPlot.PlotComponents.OfType<Relationship>().FirstOrDefault(), cat);

            // A voltage unit rejects the whole full-spectrum plot, and the trace built above is
            // discarded with it. CreatePlots then gives both probes single plots.
            if (scaleType.UnitId == Unit.VoltageId)
            {
                return null;
            }

            // Integration needs the Integrated flag, a velocity or acceleration unit set and an
            // integrable first waveform. Only then is the unit switched, for example from
            // acceleration to velocity.
            newPlot.IsIntegrated = types.HasFlag(PlotTypes.Integrated) && IsIntegrable(scaleType) && IsWaveformTypeIntegrable(waveforms.Item1);
            if (newPlot.IsIntegrated)
            {
                scaleType = ConvertToIntegratedUnit(PreferenceStore, scaleType);
            }

            newContainer.Scale = Scale.CreateFromScaleType(scaleType);
            newContainer.UnitId = scaleType.UnitId;
            // Each trace in the container gets its own scale object built from the same scale
            // type. It gets the spectrum sub-unit only when the plot is integrated.
            newContainer.Traces.Each(t =>
            {
                t.Scale = Scale.CreateFromScaleType(scaleType);
                t.UnitId = scaleType.UnitId;

                if (newPlot.IsIntegrated)
                {
                    t.SubUnitId = scaleType.SpectrumSubUnitId;
                }
            });

            if (isOverlayOn)
            {
                AddOverlayTrace(newPlot, newContainer, newTrace, "OverlayTimeTrace");
            }

            return newPlot;
        }

        /// <summary>
        /// Finds the previous full-spectrum plot for the bearing by asset and name, or creates one,
        /// then adds a fresh container to its components.
        /// </summary>
        private Plot MakeFullSpectrumBasePlot(Location bearing, bool isCompensated, bool wantSync, string name, IList<Plot> oldPlots)
        {
            // The "true" suffix marks a full-spectrum name; CreateSpectrumPlot appends "false" to
            // its names instead.
            var plotName = GetWaveformTypeName(wantSync, bearing.AssetId) + "true";
            var newPlot = BaseFactory.GetPlot(oldPlots, containerType, bearing.AssetId, plotName);
            // Taken before the null check. GetOldOrNewContainerId gives a new id when there is no
            // old plot, and otherwise the old plot's first container id, so the rebuilt container
            // keeps its identity.
            var containerId = GetOldOrNewContainerId(newPlot);

            if (newPlot == null)
            {
                newPlot = new Plot(containerType)
                {
                    Id = Guid.NewGuid(),
                    AutoX = true,
                    AssetId = bearing.AssetId,
                    IsFull = true,
                    AssetPath = bearing.NameAndPath,
                    NameId = containerType.Name(),
                    Description = plotName
                };
            }

            // These three settings apply to reused plots as well as new ones.
            newPlot.IsFull = true;
            newPlot.IsCompensated = isCompensated;
            newPlot.Title = bearing.Name;

            var targetContainer = new Container
            {
                Id = containerId,
                PlotId = newPlot.Id,
                NameId = name + "Container",
                Name = bearing.NameAndPath,
                Title = bearing.Name,
                Traces = new ObservableCollection<Trace>(),
                NumberOfMajorTicks = 4,
                Type = containerType,
                ChildId = bearing.AssetId
            };

            newPlot.PlotComponents.Add(targetContainer);

            return newPlot;
        }

        /// <summary>
        /// Returns, for each point, the first waveform-settings id whose "Is Synchronous" attribute
        /// matches wantSync. When none matches on a point, FirstOrDefault yields the default value
        /// for that side.
        /// </summary>
        private Tuple<Guid<IAsset>, Guid<IAsset>> GetWaveforms(Location point1, Location point2, bool wantSync)
        {
            var wfs1 = AssetProvider.GetGuids(point1.AssetId, NormevexAFElementType.WaveformSettings);
            var wfs2 = AssetProvider.GetGuids(point2.AssetId, NormevexAFElementType.WaveformSettings);

            Guid<IAsset> wantedId1;
            Guid<IAsset> wantedId2;

            if (wantSync)
            {
                wantedId1 = wfs1.FirstOrDefault((wf) => Convert.ToBoolean(AssetProvider.GetAttributeValue(wf, "Is Synchronous", AssetProvider.GetServerTime())));
                wantedId2 = wfs2.FirstOrDefault((wf) => Convert.ToBoolean(AssetProvider.GetAttributeValue(wf, "Is Synchronous", AssetProvider.GetServerTime())));
            }
            else
            {
                wantedId1 = wfs1.FirstOrDefault((wf) => !Convert.ToBoolean(AssetProvider.GetAttributeValue(wf, "Is Synchronous", AssetProvider.GetServerTime())));
                wantedId2 = wfs2.FirstOrDefault((wf) => !Convert.ToBoolean(AssetProvider.GetAttributeValue(wf, "Is Synchronous", AssetProvider.GetServerTime())));
            }

            return Tuple.Create(wantedId1, wantedId2);
        }

        /// <summary>
        /// Follows the channel to its associated speed measurement, takes that element's parent and
        /// reads its rotation attribute at the given time.
        /// </summary>
        private DirectionOfRotation GetDirectionOfRotation(in Guid<IAsset> channelId, in DateTime serverTime)
        {
            var machine = GetAssociatedSpeedMeasurement(channelId);
            var shaft = AssetProvider.GetElement(machine.ParentId);
            return (DirectionOfRotation)AssetProvider.GetAttributeValue(shaft.AssetId, "Direction Of Rotation", serverTime);
        }

        /// <summary>
        /// Builds the data trace of a full-spectrum plot. It decides which of the two waveforms
        /// takes the reference role, attaches the raw pair relationships and, when activated, the
        /// computed ones, and then sets axis scales, converter and sub-unit.
        /// </summary>
        private Trace MakeFullSpectrumTrace(Location point1, Location point2, PlotTypes types, Location bearing, bool wantSync, TimeSources source, string name, Normevex.CoreDisplay.ViewModels.Palette palette)
        {
            // One server time is read once and used for all the attribute reads below.
            var now = AssetProvider.GetServerTime();
            var orr1 = (float)AssetProvider.GetAttributeValue(point1.AssetId, "Orientation", now);
            var drr1 = AssetProvider.GetAttributeValue(point1.AssetId, "Direction", now);
            var orr2 = (float)AssetProvider.GetAttributeValue(point2.AssetId, "Orientation", now);
            var drr2 = AssetProvider.GetAttributeValue(point2.AssetId, "Direction", now);

            var isYChannel = DataConverterHelpers.IsYChannel(orr1, (OrientationDirection)drr1, orr2, (OrientationDirection)drr2);

            var dorr = GetDirectionOfRotation(point1.AssetId, now);
            // Example: clockwise rotation with a Y-channel pair, or counter-clockwise rotation
            // with a non-Y pair, makes isReference true. In CreatePairReferences this gives the
            // first waveform the B type and the second the A type.
            var isReference = dorr == DirectionOfRotation.Clockwise && isYChannel;
            isReference = isReference || (dorr == DirectionOfRotation.CounterClockwise && !isYChannel);

            var waveforms = GetWaveforms(point1, point2, wantSync);
            var wf1 = waveforms.Item1;
            var wf2 = waveforms.Item2;

            var references = CreatePairReferences(isReference, wf1, wf2, source);
            // The user event relationship is requested with its flag true only for Spectrum
            // containers, not for waterfall or cascade.
            references.Append(GetUserEventRelationship(wf1, !HasManyWaveforms(containerType)));

            var isWaveformIntegrated = false;
            var isCompensated = IsCompensated(types, wantSync);

            var cat = GetSpectralCategory(types);
            // The first reference is always the first waveform's relationship, so the y scale
            // follows the first probe.
            var scaleType = GetPreferredScaleType(references.FirstOrDefault(), cat);
            var xScaleTypeId = GetXScaleTypeId(wantSync, types);
            var xScaleType = ScaleType.Resolve(xScaleTypeId);

            // This is the same three-part test that CreateFullSpectrumPlot uses for the plot's
            // IsIntegrated; here it selects the converter variant.
            if (types.HasFlag(PlotTypes.Integrated) && IsIntegrable(scaleType) && IsWaveformTypeIntegrable(wf1))
            {
                isWaveformIntegrated = true;
            }

            if (isCompensated == true && IsReferenceDataActivated(TimeSources.Computed))
            {
                // Only add reference timewave when user has activated it
                references.Append(CreatePairReferences(isReference, wf1, wf2, TimeSources.Computed));
            }

            var converterTypeId = FindConverterType(containerType, isCompensated, isWaveformIntegrated);

            var scale = Scale.CreateFromScaleType(scaleType);
            // The trace is created with an empty container id; CreateFullSpectrumPlot sets
            // ContainerId afterwards.
            var yCatPath = CreateTrace(bearing.AssetId, Guid.Empty, bearing, palette, name, references, scale, true);
            // The machine is looked up only when UseState is set; otherwise MachineName becomes an
            // empty string.
            var machine = UseState ? AssetProvider.FindMachine(point1.AssetId) : null;

            yCatPath.MachineName = machine?.Name ?? string.Empty;

            var wf1CatPath = AssetProvider.GetElement(wf1);
            yCatPath.TraceTitle = wf1CatPath.Name;
            yCatPath.SupportsNoData = false;
            yCatPath.XPath = "Frequency";
            yCatPath.Active = true;
            yCatPath.XScaleTypeId = xScaleType.Id;
            yCatPath.XScaleType = xScaleType;
            yCatPath.ConverterTypeId = converterTypeId;
            yCatPath.SubUnitId = (int)GetElementSubUnit(wf1, string.Empty);
            if (xScaleType != null)
            {
                yCatPath.XScaleUnitId = xScaleType.UnitId;
            }

            // The speed reference comes from the first waveform and the given time source. 3D
            // handling follows the container type.
            AddSpeedReferenceForDynamicPlots(wf1, yCatPath, false, containerType.Is3DPlot(), source);

            return yCatPath;
        }

        /// <summary>
        /// Maps plot type, compensation and integration to a data converter id. Spectrum uses the
        /// spectrum converters and any other type the multi-spectrum ones. Compensation switches to
        /// the compensated variants only when computed reference data exists. Without that data,
        /// Spectrum falls back to the invalid-compensation variants and other types keep the plain
        /// converter. Example: WaterfallSpectral, compensated, integrated and no computed data
        /// gives MultiSpectrumIntegratedType.
        /// </summary>
        public Guid<IDataConverter> FindConverterType(PlotTypes plotType, bool isCompensated, bool isIntegrated)
        {
            var converterTypeId = plotType == PlotTypes.Spectrum
                ? (isIntegrated ? DataConverterReference.SpectrumIntegratedType : DataConverterReference.SpectrumType)
                : (isIntegrated ? DataConverterReference.MultiSpectrumIntegratedType : DataConverterReference.MultiSpectrumType);

            var isComputedDataPresent = IsReferenceDataActivated(TimeSources.Computed);

            if (isCompensated)
            {
                if (isComputedDataPresent)
                {
                    converterTypeId = plotType == PlotTypes.Spectrum
                        ? (isIntegrated ? DataConverterReference.SpectrumIntegratedCompType : DataConverterReference.SpectrumCompType)
                        : (isIntegrated ? DataConverterReference.MultiSpectrumIntegratedCompType : DataConverterReference.MultiSpectrumCompType);
                }
                else
                {
                    converterTypeId = plotType == PlotTypes.Spectrum
                        ? (isIntegrated ? DataConverterReference.SpectrumIntegratedInvalidCompType : DataConverterReference.SpectrumInvalidCompType)
                        : converterTypeId;
                }
            }

            return converterTypeId;
        }

        /// <summary>
        /// With preferences ignored, synchronous data is wanted unless AsynchronousSpectral is set.
        /// Otherwise the stored spectrum preference's OrderOfRunningSpeed decides and the flags are
        /// not consulted; a new default preference is used when none is stored.
        /// </summary>
        private static bool WantsSync(PlotTypes types)
        {
            if (IgnorePreferenceSetting)
            {
                return !types.HasFlag(PlotTypes.AsynchronousSpectral);
            }

            var pref = All.AllStores[Stores.Preference].All(new SpectrumPreference()).FirstOrDefault() ?? new SpectrumPreference();

            return pref.OrderOfRunningSpeed;
        }

        /// <summary>
        /// Chooses an orders axis for synchronous data and a frequency axis otherwise, per spectral
        /// category. For example, CascadeSpectral with wantSync false gives CascadeFrequencyId.
        /// </summary>
        public static Guid<ScaleType> GetXScaleTypeId(bool wantSync, PlotTypes plotType)
        {
            Guid<ScaleType> xScaleTypeId;
            switch (GetSpectralCategory(plotType))
            {
                case PlotTypes.Spectrum:
                    xScaleTypeId = wantSync ? ScaleType.SpectrumOrdersId : ScaleType.SpectrumFrequencyId;
                    break;
                case PlotTypes.WaterfallSpectral:
                    xScaleTypeId = wantSync ? ScaleType.WaterfallOrdersId : ScaleType.WaterfallFrequencyId;
                    break;
                case PlotTypes.CascadeSpectral:
                    xScaleTypeId = wantSync ? ScaleType.CascadeOrdersId : ScaleType.CascadeFrequencyId;
                    break;
                // GetSpectralCategory returns only the three values handled above, so this branch
                // is not reached.
                default:
                    throw new ArgumentOutOfRangeException(nameof(plotType));
            }

            return xScaleTypeId;
        }

        /// <summary>
        /// Builds two relationships that share one Order taken from the time source, which keeps
        /// raw and computed pairs apart. wf1IsReference swaps which waveform gets the A type and
        /// which gets the B type; wf1's relationship is always first in the list.
        /// </summary>
        private List<Relationship> CreatePairReferences(bool wf1IsReference, in Guid<IAsset> wf1, in Guid<IAsset> wf2, TimeSources source)
        {
            var references = new List<Relationship>
            {
                new Relationship
                {
                    Id = Guid.NewGuid(),
                    ChildId = wf1,
                    TypeId = wf1IsReference ? WaveformReferenceB(source) : WaveformReferenceA(source),
                    Order = (int)source,
                    RelationshipType = RelationshipTypes.Computed,
                    Name = "Waveform"
                },
                new Relationship
                {
                    Id = Guid.NewGuid(),
                    ChildId = wf2,
                    TypeId = wf1IsReference ? WaveformReferenceA(source) : WaveformReferenceB(source),
                    Order = (int)source,
                    RelationshipType = RelationshipTypes.Computed,
                    Name = "Waveform"
                }
            };

            return references;
        }

        /// <summary>
        /// Returns the spectrum plots for one point, one per selected waveform setting. A point
        /// with no waveform settings, or a null result, gives an empty list.
        /// </summary>
        private List<Plot> BuildSpectrumPlots(PlotTypes types, Location point, PlotTypes containerType, IList<Plot> origPlots, string name = "Time")
        {
            var spectrumPlots = new List<Plot>();

            var wfs = AssetProvider.GetGuids(point.AssetId, NormevexAFElementType.WaveformSettings);
            if (wfs == null || wfs.Any() == false)
            {
                return spectrumPlots;
            }

            try
            {
                var isSyncPresent = wfs.Any(wf => Convert.ToBoolean(AssetProvider.GetAttributeValue(wf, "Is Synchronous", DateTime.MaxValue)));

                foreach (var wf in wfs)
                {
                    var isSync = Convert.ToBoolean(AssetProvider.GetAttributeValue(wf, "Is Synchronous", DateTime.MaxValue));

                    var wantsSync = WantsSync(types);
                    // A waveform is selected when its sync state matches WantsSync, when it is the
                    // point's only waveform, or when the point has no synchronous waveform at all.
                    // Example: two async waveforms with sync wanted are both plotted; two sync
                    // waveforms with async wanted are both skipped.
                    bool wantedSpectrumType = (wantsSync && isSync) || wfs.Count == 1 || !isSyncPresent
                                           || (!wantsSync && !isSync);

                    if (wantedSpectrumType)
                    {
                        // Compensation is judged from this waveform's own sync state, not from
                        // WantsSync.
                        var plot = CreateSpectrumPlot(types, point, containerType, name, IsCompensated(types, isSync), wf, isSync, origPlots);

                        if (plot != null)
                        {
                            var container = plot.ContainerPlotComponents.FirstOrDefault();
                            // A plot is dropped when it has exactly one component, has no
                            // container, or its first container's unit is voltage.
                            if (plot.PlotComponents.Count != 1 && container != null && container.UnitId != Unit.VoltageId)
                            {
                                spectrumPlots.Add(plot);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop; it is logged and the plots gathered so far are
                // returned.
                ex.Log("Yo");
            }

            return spectrumPlots;
        }

        /// <summary>
        /// Compensation needs both the Compensated flag and a synchronous waveform.
        /// </summary>
        private bool IsCompensated(PlotTypes types, bool isWfSync)
        {
            return types.HasFlag(PlotTypes.Compensated) && isWfSync;
        }

        /// <summary>
        /// Builds or refreshes the single-waveform spectrum plot for one point and waveform. It
        /// returns null for a cascade plot that has no speed reference. The overlay decision reads
        /// isOverlayOn from the last RetrievePlots call.
        /// </summary>
        public  Plot CreateSpectrumPlot(PlotTypes types, Location point, PlotTypes plotType, string name, bool isCompensated, in Guid<IAsset> wf, bool isWfSync, IList<Plot> originalPlots)
        {
            // The name combines the point's description, the sync kind and "false", the
            // counterpart of the "true" suffix on full-spectrum names.
            var plotName = GetWaveformTypeName(isWfSync, point.AssetId) + "false";
            var catPath = AssetProvider.GetElement(wf);
            var references = new List<Relationship>
            {
                new Relationship
                {
                    Id = Guid.NewGuid(),
                    ChildId = wf,
                    TypeId = HasManyWaveforms(plotType)
                    ? DataReference.HasManyWaveforms
                    : DataReference.HasSpectralWaveform,
                    Order = 0,
                    RelationshipType = RelationshipTypes.Computed,
                    Name = "Waveform"
                }
            };

            references.Append(GetUserEventRelationship(wf, !HasManyWaveforms(containerType)));

            // The old plot is matched by the waveform element's asset id, so each waveform on a
            // point keeps its own plot across rebuilds.
            Plot plot = BaseFactory.GetPlot(originalPlots, plotType, catPath.AssetId, plotName) ?? new Plot(plotType)
            {
                Id = Guid.NewGuid(),
                AutoX = true,
                AssetId = catPath.AssetId,
                AssetPath = catPath.NameAndPath,
                NameId = plotType.Name(),
                SampleCount = int.MaxValue,
                AllowSampleCountChange = false,
                Description = plotName
            };

            plot.IsCompensated = isCompensated;
            // Example: a point named P1 and a waveform named W1 give the title P1\W1.
            plot.Title = point.Name + (@"\") + catPath.Name;
            var containerId = GetOldOrNewContainerId(plot);

            // Unlike the full-spectrum path, the y scale type here uses plotType itself rather
            // than its spectral category.
            var yScaleType = GetPreferredScaleType(references.FirstOrDefault(), plotType);

            bool isWaveformIntegrated;
            if (types.HasFlag(PlotTypes.Integrated) && IsIntegrable(yScaleType) && IsWaveformTypeIntegrable(catPath.AssetId))
            {
                isWaveformIntegrated = true;
            }
            else
            {
                isWaveformIntegrated = false;
            }

            if (isWaveformIntegrated)
            {
                yScaleType = ConvertToIntegratedUnit(PreferenceStore, yScaleType);
            }

            var scale = Scale.CreateFromScaleType(yScaleType);

            var xScaleTypeId = GetXScaleTypeId(isWfSync, plotType);
            var xScaleType = ScaleType.Resolve(xScaleTypeId);

            // A new container is built on every call, but it reuses the old container id from
            // GetOldOrNewContainerId.
            var container = new Container
            {
                Id = containerId,
                PlotId = plot.Id,
                NameId = name + "Container",
                NumberOfMajorTicks = 4,
                Type = plotType,
                Name = point.Name,
                Title = point.NameAndPath,
                ChildId = point.AssetId,
                Scale = scale,
                UnitId = yScaleType.UnitId
            };

            // The computed relationship points at the same waveform with Order 1, after the raw
            // one at Order 0.
            if (isCompensated == true && IsReferenceDataActivated(TimeSources.Computed))
            {
                // Only add reference timewave when user has activated it
                references.Add(new Relationship
                {
                    Id = Guid.NewGuid(),
                    ChildId = wf,
                    TypeId = DataReference.HasSpectralWaveform,
                    Order = 1,
                    RelationshipType = RelationshipTypes.Computed,
                    Name = "Waveform"
                });
            }

            // The converter follows the factory's container type rather than the plotType
            // argument.
            var converterTypeId = FindConverterType(containerType, isCompensated, isWaveformIntegrated);

            var yCatPath = CreateTrace(point.AssetId, container.Id, point, new Normevex.CoreDisplay.ViewModels.Palette(), "SpectrumTrace", references, scale, true);
            yCatPath.TraceTitle = catPath.Name;
            yCatPath.SupportsNoData = false;
            yCatPath.XPath = "Frequency";
            yCatPath.XScaleTypeId = xScaleType.Id;
            yCatPath.XScaleType = xScaleType;
            yCatPath.ConverterTypeId = converterTypeId;
            // The element's own sub-unit; it is replaced by the spectrum sub-unit further down
            // when the plot is integrated.
            yCatPath.SubUnitId = (int)GetElementSubUnit(catPath.AssetId, string.Empty);
            if (xScaleType != null)
            {
                yCatPath.XScaleUnitId = xScaleType.UnitId;
            }

            var speedReference = AddSpeedReferenceForDynamicPlots(wf, yCatPath, false, plotType.Is3DPlot());

            // A cascade plot with no speed reference is dropped before anything is attached to it,
            // and BuildSpectrumPlots skips the null.
            if (plotType == PlotTypes.CascadeSpectral && (speedReference == null || speedReference.Any() == false))
            {
                return null;
            }

            plot.IsCompensated = isCompensated;
            plot.IsIntegrated = isWaveformIntegrated;

            plot.PlotComponents.Append(yCatPath.Relationships);
            plot.PlotComponents.Add(yCatPath);
            container.Traces.Add(yCatPath);
            // Setpoint marker traces are added only to Spectrum plots.
            if (plotType == PlotTypes.Spectrum)
            {
                AppendAssetMarkerTraces(plot, container, point, yCatPath);
            }

            plot.PlotComponents.Add(container);
            // This loop runs after marker traces have joined the container, so when integrated
            // they also receive the spectrum sub-unit.
            container.Traces.Each(t =>
            {
                if (plot.IsIntegrated)
                {
                    t.SubUnitId = yScaleType.SpectrumSubUnitId;
                }
            });

            // Overlays are never added to waterfall or cascade plots.
            if (isOverlayOn && HasManyWaveforms(plot.Type) == false)
            {
                AddOverlayTrace(plot, container, yCatPath, "OverlayTimeTrace");
            }

            return plot;
        }

        /// <summary>
        /// Adds marker traces for setpoint frequencies found beside the point. This happens only
        /// when the "ShowRebMarkersToggle" control preference exists and is selected; a missing
        /// preference is logged as an error and nothing is added.
        /// </summary>
        private void AppendAssetMarkerTraces(Plot plot, Container container, Location point, Trace dataTrace)
        {
            var controlPreference = PreferenceStore.All(new ControlPreference()).FirstOrDefault(x => x.Name == "ShowRebMarkersToggle");
            if (controlPreference == null)
            {
                Log.AtError("Control preference 'ShowRebMarkersToggle' not found");
                return;
            }

            if (controlPreference.IsSelected == false)
            {
                return;
            }

            var parent = AssetProvider.GetParent(point.AssetId);
            // Searches the point's parent for elements in the "Setpoint Frequency" category.
            // Finding none is only logged, and the loop below then does nothing.
            var frequencyElements = AssetProvider.GetElements(parent, "Setpoint Frequency");

            if (frequencyElements.Count == 0)
            {
                Log.AtInfo($"Found no elements with category '{"Setpoint Frequency"}'");
            }

            foreach (var frequencyElement in frequencyElements)
            {
                var attributes = AssetProvider.GetAttributes(frequencyElement.AssetId, false, string.Empty);

                if (attributes.Count == 0)
                {
                    Log.AtInfo($"Found no attributes in asset '{frequencyElement.Name}'");
                    continue;
                }

                // The first attribute tagged "Setpoint Speed" supplies the speed for every marker
                // of this element. Elements with no attributes, or with no such attribute, are
                // skipped.
                var speedFlag = attributes.FirstOrDefault(x => x.CategoryStrings.Contains("Setpoint Speed"));
                if (speedFlag == null)
                {
                    Log.AtInfo($"Found no attribute with category '{"Setpoint Speed"}' in asset {frequencyElement.Name}");
                    continue;
                }

                var traces = new ObservableCollection<Trace>();
                // Builds one marker trace per frequency-tagged attribute, each pairing the shared
                // speed relationship with its own frequency relationship.
                foreach (var attribute in attributes.Where(x => x.CategoryStrings.Contains("Setpoint Frequency")))
                {
                    var freqRelationship = new Relationship
                    {
                        Id = Guid.NewGuid(),
                        ChildId = frequencyElement.AssetId,
                        ChildSource = attribute.Name,
                        TypeId = DataReference.HasSpectralWaveform,
                        RelationshipType = RelationshipTypes.Computed
                    };

                    var speedRelationship = new Relationship
                    {
                        Id = Guid.NewGuid(),
                        ChildId = frequencyElement.AssetId,
                        ChildSource = speedFlag.Name,
                        TypeId = DataReference.HasSpeed,
                        RelationshipType = RelationshipTypes.Computed
                    };

                    var relationships = new List<Relationship>
                    {
                        speedRelationship,
                        freqRelationship
                    };

                    // Marker traces reuse the data trace's y scale type with a Hertz sub-unit, and
                    // its x scale type below, so they share the data trace's axes.
                    var traceDescription = CreateTrace(
                        frequencyElement.AssetId,
                        container.Id,
                        frequencyElement,
                        attribute.Name,
                        relationships,
                        dataTrace.ScaleType,
                        SubUnits.Hertz);

                    traceDescription.LineStyle = 5;
                    traceDescription.ConverterTypeId = DataConverterReference.AssetMarkerType;
                    traceDescription.XPath = "Double";
                    traceDescription.YPath = "Frequency";
                    traceDescription.TraceTitle = frequencyElement.Name;
                    traceDescription.XScaleTypeId = dataTrace.XScaleType.Id;
                    traceDescription.XScaleType = dataTrace.XScaleType;

                    // The setpoint frequency unit follows the spectrum frequency scale type, and
                    // is switched to CPM for a HistorianCPM connection.
                    traceDescription.RebFreqUnitId = ScaleType.Resolve(ScaleType.SpectrumFrequencyId).UnitId;
                    if (AssetProvider.ConnectionType == ConnectionType.HistorianCPM)
                    {
                        traceDescription.RebFreqUnitId = Unit.CPMId;
                    }

                    plot.PlotComponents.Append(traceDescription.Relationships);
                    plot.PlotComponents.Add(traceDescription);
                    plot.HasBearings = true;
                    traces.Add(traceDescription);
                }

                // Markers of one element join the container together, after all of that element's
                // attributes are processed.
                container.Traces.Append(traces);
            }
        }

        /// <summary>
        /// Returns the first container id of an existing plot, or a new id when the plot is null or
        /// has no containers. This keeps container ids stable when a plot is rebuilt.
        /// </summary>
        private Guid GetOldOrNewContainerId(Plot oldPlot)
        {
            var containerId = Guid.NewGuid();

            if (oldPlot?.ContainerPlotComponents != null && oldPlot.ContainerPlotComponents.Any())
            {
                containerId = oldPlot.ContainerPlotComponents.First().Id;
            }

            return containerId;
        }

        private string GetWaveformTypeName(bool isWfSync, in Guid<IAsset> assetId)
        {
            // Plot names differ by sync kind, so a point's synchronous and asynchronous plots are
            // looked up separately.
            return GetDescription(assetId) + (isWfSync ? "Sync" : "Async");
        }

        private bool IsWaveformTypeIntegrable(in Guid<IAsset> wfId)
        {
            // A missing "Measurement Type Id" attribute, or one that doesn't parse as a Guid,
            // leaves this true; otherwise MeasurementType decides.
            bool isIntegrable = true; // Return true(legacy) if no attribute found

            var phaseMeasurementType = AssetProvider.GetAttributeValue(wfId, "Measurement Type Id", AssetProvider.GetServerTime());
            if (phaseMeasurementType != null && Guid.TryParse(phaseMeasurementType.ToString(), out var measurementTypeId))
            {
                isIntegrable = MeasurementType.IsWaveformIntegrable(measurementTypeId);
            }

            return isIntegrable;
        }

        /// <summary>
        /// Only velocity and acceleration unit sets count as integrable.
        /// </summary>
        private static bool IsIntegrable(ScaleType scaleType)
        {
            return scaleType.UnitSetId == UnitSet.VelocitySetId || scaleType.UnitSetId == UnitSet.AccelerationSetId;
        }

        /// <summary>
        /// Acceleration integrates to velocity, and any other unit set maps to displacement. It
        /// looks up a stored scale type with the same PlotTypes and the target unit set. When none
        /// is found it logs an error and returns the input unchanged, so the plot keeps the
        /// unintegrated unit.
        /// </summary>
        public static ScaleType ConvertToIntegratedUnit(IStore preferenceStore, ScaleType scaleType)
        {
            var integratedUnitSetId = scaleType.UnitSetId == UnitSet.AccelerationSetId ? UnitSet.VelocitySetId : UnitSet.DisplacementSetId;
            var integratedType = preferenceStore.All(new ScaleType()).FirstOrDefault(s => s.PlotTypes == scaleType.PlotTypes && s.UnitSetId == integratedUnitSetId);
            if (integratedType == null)
            {
                Log.AtError($"Could not determine integrated scale type for plot '{scaleType.PlotTypes}' using unit set '{scaleType.UnitSet.Name}': Unknown integrated scale type id '{integratedUnitSetId}'");
                return scaleType;
            }

            return integratedType;
        }

        /// <summary>
        /// After the base cloning step, each trace's sub-unit is reset to its scale type's spectrum
        /// sub-unit.
        /// </summary>
        protected override void UpdateClonedPlots(List<Plot> clonedPlots)
        {
            base.UpdateClonedPlots(clonedPlots);

            foreach (Plot p in clonedPlots)
            {
                foreach (Container c in p.Containers)
                {
                    foreach (Trace t in c.Traces)
                    {
                        t.SubUnitId = t.ScaleType.SpectrumSubUnitId;
                    }
                }
            }
        }

        /// <summary>
        /// Reference data counts as activated when the reference data service returns an entry for
        /// that time source.
        /// </summary>
        private bool IsReferenceDataActivated(TimeSources timeSource)
        {
            return ReferenceDataService.FindReferenceData(timeSource) != null;
        }
    }
}
