/*
 * Supplies the open menu's database lists: the currently open connections followed by an add
 * entry, and the remote databases belonging to the selected connection. Both lists are rebuilt on
 * every read. OpenItems is re-announced when the connection list's Items change and when a
 * preference store batch contains bookmark locations or databases. RemoteConnections is
 * re-announced when the selection changes. Loading and clearing the menu switch the two child view
 * models on and off together.
 */
using Normevex.Client.CMS.ViewModels;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
namespace Normevex.Client.ViewModels
{
    public class OpenMenuViewModel : ViewModel
    {
        protected IStore prefStore = null;

        #region Commands

        public OpenMenuViewModel(ConnectionViewModel databaseConnections, RecentDatabaseViewModel recentDatabases,IStore preferenceStore)
        {
            NameId = "OpenMenu";
            DatabaseConnections = databaseConnections;
            DatabaseConnections.PropertyChanged += DatabaseConnections_PropertyChanged;
            RecentDatabases = recentDatabases;

            // Without a preference store there are no store events, and RemoteConnections stays
            // empty.
            if (preferenceStore.IsNotNull())
            {
                preferenceStore.Updated += locationStore_Updated;
                preferenceStore.Added += locationStore_Updated;
                preferenceStore.Deleted += locationStore_Updated;
            }
            prefStore = preferenceStore;
        }

        /// <summary>
        /// Only a change to Items on the connection list re-announces OpenItems; other property
        /// changes are ignored.
        /// </summary>
        void DatabaseConnections_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Items")
            {
                Notify("OpenItems");
            }
        }


        void locationStore_Updated(System.Collections.Generic.IEnumerable<Normevex.Core.Model.Record> records)
        {
            // Because && binds tighter than ||, the filter keeps bookmark locations and every
            // Database record. A batch containing only non-bookmark locations triggers nothing.
            System.Collections.Generic.IEnumerable<Normevex.Core.Model.Record> added_locations =
                    records.Where(
                        rec => rec is Location && (rec as Location).IsBookmarkLocation
                      || rec is Normevex.Core.Domain.CMS.Database
                     );
            if (added_locations.Count() > 0)
            {
                Notify("OpenItems");
            }
        }

        #endregion
        
        #region Properties

        // Properties for binding to the MainMenu to drive submenus
        public ConnectionViewModel DatabaseConnections
        {
            get;
            set;
        }

        public RecentDatabaseViewModel RecentDatabases
        {
            get;
            set;
        }

        // Properties for binding to the MainMenu
        public ObservableCollection<Database> RemoteConnections //'remote'
        {           
            get
            {
                ObservableCollection<Database> collArray = new ObservableCollection<Database>();
                // The list stays empty until both a preference store and a selection exist.
                if (prefStore.IsNotNull() && selectedItem.IsNotNull())
                {
                    collArray.Append(
                        prefStore.All<Core.Domain.CMS.Database>(new Core.Domain.CMS.Database()).Where(
                            (Database db) =>
                            {
                                // A remote database matches when its connection string, minus the
                                // last slash segment, equals the selected one exactly. With
                                // "srv/main" selected, "srv/main/db2" matches but "srv/other/db2"
                                // does not.
                                return db.IsRemoteData && 
                                            0 == (string.Compare(GetBaseConnection(db.ConnectionString), selectedItem.ConnectionString));
                            }
                        )
                    );
                }
                return collArray;
            }
            // Assignments are ignored, because the list is always derived.
            set
            {
            }
        }

        private string GetBaseConnection(string connectionString)
        {
            string re = connectionString;
            // The string is cut at the last slash, so "a/b/c" gives "a/b". A string with no slash,
            // or whose only slash is at index 0, comes back unchanged.
            int i = connectionString.LastIndexOf("/");
            if (i > 0)
            {
                re = connectionString.Substring(0, i);
            }
            return re;
        }



        public ObservableCollection<Database> OpenItems
        {
            get
            {
                // open CMS databse already
                var open_databases = new ObservableCollection<Database>();
                // Entries that share type, server, database name and connection string collapse to
                // the first occurrence, keeping the list's order.
                var ext_databases = DatabaseConnections.Items.
                                        ToList().
                                            ConvertAll((rec) => { return rec as Database; }).
                                            GroupBy(x => new { x.Type, x.ServerName, x.DatabaseName, x.ConnectionString } ).
                                            Select (g => g.First()).
                                            ToList();
                open_databases.Append(ext_databases);
                // A placeholder entry named DatabaseAdd with an undefined type is always appended
                // after the real connections.
                open_databases.Add(new Database() { DatabaseName = "DatabaseAdd", Type = DatabaseType.Undefined });
                return open_databases;
            }
            set
            {
            }
        }


        private Database selectedItem;
        public Database SelectedItem
        {
            get
            {
                return selectedItem;
            }
            set
            {
                Set(ref selectedItem, value, () => SelectedItem);
                // The selection is also passed to the recent list. RemoteConnections is
                // re-announced because it filters on this value.
                RecentDatabases.SelectedConnection = value;
                Notify("RemoteConnections");
            }
        }

        #endregion

        /// <summary>
        /// Clearing deactivates both child view models, and LoadData activates them again.
        /// </summary>
        protected override void ClearData()
        {
            DatabaseConnections.Active = false;
            RecentDatabases.Active = false;
        }

        protected override void LoadData()
        {
            DatabaseConnections.Active = true;
            RecentDatabases.Active = true;
        }
    }
}
