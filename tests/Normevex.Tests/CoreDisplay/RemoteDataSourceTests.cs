using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Moq;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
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

        private static Mock<IRemoteConnector> Connector(Mock<IRemoteDataServer> server)
        {
            var factory = new Mock<IFactory<IRemoteDataServer>>();
            factory.Setup(f => f.Get()).Returns(server.Object);
            var connector = new Mock<IRemoteConnector>();
            connector.Setup(c => c.DataProxy).Returns(new Mock<IBufferedDataRetrieval>().Object);
            connector.Setup(c => c.ConnectionInterface).Returns(factory.Object);
            return connector;
        }

        private static ITimeService LiveTime()
        {
            var live = new TimeAndModeService(TimeSources.CurrentTime, null, null, null, null, null, "Live");
            live.SetTimeAndMode(FileDataSourceTests.Start, Range<DateTime>.Create(FileDataSourceTests.Start.AddMinutes(-1), FileDataSourceTests.Start), TimeSeriesMode.Running);
            return live;
        }

        /// <summary>
        /// Subscribes two ids and unsubscribes the second while its subscribe still waits behind
        /// the first on the source's serial scheduler; true when the server is told to drop it.
        /// </summary>
        private static bool UnsubscribeWhileItsSubscribeIsQueued(Guid relationship, Func<IRemoteConnector, DataSourceBase> create)
        {
            var first = new DataSourceSubscriptionInfo(Guid.NewGuid(), null, TimeSeriesType.Forward, 1, 1) { Elements = { new CacheId(Guid.NewGuid(), Guid.Empty, "", "", relationship, 0) } };
            var second = new DataSourceSubscriptionInfo(Guid.NewGuid(), null, TimeSeriesType.Forward, 1, 1) { Elements = { new CacheId(Guid.NewGuid(), Guid.Empty, "", "", relationship, 0) } };
            var firstRunning = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            var unsubscribed = new ManualResetEventSlim();
            var server = new Mock<IRemoteDataServer>();
            server.Setup(r => r.SubscribeForWaveforms(It.Is<RemoteHasData>(h => h.IdList.Contains(first.Elements[0].Id)))).Callback(() =>
            {
                firstRunning.Set();
                release.Wait(5000);
            });
            server.Setup(r => r.UnsubscribeForWaveforms(It.Is<RemoteHasData>(h => h.IdList.Contains(second.Elements[0].Id)))).Callback(() => unsubscribed.Set());
            var source = create(Connector(server).Object);
            var times = new List<Tuple<ITimeService, TimeChanges>> { Tuple.Create(LiveTime(), TimeChanges.TimeRangeHasChanged) };

            source.SubscribeForData(first, times);
            Assert.True(firstRunning.Wait(5000));
            source.SubscribeForData(second, times);
            source.UnsubscribeForData(second);
            release.Set();

            return unsubscribed.Wait(5000);
        }

        [Fact]
        public void AnUnsubscribeRequestedWhileItsSubscribeIsStillQueuedRemovesThatSubscription()
        {
            var provider = new Mock<IProvider>();
            provider.Setup(p => p.GetElement(It.Ref<Guid<IAsset>>.IsAny)).Returns(new Location { AssetType = NormevexAFElementType.Waveform });

            Assert.True(UnsubscribeWhileItsSubscribeIsQueued(DataReference.HasManyInterestingnesses, connector =>
                new RemoteStaticDataSource(connector, provider.Object, new Mock<IProviderEvents>().Object, null, null, null, null, null, null)));
            Assert.True(UnsubscribeWhileItsSubscribeIsQueued(DataReference.HasManyWaveforms, connector =>
                new RemoteWaveformDataSource(provider.Object, new Mock<IProviderEvents>().Object, connector, new Mock<IRemoteEvents>().Object, null, null, null)));
        }

        /// <summary>
        /// Subscribes a waveform in the given time on a remote waveform source without a poller and
        /// raises a server data notice; true when the source then queries.
        /// </summary>
        private static bool QueriesOnAServerDataNotice(ITimeService time)
        {
            var provider = new Mock<IProvider>();
            provider.Setup(p => p.IsActive()).Returns(true);
            provider.Setup(p => p.GetElement(It.Ref<Guid<IAsset>>.IsAny)).Returns(new Location { AssetType = NormevexAFElementType.Waveform });
            var subscribed = new ManualResetEventSlim();
            var server = new Mock<IRemoteDataServer>();
            server.Setup(r => r.SubscribeForWaveforms(It.IsAny<RemoteHasData>())).Callback(() => subscribed.Set());
            var remoteEvents = new Mock<IRemoteEvents>();
            var source = new RemoteWaveformDataSource(provider.Object, new Mock<IProviderEvents>().Object, Connector(server).Object, remoteEvents.Object, null, null, null);
            source.Start();
            var waveform = new DataSourceSubscriptionInfo(Guid.NewGuid(), null, TimeSeriesType.Forward, 1, 1) { Elements = { new CacheId(Guid.NewGuid(), Guid.Empty, "", "", DataReference.HasManyWaveforms, 0) } };
            source.SubscribeForData(waveform, new List<Tuple<ITimeService, TimeChanges>> { Tuple.Create(time, TimeChanges.TimeRangeHasChanged) });
            Assert.True(subscribed.Wait(5000));
            var queried = new ManualResetEventSlim();
            provider.Setup(p => p.GetServerTime()).Callback(() => queried.Set()).Returns(FileDataSourceTests.Start);

            remoteEvents.Raise(e => e.HasDataEvent += null, new RemoteHasData());

            return queried.Wait(5000);
        }

        [Fact]
        public void AServerDataNoticeWithoutAPollerStillQueriesTheSubscribedWaveforms()
        {
            Assert.True(QueriesOnAServerDataNotice(LiveTime()));
        }

        [Fact]
        public void AServerDataNoticeQueriesAWaveformSubscribedWithoutTheLiveTime()
        {
            var reference = new TimeAndModeService(TimeSources.ReferenceData, null, null, null, null, null, "Reference");
            reference.SetTimeAndMode(FileDataSourceTests.Start, Range<DateTime>.Create(FileDataSourceTests.Start.AddMinutes(-1), FileDataSourceTests.Start), TimeSeriesMode.Historical);

            Assert.True(QueriesOnAServerDataNotice(reference));
        }
    }
}
