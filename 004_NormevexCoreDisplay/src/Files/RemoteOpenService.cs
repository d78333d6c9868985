/*
 * Opens a database through a remote connector instead of a local file. When the connector reports
 * a connection for the source, the data proxy's configuration records (minus ModuleInformation)
 * seed the data store, and the event store follows from the resulting root. The initial time
 * window narrows to the hour before the latest interval end found among WinCC-type locations.
 * UpdateFile writes dirty configuration, user events and reference data back through the writer
 * proxy, clearing each dirty flag as it goes. Close runs the base close and then closes both
 * proxies.
 */
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Normevex.CoreDisplay.Files
{

    public class RemoteOpenService : FileOpenService
    {
        /// <summary>
        /// Supplies both the data proxy read on open and the writer proxy used when saving. It is
        /// null only after the parameterless constructor.
        /// </summary>
        protected IRemoteConnector remoteConnector;

        public RemoteOpenService() { }

        /// <summary>
        /// The base gets null buffered services, since reading and writing go through the
        /// connector's proxies.
        /// </summary>
        public RemoteOpenService(IRemoteConnector remoteConnector, IStore store, IStore auditStore, IStore eventStore) : base(store, auditStore, eventStore, null, null, null)
        {
            PreconditionExtensions.Throws<NullReferenceException>(remoteConnector.IsNull(), "Did not provide remote connector");

            this.remoteConnector = remoteConnector;
        }

        public override void Close()
        {
            base.Close();
            
            if (remoteConnector.DataProxy.IsNotNull())
            {
                remoteConnector.DataProxy.CloseReader();
            }

            if (remoteConnector.WriterProxy.IsNotNull())
            {
                remoteConnector.WriterProxy.CloseWriter();
            }
        }

        /// <summary>
        /// Returns false without reading when the connector is not connected for the source's
        /// connection string. Exceptions are logged and also give false.
        /// </summary>
        public override bool Open(Database source)
        {
            bool success = false;
            try
            {

                if (remoteConnector.IsConnected(source.ConnectionString))
                {
                    success = OpenRemoteFile(remoteConnector.DataProxy, source);
                }
            }
            catch (Exception ex)
            {
                ex.Log($"Opening remote connection {source.ConnectionString} failed");
            }

            return success;
        }

        /// <summary>
        /// Needs at least one configuration record other than ModuleInformation. With none, nothing
        /// is initialized, isOpen is untouched and the result is false.
        /// </summary>
        protected bool OpenRemoteFile(IBufferedDataRetrieval remoteDataService, Database source)
        {
            bool success = false;

            if (remoteDataService.IsNotNull())
            {
                IList<Record> inputRecords = remoteDataService.GetConfiguration().Where(rec => !(rec is ModuleInformation)).ToList();

                if (inputRecords.Count() > 0)
                {
                    Range<DateTime> fileOpenRange = new Range<DateTime>(DateTime.MinValue, DateTime.MaxValue);

                    // Only locations whose AssetType marks them as WinCC take part in choosing the
                    // initial time window.
                    IList<Location> winCCTagLocations = inputRecords.Where(rec => rec is Location && (rec as Location).AssetType == NormevexAFElementType.Winccproiter)
                        .ToList().ConvertAll(rec => rec as Location);


                    DateTime since = DateTime.MinValue;

                    // Keeps the latest End among each location's last interval, and that last
                    // interval is taken as the location's newest.
                    foreach (Location loc in winCCTagLocations)
                    {
                        var tagRanges = remoteDataService.GetFileIntervals(loc.AssetId);
                        if (tagRanges.Any())
                        {
                            if(tagRanges.Last().End > since)
                            {
                                since = tagRanges.Last().End;
                            }
                        }
                    }
                    if (since != DateTime.MinValue)
                    {
                        // The window is the hour before the latest end, so a since of 10:30 gives
                        // 09:30 to 10:30. If no location had intervals, the full MinValue to
                        // MaxValue range stays.
                        DateTime begin = since.Subtract(new TimeSpan(1, 0, 0));

                        fileOpenRange = new Range<DateTime>( begin, since);
                    }
                    Location root = null;

                    // Log.It wraps the data store setup with a message giving the record count,
                    // and root is captured for the event store step.
                    Log.It("File Open Init Data Store: " + inputRecords.Count, () =>
                    {
                        root = InitializeDataStore(source, inputRecords, DatabaseType.Remote, fileOpenRange);
                    });

                    InitializeEventStore(root, remoteDataService);

                    // isOpen is set together with the result, so the inherited open state matches
                    // what Open returns.
                    success = isOpen = true;
                }
            }

            return success;
        }

        /// <summary>
        /// The format prompt checks the connector's data proxy, not a local file service.
        /// </summary>
        protected override bool CheckUpdateFileFormat()
        {
            return PromptUpdateFileFormat(remoteConnector.DataProxy);
        }

        /// <summary>
        /// Writes back only what changed. Nothing happens unless both proxies exist. Failures are
        /// logged and then rethrown to the caller.
        /// </summary>
        protected override void UpdateFile()
        {
            try
            {
                if (remoteConnector.DataProxy.IsNotNull()
                  && remoteConnector.WriterProxy.IsNotNull())
                {
                    IBufferedDataRetrieval dataProxy = remoteConnector.DataProxy;
                    IBufferedDataWriter writerPeoxy = remoteConnector.WriterProxy;
                    string database = dataProxy.DatabaseName;

                    // The writer is initialized with the data proxy's database name before any
                    // write.
                    writerPeoxy.Initialize(database);

                    if (dataStore.IsNotNull() && dataStore.IsDirty)
                    {
                        IList<Record> allRecords = dataStore.Retrieve().ToObjects<Record>();

                        // Among CMS record types, asset attributes are written only when marked
                        // dirty, and every other CMS record is sent in full.
                        var cmsRecs = allRecords.Where(rec => CMSHistoricalDatabaseWriter.IsCmsRecordType(rec)).ToList();
                        var assetAttRecs = cmsRecs.Where(rec => rec is AssetAttribute && (rec as AssetAttribute).IsDirty).ToList();
                        var appendLocAttRecs = cmsRecs.Where(rec => !(rec is AssetAttribute)).ToList().Append(assetAttRecs); 

                        writerPeoxy.WriteConfiguration(appendLocAttRecs,DateTime.UtcNow, true);
                        dataStore.IsDirty = false;
                    }

                    if (userEventAndReferenceStore.IsNotNull() && userEventAndReferenceStore.IsDirty)
                    {
                        var referenceData = userEventAndReferenceStore.All(new ReferenceData()).ToList().ConvertAll<Record>(rd => rd);
                        // Only events of type UserEvent are written back, and other event types
                        // are left out.
                        var eventData = userEventAndReferenceStore.All(new CmsEventRecordView()).Where(ev => ev.EventType == EventType.UserEvent).ToList().ConvertAll<Record>(rd => rd);

                        var outputRecords = new List<Record>();
                        outputRecords.Append(referenceData);
                        outputRecords.Append(eventData);

                        // Event data is written with BaseTime as both the start and the end, and
                        // with an empty final argument.
                        writerPeoxy.WriteData(database, CrashFileTypes.Event, outputRecords, FastTrendData.BaseTime, FastTrendData.BaseTime, string.Empty);

                        userEventAndReferenceStore.IsDirty = false;
                    }

                    // The writer is closed after each update, whether or not anything was written.
                    writerPeoxy.CloseWriter();
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to update remote file");
                throw;
            }
        }
    }
}
