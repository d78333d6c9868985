using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Collection;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Setpoint.Core.Model;

namespace Normevex.Core.Service.Adapter
{
    /// <summary>
    /// The buffer of one adapter rack. It indexes the rack's snapshots by sequence number for the
    /// collectors, keeps their data for readers of the rack's database, tells listeners of new data
    /// and events, and holds the newest data time.
    /// </summary>
    public class RackBuffer : ISetpointRackBuffer, ISetpointRackBufferEvents, IDataTime, IBufferedDataRetrieval, IClientService
    {
        #region Private Members
        private readonly object _lock = new object();
        private readonly SortedList<ulong, SnapshotRecord> snapshots = new SortedList<ulong, SnapshotRecord>();
        private readonly BufferService bufferedData;
        private readonly IPoller dataTimePoller;
        private ulong sequenceNumber;
        private DateTime latestTime = DateTime.MinValue;
        private DateTime lastBufferedTime = DateTime.MinValue;
        private DateTime latestTimeAtLastCheck = DateTime.MinValue;
        #endregion

        /// <param name="dataTimePoller">Checks on each tick that new data came since the last one.</param>
        /// <param name="fileContentTime">Sets how far the buffered data may be interpolated.</param>
        public RackBuffer(IPoller dataTimePoller, IFileTimeHelper fileContentTime, IExceptionDeviationHelper excDevHelper, ITransientDetection transientDetection)
        {
            this.dataTimePoller = dataTimePoller;
            bufferedData = new BufferService(fileContentTime, "Rack Buffer");
            ExceptionDeviationHelper = excDevHelper;
            TransientDetection = transientDetection;
            MaxMinutesToBuffer = 1;
        }

        #region Properties
        /// <summary>
        /// Minutes of buffered data kept for readers before the archived time.
        /// </summary>
        public int MaxMinutesToBuffer { get; set; }

        /// <summary>
        /// The compression settings of the rack, for the collectors that read this buffer.
        /// </summary>
        public bool UseExceptionDeviation { get; set; }
        public int AdaptiveRecalculationRateInMinutes { get; set; }
        public int AdaptiveTargetSamplesPerMinute { get; set; }
        public IExceptionDeviationHelper ExceptionDeviationHelper { get; }
        public ITransientDetection TransientDetection { get; }
        #endregion

        #region IClientService
        public void Start()
        {
            dataTimePoller.Loop(CheckDataTime);
            dataTimePoller.Start();
        }

        /// <summary>
        /// A rack that sent no data for a whole poller period has no data time until it sends
        /// again.
        /// </summary>
        private void CheckDataTime()
        {
            lock (_lock)
            {
                if (latestTime == latestTimeAtLastCheck)
                {
                    latestTime = DateTime.MinValue;
                }
                latestTimeAtLastCheck = latestTime;
            }
        }
        #endregion

        #region ISetpointRackBuffer
        public void ResetBuffer()
        {
            lock (_lock)
            {
                snapshots.Clear();
            }
        }

        /// <summary>
        /// Drops the snapshots up to the timestamp, which the collectors have archived, and the
        /// data older than MaxMinutesToBuffer before it.
        /// </summary>
        public void FlushBuffer(DateTime timestamp)
        {
            lock (_lock)
            {
                foreach (var key in snapshots.Where(s => s.Value.SnapshotTime <= timestamp).Select(s => s.Key).ToList())
                {
                    snapshots.Remove(key);
                }
            }
            bufferedData.Flush(timestamp.ToUniversalTime().AddMinutes(-MaxMinutesToBuffer), new List<IBufferedDataWriter>(), null);
        }

        public ulong GetCurrentSequenceNumber()
        {
            lock (_lock)
            {
                return sequenceNumber;
            }
        }

        /// <summary>
        /// A new configuration starts an empty buffer.
        /// </summary>
        public void SetConfiguration(IList<Record> newConfigRecords, ISetpointRackRecord rackRecordService, ISetpointRackRecordEvents rackRecordEvents)
        {
            ResetBuffer();
            bufferedData.SetConfig(newConfigRecords.ToStream());
        }

        /// <summary>
        /// The snapshots after fromTime up to toTime, oldest first, at most maxCount.
        /// </summary>
        public IList<SnapshotRecord> GetBufferedData(DateTime fromTime, DateTime toTime, int maxCount)
        {
            lock (_lock)
            {
                return snapshots.Values.Where(s => s.SnapshotTime > fromTime && s.SnapshotTime <= toTime).Take(maxCount).ToList();
            }
        }

        public int GetBufferedDataCount(DateTime fromTime)
        {
            lock (_lock)
            {
                return snapshots.Values.Count(s => s.SnapshotTime > fromTime);
            }
        }

