/*
 * Serves crash-file reads by routing each request by file type, either to a static source for
 * trend files or to a waveform source. Every read builds a fresh historical time service for the
 * requested window. The returned series are passed through ToUtc and flattened into one list.
 * Configuration comes from the provider's Location hierarchy, and file intervals come from the
 * collection range service. Initialize only stores the database and rack names and has no effect
 * on reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.Services;
using Normevex.Core.Service;

namespace Normevex.CoreDisplay.DataSources{
    public class AFBufferedDataRetrieval:IBufferedDataRetrieval
    {
        private readonly IDataSource staticDataSource;
        private readonly IDataSource wfDataSource;
        private readonly IProvider afProvider;
        private readonly ICollectionRangeService collectionRangeService;

        /// <summary>
        /// Rack Name
        /// </summary>
        public string RackName { get; private set; } = String.Empty;
        /// <summary>
        /// HMI Database Name
        /// </summary>
        public string DatabaseName { get; private set; } = String.Empty;

        public AFBufferedDataRetrieval(IDataSource staticData, IDataSource wfData, ICollectionRangeService rangeService, IProvider provider)
        {
            staticDataSource = staticData;
            wfDataSource = wfData;
            afProvider = provider;
            collectionRangeService = rangeService;
        }

        public void Initialize(string databaseName, string rackName)
        {
            DatabaseName = databaseName;
            RackName = rackName;
        }

        public string Error { get; private set; }

        public void CloseReader()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Counts as active only when both sources report active.
        /// </summary>
        public bool IsActive()
        {
            return staticDataSource.IsActive() && wfDataSource.IsActive();
        }
        /// <summary>
        /// Starts from the Location elements under the empty root id and lets ConfigExtractor turn
        /// that subtree into records.
        /// </summary>
        public IList<Record> GetConfiguration()
        {
            var configExtractor = new Services.ConfigExtractor(afProvider);
            var root = afProvider.GetElements(Guid<IAsset>.Empty, NormevexAFElementType.Location);
            return configExtractor.ExtractConfigForNode(root);
        }

        public IList<TimeSeriesData> GetValue(CrashFileTypes fileType, IList<CacheId> idList, DateTime sampleTimeUtc)
        {
            IList<TimeSeriesData> ret = new List<TimeSeriesData>();
            // This per-call time service is pinned to a zero-width historical window at the sample
            // time, so the source is asked for a single point.
            ITimeService timeService = new TimeAndModeService(TimeSources.System, afProvider, null, null, null, null, "Temp", null);
            timeService.SetTimeAndMode(sampleTimeUtc, new Range<DateTime>(sampleTimeUtc, sampleTimeUtc),
                TimeSeriesMode.Historical);
            // Only FastTrend and Waveform are read here; any other file type returns an empty list.
            if (fileType == CrashFileTypes.FastTrend)
            {
                // Asks for Recorded data with at most 1 value per id. The token source is created
                // locally, so the read can't be cancelled from outside.
                var res = staticDataSource.GetData(idList, new List<ITimeService> {timeService},
                    DataRetrievalAlgorithm.Recorded, 1, new CancellationTokenSource());
                // Results come back as nested lists. ToUtc is called on each series before it's
                // added to the flat result.
                foreach (var list in res)
                {
                    foreach (var tsd in list)
                    {
                        tsd.ToUtc();
                        ret.Add(tsd);
                    }
                }
            }
            else if (fileType == CrashFileTypes.Waveform)
            {
                var res = wfDataSource.GetData(idList, new List<ITimeService> {timeService},
                    DataRetrievalAlgorithm.Recorded, 1, new CancellationTokenSource());
                foreach (var list in res)
                {
                    foreach (var tsd in list)
                    {
                        tsd.ToUtc();
                        ret.Add(tsd);
                    }
                }
            }

            return ret;
        }

        public IList<TimeSeriesData> GetValues(CrashFileTypes fileType, IList<CacheId> idList, DateTime startTimeUtc, DateTime endTimeUtc, int maxValues, DataRetrievalAlgorithm algorithm, CancellationTokenSource cancelToken)
        {
            IList<TimeSeriesData> ret = new List<TimeSeriesData>();

            // Same throwaway time service as in GetValue, but its range spans the caller's start
            // and end.
            ITimeService timeService = new TimeAndModeService(TimeSources.System, afProvider, null, null, null, null, "Temp", null);
            timeService.SetTimeAndMode(startTimeUtc, new Range<DateTime>(startTimeUtc, endTimeUtc), TimeSeriesMode.Historical);
            // ThreeMinuteAv reads the static source but ignores the caller's algorithm and forces
            // Recorded.
            if (fileType == CrashFileTypes.FastTrend || fileType == CrashFileTypes.ThreeMinuteAv)
            {
                var dataRetrievalAlgorithm = algorithm;
                if (fileType == CrashFileTypes.ThreeMinuteAv)
                {
                    dataRetrievalAlgorithm = DataRetrievalAlgorithm.Recorded;
                }

                // The caller's maxValues and cancellation token pass through unchanged.
                var res = staticDataSource.GetData(idList, new List<ITimeService> {timeService},
                    dataRetrievalAlgorithm, maxValues, cancelToken);
                foreach (var list in res)
                {
                    foreach (var tsd in list)
                    {
                        tsd.ToUtc();
                        ret.Add(tsd);
                    }
                }
            }
            else if (fileType == CrashFileTypes.Waveform)
            {
                // Waveform reads keep the caller's algorithm as given.
                var res = wfDataSource.GetData(idList, new List<ITimeService>() { timeService },
                    algorithm, maxValues, cancelToken);
                foreach (var list in res)
                {
                    foreach (var tsd in list)
                    {
                        tsd.ToUtc();
                        ret.Add(tsd);
                    }
                }
            }

            return ret;
        }

        public int GetValueCount(CrashFileTypes fileType, CacheId id, DateTime startTimeUtc, DateTime endTimeUtc)
        {
            int ret = 0;
            // Builds a historical window from start to end for the count query.
            ITimeService timeService = new TimeAndModeService(TimeSources.System, afProvider, null, null, null, null, "Temp", null);
            timeService.SetTimeAndMode(startTimeUtc, new Range<DateTime>(startTimeUtc, endTimeUtc), TimeSeriesMode.Historical);

            // Any file type other than FastTrend or Waveform, ThreeMinuteAv included, gives a count
            // of zero.
            if (fileType == CrashFileTypes.FastTrend)
            {
                // Each count gets its own local token source, so it can't be cancelled by the
                // caller.
                ret = staticDataSource.GetDataCount(id, timeService, new CancellationTokenSource());
            }
            else if (fileType == CrashFileTypes.Waveform)
            {
                ret = wfDataSource.GetDataCount(id, timeService, new CancellationTokenSource());
            }
            return ret;
        }

        public DateTime GetMinDataTime(CrashFileTypes fileType, IList<CacheId> idList, DateTime startTimeRangeUtc, DateTime endTimeRangeUtc)
        {
            throw new NotImplementedException();
        }

        public IList<string> GetInformationItems()
        {
            throw new NotImplementedException();
        }

        public MemoryStream GetInformation(string itemName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The explicit interface member forwards to the public method, so both call paths share
        /// one implementation.
        /// </summary>
        IList<Range<DateTime>> IBufferedDataRetrieval.GetFileIntervals(in Guid<IAsset> rackId)
        {
            return GetFileIntervals(in rackId);
        }

        /// <summary>
        /// Resets the range service for this rack before reading, then queries all of its
        /// collection ranges over the full DateTime span with an empty secondary id.
        /// </summary>
        public IList<Range<DateTime>> GetFileIntervals(in Guid<IAsset> rackId)
        {

            collectionRangeService.Reset(in rackId);
            // Drops only ranges open at both ends, from MinValue to MaxValue. A range with a
            // single open end is kept.
            return collectionRangeService.GetCollectionRanges(in rackId, Guid<IAsset>.Empty, new Range<DateTime>(DateTime.MinValue, DateTime.MaxValue))
                .Where(rng => rng.Start != DateTime.MinValue || rng.End != DateTime.MaxValue)
                .ToList()
                .ConvertAll(rng =>
                {
                    // MinValue and MaxValue bounds are kept as open-end markers, and only real
                    // bounds are converted to UTC. For example, a range from MinValue to a local
                    // end time keeps MinValue and gets the UTC form of that end time.
                    var start = rng.Start == DateTime.MinValue ? DateTime.MinValue : rng.Start.ToUniversalTime();
                    var end = rng.End == DateTime.MaxValue ? DateTime.MaxValue : rng.End.ToUniversalTime();
                    return new Range<DateTime>(start, end);
                });
        }
    }
}
