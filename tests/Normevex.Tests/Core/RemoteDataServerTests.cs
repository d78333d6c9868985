using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using Autofac;
using Moq;
using Normevex.Core.Collection;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Modules;
using Normevex.Core.Repository;
using Normevex.Core.Service;
using Normevex.Core.Service.Adapter;
using Normevex.Core.Wcf;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.Core
{
    /// <summary>
    /// Remote data server: the adapter service of the remote data server module opens the remote
    /// data hosts its WCF configuration names, and a remote client reads the server's name and
    /// sources over net.tcp on 127.0.0.1 until the service stops.
    /// </summary>
    public class RemoteDataServerTests
    {
        private static readonly string[] Services =
        {
            "RemoteDataServerProxy|Normevex.Core.Interfaces.IRemoteDataServer",
            "LocalDataServerProxy|Normevex.Core.Interfaces.IRemoteDataServer",
            "RemoteFileTransferServerProxy|Normevex.Core.Interfaces.IRemoteFileTransfer",
            "LocalFileTransferServerProxy|Normevex.Core.Interfaces.IRemoteFileTransfer"
        };

        [Fact]
        public void RemoteClientReadsTheServerNameUntilTheServiceStops()
        {
            var addresses = Services.Select(s => "net.tcp://127.0.0.1:" + FreePort() + "/Collector/" + s.Split('|')[0]).ToList();
            var config = Path.Combine(Path.GetTempPath(), "nvx-remote-" + Guid.NewGuid().ToString("N") + ".config");
            File.WriteAllText(config, Config(addresses));
            var domain = AppDomain.CreateDomain("remote data server", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                var server = (ServerRunner)domain.CreateInstanceAndUnwrap(typeof(ServerRunner).Assembly.FullName, typeof(ServerRunner).FullName);
                server.Start("NVX-TEST");

                var client = Client(addresses[0]);
                Assert.Equal("NVX-TEST", client.GetConnectionServer());
                Assert.Empty(client.GetConnectionSources());
                ((ICommunicationObject)client).Abort();

                server.Stop();
                // Mono reports the closed port as a socket error, .NET as an endpoint not found.
                var closed = Xunit.Record.Exception(() => Client(addresses[0]).GetConnectionServer());
                Assert.True(closed is CommunicationException || closed is SocketException, closed?.ToString());
            }
            finally
            {
                // The domain is not unloaded: Mono may crash when it unloads a domain whose WCF
                // listener threads are still winding down.
                File.Delete(config);
            }
        }

        private static IRemoteDataServer Client(string address)
        {
            return new DuplexChannelFactory<IRemoteDataServer>(new InstanceContext(new RemoteEvents()), new NetTcpBinding(SecurityMode.None), address).CreateChannel();
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string Config(IList<string> addresses)
        {
            var services = string.Concat(Services.Select((s, i) =>
                $"<service name=\"Normevex.Core.Service.Adapter.{s.Split('|')[0]}\" behaviorConfiguration=\"Remote\"><endpoint address=\"{addresses[i]}\" binding=\"netTcpBinding\" bindingConfiguration=\"Remote\" contract=\"{s.Split('|')[1]}\" /></service>"));
            return "<?xml version=\"1.0\"?><configuration><system.serviceModel><bindings><netTcpBinding><binding name=\"Remote\"><security mode=\"None\" /></binding></netTcpBinding></bindings><behaviors><serviceBehaviors><behavior name=\"Remote\" /></serviceBehaviors></behaviors>"
                + "<services>" + services + "</services></system.serviceModel></configuration>";
        }

        [Fact]
        public void ARemoteReaderGivesOneSeriesPerIdWithThePointsOfEveryPage()
        {
            var pump = Guid.NewGuid();
            var start = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
            RemoteDataResponse Page(int second, bool hasMore) => new RemoteDataResponse
            {
                HasMore = hasMore, LastTime = start.AddSeconds(second),
                Data = new List<Record> { new FastTrendData(pump, new List<NormevexValue> { new NormevexValue(start.AddSeconds(second), second, (uint)DataStatus.Valid) }) }.ToStream()
            };
            var server = new Mock<IRemoteDataServer>();
            server.SetupSequence(s => s.RecordedValues(It.IsAny<RemoteDataRequest>())).Returns(Page(1, true)).Returns(Page(2, false));

            var series = new RemoteReaderProxy(new SimpleFactory<IRemoteDataServer>(server.Object), 1).GetValues(CrashFileTypes.FastTrend,
                new List<CacheId> { new CacheId(pump, Guid.Empty) }, start, start.AddMinutes(1), 100, DataRetrievalAlgorithm.Recorded, new CancellationTokenSource());

            Assert.Equal(new[] { 1.0, 2.0 }, Assert.Single(series).Points.Select(p => p.DataValue));
        }

        [Fact]
        public void ARemoteReaderGivesTheFirstTimeOfAllRacksAfterOneRackWasAskedFor()
        {
            var rack = Guid.NewGuid();
            var start = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
            RemoteDataResponse Runs(DateTime from) => new RemoteDataResponse { Data = new List<Record> { new TestRun { StartTime = from, EndTime = from.AddHours(1) } }.ToStream() };
            var server = new Mock<IRemoteDataServer>();
            server.Setup(s => s.GetDataAvailability(It.Is<RemoteRackId>(r => r.Id == rack))).Returns(() => Runs(start.AddDays(1)));
            server.Setup(s => s.GetDataAvailability(It.Is<RemoteRackId>(r => r.Id == Guid.Empty))).Returns(() => Runs(start));
            var reader = new RemoteReaderProxy(new SimpleFactory<IRemoteDataServer>(server.Object), 1);

            reader.GetFileIntervals(new Guid<IAsset>(rack));

            Assert.Equal(start, reader.GetMinDataTime(CrashFileTypes.FastTrend, new List<CacheId>(), DateTime.MinValue, DateTime.MaxValue));
        }

        /// <summary>
        /// The collector side, in a domain of its own that reads the WCF configuration above. The
        /// collection store and device collector creator stand for what the collection modules
        /// register; no device is configured.
        /// </summary>
        public class ServerRunner : MarshalByRefObject
        {
            private IContainer container;

            public void Start(string computerName)
            {
                var builder = new ContainerBuilder();
                builder.RegisterModule(new RemoteDataServerModule(computerName));
                builder.Register(c => new Store(new SimpleFactory<IRepositoryService>(null), new RepositoryServiceEvents(), Stores.CollectionMetadata, Path.GetTempPath(), new List<Record>()))
                    .Keyed<IStore>(Stores.CollectionMetadata).SingleInstance();
                builder.Register(c => new RackCollectorCreatorFrontPanel(new List<IServiceCollectorCreator>(), null, null, null, null, null, null, null, null, 30000))
                    .As<IDeviceCollectorCreator>().SingleInstance();
                container = builder.Build();
                container.Resolve<IEnumerable<IClientService>>().ToList().ForEach(s => s.Start());
            }

            public void Stop()
            {
                container.Resolve<IEnumerable<IClientService>>().OfType<AdapterService>().Single().Stop();
                container.Dispose();
            }
        }
    }
}
