/*
 * Builds audit rows for waveform assets and adds one AuditDataWaveformItem per resolvable waveform
 * id to the audit store. For each id it reads the change threshold and minimum collection rate
 * from the asset provider, looks up the stored event count by tag name, and asks the audit service
 * for recorded interestingness values over the Data time window. GetExportIds turns root locations
 * into the waveform cache ids that ExportInner reads from idRangeList. GetWaveformTarget runs
 * inside ExportInner when recorded values come back, and fills the item's sync and async value
 * lists, target index and recommended threshold.
 */
using Normevex.Core.Model;
using Normevex.CoreDisplay.Adapter.AF;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Interfaces;


namespace Normevex.CoreDisplay.DataExporters
{
    using Core.Extensions;
using System;
    using System.Collections.Generic;
    using System.Linq;

    public class AuditWaveformDataExporter : BaseDataExporter
    {
        /// <summary>
        /// Read for the stored AuditDataItem event counts and written with the new
        /// AuditDataWaveformItem rows.
        /// </summary>
        private readonly IStore auditStore;
        private readonly IAuditService auditService;

        /// <summary>
        /// Multiplier on the configured rate that gives the target rate: with the default 1.5, 3
        /// waveforms per hour becomes a target of 4.5.
        /// </summary>
        public float AuditTargetWaveformPerHourTolerancePercent { get; set; }
        /// <summary>
        /// Divisor that turns an event count into megabytes: with the default 144,200, a count of
        /// 288,400 reports 2 MB.
        /// </summary>
        public float EventsPerMB { get; set; }

        public AuditWaveformDataExporter(IProvider provider, IProviderEvents providerEvents, IStore auditStore, IAuditService auditService)
            : base(provider, providerEvents, null, null, null)
        {
            this.auditStore = auditStore;
            this.auditService = auditService;
            AuditTargetWaveformPerHourTolerancePercent = 1.5f;
            EventsPerMB = 144.2f * 1000;
        }

