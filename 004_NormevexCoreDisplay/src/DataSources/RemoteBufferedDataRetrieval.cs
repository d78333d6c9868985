/*
 * Answers buffered data queries by forwarding them to the data proxy held by the injected remote
 * connector. The proxy is read afresh on every call rather than cached, so IsActive and each query
 * reflect whether a proxy exists at that moment. When it is null, the queries return an empty list
 * or zero instead of throwing. The maxValues, algorithm and cancellation token arguments are
 * passed through unchanged; this class does no limiting or cancelling itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.DataTranslator;
using Normevex.CoreDisplay.Services;

namespace Normevex.CoreDisplay.DataSources
{
    public class RemoteBufferedDataRetrieval : IBufferedDataRetrieval
    {
        private readonly IRemoteConnector remoteConnector;

        public RemoteBufferedDataRetrieval(IRemoteConnector remoteConnector)
        {
            // Rejecting a null connector here means every later member can dereference
            // remoteConnector without its own check.
            this.remoteConnector = remoteConnector ?? throw new ArgumentNullException("remoteConnector", "Did not provide remote connector");
        }

        public string RackName => throw new NotImplementedException();

        public string DatabaseName => throw new NotImplementedException();

        public void Initialize(string databaseName, string rackName)
        {
            throw new NotImplementedException();
        }

        public string Error { get; private set; }

        public void CloseReader()
        {
            throw new NotImplementedException();
        }

        public bool IsActive()
        {
            // Only the presence of a proxy is tested; no call is made through it, so this says
            // nothing about whether the remote side answers.
            return remoteConnector.DataProxy != null;
        }

        public IList<Record> GetConfiguration()
        {
            IList<Record> configuration = new List<Record>();

            // With no proxy the freshly created empty list is returned, so callers can always
            // enumerate the result.
            if (remoteConnector.DataProxy != null)
            {
                 configuration = remoteConnector.DataProxy.GetConfiguration();
            }
            return configuration;
        }

        public IList<TimeSeriesData> GetValue(CrashFileTypes fileType,
                                              IList<CacheId> idList,
                                              DateTime sampleTimeUtc)
        {
            IList<TimeSeriesData> result = new List<TimeSeriesData>();
            // The empty list created above is the fallback when no proxy is present.
            if (remoteConnector.DataProxy != null)
            {
                result = remoteConnector.DataProxy.GetValue(fileType, idList, sampleTimeUtc);
            }
            return result;
        }

        public IList<TimeSeriesData> GetValues(CrashFileTypes fileType,
                                         IList<CacheId> idList,
                                         DateTime startTimeUtc,
                                         DateTime endTimeUtc,
                                         int maxValues,
                                         DataRetrievalAlgorithm algorithm,
                                         CancellationTokenSource cancelToken)
        {
            IList<TimeSeriesData> result = new List<TimeSeriesData>();
            if (remoteConnector.DataProxy != null)
            {
                // Every argument, including the cancellation token source, goes to the proxy as
                // received.
                result = remoteConnector.DataProxy.GetValues(fileType, idList, startTimeUtc, endTimeUtc, maxValues, algorithm, cancelToken);
            }
            return result;
        }

        public int GetValueCount(CrashFileTypes fileType, CacheId id, DateTime startTimeUtc, DateTime endTimeUtc)
        {
            int result = 0;
            if (remoteConnector.DataProxy != null)
            {
                // A missing proxy yields 0, the same result a proxy gives for a range with no
                // samples.
                result = remoteConnector.DataProxy.GetValueCount(fileType, id, startTimeUtc, endTimeUtc);
            }
            return result;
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
            // No information items are offered by this source, so callers get an empty list.
            return new List<string>();
        }

        public MemoryStream GetInformation(string itemName)
        {
            throw new NotImplementedException();
        }

        public IList<Range<DateTime>> GetFileIntervals(in Guid<IAsset> rackId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The explicit interface member forwards to the public method so both call paths share one
        /// body.
        /// </summary>
        IList<Range<DateTime>> IBufferedDataRetrieval.GetFileIntervals(in Guid<IAsset> rackId)
        {
            return GetFileIntervals(in rackId);
        }
    }
}
