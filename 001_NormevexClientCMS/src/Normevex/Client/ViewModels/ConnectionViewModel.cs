using Normevex.Core.Client;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Normevex.Client.ViewModels
{
    /// <summary>
    /// Database view model
    /// </summary>
    public class ConnectionViewModel : Normevex.Core.Client.ViewModel<Database>
    {
        /// <summary>
        /// Resource key, not display text; ApplicationName resolves it through Translate on every
        /// read.
        /// </summary>
        private const string ApplicationNameId = "CMSApplicationName";

        /// <summary>
        /// An string that points to the name of the application.  This name 
        /// will be used to set the Title of the CMS Main Window.
        /// </summary>
        public string ApplicationName { get { return ApplicationNameId.Translate(); } }

        private string applicationTitle = string.Empty;
        private Database current_connection;
        private Database currentDatabase;
        private string connectingState = string.Empty;
        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectionViewModel"/> class
        /// </summary>
        /// <param name="preferenceStore">The preference store.</param>
        /// <param name="whereClause">The where clause.</param>
        public ConnectionViewModel(IStore preferenceStore, IStore dataStore, IStore eventStore, Func<Database, bool> whereClause)
            : base("Database", preferenceStore, false, ValidationEngine: null, WhereClause: whereClause)
        {
            EnableAdds = true;
            EnableDeletes = true;
            EnableUpdates = true;
            // Starts the title with just the application name until a connection becomes active.
            ApplicationTitle = ApplicationName; // CMS application title
        }


        protected override void LoadData()
        {
            base.LoadData();
        }

        /// <summary>
        /// An row from the Connections Table Read Only
        /// to Point to the Current Connection active in the application.
        /// </summary>
        public Database CurrentConnection
        {
            get { return current_connection; }
            set { 
                Set(ref current_connection, value, () => CurrentConnection);
                // Runs even when the value is unchanged or null, so the title and connection state
                // always track the assigned connection.
                SetApplicationTitle(value); // title is based on CurrentConnection, this will make sure to update for all properties and null assignments.
            }
        }
       
        protected override void OnUpdateComplete()
        {
            base.OnUpdateComplete();
            SetCurrentConnection();
        }

        protected override void OnAdded(IEnumerable<Record> added)
        {
            base.OnAdded(added);
            SetCurrentConnection();
        }

        protected override void OnItemsLoaded()
        {
            base.OnItemsLoaded();
            SetCurrentConnection();
        }
        
        /// <summary>
        /// Picks the first active Database row as the current connection; with no active row the
        /// current connection is cleared along with the title.
        /// </summary>
        private void SetCurrentConnection()
        {
            // With no items nothing is selected, but ConnectionState is still re-notified below.
            if(Items.Count > 0)
                UI.Update(()=> 
                {
                    Record db = Items.FirstOrDefault(r=> r is Database && (r as Database).isActive);
                    if(db.IsNotNull())
                    {
                        CurrentConnection = (db as Database);
                        Notify("IsLoading");
                    }
                    else // deactivated a connection, must be cleared current connection and set databases as null.
                        CurrentConnection = null;
                });

            // Raised on every call, after the queued selection, so bindings re-read the derived
            // state.
            UI.Update(() => Notify("ConnectionState"));
        }

        public string ApplicationTitle { get { return applicationTitle; } set { applicationTitle = value; Change("ApplicationTitle"); } }

        /// <summary>
        /// Derived from CurrentConnection: a name containing DISCONNECTED_DB_NAME always reads as
        /// Disconnected, a non-connected status reads as Connecting, and a connected one maps by
        /// connection type.
        /// </summary>
        public ConnectionUIState ConnectionState
        {
            get
            {
                var state = ConnectionUIState.Disconnected;
                var x = CurrentConnection;
                if (x != null)
                {
                    // THIS IS A HACK FOR NOW UNTIL WE DECIDE IF TO COMPLETELY REMOVE A DATABASE CONNECTION WITHOUT A TRACE BACK OR
                    // IF WE KEEP THE CONNECTION WITH DATABASE ofter the connection is and is disconnected.
                    if (!x.DatabaseName.Contains(DISCONNECTED_DB_NAME) && x.ConnectionStatus != DatabaseConnectionStatus.Connected)
                        state = ConnectionUIState.Connecting;
                    else if (!x.DatabaseName.Contains(DISCONNECTED_DB_NAME) && x.ConnectionStatus == DatabaseConnectionStatus.Connected)
                    {
                        var conn_type  = x.GetConnectionType();
                        switch(conn_type)
                        {
                            case ConnectionType.RealTimeSystem: 
                                state = ConnectionUIState.PISystem; 
                                break;
                            case ConnectionType.Remote: 
                                state = ConnectionUIState.Remote; 
                                break;
                            case ConnectionType.ImportFile:
                                state = ConnectionUIState.File;
                                break;
                            default:
                                state = ConnectionUIState.Disconnected;
                                break;
                        }
                    }
                }
                return state;
            }
        }

        /// <summary>
        /// Marker inside a database name for a connection kept without a database; it is also
        /// stripped from the title text.
        /// </summary>
        public static string DISCONNECTED_DB_NAME = "DISCONNECTED.cms";
        /// <summary>
        /// Builds the title from server and database; a null connection or either name empty leaves
        /// just the application name.
        /// </summary>
        private void SetApplicationTitle(Database database_info)
        {
            string server_name = database_info.IsNotNull()? database_info.ServerName : string.Empty;
            string database_name = database_info.IsNotNull() ? database_info.DatabaseName : String.Empty;
            string s = ApplicationName;

            if ((server_name != string.Empty) && (database_name != string.Empty))
            {
                // Export data shows only the file name, e.g. a database name of "C:\data\run1.cms"
                // gives "App - run1.cms".
                if (database_info.IsExportData)
                {
                    var fname = database_name;
                    if (database_name.Contains("\\"))
                    {
                        fname = database_name.Substring(database_name.LastIndexOf('\\') + 1);
                    }
                    s = ApplicationName + " - " + fname;
                }
                else if(database_info.IsRemoteData)
                {
                    s = ApplicationName + " - " + database_name;
                }
                else
                {
                    // Local databases show as "App \server\database".
                    s = ApplicationName + " \\" + server_name + "\\" + database_name;
                }
                s = s.Replace(DISCONNECTED_DB_NAME, string.Empty); // hack for now display DISCONNECTED as no database connection.

            }

            // Title and both notifications are marshalled to the UI thread together so bindings
            // see a consistent title and state.
            Normevex.Core.Client.UI.Update(() => 
            {
                ApplicationTitle = s;
                Notify("ApplicationTitle");
                Notify("ConnectionState");
            });
            currentDatabase = database_info;
        }

    }
}
