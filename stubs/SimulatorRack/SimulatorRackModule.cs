// Stand-in for the rack (a device, reached by the collector service over net.tcp): the project's
// simulator hosted as the rack of the service's adapter.set, in a program of its own that runs
// beside the service. It keeps the snapshots until the collector has fetched them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Normevex.Core;
using Normevex.Core.Collection;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Repository;
using Normevex.Core.Service.Adapter;
using Normevex.Core.Threading;
using Normevex.Core.Wcf;
using Setpoint.Core.Repository;
using Module = Autofac.Module;

namespace SimulatorRack
{
    /// <summary>
    /// Hosts the project's simulator as a rack: the simulator answers from a rack configuration
    /// file, its values are buffered as the rack's numbered snapshots, and the rack's services
    /// serve them at Address, where the collector reaches the rack of its settings.
    /// </summary>
    public class SimulatorRackModule : Module
    {
        private readonly string databasePath;
        private readonly string rackFile;

        /// <param name="rackFile">The rack configuration (.set) the simulator answers from.</param>
        public SimulatorRackModule(string databasePath, string rackFile)
        {
            this.databasePath = databasePath;
            this.rackFile = rackFile;
            SnapshotRateMs = 1000;
            Address = "net.tcp://127.0.0.1:" + DeviceFactory.DefaultPort;
        }

        /// <summary>
        /// Where the rack's services are reached (the rack address and port of adapter.set).
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// How often the simulated values are taken as a snapshot, on whole multiples of it on the
        /// clock (whole seconds, as a rack takes them).
        /// </summary>
        public int SnapshotRateMs { get; set; }

        protected override void Load(ContainerBuilder builder)
        {
            // The rack keeps its configuration and events in memory, as a rack does, apart from
            // the service's repository.
            builder.Register(c => new RepositoryServiceEvents()).Named<IRepositoryServiceEvents>("Simulator").SingleInstance();
            builder.Register(c => new MemoryRepositoryService(() => c.ResolveNamed<IRepositoryServiceEvents>("Simulator")))
                .Named<IRepositoryService>("Simulator").SingleInstance();
            RegisterStore(builder, Stores.Simulator, CollectionClientSetupModule.SupportedConfigFileTypes.Concat(new Record[] { new ModuleInformation() }).ToList());
            RegisterStore(builder, Stores.Event, new List<Record> { new EventView() });

            builder.Register(c => new SimulatorProtocol(c.ResolveKeyed<IStore>(Stores.Simulator),
                    new Device { Id = Guid.NewGuid(), Name = "Simulator", SlotNumber = 4, ConnectionType = ConnectionType.Simulator })
                { SecondsBetweenWaveforms = 30 }).SingleInstance();

            builder.Register(c => new RackBuffer(new Poller(60000, "Simulator Rack Data Time"), c.ResolveNamed<IFileTimeHelper>("Default"),
                    c.ResolveNamed<IExceptionDeviationHelper>("Collection"), c.ResolveNamed<ITransientDetection>("Collection")))
                .Named<RackBuffer>("Simulator").SingleInstance();

            builder.Register(c => new RackService(c.ResolveKeyed<IStore>(Stores.Simulator), null, c.ResolveKeyed<IStore>(Stores.Event),
                    () => OperationContext.Current.GetCallbackChannel<IRackEvents>(), c.ResolveNamed<RackBuffer>("Simulator"), "1.0.0"))
                .SingleInstance();
            builder.Register(c => new SetpointRackServiceWithStatus(c.ResolveKeyed<IStore>(Stores.Simulator), c.Resolve<RackService>(), new RackServiceEvents(),
                    () => OperationContext.Current.GetCallbackChannel<ISetpointRackEvents>(), c.ResolveNamed<RackBuffer>("Simulator"), null))
                .As<SetpointRackService>().SingleInstance();
            builder.Register(c => new SimulatorRackHost(c.Resolve<RackService>(), (SetpointRackServiceWithStatus)c.Resolve<SetpointRackService>(), c.Resolve<SimulatorProtocol>(),
                    c.ResolveNamed<RackBuffer>("Simulator")))
                .As<IRack>().SingleInstance();

            builder.Register(c => new SimulatorRack(rackFile, Address, c.Resolve<SimulatorProtocol>(), c.ResolveNamed<RackBuffer>("Simulator"),
                    c.Resolve<RackService>(), c.Resolve<SetpointRackService>(), c.Resolve<IRack>(), SnapshotRateMs))
                .As<IClientService>().SingleInstance();
        }

