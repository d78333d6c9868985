/*
 * Copies server performance counters for the requested time window into the audit store.
 * ExportInner uses the range id list only to decide whether to run. When there is at least one id
 * and a RequestedTime source, it asks the audit service on each server to fill a fresh list of
 * performance items and stores any that come back.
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
    using Normevex.Core.Domain.CMS;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.CoreDisplay.Interfaces;

    public class AuditPerformanceDataExporter : BaseDataExporter
    {
        private readonly IStore auditStore;
                private readonly IAuditService auditService;
                
                public float EventsPerMB { get; set; }

                public AuditPerformanceDataExporter(IProvider provider, IProviderEvents providerEvents, IStore auditStore, IAuditService auditService)
            : base(provider, providerEvents, null, null, null)
        {
            this.auditStore = auditStore;
            this.auditService = auditService;
            this.EventsPerMB = 144200;
        }

       protected override bool ExportInner(IList<CacheId> idRangeList, IList<CacheId> idSingleList, IList<DateTime> timeList, IList<ITimeService> timeSourceList, Action<int, int> progress, CancellationTokenSource cancellationToken)
        {
            // An empty list means no root was given or the export type was not
            // AuditPerformanceData, and this counts as success.
            if (idRangeList.Count <= 0)
            {
                return true;
            }

            var ts = timeSourceList.FirstOrDefault(timeSource => timeSource.TimeSourceId == TimeSources.RequestedTime);
            if (ts.IsNull())
            {
                return true;
            }

            var result = ts.GetTime(CacheId.Empty);
            var startTime = result.Item2.Start;
            var endTime = result.Item2.End;

            var serverList = this.GetServerNames();
            foreach (var server in serverList)
            {
                // A new list is made for each server; the service fills it rather than returning
                // one.
                var performanceCounterList = new List<AuditDataPerformanceItem>();
                this.auditService.GetPerformance(server, startTime, endTime, performanceCounterList, progress);
                if (performanceCounterList.Count > 0)
                {
                    this.auditStore.AddMany(performanceCounterList);
                }
            }

            return true;
        }

        protected override IList<CacheId> GetExportIds(IList<Location> rootList, ExportType exportType, bool isRange)
        {
            IList<CacheId> result = new List<CacheId>();
            if (exportType == ExportType.AuditPerformanceData)
            {
                if (isRange)
                {
                    // Each root gets a cache id with a fresh random reference, so the ids never
                    // collide and their count equals the number of roots. ExportInner only checks
                    // that the list is not empty.
                    rootList.Each(root => result.Add(this.GetCacheId(root.AssetId, Guid.Empty, String.Empty, Guid.NewGuid())));
                }
            }

            return result;
        }
    }
}
