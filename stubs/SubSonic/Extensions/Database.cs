// Stand-in for the SubSonic data access library: only the members this project calls. Written from its callers.

using SubSonic.DataProviders;
using SubSonic.Query;

namespace SubSonic.Extensions
{
    /// <summary>
    /// Builds the insert, update and delete queries of one record for a provider. Run them with
    /// <see cref="BatchQuery"/>. The record's type names its table; its Id property is the key.
    /// </summary>
    public static class Database
    {
        /// <summary>
        /// Insert of <paramref name="item"/>. An empty Guid key gets a new Guid at once; a
        /// whole-number key of 0 gets the next free number when the query runs.
        /// </summary>
        public static ISqlQuery ToInsertQuery<T>(this T item, IDataProvider provider) where T : class
        {
            return new StoreCommand(StoreCommand.Kind.Insert, FileDataProvider.StoreOf(provider), item);
        }

        /// <summary>Update of the stored row with the same key as <paramref name="item"/>.</summary>
        public static ISqlQuery ToUpdateQuery<T>(this T item, IDataProvider provider) where T : class
        {
            return new StoreCommand(StoreCommand.Kind.Update, FileDataProvider.StoreOf(provider), item);
        }

        /// <summary>Delete of the stored row with the same key as <paramref name="item"/>.</summary>
        public static ISqlQuery ToDeleteQuery<T>(this T item, IDataProvider provider) where T : class
        {
            return new StoreCommand(StoreCommand.Kind.Delete, FileDataProvider.StoreOf(provider), item);
        }
    }
}
