using System;
using System.IO;
using System.ServiceModel;
using Normevex.Client.CMS.Services;
using Normevex.Core.Client;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Interfaces;
using Normevex.Core.Service;
using Normevex.Core.Service.Adapter;
using Normevex.Tests.Core;
using Setpoint.Core;
using Xunit;

namespace Normevex.Tests.Client
{
    /// <summary>
    /// Opening a remote source: the remote data connection service connects its remote connector
    /// to a rack's remote data host, and through the factory it hands out the remote connector
    /// screen reads the server and database names that name the new source (an adapter host gives
    /// its data's name for both); where no host listens the
    /// connection fails with the connector's user error. The services are built as
    /// RemoteDataClientModule registers them: the module itself registers a WPF dialog when it is
    /// created, which does not load under Mono.
    /// </summary>
    public class RemoteSourceTests
    {
        private static void ConnectToTheRemoteDataHost()
        {
            StringTable.Table = new StringTable("Setpoint.Core.Strings", typeof(Strings));
            var database = (string)AppDomain.CurrentDomain.GetData("database");
            var reader = new RemoteAggregateReader("NVX-CMS");
            var creator = new RemoteDataServerCreator(reader, new RemoteAggregateWriter(), new RemoteAggregateRackEvents(), new RemoteAggregateBufferEvents(),
                new RemoteAggregateDataTime(), new RemoteAggregateDatabaseFileCategorization(), string.Empty);
            creator.Create(reader, "Rack2", database);
            var data = new RemoteConnectionService(new RemoteConnector(), () => OperationContext.Current.GetCallbackChannel<IRemoteConnectionServiceEvents>());
            var files = new RemoteConnectionService(new RemoteFileConnector(), () => OperationContext.Current.GetCallbackChannel<IRemoteConnectionServiceEvents>());
            try
            {
                var connected = data.Connect(WcfDomain.DataSourceAddress, string.Empty, string.Empty, string.Empty, false);
                var server = (IRemoteDataServer)data.GetFactory().Get();
                var names = server.GetConnectionServer() + "/" + server.GetConnectionName();
                var isConnected = data.IsConnected(WcfDomain.DataSourceAddress);
                ((ICommunicationObject)server).Abort();
                var reached = files.Connect($"net.tcp://127.0.0.1:{WcfDomain.FreePort()}/SetpointFileDataSource", string.Empty, string.Empty, string.Empty, false);
                AppDomain.CurrentDomain.SetData("result", new[] { connected.ToString(), names, isConnected.ToString(), reached.ToString(),
                    files.GetConnectionUserError().Split('\n')[0].TrimEnd('\r') });
            }
            finally
            {
                data.Disconnect();
                creator.Destroy("rack2");
            }
        }

        [Fact]
        public void TheConnectionServiceNamesTheRemoteSourceItReaches()
        {
            var database = Path.Combine(Path.GetTempPath(), "nvx-remote-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(database);
            try
            {
                var result = (string[])WcfDomain.Run(ConnectToTheRemoteDataHost, ("database", database));

                Assert.Equal(new[] { "True", "NVX-CMS/NVX-CMS", "True", "False", "ConnectionFailed" }, result);
            }
            finally
            {
                Directory.Delete(database, true);
            }
        }
    }
}
