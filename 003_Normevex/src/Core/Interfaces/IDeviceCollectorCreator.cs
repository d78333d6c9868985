/*
 * Declares creating an IDeviceCollector from a device record, and updating or destroying one by
 * service Guid.
 */
using System;
using System.ServiceModel;
using Normevex.Core.Domain.Service;
using Normevex.Core.Service;

namespace Normevex.Core.Interfaces
{
    public interface IDeviceCollectorCreator
    {
        void Destroy(Guid serviceId);
        IDeviceCollector Create(AdapterDeviceRecordView deviceConfig);
        void Update(Guid serviceId, AdapterDeviceRecordView deviceConfig);
    }
}
