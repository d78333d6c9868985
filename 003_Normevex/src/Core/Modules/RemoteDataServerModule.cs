/*
 * Registers the remote data server side: the "Default" file-name time helper, two pollers, the
 * AdapterService client service, six remote-aggregate singletons, the RemoteDataServerCreator that
 * bundles them, and a destination validator. Each aggregate singleton is registered both under the
 * name "RemoteAggregate" and as IRemoteAggregator, so AdapterService (through
 * IEnumerable<IRemoteAggregator>) and RemoteDataServerCreator (through the named lookups) get the
 * same instances. AdapterService also needs the keyed CMS store from RackCollectionModule, and
 * RemoteDestinationValidator needs the ISecurityPrincipalManager from CollectorFileModule.
 */
using System;
using System.Collections.Generic;
using Autofac;
using Autofac.Integration.Wcf;
using Normevex.Core.DataTranslator;
using Normevex.Core.Interfaces;
using Normevex.Core.Service;
using Normevex.Core.Service.Adapter;
using Normevex.Core.Threading;

namespace Normevex.Core.Modules
{
    public class RemoteDataServerModule : Module
    {
        private readonly string computerName;

        public int RackDropoutMinuteTolerance { get; set; }

        public int StaleRackInMinutes { get; set; }

        public int RackHeartbeatRate { get; set; }

        public int HeartbeatRateMaintenanceMultiplier { get; set; }

        public bool IsRemotingEnabled { get; set; }

        public int NumberOfWeeksToCache { get; set; }

        /// <summary>
        /// computerName goes to both the aggregate reader and the server creator. The defaults
        /// match RackCollectionModule's rack timing values but are separate properties.
        /// </summary>
        public RemoteDataServerModule(string computerName)
        {
            this.computerName = computerName;

            RackDropoutMinuteTolerance = 5;
            StaleRackInMinutes = 10;
            RackHeartbeatRate = 30000;
            HeartbeatRateMaintenanceMultiplier = 10;
            IsRemotingEnabled = true;
            NumberOfWeeksToCache = 1;
        }

        #region Module Overrides
        protected override void Load(ContainerBuilder builder)
        {
            BuildRemoteServer(builder);
        }
        #endregion

        #region Private methods
        private void BuildRemoteServer(ContainerBuilder builder)
        {
            #region FileName Time
            // This "Default" helper is also the one CollectorFileModule resolves as its
            // data-interval helper.
            builder.Register(c => new MediaFileTimeIdAdapter())
                .Named<IFileTimeHelper>("Default").SingleInstance();
            #endregion
            #region Polling Timers
            builder.Register(c => new Poller(RackHeartbeatRate, "Rack Poller"))
                .Named<IPoller>("Rack Poller").As<IPoller>().SingleInstance();
            // The watchdog poller gets the heartbeat rate times the multiplier, 30000 × 10 =
            // 300000 by default. Both pollers are also registered as plain IPoller, so
            // Resolve<IPoller> returns this last one, while AdapterService asks for "Rack Poller"
            // by name.
            builder.Register(c => new Poller(RackHeartbeatRate * HeartbeatRateMaintenanceMultiplier, "Rack Watchdog"))
                .Named<IPoller>("Rack Watchdog").As<IPoller>().SingleInstance();
            #endregion

            Log.AtInfo("Loading AdapterCollectionModule");
            #region Remoting Service
            // StaleRackSpan is built from minutes, so the default 10 gives a ten-minute TimeSpan;
            // the cache weeks and dropout tolerance are copied as plain numbers when the service
            // is first resolved.
            builder.Register(c => new AdapterService(
                c.Resolve<IDeviceCollectorCreator>(), c.ResolveKeyed<IStore>(Stores.CollectionMetadata),
                c.ResolveNamed<IPoller>("Rack Poller"), c.Resolve<IRemoteAggregate>(),
                c.Resolve<IRemoteDataServerCreator>(),
                c.ResolveOptional<IRemoteProtocolServiceCreator>(),
                c.Resolve<IEnumerable<IRemoteAggregator>>(),
                c.ResolveOptional<IServiceEvents>())
            {
                NumberOfWeeksToCache = NumberOfWeeksToCache,
                RackDropoutMinuteTolerance = RackDropoutMinuteTolerance,
                StaleRackSpan = new TimeSpan(0, StaleRackInMinutes, 0)
            }).As<IClientService>().SingleInstance();
            #endregion
            #region Remote Aggregate
            // This one reader instance serves as the named IBufferedDataRetrieval and
            // IDataRetrievalEvents, as an IRemoteAggregator, and as the IRemoteAggregate handed to
            // AdapterService.
            builder.Register(c => new RemoteAggregateReader(computerName)
            {
                NumberOfWeeksToCache = NumberOfWeeksToCache
            }).Named<IBufferedDataRetrieval>("RemoteAggregate")
                .Named<IDataRetrievalEvents>("RemoteAggregate")
                .As<IRemoteAggregator>().As<IRemoteAggregate>().SingleInstance();

            builder.Register(c => new RemoteAggregateWriter())
                .Named<IBufferedDataWriter>("RemoteAggregate").As<IRemoteAggregator>().SingleInstance();

            builder.Register(c => new RemoteAggregateRackEvents())
                .Named<Collection.ISetpointRackRecordEvents>("RemoteAggregate").As<IRemoteAggregator>().SingleInstance();

            builder.Register(c => new RemoteAggregateBufferEvents())
                .Named<Collection.ISetpointRackBufferEvents>("RemoteAggregate").As<IRemoteAggregator>().SingleInstance();

            builder.Register(c => new RemoteAggregateDataTime())
                .Named<IDataTime>("RemoteAggregate").As<IRemoteAggregator>().SingleInstance();

            builder.Register(c => new RemoteAggregateDatabaseFileCategorization())
                .Named<IBulkFileDataRetrieval>("RemoteAggregate").As<IRemoteAggregator>().SingleInstance();
            // Resolves the six named singletons registered above, so the creator and
            // AdapterService share the same instances.
            builder.Register(c => new RemoteDataServerCreator(
                c.ResolveNamed<IBufferedDataRetrieval>("RemoteAggregate"),
                c.ResolveNamed<IBufferedDataWriter>("RemoteAggregate"),
                c.ResolveNamed<Collection.ISetpointRackRecordEvents>("RemoteAggregate"),
                c.ResolveNamed<Collection.ISetpointRackBufferEvents>("RemoteAggregate"),
                c.ResolveNamed<IDataTime>("RemoteAggregate"),
                c.ResolveNamed<IBulkFileDataRetrieval>("RemoteAggregate"), computerName))
                .As<IRemoteDataServerCreator>().SingleInstance();
            #endregion
            builder.Register(c => new RemoteDestinationValidator(c.Resolve<ISecurityPrincipalManager>()))
                .As<IValidate>().SingleInstance();
        }
        #endregion
    }
}
