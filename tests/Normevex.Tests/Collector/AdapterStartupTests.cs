using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autofac;
using Normevex.Client.Modules;
using Normevex.Collector.Service.ViewModels;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.Service;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Repository;
using Normevex.Core.Wcf;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.Collector
{
    /// <summary>
    /// Collection setup from the command line: the startup handler of the setup screen turns
    /// key=value arguments into a rack, its job, an extractor and an import, routed to the stored
    /// destinations, and switches destinations on and off.
    /// </summary>
    public class AdapterStartupTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nvx-startup-" + Guid.NewGuid().ToString("N"));
        private readonly IContainer container;
        private readonly Store store;
        private readonly AdapterDatabase af = new AdapterDatabase { Id = Guid.NewGuid(), ServerName = "AFSERVER", DatabaseName = "Plant", DatabaseType = DatabaseType.AF, IsActive = true };
        private readonly AdapterDatabase archive = new AdapterDatabase { Id = Guid.NewGuid(), ServerName = "HD", DatabaseName = "Archive", DatabaseType = DatabaseType.XC, IsActive = true };

        public AdapterStartupTests()
        {
            RepositoryService.ApplicationDataPath = folder;
            var builder = new ContainerBuilder();
            builder.RegisterModule(new RepositoryServiceModule());
            container = builder.Build();
            var events = new RepositoryServiceEvents();
            store = new Store(new SimpleFactory<IRepositoryService>(container.Resolve<IRepositoryService>()), events, Stores.Present, folder,
                new List<Record> { new RackCollectionConfiguration(), new RackJobConfiguration(), new AdapterDatabase() });
            store.Start();
            store.AddMany(new List<Record> { af, archive });
        }

        public void Dispose()
        {
            container.Dispose();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The setup screen's start: its arguments, after the service name, go to the startup handler
        /// it resolves.
        /// </summary>
        private void Run(params string[] args)
        {
            var builder = new ContainerBuilder();
            builder.RegisterInstance(new AdapterStartupHandler(store));
            using (var setup = builder.Build())
            {
                new SetupStart { Args = new[] { "Collector" }.Concat(args).ToArray() }.HandArguments(setup);
            }
        }

        private class SetupStart : ServiceConfigModule
        {
            public SetupStart() : base("Collector")
            {
            }

            public void HandArguments(IContainer setup)
            {
                BeforeRun(setup);
            }
        }

        private AdapterDatabase Stored(AdapterDatabase destination)
        {
            return store.All(new AdapterDatabase()).Single(d => d.Id == destination.Id);
        }

        [Fact]
        public void ArgumentsAddTheRackExtractorAndImportAndSwitchTheDestinations()
        {
            Run("rackip=127.0.0.1", "rackafalias=Turbine Hall", "rackcollecting=t", "racktimeset=false",
                "extractorip=127.0.0.1", "extractordb=Backup", "importfile=Unit1.cfg", "afenabled=false", "xcdatabasename=D:\\Archive");

            var racks = store.All(new RackCollectionConfiguration()).ToList();
            var rack = racks.Single(r => r.DeviceType == "SETPOINT");
            Assert.Equal("127.0.0.1", rack.IPAddress);
            Assert.Equal("turbine hall", rack.AFRackAlias);
            var job = store.All(new RackJobConfiguration()).Single(j => j.RackConfigurationId == rack.Id);
            Assert.True(job.IsCollecting);
            Assert.True(job.IsSetRackTimeSuppressed);

            // The extractor goes to the archive destination, the import to the AF destination.
            var mappings = store.All(new AdapterDatabase()).Where(d => d.DatabaseType == DatabaseType.Mapping).ToList();
            var extractor = racks.Single(r => r.DeviceType == "EXPORT");
            var import = racks.Single(r => r.DeviceType == "IMPORT");
            Assert.Equal("backup", extractor.XCDatabaseName);
            Assert.Equal("unit1.cfg", import.XCDatabaseName);
            Assert.Equal(archive.Id.ToString(), mappings.Single(m => m.ServerName == extractor.Id.ToString()).DatabaseName);
            Assert.Equal(af.Id.ToString(), mappings.Single(m => m.ServerName == import.Id.ToString()).DatabaseName);

            Assert.False(Stored(af).IsActive);
            Assert.Equal("d:\\archive", Stored(archive).DatabaseName);
        }

        [Fact]
        public void IsNewClearsRacksAndMappingsAndTurnsTheDestinationsOffAndFieldsBeforeTheirRecordAreIgnored()
        {
            Run("rackip=127.0.0.1", "extractorip=127.0.0.1");
            Assert.Equal(2, store.All(new RackCollectionConfiguration()).Count());

            Run("rackafalias=Early", "isnew=true", "rackip=127.0.0.1", "rack=x=y", "rackcollecting");

            var rack = store.All(new RackCollectionConfiguration()).Single();
            Assert.Equal(string.Empty, rack.AFRackAlias ?? string.Empty);
            Assert.False(store.All(new RackJobConfiguration()).Single().IsCollecting);
            Assert.DoesNotContain(store.All(new AdapterDatabase()), d => d.DatabaseType == DatabaseType.Mapping);
            Assert.False(Stored(af).IsActive);
            Assert.False(Stored(archive).IsActive);
        }

        [Fact]
        public void WithoutTheirDestinationTheExtractorAndImportAreNotAdded()
        {
            store.DeleteMany(new List<Record> { af, archive });

            Run("extractorip=127.0.0.1", "extractordb=Backup", "importfile=Unit1.cfg", "afenabled=true");

            Assert.Empty(store.All(new RackCollectionConfiguration()));
            Assert.Empty(store.All(new AdapterDatabase()));
        }
    }
}
