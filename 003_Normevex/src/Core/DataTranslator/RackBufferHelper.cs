/*
 * Files incoming records by kind into per-category buffers, keyed first by a source Guid and then
 * by UTC timestamp. ProcessData sorts a batch into fast-trend, waveform, event and reference lists
 * and adds up an estimated size in megabytes. It then hands each list to BufferData together with
 * that category's dictionary from the map. BufferData resolves each record's key through GetId,
 * which also forwards event and reference records to the optional services as a side effect. The
 * single `_lock` guards the inner SortedLists during buffering and during the reads in
 * GetEarliestSample, GetLatestSample and GetRecordsForInterval.
 */
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Normevex.Core.DataTranslator
{
    public class RackBufferHelper : IRackBufferHelper
    { 
        public IReferenceDataService ReferenceDataService { get; set; }
        
        public IEventDataService EventDataService { get; set; }

        /// <summary>
        /// Per-sample size estimate used only by ProcessData's megabyte total; the constructor sets
        /// it to 12.
        /// </summary>
        public int BytesPerEvent { get; set; }

        /// <summary>
        /// The outer dictionaries are concurrent but the SortedLists inside them are not, so every
        /// read and write of those lists in this class happens under this lock.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Culture-specific property map passed to the EventView conversion in ProcessData.
        /// </summary>
        private readonly PropertyMap propertyMap = new PropertyMap(System.Globalization.CultureInfo.CurrentCulture);

        public RackBufferHelper()
        {
            BytesPerEvent = 12;
        }


        /// <summary>
        /// Gets the Configuration Id from the item.
        /// </summary>
        private Guid GetId(object item)
        {
            // Unrecognised record types fall through with Guid.Empty, so they all share one
            // bucket. EventView is not handled here because ProcessData converts it to
            // CmsEventRecordView first.
            var retVal = Guid.Empty;

            if(item is CmsEventRecordView)
            {
                var rec = item as CmsEventRecordView;

                retVal = rec.Id;

                // An "EventSourceId" attribute overrides the record Id. Its value must parse as a
                // Guid, or the Guid constructor throws.
                var attrib = rec.Attributes.FirstOrDefault(att => att.Key == "EventSourceId");

                if (attrib.IsNotNull())
                {
                    retVal = new Guid(attrib.GetValue().ToString());
                }

                // Every event record that passes through buffering is also pushed to the event
                // service when one is set.
                if(EventDataService.IsNotNull())
                {
                    EventDataService.SetEventData(new List<CmsEventRecordView> { rec });
                }

            }

            else if(item is ReferenceData)
            {
                var rec = item as ReferenceData;

                retVal = rec.AssetId;

                // Reference records are likewise applied to the reference service, using the user
                // time source.
                if(ReferenceDataService.IsNotNull())
                {
                    ReferenceDataService.ApplyReferenceData(rec, TimeSources.User);
                }
            }
            else if (item is WaveformData)
            {
                var rec = item as WaveformData;

                retVal = rec.Id;
            }
            else if (item is IFastTrend)
            {
                var rec = item as IFastTrend;

                retVal = rec.Id;
            }

            return retVal;
        }

        /// <summary>
        /// Picks the timestamp that BufferData uses as the sort key, and returns defaultResult for
        /// unknown types.
        /// </summary>
        public static DateTime GetTimestamp(object item, DateTime defaultResult)
        {
            var retVal = defaultResult;

            if(item is EventView)
            {
                var rec = item as EventView;

                retVal = rec.TimeStamp;
            }
            else if(item is CmsEventRecordView)
            {
                var rec = item as CmsEventRecordView;

                retVal = rec.Event.CursorTime;
            }
            else if(item is ReferenceData)
            {
                var rec = item as ReferenceData;

                retVal = rec.DynamicTimestamp;
            }
            else if(item is WaveformData)
            {
                var rec = item as WaveformData;
                // Waveform timestamps are tick offsets from FastTrendData.BaseTime. The first
                // entry is used, so TimeStamps must be non-empty.
                retVal = FastTrendData.BaseTime.AddTicks(rec.TimeStamps[0]);
            }
            else if(item is IFastTrend)
            {
                var rec = item as IFastTrend;
                // An empty fast-trend record keeps the default rather than reading TimestampBase.
                if (rec.Count > 0)
                {
                    retVal = FastTrendData.BaseTime.AddTicks(rec.TimestampBase);
                }
            } 

            return retVal;
        }

        /// <summary>
        /// Buffer the data
        /// </summary>
        public void BufferData(IList<Record> data, ConcurrentDictionary<Guid, SortedList<DateTime, IList<Record>>> bufferedResults,
            bool allowDuplicate)
        {
            // A null buffer is silently ignored. ProcessData passes null when its map lacks the
            // category, so that batch is dropped.
            if (data.IsNull() || bufferedResults.IsNull())
            {
                return;
            }

            foreach (var item in data)
            {
                // The lock is taken per item, so another thread's writes can interleave between
                // items of one batch.
                lock (_lock)
                {
                    var rackId = GetId(item);
                    var timestamp = GetTimestamp(item, DateTime.MinValue);

                    SortedList<DateTime, IList<Record>> timeList;

                    if (bufferedResults.TryGetValue(rackId, out timeList))
                    {
                        IList<Record> recList = null;

                        // Keys are normalised to UTC. With allowDuplicate, a second record at an
                        // existing timestamp is appended; otherwise the assignment below replaces
                        // the list. For example, two records for one id at the same timestamp with
                        // allowDuplicate false leave only the second.
                        if (allowDuplicate && timeList.TryGetValue(timestamp.ToUniversalTime(), out recList))
                        {
                            recList.Add(item);
                            continue;
                        }
                        else
                        {
                            timeList[timestamp.ToUniversalTime()] = new List<Record>
                            {
                                item
                            };
                        }
                    }
                    else
                    {
                        // The first record for an id creates its time list and publishes it in the
                        // concurrent dictionary.
                        timeList = new SortedList<DateTime, IList<Record>>
                        {
                            {timestamp.ToUniversalTime(), new List<Record>{item}}
                        };

                        bufferedResults[rackId] = timeList;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the estimated size of the accepted records in megabytes. The order of the type
        /// checks matters: a record that is both IFastTrend and WaveformData is treated as fast
        /// trend.
        /// </summary>
        public double ProcessData(IList<Record> data, IDictionary<CrashFileTypes, ConcurrentDictionary<Guid, SortedList<DateTime, IList<Record>>>> dataBufferMap,
            bool allowDuplicates, bool isSingleGrouping, bool includeIness)
        {
            var retVal = 0.0;

            ConcurrentDictionary<Guid, SortedList<DateTime, IList<Record>>> recordMap = null;

            IList<Record> fastTrendData = new List<Record>();
            IList<Record> waveformData = new List<Record>();
            IList<Record> eventData = new List<Record>();
            IList<Record> referenceData = new List<Record>();

            foreach (var item in data)
            {
                if (item is IFastTrend)
                {
                    var fr = item as IFastTrend;

                    // Empty fast-trend records are neither counted nor buffered.
                    if (fr.Count <= 0)
                    {
                        continue;
                    }
                    
                    // Count is multiplied by BytesPerEvent as integers before the division. For
                    // example, 1000 samples * 12 / 1048576 ≈ 0.0114 MB.
                    retVal += fr.Count * BytesPerEvent / 1048576.0;

                    fastTrendData.Add(item);
                }
                else if (item is WaveformData)
                {
                    var wr = item as WaveformData;

                    retVal += (wr.WaveformSamples.Count * BytesPerEvent / 1048576.0);

                    // Produces a one-point fast-trend record whose sign marks synchronous (+) or
                    // asynchronous (−) capture. For example, an InterestingNess of 0.4 on an
                    // asynchronous waveform gives −0.4 at the waveform's first timestamp.
                    if (includeIness && wr.InterestingNess >= 0)
                    {
                        var iness = Math.Abs(wr.InterestingNess);

                        var syncFlag = wr.IsSynchronous ? 1 : -1;

                        IFastTrend fr = new FastTrendData()
                        {
                            Id = wr.Id,
                            DataList = new List<float> { iness * syncFlag },
                            StatusList = new List<uint>() { wr.Status },
                            TimestampList = new List<long>() { wr.TimeStamps[0] }
                        };

                        fastTrendData.Add((Record)fr);
                        
                        // Once any waveform adds such a point, the whole batch's fast-trend
                        // buffering allows duplicates. The synthetic point then appends beside a
                        // real sample at the same timestamp instead of replacing it.
                        allowDuplicates = true;
                    }


                    waveformData.Add(wr);
                }

                else if (item is EventView)
                {
                    var ir = item as EventView;
                    
                    // The event buffer holds converted CmsEventRecordView objects, which is why
                    // GetId only needs to handle that type.
                    var cer = DataTranslationHelper.GetCmsEventViewFromMpsEventView(ir, propertyMap, null);

                    retVal += BytesPerEvent / 1048576.0;

                    eventData.Add(cer);
                }
                //There are times when the old format v1/19 still needs to be accepted.  For example, while the consumers are being upgraded, the publishers may
                // get upgraded first so there may be messages from old publishers end up on the queue after the full consumer upgrade has been finished.
                else if(item is CmsEventRecordView)
                {
                    // Records that arrive already as CmsEventRecordView go to the Reference buffer
                    // alongside ReferenceData, with duplicates allowed.
                    retVal += BytesPerEvent / 1048576.0;

                    referenceData.Add(item);
                }
                else if (item is ReferenceData)
                {
                    retVal += BytesPerEvent / 1048576.0;

                    referenceData.Add(item);
                }
            }

            if(fastTrendData.Any())
            {
                // isSingleGrouping selects the group bucket. TryGetValue leaves recordMap null
                // when the key is absent, and BufferData then skips the batch.
                dataBufferMap.TryGetValue((isSingleGrouping ? CrashFileTypes.FastTrendGroup : CrashFileTypes.FastTrend), out recordMap);

                BufferData(fastTrendData, recordMap, allowDuplicates);
            }

            if (waveformData.Any())
            {

                dataBufferMap.TryGetValue(CrashFileTypes.Waveform, out recordMap);

                // Don't allow duplicates as this scenario is likely caused by a restart
                BufferData(waveformData, recordMap, false);
            }

            if (eventData.Any())
            {
                dataBufferMap.TryGetValue(CrashFileTypes.Event, out recordMap);

                // Don't allow duplicates as this scenario is likely caused by a restart
                BufferData(eventData, recordMap, false);
            }

            if (referenceData.Any())
            {

                dataBufferMap.TryGetValue(CrashFileTypes.Reference, out recordMap);

                BufferData(referenceData, recordMap, true);
            }
            return retVal;
        }

        public DateTime GetEarliestSample(ConcurrentDictionary<Guid, SortedList<DateTime, IList<Record>>> recordMap, Guid sampleId)
        {
            // SortedList keys ascend, so First() is each id's earliest sample. Guid.Empty selects
            // every id, and DateTime.MaxValue comes back when nothing matches.
            var result = DateTime.MaxValue;
            lock (_lock)
            {
                // Have to get a copy of the dictionary so changes don't mess with the enumerator
                foreach (var values in recordMap.ToList())
                {
                    var id = values.Key;
                    if (sampleId == Guid.Empty || id == sampleId)
                    {
                        var valueList = values.Value;
                        if (valueList.IsNotNull() && valueList.Count > 0)
                        {
                            if (valueList.First().Key < result)
                            {
                                result = valueList.First().Key;
                            }
                        }
                    }
                }
            }
            return result;
        }

        public DateTime GetLatestSample(ConcurrentDictionary<Guid, SortedList<DateTime, IList<Record>>> recordMap, Guid sampleId)
        {
            // Mirrors GetEarliestSample: Last() is the latest key, and DateTime.MinValue means no
            // samples were found.
            var result = DateTime.MinValue;
            lock (_lock)
            {
                foreach (var values in recordMap.ToList())
                {
                    var id = values.Key;
                    if (sampleId == Guid.Empty || id == sampleId)
                    {
                        var valueList = values.Value;
                        if (valueList.IsNotNull() && valueList.Count > 0)
                        {
                            if (valueList.Last().Key > result)
                            {
                                result = valueList.Last().Key;
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Entries go into both the result and processedList, sharing the same inner list objects.
        /// recordList itself is left unchanged.
        /// </summary>
        public SortedList<DateTime, IList<Record>> GetRecordsForInterval(DateTime startTime, DateTime endTime, SortedList<DateTime, IList<Record>> recordList, SortedList<DateTime, IList<Record>> processedList)
        {
            var retVal = new SortedList<DateTime, IList<Record>>();

            lock (_lock)
            {
                recordList.ToList().Each(rec =>
                {
                    // Taken together, the condition accepts every key at or before endTime,
                    // including keys earlier than startTime. For example, with start 10:00 and end
                    // 10:05, keys 09:58, 10:02 and 10:07 yield 09:58 and 10:02.
                    if (rec.Key < startTime || (startTime <= rec.Key && rec.Key <= endTime))
                    {
                        retVal[rec.Key] = rec.Value;
                        processedList[rec.Key] = rec.Value;
                    }
                });
            }

            return retVal;
        }
    }
}
