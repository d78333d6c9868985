/*
 * Serves rack configuration and snapshot records from files on disk. GetConfig reads a single
 * length-prefixed protobuf configuration list from a fixed path. Snapshot files in the rack's
 * snapshots folder are read in the background, queued in memory and handed out by GetBufferedData.
 * GetBufferedDataCount is the trigger: when the queue is empty it starts one background pass that
 * deserializes every matching file in sequence-ID order, enqueues its records and deletes the
 * file. The readRunning flag stops passes from overlapping, and lastSequenceId persists across
 * passes so that records going backwards are logged.
 */
namespace Setpoint.Core.Service.Adapter.DataDiode
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Normevex.Core;
    using Normevex.Core.Collection;
    using Normevex.Core.Domain;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;
    using ProtoBuf;
    using Setpoint.Core.Model;

    /// <summary>
    /// provides a file-based implementation for ISetpointRackRecord.GetBufferedData(DateTime fromTime, DateTime toTime, int maxCount) and ISetpointRackRecord.GetConfig()
    /// </summary>
    public class DataDiodeFileStreamReader : ISetpointRackRecord, IService
    {
        private const string ReadSnapshotsDirectoryName = "ReadSnapshots";

        private readonly string rootDirectory;
        private readonly string rackName;
        private readonly string configurationFileName;
        private readonly string fileExtension;
        /// <summary>
        /// Built once as rootDirectory/rackName/snapshotsDirectoryName. EnumerateFiles lists only
        /// the top level of this folder, not its subfolders.
        /// </summary>
        private readonly string snapshotsDirectoryPath;
        private readonly string readSnapshotsDirectoryPath;

        /// <summary>
        /// Sequence ID of the last record enqueued, kept across passes. It stays null until the
        /// first record, so the first record is never compared.
        /// </summary>
        private ulong? lastSequenceId;

        /// <summary>
        /// Filled by the background read and drained by GetBufferedData. It is a concurrent queue
        /// because the two run on different threads.
        /// </summary>
        private readonly ConcurrentQueue<SnapshotRecord> snapshotQueue = new ConcurrentQueue<SnapshotRecord>();

        /// <summary>
        /// 0 when idle and 1 while a background read is queued or running. It is switched with
        /// Interlocked so that GetBufferedDataCount starts at most one read at a time.
        /// </summary>
        private int readRunning;

        public DataDiodeFileStreamReader(string rootDirectory, string rackName, string configurationFileName, string fileExtension, string snapshotsDirectoryName)
        {
            // Every argument must be non-null or ArgumentNullException is thrown. No directory is
            // checked or created here, so a missing folder only shows up when reading.
            this.rootDirectory = rootDirectory ?? throw new ArgumentNullException(nameof(rootDirectory));
            this.rackName = rackName ?? throw new ArgumentNullException(nameof(rackName));
            this.configurationFileName = configurationFileName ?? throw new ArgumentNullException(nameof(configurationFileName));
            this.fileExtension = fileExtension ?? throw new ArgumentNullException(nameof(fileExtension));

            // This name is only used to build snapshotsDirectoryPath, so it is checked here
            // instead of being stored.
            if (snapshotsDirectoryName == null)
            {
                throw new ArgumentNullException(nameof(snapshotsDirectoryName));
            }

            this.snapshotsDirectoryPath = Path.Combine(this.rootDirectory, this.rackName, snapshotsDirectoryName);
        }

        public IList<Record> GetConfig()
        {
            // The configuration sits in a subfolder named after the file. For example, root R,
            // rack A, name cfg and extension dat give R/A/cfg/cfg.dat.
            string itemsFilepath = Path.Combine(this.rootDirectory, this.rackName, this.configurationFileName, this.configurationFileName + "." + this.fileExtension);
            IList<Record> items = null;
            // Any read or parse failure is logged and treated like a missing file, so callers get
            // an empty list instead of an exception.
            try
            {
                items = DeserializeTo<IList<Record>>(itemsFilepath);
            }
            catch (Exception ex)
            {
                Log.AtError($"failed to deserialize {itemsFilepath}: {ex}");
            }

            // Logging "null" when nothing was read separates a missing or unreadable file from a
            // file with zero entries.
            string itemsCountText = items == null ? "null" : items.Count.ToString();
            Log.AtInfo("DataDiodeFSR:GetConfig: Returning " + itemsCountText + " configuration entries");


            return items ?? new List<Record>();
        }

        public IList<SnapshotRecord> GetBufferedData(DateTime fromTime, DateTime toTime, int maxCount)
        {
            IList<SnapshotRecord> result = new List<SnapshotRecord>();

            // Takes records until the queue is empty, so one call returns everything queued so far
            // in enqueue order. This includes records the background read adds while the loop
            // runs.
            while (!this.snapshotQueue.IsEmpty)
            {
                // TryDequeue can still fail if another consumer emptied the queue after the
                // IsEmpty check. The loop then stops instead of spinning.
                if (!this.snapshotQueue.TryDequeue(out SnapshotRecord snapshotRecord))
                {
                    Log.AtWarning($"failed to take next snapshot. Queue size is {this.snapshotQueue.Count}");
                    break;
                }

                result.Add(snapshotRecord);
            }
            Log.AtInfo($"DataDiodeFSR:GetBufferedData: Returning {result.Count} snapshots");
            return result;
        }

        public int GetBufferedDataCount(DateTime fromTime)
        {
            // This is the queue size before any new read starts. The call that triggers a read
            // therefore returns 0, and a later call sees the new records.
            int result = this.snapshotQueue.Count;
            // A read starts only when the queue is empty and the flag flips from 0 to 1. A
            // concurrent caller that loses the CompareExchange skips it, so two passes never
            // enqueue at once.
            if (result == 0 && Interlocked.CompareExchange(ref this.readRunning, 1, 0) == 0)
            {
                // Runs on the thread pool, so this call returns without waiting for the files.
                Task.Run(() =>
                {
                    try
                    {
                        this.ReadSnapshotRecords();
                    }
                    catch (Exception ex)
                    {
                        Log.AtWarning($"failed to read snapshots: {ex}");
                    }
                    finally
                    {
                        // Reset in finally so that a failed pass still lets the next empty-queue
                        // call start another. For example, a missing snapshots folder makes
                        // EnumerateFiles throw.
                        Interlocked.Exchange(ref this.readRunning, 0);
                    }
                });
            }
            Log.AtInfo($"DataDiodeFSR:GetBufferedDataCount: {result}");

            return result;
        }

        /// <summary>
        /// Expects names like "42_x.ext" and takes the digits before the first "_", giving 42. A
        /// name with no "." or no "_" uses the whole remaining text; unparsable text gives 0.
        /// </summary>
        private static ulong ToSequenceId(string text)
        {
            int dotIndex = text.IndexOf(".", StringComparison.Ordinal);
            string withoutExtension = dotIndex < 0 ? text : text.Remove(dotIndex);
            int underscoreIndex = withoutExtension.IndexOf("_", StringComparison.Ordinal);
            string sequenceIdText = underscoreIndex < 0 ? withoutExtension : withoutExtension.Remove(underscoreIndex);

            if (ulong.TryParse(sequenceIdText, out ulong sequenceId))
            {
                return sequenceId;
            }

            Log.AtWarning("failed to parse " + text + " to a valid sequence ID");
            // A returned 0 sorts the file ahead of every parsed name in ReadSnapshotRecords.
            return 0UL;
        }

        private void ReadSnapshotRecords()
        {
            // A file qualifies when its full path ends with fileExtension and contains
            // configurationFileName nowhere, including in directory names. ToList fixes the
            // listing and order before any file is deleted. Files 10_a, 2_b and 7 sort as 2, 7,
            // 10, by number rather than text.
            foreach (FileInfo fileInfo in Directory.EnumerateFiles(this.snapshotsDirectoryPath).Where(x => x.EndsWith(this.fileExtension) && !x.Contains(this.configurationFileName)).Select(x => new FileInfo(x)).OrderBy(x => ToSequenceId(x.Name)).ToList())
            {
                try
                {
                    IList<SnapshotRecord> snapshotRecords = DeserializeSnapshotRecords(fileInfo.FullName);

                    // A null list is skipped, but the file is still deleted below.
                    if (snapshotRecords == null)
                    {
                        Log.AtWarning($"{fileInfo.Name}: SnapshotRecord list is null");
                        continue;
                    }

                    foreach (SnapshotRecord record in snapshotRecords)
                    {
                        // An equal or lower ID is only logged. The record is still enqueued and
                        // becomes the new lastSequenceId, so a restarted numbering is accepted
                        // from then on.
                        if (this.lastSequenceId.HasValue && record.SequenceId <= this.lastSequenceId)
                        {
                            Log.AtWarning($"{fileInfo.Name}: sequence ID from disk {record.SequenceId} " +
                                          $"is smaller or equal to the last sequence ID in memory {this.lastSequenceId}. " +
                                          "Possible cause: a new connection established between rack and source PI Adapter");
                        }

                        this.lastSequenceId = record.SequenceId;
                        this.snapshotQueue.Enqueue(record);
                    }
                }
                catch (Exception ex)
                {
                    Log.AtWarning($"failed to deserialize {fileInfo.Name}: {ex}");
                }

                // Runs whether or not the file parsed, so each listed file is read once per pass.
                // If deletion fails, the file is listed again next pass and its records are
                // enqueued again.
                try
                {
                    fileInfo.Delete();
                }
                catch (Exception ex)
                {
                    Log.AtWarning($"failed to delete {fileInfo.Name}: {ex}");
                }
            }
        }

        private static TType DeserializeTo<TType>(string filepath)
        {
            // A missing file returns default(TType), which is null for the list type that
            // GetConfig asks for.
            TType result = default(TType);
            if (!File.Exists(filepath))
            {
                Log.AtError("file does not exist: " + filepath);
                return result;
            }

            using (FileStream inFile = File.OpenRead(filepath))
            {
                // protobuf-net reads one message preceded by a base-128 varint length. Bytes after
                // that first message are not read.
                result = Serializer.DeserializeWithLengthPrefix<TType>(inFile, PrefixStyle.Base128);
            }

            return result;
        }

        private static IList<SnapshotRecord> DeserializeSnapshotRecords(string filepath)
        {
            // Unlike DeserializeTo, a missing file yields an empty list, not null.
            IList<SnapshotRecord> result = new List<SnapshotRecord>();

            if (!File.Exists(filepath))
            {
                Log.AtError("file does not exist: " + filepath);
                return result;
            }

            using (FileStream inFile = File.OpenRead(filepath))
            {
                result = inFile.ToObjectsWithLength<SnapshotRecord>();
            }

            return result;
        }

        public string RackVersion => "RackVersionViaDataDiode".Translate().FormatWith(this.rackName);

        public void Register()
        {
            Log.AtInfo("not implemented");
        }

        public void HeartBeat()
        {
            Log.AtInfo("not implemented");
        }

        public IList<EventView> GetEvents()
        {
            Log.AtError("Event routing not implemented");
            return new List<EventView>();
        }

        public void SetSnapshot(IList<Record> dataRecords)
        {
            Log.AtInfo("not implemented");
        }

        public void SetStatus(IList<Record> statusRecords)
        {
            Log.AtInfo("not implemented");
        }

        public void FlushBuffer(DateTime upToTime)
        {
            Log.AtInfo("not implemented");
        }
    }
}
