/*
 * Wraps a remote file-transfer service obtained from a factory and serves file counts, file-name
 * listings and file contents to callers. The paging methods repeat their requests, sending the
 * last name received back as LastFile, until the response shows there is nothing more. GetFiles
 * also keeps a small cache of downloaded content for each file type, keyed by id. An access list
 * per type decides which id is evicted first. A cached file is reused only when its archive reader
 * confirms it covers the requested time range. Disconnect notifications are re-raised on a worker
 * task.
 */
using Normevex.Core.DataTranslator;
using Normevex.Core.Extensions;
using Setpoint.Core.Service;
using Normevex.Core.Interfaces;
using Normevex.Core.Service.Adapter.File;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Normevex.Core.Service
{
    public class RemoteFileTransferProxy : IBulkFileDataRetrieval, IRemoteConnectionEvents, IClientEvents
    {
        /// <summary>
        /// Cache of downloaded files by type and id. Each file fetched for an id replaces the
        /// previous entry, so a multi-file download for one id leaves only its last file here.
        /// </summary>
        private readonly IDictionary<CrashFileTypes, IDictionary<Guid, CMSFileContent>> currentFileTypeMap =
            new Dictionary<CrashFileTypes, IDictionary<Guid, CMSFileContent>>();

        private readonly IFactory<IRemoteFileTransfer> remoteFileServer;
        /// <summary>
        /// Order in which ids were added for each file type; index 0 is the oldest and is evicted
        /// first.
        /// </summary>
        private readonly IDictionary<CrashFileTypes, IList<Guid>> fileTypeAccessList = new Dictionary<CrashFileTypes, IList<Guid>>();
        private readonly long instanceId;
        /// <summary>
        /// Eviction only starts when the map already holds more than this count. With 1, a map of
        /// one id grows to two, and a third new id evicts the oldest, so at most two ids per type
        /// stay cached.
        /// </summary>
        private readonly int maxNumberOfFilesOfType = 1;

        public RemoteFileTransferProxy(IFactory<IRemoteFileTransfer> remoteFileServer, long instanceId)
        {
            this.remoteFileServer = remoteFileServer;
            this.instanceId = instanceId;
        }

        public event Action HasDisconnectedEvent;

        public void HasDisconnected()
        {
            // Handlers run on a separate task so HasDisconnected returns at once; a handler
            // exception is logged with the instance id instead of reaching the caller.
            Task.Factory.StartNew(()=>{
            try
            {
                HasDisconnectedEvent?.Invoke();
            }
            catch (Exception ex)
            {
                ex.Log(@"Has Disconnected: "+instanceId);
            }
            });
        }

        /// <summary>
        /// Returns true only when the file has content and its initialised archive reader reports a
        /// range that starts at or before startTimeUtc and ends at or after endTimeUtc; an empty
        /// file, a timeout or an exception all give false.
        /// </summary>
        private static bool FileContainsRange(CMSFileContent file, DateTime startTimeUtc, DateTime endTimeUtc)
        {
            var fileContainsRange = false;
            try
            {
                if (file.FileContent.Length > 0)
                {  
                    var archiveCreator = new ArchiveReaderCreator();
                    // The stream provider rewinds the shared content stream before handing it
                    // over, because earlier reads may have left it at the end.
                    var archiveReader = archiveCreator.Create(file.RelativeFileName, s => { 
                        file.FileContent.Position=0;
                        return file.FileContent; }, string.Empty);

                    // Polls up to 10 times at 500 ms, so it waits about five seconds at most
                    // before treating the file as not covering the range.
                    for (var ii=0; !archiveReader.IsInitialized && ii<10;ii++)
                        Thread.Sleep(500);
                    if(archiveReader.IsInitialized)
                        fileContainsRange = archiveReader.FileContentRange.Start <= startTimeUtc &&
                                        archiveReader.FileContentRange.End >= endTimeUtc;
                }
            }
            catch (Exception ex)
            {
                ex.Log(@"Failed to determine if range " + startTimeUtc + @" to " + endTimeUtc + @" is in file: " + file.RelativeFileName);
            }
            return fileContainsRange;
        }

        /// <summary>
        /// Makes a single request with an empty LastFile and returns the Count from the server's
        /// response; the cache is not consulted.
        /// </summary>
        public int GetBulkFileCount(CrashFileTypes fileType, Guid id, DateTime startTimeUtc, DateTime endTimeUtc)
        {
            var newFileRequest = new RemoteFileRequest
            {
                Id = id,
                StartTime = startTimeUtc,
                EndTime = endTimeUtc,
                FileType = fileType,
                LastFile = string.Empty
            };
            return remoteFileServer.Get().GetFileCount(newFileRequest).Count;
        }

        public IEnumerable<CMSFileContent> GetFiles(CrashFileTypes fileType, Guid id, DateTime startTimeUtc, DateTime endTimeUtc)
        {
            var lastFile = string.Empty;
            RemoteFileResponse remoteFileInfo = null;
            IDictionary<Guid, CMSFileContent> fileMap;
            CMSFileContent cachedFileContent;
            // A cache hit needs the type, the id and a matching time range; the cached stream is
            // rewound and yielded alone, with no remote call.
            if (currentFileTypeMap.TryGetValue(fileType, out fileMap) &&
                fileMap.TryGetValue(id, out cachedFileContent) && 
                FileContainsRange(cachedFileContent, startTimeUtc, endTimeUtc)) {
                cachedFileContent.FileContent.Position = 0;
                yield return cachedFileContent;
                yield break;
            }
            
            // Each pass asks for the file that follows lastFile; the first pass sends an empty
            // string.
            do
            {
                var fileRequest = new RemoteFileRequest
                {
                    Id = id,
                    StartTime = startTimeUtc,
                    EndTime = endTimeUtc,
                    FileType = fileType,
                    LastFile = lastFile
                };
                // Cleared first, so if the factory returns null, remoteFileInfo stays null and
                // the loop ends through the checks below.
                remoteFileInfo = null;
                Log.It(@"Getting remote file: " + fileType + " Last file: " + lastFile,()=>{
                    var remoteFile = remoteFileServer.Get();
                    if (remoteFile.IsNotNull())
                    {
                        remoteFileInfo = remoteFile.GetNextFile(fileRequest);
                    }
                });

                if (remoteFileInfo != null)
                {
                    lastFile = remoteFileInfo.RelativeFilePath;
                    if (lastFile.IsNotNullOrEmpty())
                    {

                        if (!currentFileTypeMap.TryGetValue(fileType, out fileMap))
                        {
                            currentFileTypeMap[fileType] = new Dictionary<Guid, CMSFileContent>();
                        }

                        IList<Guid> fileList = null;
                        if (!fileTypeAccessList.TryGetValue(fileType, out fileList))
                        {
                            fileList = new List<Guid>();
                            fileTypeAccessList[fileType] = fileList;
                        }

                        // Eviction only happens for an id that is not yet tracked, so refreshing
                        // an id already in the cache never removes another entry.
                        if (currentFileTypeMap[fileType].Count > maxNumberOfFilesOfType &&
                            fileList.Count > 0 && !fileList.Contains(id))
                        {
                            var removeId = fileList[0];
                            currentFileTypeMap[fileType].Remove(removeId);
                            fileList.RemoveAt(0);
                        }
                        currentFileTypeMap[fileType][id] = new CMSFileContent {RelativeFileName = lastFile};
                        if (!fileList.Contains(id))
                        {
                            fileList.Add(id);
                        }
                        // Content is copied into the new entry's stream and rewound so the caller
                        // reads it from the start.
                        remoteFileInfo.Content.CopyTo(currentFileTypeMap[fileType][id].FileContent);
                        currentFileTypeMap[fileType][id].FileContent.Position = 0;
                        yield return currentFileTypeMap[fileType][id];
                    }
                }
            } while (remoteFileInfo != null && remoteFileInfo.Content != null && lastFile.IsNotNullOrEmpty());
        }

        /// <summary>
        /// Like GetBulkFileCount, this sends one request with an empty LastFile and returns the
        /// server's Count.
        /// </summary>
        public int GetBulkFileListCount(string subDirectory)
        {
            var remoteFileListRequest = new RemoteFileNamesRequest
            {
                LastFile = string.Empty,
                SubDirectory = subDirectory
            };
            
            return remoteFileServer.Get().GetFileNameCount(remoteFileListRequest).Count;
        }

        /// <summary>
        /// Streams names page by page: the last name of each page becomes LastFile for the next
        /// request. Paging stops on a null response or when HasMoreFiles is false, and an empty
        /// page leaves lastFile unchanged.
        /// </summary>
        public IEnumerable<string> GetFileList(string subDirectory)
        {
            var lastFile = string.Empty;
            RemoteFileNamesResponse remoteFileNamesInfo;
            do
            {
                var remoteFileListRequest = new RemoteFileNamesRequest
                {
                    LastFile = lastFile,
                    SubDirectory = subDirectory
                };

                remoteFileNamesInfo = remoteFileServer.Get().GetNextFileNames(remoteFileListRequest);
                if (remoteFileNamesInfo != null)
                {
                    foreach (var fileName in remoteFileNamesInfo.RelativeFilePathList)
                    {
                        lastFile = fileName;
                        yield return fileName;
                    }
                }
            } while (remoteFileNamesInfo != null && remoteFileNamesInfo.HasMoreFiles);
        }

        /// <summary>
        /// The name is passed as LastFile. Returns null when the server returns nothing; otherwise
        /// returns a new entry with the content copied in and rewound. This path bypasses the
        /// cache.
        /// </summary>
        public CMSFileContent GetFile(string fileName)
        {
            CMSFileContent cmsDownloadFileInfo = null;
            var downloadFileRequest = new RemoteFileRequest
            {
                LastFile = fileName
            };

            var downloadFileInfo = remoteFileServer.Get().GetFile(downloadFileRequest);

            if (downloadFileInfo != null)
            {
                cmsDownloadFileInfo = new CMSFileContent
                {
                    RelativeFileName = downloadFileInfo.RelativeFilePath
                };
                downloadFileInfo.Content.CopyTo(cmsDownloadFileInfo.FileContent);
                cmsDownloadFileInfo.FileContent.Position = 0;
            }
            return cmsDownloadFileInfo;
        }

        /// <summary>
        /// Event registration and heartbeats are not supported by this proxy; calling either throws
        /// NotSupportedException.
        /// </summary>
        public void RegisterEvents(IService serviceEvents)
        {
            throw new NotSupportedException();
        }

        public void HeartBeat()
        {
            throw new NotSupportedException();
        }
    }
}
