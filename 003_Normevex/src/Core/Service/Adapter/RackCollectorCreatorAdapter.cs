/*
 * Builds and tears down rack collectors for devices described by AdapterDeviceRecordView. Create
 * picks an offline collector, which only has a status poller, or an online one whose
 * DeviceProtocols come from the device factory matching the device type. The online path creates
 * two pollers, a RackBuffer, a CMS history database and writer, a BufferedRackAdapter and a
 * RackCollectorOnline, then records all of them in hostMap under the device id. Update and Destroy
 * find racks through that map, so they only reach online collectors. Destroy removes an entry and
 * then shuts down its parts in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Normevex.Core.Client;
using Normevex.Core.Collection;
using Normevex.Core.Domain.CMS;
using Normevex.CoreDisplay.Adapter;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Threading;

namespace Normevex.Core.Service.Adapter
{
	/// <summary>
	/// Handles the life of the raw connection to the adapter
	/// </summary>
	public class RackCollectorCreatorAdapter : IDeviceCollectorCreator
	{
		/// <summary>
		/// Device id to the parts of one online rack; it is filled only at the end of
		/// CreateOnlineDeviceCollector and emptied by Destroy.
		/// </summary>
		IDictionary<Guid, AdapterRemotingItems> hostMap = new Dictionary<Guid, AdapterRemotingItems>();

		/// <summary>
		/// Both rates are in milliseconds: the heartbeat goes to the BufferedRackAdapter, and the
		/// collection rate drives both rack pollers and the offline status poller.
		/// </summary>
		int rackHeartbeatRate;
		int collectionRate;
		IList<IServiceCollectorCreator> collectorCreatorList;
		IList<IDeviceFactory> deviceFactoryList;
		IStore rackConfigStore;
		IServiceComponentStatusService statusService;
		IServiceComponentStatusEvents statusEvents;
		/// <summary>
		/// The name-time helper goes to the history writer and database; the content-time helper
		/// goes to the RackBuffer and the database.
		/// </summary>
		IFileTimeHelper fileNameTimeService;
		IFileTimeHelper fileContentTimeService;
        IExceptionDeviationHelper excDevHelper;
        ITransientDetection transDet;

		/// <summary>
		/// Constructs a new object
		/// </summary>
		/// <param name="heartbeatRateMs">Milliseconds to wait before sending a ping to see if the unit is still alive</param>
		/// <param name="collectionRateMs">Milliseconds to wait before getting new alarms and event states from the unit</param>
		public RackCollectorCreatorAdapter(IEnumerable<IDeviceFactory> deviceFactories, IEnumerable<IServiceCollectorCreator> collectorCreators, IStore configurationStore,
			IServiceComponentStatusService statusService, IServiceComponentStatusEvents statusEvents, 
			IFileTimeHelper fileNameTime, IFileTimeHelper fileContentTime, IExceptionDeviationHelper excDeviationHelper, ITransientDetection transientDetector,
            int heartbeatRateMs, int collectionRateMs)
		{
			this.fileNameTimeService = fileNameTime;
			this.fileContentTimeService = fileContentTime;
			this.rackHeartbeatRate = heartbeatRateMs;
			this.collectionRate = collectionRateMs;
			this.rackConfigStore = configurationStore;
			this.statusService = statusService;
			this.statusEvents = statusEvents;
			this.excDevHelper = excDeviationHelper;
			this.transDet = transientDetector;
			// Null factories and creators are dropped, and the enumerables are copied into lists
			// here, so later changes to the sources are not seen.
			deviceFactoryList = deviceFactories.Where(df => df.IsNotNull()).ToList();
			collectorCreatorList = collectorCreators.Where(cc => cc.IsNotNull()).ToList();
			// These defaults are copied into each RackBuffer and BufferedRackAdapter when it is
			// created, so changing a property later affects only racks created afterwards.
			MaxMinutesToBuffer = 1;
			AdaptiveRecalculationRateInMinutes = 1;
			AdaptiveTargetSamplesPerMinute = 60;
			IsRemotingEnabled = true;
			SyncTimeEnabled = true;
		}

		public bool IsRemotingEnabled { get; set; }

        /// <summary>
        /// Max number of minutes from the database to read 
        /// </summary>
		public int MaxMinutesToBuffer { get; set; }
        /// <summary>
        /// Acts as a global gate: a rack syncs time only when this flag and the device's
        /// SetTimeEnabled value are both true.
        /// </summary>
        public bool SyncTimeEnabled { get; set; }
        public bool UseExceptionDeviation { get; set; }
        public int AdaptiveRecalculationRateInMinutes { get; set; }
        public int AdaptiveTargetSamplesPerMinute { get; set; }

		/// <summary>
		/// An unknown id does nothing. The entry is removed before any disposal, so the id is gone
		/// from the map even if a Dispose below throws.
		/// </summary>
		public void Destroy(Guid rackId)
		{
			try
			{
				AdapterRemotingItems rackItems = null;
				if (hostMap.TryGetValue(rackId, out rackItems))
				{
					hostMap.Remove(rackId);

					// Later Dispose calls are skipped if an earlier one throws, because a single
					// catch covers the whole block.
					// The collectors stop (and write) and the rack is stopped while its connections
					// are still open; closed first, the rack's time request waits out its timeout.
					rackItems.rackCollector.Dispose();
					rackItems.deviceProtocols.Dispose();
					rackItems.bufferedRack.Stop();
					// The pollers are disposed last, after the rack that runs on them has been
					// stopped.
					rackItems.dataCollectionPoller.Dispose();
					rackItems.collectionPoller.Dispose();
				}
			}
			catch (Exception ex)
			{
				ex.Log("Failed to destroy rack");
			}
		}

		/// <summary>
		/// A null device or an id not in hostMap is ignored, which includes every offline
		/// collector.
		/// </summary>
		public void Update(Guid serviceId, AdapterDeviceRecordView device)
		{
			AdapterRemotingItems rackItems = null;
			if (device.IsNotNull() && hostMap.TryGetValue(device.Id, out rackItems))
			{
				// Convert.ToBoolean turns a null field into false.
				bool setTimeEnabled = Convert.ToBoolean(device["SetTimeEnabled"]);

				// Only a BufferedRackAdapter takes the flag. The effective value is
				// SyncTimeEnabled AND setTimeEnabled: with the global flag false the result is
				// false whatever the device says, and with it true the device value decides.
				if (rackItems.bufferedRack is BufferedRackAdapter)
				{
					((BufferedRackAdapter)rackItems.bufferedRack).SyncTimeEnabled = !SyncTimeEnabled ? false : setTimeEnabled;
				}
			}
		}

		/// <summary>
		/// Returns null and logs an error when the id is already in hostMap. The device itself must
		/// not be null, because device.Id is read first.
		/// </summary>
		public IDeviceCollector Create(AdapterDeviceRecordView device)
		{
			IDeviceCollector newRc = null;
			if (hostMap.ContainsKey(device.Id) == true)
			{
				Log.AtError("Device already exists: " + device.Id);
			}
			else
			{
				IDeviceCollector rack;
				// This device flag alone decides between the online path, which needs protocols,
				// and the offline path.
				bool deviceNeedsProtocols = Convert.ToBoolean(device["DeviceNeedsConnectionProtocols"]);
				if (deviceNeedsProtocols)
				{
					// Takes the first factory whose Description() equals the name of the device's
					// DeviceTypeEnum, compared ignoring case.
					IDeviceFactory df = this.deviceFactoryList.FirstOrDefault(new Func<IDeviceFactory, bool>(factory => { return 0 == string.Compare(factory.Description(), device.Device.DeviceTypeEnum.ToString(), true); }));

					DeviceProtocols protocols = null;
					string ipAddress = device["DeviceIPAddress"].ToString();
					int port = Convert.ToInt32(device["DevicePort"]);
					protocols = df.CreateVc8k(device.Id, ipAddress, port);

					// The exception leaves Create uncaught, and nothing has been added to hostMap
					// by this point.
					if (protocols.IsNull())
					{
						throw new InvalidRackConfigurationException(ipAddress, "Failed to create device protocols");
					}

					rack = CreateOnlineDeviceCollector(protocols, device);
				}
				else
				{
					rack = CreateOfflineDeviceCollector(device);
				}
				newRc = rack;
			}
			return newRc;
		}

		/// <summary>
		/// Starts a status poller at the collection rate, named after the device. The resulting
		/// collector is not recorded in hostMap.
		/// </summary>
		protected IDeviceCollector CreateOfflineDeviceCollector(AdapterDeviceRecordView device)
		{
			IDeviceCollector newRc;

			string deviceName = device["DeviceName"].ToString();
			Poller statusPoller = new Poller(collectionRate, "Status Poller " + deviceName);
			statusPoller.Start();

			newRc = new RackCollectorOffline(device.Id, device, statusPoller, this.collectorCreatorList, this.rackConfigStore, statusService);

			return newRc;
		}

		/// <summary>
		/// The parts are built in dependency order: pollers, then the buffer, then the history
		/// database, then the buffered rack, and finally the collector that uses them all.
		/// </summary>
		protected IDeviceCollector CreateOnlineDeviceCollector(DeviceProtocols protocols, AdapterDeviceRecordView device)
		{
			IDeviceCollectorOnline newRc;
			AdapterRemotingItems rackItems = new AdapterRemotingItems();


			string ipAddress = device["DeviceIPAddress"].ToString();
			object xcFileDatabaseName = device["XCFileDatabaseName"];
			object hdFileDatabaseName = device["HDFileDatabaseName"];
			// Prefers XCFileDatabaseName, then HDFileDatabaseName, then an empty string. For
			// example, a null XC value and an HD value of "abc" give "abc".
			string databaseName = xcFileDatabaseName.IsNotNull() ? xcFileDatabaseName.ToString() : hdFileDatabaseName.IsNotNull() ? hdFileDatabaseName.ToString() : string.Empty;

			string deviceName = device["DeviceName"].ToString();
			bool collectionEnabled = Convert.ToBoolean(device["CollectionEnabled"]);
			bool setTimeEnabled = Convert.ToBoolean(device["SetTimeEnabled"]);


			rackItems.ipAddress = ipAddress.FormatIpAddress();
			rackItems.dataCollectionPoller = new DisposablePoller(collectionRate, "DataCollection: " + rackItems.ipAddress);
			rackItems.collectionPoller = new DisposablePoller(collectionRate, "Rack: " + rackItems.ipAddress);
			// Both pollers are running before the rack objects that are scheduled on them exist.
			rackItems.collectionPoller.Start();
			rackItems.dataCollectionPoller.Start();

            // The buffer gets its own poller of 3600000 ms, which is one hour. That poller is not
            // stored in rackItems.
            rackItems.rackBuffer = new RackBuffer(new Poller(3600000, "DataTime Poller"), fileContentTimeService, excDevHelper, transDet) 
            { 
                MaxMinutesToBuffer = this.MaxMinutesToBuffer,
                UseExceptionDeviation = this.UseExceptionDeviation,
                AdaptiveRecalculationRateInMinutes = this.AdaptiveRecalculationRateInMinutes,
                AdaptiveTargetSamplesPerMinute = this.AdaptiveTargetSamplesPerMinute
            };

			// The buffer is started before the database and the rack that read from it or write
			// into it.
			rackItems.rackBuffer.Start();

			rackItems.deviceProtocols = protocols;

			//Uses #SetpointFileConversion to create local history database.
            Log.AtInfo("Creating CMS Database (Adp): " + databaseName);
			rackItems.remoteCMSDatabaseWriter = new CMSHistoricalDatabaseWriter(fileNameTimeService, false, "Remote Writer: ");
			// The database reads through rackBuffer and writes history through the writer created
			// just above.
			rackItems.remoteCMSDatabase = new CMSDatabase(rackItems.rackBuffer, fileNameTimeService, fileContentTimeService, rackItems.remoteCMSDatabaseWriter, new Service.Adapter.File.ArchiveReaderCreator(), "Remote Reader: " + databaseName);

			rackItems.remoteCMSDatabase.Start();
			
			// The one RackBuffer fills all four buffer parameters. The rack starts in the Created
			// state when collection is enabled, and in Stopped otherwise.
			rackItems.bufferedRack = new BufferedRackAdapter(device.Id, rackItems.deviceProtocols, rackItems.rackBuffer, rackItems.rackBuffer, rackItems.rackBuffer, rackItems.rackBuffer, excDevHelper, transDet, (collectionEnabled ? RackConfigurationState.Created : RackConfigurationState.Stopped), rackItems.dataCollectionPoller, rackHeartbeatRate) 
			{ 
				MaxMinutesToBuffer = this.MaxMinutesToBuffer,
				IPAddress = rackItems.ipAddress,
				SyncTimeEnabled = !SyncTimeEnabled ? false : setTimeEnabled
			};
			
			Log.AtInfo("Creating rack: " + ipAddress + " Id: " + device.Id);
			rackItems.rackCollector = new RackCollectorOnline(device.Id, collectorCreatorList, rackItems.bufferedRack, rackConfigStore, statusService, statusEvents, rackItems.collectionPoller, rackItems.rackBuffer, rackItems.rackBuffer, rackItems.remoteCMSDatabase, rackItems.remoteCMSDatabaseWriter, device);
			// Only when collection is enabled are the buffered rack and then the collector
			// started. A disabled device is still built and stored.
			if (collectionEnabled)
			{
				rackItems.bufferedRack.Start();
				rackItems.rackCollector.StartRack();
			}

			// The device configuration is applied whether or not collection was started.
			rackItems.rackCollector.Update(device);
			// The rack is recorded only after every part has been built, so a repeated Create for
			// this id from now on returns null.
			hostMap[device.Id] = rackItems;

			Log.AtInfo("Adding rack collector: " + deviceName + " IP: " + ipAddress);

			newRc = rackItems.rackCollector;

			return newRc;
		}
	}

	/// <summary>
	/// Holds every part of one online rack, so that Destroy can shut them down together.
	/// </summary>
	public class AdapterRemotingItems
	{
		public DeviceProtocols deviceProtocols { get; set; }

		public IDisposablePoller collectionPoller { get; set; }

		public IDisposablePoller dataCollectionPoller { get; set; }

		public string ipAddress { get; set; }

		public RackBuffer rackBuffer { get; set; }

		public BufferedRack bufferedRack { get; set; }

		public IDeviceCollectorOnline rackCollector { get; set; }

		public CMSDatabase remoteCMSDatabase { get; set; }

		public CMSHistoricalDatabaseWriter remoteCMSDatabaseWriter { get; set; }
	}

}
