/*
 * Builds the single InessCollector for a rack together with the AdaptiveInessService behind it.
 * Two rates are kept apart: sendInessRate drives the service's sender poller, and collectionRate
 * drives the collector's state machine.
 */
using System;
using System.Collections.Generic;
using Normevex.Core.Collection;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.Service;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Service.Adapter.Iness
{
	public class InessCollectorCreator : ICollectorCreator
	{
		private int sendInessRate;
		private int collectionRate;

		public InessCollectorCreator(int sendPollRateMs, int collectionRateMs)
		{
			sendInessRate = sendPollRateMs;
			collectionRate = collectionRateMs;
		}

		public bool IsSupported(Guid rackId, AdapterDatabase destination, IList<AdapterDatabase> matchingDestinations)
		{
			return destination.DatabaseType == DatabaseType.INESS;
		}

		/// <summary>
		/// The count is fixed at 1, matching the one collector that Create returns.
		/// </summary>
		public int GetCollectorCount(RackCollectionConfiguration rackConfiguration)
		{
			return 1;
		}

		public IList<ICollector> Create(AdapterDatabase destination, IList<AdapterDatabase> matchingDestinations, RackCollectionConfiguration rackConfiguration, RackJobConfiguration rackCollectionInfo, ISetpointRackRecord dataRecordService, ISetpointRackRecordEvents dataRecordEvents, IBufferedDataWriter onlineStorageDataWriter, 
			IBufferedDataRetrieval onlineStorageDataReader, ISetpointRackBufferEvents bufferEvents)
		{
			// Every call to Create makes and starts a new poller and service, so calling it twice
			// gives two independent senders.
			Poller inessPoller = new Poller(sendInessRate, "Iness Sender");
			inessPoller.Start();
			AdaptiveInessService inessService = new AdaptiveInessService(dataRecordService, inessPoller);
			inessService.Start();
			// A collecting rack starts in the Created state, otherwise Stopped. The state is
			// passed as a uint because the collector's constructor takes it that way and casts it
			// back. The adaptive-compression flag is copied from the job configuration.
			return new List<ICollector> { new InessCollector(rackConfiguration.Id, dataRecordService, dataRecordEvents, collectionRate, inessService, rackCollectionInfo.IsCollecting ? Convert.ToUInt32(RackConfigurationState.Created) : Convert.ToUInt32(RackConfigurationState.Stopped)) { IsAdaptiveCompression = rackCollectionInfo.IsAdaptiveCompression } };
		}
	}
}
