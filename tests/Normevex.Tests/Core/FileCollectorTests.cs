using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autofac;
using Normevex.Core;
using Normevex.Core.Collection;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Domain.Service;
using Normevex.Core.Interfaces;
using Normevex.Core.Modules;
using Normevex.Core.Client.Helpers;
using Setpoint.Core.Model;
using Setpoint.Core.Service.Adapter.DataDiode;
using Xunit;
using Module = Normevex.Core.Domain.Module;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.Core
{
    /// <summary>
    /// File collection: the "File" creator of the collector's modules builds a collector for each
    /// active drive of a rack. The hard-disk collector keeps its licence check: a rack whose
    /// module information grants no licence gets no database on the drive.
    /// </summary>
    public class FileCollectorTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nvx-file-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void UnlicensedRackIsConfiguredButNothingIsWrittenToItsDrive()
        {
            using (var container = BuildContainer())
            {
                Assert.IsType<SelfContainedSecurityPrincipalManager>(container.Resolve<ISecurityPrincipalManager>());
                var creator = container.ResolveNamed<IServiceCollectorCreator>("File");
                // A rack with one channel and a SAM module whose system record enables the hard
                // disk; its module information carries no licence.
                var sam = new Module { Id = Guid.NewGuid(), TypeId = ConfigurationRetrieve.SAM_TYPE_ID, SlotNumber = 1 };
                var rack = new TestRack(sam, new SystemRecord { Id = Guid.NewGuid(), ModuleId = sam.Id, RackName = "Rack1", IsHDEnabled = true },
                    new ModuleInformation { Id = Guid.NewGuid(), Number = 1 }, new Channel { Id = Guid.NewGuid(), ModuleId = sam.Id, IsActive = true, AssetPath = "Rack1/Channel 1" });

                var collector = Assert.Single(creator.Create(Device("HD"), rack, null, null, null, null));
                Assert.Equal("HD", collector.Type);

                // The collector's own state machine configures it from the rack's configuration.
                AssertConfigured(collector);
                Assert.Empty(Directory.GetFileSystemEntries(folder, "*", SearchOption.AllDirectories));
                collector.Dispose();
            }
        }

        /// <summary>
        /// An active drive kind whose settings lack its folder and database name is skipped alone:
        /// the device's other kinds still get their collectors.
        /// </summary>
        [Fact]
        public void KindWithoutFolderSettingsIsSkippedAndTheOtherKindsAreStillBuilt()
        {
            using (var container = BuildContainer())
            {
                var device = Vc8000Device(new Dictionary<string, object>
                {
                    { "DeviceIPAddress", "127.0.0.1" }, { "XCFileType", "XC" }, { "XCFileActive", true },
                    { "HDFileType", "CMS" }, { "HDFileActive", true }, { "HDFileFolder", folder }, { "HDFileDatabaseName", "Rack1" }
                });

                var collector = Assert.Single(container.ResolveNamed<IServiceCollectorCreator>("File").Create(device, new TestRack(), null, null, null, null));
                Assert.Equal("HD", collector.Type);
                collector.Dispose();
            }
        }

        /// <summary>
        /// A collector removed from its rack (Stop, then Dispose, as the service's stop does) writes
        /// the snapshots it took since its last write, long before its five-minute interval.
        /// </summary>
        [Fact]
        public void StoppedCollectorWritesWhatItCollectedBeforeItIsDisposed()
        {
            using (var container = BuildContainer())
            {
                var sam = new Module { Id = Guid.NewGuid(), TypeId = ConfigurationRetrieve.SAM_TYPE_ID, SlotNumber = 1 };
                var channel = new Channel { Id = Guid.NewGuid(), ModuleId = sam.Id, Name = "Channel 1", IsActive = true, AssetPath = "Rack1/Channel 1" };
                var measurement = new Measurement { Id = Guid.NewGuid(), ChannelId = channel.Id, Name = "Direct", TypeId = Guid.Parse(Measurement.DirectVelocityTypeGUID), IsActive = true };
                var rack = new TestRack(sam, new SystemRecord { Id = Guid.NewGuid(), ModuleId = sam.Id, RackName = "Rack1" }, channel, measurement);
                var collector = Assert.Single(container.ResolveNamed<IServiceCollectorCreator>("File").Create(Device("XC"), rack, null, null, null, null));
                AssertConfigured(collector);
                var time = DateTime.UtcNow;
                rack.AddShot(time, new FastTrendData(measurement.Id, new List<NormevexValue> { new NormevexValue(time, 4.5, (uint)DataStatus.Valid) }));

                collector.Stop();
                collector.Dispose();
                Assert.NotEmpty(Directory.GetFiles(Path.Combine(folder, "Rack1", "FTC"), "*", SearchOption.AllDirectories));
            }
        }

        /// <summary>
        /// A batch of snapshots that the one-way-link collector fails to write is kept, and written
        /// once the collector is started and configured again.
        /// </summary>
        [Fact]
        public void DiodeBatchWhoseWriteFailedIsWrittenOnTheNextPass()
        {
            using (var container = BuildContainer())
            {
                var sam = new Module { Id = Guid.NewGuid(), TypeId = ConfigurationRetrieve.SAM_TYPE_ID, SlotNumber = 1 };
                var channel = new Channel { Id = Guid.NewGuid(), ModuleId = sam.Id, Name = "Channel 1", IsActive = true, AssetPath = "Rack1/Channel 1" };
                var rack = new TestRack(sam, new SystemRecord { Id = Guid.NewGuid(), ModuleId = sam.Id, RackName = "Rack1" }, channel);
                var root = Path.Combine(folder, "Diode");
                var device = Vc8000Device(new Dictionary<string, object>
                {
                    { "DeviceIPAddress", "127.0.0.1" }, { "DDFileType", "DD" }, { "DDFileActive", true }, { "DDCollectionEnabled", true }, { "DDWriteFileFolder", root }
                });
                var collector = Assert.Single(container.ResolveNamed<IServiceCollectorCreator>("File").Create(device, rack, null, null, null, null));
                AssertConfigured(collector);
                var snapshots = new DataDiodeBufferedDataWriter(root, "127.0.0.1").SnapshotsPath;

                // Without the writer's temp folder beside the link folder, writing the batch fails.
                Directory.Delete(Path.Combine(folder, DataDiodeBufferedDataWriter.TempDirectoryName), true);
                var time = DateTime.UtcNow;
                rack.AddShot(time, new FastTrendData(channel.Id, new List<NormevexValue> { new NormevexValue(time, 4.5, (uint)DataStatus.Valid) }));
                Assert.True(SpinWait.SpinUntil(() => ((IComponentStatus)collector).GetStatus().State == RackConfigurationState.InError, TimeSpan.FromSeconds(30)));
                Assert.Empty(Directory.GetFiles(snapshots));

                // A start (as a new configuration makes) configures it again, which makes the temp folder anew.
                collector.Start();
                Assert.True(SpinWait.SpinUntil(() => Directory.GetFiles(snapshots).Length > 0, TimeSpan.FromSeconds(30)));
                collector.Dispose();
            }
        }

        /// <summary>
        /// The location tree the collector writes beside its configuration leaves the rack's
        /// records as configured: a recip cylinder keeps its clearance.
        /// </summary>
        [Fact]
        public void LocationTreeKeepsTheConfiguredCylinderClearance()
        {
            var cylinder = new RecipCylinder { Id = Guid.NewGuid(), Name = "Cylinder 1", Clearance = 12.5f };
            var time = DateTime.UtcNow;
            Assert.NotEmpty(CoreConfigurationHelper.CreateLocations(new List<Record> { cylinder }, time.AddHours(-1), time, true));
            Assert.Equal(12.5f, cylinder.Clearance);
        }

        private IContainer BuildContainer()
        {
            Directory.CreateDirectory(folder);
            var builder = new ContainerBuilder();
            builder.RegisterModule(new RackCollectionModule(folder, "Collector", true));
            builder.RegisterModule(new RemoteDataServerModule("NVX-TEST"));
            builder.RegisterModule(new CollectorFileModule(true) { UseSelfContainedSecurityPrincipalManager = true });
            return builder.Build();
        }

        private static void AssertConfigured(ICollector collector)
        {
            var status = (IComponentStatus)collector;
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (status.GetStatus().State != RackConfigurationState.Configured && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(RackConfigurationState.Configured, status.GetStatus().State);
        }

        private AdapterDeviceRecordView Device(string drive)
        {
            var settings = new Dictionary<string, object>
            {
                { "DeviceIPAddress", "127.0.0.1" },
                { drive + "FileType", drive == "HD" ? "CMS" : drive },
                { drive + "FileActive", true },
                { drive + "CollectionEnabled", true },
                { drive + "FileFolder", folder },
                { drive + "FileDatabaseName", "Rack1" },
                { "AdaptiveCompressionEnabled", false }
            };
            return Vc8000Device(settings);
        }

        /// <summary>
        /// A Vc8000 device record whose attributes hold the settings given.
        /// </summary>
        internal static AdapterDeviceRecordView Vc8000Device(IDictionary<string, object> settings)
        {
            var device = new AdapterDeviceRecordView
            {
                Id = Guid.NewGuid(),
                Device = new AdapterDevice { DeviceTypeEnum = DeviceType.Vc8000 },
                DeviceAttributes = settings.Keys.Select(key => new AssetAttribute { Key = key }).ToList()
            };
            foreach (var setting in settings)
            {
                device[setting.Key] = setting.Value;
            }
            return device;
        }
    }
}
