using System;
using System.Collections.Generic;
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
        private sealed class Service : PlotService
        {
            public Service(IStore preferences) : base(null, null, preferences, null, null, new Mock<IResetTaskFactory>().Object)
            {
            }

            public int Selected => GetSelectedPlots();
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
                var service = new Service(store);
                Assert.Equal(0, service.Selected);

                plots["Trend"].IsSelected = true;

                Assert.Equal((int)PlotTypes.Trend, service.Selected);
            }
            finally
            {
                All.AllStores = null;
                RepositoryService.CommonApplicationDataPath = common;
            }
        }
    }
}
