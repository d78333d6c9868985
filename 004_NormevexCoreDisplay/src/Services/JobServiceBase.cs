/*
 * Keeps per-database maps from each asset to the jobs that cover it and from each job to its time
 * ranges. It answers which merged job time spans fall inside a requested window. The maps are
 * cleared when the provider reports that the database closed or was re-initialized, and this only
 * happens after Start has subscribed to those provider events. Derived classes fill JobRanges and
 * use AddChildrenToJob to map an element and all of its descendants to a job. Job management
 * members default to "not supported". The job-update notification is raised on a background task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.CoreDisplay.Services
{
    public class JobServiceBase: IJobService, IJobServiceEvents
    {
        /// <summary>
        /// Starts true so that the first InitializeForDatabase does not try to clear maps that were
        /// never filled.
        /// </summary>
        private bool isClosed = true;
        protected readonly IDictionary<Guid, IList<Range<DateTime>>> JobRanges = new Dictionary<Guid, IList<Range<DateTime>>>();
        /// <summary>
        /// Keyed by asset id. Each value lists the job ids that cover that asset directly or
        /// through an ancestor.
        /// </summary>
        protected readonly IDictionary<Guid, IList<Guid>> ChildToJobMap = new Dictionary<Guid, IList<Guid>>();
        protected readonly object _lock = new object();
        private readonly IProvider provider;
        private readonly IProviderEvents providerEvents;

        protected JobServiceBase(IProvider provider, IProviderEvents providerEvents)
        {
            this.provider = provider;
            this.providerEvents = providerEvents;
        }
        
        /// <summary>
        /// If a previous database is still marked open, its maps are cleared first. This lets
        /// initialization run twice without a close in between and still discard data from the
        /// earlier database.
        /// </summary>
        protected virtual void InitializeForDatabase()
        {
            if (!isClosed) DatabaseClosed();
            isClosed = false;
        }

        protected virtual void DatabaseClosed()
        {
            // Clearing runs under _lock so that derived code using the same lock does not see
            // half-cleared maps. isClosed is set even when clearing throws, so a failed clear is
            // not retried on the next initialization.
            lock (_lock)
            {
                try
                {
                    if (!isClosed)
                    {
                        JobRanges.Each(kvp => kvp.Value.Clear());
                        JobRanges.Clear();
                        ChildToJobMap.Each(kvp => kvp.Value.Clear());
                        ChildToJobMap.Clear();
                    }
                }
                catch (Exception ex)
                {
                    ex.Log("Failed to close Job Service Base");
                }
                
                isClosed = true;
            }
        }
        public virtual bool CanManageJobs()
        {
            return false;
        }

        public virtual bool StartJob(string jobName, DateTime startTime) {
            
            return false;
        }

        public virtual bool StopJob(string jobName, DateTime endTime)
        {
            return false;
        }

        /// <summary>
        /// No check is made for an existing entry, so adding the same job to an element twice
        /// stores the job id twice. Recursion walks the provider's child hierarchy depth-first,
        /// giving every descendant the same job. Without a provider, only myGuid itself is mapped.
        /// </summary>
        protected void AddChildrenToJob(Guid myGuid, Guid jobId)
        {
            if (ChildToJobMap.TryGetValue(myGuid, out var jobIdList))
            {
                jobIdList.Add(jobId);
            }
            else
            {
                ChildToJobMap.Add(myGuid, new List<Guid> {jobId});
            }
            if (provider != null)
            {
                // recurse down through all child Assets
                var childList = provider.GetChildren(new Core.Domain.CMS.Location() { AssetId = new Guid<IAsset>(myGuid), Id = Guid.NewGuid() });
                foreach (Core.Domain.CMS.Location myChild in childList)
                {
                    Guid<IAsset> childID = myChild.AssetId;
                    AddChildrenToJob(childID, jobId);
                }
            }
        }
        /// <summary>
        /// Tests only the asset-to-job map, so an element mapped to jobs that have no stored ranges
        /// still reports true.
        /// </summary>
        public virtual bool HasJobs(Guid elementId)
        {
            return ChildToJobMap.ContainsKey(elementId);
        }
        /// <summary>
        /// Returns null when the element has no job mapping or an exception occurs. Returns an
        /// empty list when no merged range touches the window. The collection window is converted
        /// to UTC, while stored job ranges are compared as they are.
        /// </summary>
        public virtual IList<Range<DateTime>> GetJobRanges(Guid elementId, Range<DateTime> collectionTimeRange)
        {
            IList<Range<DateTime>> retval = null;
            try
            {
                Range<DateTime> collectionTimeRangeUtc =
                    new Range<DateTime>(collectionTimeRange.Start.ToUniversalTime(),
                        collectionTimeRange.End.ToUniversalTime());
                if (ChildToJobMap.TryGetValue(elementId, out var jobIds))
                {
                    retval = new List<Range<DateTime>>();
                    foreach (var jobId in jobIds)
                    {
                        if (JobRanges.TryGetValue(jobId, out var jobRange))
                        {
                            retval.Append(jobRange);
                        }
                    }

                    // Merging must happen before filtering and trimming, because the trim steps
                    // assume a sorted, non-overlapping list in which only the first and last
                    // entries can stick out of the window.
                    retval = OrderAndMergeJobRanges(retval);
                    // Keeps a range if its end or start lies inside the window, or if it covers
                    // the whole window. Ranges that touch only a window edge are included because
                    // the comparisons are inclusive.
                    retval = retval.Where(cr =>
                        {
                            return (cr.End >= collectionTimeRangeUtc.Start && cr.End <= collectionTimeRangeUtc.End) ||
                                   (cr.Start >= collectionTimeRangeUtc.Start && cr.Start <= collectionTimeRangeUtc.End) ||
                                   (cr.Start <= collectionTimeRangeUtc.Start && cr.End >= collectionTimeRangeUtc.End);
                        })
                        .ToList();
                    // For example, merged ranges 08:00–10:00 and 12:00–14:00 with a window of
                    // 09:00–13:00 are both kept. They are then trimmed to 09:00–10:00 and
                    // 12:00–13:00.
                    if (0 < retval.Count)
                    {
                        if (retval[0].Start < collectionTimeRangeUtc.Start)
                        {
                            var trimmedStart = new Range<DateTime>(collectionTimeRangeUtc.Start, retval[0].End);
                            retval[0] = trimmedStart;
                        }

                        if (retval[retval.Count - 1].End > collectionTimeRangeUtc.End)
                        {
                            var trimmedEnd =
                                new Range<DateTime>(retval[retval.Count - 1].Start, collectionTimeRangeUtc.End);
                            retval[retval.Count - 1] = trimmedEnd;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("Exception in JobService::GetJobRanges");
            }

            return retval;
        }

        /// <summary>
        /// Builds a list sorted by start with no overlapping entries. Ranges that share even a
        /// single endpoint count as overlapping and are joined.
        /// </summary>
        private static IList<Range<DateTime>> OrderAndMergeJobRanges(IList<Range<DateTime>> ranges)
        {
            var retval = new List<Range<DateTime>>();
            foreach (var range in ranges)
            {
                // Finds the first stored range that overlaps the incoming one in any direction,
                // including one range fully inside the other.
                var overlap = retval.FirstOrDefault(r =>
                    (r.Start >= range.Start && r.Start <= range.End) || (r.End >= range.Start && r.End <= range.End) ||
                    (range.Start >= r.Start && range.Start <= r.End) || (range.End >= r.Start && range.End <= r.End));
                if (overlap != null)
                {
                    var merge = Range<DateTime>.Create(
                        overlap.Start < range.Start ? overlap.Start : range.Start, 
                        overlap.End > range.End ? overlap.End : range.End);
                    var index = retval.IndexOf(overlap);
                    retval.RemoveAt(index);
                    // The widened range can now reach later entries. These are absorbed while
                    // their start falls at or before the merged end. For example, with stored 1–3
                    // and 5–7 and incoming 2–6, merging with 1–3 gives 1–6, which then swallows
                    // 5–7 to become 1–7.
                    while (index < retval.Count && retval[index].Start <= merge.End)
                    {
                        if (retval[index].End > merge.End) merge = Range<DateTime>.Create(merge.Start, retval[index].End);
                        retval.RemoveAt(index);
                    }
                    retval.Insert(index, merge);
                }
                else
                {
                    // A range that overlaps nothing is inserted before the first stored range that
                    // starts later, which keeps the list sorted by start.
                    var bigger = retval.FirstOrDefault(r => r.Start > range.Start);
                    if (bigger != null)
                    {
                        var index = retval.IndexOf(bigger);
                        retval.Insert(index, range);
                    }
                    else
                    {
                        retval.Add(range);
                    }
                }
            }

            return retval;
        }

        /// <summary>
        /// Until this runs, database open and close notifications do not reach this object, so the
        /// maps are not cleared by those events.
        /// </summary>
        public virtual void Start()
        {
            if (providerEvents != null)
            {
                providerEvents.DatabaseInitializedEvent += InitializeForDatabase;
                providerEvents.DatabaseClosedEvent += DatabaseClosed;
            }
        }

        #region JobService Events
        #pragma warning disable 67
        public event Action<IList<Guid>, EventArgs> JobsUpdatedEvent;

        /// <summary>
        /// Returns at once. On the background task the event fires only when it has subscribers and
        /// the list is non-empty, and duplicate asset ids are removed first.
        /// </summary>
        public virtual void JobsUpdated(IList<Guid> assetIdList, EventArgs args)
        {
            Task.Factory.StartNew(() =>
            {
                if (JobsUpdatedEvent != null && assetIdList != null && assetIdList.Count > 0)
                {
                    JobsUpdatedEvent(assetIdList.Distinct().ToList(), args);
                }
            });
        }
        #pragma warning restore 67
        
        /// <inheritdoc />
        public virtual void RegisterEvents(IService serviceEvents)
        {
            throw new NotImplementedException();
        }

        /// <inheritdoc />
        public virtual void HeartBeat()
        {
            throw new NotImplementedException();
        }

        /// <inheritdoc />
        public virtual List<Tuple<Guid, DateTime, DateTime>> GetAllJobs()
        {
            throw new NotImplementedException();
        }

        #endregion
    }
    
}
