/*
 * Builds one AuditDataSummaryItem from what the audit store holds and from the provider, then adds
 * it to the same store, where AuditExporter's log later reads it. It counts events, sums transient
 * counts, and splits audit data event counts into static and dynamic totals. It derives shares and
 * size estimates from these using EventsPerMB. It also gathers version strings from the provider
 * and the running assembly. With no provider, the names stay null and the versions stay at their
 * defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Normevex.Core;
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
    public class AuditSummaryExporter : BaseDataExporter
    {
        protected readonly IStore AuditStore;

        public float EventsPerMB { get; }
        public const float MBPerGB = 1024.0f;

        public AuditSummaryExporter(IProvider provider, IStore auditStore)
            : base(provider, providerEvents: null, exportStore: null, exportMap: null, writer: null)
        {
            AuditStore = auditStore;
            EventsPerMB = 144200;
        }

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
            // The TimeSpan is the divisor of the per-day estimate. For example, 288,400 events
            // over 2 days gives 288400 / 144200 = 2 MB, then 2 / 1024 ≈ 0.00195 GB, then ≈ 0.00098
            // GB per day. A zero-length range makes the float division give infinity or NaN
            // instead of throwing.
            var dayRange = endTime - startTime;

            var transientCount = 0;
            var eventCount = AuditStore.All(new EventView()).Count();
            foreach (var transient in AuditStore.All(new AuditDataTransientItem()))
            {
                transientCount += transient.TransientCount;
            }

            var allAis = AuditStore.All(new AuditDataItem());
            // Null items are left out of both totals but are counted as errors below, together
            // with items whose IsGood is false.
            var estimatedStaticData = (ulong)allAis.Where(ati => ati != null && ati.IsStaticData).Sum(staticTag => staticTag.EventCount);
            var estimatedDynamicData = (ulong)allAis.Where(ati => ati != null && !ati.IsStaticData).Sum(nonStaticTag => nonStaticTag.EventCount);
            var errorCount = allAis.Count(ati => ati == null || !ati.IsGood);

            var versionList = new List<AuditVersionItem>();
            var databaseVersion = 0;
            var piAdapterVersion = string.Empty;
            var rackVersion = string.Empty;
            if (Provider != null)
            {
                databaseVersion = Provider.GetVersion();

                // The adapter version is the Version attribute of the first Site element at the
                // server's current time; a missing value leaves it empty.
                var guid = Provider.GetGuids(assetId: Guid<IAsset>.Empty, normevexType: NormevexAFElementType.Site).FirstOrDefault();
                var version = Provider.GetAttributeValue(guid, attributeName: "Version", time: Provider.GetServerTime());
                if (version != null)
                {
                    piAdapterVersion = version.ToString();
                }

                // Per-rack versions are read only when the database version is 12 or higher.
                if (12 <= databaseVersion)
                {
                    var rackList = Provider.GetGuids(assetId: Guid<IAsset>.Empty, normevexType: NormevexAFElementType.Rack);
                    foreach (var rack in rackList)
                    {
                        // Reset for each rack, so a rack without a Rack Version attribute gets an
                        // empty version rather than the previous rack's.
                        rackVersion = string.Empty;

                        var name = Provider.GetName(rack);

                        var rackVersionAttribute = Provider.GetAttributeValue(rack, attributeName: "Rack Version", time: Provider.GetServerTime());
                        if (rackVersionAttribute != null)
                        {
                            rackVersion = rackVersionAttribute.ToString();
                        }

                        versionList.Add(new AuditVersionItem { Name = "RackName: " + name, Version = rackVersion });
                    }
                }
            }

            // Rack entries, if any, come first, followed by the CMS assembly version, the adapter
            // version and the database version.
            versionList.Add(new AuditVersionItem { Name = "CMS", Version = GetType().Assembly.GetName().Version.ToString() });
            versionList.Add(new AuditVersionItem { Name = "Setpoint PI Adapter", Version = piAdapterVersion });
            versionList.Add(new AuditVersionItem { Name = "Database", Version = databaseVersion.ToString() });

            var serverName = Provider?.GetServerName();
            var databaseName = Provider?.GetDatabaseName();

            // Both shares divide by the total plus one, so an empty store gives 0 instead of NaN.
            // For example, 300 static and 699 dynamic events give 300 / 1000 = 0.3 and 0.699.
            var item = new AuditDataSummaryItem
            {
                Id = Guid.NewGuid(),
                AuditEndTime = endTime,
                AuditStartTime = startTime,
                WhenAuditedTime = DateTime.Now,
                DatabaseName = databaseName,
                ServerName = serverName,
                TotalEventCount = estimatedStaticData + estimatedDynamicData,
                StaticDataConsumption = (float)(estimatedStaticData / (double)(estimatedStaticData + estimatedDynamicData + 1UL)),
                WaveformDataConsumption = (float)(estimatedDynamicData / (double)(estimatedStaticData + estimatedDynamicData + 1UL)),
                EstimatedMbStatic = estimatedStaticData / EventsPerMB,
                EstimatedMbDynamic = estimatedDynamicData / EventsPerMB,
                EstimatedGbPerDay = (float)((float)(estimatedStaticData + estimatedDynamicData) / EventsPerMB / MBPerGB / dayRange.TotalDays),
                TransientCount = transientCount,
                EventCount = eventCount,
                ErrorCount = errorCount,
                Versions = versionList,
                TimezoneInformation = TimeZoneInfo.Local.DisplayName
            };

            // Each run adds a new item with a new ID and never replaces an earlier summary.
            AuditStore.Add(item);

            return true;
        }

        /// <summary>
        /// Same ID scheme as the other audit exporters, applied only to range requests of the
        /// AuditSummary type.
        /// </summary>
        protected override IList<CacheId> GetExportIds(IList<Location> rootList, ExportType exportType, bool isRange)
        {
            var result = new List<CacheId>();

            if (exportType == ExportType.AuditSummary && isRange)
            {
                rootList.Each(root => result.Add(GetCacheId(root.AssetId, Guid.Empty, string.Empty, Guid.NewGuid(), 0)));
            }

            return result;
        }
    }
}
