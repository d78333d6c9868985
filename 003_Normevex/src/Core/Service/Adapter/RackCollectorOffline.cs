/*
 * Supplies a rack collector that does nothing on start, stop, status processing or dispose. Its
 * only real work is building collectors from a creator using just the device configuration, and
 * logging each one. No data sources are wired up in this mode, unlike the online collector.
 */
namespace Normevex.Core.Service.Adapter
{
    using Domain.Service;
    using Extensions;
    using Interfaces;

    using System;
    using System.Collections.Generic;

    public class RackCollectorOffline : RackCollector
    {
        /// <summary>
        /// Hands every dependency unchanged to the base rack collector; this class keeps no state
        /// of its own.
        /// </summary>
        public RackCollectorOffline(Guid id, AdapterDeviceRecordView deviceConfig,
            IPoller rackStatusPoller, IEnumerable<IServiceCollectorCreator> rackCollectorCreators,
            IStore rackConfigStore, IDeviceStatus deviceStatusService) :
            base(
            id,
            deviceConfig,
            rackStatusPoller,
            rackCollectorCreators,
            rackConfigStore,
            deviceStatusService)
        {

        }

        protected override void StartRackInner()
        {
            // Do Nothing...
        }

        protected override void StopRackInner()
        {
            // Do Nothing...
        }

        protected override void ProcessStatusesInner()
        {
            // Do Nothing...
        }

        /// <summary>
        /// Called once per creator. The creator receives only the device configuration; every other
        /// source it could use is left unset, as the existing note explains.
        /// </summary>
        protected override IList<ICollector> CreateCollectorInner(IServiceCollectorCreator collectorCreator, AdapterDeviceRecordView deviceConfig)
        {
            IList<ICollector> collectorsCreated = new List<ICollector>();

            foreach (var c in collectorCreator.Create(deviceConfig,
                null,
                null,
                null,
                null,
                null)) // null => No DataTranslator because running in Offline mode. Cf. DataTranslator
            {
                // Each collector the creator yields is logged by its id before it is added to the
                // result.
                Log.AtInfo($"Created collector: {c.Id}");
                collectorsCreated.Append(c);
            }

            return collectorsCreated;
        }

        protected override void DisposeInner()
        {
            // Do Nothing...
        }
    }
}
