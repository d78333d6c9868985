/*
 * Adds configuration handling to CollectorBase. Configure loads the rack configuration records and
 * passes them, together with the adaptive flag, to an exception-deviation service. That service is
 * built on first use from the constructor's helpers and the collection settings. Subclasses use
 * MyConfigRecords and CheckCanCollectConfiguration to decide whether there is anything to collect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Collection;
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service.Adapter;

namespace Setpoint.Core.Service.Adapter
{
    public class DataCollectorBase : CollectorBase
    {
        protected readonly ITransientDetection MyTransientDetection;
        protected readonly IExceptionDeviationHelper MyExceptionDeviationSetting;
        protected readonly bool IsAdaptiveData;
        protected IList<Record> MyConfigRecords = new List<Record>();

        public DataCollectorBase(Guid rackConfigId, 
            ISetpointRackRecord rackService, 
            ISetpointRackRecordEvents rackServiceEvents,
            string collectorName, string collectorType, 
            RackConfigurationState initialState,
            StatusDisplayOrder displayOrder, 
            int pollRate, 
            IExceptionDeviationHelper excDevHelper,
            ITransientDetection transDet,
            bool isAdaptive) : 
            base(rackConfigId, rackService, rackServiceEvents, collectorName, collectorType, initialState, displayOrder, pollRate)
        {
            MyExceptionDeviationSetting = excDevHelper;
            MyTransientDetection = transDet;
            IsAdaptiveData = isAdaptive;

            // Defaults for the exception-deviation service. Change them before
            // ExceptionDeviationService is first read, because its getter copies them only once.
            UseExceptionDeviation = true;
            AdaptiveRecalculationRateInMinutes = 1;
            AdaptiveTargetSamplesPerMinute = 60;
        }

        private IExceptionDeviationService myExceptionDeviationService;
        public AdapterDeviceRecordView DeviceConfiguration { get; set; }
        public bool UseExceptionDeviation { get; set; }
        public int AdaptiveRecalculationRateInMinutes { get; set; }
        public int AdaptiveTargetSamplesPerMinute { get; set; }

        /// <summary>
        /// Returns false when no records are loaded, and true when at least one active, non-virtual
        /// channel has an asset path. Records that exist but contain no such channel throw
        /// NoConfigurationToCollectException. For example, three records of which two are channels,
        /// both virtual, log Records: 3 Channels: 2 and throw.
        /// </summary>
        protected bool CheckCanCollectConfiguration()
        {
            var hasConfiguration = MyConfigRecords.Any();
            
            if (hasConfiguration && !MyConfigRecords.OfType<Channel>().Any(
                    c => c.IsActive && !c.IsVirtual && c.AssetPath.IsNotNullOrEmpty()))
            {
                Log.AtError("Configuration does not contain any collectable channels. Records: " + MyConfigRecords.Count + " Channels: " + MyConfigRecords.OfType<Channel>().Count());
                throw new NoConfigurationToCollectException();
            }

            return hasConfiguration;
        }

        /// <summary>
        /// Replaces MyConfigRecords with a fresh GetConfig result on each configure. It then
        /// initializes the deviation service with the new records, creating the service on the
        /// first call.
        /// </summary>
        protected override void ConfigureInner()
        {
            MyConfigRecords = SetpointRackService.GetConfig();
            ExceptionDeviationService.Initialize(MyConfigRecords, IsAdaptiveData);
        }

        /// <summary>
        /// Created on first read, with IsActive, the recalculation rate and the target samples
        /// copied from the properties at that moment. Later changes to those properties do not
        /// reach the existing service.
        /// </summary>
        public IExceptionDeviationService ExceptionDeviationService
        {
            get
            {
                if (this.myExceptionDeviationService.IsNull())
                {
                    myExceptionDeviationService = new ExceptionDeviationService(SetpointRackService, SetpointRackEvents, MyExceptionDeviationSetting ,MyTransientDetection ,GetDisplayName() + " Exception Deviation")
                    {
                        IsActive = UseExceptionDeviation,
                        AdaptiveRecalculationRateInMinutes = AdaptiveRecalculationRateInMinutes,
                        AdaptiveTargetSamplesPerMinute = AdaptiveTargetSamplesPerMinute
                    };
                }
                return myExceptionDeviationService;
            }
        }
    }
}
