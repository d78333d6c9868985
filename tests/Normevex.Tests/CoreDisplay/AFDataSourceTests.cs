using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Repository;
using Normevex.Core.Service;
using Normevex.Core.Threading;
using Normevex.Core.Wcf;
using Normevex.CoreDisplay.DataSources;
using Normevex.CoreDisplay.Extensions;
using Normevex.CoreDisplay.Services;
using OSIsoft.AF.Asset;
using OSIsoft.AF.Data;
using OSIsoft.AF.PI;
using OSIsoft.AF.Time;
using Setpoint.Core.Repository;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.CoreDisplay
{
    /// <summary>
    /// AF data source: a measurement's value written to its PI point on the AF stand-in reads back
    /// through the AF static data source (built as the AF data module registers it) from the
    /// measurement element's default attribute, with its status, at the asked time; its trend over
    /// the window reads the recorded values.
    /// </summary>
    public class AFDataSourceTests
    {
        [Fact]
        public void AMeasurementsWrittenValueReadsBackThroughTheAFStaticDataSource()
        {
            var folder = Path.Combine(Path.GetTempPath(), "nvx-afds-" + Guid.NewGuid().ToString("N"));
            var server = "afds-" + Guid.NewGuid().ToString("N");
            var rack = new SystemRecord { Id = Guid.NewGuid(), RackName = "RACK3" };
            try
            {
                var manager = AFStructureTests.ConfigureRack(folder, server, rack, out _);
                var rackElement = manager.TestDatabase.Elements["InstrumentRoot"].Elements.Single().Elements["RACK3"];
                var measurement = rackElement.Elements.Add("Overall", manager.TestDatabase.ElementTemplates["Measurement Configuration"]);
                var point = PIServer.FindPIServer(server).CreatePIPoints(new Dictionary<string, IDictionary<string, object>> { { "RACK3.Overall.Value.0", null } }).Results.Single();
                measurement.Attributes["Measurement Value"].SetDataReferenceType("PI Point", "\\\\" + server + "\\" + point.Name);
                measurement.Attributes["Measurement Status"].SetValue(1u, null);
                measurement.CheckIn();
                var first = DateTime.UtcNow.AddMinutes(-10);
                point.UpdateValue(new AFValue(7.0, new AFTime(first)), AFUpdateOption.Replace);
                point.UpdateValue(new AFValue(9.0, new AFTime(first.AddMinutes(5))), AFUpdateOption.Replace);

                // The data source looks the measurement's unit up in the domain store.
                var events = new RepositoryServiceEvents();
                var domain = new Store(new SimpleFactory<IRepositoryService>(new MemoryRepositoryService(() => events), events), events, Stores.Domain, folder, new List<Record> { new Unit() });
                domain.Start();
                All.AllStores = new Dictionary<Stores, IStore> { [Stores.Domain] = domain };
                var provider = new AFProvider(null, null, null, null, null);
                Assert.True(provider.Connect(new Database { ServerName = server, DatabaseName = "Setpoint", Type = DatabaseType.OSIPI }));
                TheDataStore.Callback = new SchedulerService();
                var source = new AFStaticDataSource(provider, provider, null, null, null, null, null, new AFBaseDataSource(provider, new AFPIWrapper(null), "AFBaseDataSource"), "StaticDataSource");
                var time = new TimeAndModeService(TimeSources.User, provider, null, null, null, null, "temporary");
                time.SetTimeAndMode(first.AddMinutes(1).ToLocalTime(), new Range<DateTime>(first.ToLocalTime(), first.AddMinutes(5).ToLocalTime()), TimeSeriesMode.Historical);
                var received = new BlockingCollection<IList<TimeSeriesData>>();
                var id = new CacheId(measurement.Id().RawGuid, Guid.Empty, string.Empty, string.Empty, DataReference.HasValue, (int)TimeSources.User);

                source.GetDataForSubscriber(new DataSourceSubscriptionInfo(Guid.NewGuid(), received.Add, TimeSeriesType.Element, 1, 1) { Elements = new List<CacheId> { id } },
                    new List<Tuple<ITimeService, TimeChanges>> { Tuple.Create((ITimeService)time, TimeChanges.TimestampHasChanged) });

                Assert.True(received.TryTake(out var data, 10000));
                var value = Assert.Single(Assert.Single(data).Points);
                // Interpolated a fifth of the way from 7 to 9.
                Assert.Equal(7.4, value.DataValue, 6);
                Assert.Equal(1u, value.Status);

                // A trend over the window reads the recorded values the same way.
                var trend = Assert.Single(source.GetData(new List<CacheId> { new CacheId(id) { RelationshipTypeId = DataReference.HasManyValues } }, new List<ITimeService> { time }, DataRetrievalAlgorithm.Recorded, 100, new System.Threading.CancellationTokenSource()).SelectMany(d => d));
                Assert.Equal(new[] { 7.0, 9.0 }, trend.Points.Select(p => p.DataValue));
            }
            finally
            {
                All.AllStores = null;
                Directory.Delete(folder, true);
            }
        }
    }
}
