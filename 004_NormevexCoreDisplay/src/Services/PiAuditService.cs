/*
 * Gathers audit data from PI Data Archive servers: point metadata with summary statistics, values
 * at the start, end and current snapshot of a time range, and filtered recorded values for chosen
 * points. Each public entry point first resolves names or asset ids to PIPoint objects, then runs
 * one worker per point through RunForEach with parallelism capped at eight. Each worker builds a
 * result item and adds it to a shared list under the single _lock object. It then reports progress
 * as (1, total), one step per point. FindTarget stands apart and picks a recommended setting from
 * a series of already-fetched values.
 */
using Normevex.Core.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Normevex.Core;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.Data;
using OSIsoft.AF.PI;
using OSIsoft.AF.Time;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.CoreDisplay.Extensions;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Adapter.AF;
using Normevex.CoreDisplay.DataSources;

namespace Normevex.CoreDisplay.Services
{
    /// <summary>
    /// Implements IAuditService against PI through the AF SDK. The afProvider is used for asset
    /// lookups and the piWrapper for data queries. One instance serialises result-list writes from
    /// all of its parallel workers through one lock.
    /// </summary>
    public class PiAuditService : IAuditService
    {
        #region Data Members
        /// <summary>
        /// Passed as the maximum event count to each RecordedValues call in GetRecordedInformation,
        /// capping how many events one point returns.
        /// </summary>
        int MaxEventsToQuery = 1000;
        /// <summary>
        /// Guards every Add to a shared result list and the progress call in
        /// GetRecordedInformation, because List&lt;T&gt; is not safe for concurrent writers and
        /// workers run in parallel.
        /// </summary>
        object _lock = new object();
        #endregion // Data Members

        #region Public Properties


        /// <summary>
        /// Chunk width in hours used by GetIterationTimes to split a long range into export
        /// windows; the constructor sets it to 6.
        /// </summary>
        public int MaxHoursToExportAtOneTime { get; set; }
        #endregion // Public Properties

        #region Public & Protected Methods

        /// <summary>
        /// Stores the AF provider and PI wrapper used by the asset-lookup and data-query methods
        /// and sets the default export chunk width.
        /// </summary>
        public PiAuditService(IAFProvider provider, IAFPIWrapper piWrapper)
        {
            afProvider = provider;
            this.piWrapper = piWrapper;
            MaxHoursToExportAtOneTime = 6;
        }

