/*
 * Registers the CMS client's time services and plot factories with an Autofac container builder,
 * as part of the CMSModule partial class. LoadTimeServices adds seven TimeAndModeService
 * singletons, each also exposed as IClientService. They differ in time source, poller, optional
 * linked time service and the name consumers resolve them by. LoadFactories adds one singleton
 * IPlotFactory per plot variant, most built from the provider, the Trend and Demo stores and the
 * active reference data. Nothing is built here: each lambda runs when the container first resolves
 * that service, so every dependency it resolves must be registered in the same container by then.
 */
using Autofac;
using Normevex.Core.Service;
using System.Collections.Generic;
using Normevex.Core.Client;
using Normevex.Core.Interfaces;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Client.CMS.PlotFactory;
using Normevex.CoreDisplay.Factory;
using Normevex.Client.CMS.PlotFactory.Traces;
using Normevex.CoreDisplay.Factory.Traces;

namespace Normevex.Client.CMS.Modules
{
    public partial class CMSModule : ApplicationModule
    {
        /// <summary>
        /// Static because it reads no instance state. Every service gets the Settings store. The
        /// fourth argument is a named poller only for the plot, overall and instantaneous overlay
        /// services and null for the rest. Consumers must resolve by the string given to Named,
        /// which is not always the label passed as the last constructor argument.
        /// </summary>
        private static void LoadTimeServices(ContainerBuilder builder)
        {
            // Plot Time is polled by the "Demo Poller" registration. It is also resolved by name
            // as the linked time service of the reference data edit service below, so renaming it
            // makes that resolution fail.
            builder.Register(c => new TimeAndModeService(
                TimeSources.Plot,
                c.Resolve<IProvider>(),
                c.Resolve<IProviderEvents>(),
                c.ResolveNamed<IPoller>("Demo Poller"),
                c.ResolveKeyed<IStore>(Stores.Settings),
                null,
                "Plot Time"))
                .Named<ITimeService>("Plot Time")
                .Named<ITimeServiceEvents>("Plot Time")
                .As<IClientService>()
                .SingleInstance();

            // Same time source as Plot Time but polled by the "Overall" poller. Being a separate
            // registration, it yields its own singleton rather than sharing the Plot Time
            // instance.
            builder.Register(c => new TimeAndModeService(
                TimeSources.Plot,
                c.Resolve<IProvider>(),
                c.Resolve<IProviderEvents>(),
                c.ResolveNamed<IPoller>("Overall"),
                c.ResolveKeyed<IStore>(Stores.Settings),
                null,
                "Overall Time"))
                .Named<ITimeService>("Overall Time")
                .Named<ITimeServiceEvents>("Overall Time")
                .As<IClientService>()
                .SingleInstance();

            // Has no poller. It is resolved as "Reference Data Time", while its constructor
            // receives the label "Reference Data Time Service".
            builder.Register(c => new TimeAndModeService(
                TimeSources.ReferenceData,
                c.Resolve<IProvider>(),
                c.Resolve<IProviderEvents>(),
                null,
                c.ResolveKeyed<IStore>(Stores.Settings),
                null,
                "Reference Data Time Service"))
                .Named<ITimeService>("Reference Data Time")
                .Named<ITimeServiceEvents>("Reference Data Time")
                .As<IClientService>()
                .SingleInstance();

            // The only registration in this method also exposed as plain ITimeServiceEvents. So an
            // unnamed Resolve<ITimeServiceEvents>() returns this gap reference service unless
            // another default registration is added later.
            builder.Register(c => new TimeAndModeService(
                TimeSources.GapReference,
                c.Resolve<IProvider>(),
                c.Resolve<IProviderEvents>(),
                null,
                c.ResolveKeyed<IStore>(Stores.Settings),
                null,
                "Gap Reference Time Service"))
                .Named<ITimeService>("Gap Reference Data Time")
                .Named<ITimeServiceEvents>("Gap Reference Data Time")
                .As<ITimeServiceEvents>()
                .As<IClientService>()
                .SingleInstance();

            // Resolved as "Slow Roll Data Time", which differs from the label handed to the
            // constructor.
            builder.Register(c => new TimeAndModeService(
                TimeSources.SlowRoll,
                c.Resolve<IProvider>(),
                c.Resolve<IProviderEvents>(),
                null,
                c.ResolveKeyed<IStore>(Stores.Settings),
                null,
                "Slow Roll Time Service"))
                .Named<ITimeService>("Slow Roll Data Time")
                .Named<ITimeServiceEvents>("Slow Roll Data Time")
                .As<IClientService>()
                .SingleInstance();

            // The only time service given a linked ITimeService, taken from the "Plot Time"
            // registration. Resolving this service therefore also creates the Plot Time singleton
            // if it does not exist yet.
            builder.Register(c => new TimeAndModeService(
                    TimeSources.EditReferenceData,
                    c.Resolve<IProvider>(),
                    c.Resolve<IProviderEvents>(),
                    null,
                    c.ResolveKeyed<IStore>(Stores.Settings),
                    c.ResolveNamed<ITimeService>("Plot Time"),
                    "Reference Data Edit Time Service"))
                    .Named<ITimeService>("Reference Data Edit Time")
                    .Named<ITimeServiceEvents>("Reference Data Edit Time")
                    .As<IClientService>()
                    .SingleInstance();

            // Resolves the same "Overall" poller registration as Overall Time. Whether both
            // receive one poller instance depends on that registration's lifetime.
            builder.Register(c => new TimeAndModeService(
                    TimeSources.IsInstantaneousOverlay,
                    c.Resolve<IProvider>(),
                    c.Resolve<IProviderEvents>(),
                    c.ResolveNamed<IPoller>("Overall"),
                    c.ResolveKeyed<IStore>(Stores.Settings),
                    null,
                    "InstantaneousOverlay"))
                    .Named<ITimeService>("InstantaneousOverlay")
                    .Named<ITimeServiceEvents>("InstantaneousOverlay")
                    .As<IClientService>()
                    .SingleInstance();
        }

