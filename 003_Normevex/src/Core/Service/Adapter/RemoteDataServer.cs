/*
 * Serves remote clients over a per-address server object: configuration, time-series, waveform,
 * event and reference data are read through a buffered retrieval service, converted to Record
 * lists and returned as serialized streams, while configuration and reference data sent in are
 * written through a buffered writer. Instances are created and cached per IP address by two static
 * factories, which call Start so the server hooks rack configuration, data and event notifications
 * and forwards them to registered client callbacks. Clients must call GetConfig before
 * configuration-dependent features work, since it fills the cache and rack map used by waveform
 * conversion and new-data notifications. One static lock is shared by every instance and the
 * factories. Long reads can be cancelled by sequence number until they finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Collection;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Wcf;

namespace Normevex.Core.Service.Adapter
{
    public sealed class RemoteDataServer : IRemoteDataServer
    {
        #region fields

        /// <summary>
        /// Display name for the remoting endpoint; the value is not used by code in this class.
        /// </summary>
        public const string RemotingName = "Remote Data Server";
        /// <summary>
        /// The port the service hosts this server on (App.config) and its clients dial.
        /// </summary>
        public const int DefaultPort = 8003;
        public const string RemoteRoleGroupName = "Setpoint Remote Users";
        public const string RemoteUserName = "S3tp01ntR3m0t3Us3r";
        /// <summary>
        /// Evaluated once when the type is first used, so the text reflects whatever translation is
        /// active at that moment.
        /// </summary>
        public static string RemoteGroupDescription = "RemoteGroupDescription".Translate();
        public static string RemoteUserDescription = "RemoteUserDescription".Translate();
        public static string RemoteUserDisplayName = "RemoteUserDisplayName".Translate();
        
        /// <summary>
        /// Ids that clients have subscribed to for new-data notifications; one list shared by all
        /// clients registered on this instance, and duplicates are kept.
        /// </summary>
        private readonly IList<Guid> subscriptionList = new List<Guid>();
        /// <summary>
        /// Maps incoming data ids to waveform ids; empty until GetConfig runs, and reset to empty
        /// by Dispose.
        /// </summary>
        private readonly RackToCMSMap rackMap = new RackToCMSMap();
        private readonly IDataTranslationHelper dataTranslation = new DataTranslationHelper();
        private readonly IRemoteAggregate remoteConnections;
        /// <summary>
        /// Callbacks added by Register; both notification handlers raise on every entry here.
        /// </summary>
        private readonly ClientEventsCollection<IRemoteEvents> clientRemoteEvents = new ClientEventsCollection<IRemoteEvents>();
        private readonly ISetpointRackRecordEvents rackEvents;
        private readonly ISetpointRackBufferEvents rackBufferEvents;
        private readonly IBufferedDataRetrieval dataRetrievalService;
        private readonly IBufferedDataWriter dataWriterService;
        private readonly IDataTime dataTime;
        /// <summary>
        /// Keyed by the request sequence number; an entry lives only while a PlotValues,
        /// RecordedValues, GetReferenceData, GetEvents or GetWaveforms call is running.
        /// </summary>
        private readonly IDictionary<Guid, CancellationTokenSource> cancellationMap = new Dictionary<Guid, CancellationTokenSource>();
        private readonly Func<IRemoteEvents> clientFactory;
        private readonly string computerName;

        /// <summary>
        /// Cached connection name; filled lazily by GetConnectionName.
        /// </summary>
        private string rackName = string.Empty;
        /// <summary>
        /// Replaced by GetConfig and read under _lock by waveform conversion; stays empty until the
        /// first GetConfig call.
        /// </summary>
        private IList<Record> configCache = new List<Record>();

        /// <summary>
        /// Static, so it serializes work across all server instances, not just within one.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// 4 * 1024 * 1024 = 4194304 bytes; a serialized response longer than this is reduced by
        /// TimeSeriesDataToDataResponse.
        /// </summary>
        private const int MaxResponseSize = 4194304;
        #endregion
        #region static interface

        /// <summary>
        /// Servers from Instance, looked up by InstanceId; kept separate from
        /// InstanceListForAdapter, so one address can have a server in each list.
        /// </summary>
        private static readonly IList<RemoteDataServer> InstanceList = new List<RemoteDataServer>();
        private static readonly IList<RemoteDataServer> InstanceListForAdapter = new List<RemoteDataServer>();

        /// <summary>
        /// Returns the cached server for ipAddress if one exists, ignoring all other arguments;
        /// otherwise builds one, starts it and caches it, all under _lock so two concurrent callers
        /// for the same address get the same object.
        /// </summary>
        public static RemoteDataServer Instance(IRemoteAggregate remoteConnections, IBufferedDataRetrieval dataRetrieval, IBufferedDataWriter dataWriter, ISetpointRackRecordEvents rackEvents, ISetpointRackBufferEvents bufferEvents, IDataTime dataTime, string computerName, string ipAddress, Func<IRemoteEvents> clientFactory)
        {
            lock (_lock)
            {
                var result = InstanceList.FirstOrDefault(rds => rds.InstanceId == ipAddress);

                if (result != null) return result;

                result = new RemoteDataServer(remoteConnections, dataRetrieval, dataWriter, rackEvents, bufferEvents, dataTime, computerName, ipAddress, clientFactory);
                // Start runs before the server is added, so event handlers are already attached
                // when other callers can reach it.
                result.Start();
                InstanceList.Add(result);
                return result;
            }
        }

        /// <summary>
        /// Same as Instance but uses its own cache, so these servers are never returned by Instance
        /// and vice versa.
        /// </summary>
        public static RemoteDataServer InstanceForAdapter(IRemoteAggregate remoteConnections, IBufferedDataRetrieval dataRetrieval, IBufferedDataWriter dataWriter, ISetpointRackRecordEvents rackEvents, ISetpointRackBufferEvents bufferEvents, IDataTime dataTime, string computerName, string ipAddress, Func<IRemoteEvents> clientFactory)
        {
            lock (_lock)
            {
                var result = InstanceListForAdapter.FirstOrDefault(rds => rds.InstanceId == ipAddress);

                if (result != null) return result;

                result = new RemoteDataServer(remoteConnections, dataRetrieval, dataWriter, rackEvents, bufferEvents, dataTime, computerName, ipAddress, clientFactory);
                result.Start();
                InstanceListForAdapter.Add(result);
                return result;
            }
        }

        /// <summary>
        /// Holds the IP address given at construction; both factory lookups match on it.
        /// </summary>
        public string InstanceId { get; set; }

        #endregion

        #region constructors

        /// <summary>
        /// Does not start the server; without Start no rack notifications are forwarded to clients.
        /// </summary>
        public RemoteDataServer(IRemoteAggregate remoteConnections, IBufferedDataRetrieval dataRetrieval, IBufferedDataWriter dataWriter, ISetpointRackRecordEvents rackEvents, ISetpointRackBufferEvents bufferEvents, IDataTime dataTime, string computerName, string ipAddress, Func<IRemoteEvents> clientFactory)
        {
            // Only these four dependencies are checked; remoteConnections, dataWriter,
            // computerName and clientFactory are stored as given.
            PreconditionExtensions.Throws<NullReferenceException>(dataTime.IsNull(), "Failed to provide IDataTime");
            PreconditionExtensions.Throws<NullReferenceException>(rackEvents.IsNull(), "Failed to provide ISetpointRackRecordEvents");
            PreconditionExtensions.Throws<NullReferenceException>(bufferEvents.IsNull(), "Failed to provide ISetpointRackBufferEvents");
            PreconditionExtensions.Throws<NullReferenceException>(dataRetrieval.IsNull(), "Failed to provide IBufferedDataRetrieval");

            this.computerName = computerName;
            dataRetrievalService = dataRetrieval;
            dataWriterService = dataWriter;
            this.remoteConnections = remoteConnections;
            this.rackEvents = rackEvents;
            rackBufferEvents = bufferEvents;
            this.clientFactory = clientFactory;
            this.dataTime = dataTime;
            InstanceId = ipAddress;
        }

        #endregion

        #region public methods

        /// <summary>
        /// Unhooks the rack events before clearing state, so handlers do not run against emptied
        /// caches. This instance itself is then dropped from the static lists, so a later
        /// Instance call for the same address builds a new server. The static lists are changed
        /// here without taking _lock.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Log.AtInfo($"Disposing of Remote Data Server: {dataWriterService.DatabaseName}");
                rackEvents.NewConfigurationEvent -= rackEvents_NewConfigurationEvent;
                rackBufferEvents.HasNewDataEvent -= rackBufferEvents_HasNewDataEvent;
                rackBufferEvents.HasNewEventsEvent -= rackBufferEvents_HasNewEventsEvent;

                // Closing the reader and writer here means any later data call on this instance
                // goes to closed services and ends in that method's catch.
                dataRetrievalService.CloseReader();
                dataWriterService.CloseWriter();
                subscriptionList.Clear();
                configCache.Clear();
                rackMap.Initialize(new List<Record>());

                // Remove the reference to this from the static list so that Dispose can be called if needed.
                var item = InstanceList.FirstOrDefault(rds => ReferenceEquals(rds, this));
                if (item != null)
                {
                    InstanceList.Remove(item);
                }
                var itemToYank = InstanceListForAdapter.FirstOrDefault(rds => ReferenceEquals(rds, this));
                if (itemToYank != null)
                {
                    InstanceListForAdapter.Remove(itemToYank);
                }
            }
            catch (Exception ex)
            {
               ex.Log("Failed to dispose remote data server");
            }
        }

        /// <summary>
        /// Returns an empty list when the lookup throws, so callers never get null from this
        /// method's own path.
        /// </summary>
        public IList<string> GetConnectionSources()
        {
            IList<string> result = new List<string>();
            try
            {
                result = remoteConnections.Get();
            }
            catch (Exception ex)
            {
                ex.Log("Failed to get connection sources");
            }
            return result;
        }

        /// <summary>
        /// Reloads configuration on every call, replacing configCache and rebuilding rackMap under
        /// _lock, so waveform conversion and new-data notification use the latest configuration.
        /// Returns an empty MemoryStream when no configuration is found or when retrieval throws.
        /// </summary>
        public Stream GetConfig()
        {
            Stream result = new MemoryStream();
            try
            {
                lock (_lock)
                {
                    // Clears the old list object before the field is pointed at the freshly
                    // retrieved one.
                    configCache.Clear();

                    configCache = dataRetrievalService.GetConfiguration();
                    rackMap.Initialize(configCache);

                    if (configCache.Any())
                    {
                        IList<Record> locations = new List<Record>();
                        // Location records are added only when a data time exists; they cover the
                        // hour before it, e.g. a time of 10:00 gives 09:00 to 10:00.
                        if (dataTime.HasTime())
                        {
                            var endTime = dataTime.GetTime();
                            var startTime = endTime.Subtract(TimeSpan.FromHours(1));
                            locations = CoreConfigurationHelper.CreateLocations(configCache, startTime, endTime);
                        }
                        // The stream holds the configuration records followed by any location
                        // records.
                        result = configCache.Append(locations).ToStream();
                    }    
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to get config");
            }
            return result;
        }

        /// <summary>
        /// Writes the received records as configuration marked as coming from CMS, using the
        /// response's LastTime, then runs the configuration handler, which only logs.
        /// </summary>
        public void UpdateConfiguration(RemoteDataResponse configResponse)
        {
            try
            {
                lock (_lock)
                {
                    var records = configResponse.Data.ToObjects();
                    dataWriterService.WriteConfiguration(records, configResponse.LastTime, fromCms: true);
                    // Does not refresh configCache or rackMap; a client must call GetConfig for
                    // the new configuration to affect conversion and notifications.
                    rackEvents_NewConfigurationEvent();
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to update remote config");
            }
        }

        /// <summary>
        /// Writes the records as Reference data only when IsWriteableReference finds at least one
        /// suitable record; the whole list is then written, including records of other kinds, with
        /// LastTime given for both time arguments.
        /// </summary>
        public void WriteData(RemoteDataResponse dataResponse)
        {
           try
            {
                lock (_lock)
                {
                    var dataRecords = dataResponse.Data.ToObjects();

                    if (IsWriteableReference(dataRecords))
                    {
                        dataWriterService.WriteData(dataWriterService.DatabaseName, CrashFileTypes.Reference, dataRecords, dataResponse.LastTime, dataResponse.LastTime, string.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to write remote data");
            }
        }

        /// <summary>
        /// True if any record is ReferenceData or a CmsEventRecordView; an empty list gives false,
        /// so nothing is written.
        /// </summary>
        private bool IsWriteableReference(IList<Record> dataRecords)
        {
            return dataRecords.Any(
                dr => dr is ReferenceData || dr is CmsEventRecordView);
        }

        /// <summary>
        /// Only Reference and Folder types are cleared, and only when the writer also implements
        /// IBufferedDataRemover; any other type or writer is a silent no-op.
        /// </summary>
        public void ClearData(CrashFileTypes fileType)
        {
            try
            {
                if (fileType.Equals(CrashFileTypes.Reference) || fileType.Equals(CrashFileTypes.Folder))
                {
                    var remover = dataWriterService as IBufferedDataRemover;
                    remover?.ClearData(fileType);
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to write remote data");
            }
        }

        /// <summary>
        /// Turns each stored file interval for the rack asset into a TestRun record carrying its
        /// start and end; if retrieval throws, the response is returned with Data left unset.
        /// </summary>
        public RemoteDataResponse GetDataAvailability(RemoteRackId rackId)
        {
            var result = new RemoteDataResponse();

            try
            {
                IList<Record> timeRanges = new List<Record>();
                var assetId = new Guid<IAsset>(rackId.Id);
                var ranges = dataRetrievalService.GetFileIntervals(in assetId);

                foreach (var range in ranges)
                {
                    timeRanges.Add(new TestRun
                        {
                            StartTime = range.Start,
                            EndTime = range.End
                        });
                }

                result.Data = timeRanges.ToStream();
            }
            catch (Exception ex)
            {
               ex.Log("Failed to get data availability");
            }

            return result;
        }

        /// <summary>
        /// Cancels only while the request is still running and its token is in the map; a cancel
        /// that arrives before the request starts or after it ends does nothing, and a later
        /// request with that number gets a fresh token.
        /// </summary>
        public void CancelRequest(Guid dataRequestSequenceNumber)
        {
            lock (_lock)
            {
                CancellationTokenSource cancelToken;
                if (cancellationMap.TryGetValue(dataRequestSequenceNumber, out cancelToken))
                {
                    cancelToken.Cancel();
                }
            }
        }

        /// <summary>
        /// Each of these range methods runs through ProcessGetValuesRequest and removes the
        /// request's token in finally, so cancellationMap does not keep finished requests even when
        /// retrieval throws.
        /// </summary>
        public RemoteDataResponse PlotValues(RemoteDataRequest dataRequest)
        {
            var response = new RemoteDataResponse();

            try
            {
                response = ProcessGetValuesRequest(dataRequest, CrashFileTypes.FastTrend, DataRetrievalAlgorithm.PlotValues);
            }
            catch (Exception ex)
            {
                ex.Log("Failed to get plot values");
            }
            finally
            {
                RemoveCancellationTokenSource(dataRequest);
            }

            return response;
        }

        /// <summary>
        /// An oversized FastTrend result here is replaced by a PlotValues result for the same
        /// request; see TimeSeriesDataToDataResponse.
        /// </summary>
        public RemoteDataResponse RecordedValues(RemoteDataRequest dataRequest)
        {
            var response = new RemoteDataResponse();

            try
            {
                response = ProcessGetValuesRequest(dataRequest, CrashFileTypes.FastTrend, DataRetrievalAlgorithm.Recorded);
            }
            catch (Exception ex)
            {
                ex.Log("Failed to get recorded values");
            }
            finally
            {
                RemoveCancellationTokenSource(dataRequest);
            }

            return response;
        }

        public RemoteDataResponse GetReferenceData(RemoteDataRequest dataRequest)
        {
            var response = new RemoteDataResponse();
            
            try
            {
                response = ProcessGetValuesRequest(dataRequest, CrashFileTypes.Reference, DataRetrievalAlgorithm.Recorded);
            }
            catch (Exception ex)
            {
                ex.Log("Failed to get events");
            }
            finally
            {
                RemoveCancellationTokenSource(dataRequest);
            }

            return response;
        }

        public RemoteDataResponse GetEvents(RemoteDataRequest dataRequest)
        {
            var response = new RemoteDataResponse();

            try
            {
                response = ProcessGetValuesRequest(dataRequest, CrashFileTypes.Event, DataRetrievalAlgorithm.Recorded);
            }
            catch (Exception ex)
            {
                ex.Log("Failed to get events");
            }
            finally
            {
                RemoveCancellationTokenSource(dataRequest);
            }

            return response;
        }

        public RemoteDataResponse GetWaveforms(RemoteDataRequest dataRequest)
        {
            var response = new RemoteDataResponse();

            try
            {
                response = ProcessGetValuesRequest(dataRequest, CrashFileTypes.Waveform, DataRetrievalAlgorithm.Recorded);
            }
            catch (Exception ex)
            {
                ex.Log("Failed to get waveforms");
            }
            finally
            {
                RemoveCancellationTokenSource(dataRequest);
            }

            return response;
        }

        /// <summary>
        /// Single-timestamp reads register no cancellation token, so CancelRequest has no effect on
        /// them.
        /// </summary>
        public RemoteDataResponse GetValue(RemoteDataRequest dataRequest)
        {
            var response = new RemoteDataResponse();

            try
            {
                response = ProcessGetValueRequest(dataRequest, CrashFileTypes.FastTrend);
            }
            catch (Exception ex)
            {
                ex.Log("Failed to get value");
            }
            
            return response;
        }

        public RemoteDataResponse GetWaveform(RemoteDataRequest dataRequest)
        {
            var response = new RemoteDataResponse();

            try
            {
                response = ProcessGetValueRequest(dataRequest, CrashFileTypes.Waveform);
            }
            catch (Exception ex)
            {
                ex.Log("Failed to get waveform");
            }

            return response;
        }

        public RemoteDatabaseResponse GetRemoteFiles()
        {
            var result = new RemoteDatabaseResponse();

            try
            {
                // Reads the storage path once and derives DriveLetter and StoragePath from it
                // below.
                var storagePath = remoteConnections.GetStoragePath();
                // Uses the computer name when one was given, else the connection name.
                result.DatabaseName = GetConnectionServer();
                // A path that starts with a drive, such as "D:\x\y", gives the drive letter "D" and
                // the storage path "x\y"; one with no drive ("/x/y", or none) gives no drive letter
                // and the path below its root.
                var root = string.IsNullOrEmpty(storagePath) ? string.Empty : Path.GetPathRoot(storagePath);
                // Trims the separators from the root, e.g. "D:\" becomes "D".
                result.DriveLetter = root.TrimEnd(':', '\\', '/');
                result.MachineName = Environment.MachineName;
                result.StoragePath = storagePath.Substring(root.Length);

                // The same source list as GetConnectionSources, copied into Folders one entry at a
                // time.
                foreach (var item in remoteConnections.Get())
                {
                    result.Folders.Add(item);
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to get remote files");
            }

            return result;
        }

        /// <summary>
        /// Caches the name after the first non-empty result; an empty or null result is asked for
        /// again on the next call. If the lookup throws, the current cached value, possibly empty,
        /// is returned.
        /// </summary>
        public string GetConnectionName()
        {
            try
            {
                if (rackName.IsNullOrEmpty())
                {
                    rackName = remoteConnections.GetName();
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to get connection file");
            }

            return rackName;
        }

        /// <summary>
        /// A non-empty computer name passed at construction takes priority over the connection
        /// name.
        /// </summary>
        public string GetConnectionServer()
        {
            if (computerName.IsNotNullOrEmpty())
            {
                return computerName;
            }

            return GetConnectionName();
        }

        /// <summary>
        /// Adds every id under _lock with no duplicate check, so subscribing twice adds two
        /// entries.
        /// </summary>
        public void SubscribeForWaveforms(RemoteHasData subscriberInfo)
        {
            try
            {
                var values = subscriberInfo.IdList;

                lock (_lock)
                {
                    foreach (var id in values)
                    {
                        subscriptionList.Add(id);
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to subscribe for waveforms");
            }
        }

        /// <summary>
        /// Each listed id removes one matching entry, so an id subscribed twice needs two
        /// unsubscribes before it stops being notified.
        /// </summary>
        public void UnsubscribeForWaveforms(RemoteHasData subscriberInfo)
        {
            try
            {
                var values = subscriberInfo.IdList;

                lock (_lock)
                {
                    foreach (var waveformId in values)
                    {
                        var foundId = subscriptionList.FirstOrDefault(id => id == waveformId);
                        subscriptionList.Remove(foundId);
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to unsubscribe waveforms");
            }
        }

        /// <summary>
        /// Calls clientFactory each time, so every Register adds one more callback; nothing in this
        /// class removes them.
        /// </summary>
        public void Register()
        {
            clientRemoteEvents.AddEvent(clientFactory());
        }

        public void HeartBeat()
        {
            // Nothing to do here.  Heartbeat used for keep alive.
        }

        /// <summary>
        /// Called once per new server by both factories; attaches the three handlers that Dispose
        /// later detaches, then runs the configuration handler once.
        /// </summary>
        public void Start()
        {
            try
            {
                rackEvents.NewConfigurationEvent += rackEvents_NewConfigurationEvent;
                rackBufferEvents.HasNewDataEvent += rackBufferEvents_HasNewDataEvent;
                rackBufferEvents.HasNewEventsEvent += rackBufferEvents_HasNewEventsEvent;
                rackEvents_NewConfigurationEvent();
            }
            catch (Exception ex)
            {
                ex.Log("Failed to start");
            }
        }

        #endregion

        #region event handlers

        /// <summary>
        /// Only logs; it does not reload configCache or rackMap, which change only through
        /// GetConfig.
        /// </summary>
        private void rackEvents_NewConfigurationEvent()
        {
            try
            {
                Log.AtInfo("Remote Data Server received a new configuration");
            }
            catch (Exception ex)
            {
                ex.Log("Failed to handle new configuration event");
            }
        }

        /// <summary>
        /// Skips empty batches; otherwise forwards all new events to every registered callback,
        /// sending no subscription filter.
        /// </summary>
        private void rackBufferEvents_HasNewEventsEvent(IList<EventView> newEvents)
        {
            try
            {
                if (newEvents.Any())
                {
                    // The response and its stream are built inside the callback, so a new stream
                    // is made each time the callback runs rather than one shared stream being read
                    // by several clients.
                    clientRemoteEvents.RaiseEvent(ev =>
                    {
                        var eventReponse = new RemoteDataResponse
                            {
                                Data = newEvents.ToStream()
                            };
                        ev.HasNewEvents(eventReponse);
                    });
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to invoke has new events event");
            }
        }

        /// <summary>
        /// Notifies clients only for subscribed ids. Each incoming id counts as itself and, when
        /// rackMap knows one, as its waveform id too. Example: data for measurement M mapped to
        /// waveform W, subscriptions [W, X, W]: the candidate list is [W, M], the match is [W, W],
        /// and Distinct sends [W] with the given timestamp.
        /// </summary>
        private void rackBufferEvents_HasNewDataEvent(IList<Guid> newDataList, DateTime timestamp)
        {
            try
            {
                var measurementIdList = new List<Guid>();

                foreach (var dataId in newDataList)
                {
                    Guid waveformId;
                    if (rackMap.TryGetWaveformId(dataId, out waveformId))
                    {
                        measurementIdList.Add(waveformId);
                    }

                    measurementIdList.Add(dataId);
                }

                var newDataToRaise =
                    subscriptionList.Where(id => measurementIdList.Any(measId => id == measId)).Distinct().ToList();

                if (newDataToRaise.Any())
                {
                    var newDataIndication = new RemoteHasData
                    {
                        IdList = newDataToRaise,
                        Timestamp = timestamp
                    };

                    clientRemoteEvents.RaiseEvent(ev => ev.HasData(newDataIndication));
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to invoke has new data event");
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// Converts each retrieved series by file type: FastTrend to a fast-trend record, Waveform
        /// through the cached configuration, Event and Reference through the translation helper.
        /// Other file types add nothing. The list is then serialized, and a result over
        /// MaxResponseSize is replaced or trimmed.
        /// </summary>
        private RemoteDataResponse TimeSeriesDataToDataResponse(CrashFileTypes fileType, IList<TimeSeriesData> tsdList, RemoteDataRequest dataRequest, DataRetrievalAlgorithm algorithm)
        {
            var response = new RemoteDataResponse();
            IList<Record> valueList = new List<Record>();

            foreach (var tsd in tsdList)
            {
                IList<Record> newData = new List<Record>();

                if (fileType == CrashFileTypes.FastTrend)
                {
                    var newFastTrend = FastTrendData.Create(tsd.Id, tsd.Points);
                    newData.Add(newFastTrend);
                }
                else if (fileType == CrashFileTypes.Waveform)
                {
                    // Held while reading configCache so GetConfig cannot swap it mid-lookup.
                    lock (_lock)
                    {
                        // A waveform id not in the cached configuration, e.g. before the first
                        // GetConfig, falls back to a plain fast-trend record.
                        var wfConfig = configCache.OfType<Waveform>().FirstOrDefault(wf => wf.Id == tsd.Id);
                        if (wfConfig.IsNotNull())
                        {
                            var meas = configCache.OfType<Measurement>().FirstOrDefault(m => wfConfig.MeasurementId == m.Id);
                            var sampleRate = wfConfig.SampleRate;
                            // The sample rate comes from the waveform config and the synchronous
                            // flag from its owning measurement's type.
                            var isSync = ((MeasurementType)meas.Meta).IsSynchronous;
                            var wfData = dataTranslation.NormevexValuesToWaveforms(tsd.Id, sampleRate, isSync, tsd.Points);

                            newData.Append(wfData);
                        }
                        else
                        {
                            var newFastTrend = FastTrendData.Create(tsd.Id, tsd.Points);
                            newData.Add(newFastTrend);
                        }
                    }
                }
                else if (fileType == CrashFileTypes.Event)
                {
                    var points = tsd.Points;

                    var mpsEvents = dataTranslation.NormevexValuesToMpsEvents(points);

                    newData.Append(mpsEvents);
                }
                else if (fileType == CrashFileTypes.Reference)
                {
                    var points = tsd.Points;

                    var refData = dataTranslation.NormevexValuesToReferenceRecord(points);

                    newData.Append(refData);
                }

                valueList.Append(newData);
            }

            response.Data = valueList.ToStream();

            if (response.Data.Length > MaxResponseSize)
            {
                var origResponseSize = response.Data.Length;

                // Only a Recorded FastTrend read is re-run as PlotValues. That call reuses the
                // same sequence number and token and removes the token on return, before the outer
                // finally does.
                if (fileType == CrashFileTypes.FastTrend &&
                    algorithm == DataRetrievalAlgorithm.Recorded)
                {
                    response = PlotValues(dataRequest);

                    Log.AtError($"This response from the adapter is very large and may cause an exception in the client: " +
                                $" Orig Response Size: {origResponseSize} Total records: {valueList.Count}" +
                                $" File Type: {fileType} Ids requested: {tsdList.Count} First: {tsdList.First().Id}" +
                                $" Algorithm: {algorithm} Time Range: {dataRequest.StartTime} to {dataRequest.EndTime}" +
                                $" Max requested: {dataRequest.MaxSamples} Updated Response Size (after plot values): {response.Data.Length}" +
                                $" Try limiting the number of Ids requested in client: CommonData.MaxIdsToQuery" + 
                                $" Try limiting the duration of each requested interval in client: CommonData.MaxHoursToExportAtOneTime");
                }
                else
                {
                    // Trims records from the end until the stream fits. Example: 1000 records in 8
                    // MiB gives factor 0.5 and takes 500; if those still measure 4.2 MiB, 1000 *
                    // 0.95 = 952 is not below 500, so 499 are taken. After the first pass, each
                    // pass usually drops one record.
                    var originalRecords = valueList.Count;

                    do
                    {
                        // The factor is applied to the full list count, not to the count taken
                        // last pass, which is why the cap to one fewer than the last count is
                        // needed to make progress.
                        var factor = (double)MaxResponseSize / response.Data.Length;

                        var recordsToTake = (int)Math.Floor(valueList.Count * factor);

                        if (recordsToTake >= originalRecords)
                        {
                            recordsToTake = originalRecords - 1;
                        }

                        response.Data = valueList.Take(recordsToTake).ToStream();

                        originalRecords = recordsToTake;
                    } while (response.Data.Length > MaxResponseSize);

                    Log.AtError($"This response from the adapter is very large and may cause an exception in the client: " +
                                $" Orig Response Size: {origResponseSize} Total records: {valueList.Count}" +
                                $" File Type: {fileType} Ids requested: {tsdList.Count} First: {tsdList.First().Id}" +
                                $" Algorithm: {algorithm} Time Range: {dataRequest.StartTime} to {dataRequest.EndTime}" +
                                $" Max requested: {dataRequest.MaxSamples} Updated Response Size (after record reduction): {response.Data.Length}" +
                                $" Updated records taken: {originalRecords}" +
                                $" Try limiting the number of Ids requested in client: CommonData.MaxIdsToQuery" + 
                                $" Try limiting the duration of each requested interval in client: CommonData.MaxHoursToExportAtOneTime");
                }
            }

            return response;
        }
        
        /// <summary>
        /// Returns the token already registered for this sequence number, or creates and registers
        /// one. A nested call with the same number, such as the PlotValues fallback, therefore
        /// shares its token.
        /// </summary>
        private CancellationTokenSource GetCancellationTokenSource(RemoteDataRequest dataRequest)
        {
            CancellationTokenSource cancelToken;
            lock (_lock)
            {
                if (!cancellationMap.TryGetValue(dataRequest.SequenceNumber, out cancelToken))
                {
                    cancelToken = new CancellationTokenSource();
                    cancellationMap[dataRequest.SequenceNumber] = cancelToken;
                }
            }
            return cancelToken;
        }

        private void RemoveCancellationTokenSource(RemoteDataRequest dataRequest)
        {
            lock (_lock)
            {
                cancellationMap.Remove(dataRequest.SequenceNumber);
            }
        }

        /// <summary>
        /// Registers a cancellation token for the request, converts the requested ids to CacheIds
        /// and both range ends to UTC, then retrieves the series through Log.It under the given
        /// label and converts them. The caller removes the token afterwards.
        /// </summary>
        private RemoteDataResponse ProcessGetValuesRequest(RemoteDataRequest dataRequest, CrashFileTypes fileType, DataRetrievalAlgorithm algorithm)
        {
            var cancelToken = GetCancellationTokenSource(dataRequest);

            IList<TimeSeriesData> tsdList = new List<TimeSeriesData>();

            var requestIds = dataRequest.Ids.ToList().ConvertAll(id => new CacheId(id.Id, id.DataType));

            Log.It("RDS Get Values Request", () => 
                tsdList = dataRetrievalService.GetValues(fileType, requestIds, dataRequest.StartTime.ToUniversalTime(), 
                    dataRequest.EndTime.ToUniversalTime(), dataRequest.MaxSamples, algorithm, cancelToken));

            return TimeSeriesDataToDataResponse(fileType, tsdList, dataRequest, algorithm);
        }

        /// <summary>
        /// Reads values at one UTC timestamp without a cancellation token. It passes PlotValues as
        /// the algorithm, so an oversized FastTrend result is trimmed rather than re-run through
        /// PlotValues.
        /// </summary>
        private RemoteDataResponse ProcessGetValueRequest(RemoteDataRequest dataRequest, CrashFileTypes fileType)
        {
            var requestIds = dataRequest.Ids.ToList().ConvertAll(id => new CacheId(id.Id, id.DataType));

            var tsdList = dataRetrievalService.GetValue(fileType, requestIds, dataRequest.Timestamp.ToUniversalTime());

            return TimeSeriesDataToDataResponse(fileType, tsdList, dataRequest, DataRetrievalAlgorithm.PlotValues);
        }

        #endregion
    }
}