        protected override bool ExportInner(IList<CacheId> idRangeList, IList<CacheId> idSingleList, IList<DateTime> timeList, IList<ITimeService> timeSourceList, Action<int, int> progress, System.Threading.CancellationTokenSource cancellationToken)
        {
            // With no range ids this returns true and adds nothing; idSingleList and timeList are
            // not read here.
            if (idRangeList.Count <= 0)
            {
                return true;
            }

            // Only the Data time source is used. If there is none, the method still returns true
            // with no output.
            ITimeService timeSource = timeSourceList.FirstOrDefault(ts => ts.TimeSourceId == TimeSources.Data);
            if (timeSource.IsNull())
            {
                return true;
            }

            // This one window is shared by every waveform, both for the event rate and for the
            // recorded value query.
            var data = timeSource.GetTime(CacheId.Empty);
            DateTime start = data.Item2.Start;
            DateTime end = data.Item2.End;
            var duration = end - start;
            IList<string> serverNames = GetServerNames();
            var version = Provider.GetVersion();

            // Nothing inside the inner loop depends on serverName, so it runs only for the first
            // server name and each channel is added to auditStore once.
            foreach (string serverName in serverNames)
            {
                var factoryGatewayChannels = new List<Tuple<Guid, string, string>>();
                foreach (CacheId cacheId in idRangeList)
                {
                    // Ids that do not resolve to an element are skipped, so no row is stored for
                    // them.
                    var element = Provider.GetElement(Guid<IAsset>.FromRaw(cacheId.Id));
                    if (element.IsNull())
                        continue;

                    // The name comes from a chain: parent unit, then its "RackId" asset, then that
                    // asset's "PI Server Name". It stays empty if any link is missing.
                    string serverUnitName = string.Empty;
                    var serverId = Provider.GetParent(element.AssetId);
                    var unit = Provider.GetElement(serverId);
                    if (unit.IsNotNull())
                    {
                        var rackId = Provider.GetAttributeValue(unit.AssetId, "RackId", Provider.GetServerTime(), null, false, null);
                        if (rackId.IsNotNull())
                        {
                            var id = Guid<IAsset>.FromRaw((Guid)rackId);
                            var unitLabelValue = Provider.GetAttributeValue(id, "PI Server Name", Provider.GetServerTime(), null, false, null);
                            if (unitLabelValue.IsNotNull())
                            {
                                serverUnitName = unitLabelValue.ToString();
                            }
                        }
                    }

                    // Both names come from the same element and unit and differ only in the suffix
                    // argument. The first is the key for the audit store lookup and the row's
                    // TagName; the second is queried for recorded values.
                    string wfPiPointName = PiTagManager.GetSetpointGeneratedTagName(Provider, element, unit, string.Empty);
                    string interestingnessPiPointName = PiTagManager.GetSetpointGeneratedTagName(Provider, element, unit, "Interestingness");

                    // These defaults of 3 remain when the provider version is below 9 or when
                    // either attribute is missing.
                    float thresholdPercent = 3;
                    float configuredWaveformPerHour = 3;
                    if (version >= 9)
                    {
                        var waveformThreshold = Provider.GetAttributeValue(element.AssetId, "Change Threshold", Provider.GetServerTime(), null, false, null);
                        if (waveformThreshold.IsNotNull())
                        {
                            thresholdPercent = Convert.ToSingle(waveformThreshold);
                        }

                        var collectionNorm = Provider.GetAttributeValue(element.AssetId, "Minimum Collection Rate", Provider.GetServerTime(), null, false, null);
                        if (collectionNorm.IsNotNull())
                        {
                            float collectionNormalFloat = Convert.ToSingle(collectionNorm);
                            if (collectionNormalFloat != 0)
                            {
                                // The minimum rate is converted to a per-hour figure, so a value
                                // of 20 gives 60 / 20 = 3 per hour. A zero value is skipped, which
                                // avoids dividing by zero.
                                configuredWaveformPerHour = 60 / Convert.ToSingle(collectionNorm);
                            }
                        }
                    }

                    int eventCount = 0;
                    bool isDiStorageComplete = false;

                    // Tag names are matched case-insensitively and the first match wins. With no
                    // match the count is 0 and IsGood is false.
                    var auditTarget = auditStore.All(new AuditDataItem()).FirstOrDefault(ai => 0 == string.Compare(ai.TagName, wfPiPointName, true));
                    if (auditTarget.IsNotNull())
                    {
                        eventCount = (int)auditTarget.EventCount;
                        isDiStorageComplete = auditTarget.IsGood;
                    }

                    // The path is empty when the element has no parent unit.
                    var path = unit.IsNotNull() ? unit.NameAndPath : string.Empty;

                    // The +1 keeps the rate finite when start equals end: 3,601 events over a
                    // 3,600-second window give 3,601 / 3,601 = 1 event per second.
                    var waveform = new AuditDataWaveformItem()
                    {
                        Id = Guid.NewGuid(),
                        Path = path,
                        EventCount = eventCount,
                        EventsPerSecond = (float)(eventCount / (duration.TotalSeconds + 1)),
                        ConsumedSizeMb = eventCount / EventsPerMB,
                        AsyncInterestingnessValues = new List<Data>(),
                        SyncInterestingnessValues = new List<Data>(),
                        WaveformPercentChangeThreshold = thresholdPercent,
                        ConfiguredWaveformPerHour = configuredWaveformPerHour,
                        TargetWaveformPerHour = configuredWaveformPerHour * AuditTargetWaveformPerHourTolerancePercent,
                        RecommendedWaveformPercentChangeThreshold = thresholdPercent,
                        CalculatedWaveformPerHour = 0f,
                        TargetIndex = 0,
                        IsGood = isDiStorageComplete,
                        TagName = wfPiPointName
                    };

                    var waveformValueList = new List<AuditDataRecordedItem>();
                    var idTupleList = new List<Tuple<Guid, string, string>>
                    {
                        Tuple.Create((Guid)element.AssetId, serverUnitName, interestingnessPiPointName)
                    };
                    // The calculated rate and recommendation are only set when the call succeeds
                    // and exactly one series comes back. Otherwise the calculated rate stays 0 and
                    // the recommendation stays at the configured threshold.
                    if (this.auditService.GetRecordedValues(idTupleList, start, end, waveformValueList, progress)
                        && waveformValueList.Count == 1)
                    {
                        // The divisor counts the signs present, from 0 to 2. Example: 48 values
                        // over 2 hours that include both positive and negative values give 48 / 2
                        // / 2 = 12 per hour. If every value is zero the divisor is 0 and the rate
                        // is 0.
                        var asyncPenalization = waveformValueList[0].Values.Any(v => v.Value > 0) ? 1 : 0;
                        asyncPenalization = asyncPenalization + (waveformValueList[0].Values.Any(v => v.Value < 0) ? 1 : 0);
                        waveform.CalculatedWaveformPerHour = asyncPenalization > 0 && end != start
                            ? (float)((waveformValueList[0].Values.Count / (end - start).TotalHours) / asyncPenalization)
                            : 0;

                        // The recommendation becomes 0 when the series is flagged as not good.
                        waveform.RecommendedWaveformPercentChangeThreshold = GetWaveformTarget(waveformValueList[0], waveform);
                    }

                    // The row is stored whether or not recorded values were found.
                    auditStore.Add(waveform);

                    // The channel is only collected when an interestingness name exists. Otherwise
                    // an error is logged, but the waveform row above has already been stored.
                    if (interestingnessPiPointName.IsNotNullOrEmpty())
                    {
                        factoryGatewayChannels.Add(Tuple.Create((Guid)serverId, serverUnitName, interestingnessPiPointName));
                        Normevex.Core.Log.AtDebug($"Audit Channel: {serverId}, Interestingness: {serverUnitName}\\{interestingnessPiPointName}");
                    }
                    else
                    {
                        Normevex.Core.Log.AtError($"Audit Channel: {serverId}  No Interestingness Tag found!");
                    }
                }
                break;
            }

            return true;
        }

