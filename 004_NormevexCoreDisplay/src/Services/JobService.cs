/*
 * Tracks when jobs run, as time ranges kept per AF leaf element in the inherited JobRanges map,
 * and keeps them in step with AF event frames. StartJob and StopJob write event frames and then
 * open or close ranges under _lock. The subscription handlers do the same for frames added or
 * changed elsewhere, and then raise JobsUpdated with the assets mapped to each job. Initialization
 * checks whether event frames may be created and hands a one-time load of existing job frames to
 * the scheduler. A closed database resets that state. An open range ends at DateTime.MaxValue, and
 * any end later than MaxValue minus one day counts as open.
 */
using System;
using System.Collections.Generic;
using Normevex.CoreDisplay.Adapter.AF;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Extensions;
using Normevex.Core.Threading;
using OSIsoft.AF.Asset;
using OSIsoft.AF.EventFrame;
using OSIsoft.AF.Time;
using Normevex.CoreDisplay.Interfaces;
using OSIsoft.AF;

namespace Normevex.CoreDisplay.Services
{
    public class JobService : JobServiceBase
    {
        /// <summary>
        /// Runs LoadJobsInner when LoadJobs hands it over; GetAllJobs can also call it directly.
        /// </summary>
        private readonly SchedulerService schedulerService = new SchedulerService();
        private readonly IAFProvider afProvider;
        private readonly IAFSubscriptionEvents afSubscriptionEvents;
        /// <summary>
        /// Keyed by leaf element ID. Set to true when an open range is added and to false when
        /// ranges close; emptied when the database closes.
        /// </summary>
        private readonly IDictionary<Guid, bool> jobRunningCache;
        /// <summary>
        /// Holds the result of the event-frame privilege check and stays false until Initialize
        /// finds an open database.
        /// </summary>
        private bool hasPrivileges;
        /// <summary>
        /// Makes LoadJobsInner read existing frames once per database; InitializeForDatabase and
        /// DatabaseClosed clear it so a new database gets loaded.
        /// </summary>
        private bool hasLoaded;
        /// <summary>
        /// Set only after a successful Initialize, so CanManageJobs keeps retrying while no
        /// database is open.
        /// </summary>
        private bool isInitialized;

        /// <summary>
        /// Initializes lazily on first use. If no database is available yet, it returns false and
        /// tries again on the next call.
        /// </summary>
        public override bool CanManageJobs()
        {
            try
            {
                if (!this.isInitialized)
                {
                    this.Initialize();
                }
            }
            catch (Exception ex)
            {
                ex.Log("Exception in JobService::CanManageJobs");
            }

            return hasPrivileges;
        }

        /// <summary>
        /// Returns true only when a new event frame was created. If an open frame already exists,
        /// its start time is reused and a range is still added, but the result is false.
        /// </summary>
        public override bool StartJob(string jobName, DateTime startTime)
        {
            var created = false;
            try
            {
                // Stored ranges and event frames are in UTC, so local input is converted first.
                var startTimeUtc = startTime.ToUniversalTime();
                if (this.CanManageJobs() && jobName.IsNotNullOrEmpty() && afProvider != null)
                {
                    var server = afProvider.GetServerAndDatabase();
                    var database = server.Item2 as AFDatabase;
                    var jobAsst = SetpointPiAFManager.CreateAssets(database, null, jobName, string.Empty, new List<AFElement>(), new Dictionary<Guid, AFElement>());
                    if (jobAsst != null)
                    {
                        lock (_lock)
                        {
                            // An open frame is one with an empty end time or an end inside the
                            // last day before DateTime.MaxValue. Finding one stops a second open
                            // frame being created for the same job.
                            var af = AFHelper.GetEventsForJob(afProvider, database, jobAsst).FirstOrDefault(ef => ef.EndTime.IsEmpty || ef.EndTime > new AFTime(DateTime.MaxValue.AddDays(-1)));
                            if (af == null)
                            {
                                AFHelper.CreateJobEventFrame(afProvider, database, jobAsst, startTimeUtc).CheckIn();
                                created = true;
                            }
                            else
                            {
                                startTimeUtc = (DateTime)af.StartTime;
                            }

                            AddJobRange(startTimeUtc, null, jobAsst);
                        }
                    }
                }
                else
                {
                    // Logs the privilege state by calling CanManageJobs again, which may retry
                    // initialization.
                    ServiceAdapterLogger.ServiceLog("JobService", "StartJob", LogAt.Error, $"Could not start job {jobName}. Privileges: {CanManageJobs()}");
                }
            }
            catch (Exception ex)
            {
                ex.Log("Exception in JobService::StartJob");
            }

            return created;
        }

