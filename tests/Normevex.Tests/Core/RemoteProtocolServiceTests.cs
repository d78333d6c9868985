using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Normevex.Core;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Repository;
using Normevex.Core.Service;
using Normevex.Core.Service.Adapter;
using Normevex.Core.Wcf;
using Setpoint.Core.Repository;
using Xunit;
using Module = Normevex.Core.Domain.Module;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.Core
{
    /// <summary>
    /// Remote protocol: the creator hosts the remote protocol service its WCF configuration names,
    /// and a remote client connected through the remote protocol connector writes a rack
    /// configuration and reads it back from the online store.
    /// </summary>
    public class RemoteProtocolServiceTests
    {
        [Fact]
        public void ARemoteClientSendsTheConfigurationAndReadsItBack()
        {
            var result = (string[])WcfDomain.Run(HostAndSendConfiguration);

            Assert.Equal(new[] { "True", "Monitor", "7" }, result);
        }

        private static RemoteProtocolServiceCreator NewCreator(out Store online)
        {
            var events = new RepositoryServiceEvents();
            var repository = new SimpleFactory<IRepositoryService>(new MemoryRepositoryService(() => events));
            var types = new List<Record> { new Module(), new SystemRecord(), new ModuleInformation() };
            var memory = new Store(repository, events, Stores.InMemory, string.Empty, types);
            online = new Store(repository, events, Stores.Online, string.Empty, types);
            memory.Start();
            online.Start();
            return new RemoteProtocolServiceCreator(null, null, memory, online, null, new SecurityManager(online, memory));
        }

        private static void HostAndSendConfiguration()
        {
            var creator = NewCreator(out _);
            creator.Create("NVX-TEST");

            var connector = new RemoteProtocolConnector();
            var connected = connector.Connect(WcfDomain.RemoteProtocolAddress, string.Empty, string.Empty, string.Empty, false, false);
            var config = new List<Record> { new SystemRecord { Id = Guid.NewGuid(), SequenceNumber = 7 }, new Module { Id = Guid.NewGuid(), Name = "Monitor", SlotNumber = 2 } };
            connector.ProtocolProxy.Set(config.ToStream(), new Set { MessageId = Guid.NewGuid(), Resource = Resource.MainConfig });
            var read = connector.ProtocolProxy.Get(Resource.MainConfig).ToObjects();

            AppDomain.CurrentDomain.SetData("result", new[]
            {
                connected.ToString(),
                string.Join(",", read.OfType<Module>().Select(m => m.Name)),
                read.OfType<SystemRecord>().Single().SequenceNumber.ToString()
            });
            // The connector is not disposed: under Mono its disconnect waits a minute for the
            // duplex session. The domain stays loaded anyway.
            creator.Destroy("NVX-TEST");
        }

        [Fact]
        public void ASecondHostThatCannotOpenLeavesTheSessionsOfTheOpenHostWithItsOwnRack()
        {
            Assert.Equal(new[] { "Monitor", "" }, (string[])WcfDomain.Run(HostTwoAndSendConfiguration));
        }

        private static void HostTwoAndSendConfiguration()
        {
            var first = NewCreator(out var firstOnline);
            var second = NewCreator(out var secondOnline);
            first.Create("NVX-FIRST");
            // The second host names the same configured address, so it does not open.
            second.Create("NVX-SECOND");

            var connector = new RemoteProtocolConnector();
            connector.Connect(WcfDomain.RemoteProtocolAddress, string.Empty, string.Empty, string.Empty, false, false);
            var config = new List<Record> { new SystemRecord { Id = Guid.NewGuid(), SequenceNumber = 1 }, new Module { Id = Guid.NewGuid(), Name = "Monitor", SlotNumber = 2 } };
            connector.ProtocolProxy.Set(config.ToStream(), new Set { MessageId = Guid.NewGuid(), Resource = Resource.MainConfig });

            AppDomain.CurrentDomain.SetData("result", new[] { firstOnline, secondOnline }.Select(s => string.Join(",", s.All(new Module()).Select(m => m.Name))).ToArray());
            second.Destroy("NVX-SECOND");
            first.Destroy("NVX-FIRST");
        }
    }
}
