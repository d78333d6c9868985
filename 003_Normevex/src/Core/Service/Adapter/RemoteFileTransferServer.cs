/*
 * Answers remote file requests by passing them to an IBulkFileDataRetrieval service, with one
 * server kept per IP address. Two static registries share one lock and hold separate instances for
 * general and adapter callers, so one address can have an entry in each. The Instance methods look
 * up a server by InstanceId, and on a miss they create, Start and register one. GetNextFile and
 * GetNextFileNames page through files by comparing names against the client's LastFile cursor.
 * GetNextFile also raises a database-archived command whenever the requested time range changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Wcf;
using Setpoint.Core;
using Setpoint.Core.Service;

namespace Normevex.Core.Service.Adapter
{
    public sealed class RemoteFileTransferServer : IRemoteFileTransfer, IService, IClientService, IDisposable
    {
        /// <summary>
        /// The port the service hosts this server on (App.config) and its clients dial.
        /// </summary>
        public const int DefaultPort = 8007;
        /// <summary>
        /// One lock guards both registries.
        /// </summary>
        private static readonly object _lock = new object();
        private static readonly IList<RemoteFileTransferServer> InstanceList = new List<RemoteFileTransferServer>();
        private static readonly IList<RemoteFileTransferServer> InstanceListForAdapter = new List<RemoteFileTransferServer>();

        public static RemoteFileTransferServer Instance(string ipAddress, IBulkFileDataRetrieval fileTransferService, string dbPath, Func<IRemoteEvents> clientFactory)
        {
            lock (_lock)
            {
                var existingInstance = InstanceList.FirstOrDefault(rds => rds.InstanceId == ipAddress);

                if (existingInstance == null)
                {
                    existingInstance = new RemoteFileTransferServer(ipAddress, fileTransferService, clientFactory);
                    existingInstance.Start();

                    InstanceList.Add(existingInstance);
                }

                return existingInstance;
            }
        }

        public static RemoteFileTransferServer InstanceForAdapter(string ipAddress, IBulkFileDataRetrieval fileTransferService, Func<IRemoteEvents> clientFactory)
        {
            lock (_lock)
            {
                var existingInstance = InstanceListForAdapter.FirstOrDefault(rds => rds.InstanceId == ipAddress);

                if (existingInstance == null)
                {
                    existingInstance = new RemoteFileTransferServer(ipAddress, fileTransferService, clientFactory);
                    existingInstance.Start();

                    InstanceListForAdapter.Add(existingInstance);
                }

                return existingInstance;
            }
        }

        public string InstanceId { get; set; }

        private readonly ClientEventsCollection<IRemoteEvents> clientRemoteEvents = new ClientEventsCollection<IRemoteEvents>();
        private readonly Func<IRemoteEvents> clientFactory;
        private readonly IBulkFileDataRetrieval fileRetrievalService;
        /// <summary>
        /// Starting at MinValue..MinValue means the first request with a real start or end time
        /// raises the notification.
        /// </summary>
        private Range<DateTime> lastArchiveRequest = new Range<DateTime>(DateTime.MinValue, DateTime.MinValue);

        public RemoteFileTransferServer(string ipAddress, IBulkFileDataRetrieval fileTransferService, Func<IRemoteEvents> clientFactory)
        {
            this.clientFactory = clientFactory;
            this.InstanceId = ipAddress;
            this.fileRetrievalService = fileTransferService;
        }

        public void Dispose()
        {
            try
            {
                Log.AtInfo(String.Format("Disposing of Remote File Transfer Server: {0}", InstanceId));

                // This matches by InstanceId alone, so disposing either server for an address also
                // removes the entry for that address from the other registry.
                var instanceToRemove = InstanceList.FirstOrDefault(rds => rds.InstanceId == InstanceId);
                if (instanceToRemove != null)
                {
                    InstanceList.Remove(instanceToRemove);
                }
            
                instanceToRemove = InstanceListForAdapter.FirstOrDefault(rds => rds.InstanceId == InstanceId);
                if (instanceToRemove != null)
                {
                    InstanceListForAdapter.Remove(instanceToRemove);
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to dispose remote data server");
            }
        }

        /// <summary>
        /// Start does nothing, though both Instance methods call it before registering.
        /// </summary>
        public void Start()
        {
        }

        public RemoteFileCountResponse GetFileCount(RemoteFileRequest fileRequest)
        {
            var fileCount = fileRetrievalService.GetBulkFileCount(fileRequest.FileType, fileRequest.Id, fileRequest.StartTime, fileRequest.EndTime);

            return new RemoteFileCountResponse {Count = fileCount};
        }

        public RemoteFileResponse GetNextFile(RemoteFileRequest fileRequest)
        {
            var fileResponse = new RemoteFileResponse();

            // The notification is raised before the file lookup, even when no file is returned.
            NotifyArchiveRequest(fileRequest);

            // Slashes become backslashes and the comparison ignores case, so the first file in
            // GetFiles order that sorts after LastFile is chosen; e.g. LastFile "a/b.dat" becomes
            // "a\b.dat", and "A\C.dat" follows it.
            var fileToSend = fileRetrievalService.GetFiles(fileRequest.FileType, fileRequest.Id, fileRequest.StartTime, fileRequest.EndTime)
                                                 .FirstOrDefault(file => 0 < String.Compare(file.RelativeFileName.Replace('/', '\\'), fileRequest.LastFile.Replace('/', '\\'), true));

            // Once no file sorts after LastFile, the response comes back with Content and path
            // unset, which marks the end.
            if (fileToSend != null)
            {
                fileResponse.Content = fileToSend.FileContent;
                // Leading separators are stripped so the client gets a path relative to its own
                // target folder.
                fileResponse.RelativeFilePath = fileToSend.RelativeFileName.TrimStart(new[] { '\\', '/' });
            }

            return fileResponse;
        }

        private void NotifyArchiveRequest(RemoteFileRequest fileRequest)
        {
            // Start and end values equal to MinValue are ignored; e.g. if the last range was 1..5,
            // a request for 1..6 raises the command because its end changed.
            if (((lastArchiveRequest.Start != fileRequest.StartTime) && (fileRequest.StartTime != DateTime.MinValue)) ||
                ((lastArchiveRequest.End != fileRequest.EndTime) && (fileRequest.EndTime != DateTime.MinValue)))
            {
                UI.RaiseNamedCommandHandlers(nameof(NormevexCommands.CMSDatabaseArchived), new Range<DateTime>(fileRequest.StartTime, fileRequest.EndTime));
                lastArchiveRequest = new Range<DateTime>(fileRequest.StartTime, fileRequest.EndTime);
            }
        }

        public RemoteFileNamesResponse GetNextFileNames(RemoteFileNamesRequest fileNamesRequest)
        {
            var filesResponse = new RemoteFileNamesResponse();
            // With 250 files, successive calls return 100, 100 and 50 names, and HasMoreFiles is
            // true, true, false; with exactly 100 left, HasMoreFiles is true and the next call
            // returns none.
            const int batchSize = 100;
            // Sorting and the cursor compare both use the default culture-sensitive,
            // case-sensitive string order, unlike the case-insensitive compare in GetNextFile.
            var fileList = fileRetrievalService.GetFileList(fileNamesRequest.SubDirectory)
                                                 .OrderBy(fileName => fileName)
                                                 .Where(fileName => 0 < String.Compare(fileName, fileNamesRequest.LastFile))
                                                 .Take(batchSize);

            filesResponse.RelativeFilePathList = fileList.ToList();
            filesResponse.HasMoreFiles = filesResponse.RelativeFilePathList.Count >= batchSize;

            return filesResponse;
        }

        public RemoteFileCountResponse GetFileNameCount(RemoteFileNamesRequest fileNamesRequest)
        {
            var fileCount = fileRetrievalService.GetBulkFileListCount(fileNamesRequest.SubDirectory);

            return new RemoteFileCountResponse {Count = fileCount};
        }

        public RemoteFileResponse GetFile(RemoteFileRequest fileRequest)
        {
            var fileResponse = new RemoteFileResponse();

            // Here LastFile is the name of the file to fetch, not a paging cursor.
            var fileRecord = fileRetrievalService.GetFile(fileRequest.LastFile);
            if (fileRecord != null)
            {
                fileResponse.Content = fileRecord.FileContent;
                fileResponse.RelativeFilePath = fileRecord.RelativeFileName.TrimStart(new[] { '\\', '/' });
            }

            return fileResponse;
        }

        public void Register()
        {
            // Each call adds a new callback from the factory, so calling Register again adds
            // another entry.
            clientRemoteEvents.AddEvent(clientFactory());
        }

        public void HeartBeat()
        {
        }
    }
}
