/*
 * Supplies one "Jobs" menu entry whose children are the job time ranges for the asset of the
 * current location. The current location comes from the records the view model receives on load or
 * add. Each time it changes, or any job service raises its jobs-updated event, the entry is
 * rebuilt and sent through MenuItemChanged. Picking a child job raises a command that centers the
 * display cursor on that job's range, and GetMenuItems hands the same entry to menu hosts on
 * request.
 */
namespace Normevex.CoreDisplay.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using Normevex.Core.Client;
    using Normevex.Core.Client.Display;
    using Normevex.Core.Client.Helpers;
    using Normevex.Core.Domain.CMS;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;
    using Normevex.CoreDisplay.Interfaces;

    public class JobListingViewModel : ViewModel<Location>, IMenuProvider, IMenuProviderEvents
    {
        #region Fields and Properties

        /// <summary>
        /// Fixed identifier used as both Id and AssetId of the Jobs menu entry, so every rebuilt
        /// entry carries the same identity.
        /// </summary>
        private Guid jobsId = new Guid("77DEB9DF-55AC-4F1E-8202-E5EC548A3EDE");
        private IList<IJobService> jobServiceList;
        private IList<IJobServiceEvents> jobServiceEventList;
        private ITimeService overallTimeService;
        /// <summary>
        /// Location whose AssetId scopes the job lookup; it stays null until UpdateContext finds a
        /// Location with a non-empty AssetId, and while it is null the Jobs entry has no children.
        /// </summary>
        private Location currentLocation;

        #endregion

        /// <summary>
        /// The base query admits every record (v =&gt; true); edits and updates are switched off
        /// and the view is read-only, while adds and deletes stay enabled.
        /// </summary>
        public JobListingViewModel(IStore store, IEnumerable<IJobService> jobServices, IEnumerable<IJobServiceEvents> jobServiceEvents, ITimeService overallTimeService, string nameId)
            : base(nameId, store, false, null, v => true)
        {
            this.jobServiceList = jobServices.ToList();
            this.jobServiceEventList = jobServiceEvents.ToList();
            this.overallTimeService = overallTimeService;

            this.EnableEditsAndUpdates = false;
            this.EnableDeletes = true;
            this.EnableAdds = true;
            this.EnableUpdates = false;
            this.IsReadOnly = true;

            this.currentLocation = null;

            if (this.jobServiceEventList.IsNotNull())
            {
                foreach (var jobService in this.jobServiceEventList)
                {
                    // Any service's update rebuilds the whole entry from currentLocation, whatever
                    // jobs the event names.
                    jobService.JobsUpdatedEvent += this.JobsUpdated;
                }
            }
        }

        // Rebuild Jobs List menu item when JobsUpdated event is raised.
        private void JobsUpdated(IList<Guid> affectedJobs, EventArgs args)
        {
            // affectedJobs is not consulted. With currentLocation null, GetJobs returns an empty
            // collection, so the entry is sent with no children and a command that cannot execute.
            this.MenuItemChanged?.Invoke(this.GetJobMenuItem(this.currentLocation));
        }

        // Returns collection of all the jobs for given asset
        private ObservableCollection<Location> GetJobs(Location context)
        {
            // Starts empty and is returned empty when context is null or no usable range is found.
            var jobs = new ObservableCollection<Location>();
            if (context.IsNotNull())
            {
                var jobTimeRanges = new List<Range<DateTime>>();

                var overallTime = this.overallTimeService.GetTime(CacheId.Empty);

                // Get the time ranges from each job service, and combine them.
                if (this.jobServiceList.IsNotNull())
                {
                    // Each service is asked for the asset's ranges over the widest possible
                    // window, DateTime.MinValue to DateTime.MaxValue.
                    this.jobServiceList.Each(jobService => jobTimeRanges.Append(jobService.GetJobRanges(context.AssetId, Range<DateTime>.Create(DateTime.MinValue, DateTime.MaxValue))));
                }

                if (jobTimeRanges.IsNotNull() && jobTimeRanges.Count > 0)
                {
                    foreach (var jobRange in jobTimeRanges)
                    {
                        // A range whose start, converted to local time, equals DateTime.MinValue
                        // is skipped and gets no child entry.
                        if (jobRange.Start.ToLocalTime() != DateTime.MinValue)
                        {
                            var jobName = GetJobName(jobRange);

                            // Each child gets a new Guid on every rebuild, so child ids are not
                            // stable between rebuilds; its command uses the jobRange of this
                            // iteration.
                            jobs.Add(new Location()
                            {
                                Id = Guid.NewGuid(),
                                Name = jobName,
                                AssetId = context.AssetId,
                                Command = new DelegateCommand<object>(d => true, d =>
                                {
                                    this.MoveToJob(jobRange);
                                })
                            });
                        }
                    }
                }
            }

            return jobs;
        }

        // Builds the Job Display Name string
        public static string GetJobName(Range<DateTime> jobRange)
        {
            string name = string.Format("{0} to ", jobRange.Start.ToLocalTime());
            // An end within one day of DateTime.MaxValue counts as open-ended. A range ending at
            // DateTime.MaxValue yields "<start> to current", while one ending at a real time
            // yields both local times in the current culture's format.
            if (jobRange.End > DateTime.MaxValue.AddDays(-1))
            {
                name += "current";
            }
            else
            {
                name += string.Format("{0}", jobRange.End.ToLocalTime());
            }
 
            return name;
        }

        protected override void OnAdded(IEnumerable<Core.Model.Record> added)
        {
            // The context is updated before base handling, so the menu is rebuilt from the newly
            // added records.
            this.UpdateContext(added);
            base.OnAdded(added);
        }

        protected override void OnDeleted(IEnumerable<Core.Model.Record> deleted)
        {
            base.OnDeleted(deleted);
        }

        /// <summary>
        /// Takes the first Location in the batch with a non-empty AssetId as the current location
        /// and rebuilds the menu for it; a batch with no such record leaves currentLocation
        /// unchanged.
        /// </summary>
        private void UpdateContext(IEnumerable<Core.Model.Record> updates)
        {
            if (updates.Count() > 0)
            {
                var locationRecord = updates.Where(item => item is Location && (item as Location).AssetId != Guid.Empty);
                if (locationRecord.IsNotNull() && locationRecord.Count() > 0)
                {
                    this.currentLocation = locationRecord.First() as Location;
                    this.JobsUpdated(new List<Guid> { this.currentLocation.AssetId }, new EventArgs());
                }
            }
        }

        protected override void OnItemsLoaded()
        {
            // Treats the whole loaded item set as an added batch, so the first current location is
            // chosen the same way as for later additions.
            this.OnAdded(this.Items);
        }

        // Display the job times on the graph
        private void MoveToJob(Range<DateTime> jobRange)
        {
            Core.Log.AtDebug("JobListingViewModel:MoveToJob:" + jobRange.Start + ":" + jobRange.End);
            // Hands the job range to the CenterCursor handlers, which position the display.
            UI.RaiseCommandHandlers(DisplayCommands.CenterCursor, jobRange);
        }

        // Builds MenuItem for Jobs List
        private Location GetJobMenuItem(Location context)
        {
            var menuItemChildLocations = this.GetJobs(context);
            // canExecute is fixed when the entry is built, so the entry stays enabled or disabled
            // until the next rebuild.
            bool canExecute = menuItemChildLocations.Count > 0;

            return new Location()
            {
                Id = this.jobsId,
                Name = "Jobs".Translate(),
                AssetId = (Guid<IAsset>)this.jobsId,
                Command = new DelegateCommand<Location>(s => canExecute, s =>
                {
                }),
                ChildLocations = menuItemChildLocations,
                Tooltip = "Jobs".Translate()
            };
        }

        // Interface Methods

        // Returns the Jobs menu item together with its sort order.
        public Tuple<float, IEnumerable<Location>> GetMenuItems()
        {
            // 3.0f is the sort order paired with the entry for menu hosts.
            var jobList = new List<Location> { this.GetJobMenuItem(this.currentLocation) };
            return Tuple.Create(3.0f, (IEnumerable<Location>)jobList);
        }

        public event Action<Location> MenuItemChanged;
    }
}
