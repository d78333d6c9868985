using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using System.IO;

namespace Normevex.CoreDisplay.DataSources
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    /// <summary>
    /// Class whose functionality is to read events data given scope
    /// from normevex crash files.  
    /// </summary>
    public class EventBufferedDataRetrieval : IBufferedDataRetrieval
    {
        /// <summary>
        /// Answers only value-range queries for event data. Most other members throw.
        /// </summary>
        private readonly IEventDataService eventDataService;
        private readonly IProvider assetProvider;
        private readonly IDataTranslationHelper dataTranslator = new DataTranslationHelper();

        public EventBufferedDataRetrieval(IProvider provider, IEventDataService eventService)
        {
            assetProvider = provider;
            eventDataService = eventService;
        }
        /// <summary>
        /// Gets the rack name
        /// </summary>
        public string RackName => throw new NotImplementedException();

        /// <summary>
        /// Gets the database name
        /// </summary>
        public string DatabaseName => throw new NotImplementedException();

        /// <summary>
        /// Takes in the database name to open connection with. Takes in the rack name as well.
        /// </summary>
        /// <param name="databaseName">Input database name</param>
        /// <param name="rackName">Input rack name</param>
        public void Initialize(string databaseName, string rackName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Gets the local error string if any errors occured
        /// </summary>
        public string Error { get; private set; }

        /// <summary>
        /// Closes the database reader
        /// </summary>
        public void CloseReader()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns whether a connection to the database is open
        /// </summary>        
        public bool IsActive()
        {
            // Activity depends entirely on the asset provider, and the constructor does not check
            // it for null.
            return assetProvider.IsActive();
        }

        /// <summary>
        /// Gets the configuration file contents
        /// </summary>
        /// <returns>The configuration file contents</returns>
        public IList<Record> GetConfiguration()
        {
            throw new NotImplementedException();
        }

        public IList<TimeSeriesData> GetValue(CrashFileTypes fileType,
                                              IList<CacheId> idList,
                                              DateTime sampleTimeUtc)
        {
            throw new NotImplementedException();
        }

        public IList<TimeSeriesData> GetValues(CrashFileTypes fileType,
                                                IList<CacheId> idList,
                                                DateTime startTimeUtc,
                                                DateTime endTimeUtc,
                                                int maxValues,
                                                DataRetrievalAlgorithm algorithm,
                                                CancellationTokenSource cancelToken)
        {
            var result = new List<TimeSeriesData>();
            // Any file type other than Event gives an empty list and never calls the event
            // service.
            if (fileType == CrashFileTypes.Event)
            {
                // This work based on the assumption that the n number of Ids are grouped by n number of timsSeriesData.
                var records = eventDataService
                    .GetEventData(idList.Select(cid => Guid<IAsset>.FromRaw(cid.Id)).ToList(), startTimeUtc, endTimeUtc, false, algorithm == DataRetrievalAlgorithm.Interpolation)
                        .Reverse()
                        .ToList()
                        .ConvertAll(ev => (Record)ev);

                // All events are merged into one series under an empty cache id spanning the query
                // range, not one series per id.
                result.Add( new TimeSeriesData(CacheId.Empty, new Range<DateTime>(startTimeUtc, endTimeUtc), startTimeUtc) {
                    Points = dataTranslator.RecordToNormevexValuesRange(records, startTimeUtc.Kind)
                    });
            }

            return result;
        }

        public int GetValueCount(CrashFileTypes fileType, CacheId id, DateTime startTimeUtc, DateTime endTimeUtc)
        {
            throw new NotImplementedException();
        }

        public DateTime GetMinDataTime(CrashFileTypes fileType,
                                                       IList<CacheId> idList,
                                                       DateTime startTimeRangeUtc,
                                                       DateTime endTimeRangeUtc)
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

        public IList<Range<DateTime>> GetFileIntervals(in Guid<IAsset> rackId)
        {
            throw new NotImplementedException();
        }

        IList<Range<DateTime>> IBufferedDataRetrieval.GetFileIntervals(in Guid<IAsset> rackId)
        {
            return GetFileIntervals(in rackId);
        }
    }
}   