        /// <summary>
        /// Yields ids only for AuditWaveformData range requests; any other combination returns an
        /// empty list.
        /// </summary>
        protected override IList<CacheId> GetExportIds(IList<Location> rootList, ExportType exportType, bool isRange)
        {
            IList<CacheId> result = new List<CacheId>();

            if (exportType == ExportType.AuditWaveformData)
            {
                if (isRange)
                {
                    var waveformIds = new List<Guid<IAsset>>();
                    rootList.Each(root =>
                    {
                        waveformIds.Append(this.Provider.GetGuids(root.AssetId, NormevexAFElementType.Waveform));
                    });

                    // Waveforms reachable from more than one root are kept once.
                    waveformIds = waveformIds.Distinct().ToList();
                    waveformIds.Each(wf =>
                    {
                        // Every id is built with the same fixed arguments: an empty guid, an empty
                        // string, HasTimebaseWaveform and 0.
                        result.Add(GetCacheId(wf, Guid.Empty, string.Empty, DataReference.HasTimebaseWaveform, 0));
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Returns 0 without touching the row when the data is not good. Otherwise it returns the
        /// audit service's recommended setting and records its sample index on the row.
        /// </summary>
        private float GetWaveformTarget(AuditDataRecordedItem waveformValues, AuditDataWaveformItem waveform)
        {
            float targetSetting = 0;

            if (!waveformValues.IsDataGood)
            {
                return targetSetting;
            }

            // Positive values count as sync, while zero and negative values go to the async list.
            waveform.SyncInterestingnessValues.Append(waveformValues.Values.Where(v => v.Value > 0));
            waveform.AsyncInterestingnessValues.Append(waveformValues.Values.Where(v => v.Value <= 0));

            // The sync list is preferred whenever any positive value exists, with true as the last
            // argument. Otherwise the async list is searched with false, even if it is empty.
            if (waveform.SyncInterestingnessValues.Count > 0)
            {
                TargetInfo sync = auditService.FindTarget(waveform.SyncInterestingnessValues, waveform.TargetWaveformPerHour, waveform.WaveformPercentChangeThreshold, true);
                targetSetting = (float)sync.RecommendedSetting;
                waveform.TargetIndex = sync.SampleIndex;
            }
            else
            {
                TargetInfo sync = auditService.FindTarget(waveform.AsyncInterestingnessValues, waveform.TargetWaveformPerHour, waveform.WaveformPercentChangeThreshold, false);
                targetSetting = (float)sync.RecommendedSetting;
                waveform.TargetIndex = sync.SampleIndex;
            }

            return targetSetting;
        }
    }
}
