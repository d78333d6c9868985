/*
 * Customizes three merge hooks of RevisionMigrator. The global merge reads an extra global file,
 * validates it with MetFile and appends its records to the global list, skipping databases already
 * present locally, then hands over to the base merge. The local merge rewrites records held in
 * BackupCache in place and adjusts newly added time-and-mode settings, while loading local records
 * fills BackupCache by Id, records the file revision and keeps at most one database active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Setpoint.Core.Model.MigrationRules;

namespace Normevex.Core.Model
{
    public class RevisionMigratorCMS : RevisionMigrator
    {
        /// <summary>
        /// Path of the additional global file read during the global merge; a null or empty path
        /// skips reading it.
        /// </summary>
        private readonly string globalFilePath;
        public const string SlowRollAttribute = "@Slowroll Data";
        public const string InterestingnessAttribute = "@Interestingness";

        public RevisionMigratorCMS(IStore userPreferencesStore, string backupFilePath, string globalFilePath, IEnumerable<MigrationRule> migrationRules,
            int softwareMajor = 1, int softwareMinor = 0, int idleWriteTime = 3000)
            : base(userPreferencesStore, backupFilePath, migrationRules, softwareMajor, softwareMinor, idleWriteTime)
        {
            this.globalFilePath = globalFilePath;
        }

        protected override void MergeGlobalRecordsIntoLocal(IList<Record> globalRecords, IList<Record> localRecords)
        {
            IList<Record> globalFileRecords = new List<Record>();

            if (globalFilePath.IsNotNullOrEmpty())
            {
                using (var globalFileStream = ReadFile(globalFilePath))
                {
                    // An empty file counts as having no records, so nothing is added and only the
                    // base merge runs.
                    if (globalFileStream.Length > 0)
                    {
                        var metFile = new MetFile(MetFileType.Any);
                        using (var validatedStream = metFile.Validate(globalFileStream, false))
                        {
                            globalFileRecords = validatedStream.ToObjects();
                        }
                    }
                }
            }

            if (globalFileRecords.Any())
            {
                // The matching key is ServerName, DatabaseName and Type together; a global
                // database differing in any of them is added.
                var localDatabases = localRecords.OfType<Database>().ToList();
                foreach (var globalRecord in globalFileRecords)
                {
                    var globalDBRecord = globalRecord as Database;
                    if (globalDBRecord != null)
                    {
                        // If we already have a database for this server and database name, don't add it.
                        if (localDatabases.FirstOrDefault(rec =>
                                rec.ServerName == globalDBRecord.ServerName &&
                                rec.DatabaseName == globalDBRecord.DatabaseName &&
                                rec.Type == globalDBRecord.Type).IsNull())
                        {
                            // Only local databases are consulted, so two matching databases within
                            // the global file itself are both appended.
                            globalRecords.Add(globalDBRecord);
                        }
                    }
                    else
                    {
                        globalRecords.Add(globalRecord); //Add everything besides databases
                    }
                }
            }

            base.MergeGlobalRecordsIntoLocal(globalRecords, localRecords);
        }

        protected override void MergeLocal(IList<Record> defaultRecords, IList<Record> addRecords, IList<Record> updatedBackupRecords, IList<Record> deleteRecords)
        {
            // ToList copies only the list; its elements are the cached record objects, so the two
            // helpers below change BackupCache entries in place.
            var changeableDefaults = BackupCache.Values.ToList();
            MigrateSpecialCaseBookmarksInBackup(changeableDefaults);
            CleanseBookmarksOfChildSources(changeableDefaults);

            // GetType equality matches TimeAndModeSetting exactly, excluding subclasses, so the
            // cast below cannot yield null; any mode other than All is replaced by Historical, and
            // All is left unchanged.
            addRecords.Where(rec => rec.GetType() == typeof(TimeAndModeSetting)).ToList().Each(set =>
            {
                var tmSet = set as TimeAndModeSetting;
                if (tmSet.Mode != TimeSeriesMode.All)
                {
                    tmSet.Mode = TimeSeriesMode.Historical;
                }
            });
        }

        protected override void SetActiveDatabaseAndUpdateBackupCache(IList<Record> localRecords)
        {
            foreach (var record in localRecords)
            {
                var rev = record as FileRevision;
                if (rev != null)
                {
                    BackupRevision = rev;
                }
                else
                {
                    var db = record as Database;
                    if (db != null)
                    {
                        //Validate our Database records (only allow 1 to be ActiveDatabase)
                        var localDatabases = localRecords.OfType<Database>().ToList();
                        var foundActiveDatabase = false;
                        foreach (var tempDB in localDatabases)
                        {
                            if (tempDB.IsNotNull())
                            {
                                if (foundActiveDatabase)
                                {
                                    tempDB.isActive = false; //Not a great statement, but we found one already
                                }
                                else if (tempDB.isActive)
                                {
                                    foundActiveDatabase = true; //This is the first time we've found it.
                                }
                            }
                        }
                        //Check if we found any records, if not setup our first record to be active
                        if (!foundActiveDatabase)
                        {
                            db.isActive = true;
                        }
                    }
                }
                // Every record, whatever its type, is cached by Id; a later record with the same
                // Id replaces the earlier one.
                BackupCache[record.Id] = record;
            }
        }

        private void CleanseBookmarksOfChildSources(IList<Record> backupRecords)
        {
            // Only one suffix is removed per record, the Slowroll one checked first:
            // "X@Interestingness@Slowroll Data" becomes "X@Interestingness".
            foreach (var rel in backupRecords.OfType<Relationship>())
            {
                if (rel.ChildSource.EndsWith(SlowRollAttribute))
                {
                    rel.ChildSource = rel.ChildSource.Substring(0, rel.ChildSource.Length - SlowRollAttribute.Length);
                }
                else if (rel.ChildSource.EndsWith(InterestingnessAttribute))
                {
                    rel.ChildSource =
                        rel.ChildSource.Substring(0, rel.ChildSource.Length - InterestingnessAttribute.Length);
                }
            }
        }

        private void MigrateSpecialCaseBookmarksInBackup(IList<Record> backupRecords)
        {
            // Only the first bookmark location whose BookmarkId equals Guid.Empty is considered;
            // others in the same state are left unchanged.
            var bmLoc = backupRecords.OfType<Location>().FirstOrDefault(loc =>
            {
                return loc.IsBookmarkLocation && loc.BookmarkId == Guid.Empty;
            });
            if (bmLoc.IsNotNull())
            {
                var plots = backupRecords.Where(pl => pl is Plot).Cast<Plot>();
                foreach (var plot in plots)
                {
                    // One plot referencing the location is enough; the location is then made its
                    // own bookmark and the scan stops.
                    if (plot.LocationId == bmLoc.Id)
                    {
                        bmLoc.BookmarkId = bmLoc.Id; //Set it to point to itself.
                        break;
                    }
                }
            }
        }
    }
}
