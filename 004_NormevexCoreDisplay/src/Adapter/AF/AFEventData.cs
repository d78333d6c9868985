using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Domain;
using Normevex.Core.Client;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.CMS;

namespace Normevex.CoreDisplay.Adapter.AF
{
    /// <summary>
    /// Gathers event views into one event series keyed by the rack id found in Initialize.
    /// </summary>
    public class AFEventData : IAFData
    {
        private Guid rackId;

        /// <summary>
        /// If true, no events will be added to the cache
        /// </summary>
        public bool NoEventFrames { get; set; }

        /// <summary>
        /// Initializes this AF data intake service
        /// </summary>
        /// <param name="configRecords">List of config records</param>
        /// <param name="adaptiveException">Current adaptive subscription service</param>
        /// <param name="piException">Current pi subscription service</param>
        /// <param name="lastTimestampMap">Last Timestamp Map</param>
        /// <param name="afManager">AF Manager</param>
        public void Initialize(IList<Record> configRecords, IExceptionDeviationService adaptiveException, IExceptionDeviationService piException, IDictionary<Guid, Tuple<long, DateTime>> lastTimestampMap, IAFManager afManager)
        {
            // Get rack Id of slot2 rack
            var slot2RackId = Guid.Empty;
            // Picks the first SystemRecord whose module sits in UI slot 2; with none, events are
            // keyed by Guid.Empty.
            var slot2 = configRecords.OfType<SystemRecord>().FirstOrDefault(sysRec => configRecords.OfType<Module>().FirstOrDefault(m => m.Id == sysRec.ModuleId && m.SlotNumberUI == 2) != null);
            if (slot2 != null)
            {
                slot2RackId = slot2.Id;
            }

            rackId = slot2RackId;
        }

        /// <summary>
        /// Processes Event Data
        /// </summary>
        /// <param name="dataRecords">List of data records</param>
        /// <param name="compressedData">List of compressed TimeSeriesData records</param>
        /// <param name="uncompressedData">List of uncompressed TimeSeriesData records</param>
        /// <param name="displayName">Display Name</param>
        /// <param name="forceProcessing">Flag forcing data processing even if observed</param>
        /// <returns>DateTime range</returns>
        public Range<DateTime> ProcessData(IList<Record> dataRecords, IList<TimeSeriesData> compressedData, IList<TimeSeriesData> uncompressedData, string displayName, bool forceProcessing)
        {
            var eventViewList = dataRecords.OfType<EventView>().ToList();
            if (!eventViewList.Any() || NoEventFrames)
            {
                // No Events to process
                return new Range<DateTime>(DateTime.MaxValue, DateTime.MinValue);
            }

            // Process event records
            Diagnostics.IncrementResetMapBy(displayName + " EventCount", eventViewList.Count);
            // All events of one call share one series with one timestamp, each point keeping the
            // whole event record as its description.
            var hasEventData = new TimeSeriesData(new CacheId(rackId, DataReference.HasEvent), Range<DateTime>.Create(DateTime.UtcNow, DateTime.UtcNow), DateTime.UtcNow) { Points = new List<NormevexValue>() };
            foreach (var eventData in eventViewList)
            {
                // The "Value" column is written as 0; the event record is kept as the description.
                hasEventData.Points.Add(new NormevexValue(eventData.TimeStamp, 0, (uint)DataStatus.Valid) { Description = eventData });
            }

            // Events are currently expected only to appear in primary
            uncompressedData.Add(hasEventData);

            // Extent Compatibility -> Report an empty time range
            return new Range<DateTime>(DateTime.MaxValue, DateTime.MinValue);
        }

        /// <summary>
        /// Extent Compatibility -> NA
        /// Note: Events data are part of ProcessData as events
        /// </summary>
        /// <param name="dataTime">Data time</param>
        /// <param name="compressedData">List of compressed TimeSeriesData records</param>
        /// <param name="uncompressedData">List of uncompressed TimeSeriesData records</param>
        /// <param name="displayName">Display Name</param>
        public void PostProcessData(Range<DateTime> dataTime, IList<TimeSeriesData> compressedData, IList<TimeSeriesData> uncompressedData, string displayName)
        {
            // NOP
        }
    }
}
