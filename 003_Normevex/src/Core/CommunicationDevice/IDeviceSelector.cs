/*
 * Contract for the device selector: the active device, connection flags, an observable record
 * collection, and events for a new active device and for an established connection.
 */
using System.Collections.ObjectModel;
using System;
using Normevex.Core.Model;


namespace Normevex.Core.CommunicationDevice
{
    /// <summary>
    /// Service Contract for the DeviceSelectorService
    /// </summary>
    public interface IDeviceSelector
    {
        IDevice ActiveDevice { get; set; }
        bool IsConnected { get; set; }
        bool IsRemoteConnection { get; }
        ObservableCollection<Record> Items { get; }

        #region EVENTS

        event Action<Device> NewActiveDevice;
        event Action ConnectionEstablished;
        #endregion
    }
}
