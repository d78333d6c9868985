using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Moq;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Service;
using Normevex.Core.Service.Adapter;
using Normevex.Core.Service.Adapter.File;
using Normevex.CoreDisplay.DataSources;
using Normevex.Tests.Core;
using Setpoint.Core;
using Xunit;

namespace Normevex.Tests.CoreDisplay
{
    /// <summary>
    /// Remote data source: trend data in a rack's database, served by the remote data host over
    /// net.tcp on 127.0.0.1, reads back through the remote static data source on the client's
    /// remote connector, both built as the remote data client module registers them (the module
    /// itself registers a WPF dialog, which does not load under Mono). The program's host reads
    /// through the remote aggregate's databases, which serve only ids of the stored configuration,
    /// and configuration files do not read back yet (see ConfigurationFileTests), so here the host
    /// reads the database through the folder reader.
    /// </summary>
    public class RemoteDataSourceTests
    {
        private static void ReadTrendOverTheRemoteDataHost()
        {
            StringTable.Table = new StringTable("Setpoint.Core.Strings", typeof(Strings));
            var folder = (string)AppDomain.CurrentDomain.GetData("folder");
            var pump = Guid.NewGuid();
            // The host reads the rack's database through the folder reader (see the class comment).
            var database = new CMSHistoricalDatabaseReader(FileDataSourceTests.FileNameTime, FileDataSourceTests.FileNameTime, new ArchiveReaderCreator(), "Remote Reader: site");
            database.Initialize(FileDataSourceTests.WriteTrend(folder, pump), "rack2");
            var reader = new RemoteAggregateReader("NVX-CMS");
            var creator = new RemoteDataServerCreator(database, new RemoteAggregateWriter(), new RemoteAggregateRackEvents(), new RemoteAggregateBufferEvents(),
                new RemoteAggregateDataTime(), new RemoteAggregateDatabaseFileCategorization(), string.Empty);
            creator.Create(reader, "Rack3", folder);
            var connector = new RemoteConnector();
            try
            {
                connector.Connect(WcfDomain.DataSourceAddress, string.Empty, string.Empty, string.Empty);
                var provider = new Mock<IProvider>();
                provider.Setup(p => p.IsActive()).Returns(true);
                var source = new RemoteStaticDataSource(connector, provider.Object, new Mock<IProviderEvents>().Object, null, null, null, null, null, new RemoteDataTime(), "RemoteClientStatic")
                {
                    MinimumHoursPerQuery = 6,
                    MaximumIterationsPerQuery = 10,
                };
                var window = FileDataSourceTests.Window();

                var series = source.GetData(new List<CacheId> { FileDataSourceTests.TrendId(pump, window) }, new List<ITimeService> { window }, DataRetrievalAlgorithm.Recorded, 100, new CancellationTokenSource())
                    .SelectMany(d => d).ToList();
                // Mono's net.tcp channel waits out its close timeout on Disconnect unless aborted.
                ((ICommunicationObject)connector.ConnectionInterface.Get()).Abort();
                AppDomain.CurrentDomain.SetData("result", series.Select(s => (s.Id == pump) + ":" + string.Join(",", s.Points.Select(p => p.DataValue + "@" + (p.TimeValue.ToUniversalTime() - FileDataSourceTests.Start).TotalSeconds))).ToArray());
            }
            finally
            {
                connector.Disconnect();
                creator.Destroy("rack3");
            }
        }

        [Fact]
        public void TrendValuesOfTheRemoteDatabaseReadBackThroughTheRemoteStaticDataSource()
        {
            var folder = Path.Combine(Path.GetTempPath(), "nvx-remoteds-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var result = (string[])WcfDomain.Run(ReadTrendOverTheRemoteDataHost, ("folder", folder));

                Assert.Equal(new[] { "True:1@0,2@20,3@40" }, result);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
