using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using System.Xml.Linq;
using Autofac;
using Normevex.Core.Client;
using Normevex.Core.Collection;
using Normevex.Core.Domain;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Modules;
using Normevex.Core.Service;
using Normevex.Core.Service.Adapter;
using Normevex.Core.Service.Adapter.File;
using Normevex.Core.Wcf;
using Setpoint.Core;
using Xunit;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Tests.Core
{
    /// <summary>
    /// File replication: the "File OFFLINE" creator of the collector's file module builds a
    /// replicator for an export device; it reads the rack's configuration at the device's address
    /// and port and the rack's file list from the file-transfer server at the address the service
    /// hosts it on (its App.config), and copies the files offered into the local folder under the
    /// names they have there. Hosts at 127.0.0.1 answer the configuration and serve the files, in
    /// the folders as the service writes them, through the project's file transfer server.
    /// </summary>
    public class FileReplicatorTests
    {
        /// <summary>
        /// The rack's port, as the service's adapter.set names it, not the default one.
        /// </summary>
        private const int RackPort = 8010;

        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
        private sealed class Rack : ISetpointRack, IRemoteFileTransfer
        {
            private readonly IRemoteFileTransfer files;

            public Rack(IRemoteFileTransfer files)
            {
                this.files = files;
            }

            public int RackVersion => 1;
            public Stream GetEvents() => new MemoryStream();
            public Stream GetConfig() => new List<Record> { new SystemRecord { Id = Guid.NewGuid(), RackName = "rack1", IsHDEnabled = true } }.ToStream();
            public Snapshot GetSnapshot(SnapshotId sequenceId) => null;
            public void Register() { }
            public void HeartBeat() { }
            public RemoteFileResponse GetNextFile(RemoteFileRequest fileRequest) => files.GetNextFile(fileRequest);
            public RemoteFileCountResponse GetFileCount(RemoteFileRequest fileRequest) => files.GetFileCount(fileRequest);
            public RemoteFileNamesResponse GetNextFileNames(RemoteFileNamesRequest fileNamesRequest) => files.GetNextFileNames(fileNamesRequest);
            public RemoteFileCountResponse GetFileNameCount(RemoteFileNamesRequest fileNamesRequest) => files.GetFileNameCount(fileNamesRequest);
            public RemoteFileResponse GetFile(RemoteFileRequest fileRequest) => files.GetFile(fileRequest);
        }

        private static void Replicate()
        {
            StringTable.Table = new StringTable("Setpoint.Core.Strings", typeof(Strings));
            var remote = (string)AppDomain.CurrentDomain.GetData("remote");
            var local = (string)AppDomain.CurrentDomain.GetData("local");
            var database = new CategorizeDatabase("replicator test");
            database.Initialize(remote, "rack1");
            var categorization = new RemoteAggregateDatabaseFileCategorization();
            categorization.AddOrUpdateItem(Guid.NewGuid(), database);
            var server = RemoteFileTransferServer.Instance("replicator", categorization, remote, () => OperationContext.Current.GetCallbackChannel<IRemoteEvents>());
            var rack = new Rack(server);
            var host = new ServiceHost(rack);
            var files = new ServiceHost(rack);
            var binding = new NetTcpBinding("tcpBinding");
            var fileTransfer = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Normevex.Collector.Service.exe.config")).Descendants("endpoint")
                .Select(endpoint => (string)endpoint.Attribute("address")).First(address => address.EndsWith("/SetpointFileDataSource"));
            host.AddServiceEndpoint(typeof(ISetpointRack), binding, "net.tcp://127.0.0.1:" + RackPort + "/SetpointRack");
            files.AddServiceEndpoint(typeof(IRemoteFileTransfer), binding, fileTransfer);
            host.Open();
            files.Open();
            try
            {
                var builder = new ContainerBuilder();
                builder.RegisterModule(new CollectorFileModule(true));
                using (var container = builder.Build())
                {
                    var creator = container.ResolveNamed<IServiceCollectorCreator>("File OFFLINE");
                    var collector = Assert.Single(creator.Create(Device(local), null, null, null, null, null));
                    var status = (IComponentStatus)collector;
                    var deadline = DateTime.UtcNow.AddSeconds(60);
                    while (status.GetStatus().State != RackConfigurationState.Complete && status.GetStatus().State != RackConfigurationState.InError && DateTime.UtcNow < deadline)
                    {
                        Thread.Sleep(100);
                    }
                    var state = status.GetStatus();
                    collector.Dispose();
                    AppDomain.CurrentDomain.SetData("result", new[] { state.State.ToString(), state.ErrorString });
                }
            }
            finally
            {
                host.Abort();
                files.Abort();
            }
        }

        private static AdapterDeviceRecordView Device(string folder)
        {
            var settings = new Dictionary<string, object>
            {
                { "DeviceIPAddress", "127.0.0.1" },
                { "DevicePort", RackPort },
                { "ExportEnabled", true },
                { "ExportFileFolder", folder },
                { "ExportFileDatabaseName", "Rack1" },
                { "DELETE", false }
            };
            var device = new AdapterDeviceRecordView
            {
                Id = Guid.NewGuid(),
                Device = new AdapterDevice { DeviceTypeEnum = DeviceType.Export },
                DeviceAttributes = settings.Keys.Select(key => new AssetAttribute { Key = key }).ToList()
            };
            foreach (var setting in settings)
            {
                device[setting.Key] = setting.Value;
            }
            return device;
        }

        /// <summary>
        /// The test's rack and the fixed file-transfer port: where something else holds one the test
        /// is skipped.
        /// </summary>
        private sealed class DevicePortFreeFactAttribute : FactAttribute
        {
            public DevicePortFreeFactAttribute()
            {
                foreach (var port in new[] { RackPort, RemoteFileTransferServer.DefaultPort })
                {
                    try
                    {
                        var listener = new TcpListener(IPAddress.Loopback, port);
                        listener.Start();
                        listener.Stop();
                    }
                    catch (SocketException)
                    {
                        Skip = "127.0.0.1:" + port + " (a fixed port) is in use";
                    }
                }
            }
        }

        [DevicePortFreeFact]
        public void FilesTheRackOffersAreCopiedToTheLocalFolder()
        {
            var root = Path.Combine(Path.GetTempPath(), "nvx-replicate-" + Guid.NewGuid().ToString("N"));
            var remote = Path.Combine(root, "remote");
            var local = Path.Combine(root, "local");
            Directory.CreateDirectory(Path.Combine(remote, "EV"));
            Directory.CreateDirectory(Path.Combine(remote, "Configuration"));
            File.WriteAllText(Path.Combine(remote, "EV", "00001.evt"), "event one");
            File.WriteAllText(Path.Combine(remote, "Configuration", "Rack.cfg"), "config");
            try
            {
                var result = (string[])WcfDomain.Run(Replicate, ("remote", remote), ("local", local));

                Assert.Equal(new[] { "Complete", "File Replication is complete" }, result);
                var copied = Path.Combine(local, "Rack1");
                Assert.Equal("event one", File.ReadAllText(Path.Combine(copied, "rack1", "EV", "00001.evt")));
                Assert.Equal("config", File.ReadAllText(Path.Combine(copied, "rack1", "Configuration", "Rack.cfg")));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}
