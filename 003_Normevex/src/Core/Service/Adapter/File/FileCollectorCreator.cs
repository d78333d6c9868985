/*
 * Builds the file-based collectors for racks whose destination is a CMSFILE database. Create
 * matches the destination's server name against the configured drive folders and points that drive
 * at the destination's database name. It then wires a FileCollector to either the supplied online
 * writer or a locally built historical writer. The drives, time helpers and detectors are held
 * from construction and shared by every collector this instance creates, so a drive's FolderPath
 * holds whichever destination was set last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Service;
using Normevex.Core.Adapter;
using Normevex.Core.Collection;
using Normevex.Core.Domain.Sys;

namespace Normevex.Core.Service.Adapter.File
{
    public class FileCollectorCreator : ICollectorCreator
    {
        readonly IFileTimeHelper fileNameTimeHelper;
        readonly IFileTimeHelper fileContentTimeHelper;
        readonly IExceptionDeviationHelper exceptionDevHelper;
        readonly ITransientDetection transientDetHelper;
        /// <summary>
        /// The constructor replaces this initializer with a copy that holds only the non-null
        /// drives.
        /// </summary>
        readonly IList<IDriveFolder> drives = new List<IDriveFolder>();
        readonly IDataTime dataTime;
        readonly ISDCardState driveState;
        readonly int writeRate;
        readonly int stateMachineRate; 

        public bool IsRemotingEnabled { get; set; }
        public double CorruptDataPercentage { get; set; }

        /// <summary>
        /// These settings are copied onto each collector when it is built, so later changes do not
        /// reach collectors already created.
        /// </summary>
        public bool UseAvailableFreeSpaceMBThreshold { get; set; } 
        public int AvailableFreeSpaceMBThreshold { get; set; }
        public int AvailableFreeSpacePercentThreshold { get; set; }
        public bool UseExceptionDeviation { get; set; }
        readonly IOverrangeDetector overrangeDetector;

        protected IDictionary<string, Action<string, DateTime>> collectorEventMap =
		     new Dictionary<string, Action<string, DateTime>>();

        public FileCollectorCreator(IFileTimeHelper fileTimeHelper, IFileTimeHelper fileContentTime, 
			int writeFileRateMinutes, int stateRateMs, IEnumerable<IDriveFolder> drives, IDataTime timestampOrigin, 
			ISDCardState sdCardState, IExceptionDeviationHelper excDevHelper, ITransientDetection transDetHelper, 
			IOverrangeDetector overrangeDetector)
        {
            // Only the two time helpers are checked here; the other dependencies are stored as
            // given, and a null drives sequence fails in the Where call below.
            Extensions.PreconditionExtensions.Throws<NullReferenceException>(Extensions.PreconditionExtensions.IsNull(fileTimeHelper), 
                "Did not provide file time helper"); 
            Extensions.PreconditionExtensions.Throws<NullReferenceException>(Extensions.PreconditionExtensions.IsNull(fileContentTime), 
                "Did not provide file time helper");  
            fileNameTimeHelper = fileTimeHelper; 
            fileContentTimeHelper = fileContentTime; 
            exceptionDevHelper = excDevHelper; 
            transientDetHelper = transDetHelper; 
            writeRate = writeFileRateMinutes; 
            this.drives = drives.Where(drive => drive.IsNotNull()).ToList();
            dataTime = timestampOrigin;
            driveState = sdCardState; 
            IsRemotingEnabled = true; 
            stateMachineRate = stateRateMs;
            this.overrangeDetector = overrangeDetector;
        }
        
        public bool IsSupported(Guid rackId, AdapterDatabase destination, IList<AdapterDatabase> matchingDestinations)
        {
            // Only the destination type decides support; the rack id and matching destinations are
            // not consulted.
            return destination.DatabaseType == DatabaseType.CMSFILE; 
        }

        public int GetCollectorCount(RackCollectionConfiguration rackConfiguration)
        {
            // Fixed at one, even though Create returns an empty list for offline racks or when no
            // drive matches.
            return 1; 
        }

        public IList<ICollector> Create(AdapterDatabase destination, IList<AdapterDatabase> matchingDestinations, RackCollectionConfiguration rackConfiguration, RackJobConfiguration rackCollectionInfo, ISetpointRackRecord dataRecordService, ISetpointRackRecordEvents dataRecordEvents, IBufferedDataWriter onlineStorageDataWriter, IBufferedDataRetrieval onlineStorageDataReader, ISetpointRackBufferEvents bufferEvents)
        {
            var collectors = new List<ICollector>();
				try 
				{
					// Drive type is matched case-insensitively against the server name, so
					// ServerName "hd" selects a drive whose Type is "HD"; with no match, drive is
					// null and nothing is created.
					var drive = drives.FirstOrDefault(d => String.Compare(d.Type, destination.ServerName, true) == 0);
					if (!rackConfiguration.IsOfflineRack && drive.IsNotNull()) 
					{
						// This mutates the shared drive object, so every collector holding this
						// drive sees the new folder.
						drive.FolderPath = destination.DatabaseName;
						var isRemote = IsRemotingSupported(drive.Type);
						var databaseWriter = onlineStorageDataWriter; 
						var databaseReader = onlineStorageDataReader; 
						// The supplied writer is kept only for HD or XC drives, and only when it
						// is non-null; otherwise a local writer named "Local Writer" plus the
						// drive type is made. The reader is passed on unchanged either way.
						if (!isRemote || Extensions.PreconditionExtensions.IsNull(databaseWriter))
						{
							databaseWriter = new CMSHistoricalDatabaseWriter(fileNameTimeHelper, 
                                "Local Writer" + drive.Type);
						}
						Log.AtInfo("File Creator: " + destination.ServerName + " Folder: " + destination.DatabaseName +
                            " Writer DB: " + databaseWriter.DatabaseName + " Drive type: " + drive.Type);
                        // This comparison is case-sensitive, unlike IsRemotingSupported, so only a
                        // Type of exactly "HD" gets the overrange detector and every other drive
                        // gets null.
                        var overrangeDetector = drive.Type == "HD" ? this.overrangeDetector : null;

						// A rack that is collecting starts in the Created state, otherwise
						// Stopped, passed as the enum's numeric value.
						var fileCollector = new FileCollector(rackConfiguration.Id, databaseWriter,
							databaseReader, 
							fileNameTimeHelper, fileContentTimeHelper, dataTime, 
							dataRecordService, dataRecordEvents,
							stateMachineRate, writeRate,
							exceptionDevHelper, transientDetHelper, drive, driveState, 
							rackCollectionInfo.IsCollecting ? 
                                Convert.ToUInt32(RackConfigurationState.Created) : 
                                Convert.ToUInt32(RackConfigurationState.Stopped), 
                            overrangeDetector)
						{ //line splits for readability
							IsAdaptiveCompression = rackCollectionInfo.IsAdaptiveCompression, 
							RackConfiguration = rackConfiguration, 
							UseAvailableFreeSpaceMBThreshold = UseAvailableFreeSpaceMBThreshold, 
							AvailableFreeSpaceMBThreshold = AvailableFreeSpaceMBThreshold,
							AvailableFreeSpacePercentThreshold = AvailableFreeSpacePercentThreshold,
							UseExceptionDeviation = UseExceptionDeviation
						};

						collectors.Add(fileCollector);
					} 
				}
				catch (Exception e)
				{
					// Any exception while building is logged, and the list is returned empty
					// instead of the error propagating.
					e.Log("Failed to create file collector");  
				}
            return collectors; 
        }

        protected bool IsRemotingSupported(string folderType)
        {
            // The check is case-insensitive, so "hd", "Hd", "XC" and "xc" all count as
            // remote-capable.
            var retValue = String.Compare(folderType, "HD", true) == 0 || String.Compare(folderType, "XC", true) == 0;

            return retValue;
        }
    }
}