        /// <summary>
        /// Callers hold _lock. A null end gives an open range. The first range for an element also
        /// links the element to itself as a job through AddChildrenToJob.
        /// </summary>
        private void AddJobRange(DateTime startTimeUtc, DateTime? endTimeUtc, AFElement leafAsset)
        {
            //mostly related to back-fill data - sometimes PIAF subscription doesn't fire but we still get data with an open range start time
            this.jobRunningCache[leafAsset.ID] = !endTimeUtc.HasValue;

            // DateTime.MaxValue has an unspecified kind, so ToUniversalTime treats it as local
            // time and can pull it a few hours below MaxValue. The one-day margin used by the open
            // checks still covers that shift.
            var range = Range<DateTime>.Create(startTimeUtc, endTimeUtc.HasValue ? endTimeUtc.GetValueOrDefault() : DateTime.MaxValue.ToUniversalTime() );
            IList<Range<DateTime>> times;
            if (this.JobRanges.TryGetValue(leafAsset.ID, out times))
            {
                times.Add(range);
            }
            else
            {
                //asset mapping is only needed for event frame handling
                this.JobRanges.Add(leafAsset.ID, new List<Range<DateTime>> { range });
                this.AddChildrenToJob(leafAsset.ID, leafAsset.ID);
            }
        }

