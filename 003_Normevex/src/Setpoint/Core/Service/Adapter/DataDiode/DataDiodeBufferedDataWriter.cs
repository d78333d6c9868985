/*
 * Writes configuration records and numbered batches of snapshot records as files under
 * RootDirectory/DeviceIp, keeping configuration and snapshots in separate folders. Initialize must
 * run first, since it creates those folders and a fresh temp folder. Every write fills a file in
 * the temp folder, flushes it to disk, removes any file already at the target, and then moves the
 * new file into place. The writer also remembers the last snapshot sequence id it saw across
 * calls, so gaps between batches can be logged.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Normevex.Core;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;
using Setpoint.Core.Model;

namespace Setpoint.Core.Service.Adapter.DataDiode
{
    using File = System.IO.File;

    public class DataDiodeBufferedDataWriter : ISnapshotWriter
    {
        public static string FileExtension = "record";
        public static string ConfigurationFileName = "Configuration";
        public static string SnapshotsDirectoryName = "Snapshots";
        public static string TempDirectoryName = "TempSnapshots";

        public string DeviceIp { get; set; }
        public string RootDirectory { get; set; }

        public string SnapshotsPath
        {
            get { return Path.Combine(RootDirectory, DeviceIp, SnapshotsDirectoryName); }
        }

        public string ConfigurationPath
        {
            get { return Path.Combine(RootDirectory, DeviceIp, ConfigurationFileName); }
        }

        /// <summary>
        /// The temp folder sits beside RootDirectory, under its parent, and not inside the device
        /// folder.
        /// </summary>
        public string TempPath { get { return Path.Combine(GetParentDirectory(RootDirectory), TempDirectoryName, DeviceIp); } }

        /// <summary>
        /// Starts at 0, so a first batch whose id is 2 or more is logged as a gap.
        /// </summary>
        private ulong lastWrittenSnapshotId;

        private string GetParentDirectory(string path)
        {
            DirectoryInfo info = Directory.GetParent(path);
            // When the root has no parent, for example a drive root, the system temp path is used
            // instead.
            return info == null ? Path.GetTempPath() : info.FullName;            
        }

        public DataDiodeBufferedDataWriter(string rootDirectory, string deviceIp)
        {
            DeviceIp = deviceIp;
            RootDirectory = rootDirectory;
        }
        
        public void Initialize(string databaseName)
        {
            Log.AtInfo("Initialize " + databaseName);
            var path = RootDirectory;
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            CreateWorkingStructure();
        }

        public void WriteConfiguration(string databaseName, IList<Record> configRecords, DateTime timestamp)
        {
            Log.AtInfo($"WriteConfiguration {databaseName} {timestamp}");
            WriteToDisk(ConfigurationFileName + "." + FileExtension, configRecords);
        }
        
        private void CreateIfNotExist(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        /// Deletes any leftover temp folder and creates it again, so each Initialize starts with an
        /// empty staging area.
        /// </summary>
        private void CreateWorkingStructure()
        {
            // ConfigurationPath is created as a folder, and the configuration file is later placed
            // inside it.
            CreateIfNotExist(ConfigurationPath);
            CreateIfNotExist(SnapshotsPath);
            if (Directory.Exists(TempPath))
            {
                Directory.Delete(TempPath, true);
            }

            Directory.CreateDirectory(TempPath);
        }

        private void WriteToDisk(string fileName, IList<Record> content)
        {  
            var tmpPath = Path.Combine(TempPath, fileName);
            using (var stream = new FileStream(tmpPath, FileMode.OpenOrCreate))
            {
                // protobuf-net writes the list with a varint length prefix ahead of the data.
                Serializer.SerializeWithLengthPrefix(stream, content, PrefixStyle.Base128);
                // Flushing to the physical disk before the move means the file in its final place
                // is already complete.
                stream.Flush(true);
            }

            var realPath = Path.Combine(ConfigurationPath, fileName);
            // The existing file is deleted first because File.Move is called without overwrite
            // here.
            if (File.Exists(realPath))
            {
                File.Delete(realPath);
            }

            File.Move(tmpPath, realPath);
        }

        private void WriteSnapshotRecordsToDisk(string fileName, IList<SnapshotRecord> snapshotRecords)
        {
            try
            {
                var tmpPath = Path.Combine(TempPath, fileName);
                using (var stream = new FileStream(tmpPath, FileMode.OpenOrCreate))
                {
                    snapshotRecords.ToStreamWithLength(stream);
                    stream.Flush(true);
                }

                var realPath = Path.Combine(SnapshotsPath, fileName);
                if (File.Exists(realPath))
                {
                    File.Delete(realPath);
                }

                File.Move(tmpPath, realPath);
            }
            catch (Exception ex)
            {
                // The failure is logged and then passed on to the caller.
                Log.AtError(ex.ToString(), ex.StackTrace);
                throw;
            }
        }

        public void WriteData(string databaseName, IList<SnapshotRecord> snapshots, string description)
        {
            foreach (var snapshot in snapshots)
            {
                // Example: with a last id of 5 and a current id of 8, 8 - 5 = 3, which is more
                // than 1, so a gap is logged. With consecutive ids the difference is 1 and nothing
                // is logged.
                if (snapshot.SequenceId - lastWrittenSnapshotId > 1)
                {
                    Log.AtError(
                        $"WriteData Sequence Id Gap {databaseName} Last: {lastWrittenSnapshotId} Current: {snapshot.SequenceId} {snapshot.SnapshotTime} {description}");
                }

                lastWrittenSnapshotId = snapshot.SequenceId;
            }

            Log.AtInfo("WriteData " + databaseName + " sequence range: " + description);
            // The name is built from the first and last ids, so 10 to 14 gives "10_14.record", and
            // the same range written again replaces the old file. An empty list makes First()
            // throw after the log line has been written.
            var fileName = $"{snapshots.First().SequenceId}_{snapshots.Last().SequenceId}.{FileExtension}";
            WriteSnapshotRecordsToDisk(fileName, snapshots);
        }
    }
}
