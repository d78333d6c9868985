/*
 * Reads configuration, data-source names, time-series values and data availability from a remote
 * data server, resolving the server through the factory on every call. GetValue and GetValues
 * choose a server call by file type, build a request with de-duplicated ids and a fresh Guid
 * sequence number, page through responses in ProcessRemoteQuery until HasMore is false, then split
 * the gathered records into one TimeSeriesData per requested id. Configuration records and the
 * earliest data time are kept in fields so later calls can skip the server. Aborted or faulted
 * channels raise HasDisconnectedEvent on a separate task, and every caught failure is logged and
 * rethrown by HandleException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.CoreDisplay.Services
{
    public class RemoteReaderProxy : IBufferedDataRetrieval, IRemoteConnectionEvents, IClientEvents
    {
        /// <summary>
        /// Get() is called afresh in each operation, so every request goes through whatever the
        /// factory returns at that moment.
        /// </summary>
        private readonly IFactory<IRemoteDataServer> remoteDataServer;
        /// <summary>
        /// Used only to tag log messages.
        /// </summary>
        private readonly long instanceId;
        public string RackName { get; private set; }= string.Empty;

        private readonly IDataTranslationHelper dataTranslator = new DataTranslationHelper();
        /// <summary>
        /// Cache filled by GetConfiguration; while it is empty the server is asked again, so a null
        /// stream or an empty record list leads to a new request on the next call.
        /// </summary>
        private IList<Record> configRecords = new List<Record>();
        /// <summary>
        /// DateTime.MinValue means the earliest data time is not known yet; GetMinDataTime and the
        /// all-racks GetFileIntervals call fill it.
        /// </summary>
        private DateTime minDataTime = DateTime.MinValue;
        private string databaseName = string.Empty;

        public RemoteReaderProxy(IFactory<IRemoteDataServer> remoteDataServer, long instance)
        {
            this.remoteDataServer = remoteDataServer;
            instanceId = instance;
        }

        /// <summary>
        /// Fetched lazily from the server's connection name; an empty name is not cached, so it is
        /// asked for again on the next read.
        /// </summary>
        public string DatabaseName
        {
            get
            {
                if (databaseName.IsNullOrEmpty())
                {
                    databaseName = remoteDataServer.Get().GetConnectionName();
                }
                
                return databaseName;
            }
        }

        /// <summary>
        /// Only the rack name is kept; the databaseName argument is ignored, and DatabaseName is
        /// read from the server instead.
        /// </summary>
        public void Initialize(string databaseName, string rackName)
        {
            RackName = rackName;
            //nothing is needed at this time
        }

        #region IBufferedDataRetrieval
        public string Error { get; private set; }

        /// <summary>
        /// Clears only the configuration cache, so the next GetConfiguration refetches; minDataTime
        /// and the database name stay cached.
        /// </summary>
        public void CloseReader()
        {
            configRecords.Clear();
        }

        /// <summary>
        /// Returns the cached records, fetching and deserializing the server's configuration stream
        /// only when the cache is empty. The cached list itself is returned, so a caller that
        /// changes it changes the cache.
        /// </summary>
        public IList<Record> GetConfiguration()
        {
            IList<Record> configurationRecords = new List<Record>();
            try
            {
                if(configRecords.Count == 0)
                {
                    Stream configStream = remoteDataServer.Get().GetConfig();
                    if(configStream != null)
                        configRecords = configStream.ToObjects();
                }

                configurationRecords = configRecords;
            }
            catch(CommunicationObjectAbortedException ex)
            {
                // An aborted or faulted channel is reported as a disconnect before the error is
                // logged and rethrown; other exceptions skip the disconnect notice.
                HasDisconnected();
                HandleException(ex, "Failed to get configuration");
            }
            catch(CommunicationObjectFaultedException ex)
            {
                HasDisconnected();
                HandleException(ex, "Failed to get configuration");
            }
            catch(Exception ex)
            {
                HandleException(ex, "Failed to get configuration");
            }
            return configurationRecords;
        }

        /// <summary>
        /// Returns the server's connection source names; on failure the exception propagates after
        /// logging, so the empty default is not returned from a catch.
        /// </summary>
        public IList<string> GetInformationItems()
        {
            IList<string> names = new List<string>();
            try
            {
                names = remoteDataServer.Get().GetConnectionSources();
            }
            catch(CommunicationObjectAbortedException ex)
            {
                HasDisconnected();
                HandleException(ex, "Failed to get information items");
            }
            catch(CommunicationObjectFaultedException ex)
            {
                HasDisconnected();
                HandleException(ex, "Failed to get information items");
            }
            catch(Exception ex)
            {
                HandleException(ex, "Failed to get information items");
            }

            return names;
        }

        /// <summary>
        /// Always returns null; item contents are not fetched remotely.
        /// </summary>
        public MemoryStream GetInformation(string itemName) => null;

        /// <summary>
        /// Reads one sample per id at sampleTimeUtc. Only FastTrend and Waveform map to a server
        /// call; any other file type returns an empty list without contacting the server.
        /// </summary>
        public IList<TimeSeriesData> GetValue(CrashFileTypes fileType, IList<CacheId> idList, DateTime sampleTimeUtc)
        {
            IList<TimeSeriesData> AllData = new List<TimeSeriesData>();

            // Created before the try so the catch can cancel the same request on the server.
            var sequenceNumber = GetNextSequenceNumber();

            try
            {
                Func<RemoteDataRequest, RemoteDataResponse> remoteFunc = null;

                if (fileType == CrashFileTypes.FastTrend)
                    remoteFunc = request => remoteDataServer.Get().GetValue(request);
                else if (fileType == CrashFileTypes.Waveform)
                    remoteFunc = request => remoteDataServer.Get().GetWaveform(request);

                if (remoteFunc != null)
                {
                    // End time DateTime.MinValue, one sample and not cancelled; because the end is
                    // not after the start, the query log omits the duration.
                    var dataRequest = CreateDataRequest(idList, sampleTimeUtc, DateTime.MinValue, 1, sequenceNumber, false);
                    var dataResponses = ProcessRemoteQuery(dataRequest, remoteFunc, fileType);

                    // The sample time serves as both range ends of each resulting series.
                    AllData = DataResponseToTimeSeriesData(fileType, idList, sampleTimeUtc, sampleTimeUtc, dataResponses);
                }
            }
            catch(CommunicationObjectAbortedException ex)
            {
                HasDisconnected();
                HandleException(ex, "Failed to get remote value");
            }
            catch(CommunicationObjectFaultedException ex)
            {
                HasDisconnected();
                HandleException(ex, "Failed to get remote value");
            }
            catch(Exception ex)
            {
                // For errors other than a lost channel, the server is asked to cancel this
                // sequence number; a failed cancel is only logged, so the original exception is
                // still the one rethrown.
                try
                {
                    remoteDataServer.Get().CancelRequest(sequenceNumber);
                }
                catch(Exception ex1)
                {
                    ex1.Log("Failed to cancel GetValue: " + sequenceNumber + " Instance: " + instanceId);
                }

                HandleException(ex, "Failed to get remote value");
            }

            return AllData;
        }

        /// <summary>
        /// Reads a time range for each id, choosing the server call by file type: FastTrend uses
        /// plot or recorded values, Waveform, Event and ReferenceData each have their own call, and
        /// any other type returns an empty list. maxValues becomes the request's MaxSamples.
        /// </summary>
        public IList<TimeSeriesData> GetValues(CrashFileTypes fileType, IList<CacheId> idList, DateTime startTimeUtc, DateTime endTimeUtc, int maxValues, DataRetrievalAlgorithm algorithm, System.Threading.CancellationTokenSource cancelToken)
        {
            IList<TimeSeriesData> AllData = new List<TimeSeriesData>();

            var sequenceNumber = GetNextSequenceNumber();

            try
            {
                Func<RemoteDataRequest, RemoteDataResponse> remoteFunc = null;

                if (fileType == CrashFileTypes.FastTrend)
                {
                    // For trend data, PlotValues asks the server for plot-reduced values. Every
                    // other algorithm asks for recorded values.
                    if (algorithm == DataRetrievalAlgorithm.PlotValues)
                        remoteFunc = request => remoteDataServer.Get().PlotValues(request);
                    else
                        remoteFunc = request => remoteDataServer.Get().RecordedValues(request);
                }
                else if (fileType == CrashFileTypes.Waveform)
                    remoteFunc = request => remoteDataServer.Get().GetWaveforms(request);
                else if (fileType == CrashFileTypes.Event)
                    remoteFunc = request => remoteDataServer.Get().GetEvents(request);
                else if (fileType == CrashFileTypes.ReferenceData)
                    remoteFunc = request => remoteDataServer.Get().GetReferenceData(request);

                if (remoteFunc != null)
                {
                    // cancelToken must not be null; only its state at this moment is sent as
                    // IsCanceled, and later cancellation is not checked while pages are fetched.
                    var dataRequest = CreateDataRequest(idList, startTimeUtc, endTimeUtc, maxValues, sequenceNumber, cancelToken.IsCancellationRequested);
                    var dataResponses = ProcessRemoteQuery(dataRequest, remoteFunc, fileType);

                    AllData = DataResponseToTimeSeriesData(fileType, idList, startTimeUtc, endTimeUtc, dataResponses);
                }
            }
            catch(CommunicationObjectAbortedException ex)
            {
                HasDisconnected();
                HandleException(ex, "Failed to get remote values");
            }
            catch(CommunicationObjectFaultedException ex)
            {
                HasDisconnected();
                HandleException(ex, "Failed to get remote values");
            }
            catch(Exception ex)
            {
                // Same cancel-then-rethrow handling as GetValue.
                try
                {
                    remoteDataServer.Get().CancelRequest(sequenceNumber);
                }
                catch(Exception ex1)
                {
                    ex1.Log("Failed to cancel GetValues: " + sequenceNumber + " instance: " + instanceId);
                }

                HandleException(ex, "Failed to get remote values");
            }

            return AllData;
        }

        /// <summary>
        /// Pages through a server query: after each response, its LastTime becomes the StartTime of
        /// the next call on the same mutated request, until a response reports HasMore false. For
        /// example, a start of 10:00 with a first page ending at 10:05 and HasMore true gives a
        /// second call starting at 10:05. Pages are returned in arrival order.
        /// </summary>
        private IList<RemoteDataResponse> ProcessRemoteQuery(RemoteDataRequest dataRequest, Func<RemoteDataRequest, RemoteDataResponse> remoteFunc, CrashFileTypes fileType)
        {
            IList<RemoteDataResponse> results = new List<RemoteDataResponse>();

            // The loop runs inside Log.It, labelled with the file type, start time, duration in
            // minutes when the end is after the start, and the sample limit.
            Log.It("Data Query: " + fileType.Name() + "  Start: " + dataRequest.StartTime.ToString("HH:mm:ss.ffff") + (dataRequest.EndTime > dataRequest.StartTime ? " Duration (min): " + (dataRequest.EndTime - dataRequest.StartTime).TotalMinutes.ToString() : "") + " Max: " + dataRequest.MaxSamples, () =>
            {
                var start = dataRequest.StartTime;
                bool hasMore;

                do
                {
                    // Set from the local start so the first call uses the original time and later
                    // calls resume from the previous page.
                    dataRequest.StartTime = start;

                    var response = remoteFunc(dataRequest);

                    results.Add(response);

                    start = response.LastTime;
                    hasMore = response.HasMore;
                } while(hasMore);
            });

            return results;
        }

        /// <summary>
        /// Splits the records of all pages into one TimeSeriesData per requested id.
        /// </summary>
        private IList<TimeSeriesData> DataResponseToTimeSeriesData(CrashFileTypes fileType, IList<CacheId> idList, DateTime startTimeUtc, DateTime endTimeUtc, IList<RemoteDataResponse> dataResponses)
        {
            IList<TimeSeriesData> allData = new List<TimeSeriesData>();

            // Records from all response pages are gathered in order, so each id gets one series.
            IList<Record> dataRecords = dataResponses.SelectMany(response => response.Data.ToObjects()).ToList();

                // Every id in idList gets a series, even with no matching records; duplicate ids,
                // merged in the request, each get their own series with the same records.
                foreach (var id in idList)
                {
                    //remote calls can get data for multiple ids, so we have to break them apart with separate structures
                    var tsd = new TimeSeriesData(id, Range<DateTime>.Create(startTimeUtc, endTimeUtc),
                        startTimeUtc)
                    {
                        RelationshipTypeID = id.RelationshipTypeId,
                        RelationshipOrder = id.RelationshipOrder,
                        AssociatedId = id.AssociatedId
                    };

                    allData.Add(tsd);

                    IList<Record> records = (from rec in dataRecords where rec.Id == id.Id select rec).ToList();

                    // An id of Guid.Empty takes every record from all pages instead of the
                    // filtered set.
                    if (id.Id == Guid.Empty) //empty guid means this is all data records
                        records = dataRecords;

                    var points = new List<NormevexValue>();

                    var foundOne = false; //for waveform data, we only want the first one found

                    foreach (var record in records)
                    {
                        // Record types are checked in order: IFastTrend, then WaveformData, then
                        // event and reference records, which are translated one at a time using
                        // the start time's DateTimeKind; any other record type adds no points.
                        if (record is IFastTrend dataView)
                        {
                            if (fileType == CrashFileTypes.Waveform)
                            {
                                // For waveforms, only the first record that yields points is kept
                                // for each id. Later records are skipped.
                                if (!foundOne)
                                {
                                    points.Append(dataView.GetAll());

                                    // foundOne is set only once points exist, so a waveform record
                                    // yielding no points does not stop the search.
                                    if (points.Count > 0)
                                        foundOne = true;
                                }
                            }
                            else
                                points.Append(dataView.GetAll());
                        }
                        else if (record is WaveformData data)
                            points.Append(data.ToNormevexValues());
                        else if (record is EventView || record is CmsEventRecordView || record is ReferenceData)
                            points.Append(dataTranslator.RecordToNormevexValuesRange(new List<Record>() { record }, startTimeUtc.Kind));
                    }

                    // The series gets its points once all records for this id are gathered.
                    tsd.Points.Append(points);
                }

            return allData;
        }
        /// <summary>
        /// Counts stored values for one id by fetching all recorded values in the range with no
        /// sample limit and a fresh, uncancelled token. For waveforms the point count is divided by
        /// the samples per waveform, taken from the configuration record with the same id or 2048
        /// otherwise; with WaveformSize 1024 and 5000 points, integer division gives 4.
        /// </summary>
        public int GetValueCount(CrashFileTypes fileType, CacheId id, DateTime startTimeUtc, DateTime endTimeUtc)
        {
            var count = 0;

            var idList = new List<CacheId>(){ id };

            var allData = GetValues(fileType, idList, startTimeUtc, endTimeUtc, Int32.MaxValue, DataRetrievalAlgorithm.Recorded, new System.Threading.CancellationTokenSource());

            allData.Each(tsd =>
            {
                if (fileType == CrashFileTypes.Waveform)
                {
                    var waveformSize = 2048;

                    // GetConfiguration serves this from its cache after the first fetch.
                    if (GetConfiguration().FirstOrDefault(x => x.Id == id.Id) is WaveformData wave)
                        waveformSize = (int)wave.WaveformSize;

                    count += tsd.Points.Count/waveformSize;
                }
                else
                    count += tsd.Points.Count;
            });

            return count;
        }

        /// <summary>
        /// fileType, idList and the time range are ignored: the earliest time comes from the
        /// all-racks availability query and is cached for later calls.
        /// </summary>
        public DateTime GetMinDataTime(CrashFileTypes fileType, IList<CacheId> idList, DateTime startTimeRangeUtc, DateTime endTimeRangeUtc)
        {
            if (minDataTime == DateTime.MinValue)
            {
                // GetFileIntervals also sets minDataTime as a side effect for the all-racks query,
                // from the first record's start time converted to UTC.
                var intervals = GetFileIntervals(Guid<IAsset>.Empty);

                // With no intervals minDataTime stays MinValue, so the next call queries the
                // server again.
                if (intervals.Any())
                    minDataTime = intervals.First().Start;
            }

            return minDataTime;
        }

        /// <summary>
        /// Converts the server's availability records for a rack into UTC ranges, one per record in
        /// server order. Each record is cast to TestRun by the foreach, so any other record type
        /// throws an InvalidCastException, which is logged and rethrown like other failures.
        /// </summary>
        public IList<Range<DateTime>> GetFileIntervals(in Guid<IAsset> rackId)
        {
            IList<Range<DateTime>> ranges = new List<Range<DateTime>>();

            try
            {
                var rack = new RemoteRackId();
                rack.Id = rackId;
                var messageData = remoteDataServer.Get().GetDataAvailability(rack);

                var times = messageData.Data.ToObjects();
                // Stays false until the first record is handled, so only that record sets
                // minDataTime, and only for the all-racks query.
                bool isFirst = false;

                foreach (TestRun record in times)
                {
                    if (!isFirst && rackId.Equals(Guid<IAsset>.Empty))
                    {
                        minDataTime = record.StartTime == DateTime.MinValue ? DateTime.MinValue : record.StartTime.ToUniversalTime();
                        isFirst = true;
                    }

                    // MinValue and MaxValue are kept as open bounds rather than converted, so an
                    // unbounded run keeps its sentinel in the UTC range.
                    var start = record.StartTime == DateTime.MinValue ? DateTime.MinValue : record.StartTime.ToUniversalTime();
                    var end = record.EndTime == DateTime.MaxValue ? DateTime.MaxValue : record.EndTime.ToUniversalTime();

                    ranges.Add(Range<DateTime>.Create(start, end));
                }
            }
            catch(CommunicationObjectAbortedException ex)
            {
                HasDisconnected();
                HandleException(ex, "Failed to get remote file intervals");
            }
            catch(CommunicationObjectFaultedException ex)
            {
                HasDisconnected();
                HandleException(ex, "Failed to get remote file intervals");
            }
            catch(Exception ex)
            {
                HandleException(ex, "Failed to get remote file intervals");
            }

            return ranges;
        }

        /// <summary>
        /// Asks the server for its connection name on every call; exceptions are not caught here.
        /// </summary>
        public bool IsActive() => !string.IsNullOrEmpty(remoteDataServer.Get().GetConnectionName());

        /// <summary>
        /// Explicit interface member that forwards to the public method.
        /// </summary>
        IList<Range<DateTime>> IBufferedDataRetrieval.GetFileIntervals(in Guid<IAsset> rackId) => GetFileIntervals(in rackId);
        #endregion

        #region IRemoteConnectionEvents
        public event Action HasDisconnectedEvent;

        /// <summary>
        /// Raises HasDisconnectedEvent on a separate task so the calling catch block neither waits
        /// for handlers nor receives their exceptions; handler exceptions are logged with the
        /// instance id.
        /// </summary>
        public void HasDisconnected()
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    HasDisconnectedEvent?.Invoke();
                }
                catch(Exception ex)
                {
                    ex.Log("Has Disconnected: " + instanceId);
                }
            });
        }
        #endregion

        #region IClientEvents

        /// <summary>
        /// Client event registration and heartbeats are not supported by this proxy.
        /// </summary>
        public void RegisterEvents(IService serviceEvents)
        {
            throw new NotSupportedException();
        }

        public void HeartBeat()
        {
            throw new NotSupportedException();
        }
        #endregion

        #region support functions
        /// <summary>
        /// A new random Guid per request, used to match a later CancelRequest to it.
        /// </summary>
        private Guid GetNextSequenceNumber()
        {
            return Guid.NewGuid();
        }
        /// <summary>
        /// Keeps the first CacheId for each Id, so ids A (type 1), A (type 2) and B produce a
        /// request for A with DataType 1 and B. Times are converted with ToUniversalTime, which
        /// leaves Utc values unchanged and treats Unspecified ones as local, and Timestamp repeats
        /// the start time.
        /// </summary>
        protected RemoteDataRequest CreateDataRequest(IList<CacheId> queryIds, DateTime startTime, DateTime endTime, int maxValues, Guid sequenceNumber, bool isCanceled)
        {

            var distinctIds = new List<CacheId>();

            queryIds.Each(id =>
            {
                if (!distinctIds.Any(did => did.Id == id.Id))
                    distinctIds.Add(id);
            });

            return new RemoteDataRequest() { Ids = distinctIds.ConvertAll(cid => new RemoteRequestId() { Id = cid.Id, DataType = cid.RelationshipTypeId }), StartTime = startTime.ToUniversalTime(), EndTime = endTime.ToUniversalTime(), Timestamp = startTime.ToUniversalTime(), MaxSamples = maxValues, IsCanceled = isCanceled, SequenceNumber = sequenceNumber };
        }

        /// <summary>
        /// Logs and then rethrows, so callers' catch blocks end in an exception and never reach
        /// their default return.
        /// </summary>
        protected void HandleException(Exception ex, string message)
        {
            ex.Log(message);
            throw ex;
        }
        #endregion
    }
}
