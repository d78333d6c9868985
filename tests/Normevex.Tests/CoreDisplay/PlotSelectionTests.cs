using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Moq;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Repository;
using Normevex.Core.Wcf;
using Normevex.CoreDisplay.Services;
using Normevex.CoreDisplay.ViewModels;
using Setpoint.Core.Repository;
using Xunit;

namespace Normevex.Tests.CoreDisplay
{
    /// <summary>
    /// The plot-type toggles: the UI store starts from the shipped default preferences, the Plots
    /// control preference view model selects a plot type there, and the plot service then plots it.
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
        public void APlotTypeSelectedInThePlotsViewModelIsPlotted()
        {
            var common = RepositoryService.CommonApplicationDataPath;
            RepositoryService.CommonApplicationDataPath = AppDomain.CurrentDomain.BaseDirectory;
            var events = new RepositoryServiceEvents();
            var store = new Store(new SimpleFactory<IRepositoryService>(new MemoryRepositoryService(() => events), events), events, Stores.Ui, string.Empty,
                PreferenceModule.SupportedPreferenceRecordTypes, "preferences.met");
            try
            {
                store.Start();
                All.AllStores = new Dictionary<Stores, IStore> { [Stores.Ui] = store };
                var plots = new ControlPreferenceViewModel(store, "ControlPreferencePlot", "Plot") { Active = true };
                var service = new PlotService(null, null, store, null, null, new Mock<IResetTaskFactory>().Object);
                Assert.Equal(0, Selected(service));

                // the view model loads its items and saves a change on its own tasks
                for (int i = 0; i < 100 && plots["Trend"] == null; i++)
                {
                    Thread.Sleep(50);
                }

                plots["Trend"].IsSelected = true;

                for (int i = 0; i < 100 && Selected(service) == 0; i++)
                {
                    Thread.Sleep(50);
                }

                Assert.Equal((int)PlotTypes.Trend, Selected(service));
            }
            finally
            {
                All.AllStores = null;
                RepositoryService.CommonApplicationDataPath = common;
            }
        }
    }
}