        private void RegisterStore(ContainerBuilder builder, Stores store, IList<Record> recordTypes)
        {
            builder.Register(c => new Store(
                    new SimpleFactory<IRepositoryService>(c.ResolveNamed<IRepositoryService>("Simulator"), (IClientEvents)c.ResolveNamed<IRepositoryServiceEvents>("Simulator")),
                    c.ResolveNamed<IRepositoryServiceEvents>("Simulator"), store, databasePath, recordTypes))
                .Keyed<IStore>(store).As<IStore>().SingleInstance();
        }

        /// <summary>
        /// Activates the simulator with the rack file once the stores are open, starts the rack
        /// service, moves the simulated values into the rack buffer and opens the rack's services
        /// (Rack, SetpointRack, SetpointRackEx and RackTime, where DeviceFactory reaches a rack).
        /// One binding serves the four, so that Mono's net.tcp listens on the port once.
        /// </summary>
        private sealed class SimulatorRack : IClientService, IDisposable
        {
            private readonly string rackFile;
            private readonly SimulatorProtocol simulator;
            private readonly RackBuffer rackBuffer;
            private readonly RackService rackService;
            private readonly SetpointRackService setpointRackService;
            private readonly long snapshotRate;
            private readonly CancellationTokenSource stopping = new CancellationTokenSource();
            private readonly string address;
            private readonly ServiceHost host;

            public SimulatorRack(string rackFile, string address, SimulatorProtocol simulator, RackBuffer rackBuffer, RackService rackService,
                SetpointRackService setpointRackService, IRack rackHost, int snapshotRateMs)
            {
                this.rackFile = rackFile;
                this.address = address;
                host = new ServiceHost(rackHost);
                this.simulator = simulator;
                this.rackBuffer = rackBuffer;
                this.rackService = rackService;
                this.setpointRackService = setpointRackService;
                snapshotRate = TimeSpan.FromMilliseconds(snapshotRateMs).Ticks;
            }

            public bool IsRunning { get; set; }

            public void Start()
            {
                try
                {
                    Log.AtInfo("Simulator rack from: " + rackFile);
                    simulator.Activate(rackFile);
                    simulator.Start();
                    rackService.Start();
                    setpointRackService.Start();
                    rackBuffer.Start();
                    Task.Factory.StartNew(TakeSnapshots, TaskCreationOptions.LongRunning);

                    var binding = new NetTcpBinding("tcpBinding");
                    host.AddServiceEndpoint(typeof(IRack), binding, address + "/Rack");
                    host.AddServiceEndpoint(typeof(ISetpointRack), binding, address + "/SetpointRack");
                    host.AddServiceEndpoint(typeof(ISetpointRackLinkStatus), binding, address + "/SetpointRackEx");
                    host.AddServiceEndpoint(typeof(IRackTime), binding, address + "/RackTime");
                    host.Open();
                    IsRunning = true;
                    Log.AtInfo("Simulator rack on: " + address);
                }
                catch (Exception e)
                {
                    e.Log("Simulator rack failed to start");
                }
            }

