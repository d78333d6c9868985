// Stand-in for the SubSonic data access library: only the members this project calls. Written from its callers.

using System;

namespace SubSonic.SqlGeneration.Schema
{
    /// <summary>
    /// Marks a property that is not a column: the repository neither stores nor loads it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public sealed class SubSonicIgnoreAttribute : Attribute
    {
    }
}
