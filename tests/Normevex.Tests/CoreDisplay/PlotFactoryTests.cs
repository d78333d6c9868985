using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Moq;
using Normevex.Client.CMS.DataConverters;
using Normevex.Client.CMS.PlotFactory;
using Normevex.Client.CMS.PlotFactory.Traces;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using Normevex.Core.Repository;
using Normevex.Core.Service;
using Normevex.Core.Threading;
using Normevex.Core.Wcf;
using Normevex.CoreDisplay.Factory;
using Normevex.CoreDisplay.Factory.Traces;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Plots;
using Normevex.CoreDisplay.Services;
using Normevex.CoreDisplay.ViewModels;
using Setpoint.Core.Repository;
using Setpoint.Core.Service.Adapter;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.CoreDisplay
{
    /// <summary>
    /// Plots from the factories: the factories CMSModule registers (LoadFactories) building the
    /// plots of a machine from the asset tree, and the rules they rest on (the flags each counts as
    /// relevant, the spectrum kinds, which element a trend trace is filed under and whether it is
    /// shown, which nX element and waveform an orbit or time trace reads, the spectrum's x scale,
    /// the report path, where the paginator puts the plots).
    /// </summary>
    public class PlotFactoryTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nvx-factory-" + Guid.NewGuid().ToString("N"));
        private readonly Dictionary<Stores, Store> stores = new Dictionary<Stores, Store>();
        private readonly Mock<IProvider> provider = new Mock<IProvider>();
        private readonly Mock<IActiveReferenceData> activeReferences = new Mock<IActiveReferenceData>();
        private readonly Dictionary<(Guid, string), object> attributes = new Dictionary<(Guid, string), object>();
        private readonly List<Location> elements = new List<Location>();

        private delegate object ValueLookup(in Guid<IAsset> assetId, string name, DateTime timestamp, object uom, bool getRaw, IBufferedDataRetrieval dataSource);
        private delegate Location ElementLookup(in Guid<IAsset> assetId);
        private delegate IList<Guid<IAsset>> GuidsLookup(in Guid<IAsset> rootId, NormevexAFElementType type);
        private delegate IList<Location> ElementsLookup(in Guid<IAsset> rootId, NormevexAFElementType type);
        private delegate Guid<IAsset> ParentLookup(in Guid<IAsset> assetId);
        private delegate string NameLookup(in Guid<IAsset> assetId);

        // The factories ask for a point's waveforms as Wave, WaveformSettings, WideWaveform or
        // Measurement elements: the asset tree here answers each with the point's waveforms.
        private static readonly NormevexAFElementType[] WaveformKinds = { NormevexAFElementType.Waveform, NormevexAFElementType.Wave, NormevexAFElementType.WaveformSettings, NormevexAFElementType.WideWaveform, NormevexAFElementType.Measurement };

        public PlotFactoryTests()
        {
            Directory.CreateDirectory(folder);
            var events = new RepositoryServiceEvents();
            var repository = new MemoryRepositoryService(() => events);
            Store NewStore(Stores key, params Record[] templates)
            {
                var store = new Store(new SimpleFactory<IRepositoryService>(repository, events), events, key, folder, templates.ToList());
                store.Start();
                return store;
            }

            // One preference store under the keys the records read, as the module keys one store
            // several ways; the UI store, whose control preferences the window edits and the
            // factories read (Trend); the locations of the current view and the factories'.
            var preferences = NewStore(Stores.Preferences, new MeasurementType(), new ControlPreference(), new ScaleType(), new SpectrumPreference(), new GeneralPreference(), new Unit(), new ReferenceData());
            foreach (var key in new[] { Stores.Preferences, Stores.Preference, Stores.MeasurementType, Stores.ControlPreference, Stores.ReferenceData })
            {
                stores[key] = preferences;
            }

            stores[Stores.Ui] = stores[Stores.Trend] = NewStore(Stores.Ui, new ControlPreference(), new ScaleType());

            Metadata.Store = preferences;
            foreach (var key in new[] { Stores.Application, Stores.Demo })
            {
                stores[key] = NewStore(key, new Location());
            }

            All.AllStores = stores.ToDictionary(s => s.Key, s => (IStore)s.Value);
            provider.Setup(p => p.GetAttributeValue(It.Ref<Guid<IAsset>>.IsAny, It.IsAny<string>(), It.IsAny<DateTime>(), It.IsAny<object>(), It.IsAny<bool>(), It.IsAny<IBufferedDataRetrieval>()))
                .Returns(new ValueLookup((in Guid<IAsset> id, string name, DateTime t, object u, bool r, IBufferedDataRetrieval d) =>
                    attributes.TryGetValue((id, name), out var value) ? value : null));
            provider.Setup(p => p.GetElement(It.Ref<Guid<IAsset>>.IsAny)).Returns(new ElementLookup((in Guid<IAsset> id) => Find(id)));
            provider.Setup(p => p.GetParent(It.Ref<Guid<IAsset>>.IsAny)).Returns(new ParentLookup((in Guid<IAsset> id) => Find(id)?.ParentId ?? Guid<IAsset>.Empty));
            provider.Setup(p => p.GetName(It.Ref<Guid<IAsset>>.IsAny)).Returns(new NameLookup((in Guid<IAsset> id) => Find(id)?.Name));
            provider.Setup(p => p.GetMachineOrder(It.Ref<Guid<IAsset>>.IsAny)).Returns(new NameLookup((in Guid<IAsset> id) => Find(id)?.Name));
            provider.Setup(p => p.IsTypeOf(It.IsAny<Location>(), It.IsAny<NormevexAFElementType>())).Returns((Location l, NormevexAFElementType t) => l?.AssetType == t);
            provider.Setup(p => p.GetElements(It.Ref<Guid<IAsset>>.IsAny, It.IsAny<NormevexAFElementType>()))
                .Returns(new ElementsLookup((in Guid<IAsset> id, NormevexAFElementType t) => Below(id).Where(e => e.AssetType == t).ToList()));
            provider.Setup(p => p.GetGuids(It.Ref<Guid<IAsset>>.IsAny, It.IsAny<NormevexAFElementType>()))
                .Returns(new GuidsLookup((in Guid<IAsset> id, NormevexAFElementType t) =>
                    Below(id).Where(e => e.AssetType == t || (e.AssetType == NormevexAFElementType.Waveform && WaveformKinds.Contains(t))).Select(e => e.AssetId).ToList()));
            Container.Provider = provider.Object;
        }

        private Location Find(Guid<IAsset> id)
        {
            return elements.FirstOrDefault(e => e.AssetId == id);
        }

        private IEnumerable<Location> Below(Guid<IAsset> id)
        {
            return id == Guid<IAsset>.Empty ? elements : elements.Where(e => e.ParentId == id).SelectMany(e => new[] { e }.Concat(Below(e.AssetId)));
        }

        /// <summary>An element of the asset tree, with its attributes, in the factories' location store.</summary>
        private Location Element(string name, NormevexAFElementType type, Location parent, params (string, object)[] values)
        {
            var location = new Location { Id = Guid.NewGuid(), AssetId = new Guid<IAsset>(Guid.NewGuid()), ParentId = parent?.AssetId ?? Guid<IAsset>.Empty, Name = name, AssetType = type };
            elements.Add(location);
            stores[Stores.Demo].Add(location);
            foreach (var (key, value) in values)
            {
                attributes[(location.AssetId, key)] = value;
            }

            return location;
        }

        /// <summary>The plot factories as CMSModule.LoadFactories registers them (events on).</summary>
        private List<IPlotFactory> Factories()
        {
            var (p, trend, demo, references) = (provider.Object, stores[Stores.Trend], stores[Stores.Demo], activeReferences.Object);
            return new List<IPlotFactory>
            {
                new TrendFactory(trend, p, demo),
                new TrendFactory(trend, p, demo) { TheType = PlotTypes.RawSignalLines },
                new TimelineFactory(p, trend, demo),
                new TransientFactory(p, trend, demo, references) { MaximumPoints = 50, RelevantFlags = 1280u },
                new TransientFactory(p, trend, demo, references) { MaximumPoints = 50, RelevantFlags = 3072u },
                new ShaftCenterLineFactory(p, trend, demo, references),
                new TemplatedPlotFactory(p, trend, demo),
                new SpectrumFactory(p, trend, demo, PlotTypes.Frequency_Spectrum, references),
                new SpectrumFactory(p, trend, demo, PlotTypes.Frequency_Waterfall, references) { OverlayApplies = false },
                new SpectrumFactory(p, trend, demo, PlotTypes.Frequency_Surface, references) { OverlayApplies = false },
                new AirGapFactory(p, trend, demo, references),
                new RotorProfileFactory(p, trend, demo, references),
                new StatorProfileFactory(p, trend, demo, references),
                new OrbitTimebaseFactory(p, trend, demo, references),
                new DataTableFactory(p, trend, demo, null),
                new EventFrameFactory(p, trend, demo) { RelevantFlags = 786432u },
                new EventFrameFactory(p, trend, demo) { RelevantFlags = 131072u },
                new RodPositionFactory(p, trend, demo, references),
                new RecipFactory(p, trend, demo, new List<ITraceFactory> { new GasForceTraceFactory(), new InertialLoadTraceFactory(), new RodLoadTraceFactory(), new RecipWaveformTraceFactory(PlotTypes.Recip_Waveform), new SegmentsTraceFactory(PlotTypes.Recip_Waveform) }, references, PlotTypes.Recip_Waveform),
                new RecipFactory(p, trend, demo, new List<ITraceFactory> { new RecipWaveformTraceFactory(PlotTypes.Recip_Integrity_Waveform), new AdiabaticPressureTraceFactory() }, references, PlotTypes.Recip_Integrity_Waveform),
            };
        }

        /// <summary>The records the client ships (preferences.met), read as its stores read it.</summary>
        private static IList<Record> Shipped()
        {
            using (var shipped = File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "preferences.met")))
            {
                return new MetFile(MetFileType.Any).Validate(shipped, false).ToObjects();
            }
        }

        /// <summary>
        /// A machine with a bearing (an X/Y probe pair, a synchronous waveform each) and a point
        /// with an overall and a speed measurement and a synchronous waveform; the scale types the
        /// plots resolve (the orders, the orbit displacement) are those the client ships.
        /// </summary>
        private (Location, Location, Location, Location, Location, Location, Location, Location) Machine()
        {
            stores[Stores.Preferences].AddMany(Shipped().OfType<ScaleType>());

            var machine = Element("Compressor", NormevexAFElementType.Machine, null);
            var bearing = Element("Bearing 1", NormevexAFElementType.Bearing, machine);
            var x = Element("1X", NormevexAFElementType.Train, bearing, ("Orientation", 45f), ("Direction", OrientationDirection.Left));
            var y = Element("1Y", NormevexAFElementType.Train, bearing, ("Orientation", 135f), ("Direction", OrientationDirection.Left));
            attributes[(bearing.AssetId, "BearingFirstId")] = x.AssetId.RawGuid;
            attributes[(bearing.AssetId, "BearingSecondId")] = y.AssetId.RawGuid;
            Element("1X Sync", NormevexAFElementType.Waveform, x, ("Is Synchronous", true));
            Element("1Y Sync", NormevexAFElementType.Waveform, y, ("Is Synchronous", true));
            var point = Element("Motor DE", NormevexAFElementType.Train, machine);
            var overall = Element("Overall", NormevexAFElementType.Measurement, point, ("Measurement Type Id", Type("Overall", UnitSet.VelocitySetId, MeasurementGroup.BandpassGroupId)));
            var speed = Element("Speed", NormevexAFElementType.Measurement, point, ("Measurement Type Id", Type("Speed", UnitSet.SpeedSetId)));
            var waveform = Element("DE Sync", NormevexAFElementType.Waveform, point, ("Is Synchronous", true));
            return (machine, bearing, x, y, point, overall, speed, waveform);
        }

        /// <summary>The plots the factories build for a location, as the report's plot factory asks them.</summary>
        private IList<Plot> CreatePlots(IEnumerable<IPlotFactory> factories, PlotTypes types, Location location)
        {
            var locations = FactoryLocations.GetLocations(location, stores[Stores.Demo]);
            return factories.SelectMany(f => f.CreatePlots((uint)types, location, location, locations, new List<Plot>())).ToList();
        }

        public void Dispose()
        {
            All.AllStores = null;
            Container.Provider = null;
            Metadata.Store = null;
            BaseFactory.IgnorePreferenceSetting = false;
            BaseFactory.TrendFilters = null;
            Directory.Delete(folder, true);
        }

        private Guid<IAsset> Measurement(Guid typeId, bool isPrimary = false, float? n = null, string measurementType = null)
        {
            var id = new Guid<IAsset>(Guid.NewGuid());
            attributes[(id, "Measurement Type Id")] = typeId;
            attributes[(id, "Is Primary")] = isPrimary;
            attributes[(id, "N")] = n;
            attributes[(id, "Measurement Type")] = measurementType;
            attributes[(id, "Is Synchronous")] = measurementType == "sync";
            return id;
        }

        private Guid Type(string name, Guid<UnitSet> unitSet = default, Guid group = default)
        {
            var type = new MeasurementType { Id = Guid.NewGuid(), Name = name, Description = name, UnitSetId = unitSet, MeasurementGroupId = group };
            stores[Stores.MeasurementType].Add(type);
            return type.Id;
        }

        [Fact]
        public void TheRegisteredFactoriesBuildAMachinesTrendSpectraOrbitTimebaseBodeAndPolar()
        {
            var (machine, bearing, x, y, point, overall, speed, waveform) = Machine();
            // The measurement filters the trend reads are those the client ships.
            stores[Stores.Ui].AddMany(Shipped().OfType<ControlPreference>());

            var plots = CreatePlots(Factories(), PlotTypes.Trend | PlotTypes.Spectrum | PlotTypes.OrbitTimebase, machine);

            // A trend of the point's shown measurements and the machine's state trace, with the
            // two state bars.
            var trend = plots.Single(p => p.Type == PlotTypes.Trend);
            Assert.Equal(new[] { "Trend", "FirstStatesBar", "SecondStatesBar" }, trend.ContainerPlotComponents.Select(c => c.NameId));
            var trendTraces = trend.ContainerPlotComponents[0].Traces;
            Assert.Equal(new[] { ("AutomatedPolesTrace", DataConverterReference.UserEventType), ("Overall", DataConverterReference.TraceType), ("Speed", DataConverterReference.TraceType) },
                trendTraces.Select(t => (t.TraceTitle, t.ConverterTypeId)).OrderBy(t => t.TraceTitle));
            Assert.Equal((overall.AssetId.RawGuid, DataReference.HasManyValues), trendTraces.Where(t => t.TraceTitle == "Overall").Select(t => (t.Relationships[0].ChildId, t.Relationships[0].TypeId)).Single());

            // A spectrum per waveform, in orders (the waveforms are synchronous).
            var spectra = plots.Where(p => p.Type == PlotTypes.Spectrum).ToList();
            Assert.Equal(elements.Where(e => e.AssetType == NormevexAFElementType.Waveform).Select(e => e.AssetId).OrderBy(g => g), spectra.Select(p => p.AssetId).OrderBy(g => g));
            Assert.All(spectra, p =>
            {
                var trace = p.Traces.Single();
                Assert.Equal((DataConverterReference.SpectrumType, ScaleType.SpectrumOrdersId.RawGuid, DataReference.HasSpectralWaveform, p.AssetId.RawGuid),
                    (trace.ConverterTypeId, trace.XScaleTypeId, trace.Relationships[0].TypeId, trace.Relationships[0].ChildId));
            });

            // The probe pair's orbit with a timebase per probe; the other point's waveform a time plot.
            var orbit = plots.Single(p => p.Type == PlotTypes.OrbitTimebase);
            Assert.Equal(bearing.AssetId, orbit.AssetId);
            Assert.Equal(new[] { ("X Point", x.AssetId, DataConverterReference.WaveformType), ("Y Point", y.AssetId, DataConverterReference.WaveformType), ("Orbit", bearing.AssetId, DataConverterReference.OrbitType) },
                orbit.ContainerPlotComponents.Select(c => (c.NameId, c.ChildId, c.Traces.Single().ConverterTypeId)));
            var time = plots.Single(p => p.Type == PlotTypes.Time);
            Assert.Equal((waveform.AssetId, point.AssetId), (time.AssetId, time.ContainerPlotComponents.Single().ChildId));
            Assert.Equal((DataConverterReference.TimeType, DataReference.HasTimebaseWaveform), time.Traces.Select(t => (t.ConverterTypeId, t.Relationships[0].TypeId)).Single());
            Assert.Equal(6, plots.Count);

            // The point's 1X amplitude and phase (with a speed): a Bode plot and a 1X polar plot,
            // through the Bode/Polar filters the client ships.
            Element("1X", NormevexAFElementType.Measurement, point, ("Measurement Type", "nXAmplitude"), ("N", 1f), ("Speed Reference ID", speed.AssetId.RawGuid));
            Element("1X Phase", NormevexAFElementType.Measurement, point, ("Measurement Type", "nXPhase"), ("N", 1f));
            var vectors = CreatePlots(Factories(), PlotTypes.Bode | PlotTypes.Polar, machine);
            Assert.Equal(new[] { (PlotTypes.Bode, "1X", DataConverterReference.BodeType), (PlotTypes.Polar, "1X", DataConverterReference.PolarType) },
                vectors.Select(p => (p.Type, p.Traces.Single().TraceTitle, p.Traces.Single().ConverterTypeId)));
        }

        [Fact]
        public void OverlaidSelectedInTheStoreTheWindowEditsTurnsTheSpectrumOverlayOn()
        {
            // With the overlay on, a spectrum asks for the reference data to overlay; none is
            // answered, as building the overlay trace reflects over the trace's WPF brush, which
            // Mono does not load.
            var (machine, _, _, _, _, _, _, _) = Machine();
            void Spectra() => Assert.Equal(3, CreatePlots(new[] { Factories()[7] }, PlotTypes.Spectrum, machine).Count);
            Spectra();
            activeReferences.Verify(r => r.Get(TimeSources.ReferenceData), Times.Never());

            // The Overlaid toggle: its shipped record in the Plots control preferences, as
            // CMSModule creates them over the UI store, selected as the toggle's binding does.
            stores[Stores.Ui].AddMany(Shipped().OfType<ControlPreference>());
            var plots = new ControlPreferenceViewModel(stores[Stores.Ui], ControlPreferenceViewModel.Plots, "Plot") { Active = true };
            // The store's thread fills the view model's items while this thread reads them (the
            // window reads them on the UI thread), so a read that meets a change is tried again.
            ControlPreference overlaid = null;
            Assert.True(SpinWait.SpinUntil(() => { try { overlaid = plots["Overlaid"]; } catch (InvalidOperationException) { } return overlaid != null; }, TimeSpan.FromSeconds(5)));
            overlaid.IsSelected = true;
            Assert.True(SpinWait.SpinUntil(() => stores[Stores.Ui].All(new ControlPreference()).Any(c => c.Name == "Overlaid" && c.IsSelected), TimeSpan.FromSeconds(5)));
            Spectra();
            activeReferences.Verify(r => r.Get(TimeSources.ReferenceData), Times.Exactly(3));
        }

        [Fact]
        public void TheRegisteredTrendGetsTheValuesOfAnOpenedFileInThePlotTime()
        {
            var (machine, _, _, _, _, overall, _, _) = Machine();
            stores[Stores.Ui].AddMany(Shipped().OfType<ControlPreference>());
            var trend = CreatePlots(Factories(), PlotTypes.Trend, machine).Single();

            // The data store as the client builds it, with its "Plot Time" (LoadTimeServices) over
            // the file's minute and the file's data source; the trend subscribed as the page does.
            var plotTime = new TimeAndModeService(TimeSources.Plot, null, null, null, null, null, "Plot Time");
            plotTime.SetTimeAndMode(FileDataSourceTests.Start, Range<DateTime>.Create(FileDataSourceTests.Start.AddMinutes(-1), FileDataSourceTests.Start.AddMinutes(1)), TimeSeriesMode.Historical);
            (TheDataStore.Request, TheDataStore.Callback) = (new SchedulerService(), new SchedulerService());
            var store = new TheDataStore(provider.Object, null, null, null, null, new IDataSource[] { FileDataSourceTests.NewSource(FileDataSourceTests.OpenFile(folder, overall.AssetId.RawGuid)) }, null,
                new ITimeService[] { plotTime }, null, null, null, null, new List<Record>(), "Plot Data");
            var received = new BlockingCollection<IList<TimeSeriesData>>();
            store.Subscribe(trend.Id, received.Add, Subscription.GetSubscriberPreferences(trend.PlotComponents, provider.Object), 100, 100, TimeSeriesType.Element);

            TimeSeriesData values = null;
            while (values == null && received.TryTake(out var data, 10000))
            {
                values = data.FirstOrDefault(d => d.Id == overall.AssetId.RawGuid && d.Points.Any());
            }

            Assert.Equal(new[] { 1.0, 2.0, 3.0 }, values?.Points.Select(p => p.DataValue));
            store.Unsubscribe(trend.Id);
        }

        [Fact]
        public void EachFactoryCountsItsOwnKindsRelevantWithoutTheOverlayAndKeepsFlaggedPlotsWhenNotAsked()
        {
            var factories = Factories();
            ((BaseFactory)factories[3]).RelevantFlags |= (uint)PlotTypes.Overlay;

            Assert.Equal(new[]
            {
                PlotTypes.Trend, PlotTypes.Time, PlotTypes.Timeline, PlotTypes.Bode | PlotTypes.Compensated, PlotTypes.Polar | PlotTypes.Compensated, PlotTypes.ShaftCenterline, PlotTypes.CompressorMap,
                PlotTypes.Spectrum | PlotTypes.Compensated | PlotTypes.Full | PlotTypes.Integrated | PlotTypes.Asynchronous,
                PlotTypes.Waterfall | PlotTypes.Compensated | PlotTypes.Full | PlotTypes.Integrated,
                PlotTypes.Cascade | PlotTypes.Compensated | PlotTypes.Full | PlotTypes.Integrated,
                PlotTypes.AirGap, PlotTypes.RotorProfile, PlotTypes.StatorProfile,
                PlotTypes.Orbit | PlotTypes.Time | PlotTypes.OrbitTimeBase | PlotTypes.Compensated | PlotTypes.Filtered | PlotTypes.Full,
                PlotTypes.DataTable | PlotTypes.ReferenceDataTable | PlotTypes.Filtered, PlotTypes.AlarmEvents | PlotTypes.SystemEvents, PlotTypes.References,
                PlotTypes.RecipRodPosition, PlotTypes.RecipCrankAngle, PlotTypes.RecipDisplacedVolume,
            }.Select(t => (int)t), factories.Select(f => (int)f.GetRelevantPlotTypes()));
            // Displaced Volume reaches the integrity recip factory, not the crank-angle one.
            Assert.Equal(new[] { factories[19] }, factories.Where(f => f.GetRelevantPlotTypes().HasFlag(PlotTypes.DisplacedVolume)));

            // Not asked for its kinds, a factory returns only the flagged (cloned) plots of its kinds.
            var flagged = new Plot(PlotTypes.Waterfall) { Id = Guid.NewGuid(), Flag = PlotFlags.Pinned };
            var stored = new List<Plot> { flagged, new Plot(PlotTypes.Waterfall) { Id = Guid.NewGuid() }, new Plot(PlotTypes.Trend) { Id = Guid.NewGuid(), Flag = PlotFlags.Pinned } };
            Assert.Equal(new[] { flagged }, factories[8].CreatePlots((uint)PlotTypes.Trend, null, null, new FactoryLocations(), stored));
        }

        [Fact]
        public void AFullSpectrumInFrequencyOfABearingWithOnlySynchronousWaveformsLeavesEachProbeItsSpectrum()
        {
            // The spectrum preference is in frequency by default (not orders of running speed), so
            // a full spectrum wants the probes' asynchronous waveforms, which they do not have. The
            // speed reference and rotation are what a full spectrum of the pair reads.
            var (machine, _, x, _, point, _, speed, _) = Machine();
            attributes[(x.AssetId, "Speed Reference ID")] = speed.AssetId.RawGuid;
            attributes[(point.AssetId, "Direction Of Rotation")] = DirectionOfRotation.Clockwise;

            var spectra = CreatePlots(new[] { Factories()[7] }, PlotTypes.Spectrum | PlotTypes.FullSpectrum, machine);

            Assert.Equal(new[] { @"1X\1X Sync", @"1Y\1Y Sync", @"Motor DE\DE Sync" }, spectra.Select(p => p.Title).OrderBy(t => t));
            Assert.All(spectra, p => Assert.False(p.IsFull));
        }

        [Fact]
        public void WaterfallAndCascadeSpectraStackTheWaveformsAndACascadeNeedsASpeedReference()
        {
            var (machine, _, _, _, _, _, speed, waveform) = Machine();
            var factories = Factories();
            var (waterfallFactory, cascadeFactory) = (factories[8], factories[9]);

            // A waterfall per waveform: many waveforms through the multi-spectrum converter.
            var waterfalls = CreatePlots(new[] { waterfallFactory }, PlotTypes.Waterfall, machine);
            Assert.Equal(3, waterfalls.Count);
            Assert.All(waterfalls, p =>
            {
                var trace = p.Traces.Single();
                Assert.Equal((PlotTypes.Waterfall, DataConverterReference.MultiSpectrumType, DataReference.HasManyWaveforms), (p.Type, trace.ConverterTypeId, trace.Relationships[0].TypeId));
            });

            // A cascade is laid out on speed: only the waveform with a speed reference gets one.
            Assert.Empty(CreatePlots(new[] { cascadeFactory }, PlotTypes.Cascade, machine));
            attributes[(waveform.AssetId, "Speed Reference ID")] = speed.AssetId.RawGuid;
            var cascade = CreatePlots(new[] { cascadeFactory }, PlotTypes.Cascade, machine).Single();
            Assert.Equal((PlotTypes.Cascade, waveform.AssetId), (cascade.Type, cascade.AssetId));
            Assert.Contains(cascade.Traces.Single().Relationships, r => r.ChildId == speed.AssetId.RawGuid && r.TypeId == DataReference.HasAssociatedSpeed);
        }

        [Fact]
        public void TrendTracesAreFiledByMeasurementTypeAndShownWhenTheirFilterIsSelected()
        {
            var overall = Type("Overall", UnitSet.VelocitySetId, MeasurementGroup.BandpassGroupId);
            var amplitude = Type("nXAmplitude");
            var phase = Type("nXPhase", UnitSet.PhaseSetId);
            var speed = Type("Speed", UnitSet.SpeedSetId);
            var gap = Type("Gap voltage", UnitSet.VoltageSetId);
            var segmented = Type("Segmented RMS", UnitSet.VelocitySetId, MeasurementGroup.BandpassGroupId);

            // The first matching rule wins: a primary measurement is "Direct" whatever its type.
            Assert.Equal("Direct", TrendFactory.GetMeasurementFilterName(Measurement(speed, isPrimary: true), provider.Object));
            Assert.Equal("AirGapMinMaxAvg", TrendFactory.GetMeasurementFilterName(Measurement(CalculatedDescriptor.MinimumAirGapTypeId), provider.Object));
            Assert.Equal("Bandpass", TrendFactory.GetMeasurementFilterName(Measurement(overall), provider.Object));
            Assert.Equal("Other", TrendFactory.GetMeasurementFilterName(Measurement(segmented), provider.Object));
            Assert.Equal("2X", TrendFactory.GetMeasurementFilterName(Measurement(amplitude, n: 2f), provider.Object));
            Assert.Equal("NX", TrendFactory.GetMeasurementFilterName(Measurement(amplitude, n: 3f), provider.Object));
            Assert.Equal("1X Phase", TrendFactory.GetMeasurementFilterName(Measurement(phase, n: 1f), provider.Object));
            Assert.Equal("Speed", TrendFactory.GetMeasurementFilterName(Measurement(speed), provider.Object));
            Assert.Equal("Gap", TrendFactory.GetMeasurementFilterName(Measurement(gap), provider.Object));
            Assert.Equal("Other", TrendFactory.GetMeasurementFilterName(Measurement(Guid.NewGuid()), provider.Object));

            // Shown when the control preference of its filter is selected, or, with the
            // preferences ignored (quick view), when the filter is among the trend filters.
            stores[Stores.Ui].Add(new ControlPreference { Id = Guid.NewGuid(), Name = "speed", IsSelected = true });
            stores[Stores.Ui].Add(new ControlPreference { Id = Guid.NewGuid(), Name = "Gap", IsSelected = false });
            Assert.True(TrendFactory.PreferredMeasurement(Measurement(speed), provider.Object));
            Assert.False(TrendFactory.PreferredMeasurement(Measurement(gap), provider.Object));
            Assert.False(TrendFactory.PreferredMeasurement(Measurement(overall), provider.Object));

            BaseFactory.IgnorePreferenceSetting = true;
            BaseFactory.TrendFilters = new[] { "GAP" };
            Assert.False(TrendFactory.PreferredMeasurement(Measurement(speed), provider.Object));
            Assert.True(TrendFactory.PreferredMeasurement(Measurement(gap), provider.Object));
        }

        [Fact]
        public void OrbitAndTimeTracesReadTheNxElementsWhenFilteredElseTheWaveform()
        {
            var point = new Guid<IAsset>(Guid.NewGuid());
            var amplitude1X = Measurement(Guid.Empty, n: 1f, measurementType: "nXAmplitude");
            var amplitude3X = Measurement(Guid.Empty, n: 3f, measurementType: "NXAMPLITUDE");
            var phase1X = Measurement(Guid.Empty, n: 1f, measurementType: "nXPhase");
            var async = Measurement(Guid.Empty, measurementType: "async");
            var sync = Measurement(Guid.Empty, measurementType: "sync");
            provider.Setup(p => p.GetGuids(It.Ref<Guid<IAsset>>.IsAny, NormevexAFElementType.Measurement)).Returns(new List<Guid<IAsset>> { amplitude3X, phase1X, amplitude1X });
            provider.Setup(p => p.GetGuids(It.Ref<Guid<IAsset>>.IsAny, NormevexAFElementType.WideWaveform)).Returns(new List<Guid<IAsset>> { async, sync });

            // The nX filter picks the element of its order; any order but 1 and 2 is "NX".
            Assert.Equal(amplitude1X, BaseFactory.GetNxAmplitudeElementId(provider.Object, point, NXFilters.Filter1X));
            Assert.Equal(amplitude3X, BaseFactory.GetNxAmplitudeElementId(provider.Object, point, NXFilters.FilterNX));
            Assert.Equal(Guid<IAsset>.Empty, BaseFactory.GetNxAmplitudeElementId(provider.Object, point, NXFilters.Filter2X));

            // Filtered (and compensated): the amplitude and phase of the filter, live and on the
            // reference data source.
            var (id, filtered) = OrbitTraceFactory.RelationshipBuilder(provider.Object, PlotTypes.NXProcessedData | PlotTypes.Compensate, point, NXFilters.Filter1X, true);
            Assert.Equal(amplitude1X, id);
            Assert.Equal(new (string, Guid, int)[] { ("ampA", amplitude1X, 0), ("ampA", amplitude1X, (int)TimeSources.ReferenceData), ("phaseA", phase1X, 0), ("phaseA", phase1X, (int)TimeSources.ReferenceData) },
                filtered.Select(r => (r.Name, r.ChildId, r.Order)));
            Assert.All(filtered.Take(2), r => Assert.Equal(DataReference.HasAmplitudeA, r.TypeId));

            // No element of the filter's order: the channel reads nothing.
            Assert.Empty(OrbitTraceFactory.RelationshipBuilder(provider.Object, PlotTypes.Filtered, point, NXFilters.Filter2X, true).Item2);

            // Unfiltered: the synchronous (or asynchronous) waveform, raw when phase-triggered.
            var (waveform, direct) = OrbitTraceFactory.RelationshipBuilder(provider.Object, PlotTypes.Orbit, point, NXFilters.Filter1X, false);
            Assert.Equal(sync, waveform);
            Assert.Equal(DataReference.HasTimebaseWaveformB, direct.Single().TypeId);
            Assert.Equal(async, OrbitTraceFactory.RelationshipBuilder(provider.Object, PlotTypes.Time, point, NXFilters.Filter1X, true, false).Item1);
            Assert.Equal(DataReference.HasRawTimebaseWaveformB, OrbitTraceFactory.RelationshipBuilder(provider.Object, PlotTypes.OrbitPhaseTrigger, point, NXFilters.Filter1X, false).Item2.Single().TypeId);
        }

        [Fact]
        public void AReportPathGivesTheFirstPlotTheFactoriesBuildForTheLocationKindsAndFiltersItNames()
        {
            // The report's plot factory over the registered factories, with the preferences
            // ignored as the report command runs it: the path is resolved below the current
            // location, its type arguments replace the location's plot kinds and its filter
            // arguments pick the trend's measurements.
            var (machine, _, _, _, _, _, _, _) = Machine();
            machine.IsAutoScaled = true;
            stores[Stores.Application].Add(new Location { Id = Guid.NewGuid(), AssetId = new Guid<IAsset>(Guid.NewGuid()), Name = "Plant" });
            provider.Setup(p => p.GetPath(It.Ref<Guid<IAsset>>.IsAny, false)).Returns("Plant");
            provider.Setup(p => p.GetElement(@"Plant\Compressor")).Returns(machine);
            BaseFactory.IgnorePreferenceSetting = true;
            var reports = new Normevex.CoreDisplay.Reports.PlotFactory(Factories(), stores[Stores.Application], stores[Stores.Demo], provider.Object);

            var trend = reports.Get("rel#!#/Compressor?type=Trend&filter=Speed");
            Assert.Equal(PlotTypes.Trend, trend.Type);
            Assert.Equal(new[] { "AutomatedPolesTrace", "Speed" }, trend.ContainerPlotComponents[0].Traces.Select(t => t.TraceTitle).OrderBy(t => t));
            Assert.True(trend.AutoScale && trend.UseActiveRecord && trend.PlotComponents.All(c => c.UseActiveRecord));
            Assert.Equal(PlotTypes.Spectrum, reports.Get("rel#!#/Compressor?type=Spectrum&type=Cascade").Type);
            Assert.Equal(machine.AssetId, (Guid<IAsset>)reports.GetLocation("rel#!#/Compressor"));

            // Every factory runs; the failures are thrown together.
            var failing = new Mock<IPlotFactory>();
            failing.Setup(f => f.CreatePlots(It.IsAny<uint>(), It.IsAny<Location>(), It.IsAny<Location>(), It.IsAny<FactoryLocations>(), It.IsAny<IList<Plot>>())).Throws(new InvalidOperationException());
            var withFailure = new Normevex.CoreDisplay.Reports.PlotFactory(Factories().Prepend(failing.Object), stores[Stores.Application], stores[Stores.Demo], provider.Object);
            Assert.IsType<InvalidOperationException>(Assert.Throws<AggregateException>(() => withFailure.Get("rel#!#/Compressor?type=Trend")).InnerExceptions.Single());
        }

        [Fact]
        public void ATraceColourIsAddedUnderTheFirstCategoryOfThePlotPreferences()
        {
            var preferences = new ControlPreferenceViewModel(stores[Stores.ControlPreference], ControlPreferenceViewModel.Plots, "Plot | Trend");
            preferences.Add.Execute(null);
            preferences.Add.Execute(null);

            var added = stores[Stores.ControlPreference].All(new ControlPreference()).ToList();
            Assert.Equal(2, added.Select(p => p.Id).Distinct().Count());
            Assert.All(added, p => Assert.Equal(("TraceColor", "Plot"), (p.Name, p.PreferenceType)));
        }

        [Fact]
        public void AStoredTraceColourOfZeroIsGivenToTheNextTrace()
        {
            stores[Stores.Preferences].Add(new ControlPreference { Id = Guid.NewGuid(), PreferenceType = "Theme" });
            stores[Stores.Preferences].Add(new ControlPreference { Id = Guid.NewGuid(), PreferenceType = "Palette", Name = "TraceColor", Value = 0 });
            var palette = new Palette();

            var next = System.Threading.Tasks.Task.Run(() => palette.GetNextUnusedColor(new List<long>()));
            Assert.True(next.Wait(5000));
            Assert.Equal(0, next.Result);
        }

        [Fact]
        public void SpectrumXScaleIsTheCascadeBeforeTheWaterfallInOrdersWhenSynchronous()
        {
            // The kinds the module registers its three spectrum factories under.
            Assert.Equal(ScaleType.SpectrumOrdersId, SpectrumFactory.GetXScaleTypeId(true, PlotTypes.Frequency_Spectrum | PlotTypes.Compensated));
            Assert.Equal(ScaleType.SpectrumFrequencyId, SpectrumFactory.GetXScaleTypeId(false, PlotTypes.Frequency_Spectrum));
            Assert.Equal(ScaleType.WaterfallFrequencyId, SpectrumFactory.GetXScaleTypeId(false, PlotTypes.Frequency_Waterfall | PlotTypes.Integrated));
            Assert.Equal(ScaleType.CascadeOrdersId, SpectrumFactory.GetXScaleTypeId(true, PlotTypes.Frequency_Surface | PlotTypes.Frequency_Waterfall));
        }

        [Fact]
        public void PlotsAreOrderedByContainerKindThenDescriptionAndPlacedInTwoUnitCells()
        {
            // The plot kinds share their values with the page containers: a data table sorts as a
            // ranked container, a trend as featured, a time plot as a trend container, a spectrum
            // as a gallery and an air gap plot last.
            var plots = new[]
            {
                new Plot(PlotTypes.AirGap) { Title = "air gap" },
                new Plot(PlotTypes.Spectrum) { Description = "2", Title = "spectrum b" },
                new Plot(PlotTypes.Spectrum) { Description = "1", Title = "spectrum a" },
                new Plot(PlotTypes.Time) { Title = "time" },
                new Plot(PlotTypes.Trend) { Title = "trend" },
                new Plot(PlotTypes.DataTable) { Title = "table" },
            };
            Assert.Equal(new[] { "trend", "table", "time", "spectrum a", "spectrum b", "air gap" }, Paginator.Sort(plots).Select(p => p.Title));

            // Two columns of two-unit cells: an odd count is rounded up to the next cell.
            var paginator = new Paginator();
            var count = 0;
            var cells = new List<(double, double)>();
            foreach (var start in new[] { 0, 2, 3, 6 })
            {
                count = start;
                var plot = paginator.Paginate(new Plot(PlotTypes.Trend), ref count, 2, 2);
                cells.Add((plot.Row, plot.Column));
                Assert.Equal((1d, 2d), (plot.RowSpan, plot.ColumnSpan));
            }

            Assert.Equal(new[] { (0d, 0d), (0d, 2d), (2d, 0d), (2d, 2d) }, cells);
            Assert.Equal(8, count);

            // One row and one column: the plot spans the whole page.
            count = 1;
            var single = paginator.Paginate(new Plot(PlotTypes.Trend) { IsHalfPlot = true }, ref count, 1, 1);
            Assert.Equal((2d, 0d, 2d, 4d), (single.Row, single.Column, single.RowSpan, single.ColumnSpan));
        }
    }
}