        /// <summary>
        /// The first snapshot at or after the sequence id, or null when there is none yet.
        /// </summary>
        public SnapshotRecord GetRecords(ulong sequenceId)
        {
            lock (_lock)
            {
                return snapshots.Values.FirstOrDefault(s => s.SequenceId >= sequenceId);
            }
        }

        /// <summary>
        /// Gives the records the next sequence number, timed when they are buffered by this
        /// computer's clock (the clock the collectors count their writes by), each later than the
        /// last: a collector asking for the snapshots after the last one it fetched then gets every
        /// later one, although the rack's values come a second or two after their own time, behind
        /// the collectors' status records timed now. The newest record time (now when none has
        /// one) is the data time. The snapshot is kept until FlushBuffer drops it as archived.
        /// </summary>
        public void AddSnapshot(IList<Record> records)
        {
            if (records.IsNull() || !records.Any())
            {
                return;
            }
            var times = records.OfType<IRecordTime>().Select(r => r.GetRecordTime(false)).ToList();
            var snapshotTime = times.Any() ? times.Max() : DateTime.UtcNow;
            lock (_lock)
            {
                var now = DateTime.Now;
                lastBufferedTime = now > lastBufferedTime ? now : lastBufferedTime.AddTicks(1);
                snapshots[++sequenceNumber] = new SnapshotRecord { SequenceId = sequenceNumber, SnapshotTime = lastBufferedTime, SnapshotRecords = records.ToList() };
            }
            bufferedData.BufferData(records, false, false, true);

            var events = records.OfType<EventView>().ToList();
            if (events.Any())
            {
                HasNewEvents(events);
            }
            if (times.Any())
            {
                SetLatestTime(snapshotTime);
                HasNewData(records.Where(r => r is IRecordTime).Select(r => r.Id).Distinct().ToList(), snapshotTime);
            }
        }

        public void Register()
        {
        }

        public void HeartBeat()
        {
        }
        #endregion

        #region ISetpointRackBufferEvents
        public event Action<IList<Guid>, DateTime> HasNewDataEvent;
        public event Action<IList<EventView>> HasNewEventsEvent;

        public void HasNewData(IList<Guid> newDataList, DateTime timestamp)
        {
            HasNewDataEvent?.Invoke(newDataList, timestamp);
        }

        public void HasNewEvents(IList<EventView> newEventList)
        {
            HasNewEventsEvent?.Invoke(newEventList);
        }

        public void RegisterEvents(IService serviceEvents)
        {
        }
        #endregion

        #region IDataTime
        public bool HasTime()
        {
            lock (_lock)
            {
                return latestTime != DateTime.MinValue;
            }
        }

        public DateTime GetTime()
        {
            lock (_lock)
            {
                return latestTime;
            }
        }

        public void SetLatestTime(DateTime timestamp)
        {
            lock (_lock)
            {
                if (timestamp > latestTime)
                {
                    latestTime = timestamp;
                }
            }
        }
        #endregion

        #region IBufferedDataRetrieval
        public string DatabaseName => bufferedData.DatabaseName;
        public string RackName => bufferedData.RackName;
        public string Error => bufferedData.Error;
        public void Initialize(string databaseName, string rackName) => bufferedData.Initialize(databaseName, rackName);
        public void CloseReader() => bufferedData.CloseReader();
        public bool IsActive() => bufferedData.IsActive();
        public IList<Record> GetConfiguration() => bufferedData.GetConfiguration();
        public IList<TimeSeriesData> GetValue(CrashFileTypes fileType, IList<CacheId> idList, DateTime sampleTimeUtc) => bufferedData.GetValue(fileType, idList, sampleTimeUtc);
        public IList<TimeSeriesData> GetValues(CrashFileTypes fileType, IList<CacheId> idList, DateTime startTimeUtc, DateTime endTimeUtc, int maxValues, DataRetrievalAlgorithm algorithm, CancellationTokenSource cancelToken)
            => bufferedData.GetValues(fileType, idList, startTimeUtc, endTimeUtc, maxValues, algorithm, cancelToken);
        public int GetValueCount(CrashFileTypes fileType, CacheId id, DateTime startTimeUtc, DateTime endTimeUtc) => bufferedData.GetValueCount(fileType, id, startTimeUtc, endTimeUtc);
        public DateTime GetMinDataTime(CrashFileTypes fileType, IList<CacheId> idList, DateTime startTimeRangeUtc, DateTime endTimeRangeUtc) => bufferedData.GetMinDataTime(fileType, idList, startTimeRangeUtc, endTimeRangeUtc);
        public IList<string> GetInformationItems() => bufferedData.GetInformationItems();
        public MemoryStream GetInformation(string itemName) => bufferedData.GetInformation(itemName);
        public IList<Range<DateTime>> GetFileIntervals(in Guid<IAsset> rackId) => bufferedData.GetFileIntervals(rackId);
        #endregion
    }
}
