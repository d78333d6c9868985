using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Moq;
using Normevex.Client.CMS.PlotFactory;
using Normevex.Client.CMS.PlotFactory.Traces;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Repository;
using Normevex.Core.Wcf;
using Normevex.CoreDisplay.Plots;
using Normevex.CoreDisplay.ViewModels;
using Setpoint.Core.Repository;
using Setpoint.Core.Service.Adapter;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.CoreDisplay
{
    /// <summary>
    /// Plots from the factories: the report's plot factory over the registered factories, and the
    /// rules the factories rest on (which element a trend trace is filed under and whether it is
    /// shown, which nX element and waveform an orbit or time trace reads for the requested plot
    /// kinds, the spectrum's x scale, where the paginator puts the plots). The factories
    /// themselves do not load under Mono: BaseFactory's constructor loads DataConverterReference,
    /// which sets Trace's converter provider, and Trace (and Container, which holds traces) carry
    /// WPF brushes.
    /// </summary>
    public class PlotFactoryTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nvx-factory-" + Guid.NewGuid().ToString("N"));
        private readonly Dictionary<Stores, Store> stores = new Dictionary<Stores, Store>();
        private readonly Mock<IProvider> provider = new Mock<IProvider>();
        private readonly Dictionary<(Guid, string), object> attributes = new Dictionary<(Guid, string), object>();

        private delegate object ValueLookup(in Guid<IAsset> assetId, string name, DateTime timestamp, object uom, bool getRaw, IBufferedDataRetrieval dataSource);

        public PlotFactoryTests()
        {
            Directory.CreateDirectory(folder);
            var events = new RepositoryServiceEvents();
            var repository = new MemoryRepositoryService(() => events);
            foreach (var (key, template) in new (Stores, Record)[] { (Stores.MeasurementType, new MeasurementType()), (Stores.ControlPreference, new ControlPreference()), (Stores.Application, new Location()), (Stores.Intermediate, new Location()) })
            {
                stores[key] = new Store(new SimpleFactory<IRepositoryService>(repository, (IClientEvents)events), events, key, folder, new List<Record> { template });
                stores[key].Start();
            }

            All.AllStores = stores.ToDictionary(s => s.Key, s => (IStore)s.Value);
            provider.Setup(p => p.GetAttributeValue(It.Ref<Guid<IAsset>>.IsAny, It.IsAny<string>(), It.IsAny<DateTime>(), It.IsAny<object>(), It.IsAny<bool>(), It.IsAny<IBufferedDataRetrieval>()))
                .Returns(new ValueLookup((in Guid<IAsset> id, string name, DateTime t, object u, bool r, IBufferedDataRetrieval d) =>
                    attributes.TryGetValue((id, name), out var value) ? value : null));
        }

        public void Dispose()
        {
            All.AllStores = null;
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
            stores[Stores.ControlPreference].Add(new ControlPreference { Id = Guid.NewGuid(), Name = "speed", IsSelected = true });
            stores[Stores.ControlPreference].Add(new ControlPreference { Id = Guid.NewGuid(), Name = "Gap", IsSelected = false });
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
        public void AReportPathGivesTheFirstPlotTheFactoriesBuildForItsLocationKindsAndFilters()
        {
            // The report's plot factory over the registered factories (stand-ins here: the real
            // ones build traces): the path is resolved below the current location, its type
            // arguments replace the location's plot kinds and its filter and order arguments
            // become the trend filters.
            var train = new Location { Id = Guid.NewGuid(), AssetId = new Guid<IAsset>(Guid.NewGuid()), AssetType = NormevexAFElementType.Train, Name = "Train", Types = (int)PlotTypes.Trend };
            var pump = new Location { Id = Guid.NewGuid(), AssetId = new Guid<IAsset>(Guid.NewGuid()), ParentId = train.AssetId, AssetType = NormevexAFElementType.Train, Name = "Pump", IsAutoScaled = true };
            stores[Stores.Application].Add(train);
            stores[Stores.Intermediate].Add(train);
            stores[Stores.Intermediate].Add(pump);
            provider.Setup(p => p.GetPath(It.Ref<Guid<IAsset>>.IsAny, false)).Returns(@"Plant\Train");
            provider.Setup(p => p.GetElement(@"Plant\Train\Pump")).Returns(pump);
            string[] filters = null;
            var built = new List<(uint, Location, IList<Location>)>();
            var factory = new Mock<IPlotFactory>();
            factory.Setup(f => f.CreatePlots(It.IsAny<uint>(), It.IsAny<Location>(), It.IsAny<Location>(), It.IsAny<FactoryLocations>(), It.IsAny<IList<Plot>>()))
                .Returns((uint types, Location root, Location context, FactoryLocations locations, IList<Plot> plots) =>
                {
                    filters = BaseFactory.TrendFilters;
                    built.Add((types, root, locations.PlotLocations));
                    var relationship = new Relationship { Id = Guid.NewGuid() };
                    return new List<Plot> { new Plot(PlotTypes.Spectrum) { Title = "first", PlotComponents = { relationship } }, new Plot(PlotTypes.Cascade) };
                });
            var reports = new Normevex.CoreDisplay.Reports.PlotFactory(new[] { factory.Object }, stores[Stores.Application], stores[Stores.Intermediate], provider.Object);

            var plot = reports.Get("rel#!#/Pump?type=Spectrum&type=Cascade&filter=1X&order=2");
            Assert.Equal("first", plot.Title);
            Assert.True(plot.AutoScale && plot.UseActiveRecord && plot.PlotComponents.All(c => c.UseActiveRecord));
            var (kinds, location, plotLocations) = built.Single();
            Assert.Equal((uint)(PlotTypes.Spectrum | PlotTypes.Cascade), kinds);
            Assert.Equal(pump.AssetId, location.AssetId);
            Assert.Equal(new[] { pump.Id }, plotLocations.Select(l => l.Id));
            Assert.Equal(new[] { "1X", "2" }, filters);
            Assert.Equal(pump.AssetId, (Guid<IAsset>)reports.GetLocation("rel#!#/Pump"));

            // Without a path or arguments: the current location with its own kinds, the trend
            // showing the direct values.
            reports.Get("rel#!#");
            Assert.Equal((uint)PlotTypes.Trend, built.Last().Item1);
            Assert.Equal(new[] { "Direct" }, filters);

            // Every factory runs; the failures are thrown together.
            var failing = new Mock<IPlotFactory>();
            failing.Setup(f => f.CreatePlots(It.IsAny<uint>(), It.IsAny<Location>(), It.IsAny<Location>(), It.IsAny<FactoryLocations>(), It.IsAny<IList<Plot>>())).Throws(new InvalidOperationException());
            var withFailure = new Normevex.CoreDisplay.Reports.PlotFactory(new[] { failing.Object, factory.Object }, stores[Stores.Application], stores[Stores.Intermediate], provider.Object);
            Assert.IsType<InvalidOperationException>(Assert.Throws<AggregateException>(() => withFailure.Get("rel#!#/Pump")).InnerExceptions.Single());
            Assert.Equal(3, built.Count);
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
