// Stand-in for the PI AF SDK data archive: the sorted time/value list kept for each PI point and
// each attribute that has no PI point behind it, and the reads computed from it
// (recorded, interpolated, plot values and summaries). Written from the project's callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using OSIsoft.AF.Asset;
using OSIsoft.AF.PI;
using OSIsoft.AF.Time;

namespace OSIsoft.AF.Data
{
    /// <summary>
    /// Values of one stream, sorted by time. Every member takes the server lock.
    /// </summary>
    internal sealed class ValueStore
    {
        private readonly List<AFValue> values = new List<AFValue>();
        private readonly List<Action<AFValue, AFDataPipeAction, bool>> listeners = new List<Action<AFValue, AFDataPipeAction, bool>>();

        /// <summary>Stepped streams hold their value until the next one instead of interpolating.</summary>
        public bool Step { get; set; }

        public int Count
        {
            get
            {
                lock (InMemoryServer.Lock)
                {
                    return values.Count;
                }
            }
        }

        public void AddListener(Action<AFValue, AFDataPipeAction, bool> listener)
        {
            lock (InMemoryServer.Lock)
            {
                listeners.Add(listener);
            }
        }

        public void RemoveListener(Action<AFValue, AFDataPipeAction, bool> listener)
        {
            lock (InMemoryServer.Lock)
            {
                listeners.Remove(listener);
            }
        }

        private static long Key(AFValue v) => v.Timestamp.UtcTime.Ticks;

        private int LowerBound(long ticks)
        {
            int lo = 0, hi = values.Count;
            while (lo < hi)
            {
                var mid = (lo + hi) / 2;
                if (Key(values[mid]) < ticks)
                {
                    lo = mid + 1;
                }
                else
                {
                    hi = mid;
                }
            }

            return lo;
        }

        private int UpperBound(long ticks)
        {
            int lo = 0, hi = values.Count;
            while (lo < hi)
            {
                var mid = (lo + hi) / 2;
                if (Key(values[mid]) <= ticks)
                {
                    lo = mid + 1;
                }
                else
                {
                    hi = mid;
                }
            }

            return lo;
        }

        /// <summary>Writes one value; the stored copy is owned by this store.</summary>
        public void Write(AFValue value, AFUpdateOption option)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            lock (InMemoryServer.Lock)
            {
                var stored = value.Copy();
                var ticks = Key(stored);
                var first = LowerBound(ticks);
                var last = UpperBound(ticks);
                var exists = last > first;
                var isSnapshot = last == values.Count;
                AFDataPipeAction action;
                switch (option)
                {
                    case AFUpdateOption.Remove:
                        if (!exists)
                        {
                            return;
                        }

                        stored = values[first];
                        values.RemoveAt(first);
                        action = AFDataPipeAction.Delete;
                        break;
                    case AFUpdateOption.NoReplace:
                        if (exists)
                        {
                            return;
                        }

                        values.Insert(first, stored);
                        action = AFDataPipeAction.Add;
                        break;
                    case AFUpdateOption.ReplaceOnly:
                        if (!exists)
                        {
                            return;
                        }

                        values[first] = stored;
                        action = AFDataPipeAction.Update;
                        break;
                    case AFUpdateOption.Insert:
                    case AFUpdateOption.InsertNoCompression:
                        values.Insert(last, stored);
                        action = AFDataPipeAction.Add;
                        break;
                    default:
                        if (exists)
                        {
                            values[first] = stored;
                            action = AFDataPipeAction.Update;
                        }
                        else
                        {
                            values.Insert(first, stored);
                            action = AFDataPipeAction.Add;
                        }

                        break;
                }

                foreach (var listener in listeners.ToList())
                {
                    listener(stored.Copy(), action, isSnapshot);
                }
            }
        }

        /// <summary>Removes every value inside the range (inclusive).</summary>
        public int RemoveRange(AFTime start, AFTime end)
        {
            lock (InMemoryServer.Lock)
            {
                var from = LowerBound(Math.Min(start.UtcTime.Ticks, end.UtcTime.Ticks));
                var to = UpperBound(Math.Max(start.UtcTime.Ticks, end.UtcTime.Ticks));
                var removed = values.GetRange(from, to - from);
                values.RemoveRange(from, to - from);
                foreach (var value in removed)
                {
                    foreach (var listener in listeners.ToList())
                    {
                        listener(value.Copy(), AFDataPipeAction.Delete, false);
                    }
                }

                return removed.Count;
            }
        }

