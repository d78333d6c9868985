/*
 * Exports configuration and recorded data for the selected locations. ExportAll first checks the
 * requested data-time window against a day limit. It then has the config exporter write the
 * configuration and return the data roots it covered. Those roots drive a lookup of reference-data
 * timestamps, and the roots and timestamps, with the time sources, go to five data passes in a
 * fixed order: reference, event, fast trend group, fast trend and waveform. The remaining
 * overrides only give the dialog title, file format, menu text, menu order and step count.
 */
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using Setpoint.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Controls;
using Location = Normevex.Core.Domain.CMS.Location;
using Range = Normevex.Core.Client.Helpers.Range;

namespace Normevex.Client.CMS.ViewModels.Export
{
    public abstract class CMSDataExporterViewModel : BaseExporterViewModel
    {
        public int MaxWaveformsToProcessPerIteration { get; set; }

        protected readonly IConfigExporter ConfigExporter;
        /// <summary>
        /// The same exporter list is passed unchanged to every ExportTask call; this class never
        /// chooses among the exporters itself.
        /// </summary>
        private readonly IList<IDataExporter> exporters;
        private readonly IReferenceDataService referenceDataService;

        /// <summary>
        /// Upper bound, in days, on the data-time window that ExportAll accepts.
        /// </summary>
        public int MaxExportDataDays { get; set; }

        protected CMSDataExporterViewModel(IStore store, IProvider provider, IProviderEvents providerEvents, IBufferService bufferService,
            IBufferedDataWriter bufferWriter, IStore locationStore, IEnumerable<ITimeService> timeServiceList,
            IConfigExporter configExporter, IList<IDataExporter> exporters, IReferenceDataService refDataService,
            string nameId)
            : base(store, provider, providerEvents, bufferService, bufferWriter, locationStore, timeServiceList, nameId)
        {
            this.ConfigExporter = configExporter;
            this.exporters = exporters;
            this.referenceDataService = refDataService;

            // Both properties are public and settable, so callers may replace these defaults after
            // construction.
            MaxExportDataDays = 7;
            MaxWaveformsToProcessPerIteration = 100;
        }

        protected override void ExecuteDebugExportCMS(object fileName)
        {
            // Any argument that is not a non-empty string is ignored, and nothing is exported.
            string filename = fileName as string;
            if (!string.IsNullOrEmpty(filename))
                ExportSync(filename);
        }

