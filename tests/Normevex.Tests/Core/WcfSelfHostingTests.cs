using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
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
                // The client is given its binding and address: Mono finds a configured client
                // endpoint's contract by scanning every loaded assembly, which fails once one holds
                // WPF types.
                var channel = new ChannelWrapper<IRepositoryService>(new DuplexChannelFactory<IRepositoryService>(new InstanceContext(events),
                    new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = int.MaxValue }, WcfDomain.RepositoryAddress),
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
            try
            {
                var result = (string[])WcfDomain.Run(HostRepositoryAndCallIt, ("folder", folder));

                Assert.Equal(new[] { "True", "Brg 1 X=200,Brg 1 Y=7.87", "2", "Must open a database before getting it" }, result);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        private static void HostWhereThePortIsTaken()
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule(new RepositoryServiceModule());
            SelfHostingWcfService.Container = builder.Build();
            var taken = new TcpListener(IPAddress.Loopback, new Uri(WcfDomain.RepositoryAddress).Port);
            taken.Start();
            var blocked = new SelfHostingWcfService<IRepositoryService, RepositoryService>();
            taken.Stop();
            var free = new SelfHostingWcfService<IRepositoryService, RepositoryService>();
            AppDomain.CurrentDomain.SetData("result", new[] { blocked.IsRunning, free.IsRunning });
            blocked.Dispose();
            free.Dispose();
        }

        [Fact]
        public void AHostThatCannotOpenItsEndpointReportsItselfNotRunning()
        {
            Assert.Equal(new[] { false, true }, (bool[])WcfDomain.Run(HostWhereThePortIsTaken));
        }
    }
}
