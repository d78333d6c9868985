using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autofac;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Modules;
using Normevex.Core.Service;
using Normevex.CoreDisplay.DataExporters;
using Normevex.CoreDisplay.Services;
using Xunit;
using static Normevex.Tests.CoreDisplay.FileCollectionRangeTests;

namespace Normevex.Tests.CoreDisplay
{
    /// <summary>
    /// Configuration export: the config exporter, with the config extractor and the buffer service
    /// and writer of the media data module, writes the configuration under the chosen generator and
    /// a test run over the data time window into the export file, and beside it the notice file for
    /// older readers. (The exporter module also passes it the bookmark view model, a WPF command
    /// binder that does not load under Mono; it is read only for an enterprise root.)
    /// </summary>
    public class ConfigExportTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nvx-config-" + Guid.NewGuid().ToString("N"));

        public ConfigExportTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void GeneratorConfigurationAndDataWindowAreWrittenToTheFile()
        {
            var root = Place(NormevexAFElementType.Database, "Plant.cms");
            var generator = Place(NormevexAFElementType.Pregen, "Generator 1", root);
            var point = Place(NormevexAFElementType.OverallMeasurement, "Brg 1 X", generator);
            var other = Place(NormevexAFElementType.Machine, "Fan", root);
            var provider = NewRackProvider(folder, root, generator, point, other);
            provider.Connect(RackFile("Plant.cms"));
            var start = new DateTime(2024, 5, 1, 8, 0, 0, DateTimeKind.Local);
            var data = new TimeAndModeService(TimeSources.Data, null, null, null, null, null, "Plot Time");
            data.SetTimeAndMode(start, Range<DateTime>.Create(start, start.AddHours(2)), TimeSeriesMode.Historical);
            var file = Path.Combine(folder, "export.cms");

            var builder = new ContainerBuilder();
            builder.RegisterModule(new MediaDataModule(false, "Export"));
            using (var media = builder.Build())
            {
                var writer = media.ResolveNamed<IBufferedDataWriter>("Export");
                var exporter = new ConfigExporter(new ConfigExtractor(provider), NewStore(folder, Stores.Setpoint, new Location(), new TestRun(), new AssetAttribute()),
                    media.ResolveNamed<IBufferService>("Export"), writer, new List<ITimeService> { data }, null);
                writer.Initialize(file);
                Assert.True(exporter.Export(new List<Location> { generator }, (p, s) => { }, new CancellationTokenSource()));
                writer.CloseWriter();
            }

            var reader = new ContainerBuilder();
            reader.RegisterModule(new MediaDataModule(false, "CMSReader"));
            using (var media = reader.Build())
            {
                var source = media.ResolveNamed<IBufferedDataRetrieval>("CMSReader");
                source.Initialize(file, "Rack1");
                var config = source.GetConfiguration();
                Assert.Equal(new[] { "Brg 1 X", "Generator 1", "Plant.cms" }, config.OfType<Location>().Select(l => l.Name).OrderBy(n => n));
                var run = Assert.Single(config.OfType<TestRun>());
                Assert.Equal(generator.AssetId, run.TestRunAssetId);
                Assert.Equal(start.ToUniversalTime(), run.StartTime);
                Assert.Equal(start.AddHours(2).ToUniversalTime(), run.EndTime);
                Assert.Contains(source.GetInformationItems(), name => name.Contains("NeedToUpdateCmsVersion"));
                source.CloseReader();
            }
        }
    }
}
