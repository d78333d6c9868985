/*
 * Collects audit performance items for each server name over the server time source's range and
 * stores them in the audit store. Nothing goes to an archive writer, since the base is given a
 * null writer. The export returns true whenever it does not throw, including when there is no
 * range ID or no server time source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Normevex.Client.CMS.Services;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;

namespace Normevex.Client.CMS.DataExporters
{
    public class AuditPerformanceDataExporter : BaseDataExporter
    {
        private readonly IStore auditStore;
        private readonly IAuditService auditService;

        public float EventsPerMB { get; set; }

        public AuditPerformanceDataExporter(IProvider provider, IProviderEvents providerEvents, IStore auditStore, IAuditService auditService)
            : base(provider, providerEvents, exportStore: null, exportMap: null, writer: null)
        {
            this.auditStore = auditStore;
            this.auditService = auditService;

            EventsPerMB = 144200;
        }

        /// <summary>
        /// The range comes from the server time source queried with CacheId.Empty; its Item2
        /// carries the Start and End used for every server.
        /// </summary>
        protected override bool ExportInner(IList<CacheId> idRangeList, IList<CacheId> idSingleList, IList<DateTime> timeList, IList<ITimeService> timeSourceList, Action<int, int> progress, CancellationTokenSource cancellationToken)
        {
            //Should have a ID at all times
            if (idRangeList.Count <= 0)
            {
                return true;
            }

            //Get time
            var ts = timeSourceList.FirstOrDefault(timeService => timeService.TimeSourceId == TimeSources.Server);
            if (ts == null)
            {
                return true;
            }

            var t = ts.GetTime(CacheId.Empty);
            var startTime = t.Item2.Start;
            var endTime = t.Item2.End;

            var serverNameList = GetServerNames();
            foreach (var serverName in serverNameList)
            {
                // A new list per server keeps one server's items from being added again with the
                // next server's. GetPerformance fills it and reports through the caller's progress
                // callback.
                var itemList = new List<AuditDataPerformanceItem>();

                auditService.GetPerformance(serverName, startTime, endTime, itemList, progress);

                // Servers that return no items skip the store call entirely.
                if (itemList.Count > 0)
                {
                   auditStore.AddMany(itemList);
                }
            }

            return true;
        }

        /// <summary>
        /// Same ID scheme as the other audit exporters, applied only to range requests of the
        /// AuditPerformanceData type.
        /// </summary>
        protected override IList<CacheId> GetExportIds(IList<Location> rootList, ExportType exportType, bool isRange)
        {
            var result = new List<CacheId>();

            if (exportType == ExportType.AuditPerformanceData && isRange)
            {
                rootList.Each(root => result.Add(GetCacheId(root.AssetId, Guid.Empty, string.Empty, Guid.NewGuid(), 0)));
            }

            return result;
        }
    }
}
