/*
 * Builds the list of job records shown as Items, one per job from the job service, each turned
 * into a bookmark location that carries the job's time window as arguments. Loading is triggered
 * by LoadData, by database initialization and by any job update, and closing the database empties
 * the list. LoadJobs does its work inside Task.Factory.StartAction and passes the finished,
 * name-sorted list to Core.Client.UI.BeginUpdate, which swaps in a new collection and raises the
 * change notification.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.Client.CMS.ViewModels
{
    public class AllJobsViewModel : Core.Client.ViewModel
    {
        private readonly IJobService jobs;
        private readonly IProvider provider;

        public AllJobsViewModel(IJobService jobs, IJobServiceEvents jobEvents, IProvider provider, IProviderEvents providerEvents)
        {
            this.jobs = jobs;
            this.provider = provider;
            if (providerEvents != null)
            {
                providerEvents.DatabaseInitializedEvent += LoadJobs;
                providerEvents.DatabaseClosedEvent += ClearData;
            }

            if (jobEvents != null)
            {
                // Any job update reloads the whole list, ignoring the event's sender and
                // arguments.
                jobEvents.JobsUpdatedEvent += (g, e) => { LoadJobs(); };
            }

            // Items starts as an empty collection so it is not null before the first load
            // completes.
            Items = new ObservableCollection<Record>();
        }

        protected override void LoadData()
        {
            LoadJobs();
        }
        void LoadJobs()
        {
            Task.Factory.StartAction(() =>
            {
                var allJobs = jobs.GetAllJobs();
                var records = new List<LocationRecordView>();
                foreach (var data in allJobs)
                {
                    // The end time is clamped to the current server time, so a job ending tomorrow
                    // gets now as its end, while a finished job keeps its own end.
                    var endTime = provider.GetServerTimeUniversal() < data.Item3 ? provider.GetServerTimeUniversal() : data.Item3;
                    var assetId = new Core.Model.Guid<IAsset>(data.Item1);
                    // AssetId is assigned from assetId before GetPath receives it by ref, so any
                    // change GetPath makes to assetId does not reach AssetId.
                    var view = new LocationRecordView
                    {
                        Location = new Location
                        {
                            Server = provider.GetServerName(),
                            Database = provider.GetDatabaseName(),
                            DBType = provider.GetSupportedType(),
                            Id = Guid.NewGuid(),
                            AssetId = assetId,
                            Path = provider.GetPath(ref assetId, allowRoot: true),
                            IsBookmarkLocation = true,
                            Name = JobListingViewModel.GetJobName(Core.Client.Helpers.Range<DateTime>.Create(data.Item2, data.Item3)),
                            Arguments = $"{CacheId.ConfigurationParameter_StartTime}{data.Item2.ToUniversalTime().Ticks}{CacheId.ConfigurationParameter_EndTime}{endTime.ToUniversalTime().Ticks}{CacheId.ConfigurationParameter_DynamicTime}{data.Item2.ToUniversalTime().Ticks}"
                        }
                    };
                    records.Add(view);
                }
                Core.Client.UI.BeginUpdate(() =>
                {
                    // A new collection replaces the old one instead of being changed in place, so
                    // the Notify on Items is what tells bindings to refresh.
                    Items = new ObservableCollection<Record>(records.OrderBy(i => i.Location.Name));
                    Notify(nameof(Items));
                });
            });
        }
        protected override void ClearData()
        {
            Items = new ObservableCollection<Record>();
            Notify(nameof(Items));
        }
    }
}
