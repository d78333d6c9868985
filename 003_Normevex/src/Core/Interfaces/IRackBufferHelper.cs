using Normevex.Core.DataTranslator;
using Normevex.Core.Model;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// Groups incoming records into per-Guid lists keyed by waveform time; each SortedList keeps
    /// its DateTime keys in ascending order.
    /// </summary>
    public interface IRackBufferHelper
    {
        /// <summary>
        /// Reference and event data sources are injected through settable properties, so they must
        /// be set before the data is processed.
        /// </summary>
        IReferenceDataService ReferenceDataService { get; set; }
        IEventDataService EventDataService { get; set; }

        /// <summary>
        /// Pair the new data with the old data based on the time of the waveform
        /// </summary>
        void BufferData(IList<Record> data,
            ConcurrentDictionary<Guid, SortedList<DateTime, IList<Record>>> bufferedResults,
            bool allowDuplicates);

        /// <summary>
        /// Pair the new data with the old data based on the time of the waveform
        /// </summary>
        /// <param name="includeIness">should IncludeInE -Speed Phase 1x data be included</param>
        /// <returns>the sample duration of the data</returns>
        double ProcessData(IList<Record> data,
            IDictionary<CrashFileTypes, ConcurrentDictionary<Guid, SortedList<DateTime, IList<Record>>>> dataBufferMap,
            bool allowDuplicates,
            bool isSingleGrouping,
            bool includeIness);

        /// <summary>
        /// Find the earliest waveform time
        /// </summary>
        DateTime GetEarliestSample(
            ConcurrentDictionary<Guid, SortedList<DateTime, IList<Record>>> recordMap, Guid sampleId);

        /// <summary>
        /// Find the latest waveform time
        /// </summary>
        DateTime GetLatestSample(
            ConcurrentDictionary<Guid, SortedList<DateTime, IList<Record>>> recordMap, Guid sampleId);

        /// <summary>
        /// Retrieve the records for the interval, combining available reference/event data when needed
        /// </summary>
        SortedList<DateTime, IList<Record>> GetRecordsForInterval(
            DateTime startTime, DateTime endTime,
            SortedList<DateTime, IList<Record>> recordList,
            SortedList<DateTime, IList<Record>> processedList);
    }
}
