/*
 * Adds an audit run to the data export view model. First it runs either the full base export or a
 * configuration-only export. Then it empties the audit store and runs seven audit stages in a
 * fixed order through the audit exporters. Every stage uses the configuration roots held by the
 * config exporter, the same time sources and the same cancellation source. The overall result is
 * true only if the first export and every stage return true. GetStepCount adds the same seven
 * stages to the base count so the progress totals match.
 */
using System;
using System.Collections.Generic;
using Normevex.Core.Interfaces;
using Normevex.Core.Extensions;
using Normevex.CoreDisplay.Interfaces;
using System.Windows.Input;
using System.Threading;
using Normevex.Core.Domain.CMS;

namespace Normevex.CoreDisplay.ViewModels.Export
{
    public class CMSAuditExporterViewModel : CMSDataExporterViewModel
    {
        public const float MBPerGB = 1024.0f;
        #region fields

        /// <summary>
        /// Holds the same store instance that is passed to the base as store; ExportAll empties it
        /// before the audit stages fill it.
        /// </summary>
        protected IStore auditStore;
        protected IAuditService auditService;
        protected IEventDataService eventDataService;
        protected ITransientDetection transientService;
        protected IList<IDataExporter> auditExporters;

        #endregion

        #region properties


        /// <summary>
        /// When true, ExportAll skips the base data export and exports only configuration before
        /// the audit stages.
        /// </summary>
        public bool IsAuditOnly { get; set; }

        public float EventsPerMB { get; set; }

        public float AuditTargetWaveformPerHourTolerancePercent { get; set; }


        #endregion

        public CMSAuditExporterViewModel(IStore store,
                                         IProvider provider,
                                         IProviderEvents providerEvents,
                                         IBufferService bufferService,
                                         IBufferedDataWriter bufferWriter,
                                         IStore locationStore,
                                         IEnumerable<ITimeService> timeServiceList,
                                         IConfigExporter configExporter,
                                         IList<IDataExporter> dataExporters,
                                         IList<IDataExporter> auditExporters,
                                         IAuditService auditService,
                                         IEventDataService eventDataService,
                                         ITransientDetection transientService,
                                         IReferenceDataService refDataService,
                                         string nameId)
            : base(store, provider, providerEvents, bufferService, bufferWriter, locationStore, timeServiceList, configExporter, dataExporters, refDataService, nameId)
        {
            auditStore = store;
            this.auditService = auditService;
            this.eventDataService = eventDataService;
            this.transientService = transientService;
            this.auditExporters = auditExporters;
            // These are starting values only; callers can overwrite both through the public
            // setters before an export.
            AuditTargetWaveformPerHourTolerancePercent = 1.5f;
            this.EventsPerMB = 144200.0f;
        }

        private void CanExport(Guid id, object o, CanExecuteRoutedEventArgs args)
        { args.CanExecute = canExecute; }

        /// <summary>
        /// Returns the combined success of the first export and all seven audit stages.
        /// </summary>
        protected override bool ExportAll(IList<Location> roots, IList<ITimeService> timeSourceList, CancellationTokenSource cancelToken)
        {
            var result = false;
            if (IsAuditOnly == false)
            {
                result = base.ExportAll(roots, timeSourceList, cancellationToken);
            }
            else
            {
                result = configExporter.Export(roots, (progress, taskProgress) => UpdateTaskProgress(progress, "ExportConfiguration".Translate(), taskProgress, false), cancelToken);
            }
            // Both branches run before this call, so the audit stages work from the roots the
            // config exporter holds after this export.
            var configRoots = configExporter.GetRoots();
            // Emptied here so that each run's audit stages start from an empty store.
            auditStore.InitializeToEmptyStore();

            // Each stage gets a new empty date list and the shared time sources. The &= operator
            // evaluates both sides, so later stages still run after an earlier stage returns
            // false, but the result stays false.
            result &= ExportTask(auditExporters, configRoots, "AuditStepGetPiTagInformation".Translate(), ExportType.AuditData, new List<DateTime>(), timeSourceList, cancelToken);
            result &= ExportTask(auditExporters, configRoots, "AuditStepGetEventInformation".Translate(), ExportType.AuditEventData, new List<DateTime>(), timeSourceList, cancelToken);
            result &= ExportTask(auditExporters, configRoots, "AuditStepGetPerformanceTagInformation".Translate(), ExportType.AuditPerformanceData, new List<DateTime>(), timeSourceList, cancelToken);

            result &= ExportTask(auditExporters, configRoots, "AuditStepGetWaveformInformation".Translate(), ExportType.AuditWaveformData, new List<DateTime>(), timeSourceList, cancelToken);
            result &= ExportTask(auditExporters, configRoots, "AuditStepGetTransientInformation".Translate(), ExportType.AuditTransientData, new List<DateTime>(), timeSourceList, cancelToken);
            result &= ExportTask(auditExporters, configRoots, "AuditStepGetSummaryInformation".Translate(), ExportType.AuditSummary, new List<DateTime>(), timeSourceList, cancelToken);
            // The saving stage comes last, after every gathering stage has run.
            result &= ExportTask(auditExporters, configRoots, "AuditStepSavingAuditInformation".Translate(), ExportType.Audit, new List<DateTime>(), timeSourceList, cancelToken);

            return result;
        }

        protected override int GetStepCount()
        {
            var stepCount = 0;
            stepCount += base.GetStepCount();
            // This must equal the number of ExportTask calls in ExportAll. For example, a base
            // count of 4 gives 11.
            stepCount += 7;
            return stepCount;
        }
    }
}
