/*
 * Merges the file maps of several databases, keyed by Guid, so callers can count, list and fetch
 * files as if they came from one tree whose first path segment is a rack name. An item is either a
 * CMSDatabase, whose FileMap is stored, or a CategorizeDatabase stored directly, and the first
 * registration for an id is kept. Time-range queries ask each map for files of a type within the
 * range. Directory queries match the first path segment case-insensitively against each map's
 * RackName, or take every map when the path is empty. Relative names are built from the RackName
 * leaf plus the path below DatabasePath, and GetFile reverses that mapping to find the file on
 * disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Normevex.Core.DataTranslator;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Service.Adapter.File;
using Setpoint.Core.Service;

namespace Normevex.Core.Service
{
    public class RemoteAggregateDatabaseFileCategorization :
        IBulkFileDataRetrieval, IRemoteAggregator
    {
        private readonly IDictionary<Guid, CategorizeDatabase> fileMaps = new Dictionary<Guid, CategorizeDatabase>();

        public void AddOrUpdateItem(Guid itemId, object item)
        {
            // Only unknown ids are stored; later items for a known id are ignored.
            if (!fileMaps.TryGetValue(itemId, out var _))
            {
                // CMSDatabase is tested first and returns, so only its FileMap is kept.
                var cmsDatabase = item as CMSDatabase;
                if (cmsDatabase != null)
                {
                    Log.AtWarning($"Remote: Updating {itemId} with CMSDatabase file Map: {cmsDatabase.DatabaseName}");
                    fileMaps[itemId] = cmsDatabase.FileMap;
                    return;
                }

                var categorizeDatabase = item as CategorizeDatabase;
                if (categorizeDatabase != null)
                {
                    Log.AtWarning($"Backfill: Updating {itemId} with CategorizeDatabase file Map");
                    fileMaps[itemId] = categorizeDatabase;
                }
            }
        }

        /// <summary>
        /// Sums the per-map in-range counts, so a file is counted once for each map that reports
        /// it.
        /// </summary>
        public int GetBulkFileCount(CrashFileTypes fileType, Guid id, DateTime startTimeUtc, DateTime endTimeUtc)
        {
            var count = 0;
            foreach (var categorization in fileMaps.Values)
            {
                var fileList = categorization.GetFileList(fileType);
                var fileListInRange = categorization.GetFileListInRange(fileList, id, startTimeUtc, endTimeUtc);
                count += fileListInRange.Count;
            }
            return count;
        }

        public IEnumerable<CMSFileContent> GetFiles(CrashFileTypes fileType, Guid id, DateTime startTimeUtc, DateTime endTimeUtc)
        {
            // Keyed by absolute path, so a file on disk reported by two maps is yielded once, and
            // output is ordered by absolute path.
            var relativeFileList = new SortedDictionary<string, string>();
            foreach (var categorization in fileMaps.Values)
            {
                var fileList = categorization.GetFileList(fileType);
                var fileListInRange = categorization.GetFileListInRange(fileList, id, startTimeUtc, endTimeUtc);
                foreach (var fileInRange in fileListInRange.Select(CategorizeDatabase.PathOnDisk))
                {
                    // Example: RackName "C:\Data\RackA", DatabasePath "D:\db" and file
                    // "D:\db\logs\x.dat" give "RackA\logs\x.dat".
                    relativeFileList[fileInRange] = Path.Combine(Path.GetFileName(categorization.RackName),
                        fileInRange.Remove(0, categorization.DatabasePath.Length).TrimStart('\\', '/'));
                }
            }

            foreach (var fileRelativeEntry in relativeFileList)
            {
                var fileRelative = fileRelativeEntry.Value;
                Log.AtInfo($"Getting remote file: {fileRelative}");
                yield return new CMSFileContent { RelativeFileName = fileRelative, AbsoluteFileName = fileRelativeEntry.Key };
            }
        }

        public int GetBulkFileListCount(string relativeSubDirectory)
        {
            var count = 0;
            foreach (var categorization in fileMaps.Values)
            {
                var rackName = categorization.RackName;
                // Example: "RackA\logs" yields "RackA". For an empty path, Split returns one empty
                // string, so Substring(0) below leaves it empty.
                var firstRackSubDirectory = relativeSubDirectory.Split('\\', '/').First();
                // An empty path selects every map; otherwise only maps whose RackName equals the
                // first segment, ignoring case.
                if (relativeSubDirectory.IsNullOrEmpty() || string.Compare(rackName, firstRackSubDirectory, true) == 0)
                {
                    var relativeSubDirectoryNoRack = relativeSubDirectory.Substring(firstRackSubDirectory.Length).TrimStart('\\', '/');
                    var rackFiles = categorization.GetFilesInDirectory(relativeSubDirectoryNoRack);
                    count += rackFiles.Count;
                }
            }
            return count;
        }

        public IEnumerable<string> GetFileList(string relativeSubDirectory)
        {
            var relativeFileList = new SortedDictionary<string, string>();
            foreach (var categorization in fileMaps.Values)
            {
                var rackName = categorization.RackName;
                var firstRackSubDirectory = relativeSubDirectory.Split('\\', '/').First();
                if (relativeSubDirectory.IsNullOrEmpty() || string.Compare(rackName, firstRackSubDirectory, true) == 0)
                {
                    // Stays empty for the root request, so every file of each rack is listed.
                    var relativeSubDirectoryNoRack = string.Empty;
                    if (relativeSubDirectory.IsNotNullOrEmpty())
                    {
                        relativeSubDirectoryNoRack = relativeSubDirectory.Substring(firstRackSubDirectory.Length).TrimStart('\\', '/');
                    }
                    var rackFiles = categorization.GetFilesInDirectory(relativeSubDirectoryNoRack);
                    var preRelativeFileName = Path.GetFileName(categorization.RackName);
                    foreach (var rackFile in rackFiles.Select(CategorizeDatabase.PathOnDisk))
                    {
                        relativeFileList[rackFile] = Path.Combine(preRelativeFileName,
                            rackFile.Remove(0, categorization.DatabasePath.Length).TrimStart('\\', '/'));
                    }
                }
            }

            // Values come out in absolute-path order, not relative-name order.
            foreach (var fileRelative in relativeFileList.Select(fileRelativeEntry => fileRelativeEntry.Value))
            {
                yield return fileRelative;
            }
        }

        public CMSFileContent GetFile(string relativeFileName)
        {
            var fileContent = new CMSFileContent { RelativeFileName = relativeFileName };
            foreach (var categorization in fileMaps.Values)
            {
                var rackName = categorization.RackName;
                var firstRackSubDirectory = relativeFileName.Split('\\', '/').First();
                if (string.Compare(rackName, firstRackSubDirectory, true) == 0)
                {
                    // Strips the rack segment and one separator: "RackA\logs\x.dat" becomes
                    // "logs\x.dat".
                    var relativeSubDirectoryNoRack = relativeFileName.Remove(0, firstRackSubDirectory.Length + 1);
                    var localFileName = CategorizeDatabase.PathOnDisk(Path.Combine(categorization.DatabasePath, relativeSubDirectoryNoRack));
                    // The first matching map whose file exists on disk wins. If none matches,
                    // AbsoluteFileName stays unset and only RelativeFileName is filled.
                    if (File.Exists(localFileName))
                    {
                        fileContent.AbsoluteFileName = localFileName;
                        break;
                    }
                }
            }

            return fileContent;
        }

        public void RemoveItem(Guid itemId)
        {
            Log.AtWarning($"Remote: Removing {itemId} from file Map list");
            fileMaps.Remove(itemId);
        }
    }
}
