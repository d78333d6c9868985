/*
 * Defines how collectors are built for one destination database. IsSupported answers for a rack id
 * and a destination, given its matching destinations. Create returns a list of collectors wired to
 * record, event, buffer and online-storage services. GetCollectorCount gives a count from a rack
 * configuration alone.
 */
using System;
using Normevex.Core.Collection;
using System.Collections.Generic;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.Service;

namespace Normevex.Core.Interfaces
{
	public interface ICollectorCreator
	{
		bool IsSupported(Guid rackId, AdapterDatabase destination, IList<AdapterDatabase> matchingDestinations);
		IList<ICollector> Create(AdapterDatabase destination, IList<AdapterDatabase> matchingDestinations, RackCollectionConfiguration rackConfiguration, RackJobConfiguration rackCollectionInfo, ISetpointRackRecord dataRecordService, ISetpointRackRecordEvents dataRecordEvents, IBufferedDataWriter onlineStorageDataWriter, IBufferedDataRetrieval onlineStorageDataReader, ISetpointRackBufferEvents bufferEvents);
		int GetCollectorCount(RackCollectionConfiguration rackConfiguration);
	}
}
