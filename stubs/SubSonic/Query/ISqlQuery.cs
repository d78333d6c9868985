// Stand-in for the SubSonic data access library: only the members this project calls. Written from its callers.

namespace SubSonic.Query
{
    /// <summary>
    /// One insert, update or delete of a record, ready to run in a <see cref="BatchQuery"/>.
    /// </summary>
    public interface ISqlQuery
    {
        /// <summary>The statement as SQL text, for logs.</summary>
        string BuildSqlStatement();
    }
}
