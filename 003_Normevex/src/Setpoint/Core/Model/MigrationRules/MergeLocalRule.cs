/*
 * Converts legacy rack and adapter database records into adapter device records and merges legacy
 * backup records with the default configuration. Every helper takes the shared backup cache and
 * the add, update and delete lists, and changes those lists in place. UpdateToAdapterDeviceFormat
 * works from a deduplicated snapshot of all four sources. It builds a new AdapterDevice for each
 * rack, plus an optional preference device, and then moves the legacy records from the update list
 * to the delete list. MergeBackup sorts backup records into the add or update lists by comparing
 * them with the defaults. NewerThanBackup compares versions, and the log helpers write out each
 * list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;

namespace Setpoint.Core.Model.MigrationRules
{
    public abstract class MergeLocalRule : MigrationRule
    {
        /// <summary>
        /// Transform legacy Adapter Database records to Adapter Device entity format.
        /// </summary>
        protected void UpdateToAdapterDeviceFormat(Dictionary<Guid, Record> backupCache,
            IList<Record> defaultRecords,
            IList<Record> addRecords,
            IList<Record> updatedBackupRecords,
            IList<Record> deleteRecords)
        {
            // Snapshot of the records from all four sources, keeping only the first record seen
            // for each Id. It is built before addRecords is changed below, so devices added by
            // this method never count as existing devices.
            var distinctRecords = new List<Record>();

            // Sources are merged in precedence order: updated backup records, then the backup
            // cache, then added records, then defaults. For a repeated Id the updated copy wins,
            // and a default copy is used only when no other source has that Id.
            foreach (var rec in updatedBackupRecords)
            {
                if (distinctRecords.All(r => r.Id != rec.Id))
                {
                    distinctRecords.Add(rec);
                }
            }

            foreach (var rec in backupCache.Values)
            {
                if (distinctRecords.All(r => r.Id != rec.Id))
                {
                    distinctRecords.Add(rec);
                }
            }

            foreach (var rec in addRecords)
            {
                if (distinctRecords.All(r => r.Id != rec.Id))
                {
                    distinctRecords.Add(rec);
                }
            }

            foreach (var rec in defaultRecords)
            {
                if (distinctRecords.All(r => r.Id != rec.Id))
                {
                    distinctRecords.Add(rec);
                }
            }

            // Type filters over the snapshot; the removal loops at the end work from these same
            // lists.
            var adapterDatabases = distinctRecords.OfType<AdapterDatabase>().ToList();
            var rackConfigs = distinctRecords.OfType<RackCollectionConfiguration>().ToList();
            var rackJobConfigs = distinctRecords.OfType<RackJobConfiguration>().ToList();
            var adapterDevices = distinctRecords.OfType<AdapterDevice>().ToList();
            var statuses = distinctRecords.OfType<RackComponentStatus>().ToList();

            // If several databases share a type, the first in snapshot order is used, so an
            // updated backup copy is chosen before a cached or default one.
            var osiPiDb = adapterDatabases.FirstOrDefault(dest => dest.DatabaseType == DatabaseType.OSIPI);
            var cmsFileDb = adapterDatabases.FirstOrDefault(dest => dest.DatabaseType == DatabaseType.CMSFILE);
            var remoteDb = adapterDatabases.FirstOrDefault(dest => dest.DatabaseType == DatabaseType.REMOTE);
            var piServerDb = adapterDatabases.FirstOrDefault(dest => dest.DatabaseType == DatabaseType.PISERVER);

            // A missing database falls back to empty names and inactive flags, so racks can still
            // be converted without it.
            var osiPiDbServerName = osiPiDb.IsNotNull() ? osiPiDb.ServerName : string.Empty;
            var osiPiDbDatabaseName = osiPiDb.IsNotNull() ? osiPiDb.DatabaseName : string.Empty;
            var remoteDbServerName = piServerDb.IsNotNull() ? piServerDb.ServerName : string.Empty;
            var osiPiDbIsActive = osiPiDb.IsNotNull() && osiPiDb.IsActive;
            var afImporterDbName = cmsFileDb.IsNotNull() ? cmsFileDb.DatabaseName : string.Empty;
            var afImporterIsActive = cmsFileDb.IsNotNull() && cmsFileDb.IsActive;
            var remoteIsActive = remoteDb.IsNotNull() && remoteDb.IsActive;

            const string noSApBuffers = "";
            const string noHDArchives = "";

            // Each legacy rack becomes one AdapterDevice with a new id, whatever its DeviceType. A
            // type that matches none of the branches still gets the device record, just without a
            // type-specific definition.
            foreach (var rack in rackConfigs)
            {
                var assetId = Guid<IAsset>.NewGuid();
                // Every rack needs a job configuration whose RackConfigurationId equals its Id.
                // Otherwise First throws InvalidOperationException, which stops the method with
                // addRecords already partly filled.
                var rackJobConfig = rackJobConfigs.First(coll => coll.RackConfigurationId == rack.Id);
                var children = new List<AssetAttribute>();

                if (rack.DeviceType == "SETPOINT")
                {
                    var setpoint = new DeviceDefinitionSetpoint(rack.RackName, rack.IPAddress, rack.Port, osiPiDbServerName, osiPiDbDatabaseName, rack.PIServerName, osiPiDbIsActive, afImporterDbName, rack.XCDatabaseName, afImporterIsActive, noHDArchives, noHDArchives, rack.XCDatabaseName, false, remoteIsActive, rackJobConfig.IsCollecting)
                    {
                        Migration = true,
                        AfRootName = rack.RackRootName,
                        IsAdaptiveCompressionEnabled = rackJobConfig.IsAdaptiveCompression,
                        IsReadFromHdEnabled = rack.IsReadFromHDEnabled,
                        IsSetTimeEnabled = !rackJobConfig.IsSetRackTimeSuppressed,
                        IsTestStandMode = rack.IsJobAware,
                        PiAlias = rack.AFRackAlias
                    };

                    children.Append(setpoint.Get(assetId));
                }
                else if (rack.DeviceType == "IMPORT")
                {
                    var importer = new DeviceDefinitionAFImporter(osiPiDbServerName,
                        osiPiDbDatabaseName,
                        remoteDbServerName,
                        rack.XCDatabaseName,
                        true,
                        rackJobConfig.IsCollecting);

                    children.Append(importer.Get(assetId));
                }
                else if (rack.DeviceType == "EXPORT")
                {
                    // XCDatabaseName is treated as a file path here: a value of C:\data\hd.db
                    // gives directory C:\data and file name hd.
                    var exporter = new DeviceDefinitionHDExporter(rack.RackName, Path.GetDirectoryName(rack.XCDatabaseName), Path.GetFileNameWithoutExtension(rack.XCDatabaseName), true, rackJobConfig.IsCollecting)
                    {
                        IpAddress = rack.IPAddress,
                        Port = rack.Port
                    };

                    children.Append(exporter.Get(assetId));
                }
                else if (rack.DeviceType == "PISYSTEM")
                {
                    // The spectral band and recip services are defined only when the snapshot
                    // holds no PISYSTEM adapter device. The check ignores devices added earlier in
                    // this loop, so two PISYSTEM racks in one run both pass it.
                    if (adapterDevices.All(dev => dev.DeviceType != "PISYSTEM"))
                    {
                        var spectralBand = new DeviceDefinitionSpectralBandService(osiPiDbServerName, osiPiDbDatabaseName, true, true);
                        var recip = new DeviceDefinitionRecipService(osiPiDbServerName, osiPiDbDatabaseName, true, true);

                        children.Append(spectralBand.Get(assetId));
                        children.Append(recip.Get(assetId));
                    }
                }

                addRecords.Add(new AdapterDevice { Id = assetId, DeviceType = rack.DeviceType });
                addRecords.Append(children);
            }

            // Create preference device
            if (adapterDevices.All(dev => dev.DeviceTypeEnum != DeviceType.Preference) && adapterDatabases.Any())
            {
                // The preference device is created only when the snapshot has no Preference device
                // and at least one adapter database was found. Its flags combine all racks: if any
                // job config uses adaptive compression, adaptive deviation is enabled. If any job
                // config suppresses rack time setting, even one of three, set time is disabled.
                var isAdaptiveCompat = rackJobConfigs.Any(c => c.IsAdaptiveCompression);
                var isSetTimeCompat = rackJobConfigs.Any(c => c.IsSetRackTimeSuppressed);
                var isTestStandCompat = rackConfigs.Any(r => r.IsJobAware);
                var preference = new DeviceDefinitionPreference(osiPiDbServerName, osiPiDbDatabaseName, remoteDbServerName, osiPiDbIsActive, afImporterDbName, afImporterIsActive, noSApBuffers, noHDArchives, false, remoteIsActive)
                {
                    IsAdaptiveExceptionDeviationEnabled = isAdaptiveCompat,
                    IsSetTimeEnabled = !isSetTimeCompat,
                    IsTestStandMode = isTestStandCompat
                };
                var assetId = Guid<IAsset>.NewGuid();
                addRecords.Add(new AdapterDevice { Id = assetId, DeviceTypeEnum = DeviceType.Preference });
                addRecords.Append(preference.Get(assetId));
            }

            // Legacy records are retired, whichever source they came from in the snapshot. Each is
            // removed from the update list if present, and Remove just returns false when it is
            // not there. It is then queued for deletion.
            foreach (var database in adapterDatabases)
            {
                updatedBackupRecords.Remove(database);
                deleteRecords.Add(database);
            }

            foreach (var rack in rackConfigs)
            {
                updatedBackupRecords.Remove(rack);
                deleteRecords.Add(rack);
            }

            foreach (var rack in rackJobConfigs)
            {
                updatedBackupRecords.Remove(rack);
                deleteRecords.Add(rack);
            }

            // Rack component statuses get no new-format counterpart and are only deleted.
            foreach (var status in statuses)
            {
                updatedBackupRecords.Remove(status);
                deleteRecords.Add(status);
            }
        }

        /// <summary>
        /// Writes list of records to the log.
        /// </summary>
        protected void LogRecordsFromDatabase(Dictionary<Guid, Record> backupCache, IList<Record> defaultRecords, IList<Record> addRecords, IList<Record> updateRecords, IList<Record> deleteRecords)
        {
            // Logs each list with its count in a fixed order: defaults, added, updated, deleted,
            // then the current backup cache.
            Log.AtInfo("________________ Adapter Database Records Begin ________________ ");
            Log.AtInfo("Default record count: " + defaultRecords.Count);
            LogRecords(defaultRecords);

            Log.AtInfo("Added record count: " + addRecords.Count);
            LogRecords(addRecords);

            Log.AtInfo("Updated record count: " + updateRecords.Count);
            LogRecords(updateRecords);

            Log.AtInfo("Deleted record count: " + deleteRecords.Count);
            LogRecords(deleteRecords);

            Log.AtInfo("Current record count: " + backupCache.Count);
            LogRecords(backupCache.Values.ToList());
            Log.AtInfo("________________ Adapter Database Records End ________________ ");
        }

        /// <summary>
        /// Writes record details to the log.
        /// </summary>
        protected void LogRecords(IList<Record> recList)
        {
            foreach (var record in recList)
            {
                // Failures are caught per record, so a record that cannot be printed is logged as
                // an error and the remaining records are still written.
                try
                {
                    var attribute = record as AssetAttribute;

                    // Asset attributes are written as parent, key and value; any other record uses
                    // PrettyPrint.
                    Log.AtInfo((attribute != null)
                        ? $"   ParentId: {attribute.ParentId} Key: {attribute.Key} Value: {attribute.GetValue()}"
                        : $"{record.PrettyPrint()}");
                }
                catch (Exception e)
                {
                    e.Log("LogRecords failed");
                }
            }
        }

        /// <summary>
        /// Determines whether the given version is newer than the current software version.
        /// </summary>
        protected bool NewerThanBackup(VersionAttribute version)
        {
            // Null gives false. Only major and minor are compared against Version: with Version
            // 3.2, the values 3.5 and 4.0 give true, while 3.2 and 2.9 give false.
            return version.IsNotNull() && (version.Major > Version.MajorRevision || (version.Major == Version.MajorRevision && version.Minor > Version.MinorRevision));
        }

        /// <summary>
        /// Merge legacy backup file config with default default config.
        /// </summary>
        protected void MergeBackup(Dictionary<Guid, Record> backupCache, IList<Record> defaultRecords, IList<Record> addRecords, IList<Record> updatedBackupRecords)
        {
            // Checks each cached backup record, skipping FileRevision entries.
            foreach (var backupRecord in backupCache.Values)
            {
                if (backupRecord is FileRevision)
                {
                    continue;
                }

                // Lookup is by Id against the defaults and the update list, but by record equality
                // for the addRecords check and the final update-list check.
                var defaultConfigMatch = defaultRecords.FirstOrDefault(r => r.Id == backupRecord.Id);
                var defaultRecordFound = defaultConfigMatch != null;
                var defaultRecordsMatch = defaultConfigMatch.Coalesce(r => r.AllPropertiesAreSame(backupRecord), true);
                var recUpdated = updatedBackupRecords.Any(c => c.Id == backupRecord.Id);
                var recInAdded = addRecords.Contains(backupRecord);

                // A backup record with no default counterpart is new configuration and is added
                // once. When a default exists, the record is queued as an update only if no record
                // with its Id is queued yet and some property differs from that default. A changed
                // default record therefore goes to the update list, while an unchanged one is left
                // out.
                if (!defaultRecordFound && !recInAdded)
                {
                    addRecords.Add(backupRecord);
                }
                else if (!recUpdated && !defaultRecordsMatch && !updatedBackupRecords.Contains(backupRecord))
                {
                    updatedBackupRecords.Add(backupRecord);
                }
            }
        }
    }
}
