/*
 * Autofac module that wires the device layer. A shared simulator Device feeds the simulator and
 * optional playback protocols, and these are combined behind one IProtocol. Simulator and Ethernet
 * discovery clients are handed to UsbDeviceDiscovery, which serves as IDiscovery. DeviceService,
 * built from discovery, stores and a DeviceStateMachine, is then hosted as a self-hosting WCF
 * service. Settings are read inside the registration lambdas at first resolve, so property changes
 * made after Load but before that point still take effect.
 */
using Autofac;
using System;
using System.ServiceModel;
using Autofac.Core;
using Normevex.Core.Service;
using Normevex.Core.Wcf;
using Normevex.Core.Events;
using Normevex.Core.Interfaces;
using Normevex.Core.CommunicationDevice;
using System.Collections.Generic;

namespace Normevex.Core.Model
{
    public class DeviceModule : Module
    {
        #region Constructors

        /// <summary>
        /// Sets defaults: LibUsb, DebugMode 0, waveform interval 60000, and 30 seconds between
        /// simulated waveforms unless passed.
        /// </summary>
        public DeviceModule( bool collect_events, bool load_playback = true, int simulatorPauseTimeMinutes = 0, bool simulatorRandomizeRackId = false, int SecondsBetweenSimulatedWaveforms = 30)
        {
            DebugMode = 0;
            USB = UsbTypes.LibUsb;
            this.collect_events = collect_events;
            this.load_playback = load_playback;
            this.simulatorPauseTimeMinutes = simulatorPauseTimeMinutes;
            this.simulatorRandomizeRackId = simulatorRandomizeRackId;
            secondsBetweenSimulatedWaveforms = SecondsBetweenSimulatedWaveforms;
            SimulatorWaveformDataCollectionInterval = 60000;
            DisableUsbTypeRestriction = false;
        }

        #endregion

        #region Public Fields

        /// <summary>
        /// Static, so every module instance and all other code share and can change these values.
        /// </summary>
        public static int usbConfig = 3;
        public static int usbInterface = 0;

        #endregion

        #region Public Properties

        public UsbTypes USB { get; set; }
        public int DebugMode { get; set; }
        public bool SimulateFirmware { get; set; }
        public int BaudRate { get; set; }
        /// <summary>
        /// Private, since it has no access modifier; it is only set through the constructor.
        /// </summary>
        int secondsBetweenSimulatedWaveforms { get; set; }
        public int SimulatorWaveformDataCollectionInterval { get; set; }
        public bool SimulateRandomEvents { get; set; }
        public bool DisableUsbTypeRestriction { get;  set; }

        #endregion

        #region Protected Methods

        protected override void Load( ContainerBuilder builder )
        {
            // A single Device in slot 4, named "simulatorDevice". Its Guid is created on first
            // resolve and then reused by every protocol that asks for it.
            builder.Register( c => new Device
            {
                SlotNumber = 4,
                Id = Guid.NewGuid(),
                Name = "Simulator",
                ConnectionType = ConnectionType.Simulator
            } ).Named<Device>( "simulatorDevice" ).SingleInstance();

            // One registration serves as both SimulatorProtocol and ISurrogateProtocol, so
            // RackConnection and the aggregate get the same instance.
            builder.Register( c => new SimulatorProtocol( c.ResolveKeyed<IStore>( Stores.Simulator ), c.ResolveNamed<Device>( "simulatorDevice" ) )
            {
                SecondsBetweenWaveforms = secondsBetweenSimulatedWaveforms,
                DoRandomEvents = SimulateRandomEvents
            } ).SingleInstance().As<SimulatorProtocol>().As<ISurrogateProtocol>();

            // Receives every ISurrogateProtocol: the simulator, and playback when it is enabled.
            builder.Register( c => new AggregateSimulatorProtocol( c.Resolve<IEnumerable<ISurrogateProtocol>>(), c.ResolveNamed<Device>( "simulatorDevice" ) ) ).SingleInstance().As<IProtocol>();


            // Read during Load, so changing load_playback later has no effect.
            if ( load_playback )
            {
                builder.Register( c => new PlaybackProtocol( c.ResolveNamed<IBufferedDataRetrieval>( "playback" ), c.ResolveKeyed<IStore>( Stores.Simulator ), c.ResolveNamed<Device>( "simulatorDevice" ), simulatorPauseTimeMinutes, simulatorRandomizeRackId )
                {
                    SimulateFirmware = this.SimulateFirmware
                } ).As<PlaybackProtocol>().As<ISurrogateProtocol>().SingleInstance();
            }


            builder.Register( c => new SimulatorDiscovery( c.Resolve<IProtocol>() ) ).As<IDiscoveryClient>().SingleInstance();

            builder.Register( c => new RemoteProtocolConnector() ).As<IRemoteProtocolConnector, IRemoteConnectionEvents>().SingleInstance();
            
            builder.Register( c => new EthernetDeviceDiscovery( c.Resolve<IRemoteProtocolConnector>(), c.ResolveKeyed<IStore>( Stores.InMemory ) ) ).SingleInstance().As<EthernetDeviceDiscovery, IDiscoveryClient>();
            
            // UsbDeviceDiscovery receives every IDiscoveryClient registration, including the
            // simulator and Ethernet ones registered here.
            builder.Register( c => new UsbDeviceDiscovery( c.ResolveKeyed<IStore>( Stores.InMemory ), c.ResolveNamed<IPoller>( "Middle" ), c.Resolve<IEnumerable<IDiscoveryClient>>() ) ).As<IDiscovery>().SingleInstance();

            builder.Register( c =>
            {
                var discovery = c.Resolve<IDiscovery>();

                // When collect_events is false, null is passed instead of an event collection
                // service, so none needs to be resolvable.
                var machine = new DeviceStateMachine( c.ResolveKeyed<IStore>( Stores.InMemory ),
                    new RackConnection( collect_events ? c.Resolve<IEventCollectionService>() : null,
                                                          c.ResolveKeyed<IStore>( Stores.Online ),
                                                          c.Resolve<SimulatorProtocol>() ) );


                return new DeviceService( discovery,
                    c.ResolveKeyed<IStore>( Stores.InMemory ),
                    c.ResolveKeyed<IStore>( Stores.Templates ),
                    machine,
                    () => OperationContext.Current.GetCallbackChannel<IDeviceServiceEvents>()
                    );
            } ).As<IDeviceService>().SingleInstance();

            builder.RegisterType<SelfHostingWcfService<IDeviceService, DeviceService>>().As<IHostedService>().SingleInstance();
            
            base.Load( builder );
        }

        #endregion
        private bool collect_events;
        private int simulatorPauseTimeMinutes;
        private bool simulatorRandomizeRackId;
        /// <summary>
        /// The initializer is overwritten by the constructor.
        /// </summary>
        private bool load_playback = true;
    }
}
