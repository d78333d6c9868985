/*
 * Declares a disposable collector for one device that holds its configuration and its ICollector
 * list, with update, status and rack start and stop calls.
 */
using Normevex.Core.Domain.Service;
using Normevex.Core.Service;
using System;
using System.Collections.Generic;

namespace Normevex.Core.Interfaces
{
    public interface IDeviceCollector : IDisposable
    {
        Guid Id {get;}
        string DisplayName { get; }
        string Name { get; }
        AdapterDeviceRecordView DeviceConfig { get; }
        IList<ICollector> Collectors { get; }
        void Update(AdapterDeviceRecordView deviceConfig, bool isTesting = false);
        void UpdateStatus(bool isFaulted, string errorString);
        void StartRack();
        void StopRack();
    }
}
