/*
 * Keeps one AF subscription: the base subscription state plus two maps from cache id to AF
 * attribute, one for measurement points and one for waveform points, and can copy itself.
 */
using System;
using System.Collections.Generic;
using OSIsoft.AF.Asset;
using Normevex.Core;
using Normevex.Core.Domain.CMS;

namespace Normevex.CoreDisplay.DataSources
{
    public class AFSubscriptionInfo : DataSourceSubscriptionInfo
    {
        public AFSubscriptionInfo(Guid id, Action<IList<TimeSeriesData>> callback, TimeSeriesType type, int sampleCount, int maxCount) :
            base(id, callback, type, sampleCount, maxCount)
        {
            // Both maps start empty, so callers can add points without a null check.
            MeasurementPoints = new Dictionary<CacheId, AFAttribute>();
            WaveformPoints = new Dictionary<CacheId, AFAttribute>();
        }

        public IDictionary<CacheId, AFAttribute> MeasurementPoints { get; set; }

        public IDictionary<CacheId, AFAttribute> WaveformPoints { get; set; }

        /// <summary>
        /// Copies the id lists and both maps into new collections, so changing the copy's points
        /// leaves this one unchanged; the callback, cancel token and attribute objects are shared.
        /// </summary>
        public override DataSourceSubscriptionInfo Clone()
        {
            return new AFSubscriptionInfo(Id, Callback, Type, SampleCount, MaxCount)
            {
                AssociatedElements = new List<CacheId>(AssociatedElements),
                CancelToken = CancelToken,
                Elements = new List<CacheId>(Elements),
                RemovedPoints = new List<CacheId>(RemovedPoints),
                MeasurementPoints = new Dictionary<CacheId, AFAttribute>(MeasurementPoints),
                WaveformPoints = new Dictionary<CacheId, AFAttribute>(WaveformPoints)
            };
        }
    }
}
