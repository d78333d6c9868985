/*
 * Gathers audit data for CMS assets: diagnostic performance counters, recorded values for a list
 * of tags, and per-element configuration summaries. It also recommends a threshold setting from a
 * set of values. The constructor keeps the non-null buffered data sources and all time services.
 * Recorded-value and audit queries each take the first active source from that list, and recorded
 * values also need the server-clock time service. Results go into caller-supplied lists or new
 * lists, with progress reported to a callback as an increment of 1 and a total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Adapter.AF;
using Normevex.CoreDisplay.Services;

namespace Normevex.Client.CMS.Services
{
    public class FileAuditService : IAuditService
    {
        private readonly IProvider provider;
        /// <summary>
        /// Only non-null sources are kept, and order matters because each query uses the first
        /// source that reports itself active.
        /// </summary>
        private readonly IList<IBufferedDataRetrieval> dataSources;
        private readonly IList<ITimeService> timeSources;
        private readonly IExceptionDeviationHelper exceptionDeviation;
        /// <summary>
        /// Set to 6 by the constructor and public so callers can change it.
        /// </summary>
        public int MaxHoursToExportAtOneTime { get; set; }
        /// <summary>
        /// Upper bound on the number of events passed to GetValues in GetRecordedInformation.
        /// </summary>
        private readonly int MaxEventsToQuery = 1000;
        /// <summary>
        /// Guards the result list and the progress callback inside the loop in
        /// GetRecordedInformation.
        /// </summary>
        private readonly object _lock = new();

        public FileAuditService(IProvider provider, IEnumerable<IBufferedDataRetrieval> staticDataSources, IEnumerable<ITimeService> timeServiceList, IExceptionDeviationHelper exceptionDev)
        {
            this.exceptionDeviation = exceptionDev;
            // Null entries are dropped here, so the later First and FirstOrDefault calls can call
            // IsActive on each entry.
            this.dataSources = staticDataSources.Where(ds => ds != null).ToList();
            this.provider = provider;
            this.timeSources = timeServiceList.ToList();
            MaxHoursToExportAtOneTime = 6;
        }

        /// <summary>
        /// Appends one item per set counter, one per reset counter, and four per average counter
        /// (minimum, maximum, average, count), each stamped with the current time and status 2.
        /// Returns false and adds nothing when performanceList is null, otherwise true.
        /// </summary>
        public bool GetPerformance(string serverName, DateTime startTime, DateTime endTime, IList<AuditDataPerformanceItem> performanceList, Action<int, int> progress)
        {
            if (performanceList == null)
            {
                return false;
            }

            // The three counter lists are read once, so the progress total is the same in every
            // callback.
            IList<string> setCounters = Core.Client.Diagnostics.GetDiagnosticSetCounters();
            IList<string> resetCounters = Core.Client.Diagnostics.GetDiagnosticResetCounters();
            IList<string> minMaxCounters = Core.Client.Diagnostics.GetDiagnosticAverageCounters();

            foreach (string setCounter in setCounters)
            {
                float value = Core.Client.Diagnostics.GetMapValue<float>(setCounter);

                AuditDataPerformanceItem item = new()
                {
                    Id = Guid.NewGuid(),
                    PerformanceIndicator = setCounter,
                    PerformanceDescription = string.Empty,
                    PerformanceValueWhenAudited = new Data() { Id = Guid.NewGuid(), TimeStamp = DateTime.Now, Value = value, Status = 2 },
                };

                performanceList.Add(item);

                if (progress != null)
                {
                    // Progress ticks once per counter, not once per item. For example, 2 set, 1
                    // reset and 3 average counters give a total of 6, although 2 + 1 + 12 = 15
                    // items are added.
                    progress(1, setCounters.Count + resetCounters.Count + minMaxCounters.Count);
                }
            }

            foreach (string resetCounter in resetCounters)
            {
                // Reset counters come back as double and are narrowed to float to fit Data.Value.
                double value = Core.Client.Diagnostics.GetResetMapCounterValue(resetCounter);

                AuditDataPerformanceItem item = new()
                {
                    Id = Guid.NewGuid(),
                    PerformanceIndicator = resetCounter,
                    PerformanceDescription = string.Empty,
                    PerformanceValueWhenAudited = new Data() { Id = Guid.NewGuid(), TimeStamp = DateTime.Now, Value = (float)value, Status = 2 },
                };

                performanceList.Add(item);

                if (progress != null)
                {
                    progress(1, setCounters.Count + resetCounters.Count + minMaxCounters.Count);
                }
            }

            foreach (string minMaxCounter in minMaxCounters)
            {
                // Item1 to Item4 are stored, in that order, as the Minimum, Maximum, Average and
                // Count items.
                Tuple<double, double, double, double> minMaxAverage = Core.Client.Diagnostics.GetMinMaxAverage(minMaxCounter);

                AuditDataPerformanceItem item = new()
                {
                    Id = Guid.NewGuid(),
                    PerformanceIndicator = minMaxCounter,
                    PerformanceDescription = "Minimum",
                    PerformanceValueWhenAudited = new Data() { Id = Guid.NewGuid(), TimeStamp = DateTime.Now, Value = (float)minMaxAverage.Item1, Status = 2 },
                };

                performanceList.Add(item);

                item = new AuditDataPerformanceItem()
                {
                    Id = Guid.NewGuid(),
                    PerformanceIndicator = minMaxCounter,
                    PerformanceDescription = "Maximum",
                    PerformanceValueWhenAudited = new Data() { Id = Guid.NewGuid(), TimeStamp = DateTime.Now, Value = (float)minMaxAverage.Item2, Status = 2 },
                };

                performanceList.Add(item);

                item = new AuditDataPerformanceItem()
                {
                    Id = Guid.NewGuid(),
                    PerformanceIndicator = minMaxCounter,
                    PerformanceDescription = "Average",
                    PerformanceValueWhenAudited = new Data() { Id = Guid.NewGuid(), TimeStamp = DateTime.Now, Value = (float)minMaxAverage.Item3, Status = 2 },
                };

                performanceList.Add(item);

                item = new AuditDataPerformanceItem()
                {
                    Id = Guid.NewGuid(),
                    PerformanceIndicator = minMaxCounter,
                    PerformanceDescription = "Count",
                    PerformanceValueWhenAudited = new Data() { Id = Guid.NewGuid(), TimeStamp = DateTime.Now, Value = (float)minMaxAverage.Item4, Status = 2 },
                };

                performanceList.Add(item);

                if (progress != null)
                {
                    progress(1, setCounters.Count + resetCounters.Count + minMaxCounters.Count);
                }
            }

            return true;
        }

        /// <summary>
        /// Fills recordedData from GetRecordedInformation and returns true. Returns false and
        /// queries nothing when recordedData is null. The window queried is set by the server clock
        /// service inside GetRecordedInformation.
        /// </summary>
        public bool GetRecordedValues(IList<Tuple<Guid<IAsset>, string, string>> tagList, DateTime startTime, DateTime endTime, IList<AuditDataRecordedItem> recordedData, Action<int, int> progress)
        {
            bool status = false;

            if (recordedData != null)
            {
                // Append here is the Core extension for lists, which adds each recorded item to
                // recordedData itself.
                recordedData.Append(GetRecordedInformation(tagList, progress));
                status = true;
            }

            return status;
        }
        /// <summary>
        /// Passes the ids, time window and progress callback to GetAuditInformationInner.
        /// </summary>
        public IList<AuditDataItem> GetAuditInformation(string serverName, IList<CacheId> idList, DateTime startTime, DateTime endTime, Action<int, int> setProgress)
        {
            return GetAuditInformationInner(idList, startTime, endTime, setProgress);
        }

        /// <summary>
        /// This function finds a top or bottom setting for the peaks or valleys of an AMS WaferFlash or CRT Crash.  The
        /// ListOfValues is an ordered List of crash events so the value that makes the TargetCountPerHour can reliably 
        /// be found.
        /// </summary>
        public TargetInfo FindTarget(IList<Data> values, double targetCountPerHour, double defaultSetting, bool searchFromHigh)
        {
            // TargetFound stays false and SamplesEvaluated stays 0 when values is null or empty.
            TargetInfo ti = new TargetInfo()
            {
                SamplesEvaluated = 0,
                TargetFound = false,
                TargetCountPerHour = targetCountPerHour
            };

            if (values == null || values.Count <= 0)
                return ti;

            DateTime minTime = values.Min(v => v.TimeStamp);
            DateTime maxTime = values.Max(v => v.TimeStamp);
            float minValue = values.Min(v => v.Value);
            float maxValue = values.Max(v => v.Value);

            // targetCount is how many samples the target rate allows over the time span the values
            // cover. For example, a 2 hour span at 1.5 per hour gives ceil(3.0) = 3. If every
            // timestamp is equal, the span is 0 and so is targetCount.
            int targetCount = (int)Math.Ceiling((maxTime - minTime).TotalHours * targetCountPerHour);

            IList<double> orderedList = new List<double>();

            // -- Create an ordered of all the values, this is due to the fact sometimes AF GetValues returns values off order
            //    So we must order them so they are correct
            // ----------------------------------------------------------------------------------------------------------------
            foreach (Data v in values)
            {
                // Insertion sort into ascending order. A value goes before the first strictly
                // larger entry, so equal values keep their input order, and the work grows with
                // the square of the number of values.
                bool inserted = false;
                for (int index = 0; !inserted && index < orderedList.Count; index++)
                {
                    if (v.Value < orderedList[index])
                    {
                        orderedList.Insert(index, v.Value);
                        inserted = true;
                    }
                }

                if (!inserted)
                    orderedList.Add(v.Value);
            }

            int sampleIndex;
            double sampleValue;

            // With 10 sorted values and targetCount 3, the high search picks index 10 - 1 - 3 = 6
            // and the low search picks index 3.
            if (searchFromHigh)
            {
                // When searching from the high end, the threshold sits targetCount places below
                // the largest value, so about targetCount samples lie above it. If targetCount
                // reaches the list size, the index is clamped to the smallest value.
                sampleIndex = (targetCount >= orderedList.Count) ? 0 : (orderedList.Count - 1 - targetCount);
            }
            else
            {
                // When searching from the low end, the threshold sits targetCount places above the
                // smallest value. If targetCount reaches the list size, the index is clamped to
                // the largest value.
                sampleIndex = (targetCount >= orderedList.Count) ? (orderedList.Count - 1) : targetCount;
            }

            // The stored double is cast through float, matching the precision Data.Value had.
            sampleValue = (float)orderedList[sampleIndex];

            ti.SampleIndex = sampleIndex;
            ti.MaxValue = maxValue;
            ti.MinValue = minValue;
            // The absolute value is reported, so a negative threshold comes back as its magnitude.
            ti.RecommendedSetting = Math.Abs(sampleValue);
            ti.SamplesEvaluated = values.Count;
            ti.TargetCountPerHour = targetCountPerHour;
            ti.TargetFound = true;

            return ti;
        }

        /// <summary>
        /// This function gets recorded information given a TagList (ELement Id, Tag Name, and Description) and
        /// it will provide a List of all the recorded values in the server clock's time range in a AuditDataRecordedItem.  The number
        /// of items returned is controlled by the MaxEventsToQuery MOC value.
        /// </summary>
        private IList<AuditDataRecordedItem> GetRecordedInformation(IList<Tuple<Guid<IAsset>, string, string>> tagList, Action<int, int> progress)
        {
            List<AuditDataRecordedItem> recordedDataItemList = new List<AuditDataRecordedItem>();
            IList<CacheId> cacheIdList = new List<CacheId>();

            // Each tag's element id becomes a CacheId that asks for many values.
            tagList.Each(id => cacheIdList.Add(new CacheId(id.Item1, DataReference.HasManyValues)));

            // First throws InvalidOperationException when there is no server-clock time service or
            // no active data source. Neither case is caught here, so GetRecordedValues throws as
            // well.
            ITimeService ts = timeSources.First(ts => ts.TimeSourceId == TimeSources.ServerClock);
            // The server clock's range (Item2) sets the query window. It is converted to UTC for
            // the query, and point timestamps are converted back to local time below.
            var tsResult = ts.GetTime(Core.Domain.CMS.CacheId.Empty);
            IBufferedDataRetrieval dataSource = dataSources.First(ds => ds.IsActive());

            var values = dataSource.GetValues(CrashFileTypes.All, cacheIdList, tsResult.Item2.Start.ToUniversalTime(), tsResult.Item2.End.ToUniversalTime(), MaxEventsToQuery, DataRetrievalAlgorithm.Exact, new CancellationTokenSource());
            int queries = 0;
            foreach (var tsd in values)
            {
                queries++;

                IList<Data> dataValueList = new List<Data>();
                string tagName = string.Empty;

                // The tag name comes from Item3 of the tuple whose element id matches the series.
                // A series with no matching tuple keeps an empty name.
                var tagInformation = tagList.FirstOrDefault(t => t.Item1.Equals(tsd.Id));

                if (tagInformation != null)
                {
                    tagName = tagInformation.Item3;
                }

                foreach (var point in tsd.Points)
                {
                    // Null points are skipped, and each kept point becomes a Data with a fresh id
                    // and status 2.
                    if (point != null)
                    {
                        dataValueList.Add(new() { Id = Guid.NewGuid(), TimeStamp = point.TimeValue.ToLocalTime(), Value = (float)point.DataValue, Status = 2 });
                    }
                }

                lock (_lock)
                {
                    // ToList copies the point list into the item. The progress total is the number
                    // of series returned, not the number of tags requested.
                    recordedDataItemList.Add(new AuditDataRecordedItem() { Id = tsd.Id, TagName = tagName, Values = dataValueList.ToList(), IsDataGood = true });
                    if (progress != null)
                    {
                        progress(1, values.Count);
                    }
                }
            }

            return recordedDataItemList;
        }

        /// <summary>
        /// Builds one AuditDataItem per id whose element is a metric element or a tool, plus a
        /// second item for each metric element. Other or missing elements add nothing but still
        /// count toward progress.
        /// </summary>
        private IList<AuditDataItem> GetAuditInformationInner(IList<CacheId> idList, DateTime startTime, DateTime endTime, Action<int, int> setProgress)
        {
            List<AuditDataItem> audit = new List<AuditDataItem>();

            foreach (Core.Domain.CMS.CacheId id in idList)
            {
                try
                {
                    // The CacheId's raw id is wrapped as an asset id for the provider lookup.
                    Location location = provider.GetElement(Guid<IAsset>.FromRaw(id.Id));

                    if (location != null && (location.AssetType == NormevexAFElementType.MetricElement || location.AssetType == NormevexAFElementType.Tool))
                    {
                        Location parent = provider.GetElement(provider.GetParent(location.AssetId));
                        // For metric elements the first item's tag name is built with the
                        // "Interestingness" suffix; tools use an empty suffix.
                        string tagName = PiTagManager.GetSetpointGeneratedTagName(provider, location, parent, location.AssetType == NormevexAFElementType.MetricElement ? "Interestingness" : string.Empty);
                        var exDevService = this.exceptionDeviation.CreateExceptionDeviation(location, provider);

                        // Minimum, Maximum and the unit id are read at the current server time.
                        // Missing values fall back to 0 or to an empty unit name below.
                        object minimumObject = provider.GetAttributeValue(location.AssetId, "Minimum", provider.GetServerTime(), null, false, null);
                        object maximumObject = provider.GetAttributeValue(location.AssetId, "Maximum", provider.GetServerTime(), null, false, null);
                        object unitIdObject = provider.GetAttributeValue(location.AssetId, "Measurement Unit Id", provider.GetServerTime(), null, false, null);

                        Unit unit = null;

                        if (unitIdObject != null)
                        {
                            // The unit id is cast to Guid and matched against every Unit in the
                            // domain store. An id with no match leaves uom empty.
                            unit = All.AllStores[Stores.Domain].All(new Unit()).FirstOrDefault(u => u.Id == (Guid)unitIdObject);
                        }

                        string uom = unit != null ? unit.Name : string.Empty;

                        string pointType = string.Empty;
                        string description = location.Description;

                        double min = minimumObject != null ? Convert.ToDouble(minimumObject) : 0;
                        double max = maximumObject != null ? Convert.ToDouble(maximumObject) : 0;

                        // Zero is the minimum and span is the range. For example, Minimum 10 and
                        // Maximum 110 give zero 10 and span 100.
                        double zero = min;
                        double span = max - min;

                        // Without an exception-deviation service these three settings are 0, and
                        // isStep below is false.
                        double edMinSeconds = (exDevService != null) ? exDevService.ExceptionMinTimeSpanInSeconds.TotalSeconds : 0.0;
                        double edMaxSeconds = (exDevService != null) ? exDevService.ExceptionMaxTimeSpanInSeconds.TotalSeconds : 0.0;
                        double edSetting = (exDevService != null) ? exDevService.ExceptionDeviation : 0.0f;

                        // Compression settings are always reported as 0.
                        double compSetting = 0, compMaxSeconds = 0;

                        bool isStep = exDevService != null && exDevService.IsStepValue == true;

                        int eventCount = 0;

                        var dataSource = dataSources.FirstOrDefault(ds => ds != null && ds.IsActive());

                        if (dataSource != null)
                        {
                            // The event count covers startTime to endTime in UTC from the first
                            // active source, and stays 0 when no source is active.
                            eventCount = dataSource.GetValueCount(CrashFileTypes.All, id, startTime.ToUniversalTime(), endTime.ToUniversalTime());
                        }

                        var aud = new AuditDataItem()
                        {
                            Id = Guid.NewGuid(),
                            TagName = tagName,
                            ItemId = 0,
                            RecNo = -1,
                            Span = span,
                            Minimum = min,
                            Maximum = max,
                            Uom = uom,
                            PointType = pointType,
                            Description = description,
                            Zero = zero,
                            ExceptionDeviationMinSeconds = edMinSeconds,
                            ExceptionDeviationMaxSeconds = edMaxSeconds,
                            ExceptionDeviationSetting = edSetting,
                            CompressionSetting = compSetting,
                            CompressionMaxSeconds = compMaxSeconds,
                            EventCount = eventCount,
                            IsStep = isStep,
                            IsArchiving = true,
                            IsGood = true,
                        };

                        audit.Add(aud);

                        if (location.AssetType == NormevexAFElementType.MetricElement)
                        {
                            // The clone gets its own id and the tag name without a suffix, so each
                            // metric element contributes two items with the same event count.
                            var newAud = aud.Clone();

                            newAud.Id = Guid.NewGuid();
                            // -- We always publish interestingness expressions
                            newAud.TagName = PiTagManager.GetSetpointGeneratedTagName(provider, location, parent, string.Empty);
                            newAud.EventCount = eventCount;

                            audit.Add(newAud);
                        }
                    }

                    // Progress is reported only after an id is handled without an exception; an
                    // exception skips this call.
                    setProgress(1, idList.Count);
                }
                catch (Exception ex)
                {
                    // A failing id is logged and skipped, and the loop moves on to the next id.
                    ex.Log($"Failed to get point name: {id.Id}");
                }
            }

            return audit;
        }
    }

    /// <summary>
    /// Result of FindTarget: the chosen index into the sorted values, that value's magnitude as the
    /// recommended setting, and the input's minimum and maximum.
    /// </summary>
    public class TargetInfo
    {
        public double TargetCountPerHour { get; set; }
        public int SamplesEvaluated { get; set; }
        public int SampleIndex { get; set; }
        public double MinValue { get; set; }
        public double MaxValue { get; set; }
        public bool TargetFound { get; set; }
        public double RecommendedSetting { get; set; }
    }

    /// <summary>
    /// One tag's recorded series from GetRecordedInformation. Id is the series id and TagName is
    /// Item3 of the matched tag tuple.
    /// </summary>
    public class AuditDataRecordedItem
    {
        public Guid Id { get; set; }
        public string TagName { get; set; }
        public IList<Data> Values { get; set; }
        public bool IsDataGood { get; set; }
    }
}