        /// <summary>
        /// Closes every open event frame of the job with the same end time. It returns true if at
        /// least one frame was closed. GetLeafNode only looks the element up, so an unknown job
        /// name closes nothing.
        /// </summary>
        public override bool StopJob(string jobName, DateTime endTime)
        {
            var closed = false;
            try
            {
                var endTimeUtc = endTime.ToUniversalTime();
                if (this.CanManageJobs() && jobName.IsNotNullOrEmpty() && afProvider != null)
                {
                    var server = afProvider.GetServerAndDatabase();
                    var database = server.Item2 as AFDatabase;
                    var jobAsst = SetpointPiAFManager.GetLeafNode(database, jobName);
                    if (jobAsst != null)
                    {
                        lock (_lock)
                        {
                            var afs = AFHelper.GetEventsForJob(afProvider, database, jobAsst);
                            if (afs != null)
                            {
                                foreach (var event_frame in afs)
                                {
                                    if (event_frame.EndTime.IsEmpty || event_frame.EndTime > new AFTime(DateTime.MaxValue.AddDays(-1)))
                                    {
                                        event_frame.SetEndTime(endTimeUtc);
                                        event_frame.CheckIn();
                                        closed = true;
                                        // CloseJobRange runs once for each closed frame; after the
                                        // first pass no open ranges are left, so later passes
                                        // change nothing.
                                        CloseJobRange(endTimeUtc, jobAsst);
                                    }
                                }

                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("Exception in JobService::StopJob");
            }

            return closed;
        }

        /// <summary>
        /// Callers hold _lock. It builds a new list in which each open range ends at endTimeUtc and
        /// closed ranges are kept as they are. Example: [08:00–10:00] and [12:00–MaxValue] closed
        /// at 15:00 become [08:00–10:00] and [12:00–15:00]. An element with no ranges only gets its
        /// cache entry set.
        /// </summary>
        private void CloseJobRange(DateTime endTimeUtc, AFElement leafNode)
        {
            //mostly related to back-fill data - sometimes PIAF subscription doesn't fire but we still get data with an open range start time
            this.jobRunningCache[leafNode.ID] = false;

            var ranges = new List<Range<DateTime>>();
            IList<Range<DateTime>> times;
            if (this.JobRanges.TryGetValue(leafNode.ID, out times))
            {
                foreach (var time in times)
                {
                    if (time.End > DateTime.MaxValue.AddDays(-1))
                    {
                        ranges.Add(Range<DateTime>.Create(time.Start, endTimeUtc));
                        continue;
                    }

                    ranges.Add(time);
                }

                this.JobRanges[leafNode.ID] = ranges;
            }
        }

        public JobService(IAFProvider afProvider, IProviderEvents afProviderEvents, IAFSubscriptionEvents afSubscriptionEvents)
            : base(afProvider, afProviderEvents)
        {
            this.afProvider = afProvider;
            this.afSubscriptionEvents = afSubscriptionEvents;

            this.jobRunningCache = new Dictionary<Guid, bool>();
            this.hasPrivileges = false;
            this.hasLoaded = false;
            this.isInitialized = false;
        }

        /// <summary>
        /// Clears hasLoaded before Initialize, so the newly opened database's job frames are loaded
        /// again.
        /// </summary>
        protected override void InitializeForDatabase()
        {
            base.InitializeForDatabase();
            this.hasLoaded = false;
            this.Initialize();
        }

        /// <summary>
        /// Clearing isInitialized makes the next CanManageJobs call check privileges and load jobs
        /// again for the next database.
        /// </summary>
        protected override void DatabaseClosed()
        {
            base.DatabaseClosed();

            this.hasLoaded = false;
            this.isInitialized = false;
            this.jobRunningCache.Clear();
        }

        /// <summary>
        /// If no database is open, it returns without setting isInitialized. Exceptions are logged
        /// and leave the flags unchanged.
        /// </summary>
        private void Initialize()
        {
            try
            {
                if (afProvider != null)
                {
                    var server = afProvider.GetServerAndDatabase();
                    if (server?.Item2 != null)
                    {
                        this.hasPrivileges = AFHelper.CanCreateEventFrames(server.Item2 as AFDatabase, true);

                        LoadJobs();
                        this.isInitialized = true;
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("Exception in JobService::Initialize");
            }
        }

        private void LoadJobs()
        {
            schedulerService.Add(Guid.Empty, this.LoadJobsInner);
        }

        /// <summary>
        /// Reads existing job event frames into JobRanges once. The outer lock already holds _lock,
        /// and C# locks are re-entrant, so the inner lock does not block. hasLoaded is set and
        /// JobsUpdated is raised even when the version or database check skips the read, so a
        /// skipped load is not retried until the flag is cleared.
        /// </summary>
        private void LoadJobsInner()
        {
            lock (_lock)
            {
                if (!this.hasLoaded)
                {
                    if (afProvider != null && afProvider.GetVersion() >= 9)
                    {
                        var db = afProvider.GetServerAndDatabase().Item2 as AFDatabase;
                        var jobTemplate = afProvider.GetATemplate(NormevexAFElementType.JobModel) as AFElementTemplate;
                        if (db != null)
                        {
                            var afs = AFHelper.GetEventsFrames(db, jobTemplate, DateTime.Now, afProvider, 5000, "");
                            foreach (var ev in afs)
                            {
                                // Frames without a referenced element, or whose element data
                                // cannot be read, are left out of JobRanges.
                                if (ev.PrimaryReferencedElement != null && ev.PrimaryReferencedElement.Security.CanReadData)
                                {
                                    var id = ev.PrimaryReferencedElement.ID;
                                    // An empty end time means the job is still running, so it is
                                    // stored as an open range ending at MaxValue.
                                    var time = Range<DateTime>.Create(ev.StartTime.ToUniversalTime(), ev.EndTime.IsEmpty ? DateTime.MaxValue.ToUniversalTime() : ev.EndTime.ToUniversalTime());
                                    lock (_lock)
                                    {
                                        IList<Range<DateTime>> times;
                                        if (this.JobRanges.TryGetValue(id, out times))
                                        {
                                            times.Add(time);
                                            continue;
                                        }

                                        this.JobRanges.Add(id, new List<Range<DateTime>> { time });
                                        this.AddChildrenToJob(id, id);
                                    }
                                }
                            }
                        }
                    }
                    this.JobsUpdated(this.JobRanges.Keys.ToList(), EventArgs.Empty);
                    this.hasLoaded = true;
                }
            }
        }

        /// <summary>
        /// The event-frame handlers are attached only when a subscription source was supplied;
        /// without one, only StartJob, StopJob and loading change the ranges.
        /// </summary>
        public override void Start()
        {
            base.Start();

            if (this.afSubscriptionEvents != null)
            {
                this.afSubscriptionEvents.EventFramesAddedEvent += this.EventFramesAdded;
                this.afSubscriptionEvents.EventFramesUpdatedEvent += this.EventFramesUpdated;
            }
        }

        /// <summary>
        /// Returns every child asset whose job set contains rootId. It iterates over a ToList
        /// snapshot of ChildToJobMap.
        /// </summary>
        private IList<Guid> GetAffectedAssets(Guid rootId)
        {
            var assets = new List<Guid>();
            foreach (var kv in this.ChildToJobMap.ToList())
            {
                if (kv.Value.Contains(rootId))
                {
                    assets.Add(kv.Key);
                }
            }
            return assets;
        }

        /// <summary>
        /// Keeps only frames whose template is the same object as the job model template, records
        /// their ranges, and then reports the affected assets.
        /// </summary>
        private void EventFramesAdded(IList<AFEventFrame> eventFrames, EventArgs args)
        {
            var template = this.afProvider.GetATemplate(NormevexAFElementType.JobModel) as AFElementTemplate;
            var jobs = eventFrames.Where(ef => ef.Template == template).ToList();
            IList<Guid> postedAssets = new List<Guid>();
            foreach (var ef in jobs)
            {
                if (ef.PrimaryReferencedElement != null)
                {
                    // An empty AFTime end is passed to AddJobRange as null, so a new frame that is
                    // still open is stored as an open range.
                    lock (_lock)
                    {
                        // Only the AddJobRange call holds the lock; GetAffectedAssets below reads
                        // the child map outside it.
                        this.AddJobRange((DateTime)ef.StartTime, ef.EndTime.IsEmpty ? null : (DateTime)ef.EndTime, ef.PrimaryReferencedElement);
                    }

                    var assets = this.GetAffectedAssets(ef.PrimaryReferencedElement.ID);
                    postedAssets.Append(assets);
                }
            }

            this.JobsUpdated(postedAssets, EventArgs.Empty);
        }

        /// <summary>
        /// Only frames that now have an end time are handled, by closing the element's open ranges.
        /// Updates to a frame that is still open are ignored.
        /// </summary>
        private void EventFramesUpdated(IList<AFEventFrame> eventFrames, EventArgs args)
        {
            var template = this.afProvider.GetATemplate(NormevexAFElementType.JobModel) as AFElementTemplate;
            var jobs = eventFrames.Where(ef => ef.Template == template).ToList();
            IList<Guid> postedAssets = new List<Guid>();
            foreach (var ef in jobs)
            {
                if (!ef.EndTime.IsEmpty && ef.PrimaryReferencedElement != null)
                {
                    lock (_lock)
                    {
                        this.CloseJobRange(ef.EndTime.ToUniversalTime(), ef.PrimaryReferencedElement);
                    }

                    var assets = this.GetAffectedAssets(ef.PrimaryReferencedElement.ID);
                    postedAssets.Append(assets);
                }
            }

            this.JobsUpdated(postedAssets, EventArgs.Empty);
        }

        /// <summary>
        /// Calls LoadJobsInner directly first, so existing frames are included even if the
        /// scheduled load has not run yet. It returns one tuple per range, as element ID, start and
        /// end. If an exception occurs, it returns the tuples collected up to that point.
        /// </summary>
        public override List<Tuple<Guid, DateTime, DateTime>> GetAllJobs()
        {
            var jobs = new List<Tuple<Guid, DateTime, DateTime>>();
            try
            {
                this.LoadJobsInner();
                foreach (var job in this.JobRanges)
                {
                    var id = job.Key;
                    foreach (var time in job.Value)
                    {
                        jobs.Add(Tuple.Create(id, time.Start.ToUniversalTime(), time.End.ToUniversalTime()));
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("All Jobs Failed");
            }

            return jobs;
        }
    }
}