        public AFValue Snapshot()
        {
            lock (InMemoryServer.Lock)
            {
                return values.Count == 0 ? null : values[values.Count - 1].Copy();
            }
        }

        /// <summary>The recorded value found from a time in the given direction, or null.</summary>
        public AFValue Recorded(AFTime time, AFRetrievalMode mode)
        {
            lock (InMemoryServer.Lock)
            {
                var ticks = time.UtcTime.Ticks;
                var lo = LowerBound(ticks);
                var hi = UpperBound(ticks);
                switch (mode)
                {
                    case AFRetrievalMode.Exact:
                        return hi > lo ? values[lo].Copy() : null;
                    case AFRetrievalMode.Before:
                        return lo > 0 ? values[lo - 1].Copy() : null;
                    case AFRetrievalMode.After:
                        return hi < values.Count ? values[hi].Copy() : null;
                    case AFRetrievalMode.AtOrAfter:
                        return lo < values.Count ? values[lo].Copy() : null;
                    default:
                        // Auto and AtOrBefore: the value at the time, or the one before it.
                        return hi > 0 ? values[hi - 1].Copy() : null;
                }
            }
        }

        /// <summary>Recorded values between two times; a start after the end reads backward.</summary>
        public List<AFValue> Recorded(AFTimeRange range, AFBoundaryType boundary, string filter, int maxCount)
        {
            lock (InMemoryServer.Lock)
            {
                var backward = range.StartTime > range.EndTime;
                var start = backward ? range.EndTime : range.StartTime;
                var end = backward ? range.StartTime : range.EndTime;
                var lo = LowerBound(start.UtcTime.Ticks);
                var hi = UpperBound(end.UtcTime.Ticks);
                var result = new List<AFValue>();
                if (boundary == AFBoundaryType.Outside && lo > 0)
                {
                    result.Add(values[lo - 1].Copy());
                }
                else if (boundary == AFBoundaryType.Interpolated && (hi == lo || Key(values[lo]) != start.UtcTime.Ticks))
                {
                    var v = Interpolate(start);
                    if (v.IsGood || lo == hi)
                    {
                        result.Add(v);
                    }
                }

                for (var i = lo; i < hi; i++)
                {
                    if (FilterExpression.Passes(filter, values[i]))
                    {
                        result.Add(values[i].Copy());
                    }
                }

                if (boundary == AFBoundaryType.Outside && hi < values.Count)
                {
                    result.Add(values[hi].Copy());
                }
                else if (boundary == AFBoundaryType.Interpolated && (hi == 0 || Key(values[hi - 1]) != end.UtcTime.Ticks) && start != end)
                {
                    result.Add(Interpolate(end));
                }

                if (backward)
                {
                    result.Reverse();
                }

                if (maxCount > 0 && result.Count > maxCount)
                {
                    result = result.Take(maxCount).ToList();
                }

                return result;
            }
        }

