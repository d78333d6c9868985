/*
 * Reads PI Data Archive points through the AF SDK and turns them into audit records: point
 * configuration with a summary, start, end and snapshot values, and raw recorded values for a time
 * range. Each public query first resolves PI points: by server and wildcard, by server and
 * tag-name tuples, or from AF elements via GetPointNames. It then fans the points out over a
 * parallel loop limited to eight workers. Every worker builds one record, adds it to a shared list
 * under _lock, and reports progress as (1, total). FindTarget is separate: it works on values
 * already fetched and picks a setting from their sorted order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.Data;
using OSIsoft.AF.PI;
using OSIsoft.AF.Time;

using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Adapter;
using Normevex.CoreDisplay.Adapter.AF;
using Normevex.CoreDisplay.Extensions;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using Normevex.CoreDisplay.DataSources;
using Normevex.Core.Interfaces;
using Normevex.Core.Domain.Icod;
using Normevex.Core.Domain.DataRecords;

namespace Normevex.Client.CMS.Services
{
    /// <summary>
    /// Keeps no per-call state in fields, so one instance can serve overlapping calls. The shared
    /// _lock serializes list additions across every parallel loop.
    /// </summary>
    public class PiAuditService : IAuditService
    {
        /// <summary>
        /// Upper bound on events returned per point by the RecordedValues call in
        /// GetRecordedInformation.
        /// </summary>
        private const int MaxEventsToQuery = 1000;
        private readonly IAFProvider afProvider;
        private readonly IAFPIWrapper piWrapper;
        /// <summary>
        /// Set to 6 hours by the constructor and public so callers can change it.
        /// </summary>
        public int MaxHoursToExportAtOneTime { get; set; }
        /// <summary>
        /// Guards caller-supplied and local result lists, which parallel workers would otherwise
        /// add to at the same time.
        /// </summary>
        private readonly object _lock = new object();

        public PiAuditService(IAFProvider provider, IAFPIWrapper piWrapper)
        {
            this.afProvider = provider;
            this.piWrapper = piWrapper;
            MaxHoursToExportAtOneTime = 6;
        }

        /// <summary>
        /// Builds one performance record for each point on the server, holding its values at
        /// startTime, at endTime and at its current snapshot. Returns false only when
        /// performanceList is null. An unknown server gives an empty point list and still returns
        /// true.
        /// </summary>
        public bool GetPerformance(string serverName, DateTime startTime, DateTime endTime, IList<AuditDataPerformanceItem> performanceList,
            Action<int, int> progress)
        {
            if (performanceList == null)
            {
                return false;
            }

            // The "*" name filter matches every point, and sourceFilter is passed as the
            // point-source argument of FindPIPoints.
            var filter = "*";
            var sourceFilter = "#";

            var piPoints = this.GetPiPoints(serverName, filter, sourceFilter);

            // Each worker adds to performanceList under _lock. Progress is called without the
            // lock, so the callback may run on several threads at once.
            piPoints.RunForEach(new ParallelOptions() { MaxDegreeOfParallelism = 8 }, piPoint =>
            {
                // Loads only the descriptor attribute, which is read back on the next statement.
                piPoint.LoadAttributes(new[] { "descriptor" });

                var record = new AuditDataPerformanceItem
                {
                    Id = Guid.NewGuid(),
                    PerformanceIndicator = piPoint.Name,
                    PerformanceDescription = piPoint.GetAttribute("descriptor").ToString(),
                };

                var snapshotValue = AFHelper.GetSnapshotValue(piPoint);
                // Auto retrieval mode returns a recorded value at or near the timestamp, so the
                // Data timestamp can differ from startTime or endTime.
                var startValue = piPoint.RecordedValue(startTime, AFRetrievalMode.Auto);
                var endValue = piPoint.RecordedValue(endTime, AFRetrievalMode.Auto);

                // A missing or bad value leaves the matching record field unset rather than
                // stopping the record. A conversion failure is logged and has the same effect.
                if (startValue != null && startValue.IsGood)
                {
                    try
                    {
                        // Values are narrowed to float, and Status 2u is written for every
                        // converted value in this service.
                        record.PerformanceValueAtAuditStart = new Data
                        {
                            Id = Guid.NewGuid(),
                            TimeStamp = startValue.Timestamp.ToLocalTime(),
                            Value = (float)startValue.ToDouble(),
                            Status = 2u
                        };
                    }
                    catch (Exception ex)
                    {
                        ex.Log("PiAuditService::Failed to convert data.");
                    }
                }

                if (endValue != null && endValue.IsGood)
                {
                    try
                    {
                        record.PerformanceValueAtAuditEnd = new Data
                        {
                            Id = Guid.NewGuid(),
                            TimeStamp = endValue.Timestamp.ToLocalTime(),
                            Value = (float)endValue.ToDouble(),
                            Status = 2u
                        };
                    }
                    catch (Exception ex)
                    {
                        ex.Log("PiAuditService::Failed to convert data.");
                    }
                }

                if (snapshotValue != null && snapshotValue.IsGood)
                {
                    try
                    {
                        record.PerformanceValueWhenAudited = new Data
                        {
                            Id = Guid.NewGuid(),
                            TimeStamp = snapshotValue.Timestamp.ToLocalTime(),
                            Value = (float)snapshotValue.ToDouble(),
                            Status = 2u
                        };
                    }
                    catch(Exception ex)
                    {
                        ex.Log("PiAuditService::Failed to convert data.");
                    }
                }

                lock (_lock)
                {
                    performanceList.Add(record);
                }

                // Each call reports one finished point against the total, so a caller can sum the
                // first argument to reach piPoints.Count.
                if (progress != null)
                {
                    progress(1, piPoints.Count);
                }
            });


            return true;
        }

        /// <summary>
        /// Each tuple carries an asset id, a server name and a tag name. Unresolved servers or
        /// points are logged and dropped, so fewer records than tuples can come back. Returns false
        /// when recordedData is null, after the lookups have still been done.
        /// </summary>
        public bool GetRecordedValues(IList<Tuple<Guid<IAsset>, string, string>> tagList, DateTime startTime, DateTime endTime,
            IList<AuditDataRecordedItem> recordedData, Action<int, int> progress)
        {
            bool status = false;
            var piPointIdList = new List<Tuple<Guid<IAsset>, PIPoint>>();
            tagList.Each(t =>
                {
                    var piServer = PIServer.FindPIServer(t.Item2);
                    if (piServer != null)
                    {
                        var piPoint = PIPoint.FindPIPoint(piServer, t.Item3);
                        if (piPoint != null)
                        {
                            piPointIdList.Add(Tuple.Create(t.Item1, piPoint));
                        }
                        else
                        {
                            Log.AtError(string.Format("PI Audit Service could not locate pi point: {0}\\{1}", piServer.Name, t.Item3));
                        }
                    }
                    else
                    {
                        Log.AtError(string.Format("PI Audit Service could not locate pi server: {0}", t.Item2));
                    }
                }
            );

            if (recordedData != null)
            {
                // Only points that resolved reach GetRecordedInformation, and each one keeps its
                // asset id.
                recordedData.Append(this.GetRecordedInformation(piPointIdList, startTime, endTime, progress));
                status = true;
            }

            return status;
        }

        /// <summary>
        /// Derives tag names from the cache ids, resolves them on one server, and returns a new
        /// list of AuditDataItem. Names that fail to resolve or throw are skipped without logging,
        /// so the result can be shorter than the name list.
        /// </summary>
        public IList<AuditDataItem> GetAuditInformation(string piServerName, IList<CacheId> idList, DateTime startTime, DateTime endTime, Action<int, int> setProgress)
        {
            IList<AuditDataItem> data = new List<AuditDataItem>();
            var pointNames = this.GetPointNames(idList);
            IList<PIPoint> piPoints = new List<PIPoint>();

            var piServer = PIServer.FindPIServer(piServerName);

            pointNames.Each(p =>
            {
                try
                {
                    var point = PIPoint.FindPIPoint(piServer, p);

                    if (point != null)
                    {
                        piPoints.Add(point);
                    }
                }
                catch (Exception)
                {
                }
            });
            // The returned list holds one item per resolved point, in the order the parallel
            // workers finish.
            data.Append(this.GetAuditInformation(piPoints, startTime, endTime, setProgress));

            return data;
        }



        /// <summary>
        /// Compute the PI target
        /// </summary>
        public TargetInfo FindTarget(IList<Data> values, double targetCountPerHour, double defaultSetting, bool searchFromHigh)
        {
            TargetInfo info = new TargetInfo
            {
                SamplesEvaluated = 0,
                TargetFound = false,
                TargetCountPerHour = targetCountPerHour,
            };

            if (values.IsNullOrEmpty())
            {
                return info;
            }

            var start = values.Min(v => v.TimeStamp);
            var end = values.Max(v => v.TimeStamp);

            var min = values.Min(v => v.Value);
            var max = values.Max(v => v.Value);

            // The allowance is the time span in hours times the rate, rounded up. For example,
            // samples spanning 10 hours at 0.5 per hour give ceil(5.0) = 5. If all samples share
            // one timestamp the span is 0, so the index lands on the largest value when searching
            // from high and on the smallest otherwise.
            var nargetCount = (int)Math.Ceiling((end - start).TotalHours * targetCountPerHour);

            IList<double> sortedData = new List<double>();

            // Insertion sort into ascending order, quadratic in the sample count. The strict
            // less-than places an equal value after the ones already present.
            foreach (var v in values)
            {
                bool found = false;
                for (int i = 0; !found && i < sortedData.Count; i++)
                {
                    if (v.Value < sortedData[i])
                    {
                        sortedData.Insert(i, v.Value);
                        found = true;
                    }
                }

                if (!found)
                {
                    sortedData.Add(v.Value);
                }
            }

            // find index
            var targetIndex = 0;
            if (searchFromHigh)
            {
                // When the allowance reaches the sample count, the index clamps to the first or
                // last sample. For example, with 100 samples and a count of 5, the index is 94
                // when searching from high and 5 otherwise.
                targetIndex = (nargetCount >= sortedData.Count) ? 0 : sortedData.Count - 1 - nargetCount;
            }
            else
            {
                // From low, the index is the allowance itself, clamped to the last sample. With 3
                // samples and an allowance of 7, it returns index 2, the maximum.
                targetIndex = (nargetCount >= sortedData.Count) ? sortedData.Count - 1 : nargetCount;
            }

            // The chosen value passes through float before widening to double, so the recommended
            // setting carries float precision. RecommendedSetting then stores its absolute value.
            double target = (float)sortedData[targetIndex];

            info.SampleIndex = targetIndex;
            info.MaxValue = max;
            info.MinValue = min;
            info.RecommendedSetting = Math.Abs(target);
            info.SamplesEvaluated = values.Count();
            info.TargetCountPerHour = targetCountPerHour;
            info.TargetFound = true;

            return info;
        }

        #region Helper Function(s)
        /// <summary>
        /// Fetches raw recorded values for each point over the range and returns one
        /// AuditDataRecordedItem per input point. The item is added even when the query fails or
        /// yields nothing.
        /// </summary>
        private IList<AuditDataRecordedItem> GetRecordedInformation(IList<Tuple<Guid<IAsset>, PIPoint>> points, DateTime startTime, DateTime endTime, Action<int, int> progress)
        {
            var result = new List<AuditDataRecordedItem>();
            // The base data source is only used here to build a per-point filter expression from
            // the asset id and attribute name.
            var afBase = new AFBaseDataSource(this.afProvider, this.piWrapper, "TempBase");

            points.RunForEach(new ParallelOptions() { MaxDegreeOfParallelism = 8 }, pointId =>
            {
                var guid = pointId.Item1;
                var piPoint = pointId.Item2;
                bool dataIsGood = false;
                IList<AFValue> values = new List<AFValue>();
                List<Data> resultValues = new List<Data>();

                try
                {
                    var afAttribute = new AFAttribute(piPoint);
                    // guid is passed by ref, so the Id written to the record is the value after
                    // this call.
                    var filter = afBase.GetFilterExpression(ref guid, afAttribute.Name);

                    try
                    {
                        // Inside boundary keeps only events within the range, and MaxEventsToQuery
                        // caps the count. On failure the error is logged and values stays empty,
                        // which leaves IsDataGood false.
                        values = this.piWrapper.RecordedValues(
                            afAttribute,
                            new AFTimeRange(new AFTime(startTime), new AFTime(endTime)),
                            AFBoundaryType.Inside,
                            null,
                            filter,
                            false,
                            MaxEventsToQuery);
                    }
                    catch (Exception ex)
                    {
                        ex.Log("Failed to GetRecordedInformation (PiWrapper.RecordedValues)");
                    }

                    // Transfer data into the record
                    foreach (var item in values)
                    {
                        // Bad-quality events are left out of Values, but any returned event, good
                        // or bad, sets dataIsGood. So IsDataGood means the query returned data,
                        // not that every sample was good.
                        if (item.IsGood)
                        {
                            try
                            {
                                resultValues.Add(new Data
                                {
                                    Id = Guid.NewGuid(),
                                    TimeStamp = item.Timestamp.ToLocalTime(),
                                    Value = (float)item.ToDouble(),
                                    Status = 2u,
                                });
                            }
                            catch (Exception ex)
                            {
                                ex.Log("PiAuditService::Failed to convert data.");
                            }
                        }

                        dataIsGood = true;
                    }
                }
                catch (AFData_TooManyDataSamplesException)
                {

                }

                // Progress is reported inside the lock here, so callbacks from this method never
                // overlap.
                lock (_lock)
                {
                    result.Add(new AuditDataRecordedItem()
                    {
                        Id = guid,
                        TagName = piPoint.Name,
                        Values = resultValues,
                        IsDataGood = dataIsGood
                    });

                    if (progress != null)
                    {
                        progress(1, points.Count);
                    }
                }
            });

            return result;
        }

        /// <summary>
        /// Reads configuration attributes and an event-weighted summary for each point, and derives
        /// display limits from the zero and span attributes.
        /// </summary>
        private IList<AuditDataItem> GetAuditInformation(IList<PIPoint> points, DateTime startTime, DateTime endTime, Action<int, int> setProgress)
        {
            var result = new List<AuditDataItem>();

            // "recno" is added to the shared attribute names so RecNo can be filled; it defaults
            // to -1 when absent.
            IList<string> piPointAttributes = new List<string>(PiTagManager.PiPointAttributes).Append("recno");
            points.RunForEach(new ParallelOptions() { MaxDegreeOfParallelism = 8 }, point =>
                {
                    // Point could be null if filter includs either spaces or space holder
                    // PI Exceptions are being generated with the blank filter characters.  Proceeded
                    // with caution and empty filter by default (we should revisit this if we get
                    // different results.
                    if (point == null)
                    {
                        // Progress is still reported for a skipped point, so the caller's count
                        // reaches points.Count.
                        if(setProgress != null)
                        {
                            setProgress(1, points.Count);
                        }

                        return;
                    }

                    IDictionary<AFSummaryTypes, AFValue> summaryInfo = new Dictionary<AFSummaryTypes, AFValue>();
                    bool isSampled;
                    IDictionary<string, object> pointInfo = new Dictionary<string, object>();

                    try
                    {
                        // If this or the summary throws, pointInfo keeps whatever was assigned
                        // before the failure, and every field below falls back to its default.
                        pointInfo = point.GetAttributes(piPointAttributes.ToArray());
                        var afAttribute = new AFAttribute(point);
                        summaryInfo = this.piWrapper.Summary(
                            afAttribute,
                            new AFTimeRange(new AFTime(startTime), new AFTime(endTime)),
                            AFSummaryTypes.All,
                            AFCalculationBasis.EventWeighted,
                            AFTimestampCalculation.Auto);

                        // A point counts as sampled when the summary returned any entry for the
                        // range. IsGood takes this value.
                        isSampled = summaryInfo.Count > 0;
                    }
                    catch (Exception ex)
                    {
                        ex.Log("PiAuditService::GetAuditInformation");
                        isSampled = false;
                    }


                    // Each attribute is optional. A missing key gives a default: empty string,
                    // 0.0, false, -1 for RecNo, or SetpointTagInformation.SpanDefault for Span.
                    var item = new AuditDataItem()
                    {
                        Id = Guid.NewGuid(),
                        TagName = point.Name,
                        ItemId = point.ID,
                        RecNo = (pointInfo.TryGetValue("recno", out object tmp)) ? Convert.ToInt32(tmp) : -1,
                        Span = (pointInfo.TryGetValue("span", out tmp)) ? Convert.ToDouble(tmp) : SetpointTagInformation.SpanDefault,
                        Uom = (pointInfo.TryGetValue("engunits", out tmp)) ? tmp.ToString() : string.Empty,
                        PointType = (pointInfo.TryGetValue("pointtype", out tmp)) ? tmp.ToString() : string.Empty,
                        Description = (pointInfo.TryGetValue("descriptor", out tmp)) ? tmp.ToString() : string.Empty,
                        Zero = (pointInfo.TryGetValue("zero", out tmp)) ? Convert.ToDouble(tmp) : 0.0,
                        ExceptionDeviationMinSeconds = (pointInfo.TryGetValue("excmin", out tmp)) ? Convert.ToDouble(tmp) : 0.0,
                        ExceptionDeviationMaxSeconds = (pointInfo.TryGetValue("excmax", out tmp)) ? Convert.ToDouble(tmp) : 0.0,
                        ExceptionDeviationSetting = (pointInfo.TryGetValue("excdev", out tmp)) ? Convert.ToDouble(tmp) : 0.0,
                        CompressionSetting = (pointInfo.TryGetValue("compdev", out tmp)) ? Convert.ToDouble(tmp) : 0.0,
                        CompressionMaxSeconds = (pointInfo.TryGetValue("compmax", out tmp)) ? Convert.ToDouble(tmp) : 0.0,
                        IsStep = (pointInfo.TryGetValue("step", out tmp)) ? Convert.ToBoolean(tmp) : false,
                        IsCompressing = (pointInfo.TryGetValue("compressing", out tmp)) ? Convert.ToBoolean(tmp) : false,
                        IsArchiving = (pointInfo.TryGetValue("archiving", out tmp)) ? Convert.ToBoolean(tmp) : false,
                        IsGood = isSampled,
                        EventCount = this.GetValueFromAfValue(summaryInfo, AFSummaryTypes.Count),
                        PiServer = point.Server.Name,
                    };

                    // Limits follow the PI zero/span convention. Zero 10 and span 90 give a range
                    // of 10 to 100.
                    item.Minimum = item.Zero;
                    item.Maximum = item.Zero + item.Span;

                    lock (_lock)
                    {
                        result.Add(item);
                    }

                    if (setProgress != null)
                    {
                        setProgress(1, points.Count);
                    }
                }
            );

            return result;
        }

        /// <summary>
        /// Returns 0.0 when the summary lacks the type, holds a bad value, or cannot convert it. So
        /// an EventCount of 0 can also mean the count was unavailable.
        /// </summary>
        private double GetValueFromAfValue(IDictionary<AFSummaryTypes, AFValue> summaryInfo, AFSummaryTypes type)
        {
            double value = 0.0;

            AFValue sampleValue;
            if (summaryInfo.TryGetValue(type, out sampleValue) && sampleValue.IsGood)
            {
                try
                {
                    value = sampleValue.ToDouble();
                }
                catch (Exception ex)
                {
                    ex.Log("PiAuditService::Failed to convert data.");
                }
            }

            return value;
        }

        /// <summary>
        /// An empty or null server name picks the first registered PI server. If no server is
        /// found, the result is an empty list and nothing is queried.
        /// </summary>
        private IList<OSIsoft.AF.PI.PIPoint> GetPiPoints(string serverName, string filter, string sourceFilter)
        {
            var piServer = string.IsNullOrEmpty(serverName)
                ? PIServers.GetPIServers().FirstOrDefault()
                : PIServer.FindPIServer(serverName);

            IList<OSIsoft.AF.PI.PIPoint> piPoints = new List<PIPoint>();
            if (piServer != null)
            {
                piPoints = PIPoint.FindPIPoints(piServer, filter, sourceFilter).ToList();
            }

            return piPoints;
        }

        /// <summary>
        /// Maps each cache id to the PI tag names for its AF element, depending on the relationship
        /// type. A missing element, an unlisted relationship type, or any exception adds nothing
        /// for that id; exceptions are also logged.
        /// </summary>
        private IList<string> GetPointNames(IList<CacheId> idRangeList)
        {
            IList<string> result = new List<string>();

            foreach (var cacheId in idRangeList)
            {
                try
                {
                    var templateId = Guid<IAsset>.FromRaw(cacheId.Id);
                    var template = this.afProvider.GetElement(ref templateId);

                    if (template == null)
                    {
                        continue;
                    }

                    var assetId = template.AssetId;
                    // The parent element is looked up for every id, because the generated tag
                    // names below are built from both the template and its parent.
                    var parentId = this.afProvider.GetParent(ref assetId);
                    var parent = this.afProvider.GetElement(ref parentId);

                    // Value sources produce two names: the generated tag and the same name with a
                    // ".Quality" suffix.
                    if (cacheId.RelationshipTypeId == DataReference.HasManyValues)
                    {
                        string tagName = PiTagManager.GetSetpointGeneratedTagName(this.afProvider, template, parent, string.Empty);
                        string tagNameQuality = string.Format("{0}.{1}", tagName, "Quality");

                        result.Add(tagName);
                        result.Add(tagNameQuality);
                    }
                    else if (cacheId.RelationshipTypeId == DataReference.HasManyWaveforms)
                    {
                        string tagName = PiTagManager.GetSetpointGeneratedTagName(this.afProvider, template, parent, string.Empty);
                        string tagNameQuality = string.Format("{0}.{1}", tagName, "Quality");
                        // Waveform sources add a third tag, generated with "Interestingness" as
                        // the extra name argument instead of a suffix.
                        string tagNameInterestingness = PiTagManager.GetSetpointGeneratedTagName(this.afProvider, template, parent, "Interestingness");

                        result.Add(tagName);
                        result.Add(tagNameQuality);
                        result.Add(tagNameInterestingness);
                    }
                    else if (cacheId.RelationshipTypeId == DataReference.HasStatus)
                    {
                        // Status tags are named from the element alone, without the parent or
                        // PiTagManager.
                        result.Add(string.Format("{0}.{1}", template.Name, "Instrument.Status.0"));
                    }
                }
                catch(Exception ex)
                {
                    ex.Log("Failed to get point name: " + cacheId.Id.ToString());
                }
            }

            return result;
        }
        #endregion
    }
}
