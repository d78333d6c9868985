/*
 * Turns TestRun records from a config store into per-asset lists of UTC time ranges, kept in the
 * base class's JobRanges, and tells listeners which runs changed. Start hooks the store's
 * new-database, added and updated events, and each handler passes the TestRun records it finds to
 * ProcessTestRuns. That method does nothing until InitializeForDatabase sets isInitialized.
 * DatabaseClosed clears the flag and the run-to-range map, so store events that arrive while no
 * database is open are dropped.
 */
namespace Normevex.CoreDisplay.Services
{
    using Normevex.Core.Interfaces;
    using System;

    using System.Collections.Generic;
    using System.Linq;
    using Normevex.Core.Client;
    using Normevex.Core.Extensions;
    using Normevex.Core.Client.Helpers;
    using Normevex.Core.Domain.CMS;
    using Normevex.Core.Model;
    using Normevex.CoreDisplay.Interfaces;
    using Normevex.Core.Domain;

    public class RackJobService :
        JobServiceBase,
        IJobService,
        IClientService
    {
        private IStore configStore;
        /// <summary>
        /// Gates ProcessTestRuns: true only between InitializeForDatabase and DatabaseClosed.
        /// </summary>
        private bool isInitialized;
        /// <summary>
        /// Maps each TestRun id to the range it last added, so a later update can remove that exact
        /// range from its asset's list.
        /// </summary>
        private readonly IDictionary<Guid, Range<DateTime>> testRunRanges = new Dictionary<Guid, Range<DateTime>>();

        public RackJobService(
            IStore configStore,
            IProvider rackProvider,
            IProviderEvents rackProviderEvents
        ) : base(rackProvider, rackProviderEvents)
        {
            this.configStore = configStore;
        }

        public override bool CanManageJobs()
        {
            return true;
        }

        #region IClientService implementation

        public override void Start()
        {
            base.Start();
            // The store is optional; without it no store events are handled, and only the initial
            // load in InitializeForDatabase feeds ranges.
            if (configStore.IsNotNull())
            {
                configStore.NewDatabase += this.configStore_NewDatabase;
                configStore.Added += this.configStore_Added;
                configStore.Updated += this.configStore_Updated;
            }
        }

        /// <summary>
        /// Example: run R on asset A from 10:00 to 11:00, seen first, gives JobRanges[A] = [r1] and
        /// testRunRanges[R] = r1; an update to 10:00 to 12:00 removes r1 from A's list and adds r2.
        /// </summary>
        private void ProcessTestRuns(IList<TestRun> testRuns)
        {
            if (this.isInitialized)
            {
                foreach (TestRun testRun in testRuns)
                {
                    IList<Range<DateTime>> ranges = null;
                    // A repeated or updated run replaces the range it added before, so each run
                    // keeps one range, the latest.
                    var range = Range<DateTime>.Create(testRun.StartTime.ToUniversalTime(), testRun.EndTime.ToUniversalTime());
                    if (this.JobRanges.TryGetValue(testRun.TestRunAssetId, out ranges))
                    {
                        Range<DateTime> oldRange;
                        if (this.testRunRanges.TryGetValue(testRun.Id, out oldRange))
                        {
                            ranges.Remove(oldRange);
                        }
                        ranges.Add(range);
                    }
                    else
                    {
                        // This is the first run seen for this asset, so a new list is created and
                        // AddChildrenToJob is called with the asset id for both arguments.
                        this.JobRanges.Add(testRun.TestRunAssetId, new List<Range<DateTime>> { range });
                        this.AddChildrenToJob(testRun.TestRunAssetId, testRun.TestRunAssetId);
                    }
                    this.testRunRanges[testRun.Id] = range;
                }

                if (testRuns.Count > 0)
                {
                    // Listeners get the TestRun ids of this batch, not the asset ids used as keys
                    // in JobRanges.
                    IList<Guid> updatedTestRunIds = new List<Guid>();

                    testRuns.Each(tr =>
                    {
                        updatedTestRunIds.Add(tr.Id);
                    });
                    base.JobsUpdated(updatedTestRunIds, new EventArgs());
                }
            }
        }

        protected override void InitializeForDatabase()
        {
            base.InitializeForDatabase();
            // The flag must be set before ProcessTestRuns, which otherwise ignores the loaded
            // runs.
            this.isInitialized = true;
            List<TestRun> testRuns = this.configStore.All(new TestRun()).ToList();
            this.ProcessTestRuns(testRuns);
        }


        protected override void DatabaseClosed()
        {
            base.DatabaseClosed();
            // With the map emptied and the flag cleared, store events are ignored until the next
            // InitializeForDatabase.
            this.testRunRanges.Clear();
            this.isInitialized = false;
        }

        #endregion

        #region Config Store Events

        private void configStore_Updated(IEnumerable<Record> updatedRecords)
        {
            ActionExceptionHandler.HandleException(() =>
            {
                // Records that are not TestRuns are skipped; an empty result still reaches
                // ProcessTestRuns but raises no JobsUpdated.
                var testRuns = updatedRecords.Where(updated => updated is TestRun).ToList()
                 .ConvertAll(r => r as TestRun);

                this.ProcessTestRuns(testRuns);

            }, "RackJobService", "configStore_Updated");
        }

        private void configStore_Added(IEnumerable<Record> addedRecords)
        {
            ActionExceptionHandler.HandleException(() =>
            {
                // Same filtering as the update handler, applied to newly added records.
                var testRuns = addedRecords.Where(@add => @add is TestRun).ToList()
                .ConvertAll(r => r as TestRun);

                this.ProcessTestRuns(testRuns);

            }, "RackJobService", "configStore_Added");
        }


        private void configStore_NewDatabase()
        {
            ActionExceptionHandler.HandleException(() =>
            {
                // Reloads every TestRun from the store; if InitializeForDatabase has not yet run,
                // ProcessTestRuns drops them.
                List<TestRun> testRuns = configStore.All(new TestRun()).ToList();
                this.ProcessTestRuns(testRuns);

            }, "RackJobService", "configStore_NewDatabase");
        }

        #endregion
    }
}
