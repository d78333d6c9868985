using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Moq;
using Normevex.Client.CMS.PlotFactory;
using Normevex.Client.CMS.ViewModels;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Repository;
using Normevex.Core.Wcf;
using Normevex.CoreDisplay.Plots;
using Normevex.CoreDisplay.Services;
using Normevex.CoreDisplay.ViewModels;
using Setpoint.Core.Repository;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.CoreDisplay
{
    /// <summary>
    /// The plot-type toggles: the UI store starts from the shipped default preferences; once the
    /// application's start has activated the analyze view model (which starts the plot service)
    /// and the Plots control preference view model, a plot type selected there is plotted into the
    /// plots store, which the plots page lists, when a machine is opened.
    /// </summary>
    public class PlotSelectionTests
    {
        // The service's own count of the selected plot types (what it hands the plot factory). A
        // subclass in this assembly would drag the display library into the WCF tests' domain.
        private static int Selected(PlotService service)
        {
            return (int)typeof(PlotService).GetMethod("GetSelectedPlots", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, null);
        }

        [Fact]
        public void APlotTypeSelectedAfterStartIsPlotted()
        {
            var common = RepositoryService.CommonApplicationDataPath;
            RepositoryService.CommonApplicationDataPath = AppDomain.CurrentDomain.BaseDirectory;
            var events = new RepositoryServiceEvents();
            var repository = new MemoryRepositoryService(() => events);
            var store = new Store(new SimpleFactory<IRepositoryService>(repository, events), events, Stores.Ui, string.Empty,
                PreferenceModule.SupportedPreferenceRecordTypes, "preferences.met");
            // The plots store (Application, Edit) and the locations store (Intermediate).
            var edit = new Store(new SimpleFactory<IRepositoryService>(repository, events), events, Stores.Location, string.Empty,
                new List<Record> { new Location(), new Plot(), new Container(), new Trace(), new Relationship(), Scale.CreateFromScaleType(ScaleType.Empty) });
            var locations = new Store(new SimpleFactory<IRepositoryService>(repository, events), events, Stores.Intermediate, string.Empty, new List<Record> { new Location() });
            try
            {
                store.Start();
                edit.Start();
                locations.Start();
                All.AllStores = new Dictionary<Stores, IStore> { [Stores.Ui] = store };

                // The plot factories stand in for the registered ones (PlotFactoryTests): a trend
                // when trends are asked for.
                var trend = new Plot(PlotTypes.Trend) { Id = Guid.NewGuid(), Title = "Trend" };
                var factory = new Mock<IPlotFactory>();
                factory.Setup(f => f.GetRelevantPlotTypes()).Returns(PlotTypes.Trend);
                factory.Setup(f => f.CreatePlots(It.IsAny<uint>(), It.IsAny<Location>(), It.IsAny<Location>(), It.IsAny<FactoryLocations>(), It.IsAny<IList<Plot>>()))
                    .Returns((uint types, Location root, Location context, FactoryLocations selected, IList<Plot> stored) =>
                        ((PlotTypes)types).HasFlag(PlotTypes.Trend) ? new List<Plot> { trend } : new List<Plot>());

                // As CMSModule creates them. The plots page, the job listing and the time view
                // model, which the analyze view model also activates, and the plot service's
                // command bindings (Start) are WPF commands, which Mono does not load.
                var service = new PlotService(new AggregateFactory(edit, locations, new Mock<IProvider>().Object, new List<IPlotFactory> { factory.Object }), edit, store, locations,
                    new Mock<IProviderEvents>().Object, new ResetTaskFactory());
                var analyze = new AnalyzeViewModel(new List<ViewModel>(), service) { NameId = "AnalyzeViewModel" };
                var plots = new ControlPreferenceViewModel(store, "ControlPreferencePlot", "Plot");
                Assert.Equal(0, Selected(service));

                // What DisplayApplication's start activates.
                analyze.Active = true;
                plots.Active = true;

                // the view model loads its items and saves a change on its own tasks; a read that
                // meets the store's thread changing the items is tried again
                ControlPreference trendChoice = null;
                Assert.True(SpinWait.SpinUntil(() => { try { trendChoice = plots["Trend"]; } catch (InvalidOperationException) { } return trendChoice != null; }, TimeSpan.FromSeconds(5)));
                trendChoice.IsSelected = true;
                Assert.True(SpinWait.SpinUntil(() => Selected(service) != 0, TimeSpan.FromSeconds(5)));
                Assert.Equal((int)PlotTypes.Trend, Selected(service));

                // A machine is opened: the trend is plotted, active, into the plots store.
                edit.Add(new Location { Id = Guid.NewGuid(), AssetId = new Guid<IAsset>(Guid.NewGuid()), Name = "Compressor" });
                Assert.True(SpinWait.SpinUntil(() => edit.All(new Plot()).Any(p => p.Id == trend.Id && p.Active), TimeSpan.FromSeconds(10)));
            }
            finally
            {
                All.AllStores = null;
                RepositoryService.CommonApplicationDataPath = common;
            }
        }

        [Fact]
        public void AStoredPlotStaysWhenItsFactoryFailsOnARebuild()
        {
            var events = new RepositoryServiceEvents();
            var repository = new MemoryRepositoryService(() => events);
            var edit = new Store(new SimpleFactory<IRepositoryService>(repository, events), events, Stores.Location, string.Empty,
                new List<Record> { new Location(), new Plot(), new Container(), new Trace(), new Relationship(), Scale.CreateFromScaleType(ScaleType.Empty) });
            var locations = new Store(new SimpleFactory<IRepositoryService>(repository, events), events, Stores.Intermediate, string.Empty, new List<Record> { new Location() });
            edit.Start();
            locations.Start();

            // A trend with one container and one trace, proposed again with the same ids on a
            // rebuild; on the third build the factory throws.
            var trend = new Plot(PlotTypes.Trend) { Id = Guid.NewGuid(), Title = "Trend" };
            var container = new Container { Id = Guid.NewGuid(), PlotId = trend.Id, Traces = new System.Collections.ObjectModel.ObservableCollection<Trace>() };
            var trace = new Trace { Id = Guid.NewGuid(), ContainerId = container.Id };
            container.Traces.Add(trace);
            trend.Containers.Add(container);
            trend.PlotComponents.Add(container);
            trend.PlotComponents.Add(trace);
            var builds = 0;
            var factory = new Mock<IPlotFactory>();
            factory.Setup(f => f.GetRelevantPlotTypes()).Returns(PlotTypes.Trend);
            factory.Setup(f => f.CreatePlots(It.IsAny<uint>(), It.IsAny<Location>(), It.IsAny<Location>(), It.IsAny<FactoryLocations>(), It.IsAny<IList<Plot>>()))
                .Returns(() => ++builds < 3 ? new List<Plot> { trend } : throw new InvalidOperationException("the historian did not answer"));
            var plots = new AggregateFactory(edit, locations, new Mock<IProvider>().Object, new List<IPlotFactory> { factory.Object });
            Func<bool> stored = () => edit.All(new Plot()).Any(p => p.Id == trend.Id && p.Active)
                && edit.All(new Container()).Any(c => c.Id == container.Id) && edit.All(new Trace()).Any(t => t.Id == trace.Id);

            for (var build = 1; build <= 3; build++)
            {
                plots.CreatePlots(new Location { Id = Guid.NewGuid() }, (int)PlotTypes.Trend);
                Assert.True(stored(), "after build " + build);
            }
        }
    }
}
