using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Autofac;
using Normevex.Core.Domain;
using Normevex.Core.Interfaces;
using Normevex.Core.Repository;
using Normevex.Core.Threading;
using Normevex.Core.Wcf;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.Core
{
    /// <summary>
    /// WCF self-hosting: the repository module's hosted service opens the repository at its
    /// configured endpoint, taking the service from the container; a client channel reaches it
    /// there and its calls are served by the container's repository.
    /// </summary>
    public class WcfSelfHostingTests
    {
        private const string Binding = "<bindings><netTcpBinding><binding name=\"Collector\" maxReceivedMessageSize=\"2147483647\" closeTimeout=\"00:00:01\"><security mode=\"None\"/></binding></netTcpBinding></bindings>"
            + "<behaviors><serviceBehaviors><behavior name=\"\"/></serviceBehaviors></behaviors>";

        private static string Configuration(string address)
        {
            return Binding
                + $"<services><service name=\"Normevex.Core.Repository.RepositoryService\"><endpoint address=\"{address}\" binding=\"netTcpBinding\" bindingConfiguration=\"Collector\" contract=\"Normevex.Core.Repository.IRepositoryService\"/></service></services>"
                + $"<client><endpoint name=\"Repository\" address=\"{address}\" binding=\"netTcpBinding\" bindingConfiguration=\"Collector\" contract=\"Normevex.Core.Repository.IRepositoryService\"/></client>";
        }

        private static void HostRepositoryAndCallIt()
        {
            var folder = (string)AppDomain.CurrentDomain.GetData("folder");
            RepositoryService.ApplicationDataPath = folder;
            var builder = new ContainerBuilder();
            builder.RegisterModule(new RepositoryServiceModule { Appender = "Test" });
            using (var container = builder.Build())
            {
                SelfHostingWcfService.Container = container;
                var host = (SelfHostingWcfService<IRepositoryService, RepositoryService>)container.Resolve<IHostedService>();
                var events = new RepositoryServiceEvents();
                var channel = new ChannelWrapper<IRepositoryService>(new DuplexChannelFactory<IRepositoryService>(new InstanceContext(events), "Repository"),
                    events, new Poller(60000, "Repository heartbeat"), "Test");
                try
                {
                    var repository = channel.Get();
                    repository.Open(Stores.Configuration, folder);
                    repository.AddMany(Stores.Configuration, new List<Record>
                    {
                        new Transducer { Id = Guid.NewGuid(), Name = "Brg 1 X", ScaleFactor = 200f },
                        new Transducer { Id = Guid.NewGuid(), Name = "Brg 1 Y", ScaleFactor = 7.87f },
                    });
                    var served = repository.All(Stores.Configuration, new Transducer()).Cast<Transducer>().OrderBy(t => t.Name);
                    var local = container.Resolve<IRepositoryService>().All(Stores.Configuration, new Transducer()).Count();
                    var fault = string.Empty;
                    try
                    {
                        channel.Get().Add(Stores.Trend, new Transducer { Id = Guid.NewGuid() });
                    }
                    catch (FaultException e)
                    {
                        fault = e.Message;
                    }
                    AppDomain.CurrentDomain.SetData("result", new[] { host.IsRunning.ToString(), string.Join(",", served.Select(t => t.Name + "=" + t.ScaleFactor)), local.ToString(), fault });
                }
                finally
                {
                    // Under Mono a duplex session channel's Close waits out the full timeout.
                    ((ICommunicationObject)channel.Get()).Abort();
                    channel.Release();
                    host.Dispose();
                }
            }
        }

        [Fact]
        public void TheHostedRepositoryServesClientCallsAtItsConfiguredEndpoint()
        {
            var folder = Path.Combine(Path.GetTempPath(), "nvx-wcf-" + Guid.NewGuid().ToString("N"));
            var address = $"net.tcp://127.0.0.1:{WcfDomain.FreePort()}/Collector/Repository";
            try
            {
                var result = (string[])WcfDomain.Run(Configuration(address), HostRepositoryAndCallIt, ("folder", folder));

                Assert.Equal(new[] { "True", "Brg 1 X=200,Brg 1 Y=7.87", "2", "Must open a database before getting it" }, result);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        private static void HostTwiceOnOneEndpoint()
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule(new RepositoryServiceModule());
            SelfHostingWcfService.Container = builder.Build();
            var first = new SelfHostingWcfService<IRepositoryService, RepositoryService>();
            var second = new SelfHostingWcfService<IRepositoryService, RepositoryService>();
            AppDomain.CurrentDomain.SetData("result", new[] { first.IsRunning, second.IsRunning });
            first.Dispose();
            second.Dispose();
        }

        [Fact]
        public void AHostThatCannotOpenItsEndpointReportsItselfNotRunning()
        {
            var address = $"net.tcp://127.0.0.1:{WcfDomain.FreePort()}/Collector/Repository";

            Assert.Equal(new[] { true, false }, (bool[])WcfDomain.Run(Configuration(address), HostTwiceOnOneEndpoint));
        }
    }
}
