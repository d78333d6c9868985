/*
 * Keeps, per rack, the time ranges in which collected data is valid, and answers range queries
 * from that table. Ranges enter either through SetCollectionRanges, which encodes each range as
 * value points and folds them back into UTC ranges, or through the subclass's LoadAllRanges.
 * LoadAllRanges runs on a background task when the provider raises its database-initialized event,
 * which is only handled after Start has subscribed. The database-closed event empties the table.
 * Every access to ValidRackDataRanges in this class goes through _lock. GetCollectionRanges
 * returns the stored ranges that overlap a query window, or the window itself when ranges are
 * ignored or the rack is unknown.
 */
namespace Normevex.CoreDisplay.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Normevex.Core;
    using Normevex.Core.Client.Helpers;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;
using Normevex.Core.Domain;

    public abstract class CollectionRangeServiceBase : ICollectionRangeService, IClientService, ICollectionRangeServiceEvents, IClientEvents
    {
        /// <summary>
        /// Holds the rack id and valid data time ranges for that rack
        /// all data in rack id will lie between these times
        /// </summary>
        protected readonly IDictionary<Guid, IList<Range<DateTime>>> ValidRackDataRanges = new Dictionary<Guid, IList<Range<DateTime>>>();

        /// <summary>
        /// When true, GetCollectionRanges skips the table and returns only the query window.
        /// </summary>
        public bool IgnoreCollectionRanges { get; set; }
        public int RackCollectionGapToleranceInMinutes { get; set; }

        private readonly IProviderEvents providerEvents;

        /// <summary>
        /// Starts true, so the first initialized event does not run the close handling.
        /// </summary>
        private bool isClosed = true;

        protected readonly IProvider Provider;
        protected readonly object _lock = new object();

        protected CollectionRangeServiceBase(IProvider provider, IProviderEvents providerEvents)
        {
            Provider = provider;
            this.providerEvents = providerEvents;
            // The gap tolerance defaults to 5 minutes.
            RackCollectionGapToleranceInMinutes = 5;
        }

        #region overrides
        /// <summary>
        /// Each range becomes three points: 1 at Start, 1 at End, then 0 at End. The 0 ends the
        /// run, so ranges 08:00–09:00 and 09:00–10:00 stay two ranges instead of merging. An empty
        /// timeRanges stores one range from now to now.
        /// </summary>
        public virtual void SetCollectionRanges(in Guid<IAsset> rackId, IList<Range<DateTime>> timeRanges)
        {
            IList<NormevexValue> normevexValueList = new List<NormevexValue>();
            foreach (Range<DateTime> range in timeRanges)
            {
                normevexValueList.Add(new NormevexValue(range.Start, 1.0, (uint)DataStatus.Valid));
                normevexValueList.Add(new NormevexValue(range.End, 1.0, (uint)DataStatus.Valid));
                normevexValueList.Add(new NormevexValue(range.End, 0.0, (uint)DataStatus.Valid));
            }
            // This window is stored only when no points are given; it comes from two separate
            // DateTime.Now calls.
            Range<DateTime> queryTime = Range<DateTime>.Create(DateTime.Now, DateTime.Now);
            SetRackIdAndTimeRanges(in rackId, normevexValueList, queryTime);
        }

        /// <summary>
        /// Each run of consecutive points with value 1 becomes one range from the run's first to
        /// its last timestamp, converted to UTC; any other value closes the run. The new list
        /// replaces whatever the rack held before.
        /// </summary>
        private void SetRackIdAndTimeRanges(in Guid<IAsset> rackId, IList<NormevexValue> valueList, Range<DateTime> queryTime)
        {
            if (valueList.IsNullOrEmpty())
            {
                lock (_lock)
                {
                    ValidRackDataRanges[rackId] = new List<Range<DateTime>> { queryTime };
                }
                return;
            }

            // These are only seeds; because isInRange starts false, the first point with value 1
            // overwrites both before any range is emitted.
            var start = valueList.First();
            var end = valueList.Last();

            var retList = new List<Range<DateTime>>();

            bool isInRange = false;
            foreach (var item in valueList)
            {
                if (item.DataValue == 1)
                {
                    if (isInRange)
                    {
                        end = item;
                    }
                    else
                    {
                        start = end = item;
                        isInRange = true;
                    }
                }
                else if (isInRange)
                {
                    // Example: points 1@08:00, 1@09:00, 0@09:00 close here as 08:00–09:00.
                    retList.Add(Range<DateTime>.Create(start.TimeValue.ToUniversalTime(), end.TimeValue.ToUniversalTime()));
                    isInRange = false;
                }
            }

            // A run still open after the last point is closed here, so input without a trailing 0
            // keeps its last range.
            if (isInRange)
            {
                retList.Add(Range<DateTime>.Create(start.TimeValue.ToUniversalTime(), end.TimeValue.ToUniversalTime()));
            }

            lock (_lock)
            {
                ValidRackDataRanges[rackId] = retList;
            }
        }

        /// <summary>
        /// After removal, HasValidRanges is false, GetCollectionRanges returns the query window and
        /// GetDataRange returns MinValue–MaxValue for this rack.
        /// </summary>
        public virtual void Reset(in Guid<IAsset> rackId)
        {
            lock (_lock)
            {
                ValidRackDataRanges.Remove(rackId);
            }
        }

        public void RegisterEvents(IService serviceEvents)
        {
            serviceEvents.Register();
        }

        public void HeartBeat()
        {
        }

        public virtual void CheckValidRange(in Guid<IAsset> rackId)
        { }

        /// <summary>
        /// False both for an unknown rack and for a rack whose stored list is empty.
        /// </summary>
        public bool HasValidRanges(in Guid<IAsset> rackId)
        {
            var retVal = false;
            lock (_lock)
            {
                IList<Range<DateTime>> rangeList;
                if (ValidRackDataRanges.TryGetValue(rackId, out rangeList))
                {
                    retVal = rangeList.Any();
                }
            }

            return retVal;
        }

        /// <summary>
        /// The window is converted to UTC, and the default answer is the window itself. A stored
        /// range is kept when its End or Start falls inside the window, or when it covers the whole
        /// window. For window 09:00–10:00, a range of 08:00–09:30 is kept and 10:30–11:00 is
        /// dropped. Kept ranges are returned unclipped. A known rack with no overlap gives an empty
        /// list, not the window.
        /// </summary>
        public virtual IList<Range<DateTime>> GetCollectionRanges(in Guid<IAsset> rackId, in Guid<IAsset> elementId, Range<DateTime> collectionTimeRange)
        {
            var utcCollectionTimeRange = new Range<DateTime>(collectionTimeRange.Start.ToUniversalTime(),
                collectionTimeRange.End.ToUniversalTime());

            var retVal = new List<Range<DateTime>>() { Range<DateTime>.Create(utcCollectionTimeRange.Start, utcCollectionTimeRange.End) };

            if (IgnoreCollectionRanges)
                return retVal;

            lock (_lock)
            {
                IList<Range<DateTime>> rList;
                if (ValidRackDataRanges.TryGetValue(rackId, out rList))
                {
                    retVal = rList.Select(cr => new { Start = cr.Start.ToUniversalTime(), End = cr.End.ToUniversalTime(), Range = cr })
                                                        .Where(cr => (cr.End >= utcCollectionTimeRange.Start &&
                                                                        cr.End <= utcCollectionTimeRange.End)
                                                                                        || (cr.Start >= utcCollectionTimeRange.Start &&
                                                                                            cr.Start <= utcCollectionTimeRange.End)
                                                                                         || (cr.Start <= utcCollectionTimeRange.Start &&
                                                                                            cr.End >= utcCollectionTimeRange.End))
                                                        .Select(cr => cr.Range)
                                                        .ToList();
                }
            }

            return retVal;
        }

        /// <summary>
        /// Returns the smallest start time of ranges in a rack
        /// </summary>
        public virtual DateTime GetStartupTime(in Guid<IAsset> rackObject)
        {
            return DateTime.MaxValue;
        }

        /// <summary>
        /// Returns True if rack is still collecting data
        /// </summary>
        public virtual bool IsCollecting(in Guid<IAsset> rackObject)
        {
            // The base never reports collecting, so GetDataRange keeps the stored end unless a
            // subclass overrides this.
            return false;
        }

        /// <summary>
        /// Returns the range for which data is available for the rack.
        /// </summary>
        public Range<DateTime> GetDataRange(in Guid<IAsset> rackId)
        {
            // With no ranges, the answer is the widest span, MinValue–MaxValue.
            Range<DateTime> retRng = new Range<DateTime>(DateTime.MinValue, DateTime.MaxValue);

            lock (_lock)
            {
                IList<Range<DateTime>> rList;
                if (ValidRackDataRanges.TryGetValue(rackId, out rList) && rList.Count > 0)
                {
                    // Takes the first range's Start and the last range's End, so the span follows
                    // the list's stored order.
                    DateTime start = rList[0].Start;
                    DateTime end = rList[rList.Count - 1].End;
                    if (IsCollecting(in rackId))
                    {
                        // Set end time to server time
                        end = Provider.GetServerTime();
                    }

                    retRng = new Range<DateTime>(start, end);
                }
            }
            return retRng;
        }
        #endregion

        #region IDataInfoService Implementation
        /// <summary>
        /// Until Start is called, neither load nor unload runs; a null providerEvents leaves the
        /// service unsubscribed.
        /// </summary>
        public virtual void Start()
        {
            if (providerEvents != null)
            {
                providerEvents.DatabaseInitializedEvent += new Action(this.HandleDatabaseInitializedEvent);
                providerEvents.DatabaseClosedEvent += new Action(HandleDatabaseClosedEvent);
            }
        }

        /// <summary>
        /// Under the lock, ranges are unloaded only if the service was open, and the service is
        /// marked closed even if unloading throws.
        /// </summary>
        private void HandleDatabaseClosedEvent()
        {
            Core.Log.AtDebug("DatabaseClosed - CollectionRangeServiceBase", string.Empty);

            Core.Log.It(LogAt.Info, "DatabaseClosed - CollectionRangeServiceBase",
                () =>
                {
                    lock (_lock)
                    {
                        try
                        {
                            if (!isClosed)
                            {
                                this.UnloadAllRanges();
                            }
                        }
                        catch (Exception e)
                        {
                            e.Log("Failed to close Collection Range Service Base");
                        }

                        isClosed = true;
                    }
                });
        }

        /// <summary>
        /// Each stored list is cleared before the dictionary, so a reference to one held elsewhere
        /// also ends up empty. Taking _lock again from the close handler is allowed because C#
        /// locks are re-entrant.
        /// </summary>
        protected void UnloadAllRanges()
        {

            lock (_lock)
            {
                ValidRackDataRanges.Each(kvp =>
                {
                    kvp.Value.Clear();
                });
                ValidRackDataRanges.Clear();
            }
        }

        /// <summary>
        /// An initialize while open first runs the close handling to drop old ranges. The service
        /// is then marked open and loads ranges on a background task. Until that finishes, queries
        /// see no ranges and GetCollectionRanges returns the window.
        /// </summary>
        private void HandleDatabaseInitializedEvent()
        {
            Core.Log.AtDebug("DatabaseInitialized - CollectionRangeServiceBase", string.Empty);

            Core.Log.It(LogAt.Info, "DatabaseInitialized - CollectionRangeServiceBase",
                () =>
                {
                    if (isClosed == false)
                    {
                        this.HandleDatabaseClosedEvent();
                    }

                    isClosed = false;

                    Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            this.LoadAllRanges();
                        }
                        catch (Exception e)
                        {
                            e.Log("CollectionRangeServiceBase::DatabaseInitializedEvent");
                        }
                    });
                });
        }

        protected abstract void LoadAllRanges();

        public event Action<Guid<IAsset>, Range<DateTime>> CollectionRangeIntervalChangedEvent;
        public event Action<Guid<IAsset>> InitializedEvent;
        public event Action<Guid<IAsset>, bool> IsCollectingChangedEvent;

        /// <summary>
        /// Handlers run on a thread-pool task, so the caller does not wait for them; with no
        /// subscribers nothing happens.
        /// </summary>
        public void CollectionRangeIntervalChanged(Guid<IAsset> rackId, Range<DateTime> collectionRange)
        {
            Task.Factory.StartNew(() =>
            {
                CollectionRangeIntervalChangedEvent?.Invoke(rackId, collectionRange);
            });
        }

        public void Initialized(Guid<IAsset> rackId)
        {
            Task.Factory.StartNew(() =>
            {
                InitializedEvent?.Invoke(rackId);
            });
        }
        #endregion

        #region Implementation of ICollectionRangeService
        /// <summary>
        /// Explicit interface members forward to the public methods, so both paths give the same
        /// result.
        /// </summary>
        Range<DateTime> ICollectionRangeService.GetDataRange(in Guid<IAsset> rackId)
        {
            return GetDataRange(in rackId);
        }

        bool ICollectionRangeService.HasValidRanges(in Guid<IAsset> rackId)
        {
            return HasValidRanges(in rackId);
        }
        #endregion
    }
}
