using System;
using System.IO;
using System.Linq;
using Moq;
using Normevex.Core.Client;
using Normevex.Core.DataTranslator;
using Normevex.Core.Interfaces;
using Normevex.Core.Service;
using Normevex.Core.Service.Adapter;
using Normevex.Core.Service.Adapter.File;
using Setpoint.Core;
using Xunit;

namespace Normevex.Tests.Core
{
    /// <summary>
    /// Remote file transfer: the remote data server creator opens the data and file-transfer
    /// hosts for a rack at their configured endpoints; a remote file connector reaches the file
    /// host there, lists and counts the rack's database files under a folder (or the whole rack, or
    /// every rack for no folder) and fetches a
    /// file's content, whatever the case of the names asked for, by the names the files have in the
    /// folder as the service writes it; it counts as connected only to the address it dialled, and
    /// dialling where no host listens fails.
    /// </summary>
    public class RemoteFileTransferTests
    {
        private static void ServeRackFiles()
        {
            StringTable.Table = new StringTable("Setpoint.Core.Strings", typeof(Strings));
            var database = (string)AppDomain.CurrentDomain.GetData("database");
            var files = new CategorizeDatabase("remote test");
            files.Initialize(database, "rack1");
            var categorization = new RemoteAggregateDatabaseFileCategorization();
            categorization.AddOrUpdateItem(Guid.NewGuid(), files);
            // The aggregate parts as the remote data server module wires them (an adapter: no computer name).
            var reader = new RemoteAggregateReader(string.Empty);
            var creator = new RemoteDataServerCreator(reader, new RemoteAggregateWriter(), new RemoteAggregateRackEvents(), new RemoteAggregateBufferEvents(),
                new RemoteAggregateDataTime(), categorization, string.Empty);
            creator.Create(reader, "Rack1", database);
            var connector = new RemoteFileConnector();
            try
            {
                var connected = connector.Connect(WcfDomain.FileTransferAddress, null, null, null, true);
                var listed = connector.FileTransferProxy.GetFileList("rack1\\ev").ToList();
                var rackCount = connector.FileTransferProxy.GetBulkFileListCount("Rack1");
                var everyRack = connector.FileTransferProxy.GetBulkFileListCount(string.Empty) + "/" + connector.FileTransferProxy.GetFileList(string.Empty).Count();
                var content = new StreamReader(connector.FileTransferProxy.GetFile("rack1\\notes.txt").FileContent).ReadToEnd();
                var same = connector.IsConnected(WcfDomain.FileTransferAddress.ToUpperInvariant());
                var other = connector.IsConnected(WcfDomain.FileTransferAddress + "Adapter");
                var nobody = new RemoteFileConnector();
                var reached = nobody.Connect($"net.tcp://127.0.0.1:{WcfDomain.FreePort()}/SetpointFileDataSource", null, null, null, true);
                AppDomain.CurrentDomain.SetData("result", new[] { connected.ToString(), string.Join(",", listed), rackCount.ToString(), everyRack, content, same.ToString(), other.ToString(),
                    reached.ToString(), nobody.ConnectionUserError.Split('\n')[0] });
            }
            finally
            {
                // Under Mono a duplex session channel's Close waits out the full timeout.
                ((System.ServiceModel.ICommunicationObject)connector.ConnectionInterface.Get()).Abort();
                connector.Disconnect();
                creator.Destroy("rack1");
            }
        }

        [Fact]
        public void AConnectorListsAndFetchesTheRackFilesTheCreatedHostServes()
        {
            var database = Path.Combine(Path.GetTempPath(), "nvx-remote-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(database, "EV"));
            File.WriteAllText(Path.Combine(database, "EV", "00001.evt"), "event");
            File.WriteAllText(Path.Combine(database, "EV", "00002.evt"), "event");
            File.WriteAllText(Path.Combine(database, "Notes.txt"), "rack one");
            try
            {
                var result = (string[])WcfDomain.Run(ServeRackFiles, ("database", database));

                Assert.Equal(new[] { "True", "rack1/EV/00001.evt,rack1/EV/00002.evt", "3", "3/3", "rack one", "True", "False", "False", "ConnectionFailed" },
                    result.Select(r => r.TrimEnd('\r')));
            }
            finally
            {
                Directory.Delete(database, true);
            }
        }

        [Fact]
        public void TheRemoteFilesGiveAStoragePathWithNoDriveBelowItsRoot()
        {
            var reader = new RemoteAggregateReader("NVX-CMS");
            reader.AddOrUpdateItem(Guid.NewGuid(), "/usr/share/Setpoint/Software");
            var server = new RemoteDataServer(reader, reader, new RemoteAggregateWriter(), new RemoteAggregateRackEvents(), new RemoteAggregateBufferEvents(), new RemoteAggregateDataTime(), "NVX-CMS", "127.0.0.1", () => null);

            var files = server.GetRemoteFiles();

            Assert.Equal(new[] { string.Empty, "usr/share/Setpoint/Software" }, new[] { files.DriveLetter, files.StoragePath });
        }

        [Fact]
        public void AFileIsYieldedOnceWhenTheServerIsGoneBeforeTheNextPage()
        {
            var server = new Mock<IRemoteFileTransfer>();
            server.Setup(s => s.GetNextFile(It.IsAny<RemoteFileRequest>()))
                .Returns(() => new RemoteFileResponse { RelativeFilePath = "rack1\\ev\\1.cmdc", Content = new MemoryStream(new byte[] { 1, 2 }) });
            var factory = new Mock<IFactory<IRemoteFileTransfer>>();
            factory.SetupSequence(f => f.Get()).Returns(server.Object).Returns((IRemoteFileTransfer)null);

            var start = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
            var files = new RemoteFileTransferProxy(factory.Object, 1).GetFiles(CrashFileTypes.Event, Guid.NewGuid(), start, start.AddHours(1)).Take(3).ToList();

            Assert.Equal(new[] { "rack1\\ev\\1.cmdc" }, files.Select(f => f.RelativeFileName));
        }
    }
}
