using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autofac;
using Normevex.Core.Domain;
using Normevex.Core.Interfaces;
using Normevex.Core.Modules;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.Core
{
    /// <summary>
    /// CMS media files: the media source that the media data module registers writes a
    /// configuration and information items into a file, and a reader of another media type opens
    /// the closed file and reads them back.
    /// </summary>
    public class MediaSourceTests : IDisposable
    {
        private readonly string file = Path.Combine(Path.GetTempPath(), "nvx-media-" + Guid.NewGuid().ToString("N") + ".cms");

        public void Dispose()
        {
            File.Delete(file);
        }

        [Fact]
        public void WrittenFileIsReadBackByAnotherMediaSource()
        {
            var channel = new Channel { Id = Guid.NewGuid(), Name = "Brg 1 X" };
            var written = new List<string>();
            using (var export = Container("Export"))
            {
                var writer = export.ResolveNamed<IBufferedDataWriter>("Export");
                export.ResolveNamed<IBufferedDataWriterEvents>("Export").WrittenEvent += (database, name) => written.Add(database);
                writer.Initialize(file);
                writer.WriteConfiguration(new List<Record> { channel }, DateTime.UtcNow, true);
                writer.WriteInformation(new MemoryStream(Encoding.UTF8.GetBytes("checked")), "notes.txt");
                writer.CloseWriter();
            }
            Assert.Contains(Path.GetFileNameWithoutExtension(file), written);

            using (var reader = Container("CMSReader"))
            {
                var source = reader.ResolveNamed<IBufferedDataRetrieval>("CMSReader");
                source.Initialize(file, "Rack1");
                Assert.Equal("Brg 1 X", Assert.Single(source.GetConfiguration().OfType<Channel>()).Name);
                Assert.Contains("notes.txt", source.GetInformationItems());
                Assert.Equal("checked", Encoding.UTF8.GetString(source.GetInformation("notes.txt").ToArray()));
                source.CloseReader();
            }
        }

        private static IContainer Container(string mediaType)
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule(new MediaDataModule(false, mediaType));
            return builder.Build();
        }
    }
}
