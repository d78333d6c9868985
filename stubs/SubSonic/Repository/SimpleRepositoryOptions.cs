// Stand-in for the SubSonic data access library: only the members this project calls. Written from its callers.

namespace SubSonic.Repository
{
    /// <summary>
    /// How a <see cref="SimpleRepository"/> treats its database.
    /// </summary>
    public enum SimpleRepositoryOptions
    {
        /// <summary>
        /// Tables follow the record types on first use. The file store keeps each record's columns
        /// by name, so every store already works this way.
        /// </summary>
        RunMigrations = 1
    }
}
