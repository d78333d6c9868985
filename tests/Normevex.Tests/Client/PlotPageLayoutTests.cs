using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Normevex.Client.CMS.PlotPlugin;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Repository;
using Normevex.Core.Wcf;
using Normevex.CoreDisplay.ViewModels;
using Setpoint.Core.Repository;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.Client
{
    /// <summary>
    /// The analysis page lays its plots out by the page-layout preference: the pagination context
    /// of the analysis plugin (as CMSModule creates it, over the edit store and the shared
    /// paginator) places them when the location changes, widening the last plot of each page;
    /// scatter plots take no place.
    /// </summary>
    public class PlotPageLayoutTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nvx-pages-" + Guid.NewGuid().ToString("N"));
        private readonly Store edit;
        private readonly Store preferences;

        public PlotPageLayoutTests()
        {
            Directory.CreateDirectory(folder);
            var events = new RepositoryServiceEvents();
            var repository = new MemoryRepositoryService(() => events);
            edit = new Store(new SimpleFactory<IRepositoryService>(repository, events), events, Stores.Edit, folder, new List<Record> { new Location() });
            preferences = new Store(new SimpleFactory<IRepositoryService>(repository, events), events, Stores.Ui, folder, new List<Record> { new GeneralPreference() });
            edit.Start();
            preferences.Start();
            All.AllStores = new Dictionary<Stores, IStore> { [Stores.Ui] = preferences };
        }

        public void Dispose()
        {
            All.AllStores = null;
            Directory.Delete(folder, true);
        }

        private List<Plot> Lay(int trends, params (double, double, double, double)[] laidOut)
        {
            var plots = Enumerable.Range(0, trends).Select(i => new Plot(PlotTypes.Trend) { Title = "trend " + i })
                .Concat(new[] { new Plot(PlotTypes.XyPlot) { Title = "scatter" } }).ToList();
            var pagination = new PaginationViewModel(edit, new Paginator());
            pagination.Start(null);
            pagination.SetContextIds(plots);

            edit.Add(new Location { Id = Guid.NewGuid(), Name = "Compressor" });
            // The layout is placed on the store's thread, one plot after another: wait for the
            // whole (row, column, row span, column span) of every trend, not for its first plot.
            SpinWait.SpinUntil(() => plots.Take(trends).Select(p => (p.Row, p.Column, p.RowSpan, p.ColumnSpan)).SequenceEqual(laidOut), TimeSpan.FromSeconds(10));
            return plots;
        }

        [Fact]
        public void FourPlotsAPageWidenTheLastOfEachPageAndLeaveScatterPlotsOut()
        {
            preferences.Add(new GeneralPreference { Id = Guid.NewGuid(), PageLayout = PageLayout.FourPlot });

            var plots = Lay(5, (0, 0, 1, 2), (0, 2, 1, 2), (2, 0, 1, 2), (2, 2, 1, 4), (0, 0, 1, 4));

            // Pages of four: the fourth plot ends the first page and the fifth the second.
            Assert.Equal(new[] { "trend 3", "trend 4" }, plots.Where(p => p.ColumnSpan == 4).Select(p => p.Title));
            Assert.Equal(new[] { (0d, 0d), (0d, 2d), (2d, 0d), (2d, 2d), (0d, 0d) }, plots.Take(5).Select(p => (p.Row, p.Column)));
            // The scatter plot keeps the place and span of a new plot.
            var fresh = new Plot(PlotTypes.XyPlot);
            Assert.Equal((fresh.Row, fresh.Column, fresh.ColumnSpan), (plots.Last().Row, plots.Last().Column, plots.Last().ColumnSpan));
        }

        [Fact]
        public void TwoPlotsOfAFourPlotLayoutShareOneRow()
        {
            preferences.Add(new GeneralPreference { Id = Guid.NewGuid(), PageLayout = PageLayout.FourPlot });

            var plots = Lay(2, (0, 0, 2, 2), (0, 2, 2, 4));

            // Two side by side on one page, each the page's full height; the second ends the page.
            Assert.Equal(new[] { (0d, 0d, 2d, 2d), (0d, 2d, 2d, 4d) }, plots.Take(2).Select(p => (p.Row, p.Column, p.RowSpan, p.ColumnSpan)));
        }
    }
}
