using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Moq;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Repository;
using Normevex.Core.Service;
using Normevex.Core.Service.Adapter.File;
using Normevex.Core.Wcf;
using Normevex.CoreDisplay.Services;
using Setpoint.Core.Repository;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.CoreDisplay
{
    /// <summary>
    /// File collection ranges: once a rack file is opened, the range service reads the intervals of
    /// the archive files in the database folder and keeps, per rack of the rack provider, the
    /// collected ranges with gaps shorter than the tolerance closed; a single file's range is the
    /// time of its bookmark, and on a remote connection the intervals come from the remote data proxy.
    /// </summary>
    public class FileCollectionRangeTests : IDisposable
    {
        private static readonly DateTime Start = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        private static readonly MediaFileTimeIdAdapter FileNameTime = new MediaFileTimeIdAdapter { MinutesPerInterval = 1 };
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nvx-range-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// A store of the given kind and record types on an in-memory repository service.
        /// </summary>
        internal static IStore NewStore(string folder, Stores kind, params Record[] types)
        {
            var events = new RepositoryServiceEvents();
            var store = new Store(new SimpleFactory<IRepositoryService>(new MemoryRepositoryService(() => events), events), events, kind, folder, types.ToList());
            store.Start();
            return store;
        }

        /// <summary>
        /// The rack provider, as the crash data module builds it, whose file opener loads the
        /// locations given.
        /// </summary>
        internal static RackProvider NewRackProvider(string folder, params Location[] locations)
        {
            var store = NewStore(folder, Stores.File, new Location());
            var opener = new Mock<IProviderCommit>();
            opener.Setup(o => o.Open(It.IsAny<Database>())).Returns(true).Callback(() => store.AddMany(locations));
            return new RackProvider(store, null, null, new List<IProviderCommit> { opener.Object });
        }

        internal static Database RackFile(string file)
        {
            return new Database { ServerName = "Data File", DatabaseName = file, Type = DatabaseType.File };
        }

        internal static Location Place(NormevexAFElementType type, string name, Location parent = null)
        {
            var id = Guid.NewGuid();
            return new Location { Id = id, AssetId = new Guid<IAsset>(id), ParentId = parent?.AssetId ?? default, Name = name, AssetType = type };
        }

        /// <summary>
        /// An archive file of fast trend data in the database folder, named for the minutes it covers.
        /// </summary>
        private void WriteArchive(DateTime first, DateTime last)
        {
            var name = MediaBase.GetFileName(new List<IFileTimeId> { FileNameTime.GetFileTime(first), FileNameTime.GetFileTime(last) },
                string.Empty, MediaBase.FastTrendFolder + "_a", MediaBase.CrashFolderDataExtension);
            var file = Path.Combine(folder, "site", name);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var trend = new FastTrendData(Guid.NewGuid(), new List<NormevexValue> { new NormevexValue(first, 1.0, (uint)DataStatus.Valid) });
            using (var records = new List<Record> { trend }.ToStream())
            using (new ArchiveWriter(file, FileInterpretationType.Indexed, records))
            {
            }
        }

        [Fact]
        public void RackRangesComeFromTheArchiveFilesWithShortGapsClosed()
        {
            WriteArchive(Start, Start.AddMinutes(2));
            WriteArchive(Start.AddMinutes(5), Start.AddMinutes(6));
            WriteArchive(Start.AddHours(1), Start.AddHours(1));
            var database = Path.Combine(folder, "site." + MediaBase.CrashFolderExtension);
            var reader = new CMSHistoricalDatabase(FileNameTime, FileNameTime, new ArchiveReaderCreator(), "DB Reader");
            reader.Initialize(database, "rack1");
            var root = Place(NormevexAFElementType.Database, "site");
            var rack = Place(NormevexAFElementType.Rack, "rack1", root);

            var provider = NewRackProvider(folder, root, rack);
            var service = new FileCollectionRangeService(provider, provider, null, new[] { reader }) { RackCollectionGapToleranceInMinutes = 5 };
            var loaded = new ManualResetEventSlim();
            service.InitializedEvent += id => loaded.Set();
            service.Start();
            Assert.True(provider.Connect(RackFile(database)));
            Assert.True(loaded.Wait(TimeSpan.FromSeconds(20)));

            var ranges = service.GetCollectionRanges(rack.AssetId, rack.AssetId, new Range<DateTime>(Start.AddHours(-1), Start.AddHours(2)));
            Assert.Equal(new[] { Start, Start.AddHours(1) }, ranges.Select(r => r.Start));
            Assert.Equal(new[] { Start.AddMinutes(7), Start.AddHours(1).AddMinutes(1) }, ranges.Select(r => r.End));
            Assert.Empty(service.GetCollectionRanges(rack.AssetId, rack.AssetId, new Range<DateTime>(Start.AddMinutes(20), Start.AddMinutes(30))));
        }

        [Fact]
        public void ASingleFilesRangeIsTheTimeOfItsBookmark()
        {
            Directory.CreateDirectory(folder);
            var root = Place(NormevexAFElementType.Database, "site");
            var rack = Place(NormevexAFElementType.Rack, "rack1", root);
            var bookmark = Place(NormevexAFElementType.BookmarkCollection, "view", root);
            bookmark.IsBookmarkLocation = true;
            bookmark.Arguments = $"view#Time.StartRange={Start.Ticks}#Time.EndRange={Start.AddHours(2).Ticks}";
            var file = new Mock<IBufferedDataRetrieval>();
            file.Setup(f => f.IsActive()).Returns(true);
            file.Setup(f => f.DatabaseName).Returns(Path.Combine(folder, "site." + MediaBase.CrashFileExtension));
            var provider = NewRackProvider(folder, root, rack, bookmark);
            var service = new FileCollectionRangeService(provider, provider, null, new[] { file.Object });
            var loaded = new ManualResetEventSlim();
            service.InitializedEvent += id => loaded.Set();
            service.Start();
            Assert.True(provider.Connect(RackFile(file.Object.DatabaseName)));
            Assert.True(loaded.Wait(TimeSpan.FromSeconds(20)));

            Assert.Equal(Range<DateTime>.Create(Start, Start.AddHours(2)), service.GetDataRange(rack.AssetId));
        }

        [Fact]
        public void RemoteRackRangesComeFromTheDataProxyAndTheirLastEndFollowsIt()
        {
            var intervals = new List<Range<DateTime>> { Range<DateTime>.Create(Start, Start.AddMinutes(3)), Range<DateTime>.Create(Start.AddMinutes(5), Start.AddMinutes(7)) };
            var service = StartRemoteRackService(intervals, out var rack);
            Assert.Equal(Range<DateTime>.Create(Start, Start.AddMinutes(7)), service.GetDataRange(rack.AssetId));

            intervals.Add(Range<DateTime>.Create(Start.AddMinutes(8), Start.AddMinutes(20)));
            service.CheckValidRange(rack.AssetId);

            Assert.Equal(Range<DateTime>.Create(Start, Start.AddMinutes(20)), service.GetDataRange(rack.AssetId));
        }

        [Fact]
        public void AnIntervalInsideAnEarlierOneKeepsTheEarlierEnd()
        {
            var service = StartRemoteRackService(new List<Range<DateTime>> { Range<DateTime>.Create(Start, Start.AddMinutes(30)), Range<DateTime>.Create(Start.AddMinutes(5), Start.AddMinutes(7)) }, out var rack);

            Assert.Equal(Range<DateTime>.Create(Start, Start.AddMinutes(30)), service.GetDataRange(rack.AssetId));
        }

        /// <summary>
        /// Starts a remote collection range service over one rack whose data proxy reports the
        /// intervals of the list as it stands at each call, and waits until the rack is loaded.
        /// </summary>
        private Normevex.Client.CMS.Services.RemoteCollectionRangeService StartRemoteRackService(List<Range<DateTime>> intervals, out Location rack)
        {
            Directory.CreateDirectory(folder);
            var root = Place(NormevexAFElementType.Database, "site");
            rack = Place(NormevexAFElementType.Rack, "rack1", root);
            var proxy = new Mock<IBufferedDataRetrieval>();
            proxy.Setup(p => p.DatabaseName).Returns("rack1");
            proxy.Setup(p => p.GetFileIntervals(It.Ref<Guid<IAsset>>.IsAny)).Returns(() => intervals);
            var connector = new Mock<IRemoteConnector>();
            connector.Setup(c => c.DataProxy).Returns(proxy.Object);
            var provider = NewRackProvider(folder, root, rack);
            var service = new Normevex.Client.CMS.Services.RemoteCollectionRangeService(provider, provider, null, connector.Object);
            var loaded = new ManualResetEventSlim();
            service.InitializedEvent += id => loaded.Set();
            service.Start();
            Assert.True(provider.Connect(RackFile(Path.Combine(folder, "rack1"))));
            Assert.True(loaded.Wait(TimeSpan.FromSeconds(20)));
            return service;
        }
    }
}
