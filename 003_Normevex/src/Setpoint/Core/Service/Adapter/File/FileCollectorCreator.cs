/*
 * Decides which data collectors a rack device gets and builds them. For each of the type codes SD,
 * HD, XC and DD, Create reads per-type settings from the device record. DD yields a
 * DataDiodeCollector, and the other codes yield a FileCollector bound to the matching drive
 * folder, with a writer and reader chosen per drive. Helpers given to the constructor and the
 * public tuning properties set before Create are copied onto every collector built.
 * GetSupportedCollectorIds reports which type codes are active for a device without building
 * anything.
 */
namespace Setpoint.Core.Service.Adapter.File
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Normevex.Core;
    using Normevex.Core.Collection;
    using Normevex.Core.Domain;
    using Normevex.Core.Domain.Service;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Modules;
    using Normevex.Core.Service;
    using Normevex.Core.Service.Adapter.File;

    public class FileCollectorCreator : IServiceCollectorCreator
    {
        /// <summary>
        /// Create processes the codes in this order. Each code is also a prefix for device keys
        /// such as SDFileType, SDFileActive and SDCollectionEnabled.
        /// </summary>
        private readonly IList<string> typesSupported = new List<string> { "SD", "HD", "XC", "DD" };

        private readonly IFileTimeHelper fileNameTimeHelper;
        private readonly IFileTimeHelper fileContentTimeHelper;
        private readonly IExceptionDeviationHelper exceptionDevHelper;
        private readonly ITransientDetection transientDetHelper;
        /// <summary>
        /// Drive folders with null entries removed. Create matches them to type codes
        /// case-insensitively and sets their FolderPath, so every Create call changes these same
        /// folder objects.
        /// </summary>
        private readonly IList<IDriveFolder> myDrives;
        private readonly IDataTime dataTime;
        private readonly ISDCardState driveState;
        private readonly int writeRate;
        private readonly int stateMachineRate;
        private readonly IOverrangeDetector myOverRangeDetector;

        public FileCollectorCreator(IFileTimeHelper fileTimeHelper, IFileTimeHelper fileContentTime, int writeFileRateMinutes, int stateRateMs, IEnumerable<IDriveFolder> drives, IDataTime timestampOrigin, ISDCardState sdCardState, IExceptionDeviationHelper excDevHelper, ITransientDetection transDetHelper, IOverrangeDetector overRangeDetector)
        {
            // Only the two time helpers are checked here; the other dependencies are stored as
            // given.
            fileTimeHelper.IsNull().Throws<NullReferenceException>("Did not provide file time helper");
            fileContentTime.IsNull().Throws<NullReferenceException>("Did not provide file time helper");

            this.fileNameTimeHelper = fileTimeHelper;
            this.fileContentTimeHelper = fileContentTime;
            this.exceptionDevHelper = excDevHelper;
            this.transientDetHelper = transDetHelper;
            this.writeRate = writeFileRateMinutes;
            // A null drives sequence makes Where throw ArgumentNullException. Null elements are
            // dropped, and the result is copied once, so later changes to the source list are not
            // seen.
            this.myDrives = drives.Where(drive => drive.IsNotNull()).ToList();
            this.dataTime = timestampOrigin;
            this.driveState = sdCardState;
            this.IsRemotingEnabled = true;
            this.stateMachineRate = stateRateMs;
            this.myOverRangeDetector = overRangeDetector;

            // Defaults of 1 and 60 that a caller may overwrite before Create. Being ints, they are
            // copied onto each collector at creation, so later changes do not reach collectors
            // already built.
            this.AdaptiveRecalculationRateInMinutes = 1;
            this.AdaptiveTargetSamplesPerMinute = 60;
        }

        public bool IsRemotingEnabled { get; set; }

        public double CorruptDataPercentage { get; set; }

        public bool UseAvailableFreeSpaceMbThreshold { get; set; }

        public int AvailableFreeSpaceMbThreshold { get; set; }

        public int AvailableFreeSpacePercentThreshold { get; set; }

        public bool UseExceptionDeviation { get; set; }

        public int AdaptiveRecalculationRateInMinutes { get; set; }

        public int AdaptiveTargetSamplesPerMinute { get; set; }

        public int DataDiodeFolderWritePeriodMs { get; set; }

        public bool UseDebug { get; set; }

        public bool IsSupported(Guid deviceId, AdapterDeviceRecordView device)
        {
            // Vc8000 and DataDiode devices are always accepted; SetpointConnector is accepted only
            // when UseDebug is set.
            if (device.Device.DeviceTypeEnum == DeviceType.Vc8000 || (this.UseDebug && device.Device.DeviceTypeEnum == DeviceType.SetpointConnector)
                || device.Device.DeviceTypeEnum == DeviceType.DataDiode)
            {
                return true;
            }

            return false;
        }

        public IList<ICollector> Create(AdapterDeviceRecordView device, ISetpointRackRecord dataRecordService, ISetpointRackRecordEvents dataRecordEvents, IBufferedDataWriter onlineStorageDataWriter, IBufferedDataRetrieval onlineStorageDataReader, ISetpointRackBufferEvents bufferEvents)
        {
            IList<ICollector> collectors = new List<ICollector>();

            // An unsupported device gets an empty list, never null.
            if (!this.IsSupported(device.Id, device))
            {
                return collectors;
            }

            foreach (string typeSupported in this.typesSupported)
            {
                // Null when no drive has this type. DD never uses the drive, and the other types
                // then build nothing for this code.
                IDriveFolder myDrive = this.myDrives.FirstOrDefault(d => string.Compare(d.Type, typeSupported, true, System.Globalization.CultureInfo.CurrentCulture) == 0);

                // A null setting converts to false. These reads sit outside the try below, so a
                // value Convert.ToBoolean cannot parse makes Create throw instead of skipping the
                // type.
                bool collectionEnabled = Convert.ToBoolean(device[typeSupported + "CollectionEnabled"]);
                bool adaptiveCompressionEnabled = Convert.ToBoolean(device["AdaptiveCompressionEnabled"]);

                string deviceIpAddress = device["DeviceIPAddress"].ToString().FormatIpAddress();
                bool fileActive = Convert.ToBoolean(device[typeSupported + "FileActive"]);
                object fileType = device[typeSupported + "FileType"];
                // DD needs no drive folder or writer. Like the file collectors, its state is
                // Created when collection is enabled and Stopped otherwise.
                if (typeSupported == "DD")
                {
                    if (device[typeSupported + "FileType"].IsNull())
                    {
                        continue;
                    }

                    if (!fileActive)
                    {
                        Log.AtInfo("File Creator: " + fileType + " is not active");
                        continue;
                    }

                    // Gets DataDiodeFolderWritePeriodMs rather than writeRate. Unlike
                    // FileCollector, it receives no writer, reader, drive or over-range detector.
                    var dataDiodeCollector = new Setpoint.Core.Service.Adapter.DataDiode.DataDiodeCollector(device.Id,this.fileContentTimeHelper, this.dataTime, dataRecordService, dataRecordEvents, this.stateMachineRate, this.exceptionDevHelper, this.transientDetHelper, collectionEnabled ? Convert.ToUInt32(RackConfigurationState.Created) : Convert.ToUInt32(RackConfigurationState.Stopped), deviceIpAddress, this.DataDiodeFolderWritePeriodMs)
                    {
                        IsAdaptiveCompression = adaptiveCompressionEnabled,
                        DeviceConfiguration = device,
                        UseAvailableFreeSpaceMbThreshold = this.UseAvailableFreeSpaceMbThreshold,
                        AvailableFreeSpaceMbThreshold = this.AvailableFreeSpaceMbThreshold,
                        AvailableFreeSpacePercentThreshold = this.AvailableFreeSpacePercentThreshold,
                        UseExceptionDeviation = this.UseExceptionDeviation,
                        AdaptiveRecalculationRateInMinutes = this.AdaptiveRecalculationRateInMinutes,
                        AdaptiveTargetSamplesPerMinute = this.AdaptiveTargetSamplesPerMinute
                    };

                    collectors.Add(dataDiodeCollector);
                }
                else
                {
                    if (fileType.IsNull())
                    {
                        continue;
                    }

                    if (!fileActive)
                    {
                        Log.AtInfo("File Creator: " + fileType + " is not active");
                        continue;
                    }

                    // An error while building one file collector is logged, and the loop goes on
                    // with the next type code. A null FileFolder or FileDatabaseName value is one
                    // such error.
                    try
                    {
                        string fileFolder = device[typeSupported + "FileFolder"].ToString();
                        string fileDatabaseName = device[typeSupported + "FileDatabaseName"].ToString();

                        // Starts from the shared online-storage writer and reader passed in; they
                        // are replaced below when needed.
                        IBufferedDataWriter dataWriter = onlineStorageDataWriter;
                        IBufferedDataRetrieval dataReader = onlineStorageDataReader;

                        if (myDrive.IsNotNull())
                        {
                            // Stores the device's folder on the shared drive object, so each later
                            // Create for the same type overwrites the path.
                            myDrive.FolderPath = fileFolder;
                            var remotingSupportedByDrive = IsRemotingSupported(myDrive.Type);
                            // Only HD and XC may use the writer passed in. SD gets a new local
                            // database writer and reader named after the drive type, and so do HD
                            // and XC when no writer was passed. The passed reader is replaced as
                            // well in that case.
                            if (!remotingSupportedByDrive || dataWriter.IsNull())
                            {
                                var dbWriter = new CMSHistoricalDatabaseWriter(this.fileNameTimeHelper, false, "Local Writer" + myDrive.Type);
                                var dbReader = new CMSHistoricalDatabaseReader(this.fileNameTimeHelper, this.fileContentTimeHelper, new ArchiveReaderCreator(), "DB Reader: " + myDrive.Type);

                                dataWriter = dbWriter;
                                dataReader = dbReader;
                            }

                            Log.AtInfo("File Creator: " + fileType + " Folder: " + System.IO.Path.Combine(fileFolder, fileDatabaseName) + " Writer DB: " + dataWriter.DatabaseName + " Drive type: " + myDrive.Type);

                            // The over-range detector is passed only when the drive type is
                            // exactly "HD"; every other drive gets null.
                            var collector = new FileCollector(device.Id, dataWriter, dataReader, this.fileContentTimeHelper, this.dataTime, dataRecordService, dataRecordEvents, this.stateMachineRate, this.writeRate, this.exceptionDevHelper, this.transientDetHelper, myDrive, this.driveState, collectionEnabled ? Convert.ToUInt32(RackConfigurationState.Created) : Convert.ToUInt32(RackConfigurationState.Stopped),  myDrive.Type != "HD" ? null : this.myOverRangeDetector, deviceIpAddress.FormatIpAddress())
                            {
                                IsAdaptiveCompression = adaptiveCompressionEnabled,
                                DeviceConfiguration = device,
                                UseAvailableFreeSpaceMbThreshold = this.UseAvailableFreeSpaceMbThreshold,
                                AvailableFreeSpaceMbThreshold = this.AvailableFreeSpaceMbThreshold,
                                AvailableFreeSpacePercentThreshold = this.AvailableFreeSpacePercentThreshold,
                                UseExceptionDeviation = this.UseExceptionDeviation,
                                AdaptiveRecalculationRateInMinutes = this.AdaptiveRecalculationRateInMinutes,
                                AdaptiveTargetSamplesPerMinute = this.AdaptiveTargetSamplesPerMinute
                            };

                            collectors.Add(collector);
                        }
                    }
                    catch (Exception ex)
                    {
                        ex.Log("Failed to create file collector");
                    }
                }
            }

            return collectors;
        }

        public IList<string> GetSupportedCollectorIds(AdapterDeviceRecordView device)
        {
            IList<string> collectorTypes = new List<string>();

            // Checks RackCollectionModule.SupportedDeviceTypes rather than IsSupported. A type is
            // listed when its FileType is set and FileActive is true; unlike Create, no matching
            // drive is required.
            if (RackCollectionModule.SupportedDeviceTypes.Any(x => device.Device.DeviceTypeEnum == x))
            {
                foreach (string type in this.typesSupported)
                {
                    if (device[type + "FileType"].IsNotNull() && Convert.ToBoolean(device[type + "FileActive"]))
                    {
                        collectorTypes.Add(type);
                    }
                }
            }

            return collectorTypes;
        }

        private static bool IsRemotingSupported(string folderType)
        {
            // Case-insensitive match under the current culture; only HD and XC return true.
            return string.Compare(folderType, "HD", true, System.Globalization.CultureInfo.CurrentCulture) == 0 ||
                   string.Compare(folderType, "XC", true, System.Globalization.CultureInfo.CurrentCulture) == 0;
        }
    }
}
