/*
 * Keeps a file backup of one store's records and reconciles it with that store. Start reads the
 * backup into BackupCache, lets the subclass and the migration rules merge it with the store's
 * current records, applies the resulting update, add and delete lists to the store in one
 * transaction, and writes the cache back; only after that does it subscribe to the store's change
 * events. Each later change is queued, and UpdateBackup, run through the idle task, drains the
 * queue into BackupCache and rewrites the file. BackupRevision is a FileRevision record kept
 * inside the cache, and it decides which versioned properties and rules still apply.
 */
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using Setpoint.Core.Model.MigrationRules;
using Normevex.Core.Client;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Normevex.Core.Model
{
    public abstract class RevisionMigrator : IRevisionMigrator
    {
        /// <summary>
        /// Gets a new Guid on each construction; it is read only when TakeCareOnRevision has to
        /// create the first revision of an empty backup.
        /// </summary>
        public FileRevision SoftwareRevision;
        private readonly string backupFilePath;
        private volatile bool disposing;
        private volatile bool disposedValue;
        /// <summary>
        /// Receives UpdateBackup and idleWriteTime; both change handlers call Set on it after
        /// queueing records.
        /// </summary>
        private readonly ResetTask idleTask;

        /// <summary>
        /// In-memory image of the backup file, keyed by record Id; every merge step edits it and
        /// WriteBackup serialises its values.
        /// </summary>
        protected readonly Dictionary<Guid, Record> BackupCache = new Dictionary<Guid, Record>();
        /// <summary>
        /// Handlers only enqueue here; the dictionary itself is changed in UpdateBackup when the
        /// queue is drained.
        /// </summary>
        private readonly ConcurrentQueue<ModifiedRecord> modifiedRecords = new ConcurrentQueue<ModifiedRecord>();
        private readonly IEnumerable<MigrationRule> migrationRules;
        private readonly IStore targetStore;
        private FileRevision backupRevision;
        public FileRevision BackupRevision
        {
            get
            {
                // When nothing has been set, a new placeholder with Guid.Empty and revision 0.0 is
                // returned on every call, so changes made to it are not kept; TakeCareOnRevision
                // detects this placeholder by its empty Id.
                return backupRevision ?? new FileRevision()
                {
                    Id = Guid.Empty,
                    MajorRevision = 0,
                    MinorRevision = 0
                };
            }
            set { backupRevision = value; }
        }

        /// <summary>
        /// Raised with the store's StoreType after the merge transaction has been committed.
        /// </summary>
        public event Action<Stores> DatabaseBackupApplied;

        protected RevisionMigrator(
            IStore userPreferencesStore, 
            string backupFilePath, 
            IEnumerable<MigrationRule> migrationRules,
            int softwareMajor = 1, 
            int softwareMinor = 0, 
            int idleWriteTime = 3000)
        {
            idleTask = new ResetTask(() => { }, UpdateBackup, idleWriteTime, false);

            targetStore = userPreferencesStore;
            this.backupFilePath = backupFilePath;
            this.migrationRules = migrationRules;

            // Example: the defaults give SoftwareRevision 1.0, and that becomes the revision of a
            // backup file that has no FileRevision yet.
            InitializeSoftwareRevision(softwareMajor, softwareMinor);
        }

        public void Start()
        {
            // Merging runs before subscribing, so the store writes made by the merge transaction
            // are not queued back as changes.
            MergeBackupAndStore();

            if (targetStore != null)
            {
                targetStore.Added += OnStoreRecordsChanged;
                targetStore.Updated += OnStoreRecordsChanged;
                targetStore.Deleted += OnRecordsDeleted;
            }
        }

        public void Stop()
        {
            if (targetStore != null)
            {
                targetStore.Added -= OnStoreRecordsChanged;
                targetStore.Updated -= OnStoreRecordsChanged;
                targetStore.Deleted -= OnRecordsDeleted;
            }
        }

        /// <summary>
        /// Applies queued changes in arrival order: an update inserts or replaces the record by Id,
        /// and a delete removes it. After Dispose has finished, the queue is still drained but the
        /// file is no longer written.
        /// </summary>
        private void UpdateBackup()
        {
            while (modifiedRecords.TryDequeue(out ModifiedRecord modifiedRecord))
            {
                if (!modifiedRecord.IsUpdate)
                {
                    BackupCache.Remove(modifiedRecord.Record.Id);
                }
                else
                {
                    BackupCache[modifiedRecord.Record.Id] = modifiedRecord.Record;
                }
            }

            if (!disposedValue)
            {
                WriteBackup(backupFilePath, BackupCache.Values);
            }
        }

        /// <summary>
        /// The file is rewritten only when the read succeeds; a failure while reading or merging is
        /// logged and not rethrown.
        /// </summary>
        public void MergeBackupAndStore()
        {
            try
            {
                if (ReadBackup() &&
                    Merge())
                {
                    WriteBackup(backupFilePath, BackupCache.Values);
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to merge backup into store");
            }
        }

        /// <summary>
        /// Order matters here: the revision is fixed first, then versioned properties are reset,
        /// then the subclass and backup merges run, and only then the rules. Each merge step is
        /// followed by MergeBackMigration so that later steps see the updated BackupCache. It
        /// always returns true, because failures surface as exceptions.
        /// </summary>
        private bool Merge()
        {
            var defaultRecords = targetStore.Retrieve().ToObjects();
            var addRecords = new List<Record>();
            var deleteRecords = new List<Record>();

            // Must run before any NewerThanBackup or rule check, because both compare against
            // BackupRevision.
            TakeCareOnRevision();

            var updatedBackupRecords = MigrateBasedOnPropertyRevision(defaultRecords);

            MergeLocal(defaultRecords, addRecords, updatedBackupRecords, deleteRecords);
            MergeBackMigration(defaultRecords, addRecords, updatedBackupRecords, deleteRecords);

            MergeBackup(defaultRecords, addRecords, updatedBackupRecords, deleteRecords);
            MergeBackMigration(defaultRecords, addRecords, updatedBackupRecords, deleteRecords);

            // Rule-driven changes are appended to the same three lists, so a single transaction
            // commits the merge and the migrations together.
            Migrate(defaultRecords, addRecords, updatedBackupRecords, deleteRecords, migrationRules.ToList());

            targetStore.Transaction(store =>
            {
                if (updatedBackupRecords.Count > 0)
                {
                    store.UpdateMany(updatedBackupRecords);
                }
                if (addRecords.Count > 0)
                {
                    store.AddMany(addRecords);
                }
                if (deleteRecords.Count > 0)
                {
                    store.DeleteMany(deleteRecords);
                }
            });

            if (DatabaseBackupApplied.IsNotNull())
            {
                DatabaseBackupApplied(targetStore.StoreType);
            }

            return true;
        }

        /// <summary>
        /// Copies the pending lists into BackupCache: added records are inserted or replaced,
        /// updated records replace only Ids already present, and deleted records are removed.
        /// defaultRecords is not used.
        /// </summary>
        private void MergeBackMigration(
            IList<Record> defaultRecords,
            IList<Record> addRecords,
            IList<Record> updatedBackupRecords, 
            IList<Record> deleteRecords)
        {
            foreach (var item in addRecords)
            {
                if (BackupCache.ContainsKey(item.Id))
                {
                    BackupCache[item.Id] = item;
                }
                else
                {
                    BackupCache.Add(item.Id, item);
                }
            }

            foreach (var item in updatedBackupRecords)
            {
                if (BackupCache.ContainsKey(item.Id))
                {
                    BackupCache[item.Id] = item;
                }
            }

            foreach (var item in deleteRecords)
            {
                if (BackupCache.ContainsKey(item.Id))
                {
                    BackupCache.Remove(item.Id);
                }
            }
        }

        /// <summary>
        /// Only rules whose Version is above BackupRevision are run, in ApplyOrder. Because
        /// BackupRevision is the same object stored in BackupCache, advancing it after each rule
        /// changes the revision that gets written to the file. Example: with backup 1.0 and rules
        /// at 1.1 and 1.2, a failure of the 1.2 rule leaves the revision at 1.1.
        /// </summary>
        protected void Migrate(IList<Record> defaultRecords, IList<Record> addRecords, IList<Record> updatedBackupRecords, IList<Record> deleteRecords,
            IList<MigrationRule> migrationRules)
        {
            var rules = migrationRules
                .Where(rule => BackupRevision < rule.Version)
                .OrderBy(rule => rule.ApplyOrder).ToList();

            Log.AtDebug($"{rules.Count} rules to apply (BackupRevision {BackupRevision.MajorRevision}.{BackupRevision.MinorRevision})");

            foreach (var rule in rules)
            {
                try
                {
                    if (!rule.Apply(BackupCache, defaultRecords, addRecords, updatedBackupRecords, deleteRecords))
                    {
                        Log.AtError($"Merge Rule <{rule.GetType().Name}> failed.");
                        // A rule that returns false stops all remaining rules, and the revision
                        // stays at the last rule that succeeded.
                        return;
                    }

                    MergeBackMigration(defaultRecords, addRecords, updatedBackupRecords, deleteRecords);

                    BackupRevision.MajorRevision = rule.Version.MajorRevision;
                    BackupRevision.MinorRevision = rule.Version.MinorRevision;
                }
                catch (Exception e)
                {
                    // A rule that throws is logged and skipped; the revision is not advanced for
                    // it, but later rules still run.
                    Log.AtError($"Merge Rule <{rule.GetType().Name}> failed." + Environment.NewLine + e.Message);
                }
            }
        }

        /// <summary>
        /// Iterates over a snapshot of the values, because BackupCache is changed inside the loop.
        /// Backup records missing from the store go to addRecords, and records whose property
        /// values differ from the store go to updatedBackupRecords, unless an earlier step already
        /// queued them.
        /// </summary>
        private void MergeBackup(IList<Record> defaultRecords, List<Record> addRecords, IList<Record> updatedBackupRecords, IList<Record> deleteRecords)
        {
            foreach (var backupRecord in BackupCache.Values.ToList())
            {
                if (backupRecord is FileRevision)
                {
                    //no need to compare is only needed for writing
                    continue;
                }

                Record item = defaultRecords.FirstOrDefault(r => r.Id == backupRecord.Id);

                //transform old records to new type
                if (backupRecord is DateTimeFormatPreference oldRecord && item == null)
                {
                    // A backup date-time preference whose Id is not in the store is matched by
                    // FormatType instead. Its FormatStringId is moved onto the store record, and
                    // the old Id is deleted and replaced by the store's record.
                    var ri = defaultRecords.OfType<DateTimeFormatPreference>().FirstOrDefault(r => r.FormatType == oldRecord.FormatType);
                    if (ri.IsNotNull() &&
                        BackupCache[backupRecord.Id] is DateTimeFormatPreference bdt)
                    {
                        ri.FormatStringId = bdt.FormatStringId;
                        BackupCache[ri.Id] = ri;
                        BackupCache.Remove(bdt.Id);
                        deleteRecords.Add(bdt);
                        addRecords.Add(ri);
                        continue;
                    }
                }

                bool equalsToDefault = item != null;

                bool attributesAndValuesAreSame = item.Coalesce(r => r.AllPropertiesAreSame(backupRecord), true);

                bool isModified = updatedBackupRecords.Any((c) => c.Id == backupRecord.Id);

                // Without the Contains check, a record already added by MergeLocal or the
                // conversion above would be added twice.
                if (!equalsToDefault && !addRecords.Contains(backupRecord))
                {
                    addRecords.Add(backupRecord);
                }
                else if (!isModified && !attributesAndValuesAreSame)
                {
                    updatedBackupRecords.Add(backupRecord);
                }
            }
        }


        /// <summary>
        /// Makes sure BackupRevision is a real record and that exactly one FileRevision is kept in
        /// the cache. A backup without one is treated as already at the software revision, so rules
        /// at or below that revision never run for it.
        /// </summary>
        private void TakeCareOnRevision()
        {
            //a not fully qualified file revision means we are upgrading from an old version to the current one.
            if (BackupRevision.Id == Guid.Empty)
            {
                if (BackupCache.Values.OfType<FileRevision>().Any())
                {
                    BackupRevision = BackupCache.Values.OfType<FileRevision>().FirstOrDefault();
                }
                //the file is empty and the returned file revision is not valid.
                else
                {
                    BackupRevision = new FileRevision()
                    {
                        Id = Guid.NewGuid(),
                        MajorRevision = SoftwareRevision.MajorRevision,
                        MinorRevision = SoftwareRevision.MinorRevision
                    };

                    BackupCache[BackupRevision.Id] = BackupRevision;
                }
            }

            //overwrite more than one FileRevision
            if (BackupCache.Values.OfType<FileRevision>().Count() > 1)
            {
                // All FileRevision entries are removed, then only the chosen BackupRevision is put
                // back under its own Id.
                foreach (var id in BackupCache.Values.OfType<FileRevision>().Select(item => item.Id).ToList())
                {
                    BackupCache.Remove(id);
                }
                BackupCache[BackupRevision.Id] = BackupRevision;
            }
        }

        /// <summary>
        /// For every store record that also exists in the backup, each property marked with a
        /// VersionAttribute newer than BackupRevision gets its backup value replaced by the store
        /// value. Each record is listed once, however many of its properties were reset.
        /// </summary>
        private IList<Record> MigrateBasedOnPropertyRevision(IList<Record> defaultRecords)
        {
            var updatedBackupRecords = new List<Record>();

            foreach (var item in defaultRecords)
            {
                bool replaceBackupWithGlobal = true;

                foreach (var property in item.GetType().GetProperties())
                {
                    VersionAttribute version = property.GetAttribute<VersionAttribute>();

                    // Example: with backup revision 1.2, a property marked 1.3 or 2.0 is reset,
                    // but one marked 1.2 keeps the user's value.
                    if (BackupCache.ContainsKey(item.Id) && version.IsNotNull() && NewerThanBackup(version))
                    {
                        string currentBackupRevision = BackupRevision.MajorRevision + "." + BackupRevision.MinorRevision;
                        string replacementBackupRevision = version.ToString();

                        Log.AtWarning($"MINIMUM REVISION MIGRATION FROM APP REVISION OF {currentBackupRevision} TO {replacementBackupRevision}.  " +
                            $"RESETING USER VALUE ({item.GetType().Name}.{property.Name}) FROM {BackupCache[item.Id].GetProperty(property.Name)} TO GLOBAL {item.GetProperty(property.Name)}");

                        BackupCache[item.Id].SetProperty(property.Name, item.GetProperty(property.Name));

                        if (replaceBackupWithGlobal)
                        {
                            updatedBackupRecords.Add(BackupCache[item.Id]);
                            replaceBackupWithGlobal = false;
                        }
                    }
                }
            }

            return updatedBackupRecords;
        }

        private void OnStoreRecordsChanged(IEnumerable<Record> records)
        {
            ActionExceptionHandler.HandleException(() =>
            {
                foreach (var record in records)
                {
                    // Only items whose runtime type matches the runtime type of an entry in
                    // SupportedRecordTypes are queued; any other item is ignored.
                    foreach (var item in record.GetItems().Where(r => targetStore.SupportedRecordTypes.Any(s => s.GetType() == r.GetType())))
                    {
                        modifiedRecords.Enqueue(new ModifiedRecord()
                        {
                            Record = item,
                            IsUpdate = true
                        });
                    }
                }

                idleTask.Set();
            });
        }

        private void OnRecordsDeleted(IEnumerable<Record> records)
        {
            ActionExceptionHandler.HandleException(() =>
            {
                foreach (var record in records)
                {
                    foreach (var item in record.GetItems().Where(r => targetStore.SupportedRecordTypes.Any(s => s.GetType() == r.GetType())))
                    {
                        modifiedRecords.Enqueue(new ModifiedRecord()
                        {
                            Record = item,
                            IsUpdate = false
                        });
                    }
                }

                idleTask.Set();
            });
        }

        /// <summary>
        /// OpenOrCreate makes a missing backup file appear as an empty one, which ReadBackup logs
        /// as a warning and then treats as having no records.
        /// </summary>
        protected virtual Stream ReadFile(string path)
        {
            return new FileStream(path,
                FileMode.OpenOrCreate,
                FileAccess.Read);
        }

        private bool ReadBackup()
        {
            bool success = true;
            try
            {
                // The cache is cleared even when no path is set, so every merge starts only from
                // what the file holds.
                BackupCache.Clear();

                if (backupFilePath.IsNotNullOrEmpty())
                {
                    IList<Record> localRecords = new List<Record>();
                    using (var stream = ReadFile(backupFilePath))
                    {
                        if (stream.Length > 0)
                        {
                            var f = new MetFile(MetFileType.Any);
                            using (var contents = f.Validate(stream))
                            {
                                localRecords = contents.ToObjects();

                                Log.AtInfo($"Read backup cache {localRecords.Count} records from {backupFilePath}");
                            }
                        }
                        else
                        {
                            Log.AtWarning($"The backup file {backupFilePath} is empty");
                        }
                    }

                    // An empty global list is passed here, so only the file's records are loaded
                    // into the cache.
                    MergeGlobalRecordsIntoLocal(new List<Record>(), localRecords);
                }
            }
            catch (Exception ex)
            {
                success = false;
                ex.Log("Failed to Read Backup");
            }

            return success;
        }

        /// <summary>
        /// Loads records into BackupCache by Id, and later duplicates replace earlier ones. The
        /// last FileRevision read becomes BackupRevision and shares the same object with the cache.
        /// </summary>
        protected virtual void SetActiveDatabaseAndUpdateBackupCache(IList<Record> localRecords)
        {
            //save backup
            foreach (var item in localRecords)
            {
                if (item is FileRevision fileRevision)
                {
                    BackupRevision = fileRevision;
                    BackupCache[item.Id] = item;
                }
                else
                {
                    BackupCache[item.Id] = item;
                }
            }
        }

        /// <summary>
        /// Appends globalRecords to localRecords in place before loading them; this changes the
        /// caller's list.
        /// </summary>
        protected virtual void MergeGlobalRecordsIntoLocal(IList<Record> globalRecords, IList<Record> localRecords)
        {
            if (globalRecords.Any())
            {
                foreach (var item in globalRecords)
                {
                    localRecords.Add(item);
                }
            }
            SetActiveDatabaseAndUpdateBackupCache(localRecords);
        }

        /// <summary>
        /// FileMode.Create truncates an existing file, so each write replaces the whole backup.
        /// </summary>
        protected virtual Stream WriteFile(string path)
        {
            return new FileStream(path,
                FileMode.Create,
                FileAccess.ReadWrite);
        }

        /// <summary>
        /// A null or empty path writes nothing, and write errors are logged, not thrown. The logged
        /// revision is the first FileRevision found among the records, or "record missing" if there
        /// is none.
        /// </summary>
        public void WriteBackup(string filePath, IEnumerable<Record> records)
        {
            try
            {
                if (string.IsNullOrEmpty(filePath))
                {
                    return;
                }
                using (var stream = WriteFile(filePath))
                {
                    var contents = records.ToStream();

                    var f = new MetFile(MetFileType.Preferences);

                    f.ToStream(stream, contents);

                    FileRevision revision = records.FirstOrDefault(x => x is FileRevision) as FileRevision;
                    string revisionString = revision.IsNull() ? "record missing" : $"{revision.MajorRevision}.{revision.MinorRevision}";

                    Log.AtDebug($"{records.Count()} records written to {filePath} (FileRevision {revisionString}) (File length {stream.Length})");
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to save backup file");
            }
        }

        private void InitializeSoftwareRevision(int major, int minor)
        {
            SoftwareRevision = new FileRevision()
            {
                Id = Guid.NewGuid(),
                MajorRevision = major,
                MinorRevision = minor
            };
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this evaluates as (major is greater) or (major
        /// is equal and minor is greater). Example: against backup 1.2, version 2.0 and version 1.3
        /// are newer, but 1.2 is not.
        /// </summary>
        protected bool NewerThanBackup(VersionAttribute version)
        {
            if (BackupRevision.IsNull()) { return false; }
            return version.IsNotNull() &&
                BackupRevision.IsNotNull() &&
                version.Major > BackupRevision.MajorRevision ||
                version.Major == BackupRevision.MajorRevision && version.Minor > BackupRevision.MinorRevision;
        }

        /// <summary>
        /// Subclasses fill the three lists by comparing store records with BackupCache;
        /// MergeBackMigration then copies the results into the cache.
        /// </summary>
        protected abstract void MergeLocal(IList<Record> defaultRecords, IList<Record> addRecords,
            IList<Record> updatedBackupRecords, IList<Record> deleteRecords);

        /// <summary>
        /// A second call does nothing. With disposing true, the store is frozen, pending changes
        /// are flushed and written, and then the backup is re-read and merged once more before
        /// disposedValue is set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            this.disposing = disposing;

            if (!disposedValue)
            {
                if (this.disposing)
                {
                    targetStore.Freeze();
                    // disposedValue is still false at this point, so this flush also writes the
                    // file.
                    UpdateBackup();
                    MergeBackupAndStore();
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Queue entry: IsUpdate true means the record is inserted or replaced, and false means it
        /// is removed from the cache.
        /// </summary>
        private class ModifiedRecord
        {
            public Record Record;
            public bool IsUpdate;
        }
    }

    /// <summary>
    /// Plain holder of two records, a child index and a template Id, with no behaviour of its own.
    /// </summary>
    public class TemplateNode
    {
        public Record TemplateRoot { get; set; }
        public Record EditRoot { get; set; }
        public int ChildIndex { get; set; }
        public Guid TemplateId { get; set; }
    }
}
