/*
 * Serves time-series values for measurements from per-measurement CSV files in one folder, caching
 * each file's parsed points in memory keyed by measurement id. Subscriber requests are filtered to
 * file-backed elements, and each element gets a time from the server time source or from the time
 * source matching its relationship order. Missing files are loaded lazily, and the results go to
 * the subscriber callback. GetData only reads the cache and never loads files, so it yields
 * nothing for ids not loaded earlier by a subscription. Load failures are shown in a message box
 * and leave that id's cache entry unchanged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.ServiceModel;
using System.Collections;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Model;
using CsvHelper;

namespace Normevex.CoreDisplay.DataSources
{
    using System.Collections.Generic;
    using System.Linq;

    using Normevex.Core.Domain;
    using Normevex.Core.DataTranslator;

    /// <summary>
    /// Data source whose values come only from CSV files, not from a live connection; the base
    /// class receives the provider and name and nulls for its other collaborators.
    /// </summary>
    public class CsvDataSource : DataSourceBase
    {
        private IDataTranslationHelper dataTranslation;

        public string CsvFilePath
        {
            get; set;
        }

        /// <summary>
        /// Parsed points per measurement id (CacheId.Id); nothing in this class removes entries,
        /// and each cached list is handed by reference to every TimeSeriesData built from it.
        /// </summary>
        private IDictionary<Guid, IList<NormevexValue>> dataBuffer = new Dictionary<Guid, IList<NormevexValue>>();

        /// <summary>
        /// fileName is used as a folder: LoadData combines it with "&lt;id&gt;.csv" for each
        /// measurement.
        /// </summary>
        public CsvDataSource(string fileName, IProvider provider, string name = "")
            : base(provider, null, null, null, null, null, name)
        {
            dataTranslation = new DataTranslationHelper();
            CsvFilePath = fileName;
        }

        // provides the subset of CacheIds from the subscription info
        // that represents file data sources
        private DataSourceSubscriptionInfo GetStaticDataSubscriptionInfo(DataSourceSubscriptionInfo subscriber, bool isRange, bool all)
        {
            List<CacheId> staticCacheIds = new List<CacheId>();
            foreach (var cacheId in subscriber.Elements)
            {
                bool isStatic = DataReference.IsFileDataSource(cacheId.RelationshipTypeId);
                if (isStatic)
                {
                    staticCacheIds.Add(cacheId);
                }
            }
            // The filtered copy keeps the subscriber's id, callback, type, counts and cancel
            // token, so results still route back to the same subscriber.
            return new DataSourceSubscriptionInfo(subscriber.Id, subscriber.Callback, subscriber.Type, subscriber.SampleCount, subscriber.MaxCount)
            {
                Elements = staticCacheIds,
                CancelToken = subscriber.CancelToken
            };
        }

        private TimeSeriesData UpdateElement(CacheId measurementId, Guid measurementRecordId, Range<DateTime> queryTimeRange, DateTime queryTimestamp, int maxSamples)
        {
            // Delegates to CsvGetData; the sample limit plays no part in the result.
            return CsvGetData(measurementId, measurementRecordId, queryTimeRange, queryTimestamp);
        }

        private TimeSeriesData CsvGetData(CacheId measurementId, Guid measurementRecordId, Range<DateTime> queryTimeRange, DateTime queryTimestamp)
        {
            TimeSeriesData responseData = null;

            IList<NormevexValue> data = null;
            // Response id is measurementId with its Id replaced by measurementRecordId; callers
            // pass measurementId.Id, so in practice it matches the requested id.
            var cacheId = new CacheId(measurementRecordId, measurementId.AssociatedId, measurementId.Attribute, measurementId.UnitName, measurementId.RelationshipTypeId, measurementId.RelationshipOrder);
            if (dataBuffer.TryGetValue(measurementId.Id, out data))
            {                
                // ClearData tells the consumer to replace earlier points with this full set rather
                // than append to them.
                responseData = new TimeSeriesData(cacheId, queryTimeRange, queryTimestamp) { Points = data, ClearData = true };
            }
            else
            {
                // On a cache miss the file is loaded once; if the file is absent or fails to
                // parse, the second lookup also misses and null is returned.
                LoadData(measurementId.Id, CsvFilePath);
                if (dataBuffer.TryGetValue(measurementId.Id, out data))
                {                    
                    responseData = new TimeSeriesData(cacheId, queryTimeRange, queryTimestamp) { Points = data, ClearData = true };
                }
            }
            return responseData;
        }

        private void UpdateStaticElement(CacheId measurementId, Tuple<DateTime,Range<DateTime>,TimeSeriesMode> userTime, 
            IList<Tuple<ITimeService, TimeChanges>> timeSources, int maxSamples, ConcurrentQueue<IList<TimeSeriesData>> timeSeriesData)
        {
            try
            {
                Tuple<DateTime, Range<DateTime>, TimeSeriesMode> time = userTime;
                // A nonzero relationship order selects the time source whose numeric TimeSourceId
                // equals it; First throws when none matches, which lands in the catch below.
                if (measurementId.RelationshipOrder != 0)
                {
                    var timeSrc = timeSources.First(ts => (int)ts.Item1.TimeSourceId == measurementId.RelationshipOrder);
                    time = timeSrc.Item1.GetTime(measurementId);
                }
                var recordId = measurementId.Id;
                timeSeriesData.Enqueue(new List<TimeSeriesData>() { UpdateElement(measurementId, recordId, time.Item2, time.Item1, maxSamples) });
            }
            catch (Exception e)
            {
                // On any failure a placeholder is still queued, with a zero-width range at the
                // current time and one point of value 0 and quality 64, so the element is not
                // silently dropped.
                timeSeriesData.Enqueue(new List<TimeSeriesData>() {new TimeSeriesData(measurementId, 
                    Range<DateTime>.Create(DateTime.Now,DateTime.Now), DateTime.Now)
                {
                    Points = new List<NormevexValue>() { new NormevexValue(DateTime.Now, 0, 64u)}
                }});
                e.Log("CsvDataSource::UpdateStaticElement");
            }
        }

        public override void GetDataForSubscriber(DataSourceSubscriptionInfo subscriptionInfo, IList<Tuple<ITimeService, TimeChanges>> timeSources)
        {
            try
            {
                var staticSubscriptionInfo = GetStaticDataSubscriptionInfo(subscriptionInfo, false, true);
                int maxSamples = staticSubscriptionInfo.SampleCount;
                ConcurrentQueue<IList<TimeSeriesData>> timeSeriesData = new ConcurrentQueue<IList<TimeSeriesData>>();
                // With no file-backed elements nothing is cleared, loaded or called back.
                if (staticSubscriptionInfo.Elements.Count > 0)
                {
                    List<TimeSeriesData> result = new List<TimeSeriesData>();

                    // Existing data for these elements is cleared before fresh values are
                    // produced.
                    ClearData(staticSubscriptionInfo, timeSources);

                    // Default time is the provider's server time as a zero-width range in Poll
                    // mode; an EPGServerUtcTime source, if present, replaces it.
                    var serverTimeSource = timeSources.FirstOrDefault(ts => ts.Item1.TimeSourceId == TimeSources.EPGServerUtcTime);
                    DateTime serverTime = Provider.GetServerTime();
                    Tuple<DateTime, Range<DateTime>, TimeSeriesMode> serverTimeRange = Tuple.Create(serverTime, new Range<DateTime>(serverTime, serverTime), TimeSeriesMode.Poll);
                    if (serverTimeSource.IsNotNull())
                    {
                        serverTimeRange = serverTimeSource.Item1.GetTime(CacheId.Empty);
                    }
                    // Elements are processed one after another, each queueing exactly one list.
                    foreach (var id in staticSubscriptionInfo.Elements)
                    {
                        UpdateStaticElement(id, serverTimeRange, timeSources, maxSamples, timeSeriesData);
                    }
                    //append
                    timeSeriesData.Each(tsd => result.Append(tsd));
                    if (result.Count > 0)
                    {
                        // The original subscriptionInfo is passed, not the filtered copy, so the
                        // callback goes out under the subscriber's own registration.
                        EnqueueCallback(subscriptionInfo, result);
                    }
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to get data for subscriber");
            }
        }

        public override int GetDataCount(CacheId id, ITimeService timeSource, CancellationTokenSource cancelToken)
        {
            // No count is reported for any id or time source.
            return 0;
        }

        /// <summary>
        /// Lazy iterator: nothing runs until enumerated, and the cancel token and algorithm are not
        /// consulted.
        /// </summary>
        public override IEnumerable<IList<TimeSeriesData>> GetData(IList<CacheId> idList, IList<ITimeService> timeSourceList, DataRetrievalAlgorithm algorithm, int maxSamples, CancellationTokenSource cancelToken)
        {
            var timeSource = timeSourceList.FirstOrDefault(ts => ts.TimeSourceId == TimeSources.EPGServerUtcTime);
            DateTime serverTime = Provider.GetServerTime();
            Tuple<DateTime, Range<DateTime>, TimeSeriesMode> serverTimeRange = Tuple.Create(serverTime, new Range<DateTime>(serverTime, serverTime), TimeSeriesMode.Poll);
            if (timeSource.IsNotNull())
            {
                serverTimeRange = timeSource.GetTime(CacheId.Empty);
            }

            foreach (var id in idList)
            {
                Tuple<DateTime, Range<DateTime>, TimeSeriesMode> time = serverTimeRange;
                // Unlike UpdateStaticElement, an unmatched relationship order falls back to the
                // server time instead of failing.
                if (id.RelationshipOrder != 0)
                {
                    var timeSrc = timeSourceList.FirstOrDefault(ts => (int)ts.TimeSourceId == id.RelationshipOrder);
                    if (timeSrc.IsNotNull())
                    {
                        time = timeSrc.GetTime(id);
                    }
                }

                IList<NormevexValue> data = null;
                // Ids with nothing cached are skipped without yielding anything.
                if (dataBuffer.TryGetValue(id.Id, out data))
                {
                    var responseData = new TimeSeriesData(id, time.Item2, time.Item1) { Points = data };
                    // These results are converted to local time and not marked ClearData, unlike
                    // the subscription path.
                    responseData.ConvertToLocalTime();

                    yield return new List<TimeSeriesData>() { responseData };
                }
            }
        }
        /// <summary>
        /// start the underlying datasource 
        /// </summary>
        public override void Start()
        {
            base.Start();

            // After the base start, logs the path and id of every measurement and waveform the
            // provider lists under the empty root, at debug level.
            GetInfo();
        }

        private void GetInfo()
        {
            if (Provider.IsNotNull())
            {
                foreach (Guid m in Provider.GetGuids(Normevex.Core.Model.Guid<IAsset>.Empty, NormevexAFElementType.Measurement))
                {
                    string path = Provider.GetPath(Normevex.Core.Model.Guid<IAsset>.FromRaw(m), false);
                    Normevex.Core.Log.AtDebug("CSV Measurement: " + path + "::" + m);
                }
                foreach (Guid w in Provider.GetGuids(Normevex.Core.Model.Guid<IAsset>.Empty, NormevexAFElementType.Waveform))
                {
                    string path = Provider.GetPath(Normevex.Core.Model.Guid<IAsset>.FromRaw(w), false);
                    Normevex.Core.Log.AtDebug("CSV Waveform: " + path + "::" + w);
                }
            }
        }

        /// <summary>
        /// Shows a load failure to the user; kept apart so that loading itself never needs the
        /// WPF message box type.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void ShowError(string errorMessage)
        {
            System.Windows.MessageBox.Show(errorMessage);
        }

        private void LoadData(Guid id, string filePath)
        {
            try
            {
                var dataResults = new List<DataCsv>();
                string delimiter = ",";

                // Braces are stripped from the id text; for example, folder C:\data and id
                // 3f2504e0-4f89-11d3-9a0c-0305e82c3301 give
                // C:\data\3f2504e0-4f89-11d3-9a0c-0305e82c3301.csv.
                string file = Path.Combine(filePath, string.Format("{0}.csv", id.ToString().Replace("{", "").Replace("}", "")));
                // A missing file is not an error: nothing is cached and the caller gets no data.
                if (File.Exists(file))
                {
                    using (StreamReader reader = new StreamReader(file))
                    {
                        // The first line is read only to pick the delimiter; any tab in it
                        // switches the whole file to tab-separated.
                        var firstLine = reader.ReadLine();
                        if (firstLine != null && firstLine.Contains("\t")) //tab detect
                        {
                            delimiter = "\t"; //tab
                        }
                    }

                    // The file is opened again so the CSV reader starts at the header line.
                    using (StreamReader reader = new StreamReader(file))
                    {
                        CsvReader csv = new CsvReader(reader);
                        // Columns map through DataCsvReadMap; a header row is required and field
                        // whitespace is trimmed.
                        csv.Configuration.RegisterClassMap<DataCsvReadMap>();
                        csv.Configuration.HasHeaderRecord = true;
                        csv.Configuration.Delimiter = delimiter;
                        csv.Configuration.TrimOptions = CsvHelper.Configuration.TrimOptions.Trim;
                                                                            
                        try
                        {
                            // ToList reads every row inside this try, so any parse error is
                            // reported with the reader's current row and the file name.
                            dataResults = csv.GetRecords<DataCsv>().ToList();

                            IList<NormevexValue> data = new List<NormevexValue>();
                            foreach (var item in dataResults)
                            {
                                DateTime timestamp = item.Timestamp;
                                float value = item.Value;
                                // Every loaded point gets the same fixed quality.
                                uint quality = 2; //good
                                var waveformSampleType = item.SampleType;
                                // Sample type 1 marks a waveform start, 2 a phase trigger and 3 a
                                // waveform end; any other value sets none of the flags.
                                data.Add(new NormevexValue(timestamp, value, quality)
                                {
                                    IsWaveformStart = (waveformSampleType == 1),
                                    IsPhaseTrigger = (waveformSampleType == 2),
                                    IsWaveformEnd = (waveformSampleType == 3),
                                });
                            }
                            // The cache entry is written only after all rows convert, replacing
                            // any earlier list for this id.
                            dataBuffer[id] = data;
                        }
                        catch (Exception e)
                        {
                            throw new DataCsvException_ParsingFailure(csv.Context.Row, file, e);
                        }
                    }
                }
            }
            catch (DataCsvException e)
            {
                // CSV-specific failures are shown to the user without being logged.
                var errorMessage = e.Message;
                ShowError(errorMessage);
            }
            catch(Exception e)
            {
                var errorMessage = e.Message;
                // Any other failure is logged and then shown.
                e.Log("Unknown exception in CsvDataSource::LoadData");
                ShowError(errorMessage);
            }
        }
    }
}
