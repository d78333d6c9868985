// Stand-in for the SubSonic data access library: only the members this project calls. Written from its callers.

namespace SubSonic.DataProviders
{
    /// <summary>
    /// One database, as named by its connection string.
    /// </summary>
    public interface IDataProvider
    {
        /// <summary>The connection string the provider was made from, unchanged.</summary>
        string ConnectionString { get; }
    }
}
