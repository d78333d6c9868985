/*
 * Opens, saves and closes a CMS database held by a remote data server, using the connector's
 * reader and writer proxies. Opening reads the configuration and limits the loaded time range to
 * the last hour of data found for reference locations. It then fills the data and event stores and
 * marks the file open. UpdateFile writes back only the stores that are dirty, and Close shuts both
 * proxies after the base close. Open failures are logged and returned as false, while update
 * failures are logged and rethrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using Normevex.Client.CMS.Data.ServerResponseModel;
using Normevex.Client.CMS.GenericQueryLibrary;
using Normevex.Client.CMS.Services.DataRetrieval;
using Normevex.Client.CMS.ViewModels;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.CMS;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Services;
using Normevex.Core.Client.DatabaseWrapper;
using Normevex.Core.DatabaseWrapper;
using Normevex.Core.Service;
namespace Normevex.Client.CMS.Services.Files
{
    // Responsible for opening/communicating/editing a remote file
    public class RemoteOpenService : FileOpenService
    {
        /// <summary>
        /// The constructor rejects a null connector, but its proxies may still be null, and Close,
        /// OpenRemoteFile and UpdateFile each allow for that.
        /// </summary>
        private readonly IRemoteConnector remoteConnector;
        public RemoteOpenService(IRemoteConnector remoteConnector, IStore store, IStore auditStore, IStore eventStore)
            : base(store, auditStore, eventStore)
        {
            if (remoteConnector == null)
                throw new ArgumentNullException("remoteConnector", "Did not provide remote connector");

            this.remoteConnector = remoteConnector;
        }
        /// <summary>
        /// The base close runs first. The null-conditional calls skip any proxy the connector does
        /// not hold.
        /// </summary>
        public override void Close()
        {
            base.Close();
            remoteConnector.DataProxy?.CloseReader();
            remoteConnector.WriterProxy?.CloseWriter();
        }
        /// <summary>
        /// Returns false without reading anything when the connector reports no session for this
        /// connection string. Any exception is logged with that string and also gives false, so
        /// callers never see it.
        /// </summary>
        public override bool Open(Database source)
        {
            var openedFile = false;
            try
            {
                // Check if proxy sessions are active
                if(remoteConnector.IsConnected(source.ConnectionString))
                    openedFile = OpenRemoteFile(remoteConnector.DataProxy, source);
            }
            catch (Exception ex)
            {
                ex.Log("Opening remote connection {0} failed".FormatWith(source.ConnectionString));
            }
            return openedFile;
        }
        private bool OpenRemoteFile(IBufferedDataRetrieval remoteDataService, Database source)
        {
            // Before processing the data we are going to need to create a record structure
            //   so attach to the session
            if(remoteDataService == null)
                return false;

            // ModuleInformation records are dropped before the emptiness check. A configuration
            // holding only those therefore counts as empty and leaves the stores untouched.
            IList<Record> inputRecords = remoteDataService.GetConfiguration().Where(rec => !(rec is ModuleInformation)).ToList();

            if (!inputRecords.Any())
                return false;

            // Instantiate the range for the loaded file based on asset references
            var fileOpenRange = new Range<DateTime>(DateTime.MinValue, DateTime.MaxValue);

            IList<Location> locations = inputRecords.OfType<Location>().Where(loc => loc.AssetType == NormevexAFElementType.ReferenceLocation).ToList();
            
            var mostRecentEnd = DateTime.MinValue;
            foreach (var loc in locations)
            {
                // Get all the time intervals for the file from the data server
                var assetId = loc.AssetId;
                // assetId is a local copy, so the ref call cannot change the location's own
                // AssetId.
                var files = remoteDataService.GetFileIntervals(ref assetId);
                // For each reference location, only the End of the last returned interval is
                // compared, and the largest across all of them is kept.
                if (files.Any() && files.Last().End > mostRecentEnd)
                    mostRecentEnd = files.Last().End;
            }

            // For example, if the latest end found is 14:30, the range becomes 13:30 to 14:30. If
            // no reference location returned an interval, the range stays the full DateTime span.
            if (mostRecentEnd != DateTime.MinValue)
            {
                var start = mostRecentEnd.Subtract(new TimeSpan(1, 0, 0));
                fileOpenRange = new Range<DateTime>(start, mostRecentEnd);
            }

            // Initialize the Data Store
            Location root = InitializeDataStore(source, inputRecords, DatabaseType.Cms, fileOpenRange);

            Log.It(("File Open Init Data Store: " + inputRecords.Count), () => root);

            // Pass in the old user data
            InitializeEventStore(root, remoteDataService);
            // This is set only after both stores are initialized. An exception before this point
            // leaves IsOpen unchanged, and Open returns false.
            IsOpen = true;

            return true;
        }
        
        protected override bool CheckUpdateFileFormat()
        {
            return PromptUpdateFileFormat(remoteConnector.DataProxy);
        }
        protected override void UpdateFile()
         {
            try
            {
                // Both proxies are required. If either is missing, the method returns without
                // writing anything and without closing the writer.
                if (remoteConnector.DataProxy == null || remoteConnector.WriterProxy == null)
                    return;

                var dataServerRetrieval = remoteConnector.DataProxy;
                var localDatabaseInfoWriter = remoteConnector.WriterProxy;
                var databaseName = dataServerRetrieval.DatabaseName;

                // DataServer will delete, re-add the CmsDatabase object to itself.
                localDatabaseInfoWriter.Initialize(databaseName);

                // The configuration is sent only when the data store is dirty. The flag is cleared
                // only after WriteConfiguration returns, so a failed write leaves it set.
                if (DataStore != null && DataStore.IsDirty)
                {
                    var location = DataStore.Retrieve().ToObjects();
                    var xcRecords = GetXcRecordsToSend(location);
                    localDatabaseInfoWriter.WriteConfiguration(xcRecords,DateTime.UtcNow, true);
                    DataStore.IsDirty = false;
                }

                // Create/open/overwrite the reference/event database
                if (UserEventAndReferenceStore != null && UserEventAndReferenceStore.IsDirty)
                {
                    // All reference data records are sent, but among event records only setpoint
                    // changes are sent.
                    var referenceRecords = UserEventAndReferenceStore.All<ReferenceData>(new ReferenceData()).
                        ToList().ConvertAll<Record>(rd => rd);
                    var eventRecords = UserEventAndReferenceStore.All<CmsEventRecordView>(new CmsEventRecordView()).
                        Where(ev => ev.EventType == EventType.SetpointChange).ToList().ConvertAll<Record>(rd => rd);
                    var events = new List<Record>();
                    events.Append(referenceRecords);
                    events.Append(eventRecords);
                    localDatabaseInfoWriter.WriteData(databaseName, CrashFileTypes.CmsConfig, events, FastTrendData.BaseTime, FastTrendData.BaseTime, String.Empty);
                    UserEventAndReferenceStore.IsDirty = false;
                }
                // The writer is closed even when neither store was dirty. It is skipped if an
                // exception is thrown above.
                localDatabaseInfoWriter.CloseWriter();
            }
            catch (Exception ex)
            {
                ex.Log("Failed to update remote file");
                // Unlike Open, this rethrows after logging, so the caller learns that the save
                // failed.
                throw;
            }
         }
        /// <summary>
        /// Keeps the records accepted by IsCmsRecordTypeForXc and, among those, drops every
        /// AssetAttribute that is not dirty. For example, an accepted location, dirty attribute and
        /// clean attribute give the location and the dirty attribute.
        /// </summary>
        public List<Record> GetXcRecordsToSend(IList<Record> configRecords)
        {
            var xcRecords = configRecords.Where(CMSHistoricalDatabaseWriter.IsCmsRecordTypeForXc).ToList();
            var attributes = xcRecords.OfType<AssetAttribute>().Where(att => att.IsDirty).ToList();
            var list = xcRecords.Where(rec => !(rec is AssetAttribute)).ToList().Append(attributes);
            return list;
        }
    }
}
