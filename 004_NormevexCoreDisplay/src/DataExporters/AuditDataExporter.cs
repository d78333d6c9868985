/*
 * Builds audit records about stored data. GetExportIds turns the roots into cache ids for the
 * measurement locations and waveforms under them, plus the asset ids found under an empty parent.
 * GetSampleCount weighs those ids to size the job. ExportInner asks the audit service on each
 * server about the ids over the requested window, then sets three things on each returned item
 * before storing it: whether it is static, its events per second and its estimated size. Ids are
 * produced only for AuditData range requests, so other export types find nothing to do here.
 */
using Normevex.Core.Domain;
using Normevex.Core.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Normevex.CoreDisplay.DataExporters
{
    using System.Threading;

    using Normevex.Core;
    using Normevex.Core.Client.Helpers;
    using Normevex.Core.DataTranslator;
    using Normevex.Core.Domain.CMS;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.CoreDisplay.Interfaces;

    public class AuditDataExporter : BaseDataExporter
    {
        private readonly IStore auditStore;
        private readonly IAuditService auditService;

        /// <summary>
        /// Divisor for ConsumedSizeMb; the constructor sets it to 144200, so an item with 288400
        /// events is given 2.0 MB.
        /// </summary>
        public float EventsPerMB { get; set; }

        public AuditDataExporter(IProvider provider, IProviderEvents providerEvents, IStore auditStore, IAuditService auditService)
            : base(provider, providerEvents, null, null, null)
        {
            this.auditStore = auditStore;
            this.auditService = auditService;
            this.EventsPerMB = 144200;
        }

        /// <summary>
        /// Weighs each range id by its relationship: 2 per measurement location, 3 per waveform and
        /// 1 per rack asset, with any other relationship adding 0. For example, 4 measurement
        /// locations, 2 waveforms and 1 rack give 4*2 + 2*3 + 1 = 15.
        /// </summary>
        public override int GetSampleCount(CrashFileTypes fileType, IList<Location> idRootList, IList<DateTime> timeList, ExportType exportType, IList<ITimeService> timeSourceList)
        {
            int result = 0;
            var idList = this.GetExportIds(idRootList, exportType, true);
            var idSingleList = this.GetExportIds(idRootList, exportType, false);
            idList.Each(id =>
                {
                    if (id.RelationshipTypeId == DataReference.HasManyValues)
                    {
                        result += 2;
                    }
                    else if (id.RelationshipTypeId == DataReference.HasManyWaveforms)
                    {
                        result += 3;
                    }
                    else if (id.RelationshipTypeId == DataReference.HasStatus)
                    {
                        result += 1;
                    }
                });

            return result;
        }

        protected override bool ExportInner(IList<CacheId> idRangeList, IList<CacheId> idSingleList, IList<DateTime> timeList, IList<ITimeService> timeSourceList, Action<int, int> progress, CancellationTokenSource cancellationToken)
        {
            // No range ids means nothing to audit, which counts as success.
            if (idRangeList.Count <= 0)
            {
                return true;
            }

            // Without a RequestedTime source there is no window to query, so the export ends as a
            // success with nothing stored.
            var ts = timeSourceList.FirstOrDefault(timeSource => timeSource.TimeSourceId == TimeSources.RequestedTime);
            if (ts.IsNull())
            {
                return true;
            }

            // GetTime is called with an empty cache id, so one shared window applies to every id;
            // Item2 holds its start and end.
            var result = ts.GetTime(CacheId.Empty);
            var startTime = result.Item2.Start;
            var endTime = result.Item2.End;
            var time = endTime - startTime;

            var serverList = this.GetServerNames();
            foreach (var server in serverList)
            {
                // Every server gets the same id list and window, and the progress callback is
                // handed to the service.
                var dataItemList = auditService.GetAuditInformation(server, idRangeList, startTime, endTime, progress);
                foreach (var item in dataItemList)
                {
                    if (item.IsNotNull())
                    {
                        item.IsStaticData = this.IsStaticAuditItem(item);
                        // One second is added to the span so a zero-length window cannot divide by
                        // zero: 7200 events over a 3599-second window give 7200 / 3600 = 2 events
                        // per second.
                        item.EventsPerSecond = (float)(item.EventCount / (time.TotalSeconds + 1));
                        item.ConsumedSizeMb = (float)(item.EventCount / EventsPerMB);
                    }
                }

                // The store is only called when the server returned items.
                if (dataItemList.Count > 0)
                {
                    auditStore.AddMany(dataItemList);
                }
            }

            return true;
        }

        protected override IList<CacheId> GetExportIds(IList<Location> rootList, ExportType exportType, bool isRange)
        {
            IList<CacheId> result = new List<CacheId>();
            // Only range requests for AuditData produce ids; any other combination returns an
            // empty list.
            if (exportType != ExportType.AuditData || !isRange) return result;

            var waveformIds = new List<Guid<IAsset>>();
            var measurementIds = new List<Guid<IAsset>>();
            var rackIds = new List<Guid<IAsset>>();
            rackIds.Append(this.Provider.GetGuids(Guid<IAsset>.Empty, NormevexAFElementType.Asset));

            rootList.Each(root =>
            {
                measurementIds.Append(this.Provider.GetGuids(root.AssetId, NormevexAFElementType.MeasLocation));
                waveformIds.Append(this.Provider.GetGuids(root.AssetId, NormevexAFElementType.Waveform));
            });

            // Several roots can return the same asset, so duplicates are removed before each one
            // becomes a cache id.
            waveformIds = waveformIds.Distinct().ToList();
            measurementIds = measurementIds.Distinct().ToList();
            rackIds = rackIds.Distinct().ToList();
            // The relationship type given here is what GetSampleCount later uses to weigh each id.
            measurementIds.Each(meas => result.Add(this.GetCacheId(meas, Guid.Empty, String.Empty, DataReference.HasManyValues)));
            waveformIds.Each(wf => result.Add(this.GetCacheId(wf, Guid.Empty, String.Empty, DataReference.HasManyWaveforms)));
            rackIds.Each(rack => result.Add(this.GetCacheId(rack, Guid.Empty, String.Empty, DataReference.HasStatus)));

            return result;
        }

        private bool IsStaticAuditItem(AuditDataItem item)
        {
            // Null items count as static; an item is non-static when its tag name contains
            // "Waveform." or "Interestingness.".
            var result = true;
            if (item.IsNotNull())
            {
                if (item.TagName.Contains("Waveform."))
                {
                    result = false;
                }
                else if (this.IsInterestingAuditItem(item))
                {
                    result = false;
                }
            }

            return result;
        }

        private bool IsInterestingAuditItem(AuditDataItem item)
        {
            var result = false;
            if (item.IsNotNull())
            {
                if (item.TagName.Contains("Interestingness."))
                {
                    result = true;
                }
            }

            return result;
        }
    }
}
