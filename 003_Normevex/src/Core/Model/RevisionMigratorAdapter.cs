/*
 * Migrates backed-up configuration records into the adapter-device format during a revision merge.
 * MergeLocal receives four caller-owned lists (default, added, updated and deleted records) and
 * changes them in place against the inherited BackupCache. First it may turn a PI configuration
 * into an OSIPI database adapter, then it fills in defaults on rack collections, then it converts
 * racks and database adapters into new device records. Last, it logs every list. Each step reads
 * what the earlier steps wrote, so their order matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.Service;
using Normevex.Core.Interfaces;
using Normevex.Core.Extensions;
using Normevex.Core.Model.Meta;
using Setpoint.Core.Model.MigrationRules;

namespace Normevex.Core.Model
{
    /// <summary>
    /// Keeps all construction in the base migrator and overrides only the local merge step.
    /// </summary>
    public class RevisionMigratorAdapter : RevisionMigrator
    {
        /// <summary>
        /// Construct this class.
        /// </summary>
        /// <param name="userPreferencesStore">Store to save user preferences to.</param>
        /// <param name="backupFilePath">Where to save a backup file.</param>
        /// <param name="migrationRules">An IEnumerable of RevisionMigration objects that are used to create the migration process.</param>
        /// <param name="softwareMajor">The major version to use when setting a record revision higher than the database.</param>
        /// <param name="softwareMinor">The minor version to use when setting a record revision higher than the database.</param>
        /// <param name="idleWriteTime">Time in ms.  Time since last change made before writing out a change. Default is 1000 ms.</param>
        public RevisionMigratorAdapter(IStore userPreferencesStore, string backupFilePath, IEnumerable<MigrationRule> migrationRules, int softwareMajor = 1, int softwareMinor = 0, int idleWriteTime = 1000) :
            base(userPreferencesStore, backupFilePath, migrationRules, softwareMajor, softwareMinor, idleWriteTime)
        {
        }

        /// <summary>
        /// Called with lists the base migrator later applies. Records are edited in place and moved
        /// between lists, so which list a record ends in decides whether it is kept, changed or
        /// removed.
        /// </summary>
        protected override void MergeLocal(IList<Record> defaultRecords, IList<Record> addRecords, IList<Record> updatedBackupRecords, IList<Record> deleteRecords)
        {
            // The PI conversion runs only when NewerThanBackup returns true for version 4.0.
            if (NewerThanBackup(new VersionAttribute(4, 0)))
            {
                // The loop below reads PI configurations from deleteRecords, so it relies on this
                // call having put the cached PIConfiguration records there.
                deleteRecords.Append(BackupCache.Values.Where(obj => obj is PIConfiguration).ToList());

                // Check to see if we already added an database adapter
                AdapterDatabase piAdapter =
                    defaultRecords.OfType<AdapterDatabase>().FirstOrDefault(rec => rec.DatabaseType == DatabaseType.OSIPI);

                // Only the first PI configuration is copied into the adapter. Later ones stay in
                // the delete list and are ignored.
                bool first = false;
                // Find the PI Configuration
                foreach (var obj in deleteRecords.OfType<PIConfiguration>())
                {
                    // We want only the first PI Configuration
                    if (first == false)
                    {
                        // If no OSIPI adapter is among the default records, nothing is converted,
                        // but the flag is still set.
                        if (piAdapter.IsNotNull())
                        {
                            piAdapter.ServerName = obj.PISystemName;
                            piAdapter.DatabaseName = obj.PIAFDatabase;
                            piAdapter.IsActive = true;
                            // This adapter is later moved from the updated list to the delete list
                            // by UpdateToAdapterDeviceFormat, after its server and database names
                            // have been read into the new device definitions.
                            updatedBackupRecords.Add(piAdapter);
                            Log.AtInfo("Converting PiConfiguration record to AdapterDatabase: " + piAdapter.ServerName + " DB: " + piAdapter.DatabaseName);
                        }
                        first = true;
                    }
                }
            }

            // Fills in missing rack collection fields before conversion, because the conversion
            // branches on DeviceType and reads XCDatabaseName.
            foreach (var record in BackupCache.Values)
            {
                bool updateRecord = false;

                if (record is RackCollectionConfiguration rackColl)
                {
                    if (rackColl.DeviceType.IsNullOrEmpty())
                    {
                        // An empty device type defaults to SETPOINT, so the conversion below takes
                        // the setpoint branch.
                        rackColl.DeviceType = "SETPOINT";
                        updateRecord = true;
                    }

                    if (rackColl.RackName.IsNotNullOrEmpty() && rackColl.XCDatabaseName.IsNullOrEmpty())
                    {
                        // Example: RackName "Rack1" with an empty XCDatabaseName leaves both set
                        // to "Rack1".
                        rackColl.XCDatabaseName = rackColl.RackName;
                        updateRecord = true;
                    }
                }

                if (updateRecord)
                {
                    // A record may already be in the updated list. The conversion step merges by
                    // Id, so a duplicate does not create a second entry.
                    updatedBackupRecords.Add(record);
                }
            }

            // Must follow the rack defaults above, since it reads the edited cache objects.
            UpdateToAdapterDeviceFormat(defaultRecords, addRecords, updatedBackupRecords, deleteRecords);

            // Logging comes last so the output shows the final contents of every list.
            LogRecordsFromDatabase(defaultRecords, addRecords, updatedBackupRecords, deleteRecords);
        }

        /// <summary>
        /// Each record is logged inside its own try block. If one record fails to print, the error
        /// is logged and the rest are still printed. Asset attributes get a compact parent, key and
        /// value line instead of PrettyPrint.
        /// </summary>
        static void LogRecords(IList<Record> recList)
        {
            foreach (var record in recList)
            {
                try
                {
                    if (record is AssetAttribute assetAttribute)
                    {
                        Log.AtInfo("   ParentId: " + assetAttribute.ParentId + " Key: " + assetAttribute.Key + " Value: " + assetAttribute.GetValue());
                    }
                    else
                    {
                        Log.AtInfo(record.PrettyPrint());
                    }
                }
                catch (Exception ex)
                {
                    Log.AtError(ex.Message, ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Logs the count and contents of the four merge lists, then the current backup cache,
        /// between begin and end markers.
        /// </summary>
        void LogRecordsFromDatabase(IList<Record> defaultRecords, IList<Record> addRecords, IList<Record> updateRecords, IList<Record> deleteRecords)
        {
            Log.AtInfo("________________ Adapter Database Records Begin ________________ ");

            Log.AtInfo("Default record count: " + defaultRecords.Count);
            LogRecords(defaultRecords);

            Log.AtInfo("Added record count: " + addRecords.Count);
            LogRecords(addRecords);

            Log.AtInfo("Updated record count: " + updateRecords.Count);
            LogRecords(updateRecords);

            Log.AtInfo("Deleted record count: " + deleteRecords.Count);
            LogRecords(deleteRecords);

            Log.AtInfo("Current record count: " + BackupCache.Count);
            LogRecords(BackupCache.Values.ToList());

            Log.AtInfo("________________ Adapter Database Records End ________________ ");
        }
        /// <summary>
        /// Builds one merged view of the records, then replaces the old rack and database records
        /// with new adapter devices. New records go to addRecords, and the old ones are moved to
        /// deleteRecords.
        /// </summary>
        private void UpdateToAdapterDeviceFormat(IList<Record> defaultRecords, IList<Record> addRecords, IList<Record> updatedBackupRecords, IList<Record> deleteRecords)
        {
            // The first record seen for each Id wins. Priority is updated records, then cached
            // records, then added records, then defaults, so an updated copy hides the cached one.
            List<Record> records = new List<Record>();

            // add the updated backup records and unchanged backup records
            foreach (var rec in updatedBackupRecords)
            {
                if (records.All(r => r.Id != rec.Id))
                {
                    records.Add(rec);
                }
            }

            foreach (Record rec in BackupCache.Values)
            {
                if (records.All(r => r.Id != rec.Id))
                {
                    records.Add(rec);
                }
            }

            // add the add records
            foreach (var rec in addRecords)
            {
                if (records.All(r => r.Id != rec.Id))
                {
                    records.Add(rec);
                }
            }

            // add the default records
            foreach (var rec in defaultRecords)
            {
                if (records.All(r => r.Id != rec.Id))
                {
                    records.Add(rec);
                }
            }

            // Each typed list keeps the merge order, so FirstOrDefault below prefers updated
            // records.
            var dbAdapters = records.OfType<AdapterDatabase>().ToList();
            var rackCollections = records.OfType<RackCollectionConfiguration>().ToList();
            var rackJobConfigurations = records.OfType<RackJobConfiguration>().ToList();
            var adapterDevices = records.OfType<AdapterDevice>().ToList();
            var rackComponentStatuses = records.OfType<RackComponentStatus>().ToList();

            // get the most recent database locations
            var piAdapter = dbAdapters.FirstOrDefault(dest => dest.DatabaseType == DatabaseType.OSIPI);
            // Each database type uses only its first adapter. Any further adapters of that type
            // are still deleted below.
            var xcAdapter = dbAdapters.FirstOrDefault(dest => dest.DatabaseType == DatabaseType.CMSFILE);
            var argosAdapter = dbAdapters.FirstOrDefault(dest => dest.DatabaseType == DatabaseType.REMOTE);
            var piServerAdapter = dbAdapters.FirstOrDefault(dest => dest.DatabaseType == DatabaseType.PISERVER);

            // A missing adapter yields empty names and inactive flags instead of a null access.
            string piServerName = piAdapter.IsNotNull() ? piAdapter.ServerName : string.Empty;
            string piDatabaseName = piAdapter.IsNotNull() ? piAdapter.DatabaseName : string.Empty;
            // The server name passed on as argosServerName comes from the PISERVER adapter, not
            // the REMOTE one.
            string argosServerName = piServerAdapter.IsNotNull() ? piServerAdapter.ServerName : string.Empty;

            bool isPiActive = piAdapter.IsNotNull() && piAdapter.IsActive;

            string xcDbName = xcAdapter.IsNotNull() ? xcAdapter.DatabaseName : string.Empty;
            bool isXcActive = xcAdapter.IsNotNull() && xcAdapter.IsActive;

            bool isRemoteServerActive = argosAdapter.IsNotNull() && argosAdapter.IsActive;

            // convert old rack collections to adapter devices, this will convert setpoint characteristics and, import/export records.
            // those records are subsequently removed from the old list as they are added here.
            foreach (var rack in rackCollections)
            {
                // One id is shared by the device's attribute records and its AdapterDevice record.
                var guid = Guid<IAsset>.NewGuid();
                // First throws if no rack job configuration has this rack's Id as
                // RackConfigurationId.
                var rackJobConfig = rackJobConfigurations.First(coll => coll.RackConfigurationId == rack.Id);

                IList<AssetAttribute> device = new List<AssetAttribute>();

                // The device type is matched by exact, case-sensitive string. An unmatched type
                // adds no attributes, but an AdapterDevice record is still created for it.
                if (rack.DeviceType == "SETPOINT")
                {
                    // Set-time is enabled when the rack job does not suppress it. The rack's own
                    // database names are passed next to the adapter-wide ones.
                    var setpointDevice = new DeviceDefinitionSetpoint(rack.RackName, rack.IPAddress, rack.Port, piServerName, piDatabaseName, rack.PIServerName, isPiActive, xcDbName, rack.XCDatabaseName, isXcActive, string.Empty, string.Empty, rack.XCDatabaseName, false, isRemoteServerActive, rackJobConfig.IsCollecting)
                    {
                        Migration = true,
                        AfRootName = rack.RackRootName,
                        IsAdaptiveCompressionEnabled = rackJobConfig.IsAdaptiveCompression,
                        IsReadFromHdEnabled = rack.IsReadFromHDEnabled,
                        IsSetTimeEnabled = !rackJobConfig.IsSetRackTimeSuppressed,
                        IsTestStandMode = rack.IsJobAware,
                        PiAlias = rack.AFRackAlias
                        
                    };
                    device.Append(setpointDevice.Get(guid));
                }
                else if (rack.DeviceType == "IMPORT")
                {
                    var importDevice = new DeviceDefinitionAFImporter(piServerName, piDatabaseName, argosServerName, rack.XCDatabaseName, true, rackJobConfig.IsCollecting);
                    device.Append(importDevice.Get(guid));
                }
                else if (rack.DeviceType == "EXPORT")
                {
                    // The XC database path is split for the exporter. For example,
                    // "C:\data\rack1.xc" gives the directory "C:\data" and the name "rack1".
                    var exportDevice = new DeviceDefinitionHDExporter(rack.RackName, System.IO.Path.GetDirectoryName(rack.XCDatabaseName), System.IO.Path.GetFileNameWithoutExtension(rack.XCDatabaseName), true, rackJobConfig.IsCollecting)
                    {
                        IpAddress = rack.IPAddress,
                        Port = rack.Port
                    };
                    device.Append(exportDevice.Get(guid));
                }
                else if (rack.DeviceType == "PISYSTEM")
                {
                    // The service devices are created only once. The first PISYSTEM rack adds an
                    // AdapterDevice with that type to adapterDevices, so a second PISYSTEM rack
                    // gets an AdapterDevice but no service attributes.
                    if (adapterDevices.All(dev => dev.DeviceType != "PISYSTEM"))
                    {
                        var spectralBandDevice = new DeviceDefinitionSpectralBandService(piServerName, piDatabaseName, true, true);
                        var recipDevice = new DeviceDefinitionRecipService(piServerName, piDatabaseName, true, true);

                        // Both services are written under the same id.
                        device.Append(spectralBandDevice.Get(guid));
                        device.Append(recipDevice.Get(guid));
                    }
                }

                // Added to adapterDevices as well, so the PISYSTEM and Preference checks can see
                // devices created in this loop.
                var adapterDevice = new AdapterDevice{Id = (Guid)guid, DeviceType = rack.DeviceType};
                addRecords.Add(adapterDevice);
                adapterDevices.Add(adapterDevice);
                addRecords.Append(device);
            }

            // check there are no adapter devices that have a Preference DeviceType when migrating
            if (adapterDevices.All(dev => dev.DeviceTypeEnum != DeviceType.Preference) && dbAdapters.Any())
            {
                // A preference device is created only if no adapter device already has the
                // Preference type and at least one database adapter exists. Its flags combine all
                // racks: any adaptive-compression job enables it, any set-time suppression turns
                // set-time off, and any job-aware rack turns on test-stand mode.
                bool isAdaptiveExceptionDevEnabled = rackJobConfigurations.Any(c => c.IsAdaptiveCompression);
                bool isSetTimeSuppressed = rackJobConfigurations.Any(c => c.IsSetRackTimeSuppressed);
                bool isTestStandMode = rackCollections.Any(r => r.IsJobAware);

                var device = new DeviceDefinitionPreference(piServerName, piDatabaseName, argosServerName, isPiActive, xcDbName, isXcActive, string.Empty, string.Empty, false, isRemoteServerActive)
                {
                    IsAdaptiveExceptionDeviationEnabled = isAdaptiveExceptionDevEnabled,
                    IsSetTimeEnabled = !isSetTimeSuppressed,
                    IsTestStandMode = isTestStandMode
                };

                // The preference device gets its own id, separate from every rack device.
                var guid = Guid<IAsset>.NewGuid();
                addRecords.Add(new AdapterDevice {Id = (Guid)guid, DeviceTypeEnum = DeviceType.Preference});
                addRecords.Append(device.Get(guid));
            }

            // delete all the old records and the updating records for the old database items
            foreach (var rec in dbAdapters)
            {
                // The old records are taken out of the updated list so they are deleted rather
                // than saved. This includes the adapter that MergeLocal edited earlier.
                updatedBackupRecords.Remove(rec);
                deleteRecords.Add(rec);
            }

            foreach (var rec in rackCollections)
            {
                // Rack collections are deleted once their settings have been copied into the new
                // devices.
                updatedBackupRecords.Remove(rec);
                deleteRecords.Add(rec);
            }

            foreach (var rec in rackJobConfigurations)
            {
                // Rack job configurations were only a source of per-rack flags and are removed as
                // well.
                updatedBackupRecords.Remove(rec);
                deleteRecords.Add(rec);
            }

            foreach (var rec in rackComponentStatuses)
            {
                // Rack component statuses are not converted. They are only deleted.
                updatedBackupRecords.Remove(rec);
                deleteRecords.Add(rec);
            }
        }
    }
}
