/*
 * Connects rack collection to a buffered rack and a remote CMS database. Construction sets the
 * database online flag from the device's CollectionEnabled setting, and start and stop then switch
 * the database online and offline around buffered collection. Collectors are built with the
 * buffered rack, the database writer and reader, and the buffer events. Collectors that raise
 * processed-data timestamps report into a shared map, and once every collector has reported, a
 * scheduled job flushes the buffer up to the earliest timestamp. Status updates copy
 * remote-sharing flags back to the store and publish link statuses either to front-panel
 * diagnostics or to the buffered rack.
 */
namespace Normevex.Core.Service.Adapter
{
    using System.Runtime.CompilerServices;
    using Normevex.Core.Client;
    using Normevex.Core.CommunicationDevice;

    using Normevex.Core.Collection;
    using Normevex.Core.DataTranslator;
    using Normevex.Core.Domain.DataRecords;
    using Normevex.Core.Domain.Service;
    using Normevex.Core.Events;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    public class RackCollectorOnline : RackCollector, IDeviceCollectorOnline
    {
        private readonly BufferedRack bufferedRack;
        /// <summary>
        /// Maps a collector id to the last processed-data timestamp that collector reported. It is
        /// read and written under _lock because it is filled from event callbacks and read in
        /// scheduled jobs.
        /// </summary>
        private readonly IDictionary<string, DateTime> collectorLastProcessedTimeMap = new Dictionary<string, DateTime>();
        /// <summary>
        /// Keeps the handler attached to each collector's timestamp event, so RemoveCollectorInner
        /// can detach that exact delegate.
        /// </summary>
        private readonly Dictionary<string, Action<DateTime>> processedDateTimestampEventActions = new Dictionary<string, Action<DateTime>>();

        /// <summary>
        /// Folder for the CMS database file, filled by UpdateDeviceInner. It stays empty until a
        /// device update supplies an XC or HD folder.
        /// </summary>
        private string remotePath = string.Empty;

        public ISetpointRackBufferEvents RemoteBufferEvents { get; }

        public IDataTime RemoteDataTime { get; }

        public CMSDatabase RemoteCMSDatabase { get; }

        public ReaderWriterPair RemoteCMSDatabaseReaderWriter { get; }

        public ISetpointRackRecordEvents RemoteRackEvents => bufferedRack;

        public bool IsAllowedToRemote { get; set; }
        public bool IsAllowedToRemoteConfig { get; set; }

        public RackCollectorOnline(System.Guid id, IEnumerable<IServiceCollectorCreator> rackCollectorCreators,
            BufferedRack bufferedRack, IStore rackConfigStore, IDeviceStatus deviceStatusService,
            IServiceComponentStatusEvents statusEvents, IPoller rackStatusPoller,
            ISetpointRackBufferEvents bufferEvents, IDataTime dataTime, CMSDatabase remoteDatabase,
            CMSHistoricalDatabaseWriter remoteWriter, AdapterDeviceRecordView deviceConfig) : base(
            id, deviceConfig, rackStatusPoller, rackCollectorCreators, rackConfigStore,
            deviceStatusService)
        {
            // Only the buffered rack and data time are checked. The remote database is used right
            // away below, so it also has to be non-null.
            PreconditionExtensions.Throws<NullReferenceException>(bufferedRack.IsNull(), "Did not provide buffered rack");
            PreconditionExtensions.Throws<NullReferenceException>(dataTime.IsNull(), "Did not provide data time");

            RemoteDataTime = dataTime;
            RemoteCMSDatabase = remoteDatabase;
            RemoteCMSDatabaseReaderWriter = new ReaderWriterPair(remoteDatabase, remoteWriter);
            RemoteBufferEvents = bufferEvents;
            this.bufferedRack = bufferedRack;

            // CollectionEnabled must convert to a boolean, or construction throws.
            var onlineFlag = System.Convert.ToBoolean(deviceConfig["CollectionEnabled"]);
            RemoteCMSDatabase.UpdateOnline(onlineFlag);
            // The reset handler is subscribed only when status events were supplied.
            statusEvents.IsNotNull()
                .If(() => { statusEvents.CompressionSettingsResetNotifyEvent += this.statusEvents_CompressionSettingsResetNotifyEvent; });

            Log.AtInfo($"Setting CMS Database: {RemoteCMSDatabase.DatabaseName} online");
        }

        /// <summary>
        /// For each current collector, queues a reset on the scheduler under that collector's
        /// status id. A failure is logged per collector, so one failed reset does not stop the
        /// others.
        /// </summary>
        protected void statusEvents_CompressionSettingsResetNotifyEvent()
        {
            foreach (var collector in this.collectors)
            {
                CollectorSchedulerService.Add(collector.Status.GetStatus().Id, () =>
                {
                    try
                    {
                        Log.AtInfo($"Reseting collector: {collector.DisplayName}");
                        collector.Reset();
                    }
                    catch (Exception e)
                    {
                        e.Log("Failed to reset collector");
                    }
                });
            }
        }

        /// <summary>
        /// Only the buffered rack is stopped here, and any exception is logged rather than
        /// rethrown.
        /// </summary>
        protected override void DisposeInner()
        {
            try
            {
                bufferedRack.Stop();
            }
            catch (Exception e)
            {
                e.Log("Failed to dispose of rack collector");
            }
        }

        /// <summary>
        /// Marks the database online before collection starts. The alias and RackSetFile are set
        /// first so the buffered rack has them when StartCollection runs.
        /// </summary>
        protected override void StartRackInner()
        {
            Log.AtInfo($"Setting CMS Database: {RemoteCMSDatabase.DatabaseName} online");
            RemoteCMSDatabase.UpdateOnline(true);

            this.bufferedRack.SetAlias(DeviceConfig);
            this.bufferedRack.RackSetFile = DeviceConfig["RackSetFile"].ToString();
            this.bufferedRack.StartCollection();
            
        }

        /// <summary>
        /// Collector "AF" is preferred as the rack's time source; otherwise the first collector is
        /// used. The time is applied only if that collector reports it can set time.
        /// </summary>
        protected override void ProcessStatusesInner()
        {
            var collector = this.collectors.FirstOrDefault(coll => coll.Id == "AF");
            if (collector.IsNull())
            {
                collector = this.collectors.FirstOrDefault();
            }

            if (collector.IsNotNull() && collector.CanSetTime())
            {
                bufferedRack.SetRackTime(false, collector.GetTime());
            }

            var xcDatabaseName = DeviceConfig["XCFileDatabaseName"];
            var hdDatabaseName = DeviceConfig["HDFileDatabaseName"];
            var isRemoteDataSharing = DeviceConfig["IsRemoteDataSharingEnabled"];


            // Prefers the XC database name, then the HD name, then empty. For example, if XC is
            // null and HD is "DATA", databaseName becomes "DATA".
            var databaseName =xcDatabaseName.IsNotNull()!=true ? hdDatabaseName.IsNotNull()!=true ? String.Empty : hdDatabaseName.ToString() : xcDatabaseName.ToString();

            bool remoteDataSharing = isRemoteDataSharing.IsNotNull() && Convert.ToBoolean(isRemoteDataSharing);
            // remotePath is whatever the last UpdateDeviceInner call set, so it may still be empty
            // here.
            var databaseFileName = Path.Combine(remotePath, databaseName + "." + MediaBase.CMSDBExtension);
            // Front-panel devices ignore the configured names. They always use the DATA_HD file
            // and take the buffered rack's name as the database name.
            if (Device.FrontPanel || Device.PCFrontPanel)
            {
                databaseFileName = Path.Combine(remotePath, "DATA_HD." + MediaBase.CMSDBExtension);
                databaseName = bufferedRack.RackName;
            }

            var currentDeviceName = this.DeviceConfig["DeviceName"].ToString();
            var rackName = this.bufferedRack.RackName;

            // The configured device name follows the rack's reported name; the comparison ignores
            // case, so a case-only difference causes no update.
            if (String.Compare(currentDeviceName, rackName, true) != 0)
            {
                DeviceConfig["DeviceName"] = rackName;
            }

            if (databaseName.IsNotNullOrEmpty())
            {
                //Initialize database in cms database or newer file crc is not the same
                if (remoteDataSharing && RemoteCMSDatabase != null &&
                    databaseName.IsNotNullOrEmpty() && RemoteCMSDatabase.RackName != databaseName)
                {
                    Log.AtInfo(
                        $"Initializing CMS Database from: {RemoteCMSDatabase.DatabaseName} to: {databaseFileName} and rack name from: {RemoteCMSDatabase.RackName} to: {databaseName}");
                    RemoteCMSDatabase.Initialize(databaseFileName, databaseName);
                }
            }

            // If there are no collectors while some device status is Configured, the rack is put
            // into an error state with a translated message.
            if (Collectors.Count == 0)
            {
                if (DeviceConfig.DeviceStatuses.Any(x => x.State == RackConfigurationState.Configured))
                {
                    bufferedRack.SetState(RackConfigurationState.InError,
                        "RackErrorStatus_CollectorsNotConfigured".Translate());
                }
            }
        }

        /// <summary>
        /// Mirrors StartRackInner in reverse: the database goes offline first, then collection
        /// stops.
        /// </summary>
        protected override void StopRackInner()
        {
            Log.AtInfo($"Setting CMS Database: {RemoteCMSDatabase.DatabaseName} offline");
            RemoteCMSDatabase.UpdateOnline(false);
            bufferedRack.StopCollection();
        }

        /// <summary>
        /// The XC folder wins over the HD folder. If neither is set, remotePath keeps its previous
        /// value.
        /// </summary>
        protected override void UpdateDeviceInner(AdapterDeviceRecordView device)
        {
            var deviceXcFolder = device["XCFileFolder"];
            var deviceHdFolder = device["HDFileFolder"];

            if (deviceXcFolder.IsNotNull())
            {
                this.remotePath = deviceXcFolder.ToString();
            }
            else if (deviceHdFolder.IsNotNull())
            {
                this.remotePath = deviceHdFolder.ToString();
            }
        }

        /// <summary>
        /// Every creator gets the buffered rack twice, the database writer and reader, and the
        /// buffer events. The conditionals pass the writer or reader through as-is, or null when it
        /// is absent.
        /// </summary>
        protected override IList<ICollector> CreateCollectorInner(IServiceCollectorCreator collectorCreator, AdapterDeviceRecordView device)
        {
            IList<ICollector> collectorsCreated = new List<ICollector>();

            foreach (var c in collectorCreator.Create(device, this.bufferedRack, this.bufferedRack,
                RemoteCMSDatabaseReaderWriter.Writer.IsNotNull()
                    ? RemoteCMSDatabaseReaderWriter.Writer
                    : null,
                RemoteCMSDatabaseReaderWriter.Reader.IsNotNull()
                    ? RemoteCMSDatabaseReaderWriter.Reader
                    : null, this.RemoteBufferEvents))
            {
                Log.AtInfo(DisplayName, $"Created collector: {c.Id}");

                // Only collectors that raise timestamp events take part in the buffer flush. The
                // handler is recorded only for the first collector with a given id; a later
                // duplicate id stays subscribed but cannot be detached through this map.
                if (c is ICollectorEvents hasEvents)
                {
                    Action<DateTime> timestampAction = timestamp => this.SetCollectorDataTimestamp(c.Id, timestamp);
                    hasEvents.ProcessedDataTimestampEvent += timestampAction;

                    if (!this.processedDateTimestampEventActions.ContainsKey(c.Id))
                    {
                        this.processedDateTimestampEventActions.Add(c.Id, timestampAction);
                    }
                }

                collectorsCreated.Append(c);
            }

            return collectorsCreated;
        }

        /// <summary>
        /// Detaches the stored timestamp handler and drops the collector's last timestamp. This
        /// keeps the map's count matching the collectors again, which the flush check depends on.
        /// </summary>
        protected override void RemoveCollectorInner(ICollector collector)
        {
            if (collector is ICollectorEvents hasEvents)
            {
                if (this.processedDateTimestampEventActions.TryGetValue(collector.Id, out var eventAction))
                {
                    hasEvents.ProcessedDataTimestampEvent -= eventAction;
                    this.processedDateTimestampEventActions.Remove(collector.Id);
                }
            }

            lock (_lock)
            {
                this.collectorLastProcessedTimeMap.Remove(collector.Id);
            }
        }

        /// <summary>
        /// Copies the buffered rack's remote flags into the device configuration when they differ.
        /// Each flag is synced only when its IsAllowed property is true. Both configuration values
        /// must convert to booleans.
        /// </summary>
        protected void UpdateRemoteStatus()
        {
            bool isRemoteConfig = Convert.ToBoolean(DeviceConfig["IsRemoteConfigEnabled"]);
            bool isRemoteDataSharing = Convert.ToBoolean(DeviceConfig["IsRemoteDataSharingEnabled"]);

            var updatedRemoteDS = false;
            var updatedRemoteConfig = false;

            if (IsAllowedToRemote)
            {
                var remoteDS = bufferedRack.IsRemoteEnabled;
                if (remoteDS != isRemoteDataSharing)
                {
                    DeviceConfig["IsRemoteDataSharingEnabled"] = remoteDS;
                    updatedRemoteDS = true;
                }
            }

            if (IsAllowedToRemoteConfig)
            {
                var remoteConfig = bufferedRack.IsRemoteConfigEnabled;
                if (remoteConfig != isRemoteConfig)
                {
                    DeviceConfig["IsRemoteConfigEnabled"] = remoteConfig;
                    updatedRemoteConfig = true;
                }
            }

            // The store is written only when at least one flag changed. The device record and its
            // attributes are updated together.
            if (updatedRemoteDS || updatedRemoteConfig)
            {
                var rackConfigRecords = new List<Record>();
                rackConfigRecords.Add(DeviceConfig.Device);
                rackConfigRecords.Append(DeviceConfig.DeviceAttributes);
                RackStore.UpdateMany(rackConfigRecords);
            }
        }

        /// <summary>
        /// Runs on each status update. It first syncs the remote flags, then reacts to the rack
        /// state, then publishes link statuses. Any exception is logged and swallowed, so a failed
        /// update never reaches the caller.
        /// </summary>
        protected override void UpdateStatusInner(bool isFaulted, string errorString)
        {
            try
            {
                UpdateRemoteStatus();

                var rackComponentId = this.GetRackComponentId();
                var linkStatuses = this.GetComponentStatuses(true);

                // A stopped rack stops all collectors. Otherwise a fault only marks the rack
                // InError with the given text.
                if (this.bufferedRack.GetStatus().State == RackConfigurationState.Stopped)
                {
                    this.collectors.Each(coll => coll.Stop());
                }
                else
                {
                    if (isFaulted)
                    {
                        this.bufferedRack.SetState(RackConfigurationState.InError, errorString);
                    }
                }

                if (linkStatuses.Any())
                {
                    // Front-panel devices publish statuses to diagnostics only when remote time is
                    // available. Each status is stamped with that time, and statuses without a
                    // parent id are skipped.
                    if ((Device.FrontPanel || Device.PCFrontPanel) && RemoteDataTime.HasTime())
                    {
                        IList<Data> frontPanelStatuses = new List<Data>();
                        linkStatuses.Each(s =>
                        {
                            if (s.ParentId != Guid.Empty)
                            {
                                frontPanelStatuses.Add(
                                    new Data
                                    {
                                        Id = s.ParentId,
                                        Status = Convert.ToUInt32(s.Status),
                                        Value = s.Status,
                                        TimeStamp = RemoteDataTime.GetTime()
                                    });
                            }
                        });
                        Diagnostics.Set(Diagnostics.FRONTPANELSTATUSES, frontPanelStatuses);
                    }
                    else
                    {
                        if (this.bufferedRack.GetStatus().State != RackConfigurationState.Stopped)
                        {
                            IList<Record> daemonLinkStatuses = new List<Record>();
                            // All link statuses are OR-ed together, and the rack's own component
                            // gets this combined value. For example, statuses 1 and 4 give the
                            // rack entry 5, while other entries keep their own status.
                            var compositeStatus = 0u;
                            linkStatuses.Each(ls => { compositeStatus |= Convert.ToUInt32(ls.Status); });
                            linkStatuses.Each(ls =>
                            {
                                if (ls.ParentId != Guid.Empty)
                                {
                                    var status = ls.ParentId == rackComponentId
                                        ? compositeStatus
                                        : Convert.ToUInt32(ls.Status);
                                    daemonLinkStatuses.Add(
                                        new Data
                                        {
                                            Id = ls.ParentId,
                                            Status = status,
                                            Value = status,
                                            TimeStamp = DateTime.UtcNow
                                        });
                                }
                            });
                            this.bufferedRack.SetStatus(daemonLinkStatuses);
                        }
                    }

                    // The device status service receives the raw link statuses whenever any exist,
                    // whichever branch ran above.
                    if (this.DeviceStatusService.IsNotNull())
                    {
                        DeviceStatusService.SetStatus(linkStatuses);
                    }
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to update status");
            }
        }

        /// <summary>
        /// Returns an empty Guid when the buffered rack has no status, so no link entry matches the
        /// rack component.
        /// </summary>
        private Guid GetRackComponentId()
        {
            var rackParentStatus = this.bufferedRack.GetStatus();
            return rackParentStatus.IsNotNull() ? rackParentStatus.ParentId : Guid.Empty;
        }

        /// <summary>
        /// The rack's component statuses consist of the buffered rack's status alone.
        /// </summary>
        protected override IList<RackComponentStatus> GetComponentStatusesInner()
        {
            return new List<RackComponentStatus> { this.bufferedRack.GetStatus() };
        }

        /// <summary>
        /// Stores the collector's timestamp under the lock, then checks whether a flush can be
        /// scheduled.
        /// </summary>
        protected void SetCollectorDataTimestamp(String collector, DateTime timestamp)
        {
            lock (_lock)
            {
                collectorLastProcessedTimeMap[collector] = timestamp;
            }

            CheckProcessedDataTimestamp();
        }

        protected void CheckProcessedDataTimestamp()
        {
            // A flush is queued only after every collector has reported at least once. The count
            // comparison relies on the map holding one entry per current collector.
            if (this.collectorLastProcessedTimeMap.Count == this.collectors.Count && this.collectors.Count > 0)
            {
                SchedulerService.Add(SchedulerId, () =>
                {
                    try
                    {
                        // Starting from MaxValue, the loop keeps the earliest reported time. For
                        // example, reports of 10:05 and 10:00 give 10:00, so the buffer is flushed
                        // only up to what every collector has processed.
                        var latestCollectorTimestamp = DateTime.MaxValue;

                        lock (this._lock)
                        {
                            foreach (var value in this.collectorLastProcessedTimeMap)
                            {
                                if (latestCollectorTimestamp > value.Value)
                                {
                                    latestCollectorTimestamp = value.Value;
                                }
                            }
                        }

                        this.bufferedRack.FlushBuffer(latestCollectorTimestamp);
                    }
                    catch (Exception e)
                    {
                        e.Log("Failed to check processed data timestamp");
                    }
                });
            }
        }
    }
}
