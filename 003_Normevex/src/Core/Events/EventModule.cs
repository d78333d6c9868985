/*
 * Autofac module that, when Collect is true, wires up event collection: a time zone service, a
 * named poller, the event collection service built from them, and a self-hosted WCF host for that
 * service. Collect is read when Load runs. ResetOnDisconnect is read only inside the service's
 * factory lambda, so its value counts at first resolve.
 */
using System.ServiceModel;
using Autofac;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Threading;
using Normevex.Core.TimeZone;
using Normevex.Core.Wcf;

namespace Normevex.Core.Events
{
    public class EventModule : Module
    {
        public EventModule()
        {
            ResetOnDisconnect = true;
            Collect = true;
        }

        protected override void Load(ContainerBuilder builder)
        {
            if (Collect)
            {
                builder.Register(c => new TimeZoneService(c.ResolveKeyed<IStore>(Stores.Online),
                                                        c.ResolveKeyed<IStore>(Stores.InMemory))).As<ITimeZoneService, IClientService>().SingleInstance();
                // Named "Events" so that the service registration below can pick this poller by
                // name; 7000 is passed as given.
                builder.Register(c => new Poller(7000, "Event Collection")).As<IPoller>().Named<IPoller>("Events").SingleInstance();

                // The callback lambda reads OperationContext.Current each time the service calls
                // it, so it yields the channel of whichever WCF operation is running on that
                // thread. Outside an operation OperationContext.Current is null.
                builder.Register(c => new EventCollectionService(c.Resolve<IActiveDisplayConfig>(),
                                                                 c.ResolveKeyed<IStore>(Stores.Event),
                                                                 c.Resolve<ITimeZoneService>(),
                                                                 c.Resolve<IDeviceSelector>(),
                                                                 c.Resolve<Cache.ICacheService>(),
                                                                 () => OperationContext.Current.GetCallbackChannel<IEventCollectionServiceEvents>(),
                                                                 c.ResolveNamed<IPoller>("Events"),
                                                                 deviceIn =>
                                                                 {
                                                                     // Device copier handed to the service: a non-null
                                                                     // device is cloned with Clone<Device>, and null
                                                                     // passes through as null.
                                                                     if (deviceIn.IsNotNull())
                                                                     {
                                                                         return deviceIn.Clone<Device>();
                                                                     }

                                                                     return null;
                                                                 }, ResetOnDisconnect)).As<IEventCollectionService>().SingleInstance();   

                builder.RegisterType<SelfHostingWcfService<IEventCollectionService, EventCollectionService>>()
                       .As<IHostedService>().SingleInstance();
            }
            base.Load(builder);
        }

        public bool ResetOnDisconnect { get; set; }
        public bool Collect { get; set; }
    }
}
