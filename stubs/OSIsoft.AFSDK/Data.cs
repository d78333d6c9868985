// Stand-in for the PI AF SDK data namespace (OSIsoft.AF.Data): attribute data access, bulk
// writes, data pipes and the enums the reads take. Only the members this project calls.
// Written from its callers.
using System;
using System.Collections.Generic;
using System.Linq;
using OSIsoft.AF.Asset;
using OSIsoft.AF.PI;
using OSIsoft.AF.Time;
using OSIsoft.AF.UnitsOfMeasure;

namespace OSIsoft.AF.Data
{
    [Flags]
    public enum AFSummaryTypes
    {
        None = 0,
        Total = 1,
        Average = 2,
        Minimum = 4,
        Maximum = 8,
        Range = 16,
        StdDev = 32,
        PopulationStdDev = 64,
        Count = 128,
        PercentGood = 8192,
        All = 24831,
        AllForNonNumeric = 8320,
    }

    public enum AFCalculationBasis
    {
        TimeWeighted = 0,
        EventWeighted = 1,
        TimeWeightedContinuous = 2,
        TimeWeightedDiscrete = 3,
        EventWeightedExcludeMostRecentEvent = 4,
        EventWeightedExcludeEarliestEvent = 5,
        EventWeightedIncludeBothEnds = 6,
    }

    public enum AFTimestampCalculation
    {
        Auto = 0,
        EarliestTime = 1,
        MostRecentTime = 2,
    }

    public enum AFBoundaryType
    {
        Inside = 0,
        Outside = 1,
        Interpolated = 2,
    }

    public enum AFSampleType
    {
        ExpressionRecordedValues = 0,
        Interval = 1,
    }

    public enum AFRetrievalMode
    {
        Auto = 0,
        AtOrBefore = 1,
        Before = 6,
        AtOrAfter = 2,
        After = 7,
        Exact = 4,
    }

    public enum AFUpdateOption
    {
        Replace = 0,
        Insert = 1,
        NoReplace = 2,
        ReplaceOnly = 3,
        InsertNoCompression = 5,
        Remove = 6,
    }

    public enum AFDataPipeAction
    {
        Add = 0,
        Update = 1,
        Delete = 2,
    }

    public enum AFDataPipeType
    {
        Snapshot = 0,
        Archive = 1,
        TimeSeries = 2,
    }

    /// <summary>Reads and writes shared by attribute data and PI points, over one value store.</summary>
    internal static class DataAccess
    {
        public static AFValues Tag(IEnumerable<AFValue> values, AFAttribute attribute, PIPoint point, UOM desiredUOM = null)
        {
            var result = new AFValues { Attribute = attribute, PIPoint = point };
            foreach (var value in values)
            {
                result.Add(Tag(value, attribute, point, desiredUOM));
            }

            return result;
        }

        public static AFValue Tag(AFValue value, AFAttribute attribute, PIPoint point, UOM desiredUOM = null)
        {
            if (value == null)
            {
                return null;
            }

            value.Attribute = attribute ?? value.Attribute;
            value.PIPoint = point ?? value.PIPoint;
            if (desiredUOM != null && value.UOM != null && value.UOM != desiredUOM && value.IsGood && ValueStore.TryNumber(value.Value, out var n))
            {
                value.Value = desiredUOM.Convert(n, value.UOM);
                value.UOM = desiredUOM;
            }
            else if (value.UOM == null)
            {
                value.UOM = attribute?.DefaultUOM;
            }

            return value;
        }

        public static AFErrors<AFValue> Write(Func<AFValue, ValueStore> storeOf, IEnumerable<AFValue> values, AFUpdateOption option)
        {
            var errors = new AFErrors<AFValue>();
            foreach (var value in values ?? Enumerable.Empty<AFValue>())
            {
                try
                {
                    var store = storeOf(value);
                    if (store == null)
                    {
                        throw new InvalidOperationException("The value has no attribute or PI point to write to.");
                    }

                    store.Write(value, option);
                }
                catch (Exception exception)
                {
                    if (value != null && !errors.Errors.ContainsKey(value))
                    {
                        errors.Errors.Add(value, exception);
                    }
                }
            }

            return errors.HasErrors ? errors : null;
        }
    }

