/*
 * Times data queries by sliding a one-day window (1440 minutes) across the last TotalDays of the
 * time service's current range. For each window it queries up to 120 measurement locations and
 * logs the query time and total sample count. The time service's range is switched to each window
 * in turn and set back to the original once the loop finishes. Any other user of the time service
 * sees the test windows while the test runs.
 */
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Display;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Service;
using Normevex.CoreDisplay.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Normevex.Client.CMS.Test
{
    /// <summary>
    /// Measures data query times over consecutive time windows.
    /// </summary>
    public class QueryTest : IClientService
    {
        public const int minute_interval = 1440;
        public const int trace_count = 120;
        public const double TotalDays = 2d;

        private IStore locations;
        private ITimeService time_service;
        private CoreDisplay.Interfaces.IDataStore data_store;

        public QueryTest(IStore locations, ITimeService time_service, CoreDisplay.Interfaces.IDataStore data_store)
        {
            this.locations = locations;
            this.time_service = time_service;
            this.data_store = data_store;
        }

        public void Start()
        {
            UI.AddApplicationCommandBinding(DisplayCommands.TestQuery, (id, o) => Log.It("Overall Query Test", RunQueryTest));
        }

        public void RunQueryTest()
        {
            var original = time_service.GetTime(CacheId.Empty);
            // The new range ends where the original ended and starts TotalDays earlier.
            time_service.SetTimeAndMode(original.Item1, new Range<DateTime>(original.Item2.End.Subtract(TimeSpan.FromDays(TotalDays)), original.Item2.End), default(TimeSeriesMode));
            var range = time_service.GetTime(CacheId.Empty).Item2;

            DateTime end = range.Start.AddMinutes(minute_interval);
            DateTime start = range.Start;
            int samples;

            var queries = locations.All(new Location())
                .Where(l => l.AssetType == NormevexAFElementType.Measurement)
                .Take(trace_count)
                .Select(l => new SubscriberPreferences(l.AssetId, "", "", Guid.NewGuid(), DataReference.HasManyValues, Guid.Empty, 0, ""))
                .ToList();

            // Windows advance by minute_interval until end passes the range end plus one interval.
            // For a two-day range starting at S, the windows are S to S+1d, S+1d to S+2d and S+2d
            // to S+3d, so the last one reaches past the range.
            while (end <= range.End.Add(TimeSpan.FromMinutes(minute_interval)))
            {
                time_service.SetTimeAndMode(original.Item1, new Range<DateTime>(start.ToUniversalTime(), end.ToUniversalTime()), default(TimeSeriesMode));

                IEnumerable<IList<TimeSeriesData>> results = null;
                Log.It("Query Time", () =>
                {
                    results = data_store.GetData(Guid.Empty, queries, 1024, 3000).ToList();
                });
                // Sums the point counts of every series in every result list.
                samples = results.Aggregate(0, (i, r) => i + r.Aggregate(0, (c, t) => t.Points.Count + c));

                Log.AtDebug("Query Got Samples: " + samples);
                end = end.AddMinutes(minute_interval);
                start = start.AddMinutes(minute_interval);
            }

            time_service.SetTimeAndMode(original.Item1, original.Item2, default(TimeSeriesMode));
            Log.AtDebug("Query Test Complete");
        }
    }
}
