/*
 * Defines a disposable per-rack collector that exposes its identity, names, current rack and job
 * configuration, and its collectors. Update takes new configuration and destinations. UpdateStatus
 * records the fault flag and message. StartRack and StopRack control collection.
 */
using System;
using System.Collections.Generic;
using Normevex.Core.Collection;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.Service;
using Normevex.Core.Service;

namespace Normevex.Core.Interfaces
{
	public interface IRackCollector : IDisposable
	{
        Guid Id { get; }
		string DisplayName { get; }
		string Name { get; }
		RackCollectionConfiguration RackConfig { get; }
		RackJobConfiguration CollectionInfo { get; }
		IList<ICollector> Collectors { get; }

		void Update(RackCollectionConfiguration rackConfig, RackJobConfiguration collectionInfo, IList<AdapterDatabase> destinations);

		void UpdateStatus(bool isFaulted, string errorString);

		void StartRack();

		void StopRack();
	}
}
