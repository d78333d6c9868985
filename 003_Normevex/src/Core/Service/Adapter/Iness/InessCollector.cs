/*
 * Wraps an AdaptiveInessService as a collector that handles INESS destinations. Configuring and
 * collecting are delegated to the service, and any exception is only logged.
 */
using System;
using System.Collections.Generic;
using Normevex.Core.Collection;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;

namespace Normevex.Core.Service.Adapter.Iness
{
	public class InessCollector : CollectorBase
	{
		private AdaptiveInessService inessService;

		public InessCollector(Guid rackId, ISetpointRackRecord rackService, ISetpointRackRecordEvents rackServiceEvents, int collectionPollRate, AdaptiveInessService inessService, uint initialState) : base(rackId, rackService, rackServiceEvents, "InessCollector".Translate(), "INESS", (RackConfigurationState)initialState, collectionPollRate)
		{
			this.inessService = inessService;
		}

		protected override string GetDisplayName()
		{
			return "Adaptive Iness Collector";
		}

		protected override bool IsSupportedInner(Guid rackId, AdapterDatabase destination, IList<AdapterDatabase> matchingDestinations)
		{
			return destination.DatabaseType == DatabaseType.INESS;
		}

		/// <summary>
		/// An exception is logged and swallowed, so a failed collection leaves the collector's
		/// state unchanged.
		/// </summary>
		protected override void ProcessDataInner()
		{
			try
			{
				inessService.CollectRackData();
			}
			catch (Exception ex)
			{
				ex.Log("Failed to collect data for AdaptiveInessService");
			}
		}

		/// <summary>
		/// Configured is set only after the service's Configure returns. On failure the state is
		/// left as it was and the error is only logged.
		/// </summary>
		protected override void ConfigureInner()
		{
			try
			{
				inessService.Configure();			
				SetState(RackConfigurationState.Configured);
			}
			catch (Exception ex)
			{
				ex.Log("Failed to configure AdaptiveInessService");
			}
		}

		protected override bool GetIsInitialized()
		{
			return true;
		}
	}
}
