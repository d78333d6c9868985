/*
 * Serves time-series, configuration and availability reads from a remote data server, which it
 * gets through a factory on every call. A value query picks a server operation by file type and
 * builds a UTC request with duplicate ids removed and a fresh GUID attached. It then pages through
 * the responses until the server reports no more and splits the records into one series per
 * requested id. Configuration and the earliest data time are cached in fields that several methods
 * share. On channel abort or fault, the disconnect event is raised on a background task, and
 * caught failures are logged and rethrown through HandleException.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Range = Normevex.Core.Client.Helpers.Range<System.DateTime>;
using Normevex.Core.DataTranslator;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using Autofac;

namespace Normevex.Core.Service
{
    public class RemoteReaderProxy : IBufferedDataRetrieval, IRemoteConnectionEvents, IClientEvents
	{
		protected IFactory<IRemoteDataServer> remoteDataServer;
		protected Guid id = Guid.NewGuid();
		/// <summary>
		/// Cached configuration; an empty list counts as not yet fetched, so GetConfiguration asks
		/// the server again whenever it is empty.
		/// </summary>
		protected IList<Record> configRecords = new List<Record>();
		/// <summary>
		/// Earliest data time cache, written by both GetMinDataTime and the all-racks branch of
		/// GetFileIntervals; MinValue means unknown.
		/// </summary>
		protected DateTime minDataTime = DateTime.MinValue;
		protected IDataTranslationHelper dataTranslator = new DataTranslationHelper();
		private object _lock = new object();
		protected string databaseName = string.Empty;
        protected string rackName = string.Empty;
		protected long instanceId;

        public RemoteReaderProxy(IFactory<IRemoteDataServer> remoteDataServer, long instance)
		{
			this.remoteDataServer = remoteDataServer;
			instanceId = instance;
		}

        public string RackName { get { return rackName; } }
        public string Error { get; private set; }
        /// <summary>
        /// The name is fetched lazily and cached, but a null or empty name is not kept, so the
        /// server is asked again on the next read.
        /// </summary>
        public string DatabaseName { get { if (string.IsNullOrEmpty(databaseName)) databaseName = remoteDataServer.Get().GetConnectionName(); return databaseName; } }

		public void Initialize(string databaseName, string rackName)
		{
			this.rackName = rackName;
        }

		public void CloseReader()
		{
			// Emptying the cache makes the next GetConfiguration call fetch from the server again.
			configRecords.Clear();
		}

		#region IPlayback Implementation

		public IList<Record> GetConfiguration()
		{
			IList<Record> output = new List<Record>();

			try
			{
				// Only get config if have not get already.  This should only happend 1 time.
				if (configRecords.Count == 0)
				{
					Stream configStream = remoteDataServer.Get().GetConfig();
					if (configStream.IsNotNull())
					{
						configRecords = configStream.ToObjects<Record>();
					}
				}

				// The cached list itself is returned, so any change a caller makes to it also
				// changes what later calls return.
				output = configRecords;
			}
			catch (CommunicationObjectAbortedException e)
			{
				// Because HandleException rethrows, no catch branch reaches the return below; the
				// caller receives the exception after it is logged.
				HasDisconnected();
				HandleException(e, "Failed to get configuration");
			}
			catch (CommunicationObjectFaultedException e)
			{
				HasDisconnected();
				HandleException(e, "Failed to get configuration");
			}
			catch (Exception ex)
			{
				HandleException(ex, "Failed to get configuration");
			}

			return output;
		}

		public IList<string> GetInformationItems()
		{
			IList<string> output = new List<string>();

			try
			{
				output = remoteDataServer.Get().GetConnectionSources();
			}
			catch (CommunicationObjectAbortedException e)
			{
				HasDisconnected();
				HandleException(e, "Failed to get information items");
			}
			catch (CommunicationObjectFaultedException e)
			{
				HasDisconnected();
				HandleException(e, "Failed to get information items");
			}
			catch (Exception ex)
			{
				HandleException(ex, "Failed to get information items");
			}
			return output;
		}

		public MemoryStream GetInformation(string itemName)
		{
			return null;
		}

		public bool UnlockItems(IList<string> itemNames)
		{
			return false;
		}

		public IList<TimeSeriesData> GetValue(CrashFileTypes fileType, IList<CacheId> idList, DateTime sampleTimeUtc)
		{
			IList<TimeSeriesData> output = new List<TimeSeriesData>();
			// This GUID identifies the request to the server so the generic catch below can ask
			// for it to be cancelled.
			var sequenceNumber = GetNextSequenceNumber();

			try
			{
				Func<RemoteDataRequest, RemoteDataResponse> function = null;

				if (fileType == CrashFileTypes.FastTrend)
					function = request => remoteDataServer.Get().GetValue(request);
				if (fileType == CrashFileTypes.Waveform)
					function = request => remoteDataServer.Get().GetWaveform(request);
				
				// Any other file type leaves function null, so an empty list is returned without
				// contacting the server.
				if (function.IsNotNull())
				{
					// Asks for a single sample at sampleTimeUtc: end time MinValue, max samples 1,
					// cancel flag false.
					var dataRequest = CreateDataRequest(idList, sampleTimeUtc, DateTime.MinValue, 1, sequenceNumber, false);
					var response = ProcessRemoteQuery(dataRequest, function, fileType);
					output = DataResponseToTimeSeriesData(fileType, idList, sampleTimeUtc, sampleTimeUtc, response);
				}
			}
			catch (CommunicationObjectAbortedException e)
			{
				HasDisconnected();
				HandleException(e, "Failed to get remote value");
			}
			catch (CommunicationObjectFaultedException e)
			{
				HasDisconnected();
				HandleException(e, "Failed to get remote value");
			}
			catch (Exception ex)
			{
				try
				{
					// Cancellation is attempted only for non-channel errors; a failed cancel is
					// logged and does not replace the original exception.
					remoteDataServer.Get().CancelRequest(sequenceNumber);
				}
				catch(Exception e)
				{
					e.Log("Failed to cancel GetValue: " + sequenceNumber + " Instance: " + instanceId);
				}
				HandleException(ex, "Failed to get remote value");
			}

			return output;
		}

		public IList<TimeSeriesData> GetValues(CrashFileTypes fileType, IList<CacheId> idList, DateTime startTimeUtc, DateTime endTimeUtc, int maxValues, DataRetrievalAlgorithm algorithm, CancellationTokenSource cancelToken)
		{
			IList<TimeSeriesData> output = new List<TimeSeriesData>();
			var sequenceNumber = GetNextSequenceNumber();

			try
			{
				Func<RemoteDataRequest, RemoteDataResponse> function = null;

				if (fileType == CrashFileTypes.FastTrend)
				{
                    // Only FastTrend distinguishes algorithms: PlotValues uses the plot operation,
                    // and any other algorithm uses the recorded-values one.
                    if (algorithm == DataRetrievalAlgorithm.PlotValues)
					    function = request => remoteDataServer.Get().PlotValues(request);
                    else
					    function = request => remoteDataServer.Get().RecordedValues(request);
				}
				if (fileType == CrashFileTypes.Waveform)
					function = request => remoteDataServer.Get().GetWaveforms(request);
				if (fileType == CrashFileTypes.Event)//get event logs
					function = request => remoteDataServer.Get().GetEvents(request);//get event logs
				if (fileType == CrashFileTypes.Reference)
					function = request => remoteDataServer.Get().GetReferenceData(request);
				
				if (function.IsNotNull())
				{
					// The token is only read here; cancelling it afterwards does not stop a paging
					// loop that is already running.
					var dataRequest = CreateDataRequest(idList, startTimeUtc, endTimeUtc, maxValues, sequenceNumber, cancelToken.IsCancellationRequested);
					var response = ProcessRemoteQuery(dataRequest, function, fileType);
					output = DataResponseToTimeSeriesData(fileType, idList, startTimeUtc, endTimeUtc, response);
				}
			}
			catch (CommunicationObjectAbortedException e)
			{
				HasDisconnected();
				HandleException(e, "Failed to get remote values");
			}
			catch (CommunicationObjectFaultedException e)
			{
				HasDisconnected();
				HandleException(e, "Failed to get remote values");
			}
			catch (Exception ex)
			{
				try
				{
					remoteDataServer.Get().CancelRequest(sequenceNumber);
				}
				catch(Exception e)
				{
					e.Log("Failed to cancel GetValues: " + sequenceNumber + " instance: " + instanceId);
				}
				HandleException(ex, "Failed to get remote values");
			}

			return output;
		}

		/// <summary>
		/// Pages through one query: each response's LastTime becomes the next StartTime, and the
		/// loop repeats while HasMore is true. Every page is kept, including the last. The request
		/// is modified in place, so afterwards its StartTime holds the last page's start.
		/// </summary>
		private IList<RemoteDataResponse> ProcessRemoteQuery( RemoteDataRequest dataRequest, Func<RemoteDataRequest, RemoteDataResponse> remoteFunc, CrashFileTypes fileType)
		{
			IList<RemoteDataResponse> result = new List<RemoteDataResponse>();

			// The paging loop is handed to Log.It as a delegate, with a message naming the type,
			// the start, the duration when the end is after the start, and the sample limit.
			Log.It("Data Query: " + fileType.Name() + "  Start: " + dataRequest.StartTime.ToString("HH:mm:ss.ffff") + (dataRequest.EndTime > dataRequest.StartTime ? " Duration (min): " + (dataRequest.EndTime - dataRequest.StartTime).TotalMinutes : "") + " Max: " + dataRequest.MaxSamples, () =>
				{
					// copy time because we'll want to update it
					var startTime = dataRequest.StartTime;
					var noData = false;
					do
					{
						dataRequest.StartTime = startTime;
						var dataResponse = remoteFunc.Invoke(dataRequest);
						result.Add(dataResponse);
						startTime = dataResponse.LastTime;
						noData = dataResponse.HasMore;
					}
					while (noData);
				});

			return result;
		}

        private IList<TimeSeriesData> DataResponseToTimeSeriesData(CrashFileTypes fileType, IList<CacheId> idList, DateTime startTimeUtc, DateTime endTimeUtc, IList<RemoteDataResponse> dataResponses)
		{
			IList<TimeSeriesData> output = new List<TimeSeriesData>();

            // Records from all response pages are gathered in order, and one series covering the
            // full requested range is added per id.
            var records = dataResponses.SelectMany(dataResponse => dataResponse.Data.ToObjects<Record>()).ToList();
                // Series follow idList as given, not the deduplicated request ids: for [A, A] the
                // request carries A once, but two series each receive all of A's records.
                foreach (CacheId id in idList)
                {
                    // make data object
                    var series = new TimeSeriesData(id, Range.Create(startTimeUtc, endTimeUtc), startTimeUtc)
                    {
                        RelationshipTypeID = id.RelationshipTypeId, 
                        RelationshipOrder = id.RelationshipOrder, 
                        AssociatedId = id.AssociatedId
                    };

                    output.Add(series);

                    // find data for series
					var recordsForIds = records.Where(rec => rec.Id == id.Id).ToList();// YES it's supposed to be a list - must materialize the loop
                    // An empty id takes every record from all pages.
                    if (id.Id == Guid.Empty)
                        recordsForIds = records.ToList();


                    var values = new List<NormevexValue>();
                    var addedFirstWaveform = false;

                    foreach (var record in recordsForIds)
                    {
                        // IFastTrend is tested first, so a record that matches several branches is
                        // handled as IFastTrend; records of none of these types are skipped.
                        if (record is IFastTrend)
                        {
                            if (fileType == CrashFileTypes.Waveform)
                            {//get just the first one because this broke ReportView for some reason...
                                // For waveform queries only the first IFastTrend record that
                                // yields values is used; a record that gives none leaves the flag
                                // unset, so the next one is tried.
                                if (!addedFirstWaveform)
                                {
                                    values.Append((record as IFastTrend).GetAll());
                                    if (values.Count > 0)
                                        addedFirstWaveform = true;
                                }
                            }
                            else
                                values.Append((record as IFastTrend).GetAll());
                        }
                        else if (record is WaveformData)
                        {
                            values.Append((record as WaveformData).ToNormevexValues());
                        }
                        else if (record is EventView || record is CmsEventRecordView || record is ReferenceData)
                        {
                            // Event and reference records are translated one at a time, using the
                            // DateTimeKind of the requested start.
                            values.Append(dataTranslator.RecordToNormevexValuesRange(new List<Record> { record }, startTimeUtc.Kind));
                        }
                    }
					series.Points.Append( values );
                }

			return output;
		}

		public int GetValueCount(CrashFileTypes fileType, CacheId id, DateTime startTimeUtc, DateTime endTimeUtc)
		{
			var result = 0;
			// Fetches every recorded value in the range, with no sample cap and a token that is
			// never cancelled, then counts the points.
			var data = GetValues(fileType, new List<CacheId> { id }, startTimeUtc, endTimeUtc, int.MaxValue, DataRetrievalAlgorithm.Recorded, new CancellationTokenSource());
            data.Each((tsd) =>
                {
                    if (fileType == CrashFileTypes.Waveform)
                    {
                        // Waveform counts come from integer division of the points: at the default
                        // size of 2048, 6144 points give 3 and 5000 give 2. A matching
                        // WaveformData configuration record supplies the real size.
                        int wfSize = 2048;
                        // Runs once per series, but after the first non-empty fetch the
                        // configuration comes from the cache.
                        var thisConfigRecords = this.GetConfiguration();
                        var thisWaveform = thisConfigRecords.FirstOrDefault(x => x.Id == id.Id) as WaveformData;
                        if (thisWaveform.IsNotNull())
                            wfSize = (int)thisWaveform.WaveformSize;
                        result += (tsd.Points.Count / wfSize);
                    }
                    else
                        result += tsd.Points.Count;
                });
			return result;
		}

		public DateTime GetMinDataTime(CrashFileTypes fileType, IList<CacheId> idList, DateTime startTimeRangeUtc, DateTime endTimeRangeUtc)
		{
			var output = DateTime.MinValue;

			// Cached after the first lookup, and GetFileIntervals for all racks also overwrites it.
			// The fileType, ids and range arguments are not used. Stays MinValue when no intervals
			// exist, so the server is asked again next time.
			if (minDataTime == DateTime.MinValue)
			{
				// GetFileIntervals has already set minDataTime from the first interval; the line
				// below sets it again from the Start of the first returned range.
				var fileIntervals = GetFileIntervals(Guid<IAsset>.Empty);
				if (fileIntervals.Any())
					minDataTime = fileIntervals.First().Start;
			}
			output = minDataTime;

			return output;
		}

		#endregion

		#region IRemoteQuery Implementation

		public IList<Range> GetFileIntervals(in Guid<IAsset> rackId)
		{
			IList<Range> output = new List<Range>();

			try
			{
				var results = remoteDataServer.Get().GetDataAvailability(new RemoteRackId { Id = rackId });
				var intervals = results.Data.ToObjects<Record>();

				var timeSet = false;
				// Each availability record is cast to TestRun; a record of another type throws and
				// ends up in the generic catch.
				foreach (var interval in intervals.Cast<TestRun>())
				{
					if (!timeSet && rackId.Equals(Guid<IAsset>.Empty))
					{
						// Taken from the first interval of the all-racks query, converted to UTC.
						minDataTime = interval.StartTime == DateTime.MinValue ? DateTime.MinValue : interval.StartTime.ToUniversalTime();
						timeSet = true;
					}

					// MinValue and MaxValue pass through unconverted, so open-ended bounds keep
					// their sentinel values; all other times are converted to UTC.
					var startTime = interval.StartTime == DateTime.MinValue ? DateTime.MinValue : interval.StartTime.ToUniversalTime();
					var endTime = interval.EndTime == DateTime.MaxValue ? DateTime.MaxValue : interval.EndTime.ToUniversalTime();

					output.Add(Range.Create(startTime, endTime));
				}
			}
			catch (CommunicationObjectAbortedException e)
			{
				HasDisconnected();
				HandleException(e, "Failed to get remote file intervals");
			}
			catch (CommunicationObjectFaultedException e)
			{
				HasDisconnected();
				HandleException(e, "Failed to get remote file intervals");
			}
			catch (Exception ex)
			{
				HandleException(ex, "Failed to get remote file intervals");
			}

			return output;
		}

        public bool IsActive()
        {
			// Active means the server reports a non-empty connection name; exceptions here are not
			// caught.
			return !String.IsNullOrEmpty(remoteDataServer.Get().GetConnectionName());			
		}

		#endregion
 
		#region IRemoteConnectionEvents Implementation

		public event Action HasDisconnectedEvent;

        public void HasDisconnected()
        {
            // The event is raised on a background task, so the calling catch block goes on to
            // HandleException without waiting for handlers; handler exceptions are only logged.
            Task.Factory.StartNew(() =>
                {
                    try
                    {
                        if (HasDisconnectedEvent != null)
                            HasDisconnectedEvent();
                    }
                    catch (Exception ex)
                    {
                        ex.Log("Has Disconnected: " + instanceId);
                    }
                });
        }

		#endregion

		#region IClientEvents Implementation

		/// <summary>
		/// Client event registration and heartbeats are not supported here; both methods always
		/// throw.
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

		/// <summary>
		/// Each request gets a new random GUID rather than a counter, so the numbers carry no
		/// order.
		/// </summary>
		private Guid GetNextSequenceNumber()
		{
			return Guid.NewGuid();
		}

		//don't get values for repeated Ids
		protected RemoteDataRequest CreateDataRequest(IList<CacheId> queryIds, DateTime startTime, DateTime endTime, int maxValues, Guid sequenceNumber, bool isCanceled)
		{
			// Keeps the first CacheId for each Id in input order: for [A(type 1), B, A(type 2)]
			// the request holds A with type 1 and B, and the second A's relationship type is
			// dropped.
			var distinctIds = new List<CacheId>();
			queryIds.Each(id =>
			{
				if (!distinctIds.Any(did => did.Id == id.Id))
					distinctIds.Add(id);
			});
            // All times are sent in UTC, and Timestamp repeats the start time.
            return new RemoteDataRequest
            {
                Ids = distinctIds.ConvertAll(cid => new RemoteRequestId { Id = cid.Id, DataType = cid.RelationshipTypeId }),
                StartTime = startTime.ToUniversalTime(),
                EndTime = endTime.ToUniversalTime(),
                Timestamp = startTime.ToUniversalTime(),
                MaxSamples = maxValues,
                IsCanceled = isCanceled,
                SequenceNumber = sequenceNumber,
            };
		}

        protected void HandleException(Exception ex, string message)
        {
            ex.Log(message);
            // Logs the exception and then rethrows the same object, so every catch that calls this
            // still ends by passing the failure to the caller.
            throw ex;
        }
	}
}
