/*
 * Creates RackCollectorOnline instances for front-panel devices. All of them share the single
 * BufferedRackFrontPanel, poller, buffer, buffer events and data time given to the constructor;
 * each Create adds its own CMS history database and writer. Collectors are kept in hostMap by
 * device id, Destroy disposes and removes them, and Update does nothing. The remoting flags are
 * copied onto each collector when it is created.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Normevex.Core.Client;
using Normevex.Core.Collection;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Service.Adapter
{
	/// <summary>
	/// Handles the life of the raw connection to the adapter
	/// </summary>
	public class RackCollectorCreatorFrontPanel : IDeviceCollectorCreator
	{
		/// <summary>
		/// Device id to the collector created for it; it is used to reject repeated ids and to find
		/// collectors for Destroy.
		/// </summary>
		IDictionary<Guid, IDeviceCollector> hostMap = new Dictionary<Guid, IDeviceCollector>();


		/// <summary>
		/// These dependencies are shared by every collector this creator builds, not created per
		/// device.
		/// </summary>
		BufferedRackFrontPanel bufferedRack;
		IList<IServiceCollectorCreator> collectorCreatorList = new List<IServiceCollectorCreator>();
		IStore rackConfigStore;
		IPoller poller;
		IBufferedDataRetrieval rackBuffer;
		ISetpointRackBufferEvents rackBufferEvents;
		IDataTime dataTime;

		int rackHeartbeatRate;
		IFileTimeHelper fileNameTimeService;
		IFileTimeHelper fileContentTimeService;


        public RackCollectorCreatorFrontPanel(IEnumerable<IServiceCollectorCreator> collectorCreators, 
                                                BufferedRackFrontPanel bufferedRack, 
                                                IStore rackStore, 
                                                IPoller poller,
                                                IBufferedDataRetrieval rackBuffer,
                                                ISetpointRackBufferEvents rackBufferEvents,
                                                IDataTime dataTime,
                                                IFileTimeHelper fileNameTime, 
                                                IFileTimeHelper fileContentTime,
                                                int heartBeat)
        {
            // Null creators are removed, and the rest are copied into a list at construction.
            this.collectorCreatorList = collectorCreators.Where(cc => cc.IsNotNull()).ToList();
            this.bufferedRack = bufferedRack;
            this.rackConfigStore = rackStore;
            this.poller = poller;


            this.rackBuffer = rackBuffer;
            this.rackBufferEvents = rackBufferEvents;
            this.dataTime = dataTime;

            this.rackHeartbeatRate = heartBeat;
            this.fileNameTimeService = fileNameTime;
            this.fileContentTimeService = fileContentTime;           
        }

		/// <summary>
		/// Both flags are read only inside Create, so a change affects only collectors created
		/// afterwards.
		/// </summary>
		public bool IsAllowedToRemote { get; set; }
        public bool IsAllowedToRemoteConfig { get; set; }

		/// <summary>
		/// Dispose runs before Remove: if Dispose throws, the entry stays in hostMap and the error
		/// is only logged.
		/// </summary>
		public void Destroy(Guid rackId)
		{
			try
			{
				IDeviceCollector rack = null;
				if (hostMap.TryGetValue(rackId, out rack))
				{
					rack.Dispose();
					hostMap.Remove(rackId);
				}
			}
			catch (Exception ex)
			{ ex.Log("Failed to destroy rack"); }
		}

		/// <summary>
		/// Configuration changes made after creation are not applied through this creator.
		/// </summary>
		public void Update(Guid serviceId, AdapterDeviceRecordView deviceConfig)
		{
		}

		/// <summary>
		/// Returns null after logging an error when the id already has a collector.
		/// </summary>
		public IDeviceCollector Create(AdapterDeviceRecordView deviceConfig)
		{
			IDeviceCollectorOnline newRc = null;

			// Each collector built below is added to hostMap, so a repeated id is found here.
			if (hostMap.ContainsKey(deviceConfig.Id) == true)
			{
				Log.AtError("Rack already exists: " + deviceConfig.Id);
			}
			else
			{
				string ipAddress = deviceConfig["DeviceIPAddress"].ToString();
				// Only the HD database name is read here, and ToString is called on it directly.
				string databaseName = deviceConfig["HDFileDatabaseName"].ToString();
				Log.AtInfo("Creating rack: " + ipAddress + " Id: " + deviceConfig.Id);

				//Uses #SetpointFileConversion to create local history database.
				CMSHistoricalDatabaseWriter hdbWriter = null;
				CMSDatabase hdbReader = null;
				Log.AtInfo("Creating CMS Database (FP): " + databaseName);
				hdbWriter = new CMSHistoricalDatabaseWriter(fileNameTimeService, false, "Remote Writer: " + databaseName);
				hdbReader = new CMSDatabase(rackBuffer, fileNameTimeService, fileContentTimeService, hdbWriter, new Service.Adapter.File.ArchiveReaderCreator(), "Remote Reader: " + databaseName);
				
				// The history database is started before the collector that uses it is built.
				hdbReader.Start();

                // Null is passed for the status service and the status events. The shared buffer
                // events and data time are passed in the two buffer positions that follow the
                // poller.
                newRc = new RackCollectorOnline(deviceConfig.Id, collectorCreatorList, 
                    bufferedRack, rackConfigStore, null, null, poller,
                    rackBufferEvents, dataTime,
                    hdbReader, hdbWriter, deviceConfig) { IsAllowedToRemote = this.IsAllowedToRemote, IsAllowedToRemoteConfig = this.IsAllowedToRemoteConfig };
                                
				// The configuration is applied before the collector is stored and returned.
				newRc.Update(deviceConfig);
				hostMap[deviceConfig.Id] = newRc;
			}
			return newRc;
		}
	}

}
