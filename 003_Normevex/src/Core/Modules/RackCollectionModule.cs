/*
 * Registers rack-collection services: three validators, a device factory, the collection-metadata
 * CMS store, and the "Collection" exception-deviation and transient-detection helpers that
 * CollectorFileModule resolves. The constructor sets defaults for rack timing and transient
 * thresholds, and Load passes them into the objects when those are first resolved. The store's
 * repository channel and events are resolved by name from the container. The isServiceSide and
 * isFrontPanel flags decide the store's settings-file path and whether it migrates config.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autofac;
using Normevex.Core.Collection;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.Service;
using Normevex.Core.Interfaces;
using Core = Normevex.Core;
using Model = Normevex.Core.Model;
using Normevex.Core.Repository;
using Normevex.Core.Service.Adapter;
using Setpoint.Core.Service.Adapter;
using Normevex.Core.Wcf;

namespace Normevex.Core.Modules
{
    public class RackCollectionModule : Autofac.Module
    {
        private readonly bool isServiceSide;
        private readonly bool isFrontPanel;
        private readonly string databasePath;
        private readonly string serviceName;
        /// <summary>
        /// Static, so all instances of the module share these three device types.
        /// </summary>
        public static DeviceType[] SupportedDeviceTypes { get; } =
            {DeviceType.Vc8000, DeviceType.SetpointConnector, DeviceType.DataDiode};

        #region Rack Properties
        public int RackHeartbeatRate { get; set; }
        public int RackDropoutMinuteTolerance { get; set; }
        public int StaleRackInMinutes { get; set; }
        public int ExceptionDeviationMaxTimeInSeconds { get; set; }
        public int HeartbeatRateMaintenanceMultiplier { get; set; }

        // Transient
        public int TransientDetectionWindowSeconds { get; set; }
        public float TransientDetectionSpeedSlowLimit { get; set; }
        public float TransientDetectionSpeedSlow { get; set; }
        public float TransientDetectionSpeedMediumLimit { get; set; }
        public float TransientDetectionSpeedMediumPercent { get; set; }

        public float TransientDetectionSpeedFastPercent { get; set; }
        #endregion

        /// <summary>
        /// path becomes the store's database path and serviceName goes to ServiceValidator.
        /// RackHeartbeatRate defaults to 30000 and is a separate property from the one of the same
        /// name in RemoteDataServerModule, so setting one does not change the other.
        /// </summary>
        public RackCollectionModule(string path, string serviceName, bool isServiceSide = false,
            bool isFrontPanel = false)
        {
            this.serviceName = serviceName;
            this.isServiceSide = isServiceSide;
            this.isFrontPanel = isFrontPanel;
            databasePath = path;

            RackDropoutMinuteTolerance = 5;
            StaleRackInMinutes = 10;
            ExceptionDeviationMaxTimeInSeconds = 10;
            HeartbeatRateMaintenanceMultiplier = 10;
            RackHeartbeatRate = 30000;

            TransientDetectionSpeedSlowLimit = 7500;
            TransientDetectionSpeedSlow = 5;
            TransientDetectionSpeedMediumLimit = 60000;
            TransientDetectionSpeedMediumPercent = 0.002f;
            TransientDetectionSpeedFastPercent = 0.004f;
            TransientDetectionWindowSeconds = 30;
        }

        protected override void Load(ContainerBuilder builder)
        {
            // Registrations
            Log.AtInfo($"Is server side {isServiceSide} , {Path.Combine(RepositoryService.CommonApplicationDataPath, "adapter.set")}");

            // Each of the three validators here adds to the IValidate registrations. Resolving
            // IEnumerable<IValidate> returns all of them together with those from other modules,
            // while a single Resolve<IValidate> returns only the last one registered.
            builder.Register(c => new ServiceValidator(serviceName))
                .As<IValidate>().SingleInstance();

            builder.Register(c => new RackConfigValidator())
                .As<IValidate>().SingleInstance();

            // Gets every registered IDeviceFactory, including the DeviceFactory registered next,
            // because the enumerable is resolved when the validator is first built, after all
            // registrations are in place.
            builder.Register(c => new GenericRackConfigValidator(c.Resolve<IEnumerable<IDeviceFactory>>())).As<IValidate>()
                .SingleInstance();

            builder.Register(c => new DeviceFactory(RackHeartbeatRate))
                .As<IDeviceFactory>().SingleInstance();

            #region CMS Store
            // Registered both keyed by Stores.CollectionMetadata, which is how
            // RemoteDataServerModule resolves it, and as plain IStore.
            builder.Register(c =>
            {
                // The store gets one blank instance of each listed record type. The settings path
                // is adapter.set under CommonApplicationDataPath on the service side and an empty
                // string otherwise.
                Core.Model.Store cmsStore = new Core.Model.Store(
                    c.ResolveNamed<ChannelWrapper<IRepositoryService>>("RepositoryChannelWrapper"),
                    c.ResolveNamed<IRepositoryServiceEvents>("RepositoryEvents"),
                    Stores.CollectionMetadata,
                    databasePath, new List<Model.Record>
                    {
                        new AdapterDevice(),
                        new AssetAttribute(),
                        new AdapterDeviceRecordView(),
                        new RackCollectionConfiguration(),
                        new RackJobConfiguration(),
                        new AdapterDatabase(),
                        new PIConfiguration()
                    }, isServiceSide ? Path.Combine(RepositoryService.CommonApplicationDataPath, "adapter.set")
                        : string.Empty);

                cmsStore.UseWorkQueueTransactions = true;
                // Migration is on for the service side or the front panel, while work-queue
                // transactions are always turned on.
                cmsStore.MigrateConfig = isServiceSide || isFrontPanel;

                return cmsStore;
            }).Keyed<IStore>(Stores.CollectionMetadata)
                .SingleInstance()
                .As<IStore>();

            #endregion
            #region Exception Deviation
            builder.Register(c => new ExceptionDeviationHelper
            {
                ExcDevMaxTimeInSeconds = ExceptionDeviationMaxTimeInSeconds
            }).Named<IExceptionDeviationHelper>("Collection")
                .SingleInstance();
            #endregion

            #region Transient Detection
            // Defaults are 7500 and 60000 for the slow and medium limits, 5 for the slow value,
            // 0.002 and 0.004 for the medium and fast percentages, and a 30-second window.
            builder.Register(c => new TransientDetectionService
            {
                TransientDetectionSpeedSlowLimit = TransientDetectionSpeedSlowLimit,
                TransientDetectionSpeedSlow = TransientDetectionSpeedSlow,
                TransientDetectionSpeedMediumLimit = TransientDetectionSpeedMediumLimit,
                TransientDetectionSpeedMediumPercent = TransientDetectionSpeedMediumPercent,
                TransientDetectionSpeedFastPercent = TransientDetectionSpeedFastPercent,
                TransientWindowInSeconds = TransientDetectionWindowSeconds
            }).Named<ITransientDetection>("Collection")
                .SingleInstance();
            #endregion
        }
    }
}
