using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Autofac;
using Normevex.Client.Modules;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using Normevex.Core.Threading;
using Normevex.Core.Repository;
using Normevex.Core.Wcf;
using Setpoint.Core;
using Setpoint.Core.Repository;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.Core
{
    /// <summary>
    /// The store keys: the parts name one store in more than one way. The application module puts
    /// each registered store into All.AllStores under its store type and starts it; a record saved
    /// in the preferences or templates store is read under the names the converters and the AF
    /// provider look those stores up by.
    /// </summary>
    public class StoreKeysTests
    {
        /// <summary>
        /// A program module with the client's preferences store (keyed as PreferenceModule keys it)
        /// and the templates store, both over one in-memory repository.
        /// </summary>
        private sealed class Program : ApplicationModule
        {
            public Program() : base("Setpoint.Core.Strings", typeof(Strings))
            {
            }

            protected override void Load(ContainerBuilder builder)
            {
                var events = new RepositoryServiceEvents();
                var repository = new MemoryRepositoryService(() => events);
                foreach (var (key, type) in new (Stores, Record)[] { (Stores.Templates, new Unit()), (Stores.Preferences, new SpectrumPreference()) })
                {
                    builder.Register(c => new Store(new SimpleFactory<IRepositoryService>(repository, events), events, key, string.Empty, new List<Record> { type }))
                        .Keyed<IStore>(key).SingleInstance().As<IStore>();
                }
            }
        }

        [Fact]
        public void RecordsSavedInTheStoresAreReadUnderTheNamesTheirReadersUse()
        {
            var metadata = Metadata.Store;
            var program = new Program();
            var container = program.RunAsync();
            try
            {
                var velocity = new Unit { Id = Guid.NewGuid(), Name = "mm/s" };
                container.ResolveKeyed<IStore>(Stores.Templates).Add(velocity);
                container.ResolveKeyed<IStore>(Stores.Preferences).Add(new SpectrumPreference { Id = Guid.NewGuid(), DisplayLimitId = 7 });

                // The AF provider reads units under Units, the spectrum converter its preference
                // under Default, the client's plot views the preferences store under Preference.
                Assert.Equal("mm/s", All.AllStores[Stores.Units].Single<Unit>(velocity.Id).Name);
                Assert.Equal(7, All.AllStores[Stores.Default].All(new SpectrumPreference()).Single().DisplayLimitId);
                Assert.Same(All.AllStores[Stores.Preferences], container.ResolveKeyed<IStore>(Stores.Preference));
            }
            finally
            {
                program.Stop();
                All.AllStores = null;
                Metadata.Store = metadata;
            }
        }

        [Fact]
        public void TheStoresTheCollectorReadsAreTheOnesItsModulesFill()
        {
            // The service keeps its databases in the common data folder.
            var common = RepositoryService.CommonApplicationDataPath;
            RepositoryService.CommonApplicationDataPath = Path.Combine(Path.GetTempPath(), "nvx-stores-" + Guid.NewGuid().ToString("N"));
            var builder = new ContainerBuilder();
            builder.RegisterModule(new ServiceConfigModule("Collector") { UseServices = true });
            // The repository channel as its module makes it, given its binding and address
            // (Mono cannot look a configured endpoint up here); nothing connects.
            builder.Register(c => new ChannelWrapper<IRepositoryService>(new DuplexChannelFactory<IRepositoryService>(new InstanceContext(c.ResolveNamed<IRepositoryServiceEvents>("RepositoryEvents")),
                    new NetTcpBinding(SecurityMode.None), "net.tcp://127.0.0.1:8004/Collector/Repository"), (IClientEvents)c.ResolveNamed<IRepositoryServiceEvents>("RepositoryEvents"), c.ResolveNamed<IPoller>("Slow")))
                .Named<ChannelWrapper<IRepositoryService>>("RepositoryChannelWrapper");
            try
            {
                using (var container = builder.Build())
                {
                    // All.AllStores holds the stores by their store type, as the application module
                    // fills it; the collector reads the templates (the metadata store and the domain
                    // records) and the units (the AF provider) from it.
                    var filled = container.Resolve<IEnumerable<IStore>>().Select(s => s.StoreType).ToList();
                    Assert.Subset(new HashSet<Stores>(filled), new HashSet<Stores> { Stores.Templates, Stores.Units });

                    // The names its modules resolve stores by.
                    foreach (var name in new[] { Stores.CollectionMetadata, Stores.Present, Stores.ProcessData, Stores.Normevex, Stores.Templates })
                    {
                        Assert.Contains(container.ResolveKeyed<IStore>(name).StoreType, filled);
                    }
                }
            }
            finally
            {
                Directory.Delete(RepositoryService.CommonApplicationDataPath, true);
                RepositoryService.CommonApplicationDataPath = common;
            }
        }
    }
}
