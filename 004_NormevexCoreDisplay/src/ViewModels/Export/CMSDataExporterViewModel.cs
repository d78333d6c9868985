/*
 * Runs a full data export. It first refuses any hiFrequ time range longer than MaxExportDataDays,
 * then exports the configuration, and takes the roots the config exporter reports as the roots for
 * five data tasks. Those tasks run in a fixed order: reference, event, fast-trend group,
 * fast-trend and waveform data. Each task gets the same exporters and the same sorted
 * reference-data timestamp list, which is built once before the first task. The two exception
 * types report a range that exceeds the day limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Core.Service;

namespace Normevex.CoreDisplay.ViewModels.Export
{
  public class CMSDataExporterViewModel : BaseExporterViewModel
  {
    /// <summary>
    /// Shared by every data export task; the config exporter runs first and supplies the roots the
    /// data tasks use.
    /// </summary>
    protected IList<IDataExporter> exporters;
    protected IConfigExporter configExporter;
    protected IReferenceDataService referenceDataService;

    public CMSDataExporterViewModel(IStore store, IProvider provider, IProviderEvents providerEvents, IBufferService bufferService,
                                    IBufferedDataWriter bufferWriter, IStore locationStore, IEnumerable<ITimeService> timeServiceList,
                                    IConfigExporter configExporter, IList<IDataExporter> exporters, IReferenceDataService refDataService, string nameId)
      : base (store, provider, providerEvents, bufferService, bufferWriter, locationStore, timeServiceList, nameId)
    {
      this.configExporter = configExporter;
      this.exporters = exporters;
      this.referenceDataService = refDataService;
      // Defaults that callers may overwrite through the public properties before an export starts.
      MaxExportDataDays = 7;
      MaxWaveformsToProcessPerIteration = 100;
    }

    public int MaxWaveformsToProcessPerIteration { get; set; }
    public int MaxExportDataDays { get; set; }
    public ICommand ExportCMSData;

    /// <summary>
    /// Exports straight to the given file name; a null argument, a non-string argument or an empty
    /// string does nothing.
    /// </summary>
    protected override void ExecuteDebugExportCMS(object file_name)
    {
      var fileName = file_name as string;
      if (!String.IsNullOrEmpty(fileName))
      {
        ExportSync(fileName);
      }
    }

    /// <summary>
    /// Runs all exporters
    /// </summary>
    protected override bool ExportAll(IList<Location> roots, IList<ITimeService> timeSourceList, CancellationTokenSource cancelToken)
    {
      var isSuccess = true;

      // Without a hiFrequ time source the duration check is skipped entirely.
      var hiFrequTimeSource = timeSourceList.FirstOrDefault(ts => ts.TimeSourceId == TimeSources.hiFrequ); 
      if (hiFrequTimeSource.IsNotNull())
      {
        var hiFrequTime = hiFrequTimeSource.GetTime(CacheId.Empty);
        var hiFrequSpan = hiFrequTime.Item2.End - hiFrequTime.Item2.Start;
        // For example, a span of 8.5 days against the default limit of 7 throws with ActualDays
        // 8.5 and ExpectedDays 7, before any export work starts.
        if (hiFrequSpan.TotalDays > MaxExportDataDays)
        {
          throw new Export_DurationTooLongException((float)hiFrequSpan.TotalDays, MaxExportDataDays);
        }
      }

      // If the configuration export returns false, dataRoots stays empty and the data tasks below
      // still run, with no roots.
      IList<Location> dataRoots = new List<Location>();
      SetNextTask(progressViewModel, "ExportConfiguration".Translate());
      if (configExporter.Export(roots, (progress, taskProgress) => UpdateTaskProgress(progress, "ExportConfiguration".Translate(), taskProgress, false), cancelToken))
      {
        dataRoots = configExporter.GetRoots();
      }

      IList<DateTime> refDataDynamicTimestampList = GetReferenceDataTimestampList(dataRoots, timeSourceList);
      // The non-short-circuiting &= runs every later task even after one fails, but the method
      // still returns false if any task failed.
      isSuccess &= ExportTask(exporters, dataRoots, "ExportReferenceData".Translate(), ExportType.ReferenceData, refDataDynamicTimestampList, timeSourceList, cancelToken);
      isSuccess &= ExportTask(exporters, dataRoots, "ExportEventData".Translate(), ExportType.EventData, refDataDynamicTimestampList, timeSourceList, cancelToken);
      isSuccess &= ExportTask(exporters, dataRoots, "ExportFastTrendDataGroup".Translate(), ExportType.StaticDataGroup, refDataDynamicTimestampList, timeSourceList, cancelToken);
      isSuccess &= ExportTask(exporters, dataRoots, "ExportFastTrendData".Translate(), ExportType.StaticData, refDataDynamicTimestampList, timeSourceList, cancelToken);
      isSuccess &= ExportTask(exporters, dataRoots, "ExportWaveformData".Translate(), ExportType.WaveformData, refDataDynamicTimestampList, timeSourceList, cancelToken);
      return isSuccess;
    }

    /// <summary>
    /// Collects the dynamic timestamps of the reference data under the assets found for the data
    /// roots, plus their children. It returns them distinct and in ascending order, or an empty
    /// list when no reference data service is set.
    /// </summary>
    private IList<DateTime> GetReferenceDataTimestampList(IList<Location> dataRoots, IList<ITimeService> timeSourceList)
    {
      var refDataDynamicTimestampList = new SortedDictionary<DateTime, DateTime>();
      if (referenceDataService.IsNotNull())
      {
        IList<ReferenceData> refDataList = new List<ReferenceData>();
        IList<Guid> rootAssetIds = new List<Guid>();
        dataRoots.Each(r =>
        {
          var tempAsset = ReferenceDataService.FindAsset(r.AssetId, provider);
          if (tempAsset.IsNotNull())
          {
            rootAssetIds.Add(tempAsset.AssetId);
          }
        });

        // Several roots can resolve to the same asset, so asset ids are de-duplicated before their
        // reference data is queried.
        rootAssetIds.Distinct().Each(assId =>
        {
          var assRefData = referenceDataService.GetReferenceData((Normevex.Core.Model.Guid<IAsset>)assId);
          refDataList.Append(assRefData);
          assRefData.Each(rd => refDataList.Append(referenceDataService.GetReferenceDataChildren(rd.Id)));
        });

        foreach (var refData in refDataList)
        {
          // Only timestamps strictly later than FastTrendData.BaseTime are kept.
          if (refData.DynamicTimestamp > FastTrendData.BaseTime)
          {
            // Keying by the timestamp itself drops duplicates, and the SortedDictionary yields the
            // values in ascending order.
            refDataDynamicTimestampList[refData.DynamicTimestamp] = refData.DynamicTimestamp;
          }
        }
      }
      return refDataDynamicTimestampList.Values.ToList<DateTime>();
    }

    /// <summary>
    /// Adds six steps to the base count, one each for the configuration export and the five data
    /// export tasks in ExportAll.
    /// </summary>
    protected override int GetStepCount()
    {
      var result = 0;
      result += base.GetStepCount();
      result++;
      result++;
      result++;
      result++;
      result++;
      result++;
      return result;
    }

    protected override string GetExportDialogTitle()
    {
      return "SaveExportDataFileTitle".Translate();
    }

    protected override string GetExportTypeFileFormat()
    {
      return "ExportDataFileFormat".Translate();
    }

    protected override string GetMenuItemText()
    {
      return "ExportDataMenu".Translate();
    }

    protected override string GetMenuItemToolTipText()
    {
      return "ExportAFData".Translate();
    }

    protected override float GetMenuItemOrder()
    {
      // Position of this entry among the export menu items.
      return 2.2f;
    }
  }

  public class Export_Exception : Exception
  {
    public Export_Exception()
    {
    }
  }

  /// <summary>
  /// Carries the measured span in days and the configured limit, so a caller can report both.
  /// </summary>
  public class Export_DurationTooLongException : Export_Exception
  {
    public float ActualDays { get; set; }
    public float ExpectedDays { get; set; }

    public Export_DurationTooLongException (float actualDays, float expectedDays)
    {
      this.ActualDays = actualDays;
      this.ExpectedDays = expectedDays;
    }
  }
}
