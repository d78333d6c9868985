/*
 * Registers the collection-side services with an Autofac container: a duplex WCF channel to the
 * repository service, the shared callback events object behind it, the adapter that creates rack
 * collectors, and a revision migrator. The adapter's timing and feature settings come from this
 * module's properties, but they are read inside the registration delegate. Because that adapter is
 * a single instance, the values in effect at its first resolve are the ones it keeps, not the
 * values at the time Load runs.
 */
namespace Normevex.Core.Collection
{
    using Autofac;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;
    using Normevex.Core.Repository;
    using Normevex.Core.Service.Adapter;
    using Normevex.Core.Wcf;
    using System.Collections.Generic;
    using System.ServiceModel;

    public class CollectionClientModule : Autofac.Module
    {
        /// <summary>
        /// Set by the constructor and copied into the adapter's UseExceptionDeviation. Unlike the
        /// other settings it has no public property, so outside callers can only choose it when the
        /// module is created.
        /// </summary>
        protected bool useExceptionDeviation;

        /// <summary>
        /// Defaults that callers can override through the properties before the adapter is first
        /// resolved. CollectionRate and RackHeartbeatRate end up as the adapter's last two
        /// constructor arguments, heartbeat first.
        /// </summary>
        public CollectionClientModule(bool useExceptionDeviation)
        {
            this.CollectionRate = 2000;
            this.RackHeartbeatRate = 30000;
            this.MaxMinutesToBuffer = 1;
            this.AdaptiveRecalculationRateInMinutes = 1;
            this.IsRemotingEnabled = true;
            this.SyncTimeEnabled = true;
            this.useExceptionDeviation = useExceptionDeviation;
        }

        protected override void Load(ContainerBuilder builder)
        {
            builder.Register<ChannelWrapper<IRepositoryService>>(delegate (IComponentContext c)
            {
                // One RepositoryEvents singleton is used twice: as the duplex callback
                // InstanceContext, and, cast to IClientEvents, as the wrapper's client events. The
                // cast only works if the registered events type implements both interfaces.
                // "Repository" is the endpoint configuration name.
                return new ChannelWrapper<IRepositoryService>(new DuplexChannelFactory<IRepositoryService>(new InstanceContext(c.ResolveNamed<IRepositoryServiceEvents>("RepositoryEvents")), "Repository"), (IClientEvents)c.ResolveNamed<IRepositoryServiceEvents>("RepositoryEvents"), c.ResolveNamed<IPoller>("Slow"), "");
            }).Named<ChannelWrapper<IRepositoryService>>("RepositoryChannelWrapper").As<IChannelWrapper>().SingleInstance();
            // Registration order inside Load does not matter, because Autofac resolves the events
            // object only when the wrapper is built. Being a single instance, it is the same
            // object that receives callbacks and raises client events.
            builder.Register<RepositoryServiceEvents>(context => new RepositoryServiceEvents()).Named<IRepositoryServiceEvents>("RepositoryEvents").SingleInstance();
            builder.Register<RackCollectorCreatorAdapter>(delegate (IComponentContext c)
            {
                // ResolveOptionalNamed yields null for any name that is not registered. The list
                // therefore always has five entries, in this order, with nulls where a creator is
                // absent.
                return new RackCollectorCreatorAdapter(c.Resolve<IEnumerable<IDeviceFactory>>(), new List<IServiceCollectorCreator>
                {
                    c.ResolveOptionalNamed<IServiceCollectorCreator>("Iness"),
                    c.ResolveOptionalNamed<IServiceCollectorCreator>("AF"),
                    c.ResolveOptionalNamed<IServiceCollectorCreator>("AF OFFLINE"),
                    c.ResolveOptionalNamed<IServiceCollectorCreator>("File"),
                    c.ResolveOptionalNamed<IServiceCollectorCreator>("File OFFLINE")
                }, c.ResolveKeyed<IStore>(Stores.Present), c.Resolve<IServiceComponentStatusService>(), c.Resolve<IServiceComponentStatusEvents>(), c.ResolveNamed<IFileTimeHelper>("FileNameTime"), c.ResolveNamed<IFileTimeHelper>("Default"), c.ResolveNamed<IExceptionDeviationHelper>("Collection"), c.ResolveNamed<ITransientDetection>("Collection"), this.RackHeartbeatRate, this.CollectionRate) {
                    // These values are captured at resolve time. Changing the properties after the
                    // adapter singleton exists has no effect on it.
                    IsRemotingEnabled = this.IsRemotingEnabled,
                    MaxMinutesToBuffer = this.MaxMinutesToBuffer,
                    AdaptiveRecalculationRateInMinutes = this.AdaptiveRecalculationRateInMinutes,
                    SyncTimeEnabled = this.SyncTimeEnabled,
                    UseExceptionDeviation = this.useExceptionDeviation
                };
            }).Named<IDeviceCollectorCreator>("Adapter").As<IDeviceCollectorCreator>().SingleInstance();
            Log.AtInfo("CollectionClientModule::Load.  IsServer=False");
            // Migrator reads the backup.met file under the common application data path; the
            // trailing 1, 0 and 3000 are the software major and minor version and idle write time.
            builder.Register<RevisionMigratorAdapter>(c => new RevisionMigratorAdapter(c.ResolveKeyed<IStore>(Stores.Present), System.IO.Path.Combine(RepositoryService.CommonApplicationDataPath, "backup.met"), c.Resolve<IEnumerable<Setpoint.Core.Model.MigrationRules.MigrationRule>>(), 1, 0, 3000)).As<RevisionMigrator>().SingleInstance();
            Log.AtInfo("CollectionClientModule Made");
            // Autofac's base Module.Load adds no registrations of its own.
            base.Load(builder);
            Log.AtInfo("CollectionClientModule::Load.  End");
        }

        public int CollectionRate { get; set; }

        public int RackHeartbeatRate { get; set; }

        public int MaxMinutesToBuffer { get; set; }

        public int AdaptiveRecalculationRateInMinutes { get; set; }

        public bool IsRemotingEnabled { get; set; }

        public bool SyncTimeEnabled { get; set; }
    }
}
