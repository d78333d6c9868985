/*
 * Adds rack and service heartbeat series and startup waveform series to the data lists that a
 * processing pass builds. Initialize must run first: it picks the rack id, builds a two-way map of
 * paired waveform measurements, and adopts the caller's last-timestamp dictionary, which this
 * class then updates in place. ProcessData adds nothing; PostProcessData does the work. On the
 * first pass that carries any data it adds one-time startup series, and on each pass that ends
 * later than the last end recorded for the rack it adds an available heartbeat pair. Earlier
 * heartbeats are read from the IAFManager to judge how old they are.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.CoreDisplay.Adapter.AF
{
    public class AFHeartbeatData : IAFData
    {
        /// <summary>
        /// These are the point values written to heartbeat series: 1 means available and -1 means
        /// unavailable.
        /// </summary>
        public const int RackAvailable = 1;
        public const int RackUnavailable = -1;
        private Guid rackId;
        /// <summary>
        /// These tick tolerances set how far a stored heartbeat may lag before it counts as out of
        /// date: one for the rack heartbeat and one for the service heartbeat, which uses
        /// Guid.Empty.
        /// </summary>
        private readonly long rackDropoutTickTolerance;
        private readonly long serviceDropoutTickTolerance;
        /// <summary>
        /// Maps each waveform measurement id to its paired measurement id, in both directions.
        /// </summary>
        private IDictionary<Guid, Guid> syncWaveformPairs = new Dictionary<Guid, Guid>();
        /// <summary>
        /// Holds, per id, the start ticks and end time of the last value written; in this class it
        /// is keyed by the rack id.
        /// </summary>
        private IDictionary<Guid, Tuple<long, DateTime>> lastValueTimestamp = new Dictionary<Guid, Tuple<long, DateTime>>();
        private IAFManager afManager;
        /// <summary>
        /// Stays true until the first PostProcessData pass that has data, and is set again by each
        /// Initialize.
        /// </summary>
        private bool isStartingUp = true;

        public AFHeartbeatData(long rackDropoutTickTolerance, long serviceDropoutTickTolerance)
        {
            this.rackDropoutTickTolerance = rackDropoutTickTolerance;
            this.serviceDropoutTickTolerance = serviceDropoutTickTolerance;
        }

        public void Initialize(IList<Record> configRecords, IExceptionDeviationService adaptiveException, IExceptionDeviationService piException, IDictionary<Guid, Tuple<long, DateTime>> lastTimestampMap, IAFManager afManager)
        {
            // The rack id is the id of the first SystemRecord whose module sits in UI slot 2.
            // Without such a record the rack id stays Guid.Empty, the same id the service
            // heartbeat uses.
            var localRackId = Guid.Empty;
            isStartingUp = true;
            this.afManager = afManager;

            var systemRecord = configRecords
                .OfType<SystemRecord>()
                .FirstOrDefault(sysRec =>
                {
                    var module = configRecords.OfType<Module>().FirstOrDefault(m => m.Id == sysRec.ModuleId && m.SlotNumberUI == 2);

                    return module != null;
                });

            if (systemRecord != null)
            {
                localRackId = systemRecord.Id;
            }

            rackId = localRackId;
            syncWaveformPairs = GetWaveformPairs(configRecords);

            // The dictionary is held by reference, so updates made here are visible to the caller
            // and to anything else that shares it.
            lastValueTimestamp = lastTimestampMap;
        }

        public Range<DateTime> ProcessData(IList<Record> dataRecords, IList<TimeSeriesData> compressedData, IList<TimeSeriesData> uncompressedData, string displayName, bool forceProcessing)
        {
            // Returns an inverted range, with start after end, and adds no data; heartbeat output
            // depends only on the range passed to PostProcessData.
            return new Range<DateTime>(DateTime.MaxValue, DateTime.MinValue);
        }

        public void PostProcessData(Range<DateTime> dataTime, IList<TimeSeriesData> compressedData, IList<TimeSeriesData> uncompressedData, string displayName)
        {
            // Startup output waits for a pass with at least one series. An empty pass leaves
            // isStartingUp set, so the next pass tries again.
            if (isStartingUp && compressedData.Count + uncompressedData.Count > 0)
            {
                compressedData.Insert(0, StartHeartbeat(rackId, new DateTime(dataTime.Start.Ticks - 20000L/* Subtract 2 ms*/, DateTimeKind.Utc), rackDropoutTickTolerance));
                // Both inserts go to index 0, so the service heartbeat ends up first and the rack
                // heartbeat, stamped 2 ms earlier, comes second.
                compressedData.Insert(0, StartHeartbeat(Guid.Empty, new DateTime(dataTime.Start.Ticks, DateTimeKind.Utc), serviceDropoutTickTolerance));
                var startupValues = GetStartupWaveformValues(dataTime.Start);
                for (var i = 0; i < startupValues.Count; i++)
                {
                    uncompressedData.Insert(i, startupValues[i]);
                }
                isStartingUp = false;
            }

            // Heartbeats are appended only when the rack has no recorded end or the recorded end
            // is earlier than this pass's end. For example, a recorded end of 10:00:05 with a pass
            // end of 10:00:07 emits a heartbeat, while equal ends emit nothing. Both series carry
            // one available point at dataTime.End, and the recorded end then moves to that time.
            if (!lastValueTimestamp.TryGetValue(rackId, out var tuple) || tuple.Item2 < dataTime.End)
            {
                compressedData.Add(new TimeSeriesData(new CacheId(rackId, DataReference.HasHeartbeat), dataTime, dataTime.End)
                { Points = new List<NormevexValue> { new NormevexValue(dataTime.End, RackAvailable, (uint)DataStatus.Valid) } });
                compressedData.Add(new TimeSeriesData(new CacheId(Guid.Empty, DataReference.HasHeartbeatAttribute), dataTime, dataTime.End)
                { Points = new List<NormevexValue> { new NormevexValue(dataTime.End, RackAvailable, (uint)DataStatus.Valid) } });
                lastValueTimestamp[rackId] = Tuple.Create(dataTime.End.Ticks, dataTime.End);
                Diagnostics.IncrementResetMapBy(displayName + " SnapshotsIncrementingRackHeartBeat", 1);
            }
        }

        /// <summary>
        /// For every channel with a pair, the mapping is recorded both ways when both its own and
        /// its paired waveform measurements exist. If an id is already present, its first mapping
        /// is kept.
        /// </summary>
        private static IDictionary<Guid, Guid> GetWaveformPairs(IList<Record> configRecords)
        {
            IDictionary<Guid, Guid> pairs = new Dictionary<Guid, Guid>();
            foreach (var channel in configRecords.OfType<Channel>().ToList())
            {
                var pairChannel = ChannelPairHelper.GetPairForThisChannel(channel, configRecords, true);

                if (pairChannel != null)
                {
                    var waveformMeasurement = CoreConfigurationHelper.GetWaveformMeasurement(channel, configRecords, true);
                    var pairWaveformMeasurement = CoreConfigurationHelper.GetWaveformMeasurement(pairChannel, configRecords, true);

                    if (waveformMeasurement != null && pairWaveformMeasurement != null)
                    {
                        if (!pairs.ContainsKey(waveformMeasurement.Id))
                        {
                            pairs.Add(waveformMeasurement.Id, pairWaveformMeasurement.Id);
                        }
                        if (!pairs.ContainsKey(pairWaveformMeasurement.Id))
                        {
                            pairs.Add(pairWaveformMeasurement.Id, waveformMeasurement.Id);
                        }
                    }
                }
            }
            return pairs;
        }

        private TimeSeriesData StartHeartbeat(Guid id, DateTime timestamp, long toleranceTicks)
        {
            var heartbeatData = UpdateHeartbeat(id, timestamp, toleranceTicks);
            heartbeatData.Points.Append(GetRackStatusAvailableValue(timestamp));

            return heartbeatData;
        }

        /// <summary>
        /// Only keys that the manager knows for the rack but holds no data for get a series: three
        /// valid points at the given timestamp with fixed values, keyed by the measurement id.
        /// Without a manager the result is empty. The range and time of each series are the current
        /// UTC time, not the timestamp.
        /// </summary>
        private IList<TimeSeriesData> GetStartupWaveformValues(DateTime timestamp)
        {
            var result = new List<TimeSeriesData>();

            foreach (var item in syncWaveformPairs)
            {
                if (afManager != null && afManager.HasId(rackId, item.Key) && !afManager.HasData(rackId, item.Key))
                {
                    var points = new List<NormevexValue>
                    {
                        new NormevexValue(timestamp, 810000, (uint)DataStatus.Valid),
                        new NormevexValue(timestamp, 810001, (uint)DataStatus.Valid),
                        new NormevexValue(timestamp, 810002, (uint)DataStatus.Valid)
                    };

                    result.Add(new TimeSeriesData(new CacheId(item.Key, DataReference.HasWaveformData), Range<DateTime>.Create(DateTime.UtcNow, DateTime.UtcNow), DateTime.UtcNow)
                    { Points = points });
                }
            }

            return result;
        }

        private TimeSeriesData UpdateHeartbeat(Guid id, DateTime timestamp, long toleranceTicks)
        {
            // Guid.Empty selects the service heartbeat attribute reference, and any other id
            // selects the rack heartbeat reference. The series starts with no points and a
            // zero-width range at the timestamp.
            TimeSeriesData updatedHeartbeatStatus = new TimeSeriesData(
                new CacheId(id, id == Guid.Empty ? DataReference.HasHeartbeatAttribute : DataReference.HasHeartbeat),
                Range<DateTime>.Create(timestamp, timestamp), timestamp)
            {
                Points = new List<NormevexValue>()
            };

            var lastStatus = GetLastStatus(id);
            var lastStatusPoints = lastStatus?.Points;
            // If there is no stored heartbeat, or the stored one has no points, no comparison is
            // made.
            if (lastStatusPoints != null
                && lastStatusPoints.Count > 0)
            {
                var lastStatusTimestamp = lastStatus.Points.Last().TimeValue;
                // The time of the last stored point is compared with the new timestamp, and a gap
                // beyond the tolerance is logged at debug level.
                if (IsOutOfDate(timestamp, lastStatusTimestamp, toleranceTicks))
                {
                    Log.AtDebug(id + " Last Status Time: " + lastStatusTimestamp + " Compare (Now) Time: " + timestamp);
                    updatedHeartbeatStatus.Points.Append(GetRackStatusUnavailableValue(lastStatusTimestamp.AddMilliseconds(2)));
                }
            }

            return updatedHeartbeatStatus;
        }

        private static IList<NormevexValue> GetRackStatusAvailableValue(DateTime timestamp)
        {
            return new List<NormevexValue> { new NormevexValue(timestamp, RackAvailable, (uint)DataStatus.Valid) };
        }

        private static IList<NormevexValue> GetRackStatusUnavailableValue(DateTime timestamp)
        {
            return new List<NormevexValue> { new NormevexValue(timestamp, RackUnavailable, (uint)DataStatus.Valid) };
        }

        /// <summary>
        /// Returns null when there is no manager or when the manager does not know the id for this
        /// rack.
        /// </summary>
        private TimeSeriesData GetLastStatus(Guid id)
        {
            TimeSeriesData ret = null;
            if (afManager != null && afManager.HasId(rackId, id))
            {
                ret = afManager.GetHeartbeat(rackId, id);
            }
            return ret;
        }

        private static bool IsOutOfDate(DateTime timestamp, DateTime lastStatusTime, long toleranceTicks)
        {
            // Both times are converted to local time before their ticks are compared. Out of date
            // means the last time is more than toleranceTicks before the timestamp. With
            // 50,000,000 ticks (5 s) and a timestamp of 12:00:10, a last time of 12:00:04 is out
            // of date but 12:00:06 is not.
            return lastStatusTime.ToLocalTime().Ticks < timestamp.ToLocalTime().Ticks - toleranceTicks;
        }
    }
}
