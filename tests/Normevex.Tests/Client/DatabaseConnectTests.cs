using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Moq;
using Normevex.Client.CMS.ViewModels.Connectors;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Xunit;

namespace Normevex.Tests.Client
{
    /// <summary>
    /// Opening a database through the DatabaseConnector as CMSModule registers it, over the
    /// configuration store: the provider's connection is kept as the one active database record.
    /// </summary>
    public class DatabaseConnectTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nvx-dbconnect-" + Guid.NewGuid().ToString("N"));
        private readonly Mock<IProvider> provider = new Mock<IProvider>();
        private readonly IStore store;
        private readonly DatabaseConnector connector;

        public DatabaseConnectTests()
        {
            Directory.CreateDirectory(folder);
            store = Normevex.Tests.CoreDisplay.FileCollectionRangeTests.NewStore(folder, Stores.Configuration, new Database());
            // As CMSModule registers it, with no connector type to prompt.
            connector = new DatabaseConnector(provider.Object, store, new List<IConnectorType>());
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ADatabaseTheProviderOpensIsKeptAsTheOneActiveConnectionAndReusedWhenOpenedAgain()
        {
            provider.Setup(p => p.Connect(It.IsAny<Database>())).Returns(true);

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

            Assert.Null(connector.TryConnectToDatabase("server1", "Plant", "", "", "", DatabaseType.CMSFILE));
            Assert.Empty(store.All(new Database()));
        }
    }
}
