/*
 * Counts speed transients for the speed references of the waveforms under the requested roots, and
 * stores one audit item per speed series. GetExportIds reads each waveform's Speed Reference ID
 * attribute and turns the distinct non-empty values into value cache ids. ExportInner fetches
 * recorded values for all those ids from every active static data source. It then runs transient
 * detection on each series and records the count together with the detection settings in force.
 * All items are added to the audit store in a single call once every series has been processed.
 */
using Normevex.Core.Domain;
using Normevex.Core.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.CoreDisplay.DataExporters
{
    public class AuditTransientDataExporter : BaseDataExporter
    {
        private readonly IStore auditStore;
        private readonly ITransientDetection transientService;
        private readonly IList<IBufferedDataRetrieval> staticDataSources;

        /// <summary>
        /// Upper limit on the values requested in one GetValues call.
        /// </summary>
        private readonly int MaxEventsToQuery = 1000;

        public AuditTransientDataExporter(IProvider provider, IProviderEvents providerEvents, IStore auditStore, ITransientDetection transientService, IEnumerable<IBufferedDataRetrieval> staticDataSources)
            : base(provider, providerEvents, null, null, null)
        {
            this.auditStore = auditStore;
            this.transientService = transientService;
            // Null sources are dropped once here, so later loops can call them without checking.
            this.staticDataSources = staticDataSources.Where(ds => ds.IsNotNull()).ToList();
        }

        protected override bool ExportInner(IList<CacheId> idRangeList, IList<CacheId> idSingleList, IList<DateTime> timeList, IList<ITimeService> timeSourceList, Action<int, int> progress, CancellationTokenSource cancellationToken)
        {
            // No range ids means no speed reference was found, which counts as success.
            if (idRangeList.Count <= 0)
            {
                return true;
            }

            var ts = timeSourceList.FirstOrDefault(timeSource => timeSource.TimeSourceId == TimeSources.RequestedTime);
            if (ts.IsNull())
            {
                return true;
            }

            var times = ts.GetTime(CacheId.Empty);

            var auditTransientItemList = new List<AuditDataTransientItem>();
            IList<TimeSeriesData> tsdList = new List<TimeSeriesData>();
            // Every active source is queried with the full id list, so an id served by two sources
            // yields two series and two audit items.
            this.staticDataSources.Each(ds =>
                {
                    if (ds.IsActive())
                    {
                        tsdList.Append(
                            ds.GetValues(
                                CrashFileTypes.Unknown,
                                idRangeList,
                                times.Item2.Start.ToUniversalTime(),
                                times.Item2.End.ToUniversalTime(),
                                this.MaxEventsToQuery,
                                DataRetrievalAlgorithm.Recorded,
                                cancellationToken));
                    }
                });
             
            foreach (var tsd in tsdList)
            {
                var normevexValuesList = new List<NormevexValue>();
                var dataList = new List<Data>();
                // A series with no point list produces no item but still advances progress.
                if (tsd.Points.IsNotNull())
                {
                    normevexValuesList.Append(tsd.Points);
                    // Null points are left out of the speed values; each kept point is stored as
                    // valid, in local time, with its value cast to float.
                    dataList.Append(tsd.Points.Where(p => p.IsNotNull()).ToList().ConvertAll(p => new Data
                        {
                            Status = (uint)DataStatus.Valid,
                            TimeStamp = p.TimeValue.ToLocalTime(),
                            Value = (float)p.DataValue
                        }));

                    // Detection runs on the raw points. Each returned range carries a flag in
                    // Item1, and only the flagged ranges are counted as transients.
                    var transientRanges = this.transientService.GetTransientRanges(normevexValuesList, 0);
                    // The detection settings are copied onto the item, so each stored count
                    // carries the thresholds and window that produced it. The path is looked up
                    // from the series id.
                    auditTransientItemList.Add(new AuditDataTransientItem
                        {
                            Id = Guid.NewGuid(),
                            Path = this.Provider.GetPath(Guid<IAsset>.FromRaw(tsd.Id), false),
                            SpeedValues = dataList,
                            TransientDetectionSpeedFastPercent = this.transientService.TransientDetectionSpeedFastPercent,
                                                                TransientDetectionSpeedMediumLimit = this.transientService.TransientDetectionSpeedMediumLimit,
                                                                TransientDetectionSpeedMediumPercent = this.transientService.TransientDetectionSpeedMediumPercent,
                                                                TransientDetectionSpeedSlow = this.transientService.TransientDetectionSpeedSlow,
                                                                TransientDetectionSpeedSlowLimit = this.transientService.TransientDetectionSpeedSlowLimit,
                                                                TransientWindowInSeconds = this.transientService.TransientWindowInSeconds,
                            TransientCount = transientRanges.Count(t => t.Item1)
                        });
                }

                if (progress.IsNotNull())
                {
                    // Progress is reported once per returned series, not once per id, with the
                    // series count as the total.
                    progress.Invoke(1, tsdList.Count());
                }
            }

            if (auditTransientItemList.Count > 0)
            {
                this.auditStore.AddMany(auditTransientItemList);
            }

            return true;
        }

        protected override IList<CacheId> GetExportIds(IList<Location> rootList, ExportType exportType, bool isRange)
        {
            IList<CacheId> result = new List<CacheId>();
            // Only range requests for AuditTransientData produce ids.
            if (exportType != ExportType.AuditTransientData || !isRange)
            {
                return result;
            }

            var waveformIds = new List<Guid<IAsset>>();

            rootList.Each(root => waveformIds.Append(this.Provider.GetGuids(root.AssetId, NormevexAFElementType.Waveform)));

            var speedIdList = new List<Guid>();
            foreach (var wvfId in waveformIds)
            {
                // The attribute is read at the current server time. Waveforms with no speed
                // reference, or an empty one, are skipped. The value is cast to Guid, so it must
                // hold a Guid.
                var value = this.Provider.GetAttributeValue(wvfId, "Speed Reference ID", this.Provider.GetServerTime(), null, false, null);
                if (value.IsNotNull() && !value.Equals(Guid.Empty))
                {
                    speedIdList.Add((Guid)value);
                }
            }

            speedIdList.Each(sp => result.Add(this.GetCacheId(sp, Guid.Empty, String.Empty, DataReference.HasManyValues)));
            
            // Waveforms that share a speed reference would give the same id, so Distinct keeps one
            // of each as CacheId equality defines it.
            return result.Distinct().ToList();
        }
    }
}