        protected override bool ExportAll(IList<Location> roots, IList<ITimeService> timeSourceList, CancellationTokenSource cancelToken)
        {
            bool result = true;

            // Without a DataTime source, the duration check and the time log are skipped and the
            // export still goes ahead.
            var dataTimeService = timeSourceList.FirstOrDefault(ts => ts.TimeSourceId == TimeSources.DataTime);

            if (dataTimeService != null)
            {
                var dest = dataTimeService.GetTime(CacheId.Empty);

                var totalDuration = dest.Item2.End - dest.Item2.Start;
                // Fractional days are compared with a strict greater-than. With the default limit,
                // a window of exactly 7.0 days passes, while 7.5 days throws before any
                // configuration is written.
                if (totalDuration.TotalDays > MaxExportDataDays)
                {
                    throw new ExportDurationTooLongException(
                        (float)totalDuration.TotalDays, MaxExportDataDays);
                }
                Log.AtInfo("Exporting times (UTC): " + dest.Item2.Start.ToUniversalTime().ToString() + " to " + dest.Item2.End.ToUniversalTime().ToString());
            }

            // The list stays empty if the configuration export returns false. In that case the
            // reference lookup has no roots to work from, and the five data passes still run with
            // no roots.
            var configRoots = new List<Location>();
            SetNextTask(ProgressViewModel, Strings.ExportConfiguration);
            if (this.ConfigExporter.Export(roots, (progress, taskProgress) =>
                UpdateTaskProgress(progress, Setpoint.Core.Strings.ExportConfiguration, taskProgress), 
                cancelToken))
            {
                configRoots = this.ConfigExporter.GetRoots();

                Log.AtInfo("Exporting data roots: " + configRoots.Count);

                foreach (var configRoot in configRoots)
                {
                    Log.AtInfo("Exporting data root: " + configRoot.NameAndPath);
                }
            }

            // after export config
            var refDataTimestampList = GetReferenceDataTimestampList(configRoots);

            Log.AtInfo("Exporting reference times: " + refDataTimestampList.Count);
            foreach (var referenceTime in refDataTimestampList)
            {
                Log.AtInfo("Exporting reference time: " + referenceTime);
            }

            // The &= operator does not short-circuit, so every pass runs even after an earlier one
            // fails. ExportAll returns false if any pass returned false.
            result &= this.ExportTask(this.exporters, configRoots, Strings.ExportReferenceData, ExportType.ReferenceData, refDataTimestampList, timeSourceList, cancelToken);
            result &= this.ExportTask(this.exporters, configRoots, Strings.ExportEventData, ExportType.EventData, refDataTimestampList, timeSourceList, cancelToken);
            result &= this.ExportTask(this.exporters, configRoots, Strings.ExportFastTrendDataGroup, ExportType.FastTrendDataGroup, refDataTimestampList, timeSourceList, cancelToken);
            result &= this.ExportTask(this.exporters, configRoots, Strings.ExportFastTrendData, ExportType.FastTrendData, refDataTimestampList, timeSourceList, cancelToken);
            result &= this.ExportTask(this.exporters, configRoots, Strings.ExportWaveformData, ExportType.WaveformData, refDataTimestampList, timeSourceList, cancelToken);

            return result;
        }

        private IList<DateTime> GetReferenceDataTimestampList(IList<Location> dataRoots)
        {
            // Keying by timestamp makes duplicates collapse and returns Values in ascending time
            // order.
            SortedDictionary<DateTime, DateTime> resultList = new SortedDictionary<DateTime, DateTime>();
                                                    
            // With no reference data service, the result is an empty list rather than null.
            if (referenceDataService == null)
                return resultList.Values.ToList();

            var refDataList = new List<ReferenceData>();

            // Roots whose asset the provider cannot find are dropped, and Distinct below keeps one
            // lookup per asset even when several roots share it.
            var rootAssetIds = new List<Guid<IAsset>>();
            dataRoots.Each(r =>
            {
                var asset = Provider.FindAsset(ref r.AssetId);
                if (asset != null) rootAssetIds.Add(asset.AssetId);
            });

            rootAssetIds.Distinct().Each(assId =>
            {
                var result = referenceDataService.GetReferenceData(ref assId);
                refDataList.Append(result);
                result.Each(rd =>
                {
                    refDataList.Append(referenceDataService.GetReferenceDataChildren(rd.Id));                
                });
            });

            // A timestamp equal to or earlier than FastTrendData.BaseTime is never added to the
            // result.
            foreach (var refData in refDataList)
            {
                // filter to min value
                if (refData.DynamicTimestamp > FastTrendData.BaseTime)
                    resultList[refData.DynamicTimestamp] = refData.DynamicTimestamp;
            }

            return resultList.Values.ToList();
        }

        protected override int GetStepCount()
        {
            // The six added steps line up with the configuration step plus the five ExportTask
            // passes in ExportAll, so changing that sequence means adjusting this count.
            return base.GetStepCount() + 6;  
        }

        protected override string GetExportDialogTitle()
        {
            return Strings.SaveExportDataFileTitle;
        }

        protected override string GetExportTypeFileFormat()
        {
            return Strings.ExportDataFileFormat;
        }

        protected override string GetMenuItemText()
        {
            return Strings.ExportData;
        }

        protected override string GetMenuItemToolTipText()
        {
            return Strings.ExportAFData;
        }

        protected override float GetMenuItemOrder()
        {
            return 2.2f;
        }
    }
}
