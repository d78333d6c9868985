using Normevex.Core.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.DataRecords;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.CoreDisplay.Adapter.AF
{
    /// <summary>
    /// Wraps the Data Record AF Element
    /// </summary>
    public class AFDataRecord : IAFData
    {
        /// <summary>
        /// Holds the last timestamp per record id; replaced by the shared map in Initialize.
        /// </summary>
        private IDictionary<Guid, Tuple<long, DateTime>> lastValueTimestamp = new Dictionary<Guid, Tuple<long, DateTime>>();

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
            lastValueTimestamp = lastTimestampMap;
        }

        /// <summary>
        /// Processes AF Data Records
        /// </summary>
        /// <param name="dataRecords">List of data records</param>
        /// <param name="compressedData">List of compressed TimeSeriesData records</param>
        /// <param name="uncompressedData">List of uncompressed TimeSeriesData records</param>
        /// <param name="displayName">Display Name</param>
        /// <param name="forceProcessing">Flag forcing data processing even if observed</param>
        /// <returns>NA: returning default range of DateTimes</returns>
        public Range<DateTime> ProcessData(IList<Record> dataRecords, IList<TimeSeriesData> compressedData, IList<TimeSeriesData> uncompressedData, string displayName, bool forceProcessing)
        {
            foreach (var rec in dataRecords.OfType<Data>())
            {
                // Retrieve last timestamp
                Tuple<long, DateTime> previousSampleTimestamp;
                // Forwards a record when its id is new, its timestamp is later than the stored
                // one, or processing is forced; equal or older timestamps are skipped.
                if (!lastValueTimestamp.TryGetValue(rec.Id, out previousSampleTimestamp) || !(previousSampleTimestamp.Item2 >= rec.TimeStamp) || forceProcessing)
                {
                    // Forward data pushed into cache pipeline.
                    compressedData.Add(new TimeSeriesData(new CacheId(rec.Id, Normevex.Core.Domain.CMS.DataReference.HasHeartbeat), Range<DateTime>.Create(DateTime.UtcNow, DateTime.UtcNow), DateTime.UtcNow) { Points = new List<NormevexValue>{ new NormevexValue(rec.TimeStamp, 0, (uint)DataStatus.Valid) } });
                    compressedData.Add(new TimeSeriesData(new CacheId(rec.Id, Normevex.Core.Domain.CMS.DataReference.HasStatus), Range<DateTime>.Create(DateTime.UtcNow, DateTime.UtcNow), DateTime.UtcNow) { Points = new List<NormevexValue>{ new NormevexValue(rec.TimeStamp, rec.Status, (uint)DataStatus.Valid) } });
                    // The long part is stored as 0 here, unlike the fast-trend path, so only the
                    // DateTime part is compared.
                    lastValueTimestamp[rec.Id] = Tuple.Create((long)0, rec.TimeStamp);
                }
            }

            // Extent Compatibility -> Report an empty time range
            return new Range<DateTime>(DateTime.MaxValue, DateTime.MinValue);
        }

        /// <summary>
        /// Extent Compatibility -> NA
        /// Note: Data records are processed in ProcessData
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
