using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autofac;
using Moq;
using Normevex.Client.CMS.Modules;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Repository;
using Normevex.Core.Modules;
using Normevex.Core.Service;
using Normevex.CoreDisplay.Files;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.ViewModels.Audit;
using Xunit;
using static Normevex.Tests.CoreDisplay.DataExportTests;
using static Normevex.Tests.CoreDisplay.FileCollectionRangeTests;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.Client
{
    /// <summary>
    /// Audit export and viewer: the file audit exporter of the common data module writes the audit
    /// store into the CMS file, with an information log of the audited period; opening the file
    /// loads that audit into the audit store, whose tag and summary view models list it (built as
    /// the audit module builds them; its waveform and transient items bind WPF commands and do not
    /// load under Mono). The module's readers are mocks where no file is open.
    /// </summary>
    public class AuditExportTests : IDisposable
    {
        private static readonly DateTime Start = new DateTime(2024, 5, 1, 8, 0, 0, DateTimeKind.Utc);
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nvx-audit-" + Guid.NewGuid().ToString("N"));
        private readonly IContainer container;

        public AuditExportTests()
        {
            // The user's settings folder goes into the file beside the audit.
            RepositoryService.ApplicationDataPath = Path.Combine(folder, "user");
            File.WriteAllText(Path.Combine(RepositoryService.ApplicationDataPath, "settings.met"), "settings");
            var builder = new ContainerBuilder();
            builder.RegisterModule(new MediaDataModule(false, "Export"));
            builder.RegisterModule(new MediaDataModule(false, "CMSReader"));
            builder.RegisterModule(new CommonDataModule("Export"));
            builder.RegisterInstance(new Mock<IProvider>().Object).Named<IProvider>("Rack");
            builder.RegisterInstance(new Mock<IBufferedDataRetrieval>().Object).Named<IBufferedDataRetrieval>("Folder Reader").Named<IBufferedDataRetrieval>("RemoteClient");
            builder.RegisterInstance(NewStore(folder, Stores.SourceSetpointStore, new AuditDataItem(), new AuditDataSummaryItem())).Keyed<IStore>(Stores.SourceSetpointStore);
            container = builder.Build();
        }

        public void Dispose()
        {
            container.Dispose();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Runs the file audit export into a new CMS file and returns the file.
        /// </summary>
        private string Export(IList<Location> roots, params ITimeService[] times)
        {
            var file = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".cms");
            var writer = container.ResolveNamed<IBufferedDataWriter>("Export");
            writer.Initialize(file);
            Assert.True(container.ResolveNamed<IDataExporter>("FileAudit").Export(roots, ExportType.Audit, new List<DateTime>(), times, null, new CancellationTokenSource()));
            writer.CloseWriter();
            return file;
        }

        /// <summary>
        /// The records a view model lists once its query, which runs off the calling thread, has
        /// listed the count expected (or after five seconds).
        /// </summary>
        private static IEnumerable<T> Listed<T>(Normevex.Core.Client.ViewModel list, int count)
        {
            // The store's thread may reload the list (a new database clears it and queries again)
            // while this thread reads it, so the items are copied, and a read that meets a change
            // is tried again.
            List<T> items = null;
            SpinWait.SpinUntil(() => { try { items = list.Items.OfType<T>().ToList(); } catch (InvalidOperationException) { } return items != null && items.Count >= count; }, TimeSpan.FromSeconds(5));
            return items;
        }

        [Fact]
        public void ExportedAuditIsListedOnceTheFileIsOpened()
        {
            var audit = container.ResolveKeyed<IStore>(Stores.SourceSetpointStore);
            audit.AddMany(new Record[]
            {
                new AuditDataItem { Id = Guid.NewGuid(), TagName = "Pump.Brg 1 X", EventCount = 120 },
                new AuditDataItem { Id = Guid.NewGuid(), TagName = "Pump.Speed", EventCount = 30 },
                new AuditDataSummaryItem { Id = Guid.NewGuid(), AuditStartTime = Start, AuditEndTime = Start.AddDays(1), TimezoneInformation = "UTC" },
            });

            var file = Export(new List<Location> { new Location { AssetId = Guid<IAsset>.NewGuid(), Name = "Plant" } }, Time(TimeSources.Absolute, Start, Start.AddDays(1)));

            var reader = container.ResolveNamed<IBufferedDataRetrieval>("CMSReader");
            reader.Initialize(file, string.Empty);
            Assert.Contains(reader.GetInformationItems(), i => i.Replace('\\', '/') == "Services/User CMS (Preference) Folder/settings.met");
            using (var log = new StreamReader(reader.GetInformation(reader.GetInformationItems().Single(i => i.EndsWith("Information.log")))))
            {
                var lines = log.ReadToEnd();
                Assert.Contains("Timezone of export: UTC", lines);
                Assert.Contains("Export start time: " + Start, lines);
            }

            // The file is opened as the crash data module builds its file opener.
            var opened = NewStore(folder, Stores.Audit, new AuditDataItem(), new AuditDataSummaryItem());
            var open = new FileOpenService(new Mock<IStore>().Object, opened, new Mock<IStore>().Object, reader,
                container.ResolveNamed<IBufferService>("CMSReader"), container.ResolveNamed<IBufferedDataWriter>("CMSReader"));
            Assert.True(open.Open(new Database { DatabaseName = file, ServerName = "Data File" }));
            // The audit is loaded in the background once the file has opened.
            for (var i = 0; i < 50 && opened.All(new AuditDataItem()).Count() < 2; i++)
            {
                Thread.Sleep(100);
            }
            var tags = new AuditDataViewModelTagItem(opened, "AuditDataTag", r => true) { Active = true };
            var summary = new AuditViewModelSummaryItem(opened, "AuditSummary") { Active = true };
            Assert.Equal(new[] { ("Pump.Brg 1 X", 120.0), ("Pump.Speed", 30.0) },
                Listed<AuditDataItem>(tags, 2).Select(t => (t.TagName, t.EventCount)).OrderBy(t => t.TagName));
            Assert.Equal(Start.AddDays(1), Assert.Single(Listed<AuditDataSummaryItem>(summary, 1)).AuditEndTime);
        }

        [Fact]
        public void WithoutRootsNothingIsWrittenAndWithoutAnAbsolutePeriodOnlyTheAudit()
        {
            var reader = container.ResolveNamed<IBufferedDataRetrieval>("CMSReader");

            reader.Initialize(Export(new List<Location>(), Time(TimeSources.Absolute, Start, Start.AddDays(1))), string.Empty);
            Assert.Equal(new[] { "ExportMetadata" }, reader.GetInformationItems());

            reader.Initialize(Export(new List<Location> { new Location { AssetId = Guid<IAsset>.NewGuid() } }, new TimeAndModeService(TimeSources.ReferenceData, null, null, null, null, null, "Reference Data Time")), string.Empty);
            Assert.Equal(new[] { "Audit.maud", "ExportMetadata" }, reader.GetInformationItems().OrderBy(i => i));
        }
    }
}
