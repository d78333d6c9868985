/*
 * Extends a device collector with remote buffer events, rack events, a time source, a CMS database
 * and its reader-writer pair; naming IDisposable again adds nothing.
 */
using System;
using Normevex.Core.Collection;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Service;
using Normevex.Core.Client;
using SetpointConnector.Data;

namespace Normevex.Core.Interfaces
{
    public interface IDeviceCollectorOnline : IDeviceCollector, IDisposable
    {
        ISetpointRackBufferEvents RemoteBufferEvents { get; }
        IDataTime RemoteDataTime { get; }
        ISetpointRackRecordEvents RemoteRackEvents { get; }

        CMSDatabase RemoteCMSDatabase { get; }
        ReaderWriterPair RemoteCMSDatabaseReaderWriter { get; }

    }
}
