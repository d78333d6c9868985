/*
 * Presents a set of CMSDatabase readers, keyed by Guid, as one data source. AddOrUpdateItem
 * registers readers (or a storage path string) under a lock and hooks each reader's
 * DataLoadedEvent, which DataLoaded re-raises on a background task. Query methods call every
 * reader and merge the answers: lists are concatenated, counts summed, the earliest data time
 * kept, and file intervals merged into one sorted list of ranges. GetConfiguration either passes
 * one reader's configuration through unchanged or, when a name is set or several readers exist,
 * hangs every reader's tree under a synthesized XC root that is persisted beneath the storage
 * path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Setpoint.Core.Extensions;

namespace Normevex.Core.Service
{
    /// <summary>
    /// Aggregates several database readers so that they can be supplied to the Data Retriever as a single reader
    /// </summary>
    public class RemoteAggregateReader : IBufferedDataRetrieval, IDataRetrievalEvents, IRemoteAggregator, IRemoteAggregate
    {
        /// <summary>
        /// This is the client requested computer name
        /// </summary>
        readonly string _defaultName;
        /// <summary>
        /// Name of the subfolder under the storage path that holds the XC root configuration file.
        /// </summary>
        string _xcConfigPath = "_XC_";

        /// <summary>
        /// locker for reading and writing to the readers
        /// </summary>
        private readonly object _readerLock = new object();

        /// <summary>
        /// The readers being managed by this aggregate reader
        /// </summary>
        public IDictionary<Guid, CMSDatabase> Readers { get; } = new Dictionary<Guid, CMSDatabase>();

        /// <summary>
        /// The core path from which to serve up data, this only applies if there's a remote data adapter
        /// </summary>
        string _storagePath = string.Empty;

        /// <summary>
        /// computerName may be null or empty; GetConfiguration and GetName then treat the aggregate
        /// as unnamed.
        /// </summary>
        public RemoteAggregateReader(string computerName)
        {
            _defaultName = computerName;
            NumberOfWeeksToCache = 1;
        }

        /// <summary>
        ///get/set the number of weeks days to cache if backing cache(s) are being used
        /// </summary>
        public int NumberOfWeeksToCache { get; set; }

        /// <summary>
        /// Only a CMSDatabase or a non-empty string is acted on; any other item is ignored, and
        /// failures are logged rather than rethrown.
        /// </summary>
        public void AddOrUpdateItem(Guid itemId, object item)
        {
            try
            {
                lock (_readerLock)
                {
                    if (item is CMSDatabase db)
                    {
                        // A database whose id is already present is left in place, so DataLoaded
                        // is subscribed at most once per id.
                        if (!Readers.ContainsKey(itemId))
                        {
                            Readers[itemId] = db;
                            // Lets each reader's load notification reach DataLoaded, which
                            // forwards it to this aggregate's subscribers.
                            Readers[itemId].DataLoadedEvent += DataLoaded;
                        }
                    }
                    else if ((item is string) && item.ToString().IsNotNullOrEmpty())
                    {
                        // A later string replaces the earlier path; GetOrCreateXCRoot returns null
                        // until one has been set.
                        _storagePath = item.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to Add or update item: " + itemId);
            }
        }

        public void RemoveItem(Guid itemId)
        {
            Log.AtWarning("Remote: Removing reader: " + itemId);
            // Removing an id that is not present does nothing.
            lock (_readerLock)
            {
                Readers.Remove(itemId);
            }
        }

        /// <summary>
        /// remote aggregate does not have a rack name
        /// </summary>
        public string RackName => throw new NotImplementedException("Remote Aggregate Reader does not have a rack name");

        /// <summary>
        /// remote aggregate does not have a database name
        /// </summary>
        public string DatabaseName => throw new NotImplementedException("Remote Aggregate Reader does not have a database name");


        /// <summary>
        /// not supported for remote-ness
        /// </summary>
        public void Initialize(string databaseName, string rackName)
        {
            // do nothing - do it in the reader that comes in
        }

        /// <summary>
        /// get an error message if there is one
        /// </summary>
        public string Error { get; private set; }

        /// <summary>
        /// Close all readers
        /// </summary>
        public void CloseReader()
        {
        }
        /// <summary>
        /// Is it active
        /// </summary>
        /// <returns>true - if all readers are active</returns>
        public bool IsActive()
        {
            // Returns true when there are no readers, since All is true for an empty sequence.
            return Readers.All(readerEntry => readerEntry.Value.IsActive());
        }

        /// <summary>
        /// Returns null when no storage path is set; otherwise reads the root Location from the XC
        /// config file, or creates and writes one if there is none.
        /// </summary>
        protected Location GetOrCreateXCRoot()
        {
            if (!_storagePath.IsNotNullOrEmpty())
            {
                return null;
            }

            // The file name is assembled from MediaBase constants inside the XC subfolder of the
            // storage path.
            string configPath = Path.Combine(_storagePath, _xcConfigPath, MediaBase.ConfigFileIndicator + MediaBase.XCConfigFileIndicator + MediaBase.FileExtensionSeparator + MediaBase.CrashConfigFileExtension);
            Location xcRoot = null;
            if (File.Exists(configPath))
            {
                // Only the first Location record in the folder is used as the root.
                xcRoot =
                    CMSDatabaseReaderWriter.GetConfigRecords(Path.GetDirectoryName(configPath),
                        MediaBase.XCConfigFileIndicator).OfType<Location>().FirstOrDefault();
            }

            // Reached both when the file is missing and when it holds no Location record.
            if (xcRoot.IsNull())
            {
                // The folder is created first so that the write below has somewhere to go.
                if (!Directory.Exists(Path.GetDirectoryName(configPath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(configPath));
                }

                // Times start at DateTime.MinValue, so any reader root with a later EndTime
                // replaces them in GetConfiguration.
                xcRoot = new Location
                {
                    Id = Guid.NewGuid(),
                    AssetId = Guid<IAsset>.NewGuid(),
                    AssetType = NormevexAFElementType.Root,
                    IsBookmarkLocation = true,
                    DynamicTime = DateTime.MinValue,
                    StartTime = DateTime.MinValue,
                    EndTime = DateTime.MinValue,
                    Name = string.Empty,
                    Path = @"\",
                };
                // Persisting the root lets later calls find the same AssetId, so readers' ParentId
                // links stay the same across calls.
                CMSDatabaseReaderWriter.WriteFile(configPath, FileInterpretationType.RecordSet, new List<Record> { xcRoot }, null);
            }

            return xcRoot;
        }
        /// <summary>
        /// get the configuration for this aggregate Reader
        /// </summary>
        public IList<Record> GetConfiguration()
        {
            IList<Record> records = new List<Record>();

            // With no name and exactly one reader, that reader's configuration is returned
            // untouched; every other case, including zero readers, builds the XC tree.
            if (_defaultName.IsNullOrEmpty() && (Readers.Count == 1))
            {
                var entry = Readers.FirstOrDefault();

                if (entry.IsNotNull())
                {
                    records = entry.Value.GetConfiguration();
                }
            }
            else
            {
                var xcRoot = GetOrCreateXCRoot();
                // Without a storage path there is no root, so an empty list is returned.
                if (xcRoot.IsNull())
                {
                    return records;
                }

                // Iterates a copy of the entries, so the loop is unaffected by later changes to
                // the dictionary.
                foreach (KeyValuePair<Guid, CMSDatabase> readerEntry in Readers.ToList())
                {
                    IList<Record> configRecords = readerEntry.Value.GetConfiguration();
                    var locations = configRecords.OfType<Location>().ToList();
                    IList<Location> folderLocations = new List<Location>();
                    // For a rack name such as "Rack1.db", name becomes "Rack1" and the prefix
                    // "\Rack1".
                    var name = Path.GetFileNameWithoutExtension(readerEntry.Value.RackName);
                    var rackPrefix = @"\" + name;
                    foreach (var location in locations)
                    {
                        var fullPath = location.Path.Trim(' ', '\\', '/');
                        var path = rackPrefix + @"\" + fullPath;
                        // Example: "\Area\Pump\" is trimmed to "Area\Pump" and becomes
                        // "\Rack1\Area\Pump"; the reader's root path "\" becomes "\Rack1".
                        location.Path = path.TrimEnd(' ', '\\', '/');
                        // Each reader's root is turned into a Node named after its rack and
                        // parented to the shared XC root.
                        if (location.AssetType == NormevexAFElementType.Root)
                        {
                            location.ParentId = xcRoot.AssetId;
                            location.Name = name;
                            location.AssetType = NormevexAFElementType.Node;
                            // Only the XC root stays a bookmark location; it takes the times of
                            // whichever bookmark root has the latest EndTime, and an equal EndTime
                            // does not replace it.
                            if (location.IsBookmarkLocation)
                            {
                                location.IsBookmarkLocation = false;
                                if (location.EndTime > xcRoot.EndTime)
                                {
                                    xcRoot.DynamicTime = location.DynamicTime;
                                    xcRoot.StartTime = location.StartTime;
                                    xcRoot.EndTime = location.EndTime;
                                }
                            }

                            // add a node that looks like an XC Collection node so that it display in the TreeView
                            var collectionLocation = new Location
                            {
                                Id = Guid.NewGuid(),
                                AssetId = location.AssetId,
                                AssetType = NormevexAFElementType.Diagram,
                                Name = location.Name,
                            };

                            // The Diagram entry shares the rack node's AssetId and name.
                            folderLocations.Add(collectionLocation);
                        }
                    }

                    records.Append(configRecords);
                    records.Append(folderLocations);
                }

                // The XC root is added last and only when some records were collected.
                if (records.Any())
                {
                    records.Add(xcRoot);
                }
            }

            return records;
        }
        /// <summary>
        /// Get values at a specific point in time
        /// </summary>
        public IList<TimeSeriesData> GetValue(CrashFileTypes fileType, IList<CacheId> idList, DateTime sampleTimeUtc)
        {
            // Every reader gets the same id list; results are concatenated in dictionary order
            // without removing duplicates.
            return Readers.Aggregate((IList<TimeSeriesData>)new List<TimeSeriesData>(),
                (list, readerEntry) => list.Append(readerEntry.Value.GetValue(fileType, idList, sampleTimeUtc)));
        }

        /// <summary>
        /// Get up to max values between the timestrings specified
        /// </summary>
        public IList<TimeSeriesData> GetValues(CrashFileTypes fileType, IList<CacheId> idList, DateTime startTimeUtc, DateTime endTimeUtc, int maxValues,
            DataRetrievalAlgorithm algorithm, System.Threading.CancellationTokenSource cancelToken)
        {
            // maxValues is passed to each reader separately and the combined list is not trimmed,
            // so two readers can together return more than maxValues items.
            return Readers.Aggregate((IList<TimeSeriesData>)new List<TimeSeriesData>(),
                (list, readerEntry) => list.Append(readerEntry.Value.GetValues(fileType, idList, startTimeUtc, endTimeUtc, maxValues, algorithm, cancelToken)));
        }

        /// <summary>
        /// return the number of values found at a specific id between the start and end times
        /// </summary>
        public int GetValueCount(CrashFileTypes fileType, CacheId id, DateTime startTimeUtc, DateTime endTimeUtc)
        {
            int count = 0;
            // Sums the per-reader counts; with no readers the result is 0.
            Readers.Each(readerEntry => count += readerEntry.Value.GetValueCount(fileType, id, startTimeUtc, endTimeUtc));
            return count;
        }

        /// <summary>
        /// return the minimum datetime for which there is data
        /// </summary>
        public DateTime GetMinDataTime(CrashFileTypes fileType, IList<CacheId> idList, DateTime startTimeRangeUtc, DateTime endTimeRangeUtc)
        {
            // Starting at DateTime.MaxValue, each reader's answer lowers the minimum. For example,
            // 10:00 and 09:30 give 09:30, and with no readers DateTime.MaxValue is returned.
            var minTime = DateTime.MaxValue;
            Readers.Each(readerEntry => minTime = minTime.Min(readerEntry.Value.GetMinDataTime(fileType, idList, startTimeRangeUtc, endTimeRangeUtc)));
            return minTime;
        }

        public IList<string> GetInformationItems()
        {
            // Item names from all readers are concatenated; a name offered by two readers appears
            // twice.
            return Readers.Aggregate((IList<string>)new List<string>(),
                (list, readerEntry) => list.Append(readerEntry.Value.GetInformationItems()));
        }

        public MemoryStream GetInformation(string itemName)
        {
            // Every reader is asked for the item before the first non-null stream is chosen; null
            // is returned if none has it.
            return Readers.Aggregate((IList<MemoryStream>)new List<MemoryStream>(),
                    (list, readerEntry) => list.Append(readerEntry.Value.GetInformation(itemName)))
                .FirstOrDefault(x => x.IsNotNull());
        }

        /// <summary>
        /// get the full set of file intervals for a given rack ID
        /// </summary>
        public IList<Range<DateTime>> GetFileIntervals(in Guid<IAsset> rackId)
        {
            // Keeps intervalList sorted by Start, merging each incoming interval with the ranges
            // it overlaps. For example, [1,3],[5,7] plus [2,6] becomes [1,7].
            IList<Range<DateTime>> intervalList = new List<Range<DateTime>>();

            foreach (var readerEntry in Readers)
            {
                foreach (var interval in readerEntry.Value.GetFileIntervals(in rackId))
                {
                    // previous is the last range starting at or before the new start, and next is
                    // the first range starting after it.
                    var previous = intervalList.LastOrDefault(rng => rng.Start <= interval.Start);
                    var next = intervalList.FirstOrDefault(rng => rng.Start > interval.Start);
                    int index = intervalList.Any() ? intervalList.Count - 1 : 0;
                    var start = interval.Start;
                    var end = interval.End;
                    // No earlier range: insert before next, absorbing what it overlaps, or at
                    // index 0 when the list is empty.
                    if (previous.IsNull())
                    {
                        if (next.IsNotNull())
                        {
                            index = intervalList.IndexOf(next);
                            end = RemoveOverlappingRegions(intervalList, end, index);
                        }
                    }
                    else
                    {
                        index = intervalList.IndexOf(previous);
                        // Overlapping previous: the merged range keeps previous.Start, and removal
                        // begins at previous itself. An interval that ends at or after
                        // previous.End removes it; one inside previous takes over previous.End.
                        if (start < previous.End)
                        {
                            start = previous.Start;
                            end = RemoveOverlappingRegions(intervalList, end, index);
                        }
                        else if (next.IsNotNull())
                        {
                            // Touching is not overlap: a start equal to previous.End leaves both
                            // ranges separate.
                            index = intervalList.IndexOf(next);
                            end = RemoveOverlappingRegions(intervalList, end, index);
                        }
                        else
                        {
                            // The new interval starts after every range ends, so it is appended
                            // behind previous.
                            index++;
                        }
                    }

                    // once we found out the index, we remove the overlapped ranges and put the new range into the index
                    intervalList.Insert(index, new Range<DateTime>(start, end));
                }
            }

            return intervalList;
        }

        /// <summary>
        /// Starting at index in a sorted list, removes every range ending at or before currentEnd,
        /// then absorbs and removes one further range that starts at or before currentEnd. Returns
        /// the resulting end; for example, currentEnd 6 with [1,3],[5,7] returns 7 and leaves the
        /// list empty.
        /// </summary>
        private DateTime RemoveOverlappingRegions(IList<Range<DateTime>> rangeList, DateTime currentEnd, int index)
        {
            var endTime = currentEnd;
            while (index < rangeList.Count && rangeList[index].End <= currentEnd) rangeList.RemoveAt(index);
            if (index < rangeList.Count && rangeList[index].Start <= currentEnd)
            {
                endTime = rangeList[index].End;
                rangeList.RemoveAt(index);
            }

            return endTime;
        }

        #region IDataRetrievalEvents Members

        public event Action DataLoadedEvent;

        public void DataLoaded()
        {
            // The handlers run on a thread-pool task so the reader raising the event is not held
            // up; the task is discarded, so the caller never sees a subscriber's exception.
            _ = System.Threading.Tasks.Task.Factory.StartNew(() =>
              {
                  DataLoadedEvent?.Invoke();
              });
        }

        #endregion IDataRetrievalEvents Members

        /// <summary>
        /// Rack names without their extension, in dictionary order.
        /// </summary>
        public IList<string> Get()
        {
            IList<string> databaseList = new List<string>();
            foreach (var reader in Readers.Values)
            {
                databaseList.Add(Path.GetFileNameWithoutExtension(reader.RackName));
            }

            return databaseList;
        }

        /// <summary>
        /// Empty until a non-empty string has been passed to AddOrUpdateItem.
        /// </summary>
        public string GetStoragePath()
        {
            return _storagePath;
        }

        /// <summary>
        /// Falls back to the first rack name when no computer name was given; with no readers the
        /// given value, null or empty, is returned.
        /// </summary>
        public string GetName()
        {
            var databaseName = _defaultName;
            if (string.IsNullOrEmpty(databaseName))
            {
                var databaseList = Get();
                if (databaseList.Any())
                {
                    databaseName = databaseList.First();
                }
            }

            return databaseName;
        }
    }
}
