/*
 * Builds transient-detection audit records for speed series over the selected absolute time
 * window. GetExportIds turns the waveforms under each root into the speed references they name.
 * ExportInner reads those series from every active buffered data source and runs the transient
 * detector on each series' points. For each series with points it stores an AuditDataTransientItem
 * holding the converted samples, the detector's current settings and the count of detected
 * transients. Both methods override BaseDataExporter, and its Provider supplies the paths and
 * attributes.
 */
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Normevex.Core;
using Normevex.Core.DataTranslator;

namespace Normevex.Client.CMS.DataExporters
{
    public class AuditTransientDataExporter : BaseDataExporter
    {
        #region private members

        /// <summary>
        /// Passed as the maximum event count to each data source's GetValues call, together with
        /// the FilterMinMax retrieval algorithm.
        /// </summary>
        private const int MaxEventsToQuery = 1000;

        private readonly IStore auditStore;
        private readonly ITransientDetection transientService;
        /// <summary>
        /// Null entries in the injected sequence are dropped in the constructor, so ExportInner can
        /// call IsActive on each source without a null check.
        /// </summary>
        private readonly IList<IBufferedDataRetrieval> staticDataSources;

        #endregion

        #region constructors

        public AuditTransientDataExporter(IProvider provider, IProviderEvents providerEvents, IStore auditStore,
            ITransientDetection transientService, IEnumerable<IBufferedDataRetrieval> staticDataSources) : base(
            provider, providerEvents, null, null, null)
        {
            this.auditStore = auditStore;
            this.transientService = transientService;
            this.staticDataSources = staticDataSources.Where(ds => ds != null).ToList();
        }

        #endregion


        #region BaseDataExporter

        protected override bool ExportInner(IList<CacheId> idRangeList, IList<CacheId> idSingleList,
            IList<DateTime> timeList, IList<ITimeService> timeSourceList, Action<int, int> progress,
            CancellationTokenSource cancellationToken)
        {
            // If we don't have range points why are we here?
            if (idRangeList.Count <= 0)
            {
                // An empty range list ends the export as successful, with nothing stored and no
                // progress reported.
                return true;
            }

            // Use First Absolute Time in the List
            var timeSource =
                timeSourceList.FirstOrDefault(ts => ts.TimeSourceId == Core.Domain.TimeSources.Absolute);
            // Only the first Absolute time source is used; without one the export also returns
            // true without querying anything.
            if (timeSource == null)
            {
                return true;
            }

            // The window comes from Item2. Its Start and End are converted to UTC for the data
            // source query, and sample time stamps are converted back to local time below.
            var setTime = timeSource.GetTime(CacheId.Empty);
            var timeStart = setTime.Item2.Start;
            var timeEnd = setTime.Item2.End;

            var auditDataTransientItems = new List<AuditDataTransientItem>();
            IList<TimeSeriesData> tsdList = new List<TimeSeriesData>();
            staticDataSources.Each(ds =>
            {
                // Inactive sources are skipped, and each active source is queried for the whole id
                // range into the one list processed below.
                if (ds.IsActive())
                {
                    tsdList.Append(ds.GetValues(default(CrashFileTypes), idRangeList, setTime.Item2.Start.ToUniversalTime(),
                        setTime.Item2.End.ToUniversalTime(), MaxEventsToQuery, Core.Interfaces.DataRetrievalAlgorithm.FilterMinMax,
                        cancellationToken));
                }
            });

            foreach (var tsd in tsdList)
            {
                var valueList = new List<NormevexValue>();
                var dataValueList = new List<Data>();
                // A series with null Points gets no audit item but still advances progress below.
                if (tsd.Points != null)
                {
                    valueList.Append(tsd.Points);
                    // Null points are removed before conversion, and each kept point becomes a
                    // Data sample with Raw status, a local time stamp and its value narrowed to
                    // float; the detector is still given the unfiltered valueList.
                    dataValueList.Append(tsd.Points.Where(p => p != null).ToList()
                        .ConvertAll(p => new Data
                        {
                            Status = (uint) RecordedState.Raw,
                            TimeStamp = p.TimeValue.ToLocalTime(),
                            Value = (float) p.DataValue
                        }));
                    // TransientCount below counts the returned tuples whose Item1 is true, so
                    // three ranges with two of them true give 2.
                    var transientRanges = transientService.GetTransientRanges(valueList);

                    // The detector's thresholds are copied into the item, so the stored record
                    // shows the settings that produced its count.
                    auditDataTransientItems.Add(new AuditDataTransientItem
                    {
                        Id = Guid.NewGuid(),
                        Path = Provider.GetPath(Core.Model.Guid<IAsset>.FromRaw(tsd.Id)), 
                        SpeedValues = dataValueList,
                        TransientDetectionSpeedFastPercent = transientService.TransientDetectionSpeedFastPercent,
                        TransientDetectionSpeedMediumLimit = transientService.TransientDetectionSpeedMediumLimit,
                        TransientDetectionSpeedMediumPercent = transientService.TransientDetectionSpeedMediumPercent,
                        TransientDetectionSpeedSlow = transientService.TransientDetectionSpeedSlow,
                        TransientDetectionSpeedSlowLimit = transientService.TransientDetectionSpeedSlowLimit,
                        TransientWindowInSeconds = transientService.TransientWindowInSeconds,
                        TransientCount = transientRanges.Count(t => t.Item1)
                    });
                }

                // Called once per series, with or without points, reporting a step of 1 out of the
                // total series count.
                progress?.Invoke(1, tsdList.Count());
            }

            // Must always queue the item for export for the progress to be complete!
            if (auditDataTransientItems.Count > 0)
                auditStore.AddMany(auditDataTransientItems);
            return true;
        }

        /// <summary>
        /// Only range requests of the TransientExport type yield ids; other types or single-point
        /// requests get an empty list.
        /// </summary>
        protected override IList<CacheId> GetExportIds(IList<Core.Domain.CMS.Location> rootList,
            ExportType exportType, bool isRange)
        {
            IList<CacheId> result = new List<CacheId>();

            if (exportType != ExportType.TransientExport || !isRange)
                return result;

            var wfAssetGuids = rootList.SelectMany(root =>
                Provider.GetGuids(root.AssetId, NormevexAFElementType.Waveform)).ToList();

            // Has Transient Speed Reference ID attribute?
            var guidList = new List<Guid>();
            foreach (var wf in wfAssetGuids)
            {
                // Server time is fetched for each waveform and used as the time at which its Speed
                // Reference ID attribute is read.
                var relativeTime = Provider.GetServerTime();
                var attributeValue = Provider.GetAttributeValue(wf, "Speed Reference ID", relativeTime, null);
                // Waveforms without the attribute, or with an empty Guid, add nothing; several
                // waveforms naming the same reference are collapsed by the Distinct below.
                if (attributeValue != null && !attributeValue.Equals(Guid.Empty))
                {
                    guidList.Add((Guid)attributeValue);
                }
            }

            // Add the Transient Speed Reference IDs to the CacheId list
            guidList.Each(sp =>
                result.Add(GetCacheId(sp, Guid.Empty, string.Empty, DataReference.HasManyValues, 0)));

            // Ensure no duplicates are added
            return result.Distinct().ToList();
        }

        #endregion
    }
}
