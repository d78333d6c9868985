/*
 * Registers, in an Autofac container, what file-based collection needs: a security principal
 * manager, a one-minute file-name time helper, two fixed drive folders, the collector creators
 * named "File" and "File OFFLINE", and a destination validator. The "File" creator is built from
 * these registrations together with the "Default" time helper from RemoteDataServerModule and the
 * "Collection" exception-deviation and transient-detection helpers from RackCollectionModule, so
 * those modules must be loaded into the same container before it is resolved. The setting
 * properties are copied into the creator when it is first resolved, not when Load runs.
 */
using System.Linq;
using System.Collections.Generic;
using Autofac;
using Normevex.Core.DataTranslator;
using Normevex.Core.Interfaces;
using Normevex.Core.Service;
using Normevex.Core.Service.Adapter.File;
using Normevex.Core.Client.Helpers;
using Autofac.Integration.Wcf;
using BKVibro.Common.Wcf;
using Normevex.Core.Service.Adapter;
using Setpoint.Core.Client.Helpers;
using Setpoint.Core.Service.Adapter.File;

namespace Normevex.Core.Modules
{
    public class CollectorFileModule : Module
    {
        /// <summary>
        /// Static, so every instance of this module shares it; it is read inside the registration
        /// lambda, so a change made before the "File" creator is first resolved still takes effect.
        /// </summary>
        public static int SDMinutesToBuffer = 5;

        public bool UseDebug { get; set; }

        public bool IsRemotingEnabled { get; set; }

        public double CorruptDataPercentage { get; set; }

        public bool UseAvailableFreeSpaceMBThreshold { get; set; }
        public int AvailableFreeSpaceMBThreshold { get; set; }

        public int AvailableFreeSpacePercentThreshold { get; set; }

        public int AdaptiveRecalculationRateInMinutes { get; set; }

        public int AdaptiveTargetSamplesPerMinute { get; set; }

        public bool UseSelfContainedSecurityPrincipalManager { get; set; }

        public int DataDiodeFolderWritePeriodMs { get; set; }

        private readonly bool useExceptionDeviation;

        /// <summary>
        /// Defaults are 100 MB and 5 percent free-space thresholds with the MB check on, adaptive
        /// recalculation every minute aiming at 60 samples, and remoting on. CorruptDataPercentage
        /// and DataDiodeFolderWritePeriodMs stay 0, and debug and the self-contained principal
        /// manager stay off unless they are set.
        /// </summary>
        public CollectorFileModule(bool useExceptionDeviation)
        {
            AvailableFreeSpaceMBThreshold = 100;
            UseAvailableFreeSpaceMBThreshold = true;
            AvailableFreeSpacePercentThreshold = 5;
            AdaptiveRecalculationRateInMinutes = 1;
            AdaptiveTargetSamplesPerMinute = 60;
            IsRemotingEnabled = true;
            
            this.useExceptionDeviation = useExceptionDeviation;
        }

        protected override void Load(ContainerBuilder builder)
        {
            // Writes the choice into a static on RemoteDataServerAuthorization during Load, so it
            // applies to the whole process and keeps the value held at Load time, while the branch
            // below registers the matching manager type.
            RemoteDataServerAuthorization.UseSelfContainedSecurityPrincipalManager = UseSelfContainedSecurityPrincipalManager;
            if (UseSelfContainedSecurityPrincipalManager)
            {
                builder.Register(c => new SelfContainedSecurityPrincipalManager())
                    .As<ISecurityPrincipalManager>().SingleInstance();
            }
            else
            {
                builder.Register(c => new WindowsSecurityPrincipalManager())
                .As<ISecurityPrincipalManager>().SingleInstance();
            }
            // Registered under "FileNameTime" with MinutesPerInterval set to 1; the "File" creator
            // below uses it as its file-name time helper.
            builder.Register(c => new MediaFileTimeIdAdapter { MinutesPerInterval = 1 })
                .Named<IFileTimeHelper>("FileNameTime").SingleInstance();

            builder.Register(c => new FixedDrive("HD"))
                .Named<IDriveFolder>("Fixed").SingleInstance();

            builder.Register(c => new FixedDrive("XC"))
                .Named<IDriveFolder>("FixedAdapter").SingleInstance();

            #region File Collector Create
            builder.Register(c =>
            {
                // This is how we get the time that we name the file when we copy it into the folder that CMF reads from.
                IFileTimeHelper timeIdBufferAdapter = c.ResolveNamed<IFileTimeHelper>("FileNameTime");

                // This is how we determine how long a piece of data is going to be.
                IFileTimeHelper sdIntervalAdapter = c.ResolveNamed<IFileTimeHelper>("Default");

                int sdMinutesToBuffer = SDMinutesToBuffer;

                int sdMilliSecondsToBuffer = 2000;

                IList<IDriveFolder> folders = new List<IDriveFolder>();
                folders.Add(c.ResolveNamed<IDriveFolder>("Fixed"));
                folders.Add(c.ResolveNamed<IDriveFolder>("FixedAdapter"));
                // ResolveOptionalNamed yields null when no "Removable" folder is registered, so
                // the list always holds three entries and the last may be null.
                folders.Add(c.ResolveOptionalNamed<IDriveFolder>("Removable"));

                return new FileCollectorCreator(timeIdBufferAdapter, sdIntervalAdapter,
                                                sdMinutesToBuffer, sdMilliSecondsToBuffer, folders,
                                                c.ResolveOptional<IDataTime>(),
                                                c.ResolveOptional<LEDLightsStateService>(),
                                                c.ResolveNamed<IExceptionDeviationHelper>("Collection"),
                                                c.ResolveNamed<ITransientDetection>("Collection"),
                                                null)
                {
                    IsRemotingEnabled = IsRemotingEnabled,
                    CorruptDataPercentage = CorruptDataPercentage,
                    UseAvailableFreeSpaceMbThreshold = UseAvailableFreeSpaceMBThreshold,
                    AvailableFreeSpaceMbThreshold = AvailableFreeSpaceMBThreshold,
                    AvailableFreeSpacePercentThreshold = AvailableFreeSpacePercentThreshold,
                    UseExceptionDeviation = useExceptionDeviation,
                    AdaptiveRecalculationRateInMinutes = AdaptiveRecalculationRateInMinutes,
                    AdaptiveTargetSamplesPerMinute = AdaptiveTargetSamplesPerMinute,
                    DataDiodeFolderWritePeriodMs = DataDiodeFolderWritePeriodMs,
                    UseDebug=UseDebug
                };
            }).Named<IServiceCollectorCreator>("File").SingleInstance();

            // A separate creator under the "File OFFLINE" name that takes none of this module's
            // settings.
            builder.Register(c => new FileReplicatorCollectorCreator(500))
                .Named<IServiceCollectorCreator>("File OFFLINE").SingleInstance();
            #endregion

            builder.Register(c => new XCFileDestinationValidator()).As<IValidate>().SingleInstance();
        }
    }
}
