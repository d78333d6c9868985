using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using static Normevex.Core.Client.DiagnosticHelpers;

namespace Normevex.Core.Client
{
    /// <summary>
    /// The process-wide diagnostic counters, kept by name in three maps: set values (the last
    /// value wins), reset counters (incremented) and min/max/average series (appended). Started
    /// as a client service, an instance logs every counter each logRate milliseconds while
    /// LogDiagnostics is set.
    /// </summary>
    public class Diagnostics : IClientService
    {
        #region Names

        public const string FRONTPANELSTATUSES = "FrontPanelStatuses";

        public const string ADAPTERSTATUSES = "AdapterStatuses";

        public const string RACKTOADAPTERSTATUSES = "RackToAdapterStatuses";

        #endregion

        #region Fields

        /// <summary>
        /// The measurements that show the diagnostics; each one's Index is its DiagnosticsDataType.
        /// </summary>
        public static IList<Measurement> diagnosticMeasurements;

        private static readonly ConcurrentDictionary<string, Entry> setMap = new ConcurrentDictionary<string, Entry>();

        private static readonly ConcurrentDictionary<string, double> resetMap = new ConcurrentDictionary<string, double>();

        private static readonly ConcurrentDictionary<string, Series> averageMap = new ConcurrentDictionary<string, Series>();

        private readonly int logRate;

        private readonly bool resetCounters;

        #endregion

        #region Logging service

        /// <summary>
        /// Logs the counters every <paramref name="logRate"/> milliseconds; with
        /// <paramref name="resetCounters"/> the reset counters and series are cleared after each
        /// log, so each log shows one interval.
        /// </summary>
        public Diagnostics(int logRate, bool resetCounters = false)
        {
            this.logRate = logRate;
            this.resetCounters = resetCounters;
        }

        public bool LogDiagnostics { get; set; }

        public void Start()
        {
            Task.Factory.StartLongRunning(LogCounters);
        }

        private void LogCounters()
        {
            while (true)
            {
                Thread.Sleep(logRate);
                if (!LogDiagnostics)
                {
                    continue;
                }

                try
                {
                    GetDiagnosticSetCounters().Each(n => Log.AtInfo("Diagnostics: " + n + " = " + setMap[n].Value));
                    GetDiagnosticResetCounters().Each(n => Log.AtInfo("Diagnostics: " + n + " = " + GetResetMapCounterValue(n)));
                    GetDiagnosticAverageCounters().Each(n =>
                    {
                        var minMaxAverage = GetMinMaxAverage(n);
                        Log.AtInfo("Diagnostics: " + n + " min " + minMaxAverage.Item1 + " max " + minMaxAverage.Item2 + " average " + minMaxAverage.Item3);
                    });
                    if (resetCounters)
                    {
                        resetMap.Clear();
                        averageMap.Clear();
                    }
                }
                catch (Exception e)
                {
                    e.Log("Diagnostics logging failed");
                }
            }
        }

        #endregion

        #region Set values

        /// <summary>
        /// Sets the value of <paramref name="name"/>, stamped with <paramref name="timeStamp"/> (now
        /// when null). The value is marked to send when it changed or <paramref name="forceSend"/>
        /// is set, to the targets <paramref name="sendMethod"/> names, and to the trend database
        /// with <paramref name="toTrendDb"/>.
        /// </summary>
        public static void Set(string name, object value, DateTime? timeStamp = null, bool forceSend = false, SENDMETHOD sendMethod = SENDMETHOD.ALL, bool toTrendDb = false)
        {
            setMap.AddOrUpdate(
                name,
                n => new Entry(value, timeStamp ?? DateTime.Now, true, sendMethod, toTrendDb),
                (n, old) => new Entry(value, timeStamp ?? DateTime.Now, forceSend || !Equals(old.Value, value), sendMethod, toTrendDb));
        }

        /// <summary>
        /// The value set for <paramref name="name"/> as a T (converted when it is another number);
        /// default(T) when none was set or it does not convert.
        /// </summary>
        public static T GetMapValue<T>(string name)
        {
            Entry entry;
            if (!setMap.TryGetValue(name, out entry))
            {
                return default(T);
            }

            if (entry.Value is T value)
            {
                return value;
            }

            try
            {
                return entry.Value is IConvertible ? (T)Convert.ChangeType(entry.Value, typeof(T)) : default(T);
            }
            catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException)
            {
                return default(T);
            }
        }

        public static IList<string> GetDiagnosticSetCounters()
        {
            return setMap.Keys.OrderBy(k => k).ToList();
        }

        #endregion

        #region Reset counters

        public static void IncrementResetMapBy(string name, double increment = 1)
        {
            resetMap.AddOrUpdate(name, increment, (n, old) => old + increment);
        }

        public static double GetResetMapCounterValue(string name)
        {
            double value;
            return resetMap.TryGetValue(name, out value) ? value : 0;
        }

        public static IList<string> GetDiagnosticResetCounters()
        {
            return resetMap.Keys.OrderBy(k => k).ToList();
        }

        #endregion

        #region Min, max and average

        /// <summary>
        /// Adds <paramref name="value"/> to the series <paramref name="name"/>;
        /// <paramref name="forceSend"/> marks the series to send.
        /// </summary>
        public static void AppendMinMaxAverage(string name, double value, bool forceSend = false)
        {
            var series = averageMap.GetOrAdd(name, n => new Series());
            lock (series)
            {
                series.Minimum = series.Count == 0 ? value : Math.Min(series.Minimum, value);
                series.Maximum = series.Count == 0 ? value : Math.Max(series.Maximum, value);
                series.Sum += value;
                series.Count++;
                series.Send |= forceSend;
            }
        }

        /// <summary>
        /// Minimum, maximum, average and count of the series <paramref name="name"/>; zeros when empty.
        /// </summary>
        public static Tuple<double, double, double, double> GetMinMaxAverage(string name)
        {
            Series series;
            if (!averageMap.TryGetValue(name, out series))
            {
                return Tuple.Create(0d, 0d, 0d, 0d);
            }

            lock (series)
            {
                return Tuple.Create(series.Minimum, series.Maximum, series.Count == 0 ? 0 : series.Sum / series.Count, (double)series.Count);
            }
        }

        public static IList<string> GetDiagnosticAverageCounters()
        {
            return averageMap.Keys.OrderBy(k => k).ToList();
        }

        #endregion

        /// <summary>
        /// The diagnostic a measurement shows, or UNDEFINED when it is not one of
        /// diagnosticMeasurements.
        /// </summary>
        public static DiagnosticsDataType GetDiagnosticsType(Measurement measurement)
        {
            var measurements = diagnosticMeasurements;
            if (measurement == null || measurements == null || !measurements.Any(m => m.Id == measurement.Id)
                || !Enum.IsDefined(typeof(DiagnosticsDataType), measurement.Index))
            {
                return DiagnosticsDataType.UNDEFINED;
            }

            return (DiagnosticsDataType)measurement.Index;
        }

        #region Nested types

        private sealed class Entry
        {
            public Entry(object value, DateTime timeStamp, bool send, SENDMETHOD sendMethod, bool toTrendDb)
            {
                Value = value;
                TimeStamp = timeStamp;
                Send = send;
                SendMethod = sendMethod;
                ToTrendDb = toTrendDb;
            }

            public object Value { get; }

            public DateTime TimeStamp { get; }

            public bool Send { get; }

            public SENDMETHOD SendMethod { get; }

            public bool ToTrendDb { get; }
        }

        private sealed class Series
        {
            public double Minimum;

            public double Maximum;

            public double Sum;

            public int Count;

            public bool Send;
        }

        #endregion
    }
}
