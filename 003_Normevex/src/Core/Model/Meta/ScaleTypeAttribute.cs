using System;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;

namespace Normevex.Core.Model.Meta
{
    /// <summary>
    /// Ties a unit Id property to a scale type; when defaults are loaded the property takes the
    /// unit of that scale type. An empty Id names no scale type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ScaleTypeAttribute : Attribute
    {
        public ScaleTypeAttribute()
            : this(string.Empty)
        {
        }

        public ScaleTypeAttribute(string scaleTypeId)
        {
            Guid id;
            ScaleTypeId = Guid.TryParse(scaleTypeId, out id) ? id : Guid.Empty;
        }

        public Guid ScaleTypeId { get; }

        /// <summary>
        /// When set, the scale type is the one named by the record's metadata (its ScaleId).
        /// </summary>
        public bool UseMetadata { get; set; }

        /// <summary>
        /// The scale type, looked up in the record's store and then in the metadata store.
        /// </summary>
        public ScaleType Resolve(Record record)
        {
            var scaleTypeId = UseMetadata ? (record.Meta as IUserScaled)?.ScaleId ?? Guid.Empty : ScaleTypeId;
            if (scaleTypeId == Guid.Empty)
            {
                return null;
            }

            var query = new ScaleType { Id = scaleTypeId };
            return record.Store?.Single(query) ?? Metadata.Store?.Single(query);
        }
    }
}
