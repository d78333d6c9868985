/*
 * Holds the list of Database records and works out which one is the live connection, the title
 * text that names it, and the connection state shown in the UI. After items load, are added, or an
 * update completes, SetCurrentConnection picks the active record. Setting CurrentConnection then
 * updates DataSourceType and the title. ConnectionState is computed on every read from
 * CurrentConnection, so code that changes the connection notifies it explicitly.
 */
using System;
using Normevex.Core.Client;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using System.Linq;
using System.Windows.Threading;
using Normevex.Client.CMS.Services;
using Normevex.Core.Extensions;
using Normevex.CoreDisplay.Interfaces;
using Setpoint.Core;

namespace Normevex.Client.CMS.ViewModels
{
    public class ConnectionViewModel : ViewModel<Database>
    {
        /// <summary>
        /// A database name containing this text counts as no connection: ConnectionState reports
        /// Disconnected, and a CmsFile record with this name gets no title.
        /// </summary>
        public const string DisconnectDatabaseName = "DISCONNECTED.cms";

        private Database currentConnection;
        private DataSourceType dataSourceType;
        private string dataSourceName = string.Empty;

        public ConnectionViewModel(IStore preferenceStore, System.Func<Database, string, bool> whereClause)
            : base("Database", preferenceStore, false, false, null, whereClause)
        {
            // Records may be added, deleted and updated through this view model.
            EnableAdds = true;
            EnableDeletes = true;
            EnableUpdates = true;
            DataSourceName = string.Empty;
        }

        public Database CurrentConnection
        {
            get { return currentConnection; }
            set
            {
                // The data source type and title follow only a real change; setting null gives
                // None and an empty title.
                if (Set(ref currentConnection, value))
                {
                    DataSourceType = currentConnection?.DataSourceType ?? DataSourceType.None;
                    SetApplicationTitle(value);
                }
            }
        }

        public DataSourceType DataSourceType
        {
            get { return dataSourceType; }
            set { Set(ref dataSourceType, value); }
        }

        /// <summary>
        /// Each of the three hooks below runs the base step first and then picks the current
        /// connection again.
        /// </summary>
        protected override void OnUpdateComplete()
        {
            base.OnUpdateComplete();
            SetCurrentConnection();
        }

        protected override void OnAdded(System.Collections.Generic.IEnumerable<Record> added)
        {
            base.OnAdded(added);
            SetCurrentConnection();
        }

        protected override void OnItemsLoaded()
        {
            base.OnItemsLoaded();
            SetCurrentConnection();
        }

        private void SetCurrentConnection()
        {
            // With no items the current connection is left as it was, and only ConnectionState is
            // notified.
            if (Items.Count > 0)
            {
                UI.Update(() =>
                {
                    // The first active database wins; when none is active the current
                    // connection is cleared along with the title.
                    var activeDatabase = Items.FirstOrDefault(db => (db as Database)?.isActive == true);
                    if (activeDatabase != null)
                    {
                        CurrentConnection = activeDatabase as Database;
                        // IsLoaded is notified only when an active database was found.
                        Notify("IsLoaded");
                    }
                    else
                    {
                        CurrentConnection = null;
                    }
                });

            }

            UI.Update(() => Notify(nameof(ConnectionState)));
        }

        public string DataSourceName
        {
            get { return dataSourceName; }
            set
            {
                // Raises the change on every assignment, even when the value is unchanged.
                dataSourceName = value;
                Change("DataSourceName");
            }
        }

        /// <summary>
        /// Handles accessing the ConnectionUIState without having to go through the DataSourceType map
        /// </summary>
        public ConnectionUIState ConnectionState
        {
            get
            {
                // Example: a Connected database of type OSIPI gives PISystem; the same record
                // while not yet connected gives Connecting; a record named DISCONNECTED.cms gives
                // Disconnected whatever its status.
                ConnectionUIState connectionState = ConnectionUIState.Disconnected;
                var dbInfo = CurrentConnection;

                if (dbInfo == null || dbInfo.DatabaseName.Contains(DisconnectDatabaseName))
                {
                    return connectionState;
                }

                if (dbInfo.ConnectionStatus != DatabaseConnectionStatus.Connected)
                {
                    connectionState = ConnectionUIState.Connecting;
                }

                // Handle the case for which we are enough in the connection process that it counts as fully connected
                if (dbInfo.ConnectionStatus == DatabaseConnectionStatus.Connected)
                {
                    // Connected records whose connection type is not listed here fall back to
                    // Disconnected.
                    switch (dbInfo.GetConnectionType())
                    {
                        case ConnectionType.OSIPI:
                            connectionState = ConnectionUIState.PISystem;
                            break;

                        case ConnectionType.REMOTE:
                            connectionState = ConnectionUIState.Remote;
                            break;

                        case ConnectionType.CMSFILE:
                            connectionState = ConnectionUIState.File;
                            break;

                        default:
                            connectionState = ConnectionUIState.Disconnected;
                            break;
                    }
                }

                return connectionState;
            }
        }

        private void SetApplicationTitle(Database database)
        {
            // The title and the connection state are refreshed together inside one UI.Update call.
            UI.Update(() =>
            {
                DataSourceName = GetDatabaseIdentifier(database);
                Notify(nameof(DataSourceName));
                Notify(nameof(ConnectionState));
            });
        }

        /// <summary>
        /// Update the database identifier on the title bar  of the application
        /// </summary>
        private static string GetDatabaseIdentifier(Database databaseInfo)
        {
            // Null, or a missing server or database name, gives an empty title.
            if (databaseInfo == null)
            {
                return string.Empty;
            }

            string serverName = databaseInfo.ServerName;
            string databaseName = databaseInfo.DatabaseName;
            if (serverName.IsNullOrEmpty() || databaseName.IsNullOrEmpty())
            {
                return string.Empty;
            }

            string name = string.Empty;

            // For exported data the display name is the database name after its last backslash, so
            // exports\plant.cms becomes plant.cms; for other records it stays empty.
            if (databaseInfo.IsExportData)
            {
                name = databaseName;
                if (databaseName.Contains("\\"))
                {
                    name = databaseName.Substring(databaseName.LastIndexOf('\\') + 1);
                }
            }

            switch (databaseInfo.DataSourceType)
            {
                case DataSourceType.Pi:
                    // For example, server SRV1 and database Plant give the PI connection text
                    // followed by (SRV1\Plant).
                    return Setpoint.Core.Strings.PiConnection + " (" + serverName + @"\" + databaseName + ")";

                case DataSourceType.Xc:
                    return Setpoint.Core.Strings.XcConnection + " (" + databaseName + ")";

                case DataSourceType.Hd:
                    return Setpoint.Core.Strings.HdConnection + " (" + Setpoint.Core.Strings.Rack + ": " + databaseName + ")";

                case DataSourceType.CmsDb:
                    return Setpoint.Core.Strings.CmsdbConnection + " (" + name + ")";

                case DataSourceType.CmsFile:
                    // A CmsFile record for the disconnected placeholder breaks out and gets an
                    // empty title, as do data source types not listed.
                    if(!databaseName.Contains(DisconnectDatabaseName))
                        return Setpoint.Core.Strings.CmsFileConnection + " (" + name + ")";
                    break;
            }
            return string.Empty;
        }
    }
}
