/*
 * Describes one subscriber's request for time-series data: an id, the callback that receives
 * results, the series type, sample limits, and lists of cache ids. The Elements list drives the
 * single-value and many-waveform checks and the unit refresh. Clone gives the copy its own
 * element, associated and removed-point lists, but keeps the same callback and cancellation
 * source.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Normevex.Core;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;

namespace Normevex.CoreDisplay.DataSources
{
    public class DataSourceSubscriptionInfo
    {
        public DataSourceSubscriptionInfo(System.Guid id, System.Action<IList<TimeSeriesData>> callback,
            TimeSeriesType type, int sampleCount, int maxCount)
        {
            Id = id;
            Callback = callback;
            Type = type;
            SampleCount = sampleCount;
            MaxCount = maxCount;
            Elements = new List<CacheId>();
            AssociatedElements = new List<CacheId>();
            OtherElements = new List<CacheId>();
            RemovedPoints = new List<CacheId>();
            CancelToken = new CancellationTokenSource();
        }

        public System.Guid Id { get; }
        public System.Action<IList<TimeSeriesData>> Callback { get; }
        public IList<CacheId> Elements { get; set; }
        public IList<CacheId> AssociatedElements { get; set; }
        public IList<CacheId> OtherElements { get; set; }
        public TimeSeriesType Type { get; }
        public int SampleCount { get; set; }
        public int MaxCount { get; set; }
        public IList<CacheId> RemovedPoints { get; set; }
        public CancellationTokenSource CancelToken { get; set; }

        public bool IsSingleValue()
        {
            // With no elements, All returns true, so an empty subscription counts as single-value.
            return Elements.All(x => DataReference.IsSingleValueReference(x.RelationshipTypeId));
        }

        public bool HasManyValues()
        {
            // With no elements, Any returns false.
            return Elements.Any(x => DataReference.IsManyWaveformReference(x.RelationshipTypeId));
        }

        public void Refresh()
        {
            Elements.Each(e => e.RefreshUnit());
        }

        public virtual DataSourceSubscriptionInfo Clone()
        {
            // The clone reuses the same CancellationTokenSource object, so cancelling through
            // either instance cancels both.
            return new DataSourceSubscriptionInfo(Id, Callback, Type, SampleCount, MaxCount)
            {
                AssociatedElements = new List<CacheId>(AssociatedElements),
                CancelToken = CancelToken,
                Elements = new List<CacheId>(Elements),
                RemovedPoints = new List<CacheId>(RemovedPoints)
            };
        }
    }
}
