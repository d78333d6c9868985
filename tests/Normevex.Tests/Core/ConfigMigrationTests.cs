using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autofac;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Config;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Repository;
using Normevex.Core.Wcf;
using Setpoint.Core.Domain;
using Setpoint.Core.Repository;
using Xunit;
using Module = Normevex.Core.Domain.Module;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.Core
{
    /// <summary>
    /// Config migration: a rack configuration sent to the repository with migration on is
    /// upgraded from the version of its oldest configurable module before it is stored.
    /// </summary>
    public class ConfigMigrationTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nvx-migrate-" + Guid.NewGuid().ToString("N"));

        public ConfigMigrationTests()
        {
            // The migration reads the module information of the in-memory store.
            var memory = new MemoryRepositoryService(() => null);
            var events = new RepositoryServiceEvents();
            All.AllStores = new Dictionary<Stores, IStore>
            {
                [Stores.InMemory] = new Store(new SimpleFactory<IRepositoryService>(memory), events, Stores.InMemory, string.Empty, new List<Record>()),
            };
        }

        public void Dispose()
        {
            All.AllStores = null;
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        private static Module Sam(int major, int minor, int build)
        {
            return new Module { Id = Guid.NewGuid(), TypeId = ConfigurationRetrieve.SAM_TYPE_ID, SoftwareMajorRevision = major, SoftwareMinorRevision = minor, SoftwareBuildNumber = build };
        }

        private static List<Record> Rack(params Module[] modules)
        {
            var speed = new Channel { Id = Guid.NewGuid(), Name = "Speed", DeltaRPM = 25f };
            return modules.Cast<Record>().Concat(new Record[]
            {
                speed,
                new Channel { Id = Guid.NewGuid(), Name = "Thrust", TypeId = ChannelType.AxialPositionWithSyncType },
                new MachineInput { Id = Guid.NewGuid(), MachineInputType = MachineInputType.RPMDirection, ChannelSourceId = speed.Id, DeltaRpm = MigrateConfig.DefaultDeltaRPM },
            }).ToList();
        }

        [Fact]
        public void AConfigurationSentWithMigrationIsStoredUpgradedFromItsOldestModule()
        {
            RepositoryService.ApplicationDataPath = folder;
            var builder = new ContainerBuilder();
            builder.RegisterModule(new RepositoryServiceModule());
            using (var container = builder.Build())
            {
                var repository = container.Resolve<IRepositoryService>();
                repository.Send(new SendMessage { Store = Stores.Configuration, Migrations = new List<Record>(), Path = folder, Migrate = true,
                    Body = Rack(Sam(7, 20, 0), Sam(7, 9, 5)).ToStream() });

                var thrust = repository.All(Stores.Configuration, new Channel()).Cast<Channel>().Single(c => c.Name == "Thrust");
                Assert.Equal(ChannelType.AxialPositionType, thrust.TypeId);
                Assert.Equal(ChannelType.AxialPositionTemplateId, thrust.TemplateId);
                Assert.Equal(25f, repository.All(Stores.Configuration, new MachineInput()).Cast<MachineInput>().Single().DeltaRpm);
            }
        }

        [Fact]
        public void StepsRunOnlyBelowTheirVersionAndLegacyPortableSetpointsBecomeUserControlled()
        {
            var current = Rack(Sam(7, 14, 162));
            new MigrateConfig().Migrate(current);
            Assert.Equal(ChannelType.AxialPositionWithSyncType, current.OfType<Channel>().Single(c => c.Name == "Thrust").TypeId);
            Assert.Equal(MigrateConfig.DefaultDeltaRPM, current.OfType<MachineInput>().Single().DeltaRpm);
            Assert.All(current, r => Assert.False(r.UseActiveRecord));

            var portable = Rack(Sam(7, 4, 113));
            portable.Add(new SetPoint { Id = Guid.NewGuid(), Method = SetpointMethod.Over });
            portable.Add(new SetPoint { Id = Guid.NewGuid(), Method = SetpointMethod.AlwaysOff });
            new MigrateConfig().Migrate(portable);
            Assert.Equal(new[] { SetpointMethod.UserOff, SetpointMethod.AlwaysOff }, portable.OfType<SetPoint>().Select(s => s.Method).ToArray());

            Assert.True(MigrateConfig.Check(Sam(4, 2, 1279), 4, 2, 1280));
            Assert.False(MigrateConfig.Check(Sam(4, 3, 0), 4, 2, 1280));
        }

        [Fact]
        public void EachSamOfAPre51ConfigurationGetsItsOwnDiagnosticsChannel()
        {
            var templates = new Store(new SimpleFactory<IRepositoryService>(new MemoryRepositoryService(() => null)), new RepositoryServiceEvents(), Stores.Templates, string.Empty, new List<Record>());
            templates.Add(new Channel { Id = Channel.TemplateDiagnosticsChannelId, TypeId = Channel.SimulatedDataChannelType, Name = "SAM Diagnostics" });
            All.AllStores[Stores.Templates] = templates;
            Module first = Sam(5, 0, 0), second = Sam(5, 0, 0);
            var records = Rack(first, second);
            records.Add(new Channel { Id = Guid.NewGuid(), ModuleId = first.Id, TypeId = Channel.SimulatedDataChannelType, Name = "SAM Diagnostics" });

            new MigrateConfig().Migrate(records);

            var diagnostics = records.OfType<Channel>().Where(c => c.Name.Contains(Channel.DiagnosticsChannelNameId)).ToList();
            Assert.Single(diagnostics, c => c.ModuleId == first.Id);
            Assert.Single(diagnostics, c => c.ModuleId == second.Id);
        }
    }
}
