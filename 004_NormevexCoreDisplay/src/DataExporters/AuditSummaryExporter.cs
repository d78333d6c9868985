/*
 * Builds one audit summary record from what is already in the audit store and adds that record
 * back to the store. GetExportIds returns ids only for a ranged AuditSummary export, one per root,
 * and ExportInner does nothing when it gets no ids. ExportInner takes the audit window from the
 * RequestedTime time source. It counts stored events and transients and splits AuditDataItem event
 * counts into static and non-static totals. From those totals it derives consumption ratios and
 * size estimates. When a provider is present, it also collects database, adapter and per-rack
 * version strings.
 */
using Normevex.Core.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.CoreDisplay.DataExporters
{
    public class AuditSummaryExporter : BaseDataExporter
    {
        /// <summary>
        /// This is the divisor that turns the megabyte estimate into gigabytes in
        /// EstimatedGbPerDay.
        /// </summary>
        public const float MBPerGB = 1024;

        /// <summary>
        /// audit database instance
        /// </summary>
        protected IStore AuditStore;

        /// <summary>
        /// Divisor that turns event counts into estimated megabytes. The constructor sets it to
        /// 144200, and callers may change it afterwards.
        /// </summary>
        public float EventsPerMB { get; set; }

        /// <summary>
        /// Constructor that requires provider and audit store
        /// </summary>
        /// <param name="provider"></param>
        /// <param name="auditStore"></param>
        public AuditSummaryExporter(IProvider provider, IStore auditStore)
            : base(provider, null, null, null, null)
        {
            AuditStore = auditStore;

            EventsPerMB = 144200;
        }

        protected override bool ExportInner(
            IList<CacheId> idRangeList,
            IList<CacheId> idSingleList,
            IList<DateTime> timeList,
            IList<ITimeService> timeSourceList,
            Action<int, int> progress,
            System.Threading.CancellationTokenSource cancellationToken)
        {
            // An empty id list returns true, which reports success even though no summary is
            // written.
            if (idRangeList.Count <= 0)
            {
                return true;
            }

            var timeService = timeSourceList.FirstOrDefault(
                ts => ts.TimeSourceId == TimeSources.RequestedTime);

            // Without the RequestedTime source there is no audit window, so no summary is written.
            if (timeService.IsNull())
            {
                return true;
            }

            // The time is read with CacheId.Empty rather than with any selected id. Item2 of the
            // result carries the window's Start and End.
            var tuple = timeService.GetTime(CacheId.Empty);
            var startTime = tuple.Item2.Start;
            var endTime = tuple.Item2.End;
            // timeSpan is the divisor of the per-day estimate. A zero-length window makes
            // TotalDays 0, and the floating-point division then yields infinity or NaN rather than
            // throwing.
            var timeSpan = endTime - startTime;

            var transientCount = 0;

            // Count() enumerates every stored EventView record to get the total.
            var eventCount = AuditStore.All(new EventView()).Count();

            foreach (var item in AuditStore.All(new AuditDataTransientItem()))
            {
                transientCount += item.TransientCount;
            }

            var auditDataItems = AuditStore.All(new AuditDataItem());

            // Null items are left out of both sums, but the error count below includes them,
            // together with items whose IsGood is false.
            var staticConsumption = (ulong)auditDataItems.Where(ati => ati.IsNotNull() && ati.IsStaticData).Sum(staticTag => staticTag.EventCount);
            var nonStaticConsumption = (ulong)auditDataItems.Where(ati => ati.IsNotNull() && !ati.IsStaticData).Sum(nonStaticTag => nonStaticTag.EventCount);
            var errorCount = auditDataItems.Count(ati => ati.IsNull() || !ati.IsGood);
            IList<AuditVersionItem> versions = new List<AuditVersionItem>();
            var dbVersion = 0;
            var adapterVersion = string.Empty;
            var rackVersion = string.Empty;
            // Without a provider, dbVersion stays 0 and the adapter version stays empty. The CMS,
            // adapter and database entries are still added after this block.
            if (Provider.IsNotNull())
            {
                dbVersion = Provider.GetVersion();
                // Only the first Node element is used, and its "Version" attribute supplies the
                // adapter version.
                var headNodeId = Provider.GetGuids(Guid<IAsset>.Empty, NormevexAFElementType.Node).FirstOrDefault();
                var adapterVersionObject = Provider.GetAttributeValue(headNodeId, "Version", Provider.GetServerTime());
                if (adapterVersionObject.IsNotNull())
                {
                    adapterVersion = adapterVersionObject.ToString();
                }

                // Racks are listed only from database version 12 onward; for example, version 11
                // produces just the three fixed entries added below.
                if (12 <= dbVersion)
                {
                    // handle multiple racks
                    var allRackIds = Provider.GetGuids(Guid<IAsset>.Empty, NormevexAFElementType.Rack);
                    foreach (var rackDbId in allRackIds)
                    {
                        // The version is reset for each rack so that a rack with no "Rack Version"
                        // value gets an empty string instead of the previous rack's value.
                        rackVersion = string.Empty;
                        var rackName = Provider.GetName(rackDbId);
                        var tagObj = Provider.GetAttributeValue(rackDbId, "Rack Version", Provider.GetServerTime());
                        if (tagObj.IsNotNull())
                        {
                            rackVersion = tagObj.ToString();
                        }

                        versions.Add(new AuditVersionItem { Name = "RackName: " + rackName, Version = rackVersion });
                    }
                }
            }

            // GetType() returns the runtime type, so a subclass in another assembly would report
            // that assembly's version.
            versions.Add(new AuditVersionItem { Name = "CMS", Version = GetType().Assembly.GetName().Version.ToString() });
            versions.Add(new AuditVersionItem { Name = "Setpoint PI Adapter", Version = adapterVersion });
            versions.Add(new AuditVersionItem { Name = "Database", Version = dbVersion.ToString() });

            var serverName = Provider.IsNotNull() ? Provider.GetServerName() : string.Empty;
            var databaseName = Provider.IsNotNull() ? Provider.GetDatabaseName() : string.Empty;
            // The ratios divide by the total plus one, which turns an empty store into 0 instead
            // of a division by zero. For example, 300 static and 699 non-static events give
            // 300/1000 = 0.3 and 699/1000 = 0.699. As a GB-per-day example, 147,660,800 events
            // over 2 days give 1024 MB, which is 1 GB, so the result is 0.5.
            var summaryItem = new AuditDataSummaryItem
            {
                Id = Guid.NewGuid(),
                AuditEndTime = endTime,
                AuditStartTime = startTime,
                WhenAuditedTime = System.DateTime.Now,
                DatabaseName = databaseName,
                ServerName = serverName,
                TotalEventCount = staticConsumption + nonStaticConsumption,

                // using double cast to hit denominator
                StaticDataConsumption = (float)((double)staticConsumption / (staticConsumption + nonStaticConsumption + 1)),
                WaveformDataConsumption = (float)((double)nonStaticConsumption / (staticConsumption + nonStaticConsumption + 1)),
                EstimatedMbStatic = staticConsumption / EventsPerMB,
                EstimatedMbDynamic = nonStaticConsumption / EventsPerMB,
                EstimatedGbPerDay = (float)((staticConsumption + nonStaticConsumption) / EventsPerMB / MBPerGB / timeSpan.TotalDays),
                TransientCount = transientCount,
                EventCount = eventCount,
                ErrorCount = errorCount,
                Versions = versions,
                TimezoneInformation = TimeZoneInfo.Local.DisplayName
            };

            // Id is a new Guid on every run, so a repeated export adds a further summary record
            // with a different id.
            AuditStore.Add(summaryItem);

            return true;
        }

        protected override IList<CacheId> GetExportIds(IList<Location> rootList, ExportType exportType, bool isRange)
        {
            IList<CacheId> result = new List<CacheId>();

            // Any other export type, or a non-range request, returns an empty list, which makes
            // ExportInner return without writing anything.
            if (exportType == ExportType.AuditSummary)
            {
                if (isRange)
                {
                    // Append a cacheId for each root to collections
                    rootList.Each(root =>
                    {
                        // Each root gets one id with a fresh Guid, so any non-empty root list
                        // leads to exactly one summary per export run.
                        result.Add(GetCacheId(root.AssetId, Guid.Empty, string.Empty, Guid.NewGuid(), 0));
                    });
                }
            }

            return result;
        }
    }
}
