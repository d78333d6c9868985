// Stand-in for the SubSonic data access library: only the members this project calls. Written from its callers.

using System;
using System.IO;

namespace SubSonic.DataProviders
{
    /// <summary>
    /// A provider over one database file.
    /// </summary>
    internal sealed class FileDataProvider : IDataProvider
    {
        public FileDataProvider(string connectionString, FileStore store)
        {
            ConnectionString = connectionString;
            Store = store;
        }

        public string ConnectionString { get; }

        public FileStore Store { get; }

        /// <summary>
        /// The file named by "Data Source=..." (the key is matched without regard to case, parts
        /// are separated by ';'). Both '\' and '/' separate folders, so a Windows-style path built
        /// by the callers also works where '/' is the separator.
        /// </summary>
        public static string GetDataSource(string connectionString)
        {
            foreach (var part in connectionString.Split(';'))
            {
                var equals = part.IndexOf('=');
                if (equals < 0)
                {
                    continue;
                }
                var key = part.Substring(0, equals).Trim();
                if (string.Equals(key, "Data Source", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(key, "DataSource", StringComparison.OrdinalIgnoreCase))
                {
                    var value = part.Substring(equals + 1).Trim().Trim('"');
                    if (Path.DirectorySeparatorChar == '/')
                    {
                        value = value.Replace('\\', '/');
                    }
                    return value;
                }
            }
            return null;
        }

        /// <summary>
        /// The file store behind a provider made by <see cref="ProviderFactory"/>.
        /// </summary>
        public static FileStore StoreOf(IDataProvider provider)
        {
            if (provider == null)
            {
                throw new ArgumentNullException(nameof(provider));
            }
            if (provider is FileDataProvider fileProvider)
            {
                return fileProvider.Store;
            }
            throw new ArgumentException("The provider was not made by ProviderFactory.GetProvider.", nameof(provider));
        }
    }
}
