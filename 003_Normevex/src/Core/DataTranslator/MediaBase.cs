/*
 * Builds and parses the path names of entries in a media store and keeps a time index of those
 * entries, while derived classes supply the actual storage through the virtual hooks
 * (GetStreamInner, SaveStreamInner, DeleteEntryFromFile, OpenInner, CloseInner and others). Entry
 * names join a folder made of five-digit base and interval numbers, a folder code for the data
 * type, and a file name of base_interval_description pairs with an extension. Saved config and
 * data streams are wrapped in a MetFile header, and data saved for a name that already exists is
 * appended to that entry. When a file is opened for reading, LoadCrashFileContents turns the entry
 * keys into a per-type, per-Guid sorted index, and the closest-previous, closest-next, range and
 * files-of-type queries read that index. Public calls that change state take _lock; Close clears
 * both the key list and the index, and SetFileReference calls Close before it opens another file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.DataTranslator
{
    public abstract class MediaBase : IMediaReaderWriter
    {
        /// <summary>
        /// Volatile because Open and Close set it before they take _lock, so the new value is
        /// visible even while another call still holds the lock.
        /// </summary>
        protected volatile bool Closing;

        /// <summary>
        /// Extensions are written after FileExtensionSeparator; GetFileTypeExtension maps only
        /// Event and Reference to their own extensions and gives every other type
        /// CrashFolderCompressedDataExtension.
        /// </summary>
        public static string CrashFileExtension = "cms";
        public static string CrashFolderExtension = "cmssd";
        public static string CMSDBExtension = "cmsdb";

        public static string CrashFolderDataExtension = "cmds";
        public static string CrashFolderCompressedDataExtension = "cmdc";

        public static string GenericConfigFileExtension = "set";
        public static string CrashConfigFileExtension = "met";
        public static string FastTrendRangeFileExtension = "rng";

        /// <summary>
        /// Folder codes sit one level above the file name in each entry key; GetFileEntryParts and
        /// GetFileEntryKeys read that level back and compare it to these values case-insensitively.
        /// </summary>
        public static string FastTrendRangeFolder = "FTR";
        public static string FastTrendFolder = "FTC";
        public static string FastTrendPrefix = "FT";

        public static string FastTrendWaveformFolder = "FTW";

        public static string WaveformFolder = "WF";

        public static string FastTrendGroupFolder = "FTG";

        public static string EventFolder = "EV";
        public static string EventPrefix = "events";
        public static string EventFileExtension = "evnt";

        public static string ReferenceFolder = "REF";
        public static string ReferencePrefix = "reference";
        public static string ReferenceFileExtension = "refd";

        public static string CrashDataFileExtension = "mdat";

        /// <summary>
        /// Pads each base or interval number to at least five digits, so 55 becomes 00055; numbers
        /// above 99999 print in full and are longer than FileTimeFormatLength.
        /// </summary>
        public static string FileTimeFormat = "{0:00000}";
        public static int FileTimeFormatLength = 5;

        public static string ConfigFileIndicator = "configuration_";

        public static string ConfigFolderIndicator = "Configuration";

        public static string CMSConfigFolderIndicator = "CMS";
        public static string CMSConfigFileIndicator = "cms";
        public static string RackConfigFileIndicator = "rck";
        public static string ModuleInfoFileIndicator = "mi";
        public static string XCConfigFileIndicator = "xc";

        /// <summary>
        /// Splits a file name into its base, interval and description parts; GetFileNameParts and
        /// GetCrashFileNameParts split on its first character only.
        /// </summary>
        public static string FilePartsSeparator = "_";

        public static string EntryPartsSeparator = "~";

        /// <summary>
        /// Keys are split on both this and FolderPartsSeparatorReverse, so an entry name can use
        /// either slash.
        /// </summary>
        public static string FolderPartsSeparator = "\\";

        public static string FolderPartsSeparatorReverse = "/";

        public static string FileExtensionSeparator = ".";

        /// <summary>
        /// Saved by WriteExportMetadata as a bare name, with no time folder and no extension.
        /// </summary>
        public static string ExportMetadataFileName = "ExportMetadata";

        /// <summary>
        /// Set by SetFileReference and emptied by Close; here it is only used in log text.
        /// </summary>
        protected string CrashFileName;

        protected readonly string nameId;

        /// <summary>
        /// Index built by LoadCrashFileContents: data type, then Guid (a waveform or fast trend
        /// channel id, or Guid.Empty when the entry has no id), then entries sorted by the start
        /// time of their interval.
        /// </summary>
        private readonly IDictionary<CrashFileTypes,
            IDictionary<Guid, SortedList<DateTime, IFileTimeId>>> crashFileContents =
            new Dictionary<CrashFileTypes, IDictionary<Guid, SortedList<DateTime, IFileTimeId>>>();

        protected readonly IFileTimeHelper DataTimeIdHelper;

        /// <summary>
        /// Guards the public state-changing calls; C# lock is reentrant, so SaveCrashConfigFile and
        /// SaveDataStreamFile can call SaveStream while already holding it.
        /// </summary>
        protected readonly object _lock = new object();

        /// <summary>
        /// Entry names that GetStream, GetExistingFiles, GetFileEntryKeys and LoadCrashFileContents
        /// search; this class only reads it and clears it in Close.
        /// </summary>
        protected readonly IList<string> CrashFileEntryKeys = new List<string>();

        protected MediaBase(string nameId, IFileTimeHelper fileTimeHelper)
        {
            this.nameId = nameId;
            DataTimeIdHelper = fileTimeHelper;
        }

        public IFileTimeHelper FileTimeHelper
        {
            get { return DataTimeIdHelper; }
        }

        /// <summary>
        /// Removes every entry under the folder for the given type through DeleteEntryFromFile, and
        /// returns false only when an exception is caught.
        /// </summary>
        public bool ClearStreamFile(CrashFileTypes crashType)
        {
            lock (_lock)
            {
                var entry = string.Empty;
                try
                {
                    // Types other than Event and FastTrendGroup fall through to the Reference
                    // folder.
                    var folder = ReferenceFolder;
                    switch (crashType)
                    {
                        case CrashFileTypes.Reference:
                            folder = ReferenceFolder;
                            break;
                        case CrashFileTypes.Event:
                            folder = EventFolder;
                            break;
                        case CrashFileTypes.FastTrendGroup:
                            folder = FastTrendGroupFolder;
                            break;
                    }

                    // GetExistingFiles returns a copy built with ToList, so a DeleteEntryFromFile
                    // that removes keys does not change the list being walked.
                    foreach (var fileEntry in GetExistingFiles(folder))
                    {
                        DeleteEntryFromFile(fileEntry);
                    }

                    return true;
                }
                catch (Exception e)
                {
                    e.Log("Failed to clear data files: " + entry);
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the key list this class searches.
        /// </summary>
        public IList<string> GetEntries()
        {
            return CrashFileEntryKeys.ToList();
        }

        // Note: Caller is responsible for disposing of the stream.
        public MemoryStream GetStream(string itemName)
        {
            MemoryStream returnStream = null;
            try
            {
                // Names not in the key list return null without calling GetStreamInner; any
                // exception is logged and also gives null.
                if (CrashFileEntryKeys.Contains(itemName))
                {
                    returnStream = GetStreamInner(itemName);
                }
            }
            catch (Exception e)
            {
                e.Log("CMSSD::Failed to get stream: " + itemName);
            }

            return returnStream;
        }

        /// <summary>
        /// Default hook returns null, which makes GetStream, GetDataStream and GetConfigStream find
        /// nothing until a derived class overrides it.
        /// </summary>
        protected virtual MemoryStream GetStreamInner(string itemName)
        {
            return null;
        }

        /// <summary>
        /// Receives streams already rewound to position 0 by SaveStream.
        /// </summary>
        protected virtual void SaveStreamInner(Stream contentStream, string fileName)
        {
        }

        protected virtual void DeleteEntryFromFile(string entry)
        {
        }

        /// <summary>
        /// Null or zero-length streams are skipped without error, so an empty save writes no entry.
        /// </summary>
        public void SaveStream(Stream contentStream, string fileName)
        {
            lock (_lock)
            {
                try
                {
                    if (contentStream.IsNotNull() && contentStream.Length > 0)
                    {
                        // Rewinds because callers such as SaveDataStreamFile hand over streams
                        // left at their end after writing.
                        contentStream.Position = 0;
                        SaveStreamInner(contentStream, fileName);
                    }
                }
                catch (Exception e)
                {
                    e.Log("CMSSD::Failed to save stream: " + fileName);
                }
            }
        }

        /// <summary>
        /// Wraps the config content in a CrashConfig MetFile and saves it under the Configuration
        /// folder; GetConfigStreamInner later accepts only streams that MetFile.IsValid reports as
        /// CrashConfig.
        /// </summary>
        public void SaveCrashConfigFile(Stream configStream)
        {
            lock (_lock)
            {
                try
                {
                    if (configStream.IsNotNull() && configStream.Length > 0)
                    {
                        // The name uses the local time to the second, such as configuration_
                        // followed by the year-to-second stamp and .set, under the Configuration
                        // folder.
                        var path = ConfigFileIndicator +
                                   DateTime.Now.ToString("yyyy.MM.dd.HH.mm.ss") +
                                   FileExtensionSeparator +
                                   GenericConfigFileExtension;

                        var fileName = ConfigFolderIndicator + FolderPartsSeparatorReverse + path;

                        using (var fileStream = new MemoryStream())
                        {
                            var metFile = new MetFile(MetFileType.CrashConfig);
                            metFile.ToStream(fileStream, configStream);

                            // SaveStream takes _lock again; the nested lock succeeds because this
                            // thread already holds it.
                            SaveStream(fileStream, fileName);
                        }
                    }
                }
                catch (Exception e)
                {
                    e.Log("CMSSD::Failed to save config file");
                }
            }
        }

        /// <summary>
        /// Writes one data block for a type: it appends to the entry if that entry already has
        /// content, and otherwise starts a new entry with a Data MetFile header followed by the
        /// block.
        /// </summary>
        public void SaveDataStreamFile(IFileTimeId fileTimeId,
            CrashFileTypes crashType,
            string additionalDescription,
            Stream dataStream)
        {
            lock (_lock)
            {
                MemoryStream existingFileStream = null;
                string fileName = string.Empty;

                try
                {
                    if (!dataStream.IsNotNull() || dataStream.Length <= 0)
                    {
                        return;
                    }

                    // For Reference, Event and FastTrendGroup this name ignores fileTimeId and
                    // points to a new, next-numbered file, so the append branch is reached mainly
                    // for the other types.
                    fileName = CreateFilePath(fileTimeId, crashType, additionalDescription);

                    // Goes through GetStream, so only names already in CrashFileEntryKeys return
                    // existing content.
                    existingFileStream = GetStream(fileName);
                    dataStream.Position = 0;
                    if (existingFileStream.IsNotNull() && existingFileStream.Length > 0)
                    {
                        Log.AtDebug("CMSSD::Saving data to existing file: " + fileName +
                                    " Existing size: " + existingFileStream.Length +
                                    " New data size: " + dataStream.Length);
                        // Moves to the end so the new bytes follow the existing header and data;
                        // for example 100 existing bytes plus a 20-byte block gives a 120-byte
                        // entry.
                        existingFileStream.Position = existingFileStream.Length;
                        dataStream.CopyTo(existingFileStream);
                        // Cuts the length to where the copy ended.
                        existingFileStream.SetLength(existingFileStream.Position);

                        SaveStream(existingFileStream, fileName);
                    }
                    else
                    {
                        using (var fileStream = new MemoryStream())
                        {
                            // A new entry starts with a Data header built around an empty content
                            // stream, and the block is written right after it.
                            var metFile = new MetFile(MetFileType.Data);
                            metFile.ToStream(fileStream, new MemoryStream());
                            fileStream.Position = fileStream.Length;
                            dataStream.CopyTo(fileStream);

                            SaveStream(fileStream, fileName);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Both lengths are read only when their streams exist, so the log line can
                    // still be written when the failure came from a null stream.
                    long existingFileLength = existingFileStream.IsNotNull() ? existingFileStream.Length : 0;
                    long dataLength = dataStream.IsNotNull() ? dataStream.Length : 0;
                    e.Log("CMSSD::Failed to save data file: " + fileName +
                          " Data Length: " + dataLength +
                          " Existing File Length: " + existingFileLength);
                }
            }
        }


        /// <summary>
        /// Builds the entry name for a save: numbered files for Reference, Event and
        /// FastTrendGroup, and time-named files for the other types.
        /// </summary>
        private string CreateFilePath(IFileTimeId fileTimeId, CrashFileTypes crashType, string additionalDescription)
        {
            string returnName;

            var fileTypePathInfo = ConvertTypeToPathSpecifics(crashType, additionalDescription);
            if (crashType == CrashFileTypes.Reference ||
                crashType == CrashFileTypes.Event ||
                crashType == CrashFileTypes.FastTrendGroup)
            {
                var prefix = ReferencePrefix;
                var folder = ReferenceFolder;
                switch (crashType)
                {
                    case CrashFileTypes.Reference:
                        prefix = ReferencePrefix;
                        folder = ReferenceFolder;
                        break;
                    case CrashFileTypes.Event:
                        prefix = EventPrefix;
                        folder = EventFolder;
                        break;
                    case CrashFileTypes.FastTrendGroup:
                        prefix = FastTrendPrefix;
                        folder = FastTrendGroupFolder;
                        break;
                }

                // Lists the keys that already hold this folder code, so the new file gets the next
                // number.
                var existingFiles = GetExistingFiles(folder);

                var currentFileIndex = 0;
                foreach (var file in existingFiles)
                {
                    try
                    {
                        var filePart = Path.GetFileNameWithoutExtension(file);
                        // Reads the number between the first and second underscore; for
                        // 00000_00056_events this is the interval 00056, so the next file gets 57.
                        var firstIndex = filePart.IndexOf(FilePartsSeparator) + 1;
                        var secondIndex = filePart.IndexOf(FilePartsSeparator, firstIndex + 1);

                        // Names with no underscore give firstIndex 0 and are skipped; a part that
                        // is not a number throws inside Convert and is logged, and the loop moves
                        // to the next file.
                        if (firstIndex > 0 &&
                            secondIndex > firstIndex)
                        {
                            var fileNumber = Convert.ToInt32(filePart.Substring(firstIndex, secondIndex - firstIndex));
                            if (fileNumber > currentFileIndex)
                            {
                                currentFileIndex = fileNumber;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        e.Log("CMSSD::Failed to convert zip file entry to number: " + file);
                    }
                }

                // Uses base 0 and the next interval number, so GetFileName puts the file in time
                // folder 00000_00000; for 57 and Event the name is 00000_00000, EV,
                // 00000_00057_events.mdat joined by Path.Combine.
                returnName = GetFileName(new List<IFileTimeId> {new CrashFileTimeId(0, currentFileIndex + 1)},
                    folder,
                    prefix,
                    CrashDataFileExtension);
            }
            else
            {
                // Other types use the caller's time id with the folder and description from
                // ConvertTypeToPathSpecifics; types that table does not map get an empty folder
                // and description.
                returnName = GetFileName(new List<IFileTimeId> {fileTimeId},
                    fileTypePathInfo.Item1,
                    fileTypePathInfo.Item2,
                    CrashDataFileExtension);
            }

            return returnName;
        }

        /// <summary>
        /// Matches keys that hold the folder code between two separators of the same kind, so a
        /// code at the very start of a key or one joined by mixed slashes does not match.
        /// </summary>
        private IList<string> GetExistingFiles(string folderName)
        {
            return CrashFileEntryKeys.Where(name => name.Contains(FolderPartsSeparator + folderName + FolderPartsSeparator) ||
                name.Contains(FolderPartsSeparatorReverse + folderName + FolderPartsSeparatorReverse)).ToList();
        }

        /// <summary>
        /// Parses a file name of base_interval pairs ending in a description, and returns the first
        /// pair when isFirst is set and otherwise the last pair that parsed.
        /// </summary>
        public static IFileTimeId GetFileNameParts(string fileName, bool isFirst, out string description)
        {
            IFileTimeId returnId = null;
            description = string.Empty;

            try
            {
                // Needs at least three underscore parts; shorter names return null with an empty
                // description.
                var parts = Path.GetFileNameWithoutExtension(fileName).Split(FilePartsSeparator[0]);
                if (parts.Length >= 3)
                {
                    // Steps over pairs and stops before the last part; for
                    // 00001_00002_00003_00004_desc, ii takes 0 and 2, giving (3,4) unless isFirst
                    // stops after (1,2).
                    for (var ii = 0; ii < parts.Length - 2; ii += 2)
                    {
                        try
                        {
                            // A pair that fails to parse leaves returnId at the last good pair, or
                            // null if none parsed.
                            returnId = CrashFileTimeId.Create(Convert.ToInt32(parts[ii]), Convert.ToInt32(parts[ii + 1]));
                        }
                        catch (Exception)
                        {
                            // just keep going
                        }

                        if (isFirst)
                        {
                            break;
                        }
                    }

                    // The last part is always the description, even when no pair could be parsed.
                    description = parts[parts.Length - 1];
                }
            }
            catch (Exception e)
            {
                e.Log("CMSSD::GetFileEntryParts failed to parse " + fileName);
            }

            return returnId;
        }

        /// <summary>
        /// Only Event and Reference have their own extensions; every other type maps to the
        /// compressed data extension.
        /// </summary>
        public static string GetFileTypeExtension(CrashFileTypes fileType)
        {
            var fileExtension = CrashFolderCompressedDataExtension;
            switch (fileType)
            {
                case CrashFileTypes.Event:
                    fileExtension = EventFileExtension;
                    break;
                case CrashFileTypes.Reference:
                    fileExtension = ReferenceFileExtension;
                    break;
            }

            return fileExtension;
        }

        /// <summary>
        /// Types with no folder code listed here, including CrashFileTypes.Folder, give an empty
        /// string.
        /// </summary>
        public static string GetFileTypeFolder(CrashFileTypes fileType)
        {
            var fileExtension = string.Empty;
            switch (fileType)
            {
                case CrashFileTypes.Event:
                    fileExtension = EventFolder;
                    break;
                case CrashFileTypes.FastTrend:
                    fileExtension = FastTrendFolder;
                    break;
                case CrashFileTypes.FastTrendGroup:
                    fileExtension = FastTrendGroupFolder;
                    break;
                case CrashFileTypes.Reference:
                    fileExtension = ReferenceFolder;
                    break;
                case CrashFileTypes.Waveform:
                    fileExtension = WaveformFolder;
                    break;
                case CrashFileTypes.WaveformFastTrend:
                    fileExtension = FastTrendWaveformFolder;
                    break;
            }

            return fileExtension;
        }

        /// <summary>
        /// Returns an empty string when the list is empty or holds a null; otherwise the path is
        /// time folder, folder code, then the name built from every id and the description.
        /// </summary>
        public static string GetFileName(IList<IFileTimeId> fileTimeIdList, string folder,
            string description, string extension)
        {
            if (fileTimeIdList.Count <= 0 || fileTimeIdList.Any(ft => ft.IsNull()))
            {
                return string.Empty;
            }

            var fileTimeId = fileTimeIdList[0];
            // The time folder comes from the first id only, with the interval divided by 1000, so
            // (12, 86400) gives 00012_00086.
            var timeFolder = GetTimeFolderName(fileTimeId.BaseTime, fileTimeId.IntervalTime);
            var folderName = Path.Combine(timeFolder, folder);
            var fileName = string.Empty;

            foreach (var id in fileTimeIdList)
            {
                // Each id adds base_interval_ with the interval in full; for one id (12, 86400),
                // description d and extension mdat the name is 00012_86400_d.mdat.
                fileName += string.Format(FileTimeFormat, id.BaseTime) + FilePartsSeparator
                    + string.Format(FileTimeFormat, id.IntervalTime) + FilePartsSeparator;
            }

            fileName += description + FileExtensionSeparator + extension;

            return Path.Combine(folderName, fileName);
        }

        /// <summary>
        /// Like GetFileName, but the folder code comes first, the time folder is optional, and a
        /// maximum id is written as "#".
        /// </summary>
        public static string GetProtoFileName(IList<IFileTimeId> fileTimeIdList, string folder,
            string description,
            string extension,
            bool includeDataTimeIntervalFolder)
        {
            var protoFileName = string.Empty;
            if (fileTimeIdList.Count <= 0 || fileTimeIdList.Any(ft => ft.IsNull()))
            {
                return protoFileName;
            }

            var fileTimeId = fileTimeIdList[0];
            var timeFolder = string.Empty;
            if (includeDataTimeIntervalFolder)
            {
                timeFolder = GetTimeFolderName(fileTimeId.BaseTime, fileTimeId.IntervalTime);
            }

            var fileName = string.Empty;

            foreach (var id in fileTimeIdList)
            {
                // Casts each id to CrashFileTimeId, so every id in the list must be that type; an
                // id equal to CreateMax adds "#" with no separator after it.
                if (CrashFileTimeId.CreateMax() == (CrashFileTimeId)id)
                {
                    fileName += "#";
                    continue;
                }

                fileName += string.Format(FileTimeFormat, id.BaseTime) + FilePartsSeparator +
                    string.Format(FileTimeFormat, id.IntervalTime) + FilePartsSeparator;
            }

            fileName += description + FileExtensionSeparator + extension;

            // Path.Combine leaves out an empty timeFolder, so with the flag off the result is
            // folder code then file name.
            protoFileName = Path.Combine(folder, timeFolder, fileName);

            return protoFileName;
        }

        /// <summary>
        /// Base in full and interval in thousands, each padded to five digits, such as (0, 57)
        /// giving 00000_00000.
        /// </summary>
        private static string GetTimeFolderName(int baseTime, int intervalTime)
        {
            return string.Format(FileTimeFormat, baseTime) + FilePartsSeparator + string.Format(FileTimeFormat,
                intervalTime / 1000);
        }

        /// <summary>
        /// Rebuilds crashFileContents from CrashFileEntryKeys, using the parent folder code as the
        /// type and the file name for time and id; keys it cannot place are ignored.
        /// </summary>
        protected void LoadCrashFileContents()
        {
            foreach (var fileEntryKey in CrashFileEntryKeys)
            {
                // Note: /CF0000000092~FF92/EV/events_00055_86400.evnt
                int baseTime;
                int intervalTime;
                string crashType;
                string crashDetail;

                // Keys whose file name has no parsable pair keep int.MinValue for both times and
                // are skipped by the check below.
                GetFileEntryParts(fileEntryKey, out baseTime, out intervalTime, out crashType, out crashDetail);

                if (baseTime >= 0 && intervalTime >= 0)
                {
                    if (string.Compare(FastTrendFolder, crashType, true) == 0)
                    {
                        var channelName = string.Empty;
                        // A fast trend file whose description is only FT has no channel id and is
                        // filed under Guid.Empty; any other description must parse as a Guid.
                        if (string.Compare(FastTrendPrefix, crashDetail, true) != 0)
                        {
                            channelName = crashDetail;
                        }

                        AddCrashFileContent(CrashFileTypes.FastTrend, baseTime, intervalTime, channelName);
                    }
                    else
                        if (string.Compare(WaveformFolder, crashType, true) == 0)
                    {
                        AddCrashFileContent(CrashFileTypes.Waveform, baseTime, intervalTime, crashDetail);
                    }
                    else
                            if (string.Compare(FastTrendGroupFolder, crashType, true) == 0)
                    {
                        AddCrashFileContent(CrashFileTypes.FastTrendGroup, baseTime, intervalTime, string.Empty);
                    }
                    else
                                if (string.Compare(EventFolder, crashType, true) == 0)
                    {
                        AddCrashFileContent(CrashFileTypes.Event, baseTime, intervalTime, string.Empty);
                    }
                    else
                                    if (string.Compare(ReferenceFolder, crashType, true) == 0)
                    {
                        AddCrashFileContent(CrashFileTypes.Reference, baseTime, intervalTime, string.Empty);
                    }
                }
            }

            // Event and Reference files are written with base 0 and a growing number, so their
            // shared lists are reduced to the highest-numbered file.
            GetSingleFileForData(CrashFileTypes.Reference);
            GetSingleFileForData(CrashFileTypes.Event);
        }

        /// <summary>
        /// Replaces the Guid.Empty list for a type with a single entry holding base 0 and the
        /// largest interval found at base 0.
        /// </summary>
        private void GetSingleFileForData(CrashFileTypes fileType)
        {
            IDictionary<Guid, SortedList<DateTime, IFileTimeId>> guidList;
            if (!crashFileContents.TryGetValue(fileType, out guidList))
            {
                return;
            }


            var result = new SortedList<DateTime, IFileTimeId>();
            SortedList<DateTime, IFileTimeId> sharedFiles;

            if (guidList.TryGetValue(Guid.Empty, out sharedFiles))
            {
                var maxInterval = 0;
                foreach (var element in sharedFiles)
                {
                    // Only base-0 entries count: for (0,3), (0,7) and (5,2) the result is (0,7),
                    // and the (5,2) entry is dropped from the list.
                    if (element.Value.BaseTime == 0)
                    {
                        if (element.Value.IntervalTime > maxInterval)
                        {
                            maxInterval = element.Value.IntervalTime;
                        }
                    }
                }

                // If no base-0 entry has a positive interval, the shared list is left unchanged.
                if (maxInterval > 0)
                {
                    result.Add(DateTime.MinValue,
                        CrashFileTimeId.Create(0, maxInterval));
                    guidList[Guid.Empty] = result;
                }
            }
        }

        /// <summary>
        /// Adds one time id to the index under its type and Guid, creating the inner dictionary or
        /// sorted list when it is missing.
        /// </summary>
        private void AddCrashFileContent(CrashFileTypes crashType, int baseTime, int intervalTime, string crashDetail)
        {
            var times = CrashFileTimeId.Create(baseTime, intervalTime);

            try
            {
                IDictionary<Guid, SortedList<DateTime, IFileTimeId>> guidList;
                if (crashFileContents.TryGetValue(crashType, out guidList))
                {
                    var guid = Guid.Empty;
                    if (crashDetail.IsNotNullOrEmpty())
                    {
                        // A description that is not a Guid makes this constructor throw; the catch
                        // logs it and the entry is left out of the index.
                        guid = new Guid(crashDetail);
                    }

                    SortedList<DateTime, IFileTimeId> sortedFiles;
                    if (guidList.TryGetValue(guid, out sortedFiles))
                    {
                        // Keys on the interval start time from DataTimeIdHelper; a second entry
                        // with the same start time replaces the first instead of throwing.
                        sortedFiles[DataTimeIdHelper.GetMinTimeForInterval(times)] = times;
                    }
                    else
                    {
                        guidList[guid] = new SortedList<DateTime, IFileTimeId>
                        {
                            {DataTimeIdHelper.GetMinTimeForInterval(times), times}
                        };
                    }
                }
                else
                {
                    var guid = Guid.Empty;
                    if (crashDetail.IsNotNullOrEmpty())
                    {
                        guid = new Guid(crashDetail);
                    }

                    crashFileContents[crashType] = new Dictionary<Guid, SortedList<DateTime, IFileTimeId>>
                    {
                        {
                            guid, new SortedList<DateTime, IFileTimeId>
                            {
                                { DataTimeIdHelper.GetMinTimeForInterval(times), times }
                            }
                        }
                    };
                }
            }
            catch (Exception e)
            {
                e.Log("CMSSD::Failed to add to crash file content: " +
                      crashType +
                      "::" +
                      baseTime +
                      "::" +
                      intervalTime +
                      "::" +
                      crashDetail);
            }
        }

        /// <summary>
        /// Hook that SetFileReference calls for reading; the index queries stay empty unless an
        /// override fills CrashFileEntryKeys and calls LoadCrashFileContents.
        /// </summary>
        protected virtual void CreateInitialMediaMapFromFile()
        {
        }

        /// <summary>
        /// Hook that SetFileReference calls when the file is opened for writing.
        /// </summary>
        protected virtual void OpenMediaForWriting()
        {
        }

        /// <summary>
        /// Saves one ExportMetadata record (new id, assembly version, local creation time, minutes
        /// per interval) inside a Preferences MetFile.
        /// </summary>
        protected void WriteExportMetadata()
        {
            try
            {
                // Without a time helper the interval length is unknown, so nothing is written.
                if (DataTimeIdHelper.IsNotNull())
                {
                    IList<Record> exportMetaList = new List<Record>();

                    var metadata = new ExportMetadata
                    {
                        Id = Guid.NewGuid(),
                        CMSVersion = GetType().Assembly.GetName().Version.ToString(),
                        FileCreationTime = DateTime.Now,
                        FileIntervalTime = DataTimeIdHelper.MinutesPerInterval
                    };

                    exportMetaList.Add(metadata);

                    var metaFile = new MetFile(MetFileType.Preferences);
                    using (var fileStream = new MemoryStream())
                    {
                        metaFile.ToStream(fileStream, exportMetaList.ToStream());

                        // Goes through SaveStream, which rewinds the stream and takes _lock.
                        SaveStream(fileStream, ExportMetadataFileName);
                    }
                }
            }
            catch (Exception e)
            {
                e.Log("CMSSD::Failed to write export metadata");
            }
        }

        protected virtual bool SaveInner(string fileName)
        {
            return true;
        }

        /// <summary>
        /// Returns what SaveInner returns, or false if it throws; the default SaveInner reports
        /// true.
        /// </summary>
        public bool Save(string fileName)
        {
            lock (_lock)
            {
                try
                {
                    return SaveInner(fileName);
                }
                catch (Exception e)
                {
                    e.Log("CMSSD::Failed to save file: " + fileName);
                }

                return false;
            }
        }

        protected virtual void DeleteInner()
        {
        }

        /// <summary>
        /// Runs DeleteInner under the lock and only logs a failure, so callers get no sign that it
        /// failed.
        /// </summary>
        public void Delete()
        {
            lock (_lock)
            {
                try
                {
                    DeleteInner();
                }
                catch (Exception e)
                {
                    e.Log("CMSSD::Failed to delete: " + CrashFileName);
                }
            }
        }

        protected virtual void OpenInner()
        {
        }

        /// <summary>
        /// Clears Closing before it waits for the lock, then runs OpenInner and logs any exception.
        /// </summary>
        public void Open()
        {
            Closing = false;

            lock (_lock)
            {
                try
                {
                    OpenInner();
                }
                catch (Exception e)
                {
                    e.Log("CMSSD::Failed to open media");
                }
            }
        }

        protected virtual void CloseInner()
        {
        }

        /// <summary>
        /// Runs CloseInner, then empties the key list, every per-type dictionary and the file name;
        /// a CloseInner exception skips that clearing.
        /// </summary>
        public void Close()
        {
            // Set before waiting on the lock, so work already holding the lock can see that a
            // close is pending.
            Closing = true;

            lock (_lock)
            {
                try
                {
                    Log.AtInfo("Closing file: " + CrashFileName);
                    CloseInner();

                    CrashFileEntryKeys.Clear();

                    foreach (var dict in crashFileContents)
                    {
                        dict.Value.Clear();
                    }

                    crashFileContents.Clear();

                    CrashFileName = string.Empty;
                }
                catch (Exception e)
                {
                    e.Log("CMSSD::Failed to close crash file media helper.");
                }
            }
        }

        /// <summary>
        /// Maps a type to its folder code and description: fixed prefixes for Event, Reference,
        /// FastTrend and FastTrendGroup, the caller's description for Waveform, and two empty
        /// strings otherwise.
        /// </summary>
        private Tuple<string, string> ConvertTypeToPathSpecifics(CrashFileTypes crashType, string additionalDescription)
        {
            Tuple<string, string> returnValue;

            switch (crashType)
            {
                case CrashFileTypes.Event:
                    returnValue = Tuple.Create(EventFolder, EventPrefix);
                    break;
                case CrashFileTypes.Reference:
                    returnValue = Tuple.Create(ReferenceFolder, ReferencePrefix);
                    break;
                case CrashFileTypes.FastTrend:
                    returnValue = Tuple.Create(FastTrendFolder, FastTrendPrefix);
                    break;
                case CrashFileTypes.Waveform:
                    returnValue = Tuple.Create(WaveformFolder, additionalDescription);
                    break;
                case CrashFileTypes.FastTrendGroup:
                    returnValue = Tuple.Create(FastTrendGroupFolder, FastTrendPrefix);
                    break;
                default:
                    returnValue = Tuple.Create("", "");
                    break;
            }

            return returnValue;
        }

        /// <summary>
        /// Returns a new id for the latest indexed file strictly before the timestamp's file time,
        /// or null when there is none or a lookup fails.
        /// </summary>
        public IFileTimeId GetClosestPreviousFile(CrashFileTypes crashType,
            string additionalDescription,
            DateTime timestamp)
        {
            IFileTimeId returnValue = null;
            try
            {
                // The timestamp is converted to UTC before the helper maps it to a base and
                // interval.
                var currentTimeId = DataTimeIdHelper.GetFileTime(timestamp.ToUniversalTime());
                // Orders by base, then interval: with the current id (10,5), the files (9,8),
                // (10,3) and (10,4) come before it and (10,6) does not.
                var previousFiles = GetFilesOfType(crashType, additionalDescription)
                    .Where(node =>
                        (node.BaseTime == currentTimeId.BaseTime
                            ? node.IntervalTime < currentTimeId.IntervalTime
                            : node.BaseTime < currentTimeId.BaseTime));
                if (previousFiles.Any())
                {
                    // Takes the largest base first, then the largest interval within it, so the
                    // example above gives (10,4).
                    var maxBase = previousFiles.Max(prev => prev.BaseTime);
                    var finalPrevFiles = previousFiles.Where(pf => pf.BaseTime == maxBase);

                    var maxInterval =
                        finalPrevFiles.Max(pn => pn.IntervalTime);
                    var finalPrevFile = finalPrevFiles.FirstOrDefault(pn => pn.IntervalTime == maxInterval);

                    if (finalPrevFile.IsNotNull())
                    {
                        returnValue = CrashFileTimeId.Create(finalPrevFile.BaseTime,
                            finalPrevFile.IntervalTime);
                    }
                }
            }
            catch (Exception e)
            {
                e.Log("CMSSD::Failed to get closest previous file");
            }

            return returnValue;
        }

        /// <summary>
        /// Mirror of GetClosestPreviousFile: the smallest base, then the smallest interval,
        /// strictly after the timestamp's file time; with (10,5) and files (10,6) and (11,1) it
        /// returns (10,6).
        /// </summary>
        public IFileTimeId GetClosestNextFile(CrashFileTypes crashType,
            string additionalDescription,
            DateTime timestamp)
        {
            IFileTimeId returnValue = null;
            try
            {
                var currentTimeId = DataTimeIdHelper.GetFileTime(timestamp.ToUniversalTime());
                var nextFiles = GetFilesOfType(crashType, additionalDescription)
                    .Where(node =>
                        (node.BaseTime == currentTimeId.BaseTime
                            ? node.IntervalTime > currentTimeId.IntervalTime
                            : node.BaseTime > currentTimeId.BaseTime));
                if (nextFiles.Any())
                {
                    var minBase = nextFiles.Min(prev => prev.BaseTime);
                    var finalNextFiles = nextFiles.Where(nf => nf.BaseTime == minBase);

                    var minInterval =
                        finalNextFiles.Min(nn => nn.IntervalTime);
                    var finalNextFile = finalNextFiles.FirstOrDefault(nn => nn.IntervalTime == minInterval);

                    if (finalNextFile.IsNotNull())
                    {
                        returnValue = CrashFileTimeId.Create(finalNextFile.BaseTime,
                            finalNextFile.IntervalTime);
                    }
                }
            }
            catch (Exception e)
            {
                e.Log("CMSSD::Failed to get closest next file.");
            }

            return returnValue;
        }

        /// <summary>
        /// Returns the indexed files between the start and end file times inclusive, plus at most
        /// one file just before and one just after, so callers get a file on each side of the
        /// range.
        /// </summary>
        public IList<IFileTimeId> GetFilesIncludingPreviousAndNext(CrashFileTypes crashType,
            string additionalDescription, DateTime startTime,
            DateTime endTime)
        {
            IList<IFileTimeId> returnList = new List<IFileTimeId>();
            try
            {
                // Widens the range by asking the helper for the previous file time of the start
                // and the next file time of the end.
                var startTimeId = DataTimeIdHelper.GetPreviousFileTime(startTime.ToUniversalTime());
                var endTimeId = DataTimeIdHelper.GetNextFileTime(endTime.ToUniversalTime());

                var fileTimes = GetFilesOfType(crashType, additionalDescription);

                // The four cases cover the start base, the bases in between, and the end base; if
                // the start base is greater than the end base, nothing matches.
                returnList = fileTimes
                    .Where(ft =>
                        (ft.BaseTime == startTimeId.BaseTime &&
                        startTimeId.BaseTime < endTimeId.BaseTime &&
                        ft.IntervalTime >= startTimeId.IntervalTime) ||
                        (ft.BaseTime == startTimeId.BaseTime &&
                        startTimeId.BaseTime == endTimeId.BaseTime &&
                        ft.IntervalTime >= startTimeId.IntervalTime &&
                        ft.IntervalTime <= endTimeId.IntervalTime) ||
                        (ft.BaseTime > startTimeId.BaseTime &&
                        ft.BaseTime < endTimeId.BaseTime) ||
                        (ft.BaseTime == endTimeId.BaseTime &&
                        startTimeId.BaseTime < endTimeId.BaseTime &&
                        ft.IntervalTime <= endTimeId.IntervalTime)).ToList();

                // LastOrDefault and FirstOrDefault rely on the list order, which follows the
                // DateTime keys of the sorted index.
                var dataBefore = fileTimes.LastOrDefault(ft =>
                    (ft.BaseTime == startTimeId.BaseTime && ft.IntervalTime < startTimeId.IntervalTime) ||
                    (ft.BaseTime < startTimeId.BaseTime));

                var dataAfter =
                    fileTimes.FirstOrDefault(ft =>
                        (ft.BaseTime == endTimeId.BaseTime && ft.IntervalTime > endTimeId.IntervalTime) ||
                        (ft.BaseTime > endTimeId.BaseTime));

                // With the start at (10,2), the end at (10,5) and files (10,1), (10,2), (10,4),
                // (10,6) and (10,7), the result is (10,1), (10,2), (10,4), (10,6).
                if (dataBefore.IsNotNull())
                {
                    returnList.Insert(0, dataBefore);
                }

                if (dataAfter.IsNotNull())
                {
                    returnList.Add(dataAfter);
                }
            }
            catch (Exception e)
            {
                e.Log("CMSSD::Failed to get inclusive files.");
            }

            return returnList;
        }
				
        /// <summary>
        /// Wraps the index lookup so that a bad description or a missing type gives a list plus a
        /// log line instead of an exception.
        /// </summary>
        public IList<IFileTimeId> GetFilesOfType(CrashFileTypes crashType, string description)
        {
            IList<IFileTimeId> returnList = new List<IFileTimeId>();

            try
            {
                returnList.Append(GetFilesOfTypeInner(crashType, description));

            }
            catch (Exception e)
            {
                e.Log("CMSSD::Failed to get files of type: " + crashType.ToString());
            }

            return returnList;
        }

        /// <summary>
        /// Reads the files for one type and Guid in the order of their start times; an unknown type
        /// or Guid gives an empty list.
        /// </summary>
        private IList<IFileTimeId> GetFilesOfTypeInner(CrashFileTypes crashType, string description)
        {
            IList<IFileTimeId> result = new List<IFileTimeId>();

            IDictionary<Guid, SortedList<DateTime, IFileTimeId>> listAllGuids;

            if (!crashFileContents.TryGetValue(crashType, out listAllGuids))
                return result;

            Guid guid = Guid.Empty;
            // A non-empty description must be a Guid string, or this throws FormatException and
            // GetFilesOfType logs it; an empty description looks up the shared Guid.Empty list.
            if (description.IsNotNullOrEmpty())
                guid = new Guid(description);

            SortedList<DateTime, IFileTimeId> listAllFiles;

            var gotFiles = listAllGuids.TryGetValue(guid, out listAllFiles);

            if (gotFiles == false) return result;

            listAllFiles.Each(r => result.Append(r.Value));

            return result;
        }

        /// <summary>
        /// True when GetDataStream finds at least one matching entry key; it counts list items
        /// rather than bytes, so an entry whose read returned null still counts.
        /// </summary>
        public bool DoesIntervalExist(IFileTimeId fileTimeId, CrashFileTypes crashType,
            string additionalDescription = "")
        {
            var returnValue = false;

            try
            {
                var memoryStream = GetDataStream(fileTimeId, crashType, additionalDescription);
                returnValue = memoryStream.IsNotNull() && memoryStream.Count > 0;
            }
            catch (Exception e)
            {
                e.Log("CMSSD::Failed to get interval existence");
            }

            return returnValue;
        }


        //Caller needs to dispose of the memory stream
        public MemoryStream GetConfigStream()
        {
            MemoryStream returnMemoryStream = null;
            try
            {
                returnMemoryStream = GetConfigStreamInner();
            }
            catch (Exception e)
            {
                e.Log("CMSSD::Failed to get config stream.");
            }

            return returnMemoryStream;
        }

        protected virtual IList<string> GetConfigFileList()
        {
            return new List<string>();
        }

        /// <summary>
        /// Walks the config names from GetConfigFileList in order and returns the first stream that
        /// is a valid CrashConfig MetFile, rewound to 0; with none it returns null.
        /// </summary>
        private MemoryStream GetConfigStreamInner()
        {
            MemoryStream returnMemoryStream = null;
            var configFileList = GetConfigFileList();

            for (int ii = 0; ii < configFileList.Count; ii++)
            {
                Log.AtDebug("CMSSD::Getting Config Entry: " + configFileList[ii] + " from " + CrashFileName);
                try
                {
                    // Reads through GetStreamInner directly, so config names do not have to be in
                    // CrashFileEntryKeys.
                    var stream = GetStreamInner(configFileList[ii]);

                    if (stream.IsNotNull() && stream.Length > 0)
                    {
                        var metFile = new MetFile(MetFileType.CrashConfig);
                        // A stream that fails IsValid is passed over and the next name is tried.
                        var isMet = metFile.IsValid(stream);

                        if (isMet)
                        {
                            returnMemoryStream = stream;
                            returnMemoryStream.Position = 0;
                            break;
                        }
                    }
                }
                catch (Exception e)
                {
                    e.Log("CMSSD::Failed to get config stream for " + configFileList[ii]);
                }
            }

            return returnMemoryStream;
        }

        /// <summary>
        /// Reads every entry whose folder code, base, interval and description match the id and
        /// type; each key adds one stream, which can be null if the hook returns null.
        /// </summary>
        private IList<MemoryStream> GetDataStreamInner(IFileTimeId fileTimeId,
            CrashFileTypes crashType, string description)
        {
            IList<MemoryStream> returnStreamList = new List<MemoryStream>();
            var fileTypePathInfo = ConvertTypeToPathSpecifics(crashType, description);

            var fileEntryKeys = GetFileEntryKeys(fileTimeId.BaseTime,
                fileTimeId.IntervalTime,
                fileTypePathInfo.Item1,
                fileTypePathInfo.Item2);

            if (fileEntryKeys.Count > 0)
            {
                foreach (var key in fileEntryKeys)
                {
                    var memFileStream = GetStreamInner(key);
                    returnStreamList.Add(memFileStream);
                }
            }

            return returnStreamList;
        }

        /// <summary>
        /// Splits a key on both slash kinds and takes the parent folder as the type and the file
        /// name's first pair and description as time and detail.
        /// </summary>
        private void GetFileEntryParts(string fileEntryKey, out int baseTime, out int intervalTime, out string crashType,
            out string crashDetail)
        {
            // These values are kept when parsing fails, and LoadCrashFileContents treats negative
            // times as not parsed.
            baseTime = int.MinValue;
            intervalTime = int.MinValue;
            crashType = string.Empty;
            crashDetail = string.Empty;

            // expecting CF/../EV/event_0001_1.evnt
            var parts = fileEntryKey.Split(FolderPartsSeparatorReverse[0], FolderPartsSeparator[0]);
            if (parts.Length >= 2)
            {
                crashType = parts[parts.Length - 2];

                // With isFirst set, only the first pair is tried, so a name whose first two parts
                // are not numbers gives a null id.
                var id = GetFileNameParts(parts[parts.Length - 1], true, out crashDetail);
                if (id.IsNotNull())
                {
                    baseTime = id.BaseTime;
                    intervalTime = id.IntervalTime;
                }
            }
        }

        /// <summary>
        /// Valid when at least one description part was found and the range passes IsValidRange.
        /// </summary>
        public static bool IsValidFile(IList<string> fileDetails, Tuple<IFileTimeId, IFileTimeId> range)
        {
            return fileDetails.Count > 0 && IsValidRange(range);
        }

        /// <summary>
        /// Needs both ends, a start that is not negative, and an end not before the start by base
        /// then interval: (3,5) to (3,4) fails and (3,5) to (4,0) passes.
        /// </summary>
        private static bool IsValidRange(Tuple<IFileTimeId, IFileTimeId> range)
        {
            return range.IsNotNull() &&
                   range.Item1.IsNotNull() &&
                   range.Item2.IsNotNull() &&
                   range.Item1.BaseTime >= 0 &&
                   range.Item1.IntervalTime >= 0 &&
                   (((range.Item2.BaseTime == range.Item1.BaseTime) &&
                     (range.Item2.IntervalTime >= range.Item1.IntervalTime)) ||
                    ((range.Item2.BaseTime > range.Item1.BaseTime) &&
                     (range.Item2.IntervalTime >= 0)));
        }

        /// <summary>
        /// Returns start and end ids from a file name, using the start again as the end when only
        /// one pair exists; the tuple holds two nulls when no pair parsed, and the remaining parts
        /// go to details.
        /// </summary>
        public static Tuple<IFileTimeId, IFileTimeId> GetCrashFileEntryParts(string filePath, IList<string> details)
        {
            Tuple<IFileTimeId, IFileTimeId> tupleFileParts = null;
            var fileTimes = GetCrashFileNameParts(Path.GetFileNameWithoutExtension(filePath), details);
            if (fileTimes.IsNotNull())
            {
                var startId = fileTimes.Count > 0 ? fileTimes[0] : null;
                var endId = fileTimes.Count > 1 ? fileTimes[1] : startId;

                tupleFileParts = Tuple.Create(startId, endId);
            }

            return tupleFileParts;
        }

        /// <summary>
        /// Maps a folder code or file prefix to its type case-insensitively, with FT as FastTrend,
        /// and returns Folder for anything not listed.
        /// </summary>
        public static CrashFileTypes GetFolderType(string crashType)
        {
            var returnType = CrashFileTypes.Folder;
            if (string.Compare(FastTrendFolder, crashType, true) == 0 ||
                string.Compare(FastTrendPrefix, crashType, true) == 0)
            {
                returnType = CrashFileTypes.FastTrend;
            }
            else if (string.Compare(FastTrendWaveformFolder, crashType, true) == 0)
            {
                returnType = CrashFileTypes.WaveformFastTrend;
            }
            else if (string.Compare(WaveformFolder, crashType, true) == 0)
            {
                returnType = CrashFileTypes.Waveform;
            }
            else if (string.Compare(FastTrendGroupFolder, crashType, true) == 0)
            {
                returnType = CrashFileTypes.FastTrendGroup;
            }
            else
                if (string.Compare(EventFolder, crashType, true) == 0 ||
                    string.Compare(EventPrefix, crashType, true) == 0)
            {
                returnType = CrashFileTypes.Event;
            }
            else
                    if (string.Compare(ReferenceFolder, crashType, true) == 0 ||
                        string.Compare(ReferencePrefix, crashType, true) == 0)
            {
                returnType = CrashFileTypes.Reference;
            }

            return returnType;
        }

        /// <summary>
        /// Reads leading numeric pairs and then adds all remaining parts to details; for
        /// 00001_00002_00003_00004_range it returns (1,2) and (3,4) with details ["range"].
        /// </summary>
        private static IList<IFileTimeId> GetCrashFileNameParts(string fileName, IList<string> details)
        {
            IList<IFileTimeId> returnList = new List<IFileTimeId>();

            try
            {
                var parts = Path.GetFileNameWithoutExtension(fileName).Split(FilePartsSeparator[0]);
                if (parts.Length >= 3)
                {
                    var ii = 0;
                    // Only the first part of each pair is checked for digits; a non-numeric or
                    // too-large second part throws, which is logged, and no details are added.
                    while (ii <= parts.Length - 2 &&
                                 ContainsOnlyNumbers(parts[ii]))
                    {
                        var baseTime = Convert.ToInt32(parts[ii]);
                        var intervalTime = Convert.ToInt32(parts[ii + 1]);
                        returnList.Add(CrashFileTimeId.Create(baseTime, intervalTime));

                        ii = ii + 2;
                    }

                    // Everything after the last pair goes to the caller's details list, which is
                    // appended to and not cleared.
                    while (ii < parts.Length)
                    {
                        details.Add(parts[ii]);
                        ii++;
                    }
                }
            }
            catch (Exception e)
            {
                e.Log("CMSSD::GetFileEntryParts failed to parse " + fileName);
            }

            return returnList;
        }

        /// <summary>
        /// True only for a non-empty string of ASCII digits 0 to 9; a sign, space or other digit
        /// character gives false.
        /// </summary>
        private static bool ContainsOnlyNumbers(string entry)
        {
            var containsOnlyNums = false;

            if (entry.Length > 0)
            {
                containsOnlyNums = true;
                for (var ii = 0; ii < entry.Length; ii++)
                {
                    if ('0' > entry[ii] || entry[ii] > '9')
                    {
                        containsOnlyNums = false;
                        break;
                    }
                }
            }

            return containsOnlyNums;
        }

        /// <summary>
        /// Filters keys by folder code (case-insensitive), then by base, interval and description
        /// (exact, case-sensitive) read from the file name.
        /// </summary>
        private IList<string> GetFileEntryKeys(int baseTime, int intervalTime, string crashType, string crashDetail)
        {
            return CrashFileEntryKeys.Where(key =>
            {
                var parts = key.Split(FolderPartsSeparatorReverse[0], FolderPartsSeparator[0]);
                if (parts.Length < 2 || string.Compare(parts[parts.Length - 2], crashType, true) != 0)
                {
                    return false;
                }

                // expecting CF/../EV/event_0001_1.evnt
                var fileNameParts =
                    Path.GetFileNameWithoutExtension(parts[
                        parts.Length - 1]).Split(FilePartsSeparator[0]);
                // If the name has fewer than three parts or a conversion fails, the values read so
                // far stay and the rest keep these defaults.
                var fileBaseTime = 0;
                var fileIntervalTime = 0;
                var description = string.Empty;
                try
                {
                    if (fileNameParts.IsNotNull() && fileNameParts.Length >= 3)
                    {
                        fileBaseTime = Convert.ToInt32(fileNameParts[0]);
                        fileIntervalTime = Convert.ToInt32(fileNameParts[1]);
                        description = fileNameParts[fileNameParts.Length - 1];
                    }
                }
                catch (Exception e)
                {
                    e.Log("Failed to convert file name parts");
                }

                // For an Event at (0,57) the key ending in EV and 00000_00057_events.mdat matches,
                // because its parts give 0, 57 and events.
                return baseTime == fileBaseTime && intervalTime == fileIntervalTime && crashDetail == description;
            }).ToList();
        }
						
        // Note: Caller is responsible for disposing of the list of memory streams.
        public IList<MemoryStream> GetDataStream(IFileTimeId fileTimeId,
            CrashFileTypes crashType, string description = "")
        {
            IList<MemoryStream> returnStreamList = new List<MemoryStream>();

            try
            {
                returnStreamList.Append(GetDataStreamInner(fileTimeId, crashType, description));

            }
            catch (Exception e)
            {
                e.Log("CMSSD::Failed to get data stream.");
            }

            return returnStreamList;
        }

        /// <summary>
        /// Closes the current file and clears its index, then opens the new one for reading or
        /// writing; a null or empty name leaves the media closed.
        /// </summary>
        public void SetFileReference(string file, bool isReading)
        {
            Close();

            if (file.IsNotNullOrEmpty())
            {
                Log.AtInfo("Opening file: " + file);

                // Close set the flag to true, so it is cleared again before the open hooks run.
                Closing = false;

                CrashFileName = file;
                if (isReading)
                {
                    CreateInitialMediaMapFromFile();
                }
                else
                {
                    OpenMediaForWriting();
                }
            }
        }

        /// <summary>
        /// Keeps files at or before the target when isBeforeTimestamp is set and at or after it
        /// otherwise, so a file equal to the target is kept in both modes.
        /// </summary>
        public static IList<FileInfo> GetFiles(IList<string> fileList, IFileTimeId targetFileTimeId,
            bool isBeforeTimestamp)
        {
            IList<FileInfo> files = new List<FileInfo>();

            foreach (var file in fileList)
            {
                string description;
                var fileTimeId = GetFileNameParts(file, false, out description);

                // Names with no parsable pair or with base 0 are skipped; the comparison uses the
                // last pair in each name.
                if (fileTimeId.IsNull() || fileTimeId.BaseTime == 0)
                {
                    continue;
                }

                if (isBeforeTimestamp &&
                    (targetFileTimeId.BaseTime > fileTimeId.BaseTime ||
                     (targetFileTimeId.BaseTime == fileTimeId.BaseTime &&
                      targetFileTimeId.IntervalTime >= fileTimeId.IntervalTime)))
                {
                    files.Add(new FileInfo(file));
                    continue;
                }

                if (!isBeforeTimestamp &&
                    (targetFileTimeId.BaseTime < fileTimeId.BaseTime ||
                     (targetFileTimeId.BaseTime == fileTimeId.BaseTime &&
                      targetFileTimeId.IntervalTime <= fileTimeId.IntervalTime)))
                {
                    files.Add(new FileInfo(file));
                }
            }

            return files;
        }

        /// <summary>
        /// Returns the file with the smallest base and interval when isOldest is set, or the
        /// largest otherwise, or null when no name has a pair with a non-zero base.
        /// </summary>
        public static FileInfo GetFile(IList<string> fileList, bool isOldest)
        {
            // Starts from the extreme values, so the first valid file always replaces them.
            IFileTimeId result = isOldest ? CrashFileTimeId.Create(Int32.MaxValue, Int32.MaxValue) :
                CrashFileTimeId.Create(Int32.MinValue, Int32.MinValue);
            FileInfo returnFile = null;
            var returnDescription = string.Empty;

            foreach (var file in fileList)
            {
                string description;
                var fileTimeId = GetFileNameParts(file, false, out description);

                if (fileTimeId.IsNull() || fileTimeId.BaseTime == 0)
                {
                    continue;
                }

                // On equal times the description decides, with the lower string winning for oldest
                // and the higher for newest.
                if (isOldest &&
                    (fileTimeId.BaseTime < result.BaseTime ||
                    (fileTimeId.BaseTime == result.BaseTime &&
                        fileTimeId.IntervalTime < result.IntervalTime) ||
                    (fileTimeId.BaseTime == result.BaseTime &&
                        fileTimeId.IntervalTime == result.IntervalTime &&
                        0 > string.Compare(description, returnDescription))))
                {
                    result = fileTimeId;
                    returnDescription = description;
                    returnFile = new FileInfo(file);
                }

                if (!isOldest &&
                    (fileTimeId.BaseTime > result.BaseTime ||
                    (fileTimeId.BaseTime == result.BaseTime &&
                        fileTimeId.IntervalTime > result.IntervalTime) ||
                    (fileTimeId.BaseTime == result.BaseTime &&
                        fileTimeId.IntervalTime == result.IntervalTime &&
                        0 < string.Compare(description, returnDescription))))
                {
                    result = fileTimeId;
                    returnDescription = description;
                    returnFile = new FileInfo(file);
                }
            }

            return returnFile;
        }
    }
}
