/*
 * Narrows test-run and asset locations to those on the selected database connection. Setting
 * SelectedConnection raises change notices for both lists. Both lists are rebuilt from the current
 * TestRuns and Assets items on every read.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;

namespace Normevex.Client.CMS.ViewModels
{
    public class RecentDatabaseViewModel : ViewModel
    {
        private Database selectedConnection;

        #region Properties 

        public ViewModel Assets { get; set; }
        public AllJobsViewModel TestRuns { get; set; }

        #endregion

        public RecentDatabaseViewModel(ViewModel assets, AllJobsViewModel testRuns)
        {
            NameId = "RecentDatabase";

            Assets = assets;
            TestRuns = testRuns;
        }


        protected override void LoadData()
        {
            // do nothing
        }

        protected override void ClearData()
        {
            // do nothing
        }

        public Database SelectedConnection
        {
            get { return selectedConnection; }
            set
            {
                // The dependent lists are notified only when the value actually changes.
                if (Set(ref selectedConnection, value))
                {
                    Notify("SelectedTestRuns");
                    Notify("SelectedAssets");
                }
            }
        }

        public ObservableCollection<Location> SelectedTestRuns
        {
            get
            {
                var testRunLocations = new ObservableCollection<Location>();
                // Without a connection or a source, the result is an empty collection rather than
                // null.
                if (SelectedConnection != null && TestRuns != null)
                {
                    // Every item must be a LocationRecordView, or the cast throws. A location
                    // matches only when its database, server and type all equal the connection's,
                    // compared case-sensitively.
                    testRunLocations = new ObservableCollection<Location>(TestRuns.Items.ToList().ConvertAll(
                        rec => ((LocationRecordView)rec).Location).Where(
                        loc => loc.Database == SelectedConnection.DatabaseName &&
                            loc.Server == SelectedConnection.ServerName &&
                            loc.DBType == SelectedConnection.Type));
                }

                return testRunLocations;
            }
            // Assignments are discarded, and the value is always recomputed.
            set { }
        }

        public ObservableCollection<Location> SelectedAssets
        {
            get
            {
                var assetLocations = new ObservableCollection<Location>();
                if (SelectedConnection != null && Assets != null)
                {
                    // The as cast yields null for non-Location items, and the grouping below reads
                    // their fields. Every item is therefore expected to be a Location with a
                    // non-null Server.
                    var ls = Assets.Items.ToList().ConvertAll(rec => rec as Location);

                    // Collapses duplicates, comparing server names in lower case and keeping the
                    // first of each group. For example, 'SRV' and 'srv' with the same database,
                    // type and name become one entry.
                    var grouped = ls.GroupBy(x => new
                            {
                                x.Database, 
                                Server = x.Server.ToLower(), 
                                x.DBType, 
                                x.Name
                            }).Select(g => g.First()).OrderBy(
                            d => d.Database);
                    // Bookmark locations are dropped along with non-matching ones.
                    assetLocations = new ObservableCollection<Location>(grouped.Where(
                        loc => loc.Database == SelectedConnection.DatabaseName &&
                            loc.Server == SelectedConnection.ServerName &&
                            loc.DBType == SelectedConnection.Type && !loc.IsBookmarkLocation));
                }

                return assetLocations;
            }
            set { }
        }
    }
}
