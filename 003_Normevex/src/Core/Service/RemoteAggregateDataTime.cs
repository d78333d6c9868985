/*
 * Combines several time sources, keyed by Guid, into one IDataTime that reports the latest time
 * among them. HasTime is true when any source has a time. GetTime scans every source, skips those
 * without a time, and logs and skips those that throw. AddOrUpdateItem only adds: an id already
 * present keeps its first source. SetLatestTime does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Collection;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Service
{
    public class RemoteAggregateDataTime : IDataTime, IRemoteAggregator
    {
        private readonly IDictionary<Guid, IDataTime> timers = new Dictionary<Guid, IDataTime>();

        public bool HasTime()
        {
            return timers.Any(t => t.Value.HasTime());
        }

        public DateTime GetTime()
        {
            // Example: sources reporting 10:00 and 10:05, plus one that throws, give 10:05.
            DateTime maxTime = DateTime.MinValue;
            timers.Each(timer =>
            {
                try
                {
                    if (timer.Value.HasTime())
                    {
                        DateTime time = timer.Value.GetTime();
                        if (time > maxTime)
                        {
                            maxTime = time;
                        }
                    }
                }
                catch (Exception ex)
                {
                    ex.Log("Failed to get time");
                }
            });

            // Reached when no source had a time, every one failed, or all returned exactly
            // DateTime.MinValue.
            if (maxTime == DateTime.MinValue)
            {
                throw new DataNotCollectedException();
            }
            return maxTime;
        }

        public void SetLatestTime(DateTime timestamp)
        {
            
        }

        public void AddOrUpdateItem(Guid itemId, object item)
        {
            IDataTime existing;
            // A known id is left unchanged, even if the new item is a different IDataTime.
            if (!timers.TryGetValue(itemId, out existing))
            {
                IDataTime dataTime = item as IDataTime;
                if (dataTime != null)
                {
                    Log.AtWarning($"Remote: Updating {itemId} with online data time");
                    timers[itemId] = dataTime;
                }
            }
        }

        public void RemoveItem(Guid itemId)
        {
            Log.AtWarning($"Remote: Removing {itemId} from online data time");
            // Dictionary.Remove on an unknown id returns false without throwing, and the warning
            // is logged either way.
            timers.Remove(itemId);
        }
    }
}
