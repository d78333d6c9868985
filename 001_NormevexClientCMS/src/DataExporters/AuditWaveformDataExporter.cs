/*
 * Audits waveform collection for each waveform in the selected absolute time window and stores one
 * AuditDataWaveformItem per waveform. GetExportIds lists the distinct waveforms under the roots.
 * ExportInner then resolves each waveform's unit, PI server and generated tag names, and reads the
 * configured change threshold and collection rate. It also reads any matching AuditDataItem
 * already in the store for event counts, and fetches recorded interestingness values through the
 * audit service. From those values it derives the achieved waveforms per hour and, through
 * GetWaveformTarget and the service's FindTarget, a recommended change threshold.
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
using Normevex.Client.CMS.Services;
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataConfiguration;
using Normevex.CoreDisplay.Adapter.AF;

namespace Normevex.Client.CMS.DataExporters
{
    public class AuditWaveformDataExporter : BaseDataExporter
    {
        #region private members

        private readonly IStore auditStore;
        private readonly IAuditService auditService;
        
        #endregion

        #region properties

        /// <summary>
        /// Multiplier applied to the configured waveforms per hour to give the target rate; with
        /// the constructor's 1.5, a configured 3 per hour yields a target of 4.5.
        /// </summary>
        public float AuditTargetWaveformPerHourTolerancePercent { get; }
        /// <summary>
        /// Divisor turning an event count into ConsumedSizeMb; with the constructor's value, 144200
        /// events give 1 MB.
        /// </summary>
        public float EventsPerMB { get; }

        #endregion

        #region constructors

        public AuditWaveformDataExporter(IProvider provider, IProviderEvents providerEvents, IStore auditStore, IAuditService auditService) : base(provider, providerEvents, null, null, null)
        {
            this.auditStore = auditStore;
            this.auditService = auditService;
            AuditTargetWaveformPerHourTolerancePercent = 1.5f;
            EventsPerMB = 144200;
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
                // An empty range list returns true without auditing or storing anything.
                return true;
            }

            // Use First Absolute Time in the List
            var timeSource =
                timeSourceList.FirstOrDefault(ts => ts.TimeSourceId == Core.Domain.TimeSources.Absolute);
            // Without an Absolute time source there is no window to audit, so the method also
            // returns true.
            if (timeSource == null)
            {
                return true;
            }

            var setTime = timeSource.GetTime(CacheId.Empty);
            var timeStart = setTime.Item2.Start;
            var timeEnd = setTime.Item2.End;
            // Window length, used below for the events-per-second estimate.
            var timeDuration = (timeEnd - timeStart);

            var serverList = GetServerNames();
            var version = Provider.GetVersion();
            // Nothing inside the inner loop depends on server, so it runs only for the first
            // server name and each waveform is audited and stored once.
            foreach (var server in serverList)
            {
                var channelInterestingnessTagName = new List<Tuple<Core.Model.Guid<IAsset>, string, string>>();
                foreach (var wfRange in idRangeList)
                {
                    try
                    {
                        var location = Provider.GetElement(Core.Model.Guid<IAsset>.FromRaw(wfRange.Id));
                        if (location == null)
                            continue;
                        // Stays empty unless the waveform's parent element exists, carries a
                        // RackId, and that rack element carries a PI Server Name; the lookup runs
                        // waveform, parent unit, rack.
                        string wfPiServer = string.Empty;
                        var waveformParent = Provider.GetParent(location.AssetId);
                        var unit = Provider.GetElement(waveformParent);
                        if (unit != null)
                        {
                            var rackAssetId = Provider.GetAttributeValue(unit.AssetId, "RackId",
                                Provider.GetServerTime(), null);

                            if (rackAssetId != null)
                            {
                                var piServerNameObject = Provider.GetAttributeValue(Core.Model.Guid<IAsset>.FromRaw((Guid)rackAssetId), "PI Server Name", Provider.GetServerTime(), null);

                                if (piServerNameObject != null)
                                {
                                    wfPiServer = piServerNameObject.ToString();
                                }
                            }
                        }

                        // Two tag names are generated from the waveform and unit. The plain one is
                        // matched against stored AuditDataItems, and the Interestingness one is
                        // the tag whose recorded values are fetched.
                        string pointName = PiTagManager.GetSetpointGeneratedTagName(Provider, location, unit);
                        string interestingnessTagName = PiTagManager.GetSetpointGeneratedTagName(Provider, location, unit, "Interestingness");
                        float wfPercentChangeThreshold = 3; // Default Change Percent
                        float wfConfiguredPerHour = 3; // Default Waveforms Per Hour
                        // Older versions, or missing attributes, leave the defaults set above.
                        if (version >= 9) // Setpoint Version 9+
                        {
                            var changeThresholdObject = Provider.GetAttributeValue(location.AssetId, "Change Threshold", Provider.GetServerTime(), null);
                            if (changeThresholdObject != null)
                            {
                                wfPercentChangeThreshold = Convert.ToSingle(changeThresholdObject);
                            }
                            var collectionRateObject = Provider.GetAttributeValue(location.AssetId, "Minimum Collection Rate", Provider.GetServerTime(), null);
                            if (collectionRateObject != null)
                            {
                                float min = Convert.ToSingle(collectionRateObject);
                                // Minimum Collection Rate is minutes between waveforms, so 20
                                // gives 60 / 20 = 3 per hour. A zero rate is skipped, which avoids
                                // dividing by zero and keeps the default.
                                if (min != 0)
                                {
                                    // return value is in minutes
                                    wfConfiguredPerHour = 60 / Convert.ToSingle(collectionRateObject);
                                }
                            }
                        }

                        int evCount = 0;
                        bool isGood = false;
                        // Reads every AuditDataItem in the store and takes the first whose TagName
                        // equals pointName ignoring case; with no match the count stays 0 and
                        // IsGood stays false.
                        var dataItem = auditStore.All(new AuditDataItem())
                            .FirstOrDefault(ai => string.Compare(ai.TagName, pointName, true) == 0);
                        if (dataItem != null)
                        {
                            evCount = (int) dataItem.EventCount;
                            isGood = dataItem.IsGood;
                        }

                        var displayName = unit != null ? unit.NameAndPath : string.Empty;
                        // EventsPerSecond adds one second to the duration, so 3600 events over an
                        // hour give 3600 / 3601, about 1.0, and a zero-length window cannot divide
                        // by zero. The recommended threshold starts at the configured one, and
                        // CalculatedWaveformPerHour and TargetIndex start at 0; these are
                        // overwritten only when recorded values arrive.
                        AuditDataWaveformItem audit = new AuditDataWaveformItem
                        {
                            Id = Guid.NewGuid(),
                            Path = displayName,
                            EventCount = evCount,
                            EventsPerSecond = (float) (evCount / (timeDuration.TotalSeconds + 1)), // Smooth Values
                            ConsumedSizeMb = evCount / EventsPerMB,
                            AsyncInterestingnessValues = new List<Data>(),
                            SyncInterestingnessValues = new List<Data>(),
                            WaveformPercentChangeThreshold = wfPercentChangeThreshold,
                            ConfiguredWaveformPerHour = wfConfiguredPerHour,
                            TargetWaveformPerHour =
                                wfConfiguredPerHour * AuditTargetWaveformPerHourTolerancePercent,
                            RecommendedWaveformPercentChangeThreshold = wfPercentChangeThreshold,
                            CalculatedWaveformPerHour = 0,
                            TargetIndex = 0,
                            IsGood = isGood,
                            TagName = pointName
                        };

                        var data = new List<AuditDataRecordedItem>();
                        // Tuple of asset id, PI server name (possibly empty) and interestingness
                        // tag name, the shape GetRecordedValues takes.
                        var wfList = new List<Tuple<Core.Model.Guid<IAsset>, string, string>>
                        {
                            Tuple.Create(location.AssetId,
                                wfPiServer, interestingnessTagName)
                        };
                        // A single waveform is requested, and the results are used only when the
                        // call returns true and data holds exactly one item; otherwise the initial
                        // values set above remain.
                        if (auditService.GetRecordedValues(wfList, timeStart, timeEnd, data, progress) &&
                            data.Count == 1)
                        {
                            // There are 2 interestingness configurations any given PI server can be in:
                            // Sync = Interestingness is configured fir Sync goods and values
                            // Async = Interestingness is configured for Async goods and values
                            // These need to be processed differently
                            var waveformConfigCount =
                                Convert.ToInt32(data[0].Values.Any(v => v.Value > 0)) +
                                Convert.ToInt32(data[0].Values.Any(v => v.Value < 0));
                            // Positive and negative values count as separate configurations,
                            // giving 0, 1 or 2. For example, 48 values over 4 hours with both
                            // signs give 48 / 4 / 2 = 6 per hour, while no values or a zero-length
                            // window give 0.
                            audit.CalculatedWaveformPerHour = waveformConfigCount > 0 && timeEnd != timeStart
                                ? (float) (data[0].Values.Count /
                                           (timeEnd - timeStart).TotalHours / waveformConfigCount)
                                : 0;

                            // When the recorded data is not marked good, GetWaveformTarget returns
                            // 0, and that 0 replaces the configured threshold as the
                            // recommendation.
                            audit.RecommendedWaveformPercentChangeThreshold = GetWaveformTarget(data[0], audit);
                        }

                        // Audit Waveform Items are added regardless since this contains the entire collection
                        auditStore.Add(audit);

                        // Interestingness is written to OSI PI independently, no interestingness tags mean nothing to write to!
                        if (interestingnessTagName.IsNotNullOrEmpty())
                        {
                            // Gather Async Values for this channel
                            channelInterestingnessTagName.Add(Tuple.Create(waveformParent, wfPiServer, interestingnessTagName));
                            Normevex.Core.Log.AtDebug(
                                $"Audit Channel: {waveformParent}, Interestingness: {wfPiServer}\\{interestingnessTagName}");
                        }
                        else
                        {
                            Normevex.Core.Log.AtError($"Audit Channel: {waveformParent}  No Interestingness Tag found!");
                        }
                    }
                    catch (Exception failure)
                    {
                        // A failure on one waveform is logged with its id and the loop moves on.
                        // An audit item already added before the failure stays in the store.
                        failure.Log("Failed to get point name: " + wfRange.Id);
                    }
                }
                break;
            }


            // Returns true in every path, including when individual waveforms failed.
            return true;
        }

        /// <summary>
        /// Only range requests of the WaveformExport type produce ids, and waveform ids repeated
        /// under several roots are removed before the CacheIds are built.
        /// </summary>
        protected override IList<CacheId> GetExportIds(IList<Core.Domain.CMS.Location> rootList,
            ExportType exportType, bool isRange)
        {
            IList<CacheId> result = new List<CacheId>();

            if (exportType != ExportType.WaveformExport || !isRange)
                return result;

            var wfAssetGuids = rootList.SelectMany(root =>
                Provider.GetGuids(root.AssetId, NormevexAFElementType.Waveform)).ToList();

            wfAssetGuids = wfAssetGuids.Distinct().ToList();
            // Add the Waveform IDs to the CacheId list
            wfAssetGuids.Each(wf =>
                result.Add(GetCacheId(wf, Guid.Empty, string.Empty, DataReference.HasTimebaseWaveform, 0)));

            return result;
        }

        #endregion

        #region private implementation

        /// <summary>
        /// Returns the recommended change threshold and sets waveform.TargetIndex, filling the
        /// waveform's sync and async value lists on the way. Positive values go to the sync list,
        /// and zero or negative ones to the async list. If any sync values exist, FindTarget runs
        /// on them with the flag true; otherwise it runs on the async values with false. Both calls
        /// use the waveform's target rate and configured threshold.
        /// </summary>
        private float GetWaveformTarget(AuditDataRecordedItem waveformValues, AuditDataWaveformItem waveform)
        {
            float recommendedValue = 0;
            // Bad data returns 0 with both value lists left empty and TargetIndex left at 0.
            if (!waveformValues.IsDataGood)
            {
                // Target values are only meaningful if the data is good!
                return recommendedValue;
            }

            waveform.SyncInterestingnessValues.Append(waveformValues.Values.Where(v => v.Value > 0.0f));
            waveform.AsyncInterestingnessValues.Append(waveformValues.Values.Where(v => v.Value <= 0.0f));
            if (waveform.SyncInterestingnessValues.Count > 0)
            {
                var targetInfo = auditService.FindTarget(waveform.SyncInterestingnessValues,
                    waveform.TargetWaveformPerHour,
                    waveform.WaveformPercentChangeThreshold, true);
                recommendedValue = (float) targetInfo.RecommendedSetting;
                waveform.TargetIndex = targetInfo.SampleIndex;
            }
            else
            {
                // This branch also runs when there are no values at all, passing an empty list to
                // FindTarget.
                var targetInfo = auditService.FindTarget(waveform.AsyncInterestingnessValues,
                    waveform.TargetWaveformPerHour,
                    waveform.WaveformPercentChangeThreshold, false);
                recommendedValue = (float) targetInfo.RecommendedSetting;
                waveform.TargetIndex = targetInfo.SampleIndex;
            }

            return recommendedValue;
        }

        #endregion
    }
}