    /// <summary>Time-series data of one attribute.</summary>
    public class AFData
    {
        internal AFData(AFAttribute attribute)
        {
            Attribute = attribute;
        }

        public AFAttribute Attribute { get; }

        private ValueStore Store => Attribute.DataStore;

        private AFValues Tag(IEnumerable<AFValue> values, UOM desiredUOM) => DataAccess.Tag(values, Attribute, Attribute.PIPoint, desiredUOM);

        public AFValues RecordedValues(AFTimeRange timeRange, AFBoundaryType boundaryType, UOM desiredUOM, string filterExpression, bool includeFilteredValues, int maxCount = 0)
        {
            return Tag(Store.Recorded(timeRange, boundaryType, filterExpression, maxCount), desiredUOM);
        }

        public AFValues RecordedValuesByCount(AFTime startTime, int count, bool forward, AFBoundaryType boundaryType, UOM desiredUOM, string filterExpression, bool includeFilteredValues)
        {
            return Tag(Store.RecordedByCount(startTime, count, forward, boundaryType, filterExpression), desiredUOM);
        }

        public AFValue RecordedValue(AFTime time, AFRetrievalMode mode, UOM desiredUOM)
        {
            return DataAccess.Tag(Store.Recorded(time, mode) ?? AFValue.NoData(time), Attribute, Attribute.PIPoint, desiredUOM);
        }

        public AFValues InterpolatedValues(AFTimeRange timeRange, AFTimeSpan interval, UOM desiredUOM, string filterExpression, bool includeFilteredValues)
        {
            return Tag(Store.Interpolated(timeRange, interval, filterExpression), desiredUOM);
        }

        public AFValue InterpolatedValue(AFTime time, UOM desiredUOM)
        {
            return DataAccess.Tag(Store.Interpolate(time), Attribute, Attribute.PIPoint, desiredUOM);
        }

        public AFValues PlotValues(AFTimeRange timeRange, int intervals, UOM desiredUOM)
        {
            return Tag(Store.Plot(timeRange, intervals), desiredUOM);
        }

        public IDictionary<AFSummaryTypes, AFValue> Summary(AFTimeRange timeRange, AFSummaryTypes summaryType, AFCalculationBasis calculationBasis, AFTimestampCalculation timeType)
        {
            return Store.Summary(timeRange, summaryType, calculationBasis, timeType, null)
                .ToDictionary(p => p.Key, p => DataAccess.Tag(p.Value, Attribute, Attribute.PIPoint));
        }

        public IDictionary<AFSummaryTypes, AFValues> FilteredSummaries(AFTimeRange timeRange, AFTimeSpan summaryDuration, string filterExpression, AFSummaryTypes summaryType, AFCalculationBasis calcBasis, AFSampleType sampleType, AFTimeSpan sampleInterval, AFTimestampCalculation timeType)
        {
            return Store.Summaries(timeRange, summaryDuration, summaryType, calcBasis, timeType, filterExpression)
                .ToDictionary(p => p.Key, p => Tag(p.Value, null));
        }

        public void UpdateValue(AFValue value, AFUpdateOption updateOption)
        {
            Store.Write(value, updateOption);
        }

        public AFErrors<AFValue> UpdateValues(IList<AFValue> values, AFUpdateOption updateOption)
        {
            return DataAccess.Write(v => Store, values, updateOption);
        }
    }

