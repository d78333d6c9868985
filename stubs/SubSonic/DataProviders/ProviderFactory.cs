// Stand-in for the SubSonic data access library: only the members this project calls. Written from its callers.

using System;
using System.IO;

namespace SubSonic.DataProviders
{
    /// <summary>
    /// Makes data providers from connection strings.
    /// </summary>
    public static class ProviderFactory
    {
        /// <summary>
        /// Returns the provider for the database file named by the connection string's
        /// "Data Source". Every provider of the same file shares one store, so what one writes the
        /// others read. The provider name (for example "System.Data.SQLite") is accepted as it is:
        /// every provider keeps its records in the file store of this library.
        /// </summary>
        public static IDataProvider GetProvider(string connectionString, string providerName)
        {
            if (connectionString == null)
            {
                throw new ArgumentNullException(nameof(connectionString));
            }
            var path = FileDataProvider.GetDataSource(connectionString);
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("The connection string names no Data Source: " + connectionString, nameof(connectionString));
            }
            return new FileDataProvider(connectionString, FileStore.Open(path));
        }
    }
}
