using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Threading;

namespace Normevex.Core.Service.Adapter
{
    /// <summary>
    /// Base of the rack collectors: keeps the device configuration and the collectors made for it
    /// by the collector creators, runs the status processing on the rack status poller, and leaves
    /// the rack specific work to the *Inner methods.
    /// </summary>
    public abstract class RackCollector : IDeviceCollector
    {
        protected readonly object _lock = new object();
        protected readonly IList<ICollector> collectors = new List<ICollector>();

        /// <summary>
        /// Runs the buffer flushes; only the latest one added meanwhile waits.
        /// </summary>
        protected readonly SchedulerService SchedulerService = new SchedulerService(null) { ScheduleType = ScheduleType.Single };
        protected readonly Guid SchedulerId = Guid.NewGuid();

        /// <summary>
        /// Runs work for single collectors, keyed by collector; work for a collector already
        /// waiting is dropped.
        /// </summary>
        protected readonly SchedulerService CollectorSchedulerService = new SchedulerService(null) { ScheduleType = ScheduleType.Drop };

        private readonly IPoller rackStatusPoller;
        private readonly IEnumerable<IServiceCollectorCreator> rackCollectorCreators;
        private volatile bool isStarted;
        private bool isDisposed;

        protected RackCollector(Guid id, AdapterDeviceRecordView deviceConfig, IPoller rackStatusPoller,
            IEnumerable<IServiceCollectorCreator> rackCollectorCreators, IStore rackConfigStore, IDeviceStatus deviceStatusService)
        {
            Id = id;
            DeviceConfig = deviceConfig;
            this.rackStatusPoller = rackStatusPoller;
            this.rackCollectorCreators = rackCollectorCreators ?? Enumerable.Empty<IServiceCollectorCreator>();
            RackStore = rackConfigStore;
            DeviceStatusService = deviceStatusService;

            rackStatusPoller?.Loop(ProcessStatuses);
        }

        #region Properties

        public Guid Id { get; }

        public string Name
        {
            get { return DeviceConfig?["DeviceName"]?.ToString() ?? string.Empty; }
        }

        public string DisplayName
        {
            get { return Name; }
        }

        public AdapterDeviceRecordView DeviceConfig { get; private set; }

        public IList<ICollector> Collectors
        {
            get
            {
                lock (_lock)
                {
                    return collectors.ToList();
                }
            }
        }

        protected IStore RackStore { get; }

        protected IDeviceStatus DeviceStatusService { get; }

        #endregion

        #region IDeviceCollector

        /// <summary>
        /// Takes the new configuration: collectors no longer supported are removed, the others are
        /// updated (and made again when they refuse the update), and missing ones are created and
        /// started when the rack runs, unless testing.
        /// </summary>
        public void Update(AdapterDeviceRecordView deviceConfig, bool isTesting = false)
        {
            lock (_lock)
            {
                DeviceConfig = deviceConfig;
                UpdateDeviceInner(deviceConfig);

                var creators = rackCollectorCreators.Where(c => c.IsSupported(Id, deviceConfig)).ToList();
                var supportedIds = creators.SelectMany(c => c.GetSupportedCollectorIds(deviceConfig)).ToList();

                foreach (var collector in collectors.ToList())
                {
                    if (!supportedIds.Contains(collector.Id) || !collector.IsSupported(deviceConfig) || !collector.Update(deviceConfig))
                    {
                        RemoveCollector(collector);
                    }
                }

                foreach (var creator in creators)
                {
                    if (creator.GetSupportedCollectorIds(deviceConfig).All(id => collectors.Any(c => c.Id == id)))
                    {
                        continue;
                    }

                    foreach (var collector in CreateCollectorInner(creator, deviceConfig))
                    {
                        if (collectors.Any(c => c.Id == collector.Id))
                        {
                            RemoveCollectorInner(collector);
                            collector.Dispose();
                            continue;
                        }

                        collectors.Add(collector);
                        if (isStarted && !isTesting)
                        {
                            collector.Start();
                        }
                    }
                }
            }
        }

        public void UpdateStatus(bool isFaulted, string errorString)
        {
            UpdateStatusInner(isFaulted, errorString);
        }

        public void StartRack()
        {
            lock (_lock)
            {
                StartRackInner();
                collectors.Each(c => c.Start());
                isStarted = true;
            }
        }

        public void StopRack()
        {
            lock (_lock)
            {
                isStarted = false;
                collectors.Each(c => c.Stop());
                StopRackInner();
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (isDisposed)
                {
                    return;
                }
                isDisposed = true;
            }

            rackStatusPoller?.EndLoop(ProcessStatuses);
            lock (_lock)
            {
                foreach (var collector in collectors.ToList())
                {
                    RemoveCollector(collector);
                }
            }
            DisposeInner();
        }

        #endregion

        /// <summary>
        /// The statuses of the rack itself and, when asked, of each collector.
        /// </summary>
        protected IList<RackComponentStatus> GetComponentStatuses(bool includeCollectors)
        {
            var statuses = GetComponentStatusesInner().Where(s => s.IsNotNull()).ToList();
            if (includeCollectors)
            {
                statuses.AddRange(Collectors.Where(c => c.Status.IsNotNull()).Select(c => c.Status.GetStatus()).Where(s => s.IsNotNull()));
            }
            return statuses;
        }

        private void ProcessStatuses()
        {
            if (!isDisposed)
            {
                ProcessStatusesInner();
            }
        }

        private void RemoveCollector(ICollector collector)
        {
            collectors.Remove(collector);
            RemoveCollectorInner(collector);
            try
            {
                collector.Stop();
                collector.Dispose();
            }
            catch (Exception ex)
            {
                ex.Log("Failed to remove collector " + collector.Id);
            }
        }

        #region Rack specific work

        protected abstract void StartRackInner();

        protected abstract void StopRackInner();

        protected abstract void ProcessStatusesInner();

        protected abstract IList<ICollector> CreateCollectorInner(IServiceCollectorCreator collectorCreator, AdapterDeviceRecordView deviceConfig);

        protected abstract void DisposeInner();

        protected virtual void UpdateDeviceInner(AdapterDeviceRecordView device)
        {
        }

        protected virtual void RemoveCollectorInner(ICollector collector)
        {
        }

        protected virtual void UpdateStatusInner(bool isFaulted, string errorString)
        {
        }

        protected virtual IList<RackComponentStatus> GetComponentStatusesInner()
        {
            return new List<RackComponentStatus>();
        }

        #endregion
    }
}
