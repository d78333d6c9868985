/*
 * Builds collectors for an adapter device. IsSupported returns a bool for a device id with its
 * record view, and Create wires the device to setpoint rack record and event services, a buffered
 * writer and reader for online storage, and buffer events, returning a list of ICollector.
 * GetSupportedCollectorIds lists collector id strings for a device.
 */
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Domain.Service;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Normevex.Core.Collection;
using Normevex.Core.Wcf;

namespace Normevex.Core.Interfaces
{
    public interface IServiceCollectorCreator
    {
        bool IsSupported(Guid deviceId, AdapterDeviceRecordView device);
        IList<ICollector> Create(AdapterDeviceRecordView device,
            ISetpointRackRecord dataRecordService,
            ISetpointRackRecordEvents dataRecordEvents, 
            IBufferedDataWriter onlineStorageDataWriter, 
            IBufferedDataRetrieval onlineStorageDataReader,
            ISetpointRackBufferEvents bufferEvents);
        IList<string> GetSupportedCollectorIds(AdapterDeviceRecordView device);
    }
}
