/*
 * Builds and maintains an in-memory catalogue of a recorder database folder so that readers can
 * find which data files cover a time window without rescanning the disk. Initialize scans the
 * folder once for each data layout and fills one nested map, keyed by file type, source id and
 * directory start time, plus a flat list of every path and a sorted list of recorded time spans.
 * AddFiles and RemoveFiles then keep these structures in step with files that appear or disappear.
 * GetFileList and GetFileListInRange select the files that cover a window, and GetFileIntervals
 * merges the stored spans into continuous intervals. All stored paths are lower-cased, and
 * PathOnDisk maps one back to its real casing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.DataTranslator;

namespace Normevex.Core.Service.Adapter.File
{
    /// <summary>
    /// In-memory index of a recorder database folder: data files keyed by file type, then source id
    /// (Guid.Empty when there is no per-source id), then directory start time, plus the recorded
    /// time spans. Mutating calls and GetFilesInDirectory take _lock; GetFileList and
    /// GetFileListInRange read without it.
    /// </summary>
    public class CategorizeDatabase
    {
        private readonly string nameId;
        /// <summary>
        /// Label used in every log line, so that messages from several instances can be told apart
        /// by the caller's id and the current database path.
        /// </summary>
        public string NameId
        {
            get { return nameId + " CategorizeDatabase: " + DatabasePath;
            }
        }
        /// <summary>
        /// Recorded spans keyed by their start time; because the key is the start, two range files
        /// with the same start leave only the last one added.
        /// </summary>
        private readonly SortedList<DateTime, Range<DateTime>> collectionRanges = new SortedList<DateTime, Range<DateTime>>();
        /// <summary>
        /// Set up with one-minute intervals; every bucket key and range bound in this class is
        /// derived through this helper, so changing the interval length moves all keys.
        /// </summary>
        private readonly MediaFileTimeIdAdapter fileNameTimeIdHelper = new MediaFileTimeIdAdapter() { MinutesPerInterval = 1 };
        public string DatabasePath { get; private set; } = string.Empty;
        public string RackName { get; private set; } = string.Empty;

        /// <summary>
        /// Outer key is the file type, middle key is the source id (a parsed folder Guid for
        /// waveforms, Guid.Empty otherwise), inner key is the directory's data start time, and the
        /// value is that directory's lower-cased file paths.
        /// </summary>
        private readonly IDictionary<CrashFileTypes, IDictionary<Guid, SortedList<DateTime, IList<string>>>> dataFileMap = new Dictionary<CrashFileTypes, IDictionary<Guid, SortedList<DateTime, IList<string>>>>();

        /// <summary>
        /// Every file path found under the database folder, lower-cased, used by
        /// GetFilesInDirectory for prefix searches; AddFiles keeps it free of duplicates.
        /// </summary>
        private readonly IList<string> allFiles = new List<string>();

        public CategorizeDatabase(string nameId)
        {
            this.nameId = nameId;
        }

        /// <summary>
        /// Guards dataFileMap, allFiles and collectionRanges; C# lock is reentrant, so the nested
        /// locks in AddRange, RemoveEntry and the other helpers do not deadlock when called from an
        /// outer locked method.
        /// </summary>
        private readonly object _lock = new Object();

        /// <summary>
        /// Rebuilds the whole index when the folder or rack name differs from the current one
        /// (ignoring case); calling again with the same pair does nothing and returns false. A
        /// missing folder leaves the index closed and the path and rack set, and result stays
        /// false.
        /// </summary>
        public bool Initialize(string baseFolder, string rackName)
        {
            var result = false;

            // Case-insensitive comparison, so "D:\DB" and "d:\db" count as the same database and
            // do not trigger a rescan.
            if (string.Compare(DatabasePath, baseFolder, true) != 0 || string.Compare(RackName, rackName, true) != 0)
            {
                Log.It($"Initial File Categorization Complete for: {baseFolder} ({NameId})",
                    new Action(() =>
                    {
                        lock (_lock)
                        {
                        // Close takes no lock of its own; here it runs under _lock, and it clears
                        // the old index and path before the new scan starts.
                        Close();
                        DatabasePath = baseFolder;
                        RackName = rackName;

                        if (Directory.Exists(baseFolder))
                        {
                            // Each layout has its own scanner; the two waveform kinds share one
                            // scanner and differ only in the text that the file names must
                            // contain.
                            dataFileMap[CrashFileTypes.FastTrend] = GetFastTrendFilesFromDisk(baseFolder);
                            dataFileMap[CrashFileTypes.Waveform] = GetWaveformFilesFromDisk(baseFolder, MediaBase.WaveformFolder);
                            dataFileMap[CrashFileTypes.WaveformFastTrend] = GetWaveformFilesFromDisk(baseFolder, MediaBase.FastTrendWaveformFolder);
                            dataFileMap[CrashFileTypes.Event] = GetEventFilesFromDisk(baseFolder);
                            dataFileMap[CrashFileTypes.Reference] = GetReferenceFilesFromDisk(baseFolder);

                            // Lower-casing every path here lets GetFilesInDirectory match a
                            // lower-cased prefix regardless of how the disk spells the names.
                            Directory.EnumerateFiles(baseFolder, "*.*", SearchOption.AllDirectories).Each(file => { allFiles.Add(file.ToLower()); });

                            // Runs after the FastTrend scan, which has already added ranges taken
                            // from the uncompressed data files; range files read here replace any
                            // entry with the same start time.
                            GetCollectionRangesFromDisk(baseFolder);
                            result = true;
                        }
                        else
                        {
                            Log.AtWarning($"Initialization did not occur for: {baseFolder}({NameId})");
                        }
                        }
                    }));
            }

            return result;
        }

        /// <summary>
        /// Collects FastTrend files from two layouts, all under the Guid.Empty id: compressed files
        /// in time folders under the FastTrend folder, and uncompressed files in time folders
        /// directly under the base folder. Files from the second layout also each add a collection
        /// range.
        /// </summary>
        private IDictionary<Guid, SortedList<DateTime, IList<string>>> GetFastTrendFilesFromDisk(string baseFolder)
        {
            IDictionary<Guid, SortedList<DateTime, IList<string>>> retVal = new Dictionary<Guid, SortedList<DateTime, IList<string>>>();

            var searchFolder = Path.Combine(baseFolder, MediaBase.FastTrendFolder);
            if (Directory.Exists(searchFolder))
            {
                foreach (var dirName in Directory.EnumerateDirectories(searchFolder, "*.*", SearchOption.TopDirectoryOnly))
                {
                    // Only files whose name contains the FastTrend folder name between underscores
                    // and that have the compressed extension are indexed; a time folder with no
                    // such file is skipped entirely.
                    var searchPattern = "*_" + MediaBase.FastTrendFolder + "_*." + MediaBase.CrashFolderCompressedDataExtension;
                    var files = Directory.EnumerateFiles(dirName, searchPattern, SearchOption.TopDirectoryOnly);
                    if (files.Any())
                    {
                        var time = GetTimeId(dirName);
                        if (time != null)
                        {
                            // The bucket key is the start of the folder's data when
                            // GetDirectoryKey can read it, so two folders with the same data start
                            // share one file list.
                            var key = GetDirectoryKey(dirName, time, CrashFileTypes.FastTrend);
                            // Create the id map and the time bucket on first use, so that a single
                            // pass builds the nested structure without any prior setup.
                            if (retVal.TryGetValue(Guid.Empty, out var idFilesPair) == false)
                            {
                                idFilesPair = new SortedList<DateTime, IList<string>>();
                                retVal[Guid.Empty] = idFilesPair;
                            }

                            if (idFilesPair.TryGetValue(key, out var listFiles) == false)
                            {
                                listFiles = new List<string>();
                                idFilesPair[key] = listFiles;
                            }

                            listFiles.Append(files.ToList().ConvertAll(f => f.ToLower()));
                        }
                    }
                }
            }


            // A top-level folder counts as a data directory only when its name splits into exactly
            // two parts and both parse as Int32, which matches the format GetTimeId expects;
            // folders are visited in ascending name order.
            foreach (var dirName in Directory.EnumerateDirectories(baseFolder, "*.*", SearchOption.TopDirectoryOnly).Where(dir =>
            {
                var isDataDirectory = false;
                var folderParts = new DirectoryInfo(dir).Name.Split(MediaBase.FilePartsSeparator[0]);
                if (folderParts.Length == 2)
                {
                    try
                    {
                        // Convert.ToInt32 throws on non-numeric or out-of-range text; the catch
                        // turns that into "not a data directory" and logs it, so every two-part
                        // folder that is not numeric writes a log entry.
                        Convert.ToInt32(folderParts[0]);
                        Convert.ToInt32(folderParts[1]);
                        isDataDirectory = true;
                    }
                    catch (Exception ex)
                    {
                        ex.Log($"Not a data directory: {dir}");
                    }
                }

                return isDataDirectory;
            }).OrderBy(dir => dir).ToList())
            {
                var searchPattern = $"*_{MediaBase.FastTrendFolder}_*.{MediaBase.CrashFolderDataExtension}";
                var files = Directory.EnumerateFiles(dirName, searchPattern, SearchOption.TopDirectoryOnly);
                if (files.Any())
                {
                    var time = GetTimeId(dirName);
                    if (time.IsNotNull())
                    {
                        var key = GetDirectoryKey(dirName, time, CrashFileTypes.FastTrend);
                        if (retVal.TryGetValue(Guid.Empty, out var idFilesPair) == false)
                        {
                            idFilesPair = new SortedList<DateTime, IList<string>>();
                            retVal[Guid.Empty] = idFilesPair;
                        }

                        if (idFilesPair.TryGetValue(key, out var listFiles) == false)
                        {
                            listFiles = new List<string>();
                            idFilesPair[key] = listFiles;
                        }

                        listFiles.Append(files.ToList().ConvertAll(f => f.ToLower()));
                        // Each uncompressed FastTrend file name also records its time span in
                        // collectionRanges through AddRange, so the ranges reflect the data found
                        // on disk even when no range file exists.
                        files.Each(AddRange);
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Starts from the earliest time of the folder's one-minute interval and replaces it with
        /// the data start read from the directory, unless that read returns DateTime.MinValue,
        /// which means no start was found.
        /// </summary>
        private DateTime GetDirectoryKey(string dir, IFileTimeId dirTime, CrashFileTypes fileType)
        {
            var retVal = fileNameTimeIdHelper.GetMinTimeForInterval(dirTime);
            var ext = MediaBase.GetFileTypeExtension(fileType);
            // The file type selects the extension that GetDataStart looks for, so callers pass
            // Waveform for WaveformFastTrend files to get the same key that the Waveform data
            // would give.
            var directoryDataStart = CMSHistoricalDatabaseWriter.GetDataStart(dir, fileType, ext);
            if (directoryDataStart != DateTime.MinValue)
            {
                retVal = directoryDataStart;
            }

            return retVal;
        }

        /// <summary>
        /// Collects waveform files keyed by the source Guid, from two layouts:
        /// &lt;WaveformFolder&gt;/&lt;guid&gt;/&lt;time folder&gt; with compressed files, and
        /// &lt;time folder&gt;/&lt;guid&gt; under the base folder with uncompressed files;
        /// patternPortion picks which waveform kind the file names must contain.
        /// </summary>
        private IDictionary<Guid, SortedList<DateTime, IList<string>>> GetWaveformFilesFromDisk(string baseFolder, string patternPortion)
        {
            IDictionary<Guid, SortedList<DateTime, IList<string>>> retVal = new Dictionary<Guid, SortedList<DateTime, IList<string>>>();

            var searchFolder = Path.Combine(baseFolder, MediaBase.WaveformFolder);
            if (Directory.Exists(searchFolder))
            {
                foreach (var crashIdFolder in Directory.EnumerateDirectories(searchFolder, "*.*", SearchOption.TopDirectoryOnly))
                {
                    Guid crashId;
                    // Sub-folders whose name does not parse as a Guid are ignored, so only
                    // per-source folders add entries.
                    if (Guid.TryParse(Path.GetFileNameWithoutExtension(crashIdFolder), out crashId))
                    {
                        foreach (var dirName in Directory.EnumerateDirectories(crashIdFolder, "*.*", SearchOption.TopDirectoryOnly))
                        {
                            var searchPattern = $"*_{patternPortion}_*.{MediaBase.CrashFolderCompressedDataExtension}";
                            var files = Directory.EnumerateFiles(dirName, searchPattern, SearchOption.TopDirectoryOnly);
                            if (files.Any())
                            {
                                var time = GetTimeId(dirName);
                                if (time.IsNotNull())
                                {
                                    var key = GetDirectoryKey(dirName, time, CrashFileTypes.Waveform);
                                    if (retVal.TryGetValue(crashId, out var idFilesPair) == false)
                                    {
                                        idFilesPair = new SortedList<DateTime, IList<string>>();
                                        retVal[crashId] = idFilesPair;
                                    }

                                    if (idFilesPair.TryGetValue(key, out var listFiles) == false)
                                    {
                                        listFiles = new List<string>();
                                        idFilesPair[key] = listFiles;
                                    }

                                    listFiles.Append(files.ToList().ConvertAll(f => f.ToLower()));
                                }
                            }
                        }
                    }
                }
            }

            foreach (var dirName in Directory.EnumerateDirectories(baseFolder, "*.*", SearchOption.TopDirectoryOnly).Where(dir =>
            {
                var isDataDirectory = false;
                var folderParts = new DirectoryInfo(dir).Name.Split(MediaBase.FilePartsSeparator[0]);
                if (folderParts.Length == 2)
                {
                    try
                    {
                        Convert.ToInt32(folderParts[0]);
                        Convert.ToInt32(folderParts[1]);
                        isDataDirectory = true;
                    }
                    catch (Exception ex)
                    {
                        ex.Log($"Not a data directory: {dir}");
                    }
                }

                return isDataDirectory;
            }).OrderByDescending(dir => dir).ToList())
            {
                // In this layout the Guid folder sits inside the time folder, the reverse of the
                // layout above.
                foreach (var crashIdFolder in Directory.EnumerateDirectories(dirName, "*.*", SearchOption.TopDirectoryOnly))
                {
                    Guid crashId;
                    if (Guid.TryParse(Path.GetFileNameWithoutExtension(crashIdFolder), out crashId))
                    {
                        var searchPattern = $"*_{patternPortion}_*.{MediaBase.CrashFolderDataExtension}";
                        var files = Directory.EnumerateFiles(crashIdFolder, searchPattern, SearchOption.TopDirectoryOnly);
                        if (files.Any())
                        {
                            // The time and key come from the outer time folder, because the Guid
                            // folder name carries no time.
                            var time = GetTimeId(dirName);
                            if (time.IsNotNull())
                            {
                                var key = GetDirectoryKey(dirName, time, CrashFileTypes.Waveform);
                                if (retVal.TryGetValue(crashId, out var idFilesPair) == false)
                                {
                                    idFilesPair = new SortedList<DateTime, IList<string>>();
                                    retVal[crashId] = idFilesPair;
                                }

                                if (idFilesPair.TryGetValue(key, out var listFiles) == false)
                                {
                                    listFiles = new List<string>();
                                    idFilesPair[key] = listFiles;
                                }

                                listFiles.Append(files.ToList().ConvertAll(f => f.ToLower()));
                            }
                        }
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Collects event files under the Guid.Empty id from two layouts:
        /// &lt;EventFolder&gt;/&lt;event type&gt;/&lt;time folder&gt; for each type listed in
        /// CmsEventTypes, and time folders directly under the base folder holding data files whose
        /// names contain the event folder name.
        /// </summary>
        private IDictionary<Guid, SortedList<DateTime, IList<string>>> GetEventFilesFromDisk(string baseFolder)
        {
            IDictionary<Guid, SortedList<DateTime, IList<string>>> retVal = new Dictionary<Guid, SortedList<DateTime, IList<string>>>();

            var searchFolder = Path.Combine(baseFolder, MediaBase.EventFolder);
            if (Directory.Exists(searchFolder))
            {
                // Only the event types in this list are scanned; folders for other types under the
                // event folder are not indexed.
                foreach (var eventFolderType in CMSHistoricalDatabaseWriter.CmsEventTypes)
                {
                    var eventTypeSearchFolder = Path.Combine(searchFolder, eventFolderType.ToString());
                    if (Directory.Exists(eventTypeSearchFolder))
                    {
                        foreach (var dirName in Directory.EnumerateDirectories(eventTypeSearchFolder, "*.*", SearchOption.TopDirectoryOnly))
                        {
                            // Unlike the other patterns, there is no underscore after the event
                            // folder name, so any text may follow it before the extension.
                            var searchPattern = "*_" + MediaBase.EventFolder + "*." + MediaBase.EventFileExtension;
                            var files = Directory.EnumerateFiles(dirName, searchPattern, SearchOption.TopDirectoryOnly);
                            if (files.Any())
                            {
                                var time = GetTimeId(dirName);
                                if (time.IsNotNull())
                                {
                                    var key = GetDirectoryKey(dirName, time, CrashFileTypes.Event);
                                    if (retVal.TryGetValue(Guid.Empty, out var idFilesPair) == false)
                                    {
                                        idFilesPair = new SortedList<DateTime, IList<string>>();
                                        retVal[Guid.Empty] = idFilesPair;
                                    }

                                    if (idFilesPair.TryGetValue(key, out var listFiles) == false)
                                    {
                                        listFiles = new List<string>();
                                        idFilesPair[key] = listFiles;
                                    }

                                    listFiles.Append(files.ToList().ConvertAll(f => f.ToLower()));
                                }
                            }
                        }
                    }
                }
            }

            foreach (var dirName in Directory.EnumerateDirectories(baseFolder, "*.*", SearchOption.TopDirectoryOnly).Where(dir =>
            {
                var isDataDirectory = false;
                var folderParts = new DirectoryInfo(dir).Name.Split(MediaBase.FilePartsSeparator[0]);
                if (folderParts.Length == 2)
                {
                    try
                    {
                        Convert.ToInt32(folderParts[0]);
                        Convert.ToInt32(folderParts[1]);
                        isDataDirectory = true;
                    }
                    catch (Exception ex)
                    {
                        ex.Log($"Not a data directory: {dir}");
                    }
                }

                return isDataDirectory;
            }).OrderByDescending(dir => dir).ToList())
            {
                // The top-level layout uses the general data extension rather than the event
                // extension.
                var searchPattern = $"*_{MediaBase.EventFolder}_*.{MediaBase.CrashFolderDataExtension}";
                var files = Directory.EnumerateFiles(dirName, searchPattern, SearchOption.TopDirectoryOnly);
                if (files.Any())
                {
                    var time = GetTimeId(dirName);
                    if (time.IsNotNull())
                    {
                        var key = GetDirectoryKey(dirName, time, CrashFileTypes.Event);
                        if (retVal.TryGetValue(Guid.Empty, out var idFilesPair) == false)
                        {
                            idFilesPair = new SortedList<DateTime, IList<string>>();
                            retVal[Guid.Empty] = idFilesPair;
                        }

                        if (idFilesPair.TryGetValue(key, out var listFiles) == false)
                        {
                            listFiles = new List<string>();
                            idFilesPair[key] = listFiles;
                        }

                        listFiles.Append(files.ToList().ConvertAll(f => f.ToLower()));
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Reference files have no time folders, so all matching files in the reference folder go
        /// into a single bucket under Guid.Empty, keyed by the interval start of the minimum time
        /// id.
        /// </summary>
        private IDictionary<Guid, SortedList<DateTime, IList<string>>> GetReferenceFilesFromDisk(string baseFolder)
        {
            IDictionary<Guid, SortedList<DateTime, IList<string>>> retVal = new Dictionary<Guid, SortedList<DateTime, IList<string>>>();

            var searchFolder = Path.Combine(baseFolder, MediaBase.ReferenceFolder);
            if (Directory.Exists(searchFolder))
            {
                var searchPattern = "*_" + MediaBase.ReferenceFolder + "*." + MediaBase.ReferenceFileExtension;
                var files = Directory.EnumerateFiles(searchFolder, searchPattern, SearchOption.TopDirectoryOnly);
                if (files.Any())
                {
                    var time = CrashFileTimeId.CreateMin();
                    var key = fileNameTimeIdHelper.GetMinTimeForInterval(time);
                    retVal[Guid.Empty] = new SortedList<DateTime, IList<string>>();
                    // SortedList.Add would throw on a duplicate key, but retVal is new here and
                    // gets exactly one entry.
                    retVal[Guid.Empty].Add(key, files.ToList().ConvertAll(f => f.ToLower()));
                }
            }

            return retVal;
        }

        /// <summary>
        /// Loads every range file from the range folder in name order; AddRange skips invalid spans
        /// and logs a warning for each.
        /// </summary>
        private void GetCollectionRangesFromDisk(string baseFolder)
        {
            var folder = Path.Combine(baseFolder, MediaBase.FastTrendRangeFolder);
            if (Directory.Exists(folder))
            {
                var searchPattern = $"*.{MediaBase.FastTrendRangeFileExtension}";
                foreach (var file in Directory.EnumerateFiles(folder, searchPattern, SearchOption.TopDirectoryOnly).OrderBy(fileName => fileName).ToList())
                {
                    AddRange(file);
                }
            }

            // The count includes ranges already added by the FastTrend scan, since
            // collectionRanges is not cleared between the two steps.
            Log.AtInfo($"Initial categorization of ranges: {collectionRanges.Count} DB: {DatabasePath} ({NameId})");
        }

        /// <summary>
        /// Turns a time folder name of two integer parts into a time id, or returns null when the
        /// name has a different number of parts or a part is not a valid Int32.
        /// </summary>
        private IFileTimeId GetTimeId(string path)
        {
            IFileTimeId retVal = null;

            var dirInfo = new DirectoryInfo(path);
            var folderParts = dirInfo.Name.Split(MediaBase.FilePartsSeparator[0]);
            if (folderParts.Length == 2)
            {
                try
                {
                    var baseTime = Convert.ToInt32(folderParts[0]);
                    // The second part is scaled by 1000 before it becomes the interval; for
                    // example, parts 1200 and 30 give CrashFileTimeId.Create(1200, 30000).
                    var interval = Convert.ToInt32(folderParts[1]) * 1000;
                    retVal = CrashFileTimeId.Create(baseTime, interval);
                }
                catch (Exception ex)
                {
                    ex.Log($"Not a data directory: {path}");
                }
            }

            return retVal;
        }

        /// <summary>
        /// The path a file or folder has on disk, for a path as this index keeps it (lower-cased):
        /// a path that exists as given is returned as is; otherwise each part is taken as its
        /// parent folder names it, ignoring case, so the file opens where the file system is
        /// case-sensitive. A part that no entry matches stays as given.
        /// </summary>
        public static string PathOnDisk(string path)
        {
            // Stops recursing when the path exists as given or has no parent folder left, such as
            // a root or a bare file name; null and empty input are returned unchanged.
            if (string.IsNullOrEmpty(path) || System.IO.File.Exists(path) || Directory.Exists(path) || string.IsNullOrEmpty(Path.GetDirectoryName(path)))
            {
                return path;
            }

            // Resolves the parent first, so each level is matched against the real folder names on
            // disk from the top down.
            var parent = PathOnDisk(Path.GetDirectoryName(path));
            var name = Path.GetFileName(path);
            // When several entries differ only in case, the first one the file system enumerates
            // is used.
            var onDisk = Directory.Exists(parent) ? Directory.EnumerateFileSystemEntries(parent).FirstOrDefault(entry => string.Equals(Path.GetFileName(entry), name, StringComparison.OrdinalIgnoreCase)) : null;
            return onDisk ?? Path.Combine(parent, name);
        }

        /// <summary>
        /// Matches on a plain string prefix, so the results also include any sibling folder whose
        /// name starts with the same text. Reads allFiles under the lock.
        /// </summary>
        public IList<string> GetFilesInDirectory(string subDirectory)
        {
            // The prefix is lower-cased to match the lower-cased entries in allFiles; DatabasePath
            // is read outside the lock.
            var searchFolder = Path.Combine(DatabasePath, subDirectory).ToLower();
            lock (_lock)
            {
                return allFiles.Where(file => file.StartsWith(searchFolder)).ToList();
            }
        }

        /// <summary>
        /// Adds new files to the index while one is loaded; calls made before Initialize or after
        /// Close, when DatabasePath is empty, are ignored.
        /// </summary>
        public void AddFiles(IEnumerable<string> fileEntries)
        {
            if (!string.IsNullOrEmpty(DatabasePath))
            {
                lock (_lock)
                {
                    // The first pass records every path, of any extension, in allFiles; the second
                    // pass files only data, event, reference and range files into the typed
                    // structures.
                    fileEntries.Each(f =>
                    {
                        var actual = f.ToLower();
                        if (!allFiles.Contains(actual))
                        {
                            allFiles.Add(actual);
                        }
                    });

                    foreach (var file in fileEntries)
                    {
                        var entry = file.ToLower();
                        // The extension test runs on the lower-cased path, so the extension
                        // constants have to match that casing for a file to be recognised.
                        if (entry.EndsWith(MediaBase.CrashFolderDataExtension) || entry.EndsWith(MediaBase.CrashFolderCompressedDataExtension) || entry.EndsWith(MediaBase.EventFileExtension) || entry.EndsWith(MediaBase.ReferenceFileExtension))
                        {
                            IList<string> folderAndFileName = new List<string>();
                            // GetCrashFileEntryParts fills folderAndFileName and returns the start
                            // and end time ids from the name; IsValidFile decides whether the
                            // entry can be indexed, and folderAndFileName[0] then names the folder
                            // that sets the file type.
                            var fileTimeIds = MediaBase.GetCrashFileEntryParts(entry, folderAndFileName);

                            if (MediaBase.IsValidFile(folderAndFileName, fileTimeIds))
                            {
                                var fileType = MediaBase.GetFolderType(folderAndFileName[0]);
                                Guid crashId = Guid.Empty;
                                var parentDir = Path.GetDirectoryName(entry);
                                // For waveform files the source id is the name of the folder two
                                // levels above the file, that is, the folder above the time
                                // folder; if it is not a Guid, crashId stays Guid.Empty.
                                if (CrashFileTypes.Waveform == fileType || CrashFileTypes.WaveformFastTrend == fileType)
                                {
                                    Guid.TryParse(Path.GetFileNameWithoutExtension(Path.GetDirectoryName(parentDir)),
                                        out crashId);
                                }

                                var fileTime = GetTimeId(parentDir);
                                // Reference files get the minimum time id, matching the single
                                // bucket that GetReferenceFilesFromDisk builds, instead of a time
                                // taken from their folder.
                                if (fileType == CrashFileTypes.Reference)
                                {
                                    fileTime = CrashFileTimeId.CreateMin();
                                }

                                if (fileTime.IsNotNull())
                                {
                                    // WaveformFastTrend files are keyed with the Waveform data
                                    // start, so new files land in the same bucket that the initial
                                    // scan produced.
                                    var key = GetDirectoryKey(parentDir, fileTime, fileType == CrashFileTypes.WaveformFastTrend ? CrashFileTypes.Waveform : fileType);

                                    if (!dataFileMap.TryGetValue(fileType, out var idFileListPair))
                                    {
                                        idFileListPair = new Dictionary<Guid, SortedList<DateTime, IList<string>>>();
                                        dataFileMap[fileType] = idFileListPair;
                                    }

                                    if (!idFileListPair.TryGetValue(crashId, out var timeFileListPair))
                                    {
                                        timeFileListPair = new SortedList<DateTime, IList<string>>();
                                        idFileListPair[crashId] = timeFileListPair;
                                    }

                                    if (!timeFileListPair.TryGetValue(key, out var fileList))
                                    {
                                        fileList = new List<string>();
                                        timeFileListPair[key] = fileList;
                                    }

                                    // The Contains check keeps a file that is reported twice from
                                    // being listed twice in its bucket.
                                    if (!fileList.Contains(entry))
                                    {
                                        fileList.Add(entry);
                                    }
                                }
                                else
                                {
                                    Log.AtWarning($"File time is null: {entry}");
                                }
                            }
                            else
                            {
                                Log.AtWarning($"Not a valid file: {entry}");
                            }
                        }
                        else if (entry.EndsWith(MediaBase.FastTrendRangeFileExtension))
                        {
                            // Range files go only into collectionRanges; they never appear in
                            // dataFileMap.
                            AddRange(entry);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds the span encoded in a range file name, keyed by its start, with start and end
        /// widened to the bounds of their one-minute intervals.
        /// </summary>
        private void AddRange(string file)
        {
            lock (_lock)
            {
                IList<string> folderAndFileName = new List<string>();
                var fileTimeIds = MediaBase.GetCrashFileEntryParts(file, folderAndFileName);
                var startTime = fileNameTimeIdHelper.GetMinTimeForInterval(fileTimeIds.Item1);
                var endTime = fileNameTimeIdHelper.GetMaxTimeForInterval(fileTimeIds.Item2);
                Log.AtInfo($"Adding range: {file} DB: {DatabasePath} ({NameId})");
                // A span is rejected when its start is after its end or when the start is
                // DateTime.MinValue.
                if (startTime <= endTime && startTime != DateTime.MinValue)
                {
                    // A '#' anywhere in the path marks a stream that is still being fed, so the
                    // span is stored as open-ended with DateTime.MaxValue, which GetFileIntervals
                    // later resolves from the newest data file.
                    const char FEED_STREAM_INDICATOR = '#';
                    if (file.Contains(FEED_STREAM_INDICATOR))
                    {
                        endTime = DateTime.MaxValue;
                    }

                    // The indexer set replaces an existing span with the same start instead of
                    // throwing, as SortedList.Add would.
                    collectionRanges[startTime] = new Range<DateTime>(startTime, endTime);
                }
                else
                {
                    Log.AtWarning($"Did not add invalid range: {file} DB: {DatabasePath} ({NameId})");
                }
            }
        }

        /// <summary>
        /// Removes deleted files from the index while one is loaded; data, event and reference
        /// files are handled first, then range files.
        /// </summary>
        public void RemoveFiles(IEnumerable<string> fileEntries)
        {
            if (!string.IsNullOrEmpty(DatabasePath))
            {
                lock (_lock)
                {
                    foreach (var entry in fileEntries.Where(entry => entry.EndsWith(MediaBase.CrashFolderDataExtension) || entry.EndsWith(MediaBase.CrashFolderCompressedDataExtension) || entry.EndsWith(MediaBase.EventFileExtension) || entry.EndsWith(MediaBase.ReferenceFileExtension)).ToList())
                    {
                        Log.AtInfo($"Removing Entry: {entry} DB: {DatabasePath} ({NameId})");
                        // allFiles holds lower-cased paths, so the entry is lower-cased before
                        // removal; an entry that is not present is ignored by List.Remove.
                        allFiles.Remove(entry.ToLower());
                        RemoveEntry(entry);
                    }

                    foreach (var entry in fileEntries.Where(entry => entry.EndsWith(MediaBase.FastTrendRangeFileExtension)).ToList())
                    {
                        Log.AtInfo($"Removing Range: {entry} DB: {DatabasePath} ({NameId})");
                        allFiles.Remove(entry.ToLower());
                        RemoveRangeFile(entry);
                    }
                }
            }
        }

        /// <summary>
        /// Removes one data file from its time bucket. Removing an uncompressed FastTrend file also
        /// drops every collection range that starts before the file's end time.
        /// </summary>
        private void RemoveEntry(string entryName)
        {
            IList<string> folderAndFileName = new List<string>();
            var fileTimeIds = MediaBase.GetCrashFileEntryParts(entryName, folderAndFileName);

            if (MediaBase.IsValidFile(folderAndFileName, fileTimeIds))
            {
                var fileType = MediaBase.GetFolderType(folderAndFileName[0]);
                var crashId = Guid.Empty;
                // Only uncompressed FastTrend files, identified by their extension ignoring case,
                // trigger range removal; compressed ones only leave their bucket.
                if (CrashFileTypes.FastTrend == fileType)
                {
                    lock (_lock)
                    {
                        if (Path.GetExtension(entryName).EndsWith(MediaBase.CrashFolderDataExtension, StringComparison.CurrentCultureIgnoreCase))
                        {
                            RemoveRangesPrior(entryName);
                        }
                    }
                }
                else if (CrashFileTypes.Waveform == fileType || CrashFileTypes.WaveformFastTrend == fileType)
                {
                    // The path is split on both folder separators, and the source Guid is looked
                    // for in the third-from-last part and then in the second-from-last part.
                    var split = entryName.Split(MediaBase.FolderPartsSeparator[0], MediaBase.FolderPartsSeparatorReverse[0]);
                    if (split.Length > 1)
                    {
                        if (!Guid.TryParse(split[split.Length - 3], out crashId))
                        {
                            Guid.TryParse(split[split.Length - 2], out crashId);
                        }
                    }
                }

                lock (_lock)
                {
                    if (dataFileMap.TryGetValue(fileType, out var idFileListPair))
                    {
                        var parentDir = Path.GetDirectoryName(entryName);
                        var fileTime = GetTimeId(parentDir);
                        if (fileType == CrashFileTypes.Reference)
                        {
                            fileTime = CrashFileTimeId.CreateMin();
                        }
                        if (fileTime != null)
                        {
                            // WaveformFastTrend is keyed with the Waveform data start, as in
                            // AddFiles.
                            var key = GetDirectoryKey(parentDir, fileTime, fileType == CrashFileTypes.WaveformFastTrend ? CrashFileTypes.Waveform : fileType);
                            // removeTime is the interval start of the file's own start id, which
                            // is the key that is removed once the bucket's list is empty.
                            var removeTime = fileNameTimeIdHelper.GetMinTimeForInterval(fileTimeIds.Item1);
                            if (idFileListPair.TryGetValue(crashId, out var timeFileListPair) && timeFileListPair.TryGetValue(key, out var fileList))
                            {
                                var fileToRemove = entryName.ToLower();
                                fileList.Remove(fileToRemove);
                                if (!fileList.Any())
                                {
                                    timeFileListPair.Remove(removeTime);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Drops every collection range whose start key is earlier than the end of the given file's
        /// interval; for example, for a file ending at 10:05 the ranges starting at 09:00 and 10:04
        /// go, and one starting at 10:06 stays.
        /// </summary>
        private void RemoveRangesPrior(string rangeEntry)
        {
            IList<string> folderAndFileName = new List<string>();
            lock (_lock)
            {
                var fileTimeIds = MediaBase.GetCrashFileEntryParts(rangeEntry, folderAndFileName);
                var dataStartTime = fileNameTimeIdHelper.GetMinTimeForInterval(fileTimeIds.Item1);
                var dataEndTime = fileNameTimeIdHelper.GetMaxTimeForInterval(fileTimeIds.Item2);
                // The keys are copied to a list first, so the SortedList is not changed while it
                // is being enumerated.
                collectionRanges.Where(r => r.Key < dataEndTime).ToList().ConvertAll(r => r.Key).Each(toDelete => { collectionRanges.Remove(toDelete); });
                Log.AtInfo($"After RemoveRangesPrior count: {collectionRanges.Count} DB: {DatabasePath} ({NameId})");
            }
        }

        /// <summary>
        /// Removes the range from a deleted range file only when the stored span has exactly the
        /// start and end decoded from that name; any other span with the same start is left in
        /// place and the miss is logged.
        /// </summary>
        private void RemoveRangeFile(string rangeEntry)
        {
            IList<string> folderAndFileName = new List<string>();
            lock (_lock)
            {
                var fileTimeIds =
                    MediaBase.GetCrashFileEntryParts(rangeEntry, folderAndFileName);
                var startTime = fileNameTimeIdHelper
                    .GetMinTimeForInterval(fileTimeIds.Item1);
                var endTime =
                    fileNameTimeIdHelper.GetMaxTimeForInterval(fileTimeIds.Item2);
                if (collectionRanges.TryGetValue(startTime, out var range) &&
                    range.Start == startTime && range.End == endTime)
                {
                    if (collectionRanges.Remove(startTime))
                    {
                        Log.AtInfo($"Range removed: {rangeEntry} DB: {DatabasePath} ({NameId})");
                    }
                    else
                    {
                        Log.AtInfo($"Range found, but not removed: {rangeEntry} DB: {DatabasePath} ({NameId})");
                    }
                }
                else
                {
                    Log.AtInfo($"Could not find range: {rangeEntry} DB: {DatabasePath} ({NameId})");
                }
                Log.AtInfo($"After RemoveRangeFile count: {collectionRanges.Count} DB: {DatabasePath} ({NameId})");
            }
        }

        /// <summary>
        /// Returns the stored map for the type itself, without a lock or a copy, so later AddFiles,
        /// RemoveFiles or Close calls change what the caller holds. An unknown type gets a fresh
        /// empty map that is not stored.
        /// </summary>
        public IDictionary<Guid, SortedList<DateTime, IList<string>>> GetFileList(CrashFileTypes fileType)
        {
            if (dataFileMap.TryGetValue(fileType, out var fileListPerIdMap) == false)
            {
                fileListPerIdMap = new Dictionary<Guid, SortedList<DateTime, IList<string>>>();
            }

            return fileListPerIdMap;
        }

        /// <summary>
        /// Merges the stored spans into non-overlapping intervals in UTC. For example, spans
        /// 10:00–10:05, 10:03–10:08 and 10:20–10:30 give 10:00–10:08 and 10:20–10:30. Any exception
        /// is logged, and the intervals gathered so far are returned.
        /// </summary>
        public IList<Range<DateTime>> GetFileIntervals()
        {
            IList<Range<DateTime>> retVal = new List<Range<DateTime>>();
            try
            {
                lock (_lock)
                {
                    var dataEndTime = DateTime.MinValue;
                    var dataStartTime = DateTime.MinValue;
                    Log.AtInfo($"CMS Folder Range map contains: {collectionRanges.Count} DB: {DatabasePath} ({NameId})");
                    // SortedList values come in ascending start order, which is what lets a single
                    // pass merge overlapping spans.
                    foreach (var range in collectionRanges.Values)
                    {
                        if (dataStartTime == DateTime.MinValue)
                        {
                            dataStartTime = range.Start;
                            dataEndTime = range.End;
                        }

                        // A span that starts on or before the current end joins the current
                        // interval and may extend its end.
                        if (dataEndTime >= range.Start)
                        {
                            dataEndTime = (dataEndTime < range.End) ? range.End : dataEndTime;
                            // The start keeps the earliest merged span's start, so a merged
                            // interval reports the start of its first piece.
                            dataStartTime = (dataStartTime < range.Start) ? dataStartTime : range.Start;
                        }
                        else if (dataEndTime < range.Start)
                        {
                            // A gap ends the current interval: it is emitted and the next one
                            // starts from this span.
                            retVal.Add(Range<DateTime>.Create(dataStartTime.ToUniversalTime(), dataEndTime.ToUniversalTime()));
                            dataStartTime = range.Start;
                            dataEndTime = range.End;
                        }
                    }
                    // The interval still open after the loop is emitted here; nothing is added
                    // when there were no spans.
                    if (dataStartTime != DateTime.MinValue)
                    {
                        var checkEnd = dataEndTime;
                        // An open end from a '#' range is replaced by the end of the newest
                        // compressed FastTrend file; if that cannot be read, the interval keeps
                        // DateTime.MaxValue as its end.
                        if (dataEndTime == DateTime.MaxValue)
                        {
                            checkEnd = GetLastData();
                        }

                        if (checkEnd != DateTime.MaxValue)
                        {
                            retVal.Add(Range<DateTime>.Create(dataStartTime.ToUniversalTime(),
                                checkEnd.ToUniversalTime()));
                        }
                        else
                        {
                            retVal.Add(Range<DateTime>.Create(dataStartTime.ToUniversalTime(), DateTime.MaxValue));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                e.Log("Failed to GetFileIntervals");
            }

            return retVal;
        }

        /// <summary>
        /// Picks from a map returned by GetFileList the files that cover startTime to endTime.
        /// Guid.Empty means all ids, concatenated in dictionary order; an id that is not in the map
        /// yields an empty list. Duplicates are removed and logged as an error.
        /// </summary>
        public IList<string> GetFileListInRange(IDictionary<Guid, SortedList<DateTime, IList<string>>> fileListPerIdMap, Guid id, DateTime startTime, DateTime endTime)
        {
            IList<string> files = new List<string>();
            if (id == Guid.Empty)
            {
                foreach (var idFileList in fileListPerIdMap)
                {
                    files.Append(GetFileListInner(startTime, endTime, idFileList.Value));
                }
            }
            else
            {
                if (fileListPerIdMap.TryGetValue(id, out var timeFileListMap) == false)
                {
                    timeFileListMap = new SortedList<DateTime, IList<string>>();
                }

                files = GetFileListInner(startTime, endTime, timeFileListMap);
            }

            var distinctFiles = files.Distinct().ToList();
            if (distinctFiles.Count != files.Count)
            {
                // files[0] is safe here, because differing counts mean the list has at least one
                // entry.
                Log.AtError($"Getting duplicate files: {id} StartTime: {startTime} EndTime: {endTime} Count: {files.Count} Distinct: {distinctFiles.Count} First: {files[0]}");
            }

            return distinctFiles;
        }

        /// <summary>
        /// Chooses files from one id's time buckets for the window. Buckets starting at or before
        /// endTime are visited newest first, and inside each bucket file names are visited in
        /// descending order. Overlapping files are collected, plus the latest file that ends before
        /// the window, which stops the search. If nothing overlaps, the first file found that
        /// starts after the window is used.
        /// </summary>
        private IList<string> GetFileListInner(DateTime startTime, DateTime endTime, SortedList<DateTime, IList<string>> sortedFileList)
        {
            IList<string> retVal = new List<string>();
            // The window bounds are turned into file time ids so they can be compared with the
            // time ids decoded from the file names.
            var startTimeFileId = fileNameTimeIdHelper.GetFileTime(startTime);
            var endTimeFileId = fileNameTimeIdHelper.GetFileTime(endTime);
            // Buckets are filtered by their start key against endTime only; buckets that end
            // before startTime are excluded later, file by file.
            IList<KeyValuePair<DateTime, IList<string>>> applicableFileList = sortedFileList.Where(fl => fl.Key <= endTime).OrderByDescending(fl => fl.Key).ToList();
            // When every bucket starts after endTime, the earliest bucket is still searched, so
            // that a window before all data can return the first file.
            if (!applicableFileList.Any() && sortedFileList.Any())
            {
                applicableFileList = sortedFileList.First().ToSingleElementList();
            }

            foreach (var fileList in applicableFileList)
            {
                var foundEnd = false;
                var mostRelevantFile = string.Empty;
                // Descending name order is taken as newest first, which assumes that the names
                // sort by time.
                foreach (var file in fileList.Value.OrderByDescending(f => f))
                {
                    IList<string> folderAndFileName = new List<string>();
                    var fileTimeIds = MediaBase.GetCrashFileEntryParts(file, folderAndFileName);
                    if (MediaBase.IsValidFile(folderAndFileName, fileTimeIds))
                    {
                        var fileStartIdAdjusted = fileTimeIds.Item1;
                        var fileEndIdAdjusted = fileTimeIds.Item2;
                        // True when the window ends before this file starts, comparing base time
                        // and then interval; for example, a window ending at base 100, interval
                        // 30000, is before a file starting at base 100, interval 60000.
                        var beforeStart = (endTimeFileId.BaseTime < fileStartIdAdjusted.BaseTime || (endTimeFileId.BaseTime == fileStartIdAdjusted.BaseTime && endTimeFileId.IntervalTime < fileStartIdAdjusted.IntervalTime));
                        // True when the window starts after this file ends, using the same
                        // base-then-interval ordering.
                        var afterEnd = (startTimeFileId.BaseTime > fileEndIdAdjusted.BaseTime || (startTimeFileId.BaseTime == fileEndIdAdjusted.BaseTime && startTimeFileId.IntervalTime > fileEndIdAdjusted.IntervalTime));
                        if (!beforeStart)
                        {
                            if (!afterEnd)
                            {
                                // Inserting at the front while walking newest to oldest leaves the
                                // result in ascending name order.
                                retVal.Insert(0, file);
                            }
                            else
                            {
                                if (foundEnd)
                                {
                                    // do nothing, we found the closest file afterwards
                                }
                                else
                                {
                                    // The newest file that ends before the window is kept, so data
                                    // leading into the window is included, and the search ends
                                    // there across all buckets.
                                    retVal.Insert(0, file);
                                    foundEnd = true;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // The first file seen that starts after the window, which is the
                            // greatest name in this bucket's order, is kept as the fallback.
                            if (mostRelevantFile.IsNullOrEmpty())
                            {
                                mostRelevantFile = file;
                            }
                        }
                    }
                }

                if (foundEnd)
                {
                    break;
                }

                // The fallback is added only when nothing has been collected yet; buckets visited
                // after that can still add overlapping files.
                if (!retVal.Any() && mostRelevantFile.IsNotNullOrEmpty())
                {
                    retVal.Add(mostRelevantFile);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Finds the end time of the newest data: the highest-named folder under the FastTrend
        /// folder, then the highest-named compressed file in it. Returns DateTime.MaxValue when
        /// either is missing or the file's range end is DateTime.MinValue.
        /// </summary>
        private DateTime GetLastData()
        {
            var retVal = DateTime.MaxValue;
            var searchFolder = Path.Combine(DatabasePath, MediaBase.FastTrendFolder);
            if (Directory.Exists(searchFolder))
            {
                var lastDataFolder = Directory.EnumerateDirectories(searchFolder, "*.*", SearchOption.TopDirectoryOnly).OrderByDescending(dirName => dirName).FirstOrDefault();
                if (!string.IsNullOrEmpty(lastDataFolder))
                {
                    var lastFile = Directory.EnumerateFiles(lastDataFolder, "*." + MediaBase.CrashFolderCompressedDataExtension, SearchOption.TopDirectoryOnly).OrderByDescending(fileName => fileName).FirstOrDefault();
                    if (!string.IsNullOrEmpty(lastFile))
                    {
                        var range = CMSDatabaseReaderWriter.GetDataRangeOfFile(lastFile);
                        if (range.End != DateTime.MinValue)
                        {
                            retVal = range.End;
                        }
                        else
                        {
                            Log.AtError($"CDB::Failed to get last data: {lastFile}");
                        }
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Empties the whole index and resets the path and rack name, so that AddFiles and
        /// RemoveFiles do nothing until the next Initialize. It takes no lock itself; Initialize
        /// calls it under _lock.
        /// </summary>
        public void Close()
        {
            Log.AtInfo($"Closing CategorizeDatabase for DB: {DatabasePath} ({NameId})_ clear collectionRanges");
            // The inner lists and maps are cleared one by one rather than just dropped, so maps
            // handed out earlier by GetFileList also become empty.
            foreach (var filesPerId in dataFileMap.Values)
            {
                foreach (var filesPerTime in filesPerId.Values)
                {
                    foreach (var fiList in filesPerTime.Values)
                    {
                        fiList.Clear();
                    }

                    filesPerTime.Clear();
                }

                filesPerId.Clear();
            }

            dataFileMap.Clear();
            allFiles.Clear();

            collectionRanges.Clear();
            DatabasePath = string.Empty;
            RackName = string.Empty;
        }
    }
}
