/*
 * Builds FileReplicatorCollector instances for rack-to-CMS-file mappings. Each collector gets its
 * own duplex channel to the rack, its own heartbeat poller and its own file connector. A collector
 * is made only for offline racks with read-from-HD enabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Normevex.Core.Client.Controls;
using Normevex.Core.Collection;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.Service;
using Normevex.Core.Interfaces;
using Normevex.Core.Services;
using Normevex.Core.Wcf;

namespace Normevex.Core.Service.Adapter.File
{
	public class FileReplicatorCollectorCreator : ICollectorCreator
	{
		public bool IsRemotingEnabled { get; set; }
		public double CorruptDataPercentage { get; set; }
		protected int pollRate = 1000;

		/// <summary>
		/// The given rate is used both as the heartbeat poller interval and as the collector's
		/// state-machine rate.
		/// </summary>
		public FileReplicatorCollectorCreator(int stateRateMs)
		{
			pollRate = stateRateMs;
		}

		/// <summary>
		/// This applies the same test as FileReplicatorCollector.IsSupportedInner: a MAPPING for
		/// this rack that points by id at a CMSFILE destination.
		/// </summary>
		public bool IsSupported(Guid rackId, AdapterDatabase destination, IList<AdapterDatabase> matchingDestinations)
		{
			bool retVal = false;

			if (destination.DatabaseType == DatabaseType.MAPPING)
			{
				Guid destRackId = Guid.Empty;

				if (Guid.TryParse(destination.ServerName, out destRackId) && destRackId == rackId)
				{
					Guid matchingDestId = Guid.Empty;

					if (Guid.TryParse(destination.DatabaseName, out matchingDestId))
					{
						AdapterDatabase matchingDestination = matchingDestinations.FirstOrDefault(dest => dest.Id == matchingDestId);

						if (matchingDestination != null)
						{
							retVal = matchingDestination.DatabaseType == DatabaseType.CMSFILE;
						}
					}
				}
			}

			return retVal;
		}

		public int GetCollectorCount(RackCollectionConfiguration rackConfiguration)
		{
			return 1;
		}

		public IList<ICollector> Create(AdapterDatabase destination, IList<AdapterDatabase> matchingDestinations, RackCollectionConfiguration rackConfiguration, RackJobConfiguration rackCollectionInfo, ISetpointRackRecord dataRecordService, ISetpointRackRecordEvents dataRecordEvents, IBufferedDataWriter onlineStorageDataWriter, IBufferedDataRetrieval onlineStorageDataReader, ISetpointRackBufferEvents bufferEvents)
		{
			IList<ICollector> collectors = new List<ICollector>();
			// Each CMSFILE destination is a candidate folder, and it is kept only if some mapping
			// links it to this rack.
			IEnumerable<AdapterDatabase> matchingFolderDestinations = matchingDestinations.Where(dest => dest.DatabaseType == DatabaseType.CMSFILE);
			
			foreach (AdapterDatabase folderDest in matchingFolderDestinations)
			{
				// A mapping is any destination whose ServerName parses to the rack id and whose
				// DatabaseName parses to the folder's id. Its database type is not checked here.
				AdapterDatabase matchingDest = matchingDestinations.FirstOrDefault(dest => { 
					bool retVal = false;
					Guid destRackId = Guid.Empty;
					Guid destFolderId = Guid.Empty;

					if (Guid.TryParse(dest.ServerName, out destRackId) && Guid.TryParse(dest.DatabaseName, out destFolderId))
					{
						retVal = destRackId == rackConfiguration.Id && destFolderId == folderDest.Id;
					}

					return retVal;
				});

				if (matchingDest != null && rackConfiguration.IsOfflineRack && rackConfiguration.IsReadFromHDEnabled)
				{
					string address = IPAddressTextBox.FormatIPAddress(rackConfiguration.IPAddress);
					// "tcpBinding" names a binding section expected in the application
					// configuration.
					var bin = new System.ServiceModel.NetTcpBinding("tcpBinding");
					var epa = new System.ServiceModel.EndpointAddress(string.Format("net.tcp://{0}:{1}/SetpointRack", address, 8001));
					// A new poller is started for every collector created, and each one runs
					// independently of the others.
					var poller = new Poller(pollRate, "Factory Heartbeat");
					poller.Start();

					var events = new SetpointRackEvents();
					var setpointRackProxy = new ChannelWrapper<ISetpointRack>(new System.ServiceModel.DuplexChannelFactory<ISetpointRack>(new System.ServiceModel.InstanceContext(events), bin, epa), events, poller, "");

					IRemoteFileTransferConnector fileTransferConnector = new RemoteFileConnector();

					// The alias is the folder name joined with the rack's XC database name, and
					// the base folder is the folder name. A collecting rack starts as Configuring,
					// otherwise as Stopped.
					collectors.Add(new FileReplicatorCollector(rackConfiguration.Id, pollRate, Path.Combine(folderDest.DatabaseName, rackConfiguration.XCDatabaseName),
						(uint)(rackCollectionInfo.IsCollecting ? RackConfigurationState.Configuring : RackConfigurationState.Stopped), 
						setpointRackProxy, fileTransferConnector, folderDest.DatabaseName) 
						{ RackConfiguration = rackConfiguration });
				}
			}
			
			return collectors;
		}
	}
}
