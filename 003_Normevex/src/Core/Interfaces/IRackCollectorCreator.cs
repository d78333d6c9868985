/*
 * Manages rack collectors keyed by service id. Create builds one from rack configuration, job info
 * and destinations. Update reconfigures the collector for an id, and Destroy removes it.
 */
using System;
using System.Collections.Generic;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.Service;
using Normevex.Core.Service;

namespace Normevex.Core.Interfaces
{
	public interface IRackCollectorCreator
	{
		void Destroy(Guid serviceId);
		IRackCollector Create(Guid serviceId, RackCollectionConfiguration rackConfig, RackJobConfiguration rackCollectionInfo, IList<AdapterDatabase> destinations);
		void Update(Guid serviceId, RackCollectionConfiguration rackConfig, RackJobConfiguration rackCollectingInfo, IList<AdapterDatabase> destinations);
	}
}
