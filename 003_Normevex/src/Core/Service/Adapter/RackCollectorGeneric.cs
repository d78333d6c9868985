/*
 * Drives one rack's data collection through a buffered rack and tracks how far each collector has
 * processed, so the buffer is flushed only up to a point every collector has reached. Collectors
 * built by the creators receive the buffered rack, the remote database reader and writer, and the
 * buffer events. Those that raise a processed-timestamp event are subscribed, and each report
 * updates a per-collector time map under a lock. Once every collector has reported, a scheduled
 * job flushes the buffer at the oldest reported time. Statuses go either to front-panel
 * diagnostics or into the buffered rack as records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Collection;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.Service.Adapter
{
    public class RackCollectorGeneric : RackCollector, IDeviceCollectorOnline
    {
        public ISetpointRackBufferEvents RemoteBufferEvents { get; private set; }

        public IDataTime RemoteDataTime { get; private set; }

        public ISetpointRackRecordEvents RemoteRackEvents { get; private set; }

        public CMSDatabase RemoteCMSDatabase { get; private set; }

        /// <summary>
        /// Pairs the remote database with its historical writer; CreateCollectorInner hands this
        /// pair's Writer and Reader to every collector creator.
        /// </summary>
        public ReaderWriterPair RemoteCMSDatabaseReaderWriter { get; private set; }

        private readonly Collection.BufferedRack bufferedRack;
        private readonly IDataTime dataTime;
        private readonly ISetpointRackBufferEvents bufferEvents;

        /// <summary>
        /// Last processed time per collector id; writes and the minimum scan in
        /// CheckProcessedDataTimestamp take _lock.
        /// </summary>
        private readonly IDictionary<string, DateTime> collectorLastProcessedTimeMap = new Dictionary<string, DateTime>();
        /// <summary>
        /// Keeps each subscribed handler by collector id so RemoveCollectorInner can unsubscribe
        /// the very same delegate instance, since a newly built lambda would not match.
        /// </summary>
        private readonly Dictionary<string, Action<DateTime>> processedDateTimestampEventActions = new Dictionary<string, Action<DateTime>>();

        public RackCollectorGeneric(Guid id, IEnumerable<IServiceCollectorCreator> rackCollectorCreators, Collection.BufferedRack bufferedRack, IStore rackConfigStore, IDeviceStatus deviceStatusService, IPoller rackStatusPoller, ISetpointRackBufferEvents bufferEvents, IDataTime dataTime, CMSDatabase remoteDatabase, CMSHistoricalDatabaseWriter remoteWriter, Domain.Service.AdapterDeviceRecordView deviceConfig)
            : base(id, deviceConfig, rackStatusPoller, rackCollectorCreators, rackConfigStore, deviceStatusService)
        {
            // A null buffered rack or data time fails construction; bufferEvents, remoteDatabase
            // and remoteWriter are not checked here.
            bufferedRack.IsNull().Throws<NullReferenceException>("Did not provide buffered rack");
            dataTime.IsNull().Throws<NullReferenceException>("Did not provide data time");
            this.dataTime = dataTime;
            this.bufferEvents = bufferEvents;
            this.bufferedRack = bufferedRack;
            RemoteDataTime = dataTime;
            RemoteCMSDatabase = remoteDatabase;
            RemoteCMSDatabaseReaderWriter = new ReaderWriterPair(remoteDatabase, remoteWriter);
            RemoteBufferEvents = bufferEvents;

            // Convert.ToBoolean gives false for null, accepts True or False in any case for a
            // string, and throws FormatException for any other string.
            var collectionEnabled = Convert.ToBoolean(deviceConfig["CollectionEnabled"]);
            RemoteCMSDatabase.UpdateOnline(collectionEnabled);
        }

        protected override void DisposeInner()
        {
            try
            {
                // A failing Stop is logged rather than rethrown, so disposal continues.
                bufferedRack.Stop();
            }
            catch (Exception ex)
            {
                ex.Log("Failed to dispose of rack collector");
            }
        }

        protected override void StartRackInner()
        {
            // The alias must be set from the device config before collection starts.
            bufferedRack.SetAlias(DeviceConfig);
            bufferedRack.StartCollection();
        }

        protected override void ProcessStatusesInner()
        {
            // A Configured status with zero collectors is treated as a contradiction and puts the
            // rack InError; with collectors present, nothing is checked.
            if (Collectors.Count == 0)
            {
                if (DeviceConfig.DeviceStatuses.Any(x => x.State == RackConfigurationState.Configured))
                {
                    //Something is wrong, since there are no collectors although a status says we are configured.
                    bufferedRack.SetState(RackConfigurationState.InError, "RackErrorStatus_CollectorsNotConfigured".Translate());
                }
            }
        }

        protected override void StopRackInner()
        {
            bufferedRack.StopCollection();
        }

        protected override void UpdateDeviceInner(AdapterDeviceRecordView device)
        {
        }

        /// <summary>
        /// Replaces the collector's earlier time with the new one, then tries a flush.
        /// </summary>
        protected void SetCollectorDataTimestamp(string collector, DateTime timestamp)
        {
            lock (@_lock)
            {
                collectorLastProcessedTimeMap[collector] = timestamp;
            }
            CheckProcessedDataTimestamp();
        }

        protected override IList<ICollector> CreateCollectorInner(IServiceCollectorCreator collectorCreator, Domain.Service.AdapterDeviceRecordView device)
        {
            IList<ICollector> newCollectors = new List<ICollector>();
            foreach (var collector in collectorCreator.Create(device, bufferedRack, bufferedRack, RemoteCMSDatabaseReaderWriter.Writer, RemoteCMSDatabaseReaderWriter.Reader, RemoteBufferEvents))
            {
                Log.AtInfo(DisplayName, "Created collector: " + collector.Id);
                if (collector is ICollectorEvents collectorEvent)
                {
                    // The local function captures this collector's id, so each collector's reports
                    // land under its own key in the time map.
                    void ProcessDataTimestampEvent(DateTime timestamp) => SetCollectorDataTimestamp(collector.Id, timestamp);
                    collectorEvent.ProcessedDataTimestampEvent += ProcessDataTimestampEvent;
                    // Add throws if a collector with the same id was already subscribed and not
                    // yet removed.
                    processedDateTimestampEventActions.Add(collector.Id, ProcessDataTimestampEvent);
                }
                newCollectors.Append(collector);
            }
            return newCollectors;
        }

        protected override void RemoveCollectorInner(ICollector collector)
        {
            // Unsubscribes with the stored delegate and drops the collector's time, so later flush
            // checks no longer wait on it.
            if (collector is ICollectorEvents collectorEvent && processedDateTimestampEventActions.TryGetValue(collector.Id, out Action<DateTime> action))
            {
                collectorEvent.ProcessedDataTimestampEvent -= action;
                processedDateTimestampEventActions.Remove(collector.Id);
            }
            lock (@_lock)
            {
                collectorLastProcessedTimeMap.Remove(collector.Id);
            }
        }

        protected void CheckProcessedDataTimestamp()
        {
            // Flushes only when the time map holds as many entries as there are collectors and
            // there is at least one; e.g. with 3 collectors, nothing happens until the third has
            // reported.
            if (collectorLastProcessedTimeMap.Count == collectors.Count && collectors.Count > 0)
            {
                // The flush is queued on the scheduler under SchedulerId instead of running inside
                // the event handler.
                SchedulerService.Add(SchedulerId, () =>
                {
                    try
                    {
                        // Minimum across collectors, starting from MaxValue: reported times 5, 2
                        // and 7 flush the buffer at 2, the point all three have passed.
                        DateTime minTimestamp = DateTime.MaxValue;
                        lock (@_lock)
                        {
                            foreach (var val in collectorLastProcessedTimeMap)
                            {
                                if (minTimestamp > val.Value)
                                {
                                    minTimestamp = val.Value;
                                }
                            }
                        }
                        // FlushBuffer runs after the lock is released; only the scan is locked.
                        bufferedRack.FlushBuffer(minTimestamp);
                    }
                    catch (Exception ex)
                    {
                        ex.Log("Failed to check processed data timestamp");
                    }
                });
            }
        }

        protected override void UpdateStatusInner(bool isFaulted, string errorString)
        {
            Guid rackComponentId;
            try
            {
                //Get the rack component id of the rack.
                rackComponentId = GetRackComponentId();
                var statusStates = GetComponentStatuses(true);
                //Get the statuses of a rack and check them all to see if there are any errors...
                if (bufferedRack.GetStatus().State == RackConfigurationState.Stopped)
                {
                    //Just make sure that all collectors are OFF since we are supposed to be stopped.
                    collectors.Each(coll => coll.Stop());
                }
                else if (isFaulted)
                {
                    bufferedRack.SetState(RackConfigurationState.InError, errorString);
                }
                // With no component statuses, nothing is published and DeviceStatusService is not
                // updated.
                if (!statusStates.Any())
                {
                    return;
                }

                // A front panel or PC front panel marks the device as a VC8K here; if dataTime has
                // no time yet, it falls through to the data path instead.
                var isVc8k = CommunicationDevice.Device.FrontPanel || CommunicationDevice.Device.PCFrontPanel;
                if (isVc8k && dataTime.HasTime())
                {
                    //If we are a VC8K, process the statuses only.  We shouldn't be processing rack configured and linked
                    //statuses since they are not actual alarms.
                    IList<Data> frontPanelStatuses = new List<Data>();
                    statusStates.Each(s =>
                    {
                        // Statuses with an empty ParentId are skipped in both branches.
                        if (s.ParentId != Guid.Empty)
                        {
                            frontPanelStatuses.Add(new Data
                            {
                                Id = s.ParentId,
                                Status = Convert.ToUInt32(s.Status),
                                Value = s.Status,
                                TimeStamp = dataTime.GetTime()
                            });
                        }
                    });
                    // Front-panel statuses carry the device time from dataTime, while the data
                    // path below stamps UTC now.
                    Client.Diagnostics.Set(Client.Diagnostics.FRONTPANELSTATUSES, frontPanelStatuses);
                }
                else
                {
                    //Otherwise send status through the data path
                    if (bufferedRack.GetStatus().State != RackConfigurationState.Stopped)
                    {
                        IList<Record> linkStatuses = new List<Record>();
                        // OR of every status, so the rack component shows any bit set on any
                        // component; e.g. statuses 0x1 and 0x4 give 0x5.
                        var compositeStatus = 0u;
                        statusStates.Each(ls =>
                        {
                            compositeStatus |= Convert.ToUInt32(ls.Status);
                        });

                        statusStates.Each(ls =>
                        {
                            if (ls.ParentId != Guid.Empty)
                            {
                                //If the statuses are for the Rack component, we need to publish a composite status.
                                uint status = ls.ParentId == rackComponentId ? compositeStatus : Convert.ToUInt32(ls.Status);
                                // Only the entry whose ParentId equals the rack component id
                                // carries the composite; every other entry uses its own status as
                                // both Status and Value.
                                linkStatuses.Add(new Data
                                {
                                    Id = ls.ParentId,
                                    Status = status,
                                    Value = status,
                                    TimeStamp = DateTime.UtcNow
                                });
                            }
                        });

                        // Only reached when the rack is not stopped, so a stopped rack publishes
                        // no status records.
                        bufferedRack.SetStatus(linkStatuses);
                    }
                }
                //We also just need to track all rack component statuses.
                if (DeviceStatusService.IsNotNull())
                {
                    // All statuses, including those with an empty ParentId, go to the device
                    // status service when one is set.
                    DeviceStatusService.SetStatus(statusStates);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from GetRackComponentId, is logged and not
                // rethrown.
                ex.Log("Failed to update status");
            }
        }

        private Guid GetRackComponentId()
        {
            var deviceStatus = bufferedRack.GetStatus();
            // A null status gives Guid.Empty; since empty ParentIds are skipped, no record then
            // receives the composite.
            return deviceStatus.IsNotNull() ? deviceStatus.ParentId : Guid.Empty;
        }

        protected override IList<RackComponentStatus> GetComponentStatusesInner()
        {
            // Reports a single status: the buffered rack's own.
            var rackStatus = new RackComponentStatus[] { bufferedRack.GetStatus() };
            return new List<RackComponentStatus>(rackStatus);
        }
    }
}
