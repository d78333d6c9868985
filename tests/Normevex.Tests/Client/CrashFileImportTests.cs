using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Moq;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Files;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.Client
{
    /// <summary>
    /// Crash-file import: the file open service that the crash data module registers reads a
    /// record file (.met) and loads its locations into the data store, stamped with the file as
    /// their source. A missing file, a file of another kind and a record file without its header
    /// are not opened.
    /// </summary>
    public class CrashFileImportTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nvx-crash-" + Guid.NewGuid().ToString("N"));
        private readonly Mock<IStore> dataStore = new Mock<IStore>();

        public CrashFileImportTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private FileOpenService NewService()
        {
            return new FileOpenService(dataStore.Object, new Mock<IStore>().Object, new Mock<IStore>().Object, new Mock<IBufferedDataRetrieval>().Object, null, null);
        }

        private static bool Open(FileOpenService service, string file)
        {
            return service.Open(new Database { DatabaseName = file, ServerName = "Data File" });
        }

        [Fact]
        public void ARecordFileLoadsItsLocationsFromTheFile()
        {
            var root = new Location { Id = Guid.NewGuid(), AssetId = new Guid<IAsset>(Guid.NewGuid()), Name = "Rack 1", AssetType = NormevexAFElementType.File };
            var pump = new Location { Id = Guid.NewGuid(), AssetId = new Guid<IAsset>(Guid.NewGuid()), ParentId = root.AssetId, Name = "Pump" };
            var file = Path.Combine(folder, "rack1.met");
            using (var output = File.Create(file))
            {
                new MetFile(MetFileType.Default).ToStream(output, new List<Record> { root, pump }.ToStream());
            }
            IList<Location> sent = null;
            dataStore.Setup(s => s.Send(It.IsAny<Stream>())).Callback<Stream>(s => sent = s.ToObjects<Record>().OfType<Location>().ToList());

            Assert.True(Open(NewService(), file));

            Assert.Equal(new[] { "Pump", "Rack 1" }, sent.Select(loc => loc.Name).OrderBy(n => n));
            Assert.All(sent, loc => Assert.Equal(file, loc.Database));
            Assert.All(sent, loc => Assert.Equal(DatabaseType.File, loc.DBType));
        }

        [Fact]
        public void MissingOtherOrHeaderlessFilesAreNotOpened()
        {
            var other = Path.Combine(folder, "notes.txt");
            File.WriteAllText(other, "rack one");
            var headerless = Path.Combine(folder, "rack2.met");
            File.WriteAllBytes(headerless, new byte[] { 1, 2, 3 });
            var service = NewService();

            Assert.False(Open(service, Path.Combine(folder, "gone.met")));
            Assert.False(Open(service, other));
            Assert.False(Open(service, headerless));
            dataStore.Verify(s => s.Send(It.IsAny<Stream>()), Times.Never);
        }
    }
}