        /// <summary>Up to count recorded values from a time, forward or backward.</summary>
        public List<AFValue> RecordedByCount(AFTime start, int count, bool forward, AFBoundaryType boundary, string filter)
        {
            lock (InMemoryServer.Lock)
            {
                var result = new List<AFValue>();
                var ticks = start.UtcTime.Ticks;
                if (forward)
                {
                    var i = LowerBound(ticks);
                    if (boundary == AFBoundaryType.Outside && i > 0)
                    {
                        result.Add(values[i - 1].Copy());
                    }

                    for (; i < values.Count && (count <= 0 || result.Count < count); i++)
                    {
                        if (FilterExpression.Passes(filter, values[i]))
                        {
                            result.Add(values[i].Copy());
                        }
                    }
                }
                else
                {
                    var i = UpperBound(ticks) - 1;
                    if (boundary == AFBoundaryType.Outside && i + 1 < values.Count)
                    {
                        result.Add(values[i + 1].Copy());
                    }

                    for (; i >= 0 && (count <= 0 || result.Count < count); i--)
                    {
                        if (FilterExpression.Passes(filter, values[i]))
                        {
                            result.Add(values[i].Copy());
                        }
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// The value at a time: linear between the two recorded values around it (held for
        /// stepped or non-numeric values); the last value after the end; "No Data" before the start.
        /// </summary>
        public AFValue Interpolate(AFTime time)
        {
            lock (InMemoryServer.Lock)
            {
                var ticks = time.UtcTime.Ticks;
                var hi = UpperBound(ticks);
                if (hi == 0)
                {
                    return AFValue.NoData(time);
                }

                var before = values[hi - 1];
                if (Key(before) == ticks || hi == values.Count)
                {
                    var held = before.Copy();
                    held.Timestamp = time;
                    return held;
                }

                var after = values[hi];
                var result = before.Copy();
                result.Timestamp = time;
                double a, b;
                if (!Step && before.IsGood && after.IsGood && TryNumber(before.Value, out a) && TryNumber(after.Value, out b))
                {
                    var fraction = (double)(ticks - Key(before)) / (Key(after) - Key(before));
                    var number = a + (b - a) * fraction;
                    result.Value = ConvertLike(before.Value, number);
                }

                return result;
            }
        }

        public List<AFValue> Interpolated(AFTimeRange range, TimeSpan interval, string filter)
        {
            var result = new List<AFValue>();
            var start = range.StartTime.UtcTime;
            var end = range.EndTime.UtcTime;
            if (interval <= TimeSpan.Zero)
            {
                interval = end > start ? end - start : TimeSpan.FromSeconds(1);
            }

            var backward = end < start;
            for (var t = start; backward ? t >= end : t <= end; t = backward ? t - interval : t + interval)
            {
                var value = Interpolate(new AFTime(t));
                if (FilterExpression.Passes(filter, value))
                {
                    result.Add(value);
                }

                if (result.Count > 1000000)
                {
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Values for a plot of the given width: per interval the first, smallest, largest and
        /// last recorded value, plus interpolated values at the two ends.
        /// </summary>
        public List<AFValue> Plot(AFTimeRange range, int intervals)
        {
            lock (InMemoryServer.Lock)
            {
                var start = range.StartTime <= range.EndTime ? range.StartTime : range.EndTime;
                var end = range.StartTime <= range.EndTime ? range.EndTime : range.StartTime;
                var inside = Recorded(new AFTimeRange(start, end), AFBoundaryType.Inside, null, 0);
                var picked = new List<AFValue>();
                if (intervals <= 0)
                {
                    intervals = 1;
                }

                var width = Math.Max(1, (end.UtcTime.Ticks - start.UtcTime.Ticks) / intervals);
                foreach (var bucket in inside.GroupBy(v => (v.Timestamp.UtcTime.Ticks - start.UtcTime.Ticks) / width))
                {
                    var list = bucket.ToList();
                    var chosen = new List<AFValue> { list.First(), list.Last() };
                    var numeric = list.Where(v => v.IsGood && TryNumber(v.Value, out _)).ToList();
                    if (numeric.Count > 0)
                    {
                        chosen.Add(numeric.OrderBy(v => Number(v.Value)).First());
                        chosen.Add(numeric.OrderBy(v => Number(v.Value)).Last());
                    }

                    picked.AddRange(chosen.Distinct().OrderBy(v => v.Timestamp.UtcTime.Ticks));
                }

                var result = new List<AFValue>();
                var first = Interpolate(start);
                if (picked.Count == 0 || picked[0].Timestamp != start)
                {
                    result.Add(first);
                }

                result.AddRange(picked.Distinct().OrderBy(v => v.Timestamp.UtcTime.Ticks));
                if (end != start && (picked.Count == 0 || picked[picked.Count - 1].Timestamp != end))
                {
                    result.Add(Interpolate(end));
                }

                return result;
            }
        }

        /// <summary>Summaries over one range, time-weighted or event-weighted.</summary>
        public Dictionary<AFSummaryTypes, AFValue> Summary(AFTimeRange range, AFSummaryTypes types, AFCalculationBasis basis, AFTimestampCalculation timestampCalculation, string filter)
        {
            lock (InMemoryServer.Lock)
            {
                var start = range.StartTime <= range.EndTime ? range.StartTime : range.EndTime;
                var end = range.StartTime <= range.EndTime ? range.EndTime : range.StartTime;
                var recorded = Recorded(new AFTimeRange(start, end), AFBoundaryType.Inside, filter, 0);
                var good = recorded.Where(v => v.IsGood && TryNumber(v.Value, out _)).ToList();
                var stamp = timestampCalculation == AFTimestampCalculation.MostRecentTime ? end : start;
                var result = new Dictionary<AFSummaryTypes, AFValue>();
                var timeWeighted = basis == AFCalculationBasis.TimeWeighted || basis == AFCalculationBasis.TimeWeightedContinuous || basis == AFCalculationBasis.TimeWeightedDiscrete;

                double total = double.NaN, average = double.NaN, min = double.NaN, max = double.NaN, std = double.NaN, popStd = double.NaN;
                double percentGood = recorded.Count == 0 ? 0 : 100.0 * recorded.Count(v => v.IsGood) / recorded.Count;
                AFTime minTime = stamp, maxTime = stamp;
                if (timeWeighted)
                {
                    // Piecewise points: the interpolated ends plus the recorded values between them.
                    var points = new List<Tuple<long, double>>();
                    var s = Interpolate(start);
                    if (s.IsGood && TryNumber(s.Value, out var sv))
                    {
                        points.Add(Tuple.Create(start.UtcTime.Ticks, sv));
                    }

                    points.AddRange(good.Select(v => Tuple.Create(v.Timestamp.UtcTime.Ticks, Number(v.Value))));
                    var e = Interpolate(end);
                    if (e.IsGood && TryNumber(e.Value, out var ev))
                    {
                        points.Add(Tuple.Create(end.UtcTime.Ticks, ev));
                    }

                    points = points.OrderBy(p => p.Item1).ToList();
                    if (points.Count > 0)
                    {
                        double area = 0, areaSq = 0, seconds = 0;
                        for (var i = 0; i + 1 < points.Count; i++)
                        {
                            var dt = (points[i + 1].Item1 - points[i].Item1) / (double)TimeSpan.TicksPerSecond;
                            var a = points[i].Item2;
                            var b = Step ? a : points[i + 1].Item2;
                            area += (a + b) / 2 * dt;
                            areaSq += (a * a + a * b + b * b) / 3 * dt;
                            seconds += dt;
                        }

                        if (seconds > 0)
                        {
                            average = area / seconds;
                            total = area / TimeSpan.FromDays(1).TotalSeconds;
                            var variance = Math.Max(0, areaSq / seconds - average * average);
                            popStd = Math.Sqrt(variance);
                            std = popStd;
                        }
                        else
                        {
                            average = points[0].Item2;
                            total = 0;
                            popStd = std = 0;
                        }

                        var minPoint = points.OrderBy(p => p.Item2).First();
                        var maxPoint = points.OrderBy(p => p.Item2).Last();
                        min = minPoint.Item2;
                        max = maxPoint.Item2;
                        minTime = new AFTime(minPoint.Item1);
                        maxTime = new AFTime(maxPoint.Item1);
                    }
                }
                else if (good.Count > 0)
                {
                    var numbers = good.Select(v => Number(v.Value)).ToList();
                    total = numbers.Sum();
                    average = numbers.Average();
                    var minValue = good.OrderBy(v => Number(v.Value)).First();
                    var maxValue = good.OrderBy(v => Number(v.Value)).Last();
                    min = Number(minValue.Value);
                    max = Number(maxValue.Value);
                    minTime = minValue.Timestamp;
                    maxTime = maxValue.Timestamp;
                    var sq = numbers.Sum(n => (n - average) * (n - average));
                    popStd = Math.Sqrt(sq / numbers.Count);
                    std = numbers.Count > 1 ? Math.Sqrt(sq / (numbers.Count - 1)) : 0;
                }

                Action<AFSummaryTypes, double, AFTime> add = (type, number, time) =>
                {
                    if ((types & type) == type)
                    {
                        result[type] = double.IsNaN(number) ? AFValue.NoData(time) : new AFValue(number, time);
                    }
                };

                add(AFSummaryTypes.Total, total, stamp);
                add(AFSummaryTypes.Average, average, stamp);
                add(AFSummaryTypes.Minimum, min, minTime);
                add(AFSummaryTypes.Maximum, max, maxTime);
                add(AFSummaryTypes.Range, double.IsNaN(min) ? double.NaN : max - min, stamp);
                add(AFSummaryTypes.StdDev, std, stamp);
                add(AFSummaryTypes.PopulationStdDev, popStd, stamp);
                if ((types & AFSummaryTypes.Count) == AFSummaryTypes.Count)
                {
                    result[AFSummaryTypes.Count] = new AFValue(recorded.Count, stamp);
                }

                if ((types & AFSummaryTypes.PercentGood) == AFSummaryTypes.PercentGood)
                {
                    result[AFSummaryTypes.PercentGood] = new AFValue(percentGood, stamp);
                }

                return result;
            }
        }

        /// <summary>Summaries for each interval of a range.</summary>
        public Dictionary<AFSummaryTypes, AFValues> Summaries(AFTimeRange range, TimeSpan interval, AFSummaryTypes types, AFCalculationBasis basis, AFTimestampCalculation timestampCalculation, string filter)
        {
            var result = new Dictionary<AFSummaryTypes, AFValues>();
            var start = range.StartTime <= range.EndTime ? range.StartTime : range.EndTime;
            var end = range.StartTime <= range.EndTime ? range.EndTime : range.StartTime;
            if (interval <= TimeSpan.Zero)
            {
                interval = end.UtcTime - start.UtcTime;
            }

            var from = start.UtcTime;
            do
            {
                var to = from + interval;
                if (to > end.UtcTime || interval <= TimeSpan.Zero)
                {
                    to = end.UtcTime;
                }

                foreach (var pair in Summary(new AFTimeRange(new AFTime(from), new AFTime(to)), types, basis, timestampCalculation, filter))
                {
                    if (!result.TryGetValue(pair.Key, out var list))
                    {
                        list = new AFValues();
                        result[pair.Key] = list;
                    }

                    list.Add(pair.Value);
                }

                from = to;
            }
            while (from < end.UtcTime && interval > TimeSpan.Zero);

            return result;
        }

        internal static bool TryNumber(object value, out double number)
        {
            number = double.NaN;
            switch (value)
            {
                case null:
                    return false;
                case bool b:
                    number = b ? 1 : 0;
                    return true;
                case AFEnumerationValue e:
                    number = e.Value;
                    return true;
                case string s:
                    return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
                case IConvertible c:
                    try
                    {
                        number = c.ToDouble(CultureInfo.InvariantCulture);
                        return !(value is DateTime);
                    }
                    catch (Exception)
                    {
                        return false;
                    }

                default:
                    return false;
            }
        }

        internal static double Number(object value) => TryNumber(value, out var n) ? n : double.NaN;

        private static object ConvertLike(object template, double number)
        {
            switch (template)
            {
                case float _: return (float)number;
                case double _: return number;
                default: return number;
            }
        }
    }

    /// <summary>
    /// Evaluates the simple filter expressions the callers build: clauses of the form
    /// 'name' OP number joined by AND / OR, where a quoted name stands for the value being
    /// tested and OP is one of = &lt;&gt; != &lt; &lt;= &gt; &gt;=. An empty or unreadable
    /// expression lets every value through.
    /// </summary>
    internal static class FilterExpression
    {
        private static readonly Regex Clause = new Regex(@"^\s*(?:'[^']*'|\[[^\]]*\])\s*(<>|!=|<=|>=|=|<|>)\s*(-?[0-9.eE+-]+)\s*$");

        public static bool Passes(string expression, AFValue value)
        {
            if (string.IsNullOrWhiteSpace(expression) || value == null)
            {
                return true;
            }

            var orParts = Regex.Split(expression, @"\s+OR\s+", RegexOptions.IgnoreCase);
            var anyReadable = false;
            foreach (var orPart in orParts)
            {
                var all = true;
                foreach (var andPart in Regex.Split(orPart, @"\s+AND\s+", RegexOptions.IgnoreCase))
                {
                    var match = Clause.Match(andPart);
                    double limit;
                    if (!match.Success || !double.TryParse(match.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out limit))
                    {
                        return true;
                    }

                    anyReadable = true;
                    double number;
                    if (!ValueStore.TryNumber(value.Value, out number))
                    {
                        all = false;
                        break;
                    }

                    bool ok;
                    switch (match.Groups[1].Value)
                    {
                        case "=": ok = number == limit; break;
                        case "<>":
                        case "!=": ok = number != limit; break;
                        case "<": ok = number < limit; break;
                        case "<=": ok = number <= limit; break;
                        case ">": ok = number > limit; break;
                        default: ok = number >= limit; break;
                    }

                    if (!ok)
                    {
                        all = false;
                        break;
                    }
                }

                if (all)
                {
                    return true;
                }
            }

            return !anyReadable;
        }
    }
}
