using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.Service.Adapter
{
    /// <summary>
    /// Runs the configured devices of the collection store: creates a device collector for each,
    /// shares the online ones with the remote aggregate parts, serves the aggregate to remote
    /// computers, and marks racks whose data stopped as stale. Its static members are the checks
    /// shared by the adapter validators and collectors.
    /// </summary>
    public class AdapterService : IClientService
    {
        #region Private Members
        private readonly object _lock = new object();
        private readonly IDictionary<Guid, IDeviceCollector> devices = new Dictionary<Guid, IDeviceCollector>();
        private readonly IDictionary<Guid, DateTime> staleSince = new Dictionary<Guid, DateTime>();
        private readonly IDeviceCollectorCreator deviceCollectorCreator;
        private readonly IStore store;
        private readonly IPoller rackPoller;
        private readonly IRemoteAggregate remoteAggregate;
        private readonly IRemoteDataServerCreator remoteDataServerCreator;
        private readonly IRemoteProtocolServiceCreator remoteProtocolServiceCreator;
        private readonly IList<IRemoteAggregator> remoteAggregators;
        private readonly IServiceEvents serviceEvents;
        private string remoteIdentifier;
        #endregion

        public AdapterService(IDeviceCollectorCreator deviceCollectorCreator, IStore store, IPoller rackPoller,
            IRemoteAggregate remoteAggregate, IRemoteDataServerCreator remoteDataServerCreator,
            IRemoteProtocolServiceCreator remoteProtocolServiceCreator, IEnumerable<IRemoteAggregator> remoteAggregators,
            IServiceEvents serviceEvents)
        {
            this.deviceCollectorCreator = deviceCollectorCreator;
            this.store = store;
            this.rackPoller = rackPoller;
            this.remoteAggregate = remoteAggregate;
            this.remoteDataServerCreator = remoteDataServerCreator;
            this.remoteProtocolServiceCreator = remoteProtocolServiceCreator;
            this.remoteAggregators = remoteAggregators.ToList();
            this.serviceEvents = serviceEvents;
            NumberOfWeeksToCache = 1;
            RackDropoutMinuteTolerance = 5;
            StaleRackSpan = TimeSpan.FromMinutes(10);
        }

        /// <summary>
        /// Weeks of history each online rack's database keeps cached.
        /// </summary>
        public int NumberOfWeeksToCache { get; set; }

        /// <summary>
        /// Minutes a rack may stay stale before its collector is rebuilt.
        /// </summary>
        public int RackDropoutMinuteTolerance { get; set; }

        /// <summary>
        /// A rack whose newest data is older than this is reported stale.
        /// </summary>
        public TimeSpan StaleRackSpan { get; set; }

        #region IClientService
        /// <summary>
        /// Creates the collectors of the stored devices (once the store is open), follows the
        /// store's device changes, opens the remote servers under the aggregate's name and starts
        /// the stale-rack check.
        /// </summary>
        public void Start()
        {
            store.Started += LoadDevices;
            store.Added += records => ForDevices(records, AddDevice);
            store.Updated += records => ForDevices(records, UpdateDevice);
            store.Deleted += records => ForDevices(records, device => RemoveDevice(device.Id));
            if (serviceEvents.IsNotNull())
            {
                serviceEvents.StopEvent += Stop;
            }
            if (store.IsOpen)
            {
                LoadDevices();
            }

            remoteIdentifier = remoteAggregate.GetName() ?? string.Empty;
            remoteDataServerCreator.Create(remoteAggregate, remoteIdentifier, remoteAggregate.GetStoragePath());
            remoteProtocolServiceCreator?.Create(remoteIdentifier);

            rackPoller.Loop(CheckRacks);
            rackPoller.Start();
        }
        #endregion

        /// <summary>
        /// Ends every collector and closes the remote servers.
        /// </summary>
        public void Stop()
        {
            rackPoller.EndLoop(CheckRacks);
            lock (_lock)
            {
                devices.Keys.ToList().ForEach(RemoveDevice);
            }
            remoteDataServerCreator.Destroy(remoteIdentifier);
            remoteProtocolServiceCreator?.Destroy(remoteIdentifier);
        }

        #region Devices
        private static void ForDevices(IEnumerable<Record> records, Action<AdapterDeviceRecordView> action)
        {
            foreach (var device in records.OfType<AdapterDeviceRecordView>())
            {
                action(device);
            }
        }

        private void LoadDevices()
        {
            ForDevices(store.All(new AdapterDeviceRecordView()).ToList(), AddDevice);
        }

        /// <summary>
        /// A device already running is updated instead; a failing create is logged.
        /// </summary>
        private void AddDevice(AdapterDeviceRecordView device)
        {
            lock (_lock)
            {
                if (devices.ContainsKey(device.Id))
                {
                    UpdateDevice(device);
                    return;
                }
                try
                {
                    var collector = deviceCollectorCreator.Create(device);
                    if (collector.IsNull())
                    {
                        return;
                    }
                    devices[device.Id] = collector;
                    if (collector is IDeviceCollectorOnline online)
                    {
                        if (online.RemoteCMSDatabase.IsNotNull())
                        {
                            online.RemoteCMSDatabase.NumberOfWeeksToCache = NumberOfWeeksToCache;
                        }
                        var parts = new object[] { online.RemoteCMSDatabase, online.RemoteCMSDatabaseReaderWriter, online.RemoteRackEvents, online.RemoteBufferEvents, online.RemoteDataTime, device["XCFileFolder"] ?? device["HDFileFolder"] };
                        foreach (var aggregator in remoteAggregators)
                        {
                            foreach (var part in parts.Where(p => p.IsNotNull()))
                            {
                                aggregator.AddOrUpdateItem(device.Id, part);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ex.Log("Failed to create device collector: " + device.Id);
                }
            }
        }

        private void UpdateDevice(AdapterDeviceRecordView device)
        {
            lock (_lock)
            {
                if (!devices.TryGetValue(device.Id, out var collector))
                {
                    AddDevice(device);
                    return;
                }
                deviceCollectorCreator.Update(device.Id, device);
                collector.Update(device);
            }
        }

        private void RemoveDevice(Guid deviceId)
        {
            lock (_lock)
            {
                if (devices.TryGetValue(deviceId, out var collector))
                {
                    devices.Remove(deviceId);
                    staleSince.Remove(deviceId);
                    remoteAggregators.Each(aggregator => aggregator.RemoveItem(deviceId));
                    deviceCollectorCreator.Destroy(deviceId);
                    collector.Dispose();
                }
            }
        }

        /// <summary>
        /// An online rack whose newest data is older than StaleRackSpan is faulted as stale; once
        /// it stays stale for RackDropoutMinuteTolerance more minutes its collector is rebuilt.
        /// </summary>
        private void CheckRacks()
        {
            lock (_lock)
            {
                var now = DateTime.UtcNow;
                foreach (var online in devices.Values.OfType<IDeviceCollectorOnline>().ToList())
                {
                    var dataTime = online.RemoteDataTime;
                    if (dataTime.IsNull() || !dataTime.HasTime() || now - dataTime.GetTime() <= StaleRackSpan)
                    {
                        if (staleSince.Remove(online.Id))
                        {
                            online.UpdateStatus(false, string.Empty);
                        }
                        continue;
                    }
                    if (!staleSince.TryGetValue(online.Id, out var since))
                    {
                        staleSince[online.Id] = now;
                        online.UpdateStatus(true, StringExtensions.Translate("StaleRack"));
                    }
                    else if (now - since > TimeSpan.FromMinutes(RackDropoutMinuteTolerance))
                    {
                        var device = online.DeviceConfig;
                        Log.AtWarning("Rebuilding stale rack: " + online.Name);
                        RemoveDevice(online.Id);
                        AddDevice(device);
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// The value of one device attribute for every device, as text; a missing value gives an
        /// empty string.
        /// </summary>
        public static IList<string> GetAllAttributeNames(IEnumerable<AdapterDeviceRecordView> devices, string attributeName)
        {
            return devices.Select(device => device[attributeName]?.ToString() ?? string.Empty).ToList();
        }

        /// <summary>
        /// True when the name stands more than once in the list of all names (the device's own
        /// name is one of them). An empty name is never a duplicate.
        /// </summary>
        public static bool IsDuplicateName(string name, IList<string> allNames)
        {
            return !string.IsNullOrEmpty(name) && allNames.Count(n => n == name) > 1;
        }

        /// <summary>
        /// True when both configurations hold the same stored values.
        /// </summary>
        public static bool RackConfigIsSame(RackCollectionConfiguration current, RackCollectionConfiguration updated)
        {
            return current != null && current.AllPropertiesAreSame(updated);
        }
    }
}
