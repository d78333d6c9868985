/*
 * Narrows the location lists of two other view models to the database connection currently
 * selected. Setting SelectedConnection raises change notifications for SelectedTestRuns and
 * SelectedAssets, and their getters rebuild the collections from the TestRuns and Assets items on
 * every read. The view model loads and clears no data of its own.
 */
namespace Normevex.CoreDisplay.ViewModels
{
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Linq.Expressions;
    using Normevex.Core.Client;
    using Normevex.Core.Domain.CMS;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;

    public class RecentDatabaseViewModel : ViewModel
    {
        #region Fields and Properties

        private Database selectedConnection;

        public ViewModel Assets { get; set; }
        public AllJobsViewModel TestRuns { get; set; }

        #endregion

        #region C:tor

        public RecentDatabaseViewModel(ViewModel assets, AllJobsViewModel testRuns)
        {
            this.NameId = "RecentDatabase";
            this.Assets = assets;
            this.TestRuns = testRuns;
        }

        #endregion

        #region ViewModel Implementations

        /// <summary>
        /// Left empty because the lists are derived on read from Assets and TestRuns.
        /// </summary>
        protected override void LoadData()
        {
        }

        protected override void ClearData()
        {
        }

        #endregion

        public Database SelectedConnection
        {
            get
            {
                return this.selectedConnection;
            }
            set
            {
                this.Set(ref this.selectedConnection, value, () => this.SelectedConnection);
                // Notifying after the set makes bound views read both filtered lists again for the
                // new connection.
                this.Notify("SelectedTestRuns");
                this.Notify("SelectedAssets");
            }
        }

        public ObservableCollection<Location> SelectedTestRuns
        {
            get
            {
                var locations = new ObservableCollection<Location>();
                // Returns an empty collection while no connection is selected or TestRuns is null.
                if (this.SelectedConnection.IsNotNull() && this.TestRuns.IsNotNull())
                {
                    // TestRuns items are LocationRecordView wrappers and are unwrapped to their
                    // Location.
                    var allLocations = this.TestRuns.Items.ToList().ConvertAll(rec => (rec as LocationRecordView).Location);
                    // A location matches only when DatabaseName, ServerName and Type all equal the
                    // selected connection's.
                    locations = new ObservableCollection<Location>(allLocations.Where(loc => loc.Database == this.SelectedConnection.DatabaseName && loc.Server == this.SelectedConnection.ServerName && loc.DBType == this.SelectedConnection.Type));
                }

                return locations;
            }
            // Assigned values are ignored; the list is always derived from the selection.
            set { }
        }

        public ObservableCollection<Location> SelectedAssets
        {
            get
            {
                var locations = new ObservableCollection<Location>();
                if (this.SelectedConnection.IsNotNull() && this.Assets.IsNotNull())
                {
                    var allLocations = this.Assets.Items.ToList().ConvertAll(rec => rec as Location);
                    // Same connection match as the test runs, with bookmark locations excluded.
                    locations = new ObservableCollection<Location>(allLocations.Where(loc => loc.Database == this.SelectedConnection.DatabaseName && loc.Server == this.SelectedConnection.ServerName && loc.DBType == this.SelectedConnection.Type && !loc.IsBookmarkLocation));
                }

                return locations;
            }
            set { }
        }
    }
}