    /// <summary>Bulk writes across many attributes or points.</summary>
    public static class AFListData
    {
        /// <summary>Each value goes to its Attribute, or else to its PIPoint.</summary>
        public static AFErrors<AFValue> UpdateValues(IList<AFValue> values, AFUpdateOption updateOption)
        {
            return DataAccess.Write(v => v.Attribute != null ? v.Attribute.DataStore : v.PIPoint?.Store, values, updateOption);
        }
    }

    /// <summary>One change delivered by a data pipe.</summary>
    public class AFDataPipeEvent
    {
        public AFDataPipeEvent(AFDataPipeAction action, AFValue value)
        {
            Action = action;
            Value = value;
        }

        public AFDataPipeAction Action { get; }

        public AFValue Value { get; }

        public AFDataPipeAction PreviousEventAction { get; internal set; }

        public override string ToString() => Action + " " + Value;
    }

    /// <summary>Queues the changes written to the streams it signed up for, for GetUpdateEvents.</summary>
    public abstract class DataPipeBase<TKey> : IDisposable where TKey : class
    {
        private readonly Dictionary<TKey, Action<AFValue, AFDataPipeAction, bool>> signups = new Dictionary<TKey, Action<AFValue, AFDataPipeAction, bool>>();
        private readonly Queue<AFDataPipeEvent> queue = new Queue<AFDataPipeEvent>();

        internal DataPipeBase(AFDataPipeType pipeType)
        {
            PipeType = pipeType;
        }

        internal AFDataPipeType PipeType { get; }

        public bool IsDisposed { get; private set; }

        internal abstract ValueStore StoreOf(TKey key);

        internal abstract AFValue Tag(TKey key, AFValue value);

        internal IList<TKey> SignedUp
        {
            get
            {
                lock (InMemoryServer.Lock)
                {
                    return signups.Keys.ToList();
                }
            }
        }

        internal AFListResults<TKey, TKey> AddKeys(IEnumerable<TKey> keys)
        {
            var result = new AFListResults<TKey, TKey>();
            lock (InMemoryServer.Lock)
            {
                foreach (var key in keys ?? Enumerable.Empty<TKey>())
                {
                    if (key == null || signups.ContainsKey(key))
                    {
                        continue;
                    }

                    var store = StoreOf(key);
                    if (store == null)
                    {
                        result.Errors[key] = new InvalidOperationException("Nothing to sign up for.");
                        continue;
                    }

                    var k = key;
                    Action<AFValue, AFDataPipeAction, bool> listener = (value, action, isSnapshot) =>
                    {
                        // A snapshot pipe sees only changes at the newest time.
                        if (PipeType == AFDataPipeType.Snapshot && !isSnapshot && action != AFDataPipeAction.Delete)
                        {
                            return;
                        }

                        queue.Enqueue(new AFDataPipeEvent(action, Tag(k, value)));
                    };
                    store.AddListener(listener);
                    signups[key] = listener;
                    result.Results.Add(key);
                }
            }

            return result;
        }

        internal AFListResults<TKey, TKey> RemoveKeys(IEnumerable<TKey> keys)
        {
            var result = new AFListResults<TKey, TKey>();
            lock (InMemoryServer.Lock)
            {
                foreach (var key in keys ?? Enumerable.Empty<TKey>())
                {
                    if (key != null && signups.TryGetValue(key, out var listener))
                    {
                        StoreOf(key)?.RemoveListener(listener);
                        signups.Remove(key);
                        result.Results.Add(key);
                    }
                }
            }

            return result;
        }

        internal List<AFDataPipeEvent> Dequeue(int maxEvents)
        {
            lock (InMemoryServer.Lock)
            {
                var list = new List<AFDataPipeEvent>();
                while (queue.Count > 0 && (maxEvents <= 0 || list.Count < maxEvents))
                {
                    list.Add(queue.Dequeue());
                }

                return list;
            }
        }

        public void Close()
        {
            RemoveKeys(SignedUp);
        }

        public void Dispose()
        {
            Close();
            IsDisposed = true;
        }
    }
}
