using System.Collections.Generic;
using Autofac;
using Moq;
using Normevex.Client.CMS.Modules;
using Normevex.Core.Interfaces;
using Normevex.Core.Threading;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using Xunit;

namespace Normevex.Tests.Client
{
    /// <summary>
    /// The CMS client's AF module: its container builds, and the one AF provider it creates is
    /// among the providers and the AF providers the connection service gathers; its reference data
    /// provider is among the reference data sources and their events that the reference data
    /// provider gathers.
    /// </summary>
    public class AFModuleContainerTests
    {
        [Fact]
        public void TheAFProviderIsGatheredAsAProviderAndItsReferenceDataAsASource()
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule(new AFDataModule());
            builder.RegisterInstance(new Mock<IStore>().Object).Keyed<IStore>(Stores.CONNECTOR).Keyed<IStore>(Stores.AUDIT).Keyed<IStore>(Stores.LIVE);
            builder.Register(c => new Poller(1000, "Demo Poller")).Named<IPoller>("Demo Poller");

            using var container = builder.Build();

            var provider = container.ResolveNamed<IAFProvider>("AF");
            Assert.Same(provider, Assert.Single(container.Resolve<IEnumerable<IProviderType>>()));
            Assert.Same(provider, Assert.Single(container.Resolve<IEnumerable<IAFProviderType>>()));
            Assert.Same(Assert.Single(container.Resolve<IEnumerable<IReferenceDataProviderType>>()),
                Assert.Single(container.Resolve<IEnumerable<IReferenceDataProviderTypeEvents>>()));
        }
    }
}