            /// <summary>
            /// Takes a snapshot at each whole multiple of the rate on the clock; a wait that ends early
            /// waits again, so each interval gets its snapshot.
            /// </summary>
            private void TakeSnapshots()
            {
                var next = (DateTime.UtcNow.Ticks / snapshotRate + 1) * snapshotRate;
                while (!stopping.IsCancellationRequested)
                {
                    var wait = next - DateTime.UtcNow.Ticks;
                    if (wait > 0)
                    {
                        stopping.Token.WaitHandle.WaitOne(TimeSpan.FromTicks(wait));
                        continue;
                    }
                    try
                    {
                        TakeSnapshot();
                    }
                    catch (Exception e)
                    {
                        e.Log("Simulator rack snapshot failed");
                    }
                    next = (DateTime.UtcNow.Ticks / snapshotRate + 1) * snapshotRate;
                }
            }

            /// <summary>
            /// The simulated values as the rack's fast trends, with its waveforms.
            /// </summary>
            private void TakeSnapshot()
            {
                var values = simulator.Get(Resource.CurrentData).ToObjects<Data>()
                    .Select(d => (Record)FastTrendData.Create(d.Id, new List<NormevexValue> { new NormevexValue(d.TimeStamp, d.Value, d.Status) }));
                rackBuffer.AddSnapshot(values.Concat(simulator.Get(Resource.CurrentWaveformData).ToObjects()).ToList());
            }

            public void Dispose()
            {
                host.Abort();
                stopping.Cancel();
                simulator.Dispose();
            }
        }
    }

    /// <summary>
    /// The simulator rack's services in one host: the Rack, SetpointRack and link status calls go
    /// to the rack services; the rack's clock is the simulator's, which runs on this computer's
    /// clock and is not set.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true, MaxItemsInObjectGraph = int.MaxValue)]
    public class SimulatorRackHost : IRack, ISetpointRack, ISetpointRackLinkStatus, IRackTime
    {
        private readonly RackService rackService;
        private readonly SetpointRackServiceWithStatus setpointRackService;
        private readonly SimulatorProtocol simulator;
        private readonly RackBuffer rackBuffer;

        public SimulatorRackHost(RackService rackService, SetpointRackServiceWithStatus setpointRackService, SimulatorProtocol simulator, RackBuffer rackBuffer)
        {
            this.rackService = rackService;
            this.setpointRackService = setpointRackService;
            this.simulator = simulator;
            this.rackBuffer = rackBuffer;
        }

        public int RackVersion => rackService.RackVersion;

        public Stream GetEvents() => rackService.GetEvents();

        public Stream GetConfig() => rackService.GetConfig();

        Stream IRack.GetSnapshot() => rackService.GetSnapshot();

        /// <summary>
        /// The collector asks for the snapshot after the last one it fetched, so the rack drops
        /// those up to that one.
        /// </summary>
        public Snapshot GetSnapshot(SnapshotId sequenceId)
        {
            var fetched = sequenceId.SequenceId > 1 ? rackBuffer.GetRecords(sequenceId.SequenceId - 1) : null;
            if (fetched != null && fetched.SequenceId == sequenceId.SequenceId - 1)
            {
                rackBuffer.FlushBuffer(fetched.SnapshotTime);
            }
            return setpointRackService.GetSnapshot(sequenceId);
        }

        public void SetStatus(Stream recordStream) => setpointRackService.SetStatus(recordStream);

        public DateTime GetTime() => simulator.Get(Resource.Time).ToObjects<Data>().Single().TimeStamp;

        public void SetTime(DateTime time)
        {
        }

        /// <summary>
        /// Each channel registers its callback with the service of its contract.
        /// </summary>
        public void Register()
        {
            switch (OperationContext.Current.EndpointDispatcher.ContractName)
            {
                case nameof(IRack):
                    rackService.Register();
                    break;
                case nameof(ISetpointRack):
                case nameof(ISetpointRackLinkStatus):
                    setpointRackService.Register();
                    break;
            }
        }

        public void HeartBeat()
        {
        }
    }
}
