/*
 * Keeps a name-sorted list of bookmark location records, one per job returned by the job service,
 * and rebuilds it when the database is initialized, when jobs are updated or when the base class
 * calls LoadData. Each rebuild runs on a background task and then swaps in a new collection on the
 * UI dispatcher, raising a change notification for Items. Closing the database replaces the list
 * with an empty one. Event sources that are null are not subscribed to.
 */
namespace Normevex.CoreDisplay.ViewModels {
    using Core.Client;
    using Core.Client.Helpers;
    using Core.Domain.CMS;
    using Core.Interfaces;
    using Core.Model;
    using Interfaces;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Threading.Tasks;
    using Core.Extensions;
    using System.Windows.Threading;

    public class AllJobsViewModel : ViewModel {
        private IProvider provider;
        private IJobService jobs;

        public AllJobsViewModel(IJobService jobs, IJobServiceEvents jobEvents, IProvider provider, IProviderEvents providerEvents) {
            this.jobs = jobs;
            this.provider = provider;

            if(providerEvents.IsNotNull()) {
                providerEvents.DatabaseInitializedEvent += providerEvents_DatabaseInitializedEvent;
                providerEvents.DatabaseClosedEvent += providerEvents_DatabaseClosedEvent;
            }

            if (jobEvents.IsNotNull()) {
                jobEvents.JobsUpdatedEvent += JobEvents_JobsUpdatedEvent;
            }

            // Items starts as an empty collection so bindings have something to show before the
            // first load finishes.
            Items = new ObservableCollection<Record>();
        }

        /// <summary>
        /// The asset ids are ignored; any job update reloads the whole list.
        /// </summary>
        void JobEvents_JobsUpdatedEvent(IList<Guid> assetIds, EventArgs args) {
            LoadJobs();
        }

        void providerEvents_DatabaseClosedEvent() {
            ClearData();
        }

        void providerEvents_DatabaseInitializedEvent() {
            LoadJobs();
        }

        protected override void LoadData() {
            LoadJobs();
        }

        private void LoadJobs() {
            // Records are built into a local list off the UI thread, and Items is only replaced
            // inside the dispatcher callback at the end.
            System.Threading.Tasks.Task.Factory.StartAction(() => {
                var allJobs = jobs.GetAllJobs();
                var items = new List<LocationRecordView>();

                // Each tuple is read as asset id, job start time and job end time.
                foreach (Tuple<Guid, DateTime, DateTime> item in allJobs) {
                    // Clamps the end time to the current server UTC time, so a job that has not
                    // finished yet ends at now. The server time is fetched twice, so the compared
                    // and returned values can differ slightly.
                    var endTime = provider.GetServerTimeUniversal() < item.Item3 ? provider.GetServerTimeUniversal() : item.Item3;

                    var job = new LocationRecordView {
                        Location = new Location {
                            Server = provider.GetServerName(),
                            Database = provider.GetDatabaseName(),
                            DBType = provider.GetSupportedType(),
                            Id = Guid.NewGuid(),
                            AssetId = (Guid<IAsset>)item.Item1,
                            Path = provider.GetPath((Guid<IAsset>)item.Item1, true),
                            IsBookmarkLocation = true,
                            Name = JobListingViewModel.GetJobName(Range<DateTime>.Create(item.Item2, item.Item3)),
                            Arguments =
                                CacheId.ConfigurationParameter_StartTime + item.Item2.ToUniversalTime().Ticks +
                                CacheId.ConfigurationParameter_EndTime + endTime.ToUniversalTime().Ticks +
                                CacheId.ConfigurationParameter_DynamicTime + item.Item2.ToUniversalTime().Ticks
                        }
                    };

                    items.Add(job);
                }

                UI.BeginUpdate(() => {
                    // Assigning a new collection does not raise collection-change events, so the
                    // Notify call is what tells bindings to refresh.
                    Items = new ObservableCollection<Core.Model.Record>(items.OrderBy(i => i.Location.Name));

                    Notify("Items");
                }, DispatcherPriority.Normal);
            });
        }

        protected override void ClearData() {
            Items = new ObservableCollection<Core.Model.Record>();

            Notify("Items");
        }
    }
}
