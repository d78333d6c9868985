/*
 * Extends the CMS data export with audit steps that run after the main export, plus a debug path
 * that exports configuration first. The debug handler sets IsAuditOnly around an ordinary Export
 * run. ExportAll reads that flag to choose between exporting only the configuration and running
 * the full base export. Either way the audit store is reset to empty and six audit ExportTask
 * steps run against the roots returned by the configuration exporter.
 */
#region

using System.Collections.Generic;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;
using System.Threading;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Service;
using Setpoint.Core;
using Normevex.CoreDisplay.ViewModels.Export;

#endregion

namespace Normevex.Client.CMS.ViewModels.Export
{
  public class CmsAuditExporterViewModel : CMSDataExporterViewModel
  {
    #region Private Fields

    /// <summary>
    /// Same store object passed to the base. ExportAll resets it to empty through
    /// IDatabaseManagement before the audit steps, so it must implement that interface.
    /// </summary>
    private readonly IStore                        auditStore;
    private readonly IList<IDataExporter> auditExporters;

    /// <summary>
    /// True only while a debug export runs. ExportAll reads it to replace the base data export with
    /// the configuration export.
    /// </summary>
    public bool IsAuditOnly { get; private set; }
    public float EventsPerMb { get; }
    public float AuditTargetWaveformPerHourTolerancePercent { get; }

    #endregion

    #region Public Constructors

    public CmsAuditExporterViewModel(IStore store, IProvider provider, IProviderEvents providerEvents,
                                  IBufferService bufferService, IBufferedDataWriter bufferWriter, 
                                  IStore locationStore, IEnumerable<ITimeService> timeServiceList, IConfigExporter configExporter,
                                  IList<IDataExporter> dataExporters, IList<IDataExporter> auditExporters,
                                  IReferenceDataService refDataService, string nameId)
      : base(store, provider, providerEvents, bufferService, bufferWriter, locationStore, timeServiceList, configExporter,
             dataExporters, refDataService, nameId)
    {
      auditStore  = store;
      this.auditExporters = auditExporters;

      AuditTargetWaveformPerHourTolerancePercent = 1.5f;
      EventsPerMb = 144200;
    }

    #endregion

    #region Debug and Audit Exports

    /// <summary>
    /// Mirrors ExportSync but sets IsAuditOnly and uses a fixed file name instead of the argument
    /// or a save dialog. A file of that name relative to the working directory is deleted and
    /// rewritten.
    /// </summary>
    protected override void ExecuteDebugExportCMS(object fileName)
    {
      IsAuditOnly = true;

      // Get Roots
      var roots = GetExportRoots();

     var exportTimeServiceList = new List<ITimeService>();

      // Create time services
      SourceTimeServiceList.Each(ts =>
      {
        ITimeService exportTimeService = new TimeAndModeService(ts.TimeSourceId, Provider, ProviderEvents, null, null, null,
          "Export Time Source " + ts.TimeSourceId, null);

        var tupleResult = ts.GetTime(CacheId.Empty);

        exportTimeService.SetTimeAndMode(tupleResult.Item1, tupleResult.Item2, tupleResult.Item3);

        exportTimeServiceList.Add(exportTimeService);
      });


      // Export
      Export(roots, exportTimeServiceList, "dummyFile.txt");

      // Dispose of export services
      exportTimeServiceList.Each(ts => ((System.IDisposable)ts).Dispose());

      IsAuditOnly = false;
    }

    /// <summary>
    /// The debug path reports configuration progress under the configuration title. The full path
    /// passes the CancellationToken property, which Export set to the same token source given here.
    /// </summary>
    protected override bool ExportAll(IList<Location> roots, IList<ITimeService> timeSourceList, CancellationTokenSource cancelToken)
    {
      var success = IsAuditOnly
                      ? ConfigExporter.Export(roots,
                                              (float progress, string taskProgress) =>
                                              {
                                                UpdateTaskProgress(progress, Strings.ExportConfiguration, taskProgress);
                                              },
                                              cancelToken)
                      : base.ExportAll(roots, timeSourceList, CancellationToken);

      // Get Root from configExporter
      var configRoots = ConfigExporter.GetRoots();

      // Configure Audit database
      ((IDatabaseManagement)auditStore).InitializeToEmptyStore();

      // Every audit step passes showError false, so each returns true and never adds to errorList.
      // Only the first stage can make success false. Each step calls SetNextTask unless
      // cancellation was requested, and so uses one step of the total.
      success &= ExportTask(auditExporters, 
                            configRoots, 
                            Strings.AuditStepGetPiTagInformation,  
                            ExportType.AuditData, new List<System.DateTime>(), timeSourceList, cancelToken, false);
      success &= ExportTask(auditExporters, 
                            configRoots, 
                            Strings.AuditStepGetPerformanceTagInformation, 
                            ExportType.AuditPerformanceData, new List<System.DateTime>(), timeSourceList, cancelToken, false);
      success &= ExportTask(auditExporters, 
                            configRoots, 
                            Strings.AuditStepGetWaveformInformation,       
                            ExportType.AuditWaveformData, new List<System.DateTime>(), timeSourceList, cancelToken, false);
      success &= ExportTask(auditExporters, 
                            configRoots, 
                            Strings.AuditStepGetTransientInformation,      
                            ExportType.AuditTransientData, new List<System.DateTime>(), timeSourceList, cancelToken, false);
      success &= ExportTask(auditExporters, 
                            configRoots, 
                            Strings.AuditStepGetSummaryInformation,        
                            ExportType.AuditSummary, new List<System.DateTime>(), timeSourceList, cancelToken, false);
      // The saving step runs after the five audit steps before it, all on the same configuration
      // roots.
      success &= ExportTask(auditExporters, 
                            configRoots, 
                            Strings.AuditStepSavingAuditInformation,       
                            ExportType.Audit, new List<System.DateTime>(), timeSourceList, cancelToken, false);

      // False only when the configuration or base export failed, because every audit step reports
      // true.
      return success;
    }

    protected override int GetStepCount()
    {
      // Adds this class's configuration and audit steps on top of the base count, which already
      // covers the base steps.
      int steps = base.GetStepCount();

      steps += 7; // ConfigData

      return steps;
    }

    #endregion
  }
}
