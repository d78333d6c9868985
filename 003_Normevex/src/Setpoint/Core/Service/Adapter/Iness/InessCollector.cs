/*
 * A CollectorBase for SETPOINT devices that hands its work to an AdaptiveInessService. Each
 * processing pass calls CollectRackData, and configuring calls Configure and then sets the state
 * to Configured. Exceptions from the service are logged and not rethrown, and a failed Configure
 * leaves the state as it was.
 */
using System;
using Normevex.Core.Collection;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Service;

namespace Setpoint.Core.Service.Adapter.Iness
{
	/// <summary>
	/// Does the work to setup and collection data using Iness
	/// </summary>
	public class InessCollector : CollectorBase
	{
        private AdaptiveInessService myInessService;


        /// <summary>
        /// initialState arrives as a uint and is cast back to RackConfigurationState. inessService
        /// can be null (the creator passes null when IsTesting is set); the resulting exceptions
        /// are caught and logged below.
        /// </summary>
        public InessCollector(Guid rackId, ISetpointRackRecord rackService, ISetpointRackRecordEvents rackServiceEvents, int collectionPollRate, AdaptiveInessService inessService, uint initialState) :
			base(rackId, rackService, rackServiceEvents, Normevex.Core.Extensions.StringExtensions.Translate("InessCollector"), InessCollector.Definition, (RackConfigurationState)initialState, StatusDisplayOrder.Initial, collectionPollRate)
		{
			myInessService = inessService;
		}

        /// <summary>
        /// This id is passed to the base class and is also what
        /// InessCollectorCreator.GetSupportedCollectorIds reports.
        /// </summary>
        public const string Definition = "INESS";
        
		protected override bool IsSupportedInner(AdapterDeviceRecordView deviceConfig)
		{
			// An exact, case-sensitive match on "SETPOINT".
			return deviceConfig.Device.DeviceType == "SETPOINT";
		}

		/// <summary>
		/// Called to collect the rack data using Iness
		/// </summary>
		protected override void ProcessDataInner()
		{
			try
			{
                myInessService.CollectRackData();
			}
			catch (Exception ex)
			{
				ex.Log("Failed to collect data for AdaptiveInessService");
			}
		}

		protected override void ConfigureInner()
		{
            try
            {
                myInessService.Configure();
                // The state becomes Configured only after Configure returns; if it throws, the
                // state is left unchanged.
                SetState(RackConfigurationState.Configured, false, "");
            }
            catch (Exception ex)
            {
                ex.Log("Failed to configure AdaptiveInessService");
            }
		}

        protected override bool GetIsInitialized()
        {
            // Reports initialized in every case, without asking the service.
            return true;
        }

	}
}
