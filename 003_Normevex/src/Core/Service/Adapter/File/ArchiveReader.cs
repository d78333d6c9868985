/*
 * Reads records from an archive file in one of three layouts, chosen by the interpretation type in
 * its file header. Construction starts a background task that parses the file header and, for the
 * indexed-compressed layout, caches each snapshot's header and data position. Record reads wait on
 * that task first, then lease one stream from a pool built from the factory method. For the
 * indexed-compressed layout, each read rereads the large header's count. If the count changed, it
 * appends headers for newly written snapshots, then picks the snapshots whose time spans match the
 * request.
 */
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Normevex.Core.Service.Adapter.File
{
    public sealed class ArchiveReader : IArchiveReader, IDisposable
    {
        private readonly string file = "";
        private readonly Pool<Stream> filePool;
        /// <summary>
        /// Runs Initialize; GetRecordsWith blocks on it so fileHeader, dataStart and the cached
        /// headers are set before any read.
        /// </summary>
        private readonly Task initializeCache;
        /// <summary>
        /// Read-only access with ReadWrite sharing, so the file can be opened while another process
        /// is still writing to it. The file is opened by its path on disk (the database index
        /// hands out lower-cased paths).
        /// </summary>
        private readonly Func<string, Stream> defaultFactoryMethod = fileName => new System.IO.FileStream(CategorizeDatabase.PathOnDisk(fileName), System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite, 4096, System.IO.FileOptions.RandomAccess);
        /// <summary>
        /// Set by Initialize; its interpretation type decides which read path GetRecordsWith takes.
        /// </summary>
        private ProtoFileHeader fileHeader;
        /// <summary>
        /// Headers of the snapshots parsed so far, in file order. The scan only appends to it, so a
        /// rescan resumes after the last entry.
        /// </summary>
        private readonly List<ProtoSnapshotHeader> snapshotHeaders = new List<ProtoSnapshotHeader>();
        /// <summary>
        /// Stream position just past the file header, where the large header (compressed layout) or
        /// the record data begin.
        /// </summary>
        private long dataStart;
        /// <summary>
        /// True only after Initialize parsed the headers without throwing; while false, reads yield
        /// nothing.
        /// </summary>
        private volatile bool isGood;
        private volatile bool isDisposing;
        /// <summary>
        /// Count declared by the large header at the last scan. It can exceed the number of cached
        /// headers when snapshots were skipped or truncated.
        /// </summary>
        private volatile int snapshotCount;
        /// <summary>
        /// Guards the rescan and the copy of snapshotHeaders, so a read never enumerates the list
        /// while a rescan appends to it.
        /// </summary>
        private readonly object snapshotCountLock = new object();

        public ArchiveReader(string file, Func<string, Stream> factoryMethod, string idType)
        {
            try
            {
                Log.AtDebug("Reading file: " + file);
                if (factoryMethod == null)
                {
                    factoryMethod = defaultFactoryMethod;
                }
                // Each read leases one stream from this pool and returns it when the lease is
                // disposed.
                filePool = new Pool<Stream>(factoryMethod, 10, restrictToGlobalCount: false);

                snapshotHeaders = new List<ProtoSnapshotHeader>();

                this.file = file;
                // Header parsing runs in the background so construction returns at once.
                this.initializeCache = Task.Factory.StartAction(Initialize);
            }
            catch (Exception e)
            {
                e.Log("Failed to open file in archive reader: " + file);
            }
        }

        public bool IsInitialized
        {
            get
            {
                return isGood;
            }
        }

        public Range<DateTime> FileContentRange
        {
            get
            {
                // With no cached snapshots (not yet initialized, or not the compressed layout),
                // both ends stay DateTime.MinValue.
                var startTime = DateTime.MinValue;
                var endTime = DateTime.MinValue;

                var indexedCount = this.snapshotHeaders.Count;
                if (indexedCount > 0)
                {
                    startTime = this.snapshotHeaders[0].StartTime;
                    // Uses the list size, not the count from the large header, since skipped or
                    // truncated snapshots leave the list shorter than the declared count.
                    endTime = this.snapshotHeaders[indexedCount - 1].EndTime;
                }

                return new Range<DateTime>(startTime, endTime);
            }
        }

        public int NumberOfSnapshots
        {
            get
            {
                // Declared count from the large header, not the number of cached headers.
                return this.snapshotCount;
            }
        }

        public IList<ProtoSnapshotHeader> Snapshots
        {
            get
            {
                // Returns the live list rather than a copy; it grows when a read detects new
                // snapshots.
                return this.snapshotHeaders;
            }
        }

        /// <summary>
        /// Lazy: neither the wait on initialization nor any file access happens until the sequence
        /// is enumerated.
        /// </summary>
        public IEnumerable<IList<Record>> GetRecords(IList<Guid> recordIds, DateTime startTime, DateTime endTime, bool getPrevAndNext = false)
        {
            return this.GetRecordsWith(GetIndexedFileRecords, recordIds, startTime, endTime, getPrevAndNext);
        }

        public IEnumerable<IList<Record>> GetAllRecords()
        {
            // The empty id list is ignored by GetAllIndexedFileRecords, and the MinValue to
            // MaxValue span matches every snapshot in the compressed layout.
            return this.GetRecordsWith(GetAllIndexedFileRecords, new List<Guid>(), DateTime.MinValue, DateTime.MaxValue);
        }

        /// <summary>
        /// Yields a single list for the plain indexed and record-set layouts, and one list per
        /// selected snapshot for the compressed layout. The leased stream is held from the first
        /// yield until enumeration ends or the enumerator is disposed.
        /// </summary>
        private IEnumerable<IList<Record>> GetRecordsWith(Func<IList<Guid>, long, Stream, IList<Record>> getIndexedFileRecords, IList<Guid> recordIds, DateTime startTime, DateTime endTime, bool getPrevAndNext = false)
        {
            if (this.initializeCache.IsCompleted == false)
            {
                this.initializeCache.Wait();
            }

            if (this.isGood)
            {
                // Stops before leasing a stream once Dispose has begun.
                if (this.isDisposing)
                {
                    yield break;
                }

                if (this.fileHeader.InterpretationType == FileInterpretationType.Indexed)
                {
                    using (var factory = this.filePool.Get(this.file, "ar"))
                    {
                        // The plain indexed layout holds one index at dataStart, so one list is
                        // yielded.
                        yield return getIndexedFileRecords(recordIds, this.dataStart, factory.Get());
                    }
                }
                else if (this.fileHeader.InterpretationType == FileInterpretationType.RecordSet)
                {
                    using (var factory = this.filePool.Get(this.file, "ar"))
                    {
                        factory.Get().Position = this.dataStart;
                        yield return CMSDatabaseReaderWriter.GetRecordsetFileRecords(factory.Get());
                    }
                }
                else if (this.fileHeader.InterpretationType == FileInterpretationType.IndexedCompressed)
                {
                    // Picks up snapshots appended since the last scan before the headers are
                    // copied.
                    this.CheckIfCountHasChanged();
                    var neededSnapshots = new List<ProtoSnapshotHeader>();
                    var prevSnapshot = null as ProtoSnapshotHeader;
                    var hasFoundFirst = false;
                    var hasFoundAfter = false;
                    // Cached header times are compared in UTC, so the request is converted first;
                    // a Local or Unspecified Kind is shifted by the local offset.
                    var startTimeUtc = startTime.ToUniversalTime();
                    var endTimeUtc = endTime.ToUniversalTime();
                    List<ProtoSnapshotHeader> headersCopy;
                    lock (snapshotCountLock)
                    {
                        // The copy is taken under the lock so a concurrent rescan can't change the
                        // list during the loop below.
                        headersCopy = this.snapshotHeaders.ToList();
                    }
                    foreach (var snapshotHeader in headersCopy)
                    {
                        // A snapshot is picked when it starts inside the request, when the request
                        // start falls inside it, or, with getPrevAndNext, when it is the first to
                        // start at or after the request start. Example: snapshots A 0-10, B 10-20,
                        // C 20-30, D 30-40 and a request for 12-15 with getPrevAndNext. B matches
                        // and brings A in as previous, C is added as next, and D is left out.
                        var needsDataStart = startTimeUtc <= snapshotHeader.StartTime && endTimeUtc >= snapshotHeader.StartTime;
                        var needsDataEnd = startTimeUtc >= snapshotHeader.StartTime && startTimeUtc <= snapshotHeader.EndTime;
                        var needsDataStartNext = getPrevAndNext && !hasFoundFirst && startTimeUtc <= snapshotHeader.StartTime;
                        if (needsDataStart || needsDataEnd || needsDataStartNext)
                        {
                            if (getPrevAndNext && !hasFoundFirst && prevSnapshot != null)
                            {
                                neededSnapshots.Add(prevSnapshot);
                            }
                            neededSnapshots.Add(snapshotHeader);
                            hasFoundFirst = true;
                        }
                        else if (getPrevAndNext && hasFoundFirst && !hasFoundAfter)
                        {
                            neededSnapshots.Add(snapshotHeader);
                            hasFoundAfter = true;
                        }

                        prevSnapshot = snapshotHeader;
                    }

                    // When the request starts after every snapshot, nothing matched, so the last
                    // snapshot is still returned as the previous one.
                    if (getPrevAndNext && !hasFoundFirst && prevSnapshot != null)
                    {
                        neededSnapshots.Add(prevSnapshot);
                    }

                    using (var factory = this.filePool.Get(this.file, "ar"))
                    {
                        var stream = factory.Get();
                        // Yields in start-time order whatever order the selection was built in.
                        foreach (var snapshotHeader in neededSnapshots.OrderBy(x => x.StartTime))
                        {
                            IList<Record> records = null;
                            try
                            {
                                stream.Position = snapshotHeader.DataPosition;
                                // A snapshot whose CheckCRC returns false yields nothing.
                                if (snapshotHeader.CheckCRC(stream))
                                {
                                    records = getIndexedFileRecords(recordIds, snapshotHeader.DataPosition, stream);
                                }
                            }
                            catch (Exception e)
                            {
                                e.Log("file had bad data: (" + snapshotHeader.DataPosition.ToString() + ") " + this.file);
                                // The failure is recorded on the cached header itself, which
                                // callers see through Snapshots.
                                snapshotHeader.IsGood = false;
                                snapshotHeader.HasCRCChecked = true;
                            }

                            // Null results are not yielded, so the caller can receive fewer lists
                            // than snapshots selected.
                            if (records != null)
                            {
                                yield return records;
                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Any exception while parsing leaves isGood false, after which every read yields nothing.
        /// </summary>
        private void Initialize()
        {
            using (var factory = this.filePool.Get(this.file, "ar"))
            {
                try
                {
                    var stream = factory.Get();
                    this.fileHeader = ProtoFileHeader.FromStream(stream);
                    // Remembered so that rescans and reads can seek straight past the file header.
                    this.dataStart = stream.Position;
                    this.CacheHeaders(stream);

                    this.isGood = true;
                    return;
                }
                catch (Exception e)
                {
                    e.Log("bad large file header, entire file lost: " + this.file);
                    this.isGood = false;
                    return;
                }
            }
        }

        private void CacheHeaders(Stream stream)
        {
            // Only the indexed-compressed layout has per-snapshot headers to cache; other layouts
            // leave snapshotHeaders empty.
            switch (this.fileHeader.InterpretationType)
            {
                case FileInterpretationType.IndexedCompressed:
                    Log.It("Caching Headers: " + file + " current snapshot count: " + snapshotCount.ToString(), () =>
                    {
                        this.IndexedCompressedCacheHeaders(stream);
                    });
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Incremental: parsing resumes at the end of the last cached snapshot's data. Example:
        /// with 3 headers cached and a declared count of 5, it starts after snapshot 3's data and
        /// runs ii = 3 and 4.
        /// </summary>
        private void IndexedCompressedCacheHeaders(Stream memoryStream)
        {
            memoryStream.Position = this.dataStart;

            ProtoLargeFileHeader largeHeader = ProtoLargeFileHeader.FromStream(memoryStream);

            if (snapshotHeaders.Count > 0)
            {
                memoryStream.Position = snapshotHeaders[snapshotHeaders.Count - 1].DataPosition + snapshotHeaders[snapshotHeaders.Count - 1].Length;
            }

            for (int ii = snapshotHeaders.Count; ii < largeHeader.Count; ii++)
            {
                try
                {
                    var snHeader = ProtoSnapshotHeader.FromStream(memoryStream);
                    // The data begins right after the snapshot header, and reads later seek to
                    // this position.
                    snHeader.DataPosition = memoryStream.Position;

                    //corrupt snapshot so abort
                    if (snHeader.Length <= 0 || memoryStream.Position + snHeader.Length > memoryStream.Length)
                    {
                        Log.AtError("CH::Snapshot #" + ii + " is corrupt in " + file);
                        break;
                    }

                    memoryStream.Position += snHeader.Length;

                    snapshotHeaders.Add(snHeader);
                }
                catch (Exception e)
                {
                    // An exception skips only this index; the next iteration reads on from the
                    // stream's current position.
                    e.Log("Skipping snapshot " + ii + " of " + largeHeader.Count + " in " + file);
                }
            }

            // Stores the declared count even when the loop stopped early. CheckIfCountHasChanged
            // rescans only when the on-disk count differs from this value.
            snapshotCount = largeHeader.Count;
        }

        /// <summary>
        /// Rereads the large header at dataStart. The lock spans both the compare and the rescan,
        /// so two reads can't append the same headers twice.
        /// </summary>
        private void CheckIfCountHasChanged()
        {
            using (var factory = this.filePool.Get(this.file, "ar"))
            {
                var stream = factory.Get();
                lock (snapshotCountLock)
                {
                    stream.Position = dataStart;
                    ProtoLargeFileHeader largeHeader = ProtoLargeFileHeader.FromStream(stream);
                    if (largeHeader.Count != snapshotCount)
                    {
                        CacheHeaders(stream);
                    }
                }
            }
        }

        private static IList<Record> GetIndexedFileRecords(IList<Guid> recordIds, long initialPosition, Stream stream)
        {
            // No ids means no lookups, so the index is not read at all.
            if (!recordIds.Any())
            {
                return new List<Record>();
            }

            stream.Position = initialPosition;
            
            // The index is a list of ProtoIndexedHeader entries; record data follows directly
            // after it, at offsets relative to this point.
            IList<Record> headerList = stream.ToObjectsWithLength();

            var dataStart = stream.Position;

            var retVal = new List<Record>(recordIds.Count);
            foreach (Guid id in recordIds)
            {
                // Ids not found give -1 and are left out, so the result can be shorter than
                // recordIds.
                long offset = ArchiveReader.GetOffset(headerList, id);
                if (offset >= 0)
                {
                    stream.Seek(dataStart + offset, SeekOrigin.Begin);
                    retVal.Append(stream.ToObjectsWithLength());
                }
            }

            return retVal;
        }

        /// <summary>
        /// Reads every record in index order and ignores recordIds, keeping a running total of
        /// lengths. Example: lengths 5, 8 and 3 seek to dataStart plus 0, 5 and 13.
        /// </summary>
        private static IList<Record> GetAllIndexedFileRecords(IList<Guid> recordIds, long initialPosition, Stream stream)
        {
            stream.Position = initialPosition;

            IList<Record> headerList = stream.ToObjectsWithLength();

            var dataStart = stream.Position;

            var retVal = new List<Record>();
            long offset = 0L;
            foreach (ProtoIndexedHeader header in headerList)
            {
                if (offset >= 0)
                {
                    stream.Seek(dataStart + offset, SeekOrigin.Begin);
                    retVal.Append(stream.ToObjectsWithLength());
                }
                offset += header.Length;
            }

            return retVal;
        }

        /// <summary>
        /// The offset is the sum of the lengths of all entries before the match. Example: lengths 5
        /// and 8 before it give 13. Returns -1 when no entry has the id; with duplicate ids the
        /// first one wins.
        /// </summary>
        private static long GetOffset(IList<Record> headerList, Guid id)
        {
            long offset = 0;
            bool foundRecord = false;
            for (int ii = 0; ii < headerList.Count; ii++)
            {
                var header = (ProtoIndexedHeader)headerList[ii];
                if (header.Id == id)
                {
                    foundRecord = true;
                    break;
                }
                else
                {
                    offset += header.Length;
                }
            }

            if (foundRecord == false)
                return -1;

            return offset;
        }

        public void Dispose()
        {
            // Set first, so enumerations that have not yet started stop before leasing a stream.
            this.isDisposing = true;
            this.snapshotHeaders.Clear();
            this.filePool.Dispose();
        }
    }
}
