using System;

namespace Normevex.Core.Model.Meta
{
    /// <summary>
    /// Base of the attributes that describe how a record relates to others (Has, BelongsTo,
    /// Children, Parent); Descriptor builds its queries from them. A relationship checks nothing
    /// unless it overrides Validate.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Class, AllowMultiple = true)]
    public class RelationshipAttribute : ValidationAttribute
    {
        public virtual string Validate(Record record, string property)
        {
            return string.Empty;
        }
    }
}
