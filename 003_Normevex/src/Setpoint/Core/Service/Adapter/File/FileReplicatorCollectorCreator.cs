/*
 * Builds the collector list for export devices. A device of type Export with ExportEnabled true
 * yields one FileReplicatorCollector that writes to the export folder and file name; any other
 * device yields an empty list. The creator opens a duplex WCF channel over net.tcp to the device's
 * SetpointRack endpoint. When the DELETE setting is on, it opens a second channel to the device's
 * RemoteDataServer endpoint, and each channel gets its own started heartbeat poller. A failure
 * building either channel is logged and leaves it null, and the collector is still created.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Normevex.Core.Collection;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Service;
using Normevex.Core.Service.Adapter;
using Normevex.Core.Threading;
using Normevex.Core.Wcf;
using IO = System.IO;

namespace Setpoint.Core.Service.Adapter.File
{
    public class FileReplicatorCollectorCreator : IServiceCollectorCreator
    {
        private readonly int pollRate;

        public bool IsRemotingEnabled { get; set; }
        
        /// <summary>
        /// The same rate drives the heartbeat pollers and the created collector.
        /// </summary>
        public FileReplicatorCollectorCreator(int stateRateMs)
        {
            pollRate = stateRateMs;
        }

        public bool IsSupported(Guid deviceId, AdapterDeviceRecordView device)
        {
            return device.Device.DeviceTypeEnum == DeviceType.Export;
        }

        public IList<ICollector> Create(AdapterDeviceRecordView device, ISetpointRackRecord dataRecordService,
            ISetpointRackRecordEvents dataRecordEvents,
            IBufferedDataWriter onlineStorageDataWriter, IBufferedDataRetrieval onlineStorageDataReader,
            ISetpointRackBufferEvents bufferEvents)
        {
            var collectors = new List<ICollector>();

            if (!IsSupported(device.Id, device))
            {
                return collectors;
            }

            // A null ExportEnabled value gives no collector, since Convert.ToBoolean treats null
            // as false. A value that cannot be converted to a boolean throws to the caller.
            if (!Convert.ToBoolean(device["ExportEnabled"]))
            {
                return collectors;
            }

            // These reads are outside any try, so a null IP address, folder or file name setting
            // throws to the caller instead of being logged.
            var deviceIpAddress = device["DeviceIPAddress"].ToString();
            var fileIOLocation = device["ExportFileFolder"].ToString();
            var fileIOName = device["ExportFileDatabaseName"].ToString();
            var deleteDataInsteadOfExport = Convert.ToBoolean(device["DELETE"]);

            var deviceIpAddressFormatted = deviceIpAddress.FormatIpAddress();

            ChannelWrapper<ISetpointRack> setpointRackFactory = null;

            try
            {
                // The binding comes from the configuration entry named tcpBinding. A missing entry
                // or an unconvertible DevicePort throws inside this try, so it is logged and the
                // factory stays null. With port 9000 the endpoint is the formatted device address
                // on port 9000 at path SetpointRack.
                var rackBinding = new NetTcpBinding("tcpBinding");
                var rackAddress = new EndpointAddress(string.Format("net.tcp://{0}:{1}/SetpointRack", deviceIpAddressFormatted, Convert.ToInt32(device["DevicePort"])));
                var rackEvents = new SetpointRackEvents();
                var poller = new Poller(pollRate, "Factory Heartbeat");
                poller.Start();
                setpointRackFactory = new ChannelWrapper<ISetpointRack>(new DuplexChannelFactory<ISetpointRack>(new InstanceContext(rackEvents), rackBinding, rackAddress), rackEvents, poller);
            }
            catch (Exception ex)
            {
                ex.Log("Failed to create setpoint rack factory");
            }

            ChannelWrapper<IRemoteDataServer> remoteSetpointRackFactory = null;

            // The remote data channel uses RemoteDataServer.DefaultPort, not the device's
            // DevicePort.
            if (deleteDataInsteadOfExport)
            {
                try
                {
                    var remoteSetpointRackBinding = new NetTcpBinding("tcpBinding");
                    var remoteSetpointRackAddress = new EndpointAddress(string.Format("net.tcp://{0}:{1}/SetpointDataSource", deviceIpAddressFormatted, RemoteDataServer.DefaultPort));
                    var remoteSetpointRackEvents = new RemoteEvents();
                    var poller = new Poller(pollRate, "Factory Heartbeat");
                    poller.Start();
                    remoteSetpointRackFactory = new ChannelWrapper<IRemoteDataServer>(new DuplexChannelFactory<IRemoteDataServer>(new InstanceContext(remoteSetpointRackEvents), remoteSetpointRackBinding, remoteSetpointRackAddress), remoteSetpointRackEvents, poller);
                }
                catch (Exception ex)
                {
                    ex.Log("Failed to create remote data factory");
                }
            }

            // resource is created here, consumer of this resource is responsible of disposing it
            var remoteFileTransfer = new RemoteFileConnector();

            // The export path is the folder joined with the database file name, and the folder is
            // also passed on its own.
            collectors.Add(new FileReplicatorCollector(device.Id, pollRate, IO.Path.Combine(fileIOLocation, fileIOName), setpointRackFactory != null ? (uint)1 : 8, setpointRackFactory, remoteFileTransfer, remoteSetpointRackFactory, fileIOLocation)
            {
                DeviceConfiguration = device,
                DeleteDataInsteadOfExport = deleteDataInsteadOfExport
            });
            return collectors;
        }

        /// <summary>
        /// Uses the same Export test as IsSupported and returns the single collector kind this
        /// creator makes.
        /// </summary>
        public IList<string> GetSupportedCollectorIds(AdapterDeviceRecordView device)
        {
            var result = new List<string>();

            if (device.Device.DeviceTypeEnum == DeviceType.Export)
            {
                result.Add("FILE_COPY");
            }

            return result;
        }
    }
}
