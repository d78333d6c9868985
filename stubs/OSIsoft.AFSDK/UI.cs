// Stand-in for the PI AF SDK user-interface namespace (OSIsoft.AF.UI): the database picker.
// Only the members this project calls. Written from its callers.
using System.Windows.Forms;

namespace OSIsoft.AF.UI
{
    /// <summary>Dialogs over the in-memory server.</summary>
    public static class AFOperations
    {
        /// <summary>
        /// Picks a database of the system with no dialog: the one given when it belongs to the
        /// system, else the system's first database, else a new database named "Database".
        /// </summary>
        public static AFDatabase SelectDatabase(IWin32Window owner, PISystem system, AFDatabase database)
        {
            if (system == null)
            {
                return null;
            }

            lock (InMemoryServer.Lock)
            {
                if (database != null && database.PISystem == system && !database.IsDeleted)
                {
                    return database;
                }

                return system.Databases.DefaultDatabase ?? system.Databases.Add("Database");
            }
        }
    }
}
