using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autofac;
using Moq;
using Normevex.Client.CMS.ViewModels.Connectors;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Repository;
using Normevex.Core.Wcf;
using Setpoint.Core.Repository;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.Client
{
    /// <summary>
    /// Opening a database (job 1) through the DatabaseConnector as CMSModule registers it, over the
    /// configuration store: the provider's connection is kept as the one active database record.
    /// </summary>
    public class DatabaseConnectTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nvx-dbconnect-" + Guid.NewGuid().ToString("N"));
        private readonly IContainer container;
        private readonly Mock<IProvider> provider = new Mock<IProvider>();

        public DatabaseConnectTests()
        {
            Directory.CreateDirectory(folder);
            var builder = new ContainerBuilder();
            builder.Register(c => new RepositoryServiceEvents()).As<IRepositoryServiceEvents>().SingleInstance();
            builder.Register(c => new MemoryRepositoryService(() => c.Resolve<IRepositoryServiceEvents>())).As<IRepositoryService>().SingleInstance();
            builder.Register(c => new Store(new SimpleFactory<IRepositoryService>(c.Resolve<IRepositoryService>(), (IClientEvents)c.Resolve<IRepositoryServiceEvents>()),
                    c.Resolve<IRepositoryServiceEvents>(), Stores.Configuration, folder, new List<Record> { new Database() }))
                .Keyed<IStore>(Stores.Configuration).As<IStore>().SingleInstance();
            builder.Register(c => provider.Object).As<IProvider>();
            builder.Register(c => new DatabaseConnector(c.Resolve<IProvider>(), c.ResolveKeyed<IStore>(Stores.Configuration), c.Resolve<IEnumerable<IConnectorType>>()));
            container = builder.Build();
            container.Resolve<IEnumerable<IStore>>().Each(s => ((Store)s).Start());
        }

        public void Dispose()
        {
            container.Dispose();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ADatabaseTheProviderOpensIsKeptAsTheOneActiveConnectionAndReusedWhenOpenedAgain()
        {
            provider.Setup(p => p.Connect(It.IsAny<Database>())).Returns(true);
            var connector = container.Resolve<DatabaseConnector>();
            var store = container.ResolveKeyed<IStore>(Stores.Configuration);

            var first = connector.TryConnectToDatabase("SERVER1", "Plant", "", "", "", DatabaseType.CMSFILE);
            var second = connector.TryConnectToDatabase("server2", "Other", "", "", "", DatabaseType.CMSFILE);
            var again = connector.TryConnectToDatabase("server1", "plant", "", "", "", DatabaseType.CMSFILE);

            Assert.Equal(first.Id, again.Id);
            Assert.NotEqual(first.Id, second.Id);
            var kept = store.All(new Database()).ToList();
            Assert.Equal(2, kept.Count);
            Assert.Equal(new[] { first.Id }, kept.Where(db => db.IsActive).Select(db => db.Id));
            Assert.Equal(DatabaseConnectionStatus.Connected, again.ConnectionStatus);
        }

        [Fact]
        public void ADatabaseTheProviderRefusesAndNoConnectorTypePromptsForIsNotKept()
        {
            provider.Setup(p => p.Connect(It.IsAny<Database>())).Returns(false);
            var connector = container.Resolve<DatabaseConnector>();

            Assert.Null(connector.TryConnectToDatabase("server1", "Plant", "", "", "", DatabaseType.CMSFILE));
            Assert.Empty(container.ResolveKeyed<IStore>(Stores.Configuration).All(new Database()));
        }
    }
}