        /// <summary>
        /// An instance method because it reads UseEvents. That flag is checked while registrations
        /// are added, not when they are resolved, so it must hold its final value before this runs.
        /// Resolving IEnumerable&lt;IPlotFactory&gt; returns every factory registered here.
        /// Resolving a single IPlotFactory returns the last one registered.
        /// </summary>
        private void LoadFactories(ContainerBuilder builder)
        {
            // Unlike the other factories here, TrendFactory takes the Trend store before the
            // provider. This registration keeps the default TheType.
            builder.Register(c => new TrendFactory(c.ResolveKeyed<IStore>(Stores.Trend),
                    c.Resolve<IProvider>(), c.ResolveKeyed<IStore>(Stores.Demo)))
                .As<IPlotFactory>()
                .SingleInstance();

            // Identical to the previous registration except that TheType is set to RawSignalLines,
            // so two distinct trend factories end up in the IPlotFactory set.
            builder.Register(c => new TrendFactory(c.ResolveKeyed<IStore>(Stores.Trend),
                    c.Resolve<IProvider>(), c.ResolveKeyed<IStore>(Stores.Demo))
                {
                    TheType = PlotTypes.RawSignalLines
                })
                .As<IPlotFactory>()
                .SingleInstance();

            builder.Register(c => new TimelineFactory(c.Resolve<IProvider>(), 
                    c.ResolveKeyed<IStore>(Stores.Trend), c.ResolveKeyed<IStore>(Stores.Demo)))
                .As<IPlotFactory>()
                .SingleInstance();

            // The two transient factories share a MaximumPoints of 50 and differ only in
            // RelevantFlags, whose values are passed through unchanged.
            builder.Register(c => new TransientFactory(c.Resolve<IProvider>(), 
                    c.ResolveKeyed<IStore>(Stores.Trend), c.ResolveKeyed<IStore>(Stores.Demo), c.Resolve<IActiveReferenceData>())
            {
                MaximumPoints = 50,
                RelevantFlags = 1280u
            })
                .As<IPlotFactory>()
                .SingleInstance();

            builder.Register(c => new TransientFactory(c.Resolve<IProvider>(), 
                    c.ResolveKeyed<IStore>(Stores.Trend), c.ResolveKeyed<IStore>(Stores.Demo), c.Resolve<IActiveReferenceData>())
            {
                MaximumPoints = 50,
                RelevantFlags = 3072u
            })
                .As<IPlotFactory>()
                .SingleInstance();

            // Like the air gap, rotor, stator, orbit timebase and rod position factories below,
            // this one takes provider, Trend store, Demo store and active reference data in that
            // order.
            builder.Register(c =>
                    new ShaftCenterLineFactory(c.Resolve<IProvider>(), c.ResolveKeyed<IStore>(Stores.Trend),
                    c.ResolveKeyed<IStore>(Stores.Demo), c.Resolve<IActiveReferenceData>()))
                .As<IPlotFactory>()
                .SingleInstance();

            builder.Register(c =>
                new TemplatedPlotFactory(c.Resolve<IProvider>(), c.ResolveKeyed<IStore>(Stores.Trend),
                    c.ResolveKeyed<IStore>(Stores.Demo)))
                .As<IPlotFactory>()
                .SingleInstance();

            // The three spectrum registrations are the same class told apart by the plot type
            // passed to the constructor. This one keeps the default OverlayApplies, while the
            // waterfall and surface variants set it to false.
            builder.Register(c =>
                new SpectrumFactory(c.Resolve<IProvider>(), c.ResolveKeyed<IStore>(Stores.Trend),
                    c.ResolveKeyed<IStore>(Stores.Demo), PlotTypes.Frequency_Spectrum, c.Resolve<IActiveReferenceData>()))
                .As<IPlotFactory>()
                .SingleInstance();

            builder.Register(c =>
                new SpectrumFactory(c.Resolve<IProvider>(), c.ResolveKeyed<IStore>(Stores.Trend),
                    c.ResolveKeyed<IStore>(Stores.Demo), PlotTypes.Frequency_Waterfall, c.Resolve<IActiveReferenceData>())
                {
                    OverlayApplies = false
                })
                .As<IPlotFactory>()
                .SingleInstance();

            builder.Register(c =>
                new SpectrumFactory(c.Resolve<IProvider>(), c.ResolveKeyed<IStore>(Stores.Trend),
                    c.ResolveKeyed<IStore>(Stores.Demo), PlotTypes.Frequency_Surface, c.Resolve<IActiveReferenceData>())
                {
                    OverlayApplies = false
                })
                .As<IPlotFactory>()
                .SingleInstance();

            builder.Register(c => new AirGapFactory(c.Resolve<IProvider>(), c.ResolveKeyed<IStore>(Stores.Trend), 
                                c.ResolveKeyed<IStore>(Stores.Demo), c.Resolve<IActiveReferenceData>()))
                                .As<IPlotFactory>()
                                .SingleInstance();

            builder.Register(c => new RotorProfileFactory(c.Resolve<IProvider>(), c.ResolveKeyed<IStore>(Stores.Trend),
                                c.ResolveKeyed<IStore>(Stores.Demo), c.Resolve<IActiveReferenceData>()))
                                .As<IPlotFactory>()
                                .SingleInstance();

            builder.Register(c => new StatorProfileFactory(c.Resolve<IProvider>(), c.ResolveKeyed<IStore>(Stores.Trend),
                                c.ResolveKeyed<IStore>(Stores.Demo), c.Resolve<IActiveReferenceData>()))
                                .As<IPlotFactory>()
                                .SingleInstance();

            builder.Register(c => new OrbitTimebaseFactory(c.Resolve<IProvider>(), c.ResolveKeyed<IStore>(Stores.Trend),
                                c.ResolveKeyed<IStore>(Stores.Demo), c.Resolve<IActiveReferenceData>()))
                                .As<IPlotFactory>()
                                .SingleInstance();

            // The data table factory and both event frame factories are registered only when
            // UseEvents is true. Otherwise they are absent from the enumerated IPlotFactory set.
            // The data table factory needs IReferenceDataProvider instead of IActiveReferenceData.
            if (UseEvents)
            {
                builder.Register(c =>
                        new DataTableFactory(c.Resolve<IProvider>(), c.ResolveKeyed<IStore>(Stores.Trend),
                            c.ResolveKeyed<IStore>(Stores.Demo), c.Resolve<IReferenceDataProvider>()))
                    .As<IPlotFactory>()
                    .SingleInstance();

                // The two event frame factories differ only in the RelevantFlags value they are
                // given.
                builder.Register(c =>
                        new EventFrameFactory(c.Resolve<IProvider>(), c.ResolveKeyed<IStore>(Stores.Trend),
                            c.ResolveKeyed<IStore>(Stores.Demo))
                        {
                            RelevantFlags = 786432u
                        })
                    .As<IPlotFactory>()
                    .SingleInstance();

                builder.Register(c =>
                        new EventFrameFactory(c.Resolve<IProvider>(), c.ResolveKeyed<IStore>(Stores.Trend),
                            c.ResolveKeyed<IStore>(Stores.Demo))
                        {
                            RelevantFlags = 131072u
                        })
                    .As<IPlotFactory>()
                    .SingleInstance();
            }

            builder.Register(c => new RodPositionFactory(c.Resolve<IProvider>(), c.ResolveKeyed<IStore>(Stores.Trend), 
                c.ResolveKeyed<IStore>(Stores.Demo), c.Resolve<IActiveReferenceData>()))
                .As<IPlotFactory>()
                .SingleInstance();

            // The waveform and segments trace factories get the same plot type as the RecipFactory
            // itself, so change the three together. The trace factory list is built inside the
            // lambda, and with SingleInstance that happens once, on first resolution.
            builder.Register(c => new RecipFactory(
                    c.Resolve<IProvider>(),
                    c.ResolveKeyed<IStore>(Stores.Trend),
                    c.ResolveKeyed<IStore>(Stores.Demo),
                    new List<ITraceFactory>
                    {
                        new GasForceTraceFactory(),
                        new InertialLoadTraceFactory(),
                        new RodLoadTraceFactory(),
                        new RecipWaveformTraceFactory(PlotTypes.Recip_Waveform)
                        {

                        },
                        new SegmentsTraceFactory(PlotTypes.Recip_Waveform)
                        {

                        }
                    },
                    c.Resolve<IActiveReferenceData>(),
                    PlotTypes.Recip_Waveform
                ))
                .As<IPlotFactory>()
                .SingleInstance();

            // The integrity variant composes just two trace factories. Again the waveform trace
            // factory's plot type matches the one passed to RecipFactory.
            builder.Register(c => new RecipFactory(
                    c.Resolve<IProvider>(),
                    c.ResolveKeyed<IStore>(Stores.Trend),
                    c.ResolveKeyed<IStore>(Stores.Demo),
                    new List<ITraceFactory>
                    {
                        new RecipWaveformTraceFactory(PlotTypes.Recip_Integrity_Waveform)
                        {

                        },
                        new AdiabaticPressureTraceFactory()
                    },
                    c.Resolve<IActiveReferenceData>(),
                    PlotTypes.Recip_Integrity_Waveform
                ))
                .As<IPlotFactory>()
                .SingleInstance();
        }
    }
}
