/*
 * Binds the test-query command to a routine that narrows the shared time service's view to the
 * last two days of the current view. It then steps a one-day window across that span, queries up
 * to 120 track locations in each window through the data store, and logs the timing and sample
 * count. The time service's view range is shared state: it is overwritten on each step and
 * restored after the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using Normevex.Client.CMS.Commands;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;


namespace Normevex.Client.CMS.Services
{
    public class QueryTest : IClientService
    {
        #region Fields

        private readonly IStore locations;
        private readonly ITimeService timeService;
        private readonly IDataStore dataStore;

        #endregion

        #region Constructors and Destructors

        public QueryTest(IStore locations, ITimeService timeService, IDataStore dataStore)
        {
            this.locations = locations;
            this.timeService = timeService;
            this.dataStore = dataStore;
        }

        #endregion

        public const int MinuteInterval = 1440;
        public const int TraceCount = 120;
        public const double TotalDays = 2.0;

        #region Public Methods and Operators

        public void Start()
        {
            UI.AddApplicationCommandBinding(CmsCommands.TestQuery, (id, o) => Log.It("Overall Query Test", RunQueryTest));
        }

        #endregion
        public void RunQueryTest()
        {
            (DateTime cache, Range<DateTime> orgViewRange, TimeSeriesMode mode) = timeService.GetTime(CacheId.Empty);

            // Keeps the original end and moves the start back TotalDays, so the view covers the
            // final two days before each window is moved.
            timeService.SetTimeAndMode(cache, new Range<DateTime>(orgViewRange.End.Subtract(TimeSpan.FromDays(TotalDays)), orgViewRange.End), mode);
            // Reads back the range as the service now stores it, so the loop bounds come from the
            // service rather than the local calculation.
            var viewRange = timeService.GetTime(CacheId.Empty).Item2;

            DateTime start = viewRange.Start;
            DateTime end = start.AddMinutes(MinuteInterval);

            // Built once and reused for every window, with one query per track location keyed by
            // its asset id and a fresh Guid.
            var queries = locations.All(new Location()).Where(l => l.AssetType == NormevexAFElementType.Track).Take(TraceCount).Select(l => new SubscriberPreferences(l.AssetId, string.Empty, string.Empty, Guid.NewGuid(), DataReference.HasManyValues, Guid.Empty, 0, string.Empty)).ToList();
            // With a two-day view starting at S, end takes the values S+1d, S+2d and S+3d, so
            // three windows run and the last one reaches a day past the view end.
            while (end <= viewRange.End.Add(TimeSpan.FromMinutes(MinuteInterval)))
            {
                timeService.SetTimeAndMode(cache, new Range<DateTime>(start.ToUniversalTime(), end.ToUniversalTime()), mode);
                IEnumerable<IList<TimeSeriesData>> results = null;
                // ToList forces the fetch inside the timed block, so the logged time includes the
                // actual retrieval.
                Log.It("Query Time", () => results = dataStore.GetData(Guid.Empty, queries, 1024, 3000).ToList());
                // Sums Points.Count over every series in every result list.
                var total = results.Aggregate(0, (i, r) => i + r.Aggregate(0, (c, t) => t.Points.Count + c));
                Log.AtDebug("Query Got Samples: " + total);

                end = end.AddMinutes(MinuteInterval);
                start = start.AddMinutes(MinuteInterval);
            }

            timeService.SetTimeAndMode(cache, orgViewRange, mode);

            Log.AtDebug("Query Test Complete");
        }
    }
}