        /// <summary>
        /// Returns false only when performanceList is null, and then it looks up no points.
        /// Otherwise it fills the caller's list with one item per point found on the server and
        /// returns true.
        /// </summary>
        public bool GetPerformance(string serverName, DateTime startTime, DateTime endTime, IList<AuditDataPerformanceItem> performanceList, Action<int, int> progress)
        {
            bool result = false;
            if (performanceList.IsNotNull())
            {
                // These filter strings go straight to PIPoint.FindPIPoints as the name and
                // point-source filters.
                var filterList = "*";
                var sourceFilterList = "#";
                var pointList = GetPiPoints(serverName, filterList, sourceFilterList);
                // Each point is handled independently, so items land in performanceList in
                // whatever order the workers finish, not in server order.
                pointList.RunForEach(new ParallelOptions { MaxDegreeOfParallelism = 8 }, piPoint =>
                {
                    // Loads only the descriptor attribute so GetAttribute can read it without
                    // fetching the point's full attribute set.
                    piPoint.LoadAttributes(new string[] { "descriptor" });
                    var performanceItem = new AuditDataPerformanceItem()
                    {
                        Id = Guid.NewGuid(),
                        PerformanceIndicator = piPoint.Name,
                        PerformanceDescription = piPoint.GetAttribute("descriptor").ToString()
                    };
                    // Three readings are taken: the current snapshot, and the recorded value at
                    // startTime and at endTime with Auto retrieval mode.
                    var snapshot = AFHelper.GetSnapshotValue(piPoint);
                    var startData = piPoint.RecordedValue(startTime, AFRetrievalMode.Auto);
                    var endData = piPoint.RecordedValue(endTime, AFRetrievalMode.Auto);

                    // A reading is stored only when it exists and is good. A conversion failure is
                    // logged and leaves that property unset, so a consumer must expect any of the
                    // three values to be missing.
                    if (startData.IsNotNull() && startData.IsGood)
                    {
                        try
                        {
                            // Timestamps are converted to local time and values narrowed to float.
                            // The same shape is used for every Data object this class builds.
                            performanceItem.PerformanceValueAtAuditStart = new Data
                            {
                                Id = Guid.NewGuid(),
                                TimeStamp = startData.Timestamp.ToLocalTime(),
                                Value = (float)startData.ToDouble(),
                                Status = (uint)DataStatus.Valid
                            };
                        }
                        catch (Exception e)
                        {
                            e.Log("PiAuditService::Failed to convert data.");
                        }
                    }

                    if (endData.IsNotNull() && endData.IsGood)
                    {
                        try
                        {
                            performanceItem.PerformanceValueAtAuditEnd = new Data
                            {
                                Id = Guid.NewGuid(),
                                TimeStamp = endData.Timestamp.ToLocalTime(),
                                Value = (float)endData.ToDouble(),
                                Status = (uint)DataStatus.Valid
                            };
                        }
                        catch (Exception e)
                        {
                            e.Log("PiAuditService::Failed to convert data.");
                        }
                    }

                    if (snapshot.IsNotNull() && snapshot.IsGood)
                    {
                        try
                        {
                            performanceItem.PerformanceValueWhenAudited = new Data
                            {
                                Id = Guid.NewGuid(),
                                TimeStamp = snapshot.Timestamp.ToLocalTime(),
                                Value = (float)snapshot.ToDouble(),
                                Status = (uint)DataStatus.Valid
                            };
                        }
                        catch (Exception e)
                        {
                            e.Log("PiAuditService::Failed to convert data.");
                        }
                    }

                    // Locking on the instance lock rather than the list means only writes from
                    // this service are serialised. Other code writing to the caller's list at the
                    // same time is not covered.
                    lock (_lock)
                    {
                        performanceList.Add(performanceItem);
                    }

                    if (progress.IsNotNull())
                    {
                        // Reports one step out of the total point count per finished point, so the
                        // callback must accumulate the first argument to show overall progress.
                        progress.Invoke(1, pointList.Count);
                    }
                }, false);
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Each tuple carries an id, a PI server name and a tag name, in that order. Tuples whose
        /// server or point cannot be found are logged and dropped. The id travels with its point so
        /// the result item can be matched back to the caller's entry.
        /// </summary>
        public bool GetRecordedValues(IList<Tuple<Guid, string, string>> tagList, DateTime startTime, DateTime endTime, IList<AuditDataRecordedItem> recordedData, Action<int, int> progress)
        {
            bool result = false;
            var piPointIdList = new List<Tuple<Guid, PIPoint>>();
            tagList.Each(t =>
            {
                var piServer = PIServer.FindPIServer(t.Item2);
                if (piServer.IsNotNull())
                {
                    var point = PIPoint.FindPIPoint(piServer, t.Item3);
                    if (point.IsNotNull())
                    {
                        piPointIdList.Add(
                            Tuple.Create<Guid,PIPoint>(
                                t.Item1,
                                point));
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
            });
            // The lookups above run even when recordedData is null. In that case nothing is
            // queried for data and false is returned.
            if (recordedData.IsNotNull())
            {
                recordedData.Append(GetRecordedInformation(piPointIdList, startTime, endTime, progress));
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Turns cached asset ids into generated tag names, resolves them on the named server and
        /// returns one audit item per point that exists. Names that do not resolve, or whose lookup
        /// throws, are skipped without logging.
        /// </summary>
        public IList<AuditDataItem> GetAuditInformation(string piServerName, IList<CacheId> idList, DateTime startTime, DateTime endTime, Action<int, int> setProgress)
        {
            IList<AuditDataItem> auditDatItemList = new List<AuditDataItem>();
            IList<string> names = GetPointNames(idList);
            IList<PIPoint> piPoints = new List<PIPoint>();
            // The server is looked up once for all names. FindPIPoint is then called for each name
            // inside its own try block, so one bad name does not stop the rest.
            PIServer piServer = PIServer.FindPIServer(piServerName);
            names.Each(p =>
            {
                try
                {
                    PIPoint point = PIPoint.FindPIPoint(piServer, p);
                    if (point.IsNotNull())
                    {
                        piPoints.Add(point);
                    }
                }
                catch (Exception )
                {
                }

            });

            auditDatItemList.Append(GetAuditInformation(piPoints, startTime, endTime, setProgress));
     
            return auditDatItemList;
        }

        /// <summary>
        /// Chooses a recommended setting so that about targetCountPerHour samples per hour of the
        /// data's time span lie beyond it. When values is null or empty it returns TargetFound
        /// false with zero samples evaluated.
        /// </summary>
        public TargetInfo FindTarget(IList<Data> values, double targetCountPerHour, double defaultSetting, bool searchFromHigh)
        {
            var wt = new TargetInfo()
            {
                SamplesEvaluated = 0,
                TargetFound = false,
                TargetCountPerHour = targetCountPerHour
            };
            if (values.IsNotNull() && values.Count > 0)
            {
                var startTime = values.Min(v => v.TimeStamp);
                var endTime = values.Max(v => v.TimeStamp);
                var minError = values.Min(v => v.Value);
                var maxError = values.Max(v => v.Value);
                // The target count grows with the covered span. For example, values spanning 10
                // hours at 2.5 per hour give ceil(25.0) = 25 samples.
                var targetSampleIndex = (int)Math.Ceiling((endTime - startTime).TotalHours * targetCountPerHour);
                var newsetting = defaultSetting;
                IList<double> outlierList = new List<double>();
                // Builds an ascending copy of the values by insertion sort. Because the comparison
                // is strict, equal values keep their input order, and the whole pass is quadratic
                // in the sample count.
                foreach (var item in values)
                {
                    var inserted = false;
                    for (var i = 0; inserted == false && i < outlierList.Count; i++)
                    {
                        if (item.Value < outlierList[i])
                        {
                            outlierList.Insert(i, item.Value);
                            inserted = true;
                        }
                    }
                    if (inserted == false)
                    {
                        outlierList.Add(item.Value);
                    }
                }
                var sampleIndex = 0;
                if (searchFromHigh)
                {
                    // When searching from the high end, the index counts back from the largest
                    // value, so the target count of samples lies above it. If the span asks for
                    // more samples than exist, this falls back to the smallest value.
                    sampleIndex = targetSampleIndex >= outlierList.Count ? 0 : outlierList.Count - 1 - targetSampleIndex;
                }
                else
                {
                    // When searching from the low end, the index counts up from the smallest
                    // value. If the target is past the end of the list, this falls back to the
                    // largest value.
                    sampleIndex = targetSampleIndex >= outlierList.Count ? outlierList.Count - 1 : targetSampleIndex;
                }
                
                // Example with 100 sorted values and a target of 25: from high, the index is 100 -
                // 1 - 25 = 74, leaving 25 larger values above it; from low, the index is 25. The
                // chosen value is narrowed to float.
                newsetting = (float)outlierList[sampleIndex];

                wt.SampleIndex = sampleIndex;
                wt.MaxValue = maxError;
                wt.MinValue = minError;
                // The absolute value is taken, so a negative threshold becomes a positive
                // recommended setting.
                wt.RecommendedSetting = Math.Abs(newsetting);
                // SampleIndex refers to the sorted copy, not to positions in the caller's values
                // list.
                wt.SamplesEvaluated = values.Count();
                wt.TargetCountPerHour = targetCountPerHour;
                wt.TargetFound = true;
            }
            return wt;
        }

        #endregion // public methods

        #region Protected Methods & Data

        /// <summary>
        /// Set only by the constructor. The provider resolves asset elements, parents and filter
        /// expressions, and the wrapper runs RecordedValues and Summary queries.
        /// </summary>
        readonly IAFProvider afProvider;
        readonly IAFPIWrapper piWrapper;

        /// <summary>
        /// Queries filtered recorded values for each resolved point and returns one item per point,
        /// keyed by the caller's id. A point whose query fails still gets an item, with an empty
        /// value list.
        /// </summary>
        IList<AuditDataRecordedItem> GetRecordedInformation(IList<Tuple<Guid, PIPoint>> points, DateTime startTime, DateTime endTime, Action<int, int> progress)
        {
            var result = new List<AuditDataRecordedItem>();
            // One data source serves every worker in this call and supplies the per-asset filter
            // expression.
            var afBase = new AFBaseDataSource(afProvider, piWrapper, "TempBase");
            points.RunForEach(new ParallelOptions { MaxDegreeOfParallelism = 8 }, pointId =>
                {
                    var guid = pointId.Item1;
                    var piPoint = pointId.Item2;
                    var hasGoodData = false;
                    IList<AFValue> values = new List<AFValue>();
                    List<Data> recordedValues = new List<Data>();

                    try
                    {
                        // Attempt to generate the filter expression based on the location column mapping
                        var afAttribute = new AFAttribute(piPoint);

                        // The caller's Guid is cast to the asset id type so the data source can
                        // build the filter from that asset's location column mapping and the
                        // attribute name.
                        var filterExpression = afBase.GetFilterExpression((Normevex.Core.Model.Guid<IAsset>)guid, afAttribute.Name);

                        try
                        {
                            // Only events inside the range are returned, filtered by the
                            // expression and capped at MaxEventsToQuery. Any failure is logged and
                            // leaves values empty.
                            values = piWrapper.RecordedValues(afAttribute, new AFTimeRange(new AFTime(startTime), new AFTime(endTime)), AFBoundaryType.Inside, null, filterExpression, false, MaxEventsToQuery);
                        }
                        catch (Exception e)
                        {
                            e.Log("Failed to GetRecordedInformation (PiWrapper.RecordedValues)");
                        }

                        foreach (var value in values)
                        {
                            // Bad-quality events are left out of the list. A good event that fails
                            // conversion to a double is logged and also left out.
                            if (value.IsGood)
                            {
                                try
                                {
                                    recordedValues.Add(new Data
                                    {
                                        Id = Guid.NewGuid(),
                                        TimeStamp = value.Timestamp.ToLocalTime(),
                                        Value = (float)value.ToDouble(),
                                        Status = (uint)DataStatus.Valid
                                    });
                                }
                                catch (Exception e)
                                {
                                    e.Log("PiAuditService::Failed to convert data.");
                                }
                            }

                            hasGoodData = true;
                        }
                    }
                    catch (AFData_TooManyDataSamplesException)
                    {
                    }
                    // The progress callback runs inside the lock here, so progress calls from
                    // different workers never overlap.
                    lock (_lock)
                    {
                        result.Add(new AuditDataRecordedItem
                        {
                            Id = guid,
                            TagName = piPoint.Name,
                            Values = recordedValues,
                            IsDataGood = hasGoodData
                        });
                        if (progress.IsNotNull())
                        {
                            progress.Invoke(1, points.Count);
                        }
                    }
                }, false);
            return result;
        }

        /// <summary>
        /// Splits a range into boundaries MaxHoursToExportAtOneTime hours apart, with endTime
        /// always last. A span shorter than one chunk gives iterations = 0, so the result is just
        /// startTime and endTime. For 15 hours with the default 6, iterations is (int)2.5 = 2, so
        /// two chunk boundaries are added before endTime.
        /// </summary>
        private IList<DateTime> GetIterationTimes(DateTime startTime, DateTime endTime)
        {
            IList<DateTime> result = new List<DateTime>();
            var timeSpan = (endTime - startTime);
            var iterations = (int)(timeSpan.TotalHours / MaxHoursToExportAtOneTime);
            if (iterations == 0)
            {
                result.Add(startTime);
            }
            (iterations).Times(i =>
            {
                result.Add(startTime.AddHours(i * MaxHoursToExportAtOneTime));
            });
            result.Add(endTime);
            return result;
        }

        /// <summary>
        /// Builds one audit item per non-null point from its PI attributes and a summary of its
        /// data over the range. Null entries add no item but still advance progress.
        /// </summary>
        IList<AuditDataItem> GetAuditInformation(IList<PIPoint> points, DateTime startTime, DateTime endTime, Action<int, int> setProgress)
        {
            var result = new List<AuditDataItem>();
            
            // Define our attributes we want to iterate
            IList<string> piPointAttributes = new List<string>(PiTagManager.PiPointAttributes).Append("recno");
            points.RunForEach(new ParallelOptions { MaxDegreeOfParallelism = 8 }, point =>
            {
                if (point.IsNotNull())
                {
                    IDictionary<AFSummaryTypes, AFValue> info =
                        new Dictionary<AFSummaryTypes, AFValue>();
                    var hasGoodData = false;
                    IDictionary<string, object> pointAttributes = new Dictionary<string, object>();
                    AFAttribute point1;
                    try
                    {
                        pointAttributes = point.GetAttributes(piPointAttributes.ToArray());
                        point1 = new AFAttribute(point);
                        // Asks for totals, averages, extremes, range, deviations, count and
                        // percent good in one event-weighted summary. Only Count is read back
                        // below.
                        info = piWrapper.Summary(point1, new AFTimeRange(new AFTime(startTime), new AFTime(endTime)), AFSummaryTypes.Total | AFSummaryTypes.Average | AFSummaryTypes.Minimum | AFSummaryTypes.Maximum |
                                                                        AFSummaryTypes.Range | AFSummaryTypes.StdDev | AFSummaryTypes.PopulationStdDev | AFSummaryTypes.Count | AFSummaryTypes.PercentGood, AFCalculationBasis.EventWeighted, AFTimestampCalculation.Auto);
                        // The point counts as good when the summary returned at least one entry.
                        // Any exception in fetching attributes or the summary marks it not good.
                        hasGoodData = info.Count > 0;
                    }
                    catch (Exception e)
                    {
                        e.Log("PiAuditService::GetAuditInformation");
                        hasGoodData = false;
                    }

                    // If the attribute fetch failed, the dictionary is still empty and every field
                    // takes its default. RecNo is -1, Span is SetpointTagInformation.SpanDefault,
                    // text fields are empty, numbers are 0 and flags are false.
                    var auditItem = new AuditDataItem()
                    {
                        Id = Guid.NewGuid(),
                        TagName = point.Name,
                        ItemId = point.ID,
                        RecNo = pointAttributes.ContainsKey("recno")
                            ? Convert.ToInt32(pointAttributes["recno"])
                            : -1,
                        Span = pointAttributes.ContainsKey("span")
                            ? Convert.ToDouble(pointAttributes["span"])
                            : SetpointTagInformation.SpanDefault,
                        Uom = pointAttributes.ContainsKey("engunits")
                            ? pointAttributes["engunits"].ToString()
                            : string.Empty,
                        PointType = pointAttributes.ContainsKey("pointtype")
                            ? pointAttributes["pointtype"].ToString()
                            : string.Empty,
                        Description = pointAttributes.ContainsKey("descriptor")
                            ? pointAttributes["descriptor"].ToString()
                            : string.Empty,
                        Zero = pointAttributes.ContainsKey("zero")
                            ? Convert.ToDouble(pointAttributes["zero"])
                            : 0,
                        ExceptionDeviationMinSeconds = pointAttributes.ContainsKey("excmin")
                            ? Convert.ToDouble(pointAttributes["excmin"])
                            : 0,
                        ExceptionDeviationMaxSeconds = pointAttributes.ContainsKey("excmax")
                            ? Convert.ToDouble(pointAttributes["excmax"])
                            : 0,
                        ExceptionDeviationSetting = pointAttributes.ContainsKey("excdev")
                            ? Convert.ToDouble(pointAttributes["excdev"])
                            : 0,
                        CompressionSetting = pointAttributes.ContainsKey("compdev")
                            ? Convert.ToDouble(pointAttributes["compdev"])
                            : 0,
                        CompressionMaxSeconds = pointAttributes.ContainsKey("compmax")
                            ? Convert.ToDouble(pointAttributes["compmax"])
                            : 0,
                        IsStep = pointAttributes.ContainsKey("step")
                                     ? Convert.ToBoolean(pointAttributes["step"])
                                     : false,
                        IsCompressing = pointAttributes.ContainsKey("compressing")
                            ? Convert.ToBoolean(pointAttributes["compressing"])
                            : false,
                        IsArchiving = pointAttributes.ContainsKey("archiving")
                            ? Convert.ToBoolean(pointAttributes["archiving"])
                            : false,
                        IsGood = hasGoodData,
                        EventCount = GetValueFromAfValue(info, AFSummaryTypes.Count),
                        PiServer = point.Server.Name
                    };
                    // The value range follows the point's zero and span. For example, zero 10 and
                    // span 90 give a minimum of 10 and a maximum of 100.
                    auditItem.Minimum = auditItem.Zero;
                    auditItem.Maximum = auditItem.Zero + auditItem.Span;
                    lock (_lock)
                    {
                        result.Add(auditItem);
                    }
                }
                if (setProgress.IsNotNull())
                {
                    setProgress.Invoke(1, points.Count);
                }
            }, false);
            return result;
        }

        /// <summary>
        /// Reads one summary entry as a double. It returns 0.0 when the entry is absent, flagged
        /// bad or cannot be converted, so a zero count cannot be told apart from missing data.
        /// </summary>
        double GetValueFromAfValue(IDictionary<AFSummaryTypes, AFValue> summaryInfo, AFSummaryTypes type)
        {
            var result = 0.0;
            if (summaryInfo.ContainsKey(type))
            {
                if (summaryInfo[type].IsGood)
                {
                    try
                    {
                        result = summaryInfo[type].ToDouble();
                    }
                    catch (Exception e)
                    {
                        e.Log("PiAuditService::Failed to convert data.");
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// A null or empty server name falls back to the first server in the known PI servers
        /// collection. An unknown server yields an empty list, so the performance audit then adds
        /// nothing and still reports success.
        /// </summary>
        IList<PIPoint> GetPiPoints(string serverName, string filter, string sourceFilter)
        {
            PIServer piServer = null;
            if (string.IsNullOrEmpty(serverName))
            {
                piServer = PIServers.GetPIServers().FirstOrDefault();
            }
            else
            {
                piServer = PIServer.FindPIServer(serverName);
            }

            IList<PIPoint> points = new List<PIPoint>();
            if (piServer.IsNotNull())
            {
                points = PIPoint.FindPIPoints(piServer, filter, sourceFilter).ToList();
            }
            return points;
        }

        /// <summary>
        /// Maps each cached id to the tag names expected for it, based on its relationship type.
        /// Ids with any other relationship type, or with no matching element, add nothing. Lookup
        /// errors are logged for each id and the loop moves on to the next id.
        /// </summary>
        IList<string> GetPointNames(IList<CacheId> idRangeList)
        {
            IList<string> result = new List<string>();

            foreach (var id in idRangeList)
            {
                try
                {
                    var elementInfo = afProvider.GetElement((Normevex.Core.Model.Guid<IAsset>)id.Id);
                    if (elementInfo.IsNotNull())
                    {
                        // The parent element is needed because the generated tag name is built
                        // from both the element and its parent.
                        var parentElementInfo = afProvider.GetElement(afProvider.GetParent(elementInfo.AssetId));
                        // Value relationships yield the generated tag and its Quality companion.
                        // For a generated tag X, the list gains X and X.Quality.
                        if (id.RelationshipTypeId == DataReference.HasManyValues)
                        {
                            var tagName = PiTagManager.GetSetpointGeneratedTagName(afProvider, elementInfo,
                                parentElementInfo, string.Empty);
                            var qualityTag = string.Format("{0}.{1}", tagName, "Quality");
                            result.Add(tagName);
                            result.Add(qualityTag);
                        }
                        else if (id.RelationshipTypeId == DataReference.HasManyWaveforms)
                        {
                            var tagName = PiTagManager.GetSetpointGeneratedTagName(afProvider, elementInfo,
                                parentElementInfo, string.Empty);
                            var qualityTag = string.Format("{0}.{1}", tagName, "Quality");
                            var interestingTag = PiTagManager.GetSetpointGeneratedTagName(afProvider, elementInfo,
                                parentElementInfo, "Interestingness");
                            result.Add(tagName);
                            result.Add(qualityTag);
                            result.Add(interestingTag);

                        }
                        else if (id.RelationshipTypeId == DataReference.HasStatus)
                        {
                            // Status relationships do not use the generated name. The tag is the
                            // element name followed by .Instrument.Status.0.
                            result.Add(string.Format("{0}.{1}", elementInfo.Name, "Instrument.Status.0"));
                        }
                    }
                }
                catch (Exception e)
                {
                    e.Log("Failed to get point name: " + id.Id);
                }
                
            }
            return result;
        }
        #endregion // Protected Methods
    }
}
