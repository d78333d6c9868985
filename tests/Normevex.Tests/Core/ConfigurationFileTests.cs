using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.Core
{
    /// <summary>
    /// Configuration saved to a database folder: rack records, module information and CMS asset
    /// attributes go to their own files and are read back from them; a CMS save merges attributes
    /// into the stored ones and leaves the rack configuration alone.
    /// </summary>
    public class ConfigurationFileTests : IDisposable
    {
        private static readonly DateTime Saved = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nvx-config-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        private static AssetAttribute Attribute(Guid parent, string key, string name)
        {
            return new AssetAttribute { Id = Guid.NewGuid(), ParentId = (Guid<IAsset>)parent, Key = key, Name = name };
        }

        [Fact]
        public void ConfigurationIsWrittenToItsFilesAndCmsAttributesAreMergedOnLaterSaves()
        {
            var writer = new CMSHistoricalDatabaseWriter(new MediaFileTimeIdAdapter { MinutesPerInterval = 1 }, false, "test");
            writer.Initialize(Path.Combine(folder, "site.db"));
            var machine = Guid.NewGuid();
            var transducer = new Transducer { Id = Guid.NewGuid(), Name = "Probe 8mm", ScaleFactor = 200f };
            var channel = new Channel { Id = Guid.NewGuid(), Name = "Brg 1 X" };
            var module = new ModuleInformation { Id = Guid.NewGuid(), SerialNumber = "SN-1001" };

            var rackFile = writer.WriteConfiguration(new List<Record> { transducer, channel, module, Attribute(machine, "Speed", "old speed"), Attribute(machine, "Flow", "flow") }, Saved, false);
            writer.WriteConfiguration(new List<Record> { Attribute(machine, "Speed", "new speed"), Attribute(machine, "Load", "load") }, Saved.AddHours(1), true);

            var configFolder = Path.GetDirectoryName(rackFile);
            var rack = CMSDatabaseReaderWriter.GetConfigRecords(configFolder, MediaBase.RackConfigFileIndicator);
            Assert.Equal(new[] { transducer.Id, channel.Id }, rack.Select(r => r.Id));
            Assert.Equal(200f, rack.OfType<Transducer>().Single().ScaleFactor);
            Assert.Equal("Brg 1 X", rack.OfType<Channel>().Single().Name);
            Assert.Equal("SN-1001", CMSDatabaseReaderWriter.GetConfigRecords(configFolder, MediaBase.ModuleInfoFileIndicator).Cast<ModuleInformation>().Single().SerialNumber);

            var cms = CMSDatabaseReaderWriter.GetConfigRecords(Path.Combine(configFolder, MediaBase.CMSConfigFolderIndicator), MediaBase.CMSConfigFileIndicator);
            Assert.Equal(new[] { "new speed", "load", "flow" }, cms.Cast<AssetAttribute>().Select(a => a.Name));
        }

        [Fact]
        public void AnAttributeHoldingAnEnumOfAnotherAssemblyReadsAsItsNumber()
        {
            var day = Attribute(Guid.NewGuid(), "Day", "day");
            day.SetValue(DayOfWeek.Monday);

            Assert.Equal("1", day.ToString());
        }
    }
}
