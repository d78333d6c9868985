/*
 * Defines a record holding a template string and a parent id, both written through Set and
 * serialized by DataContract and protobuf as members 1 and 2. GetQuery passes the instance to a
 * generic RecordQuery, and Clone builds a fresh copy from the backing fields.
 */
using System;
using System.Runtime.Serialization;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;

namespace Normevex.Core.Domain
{
    [DataContract]
    [ProtoContract]
    public class Category : Record
    {
        /// <summary>
        /// Starts as an empty string rather than null, so Template has a value before it is first
        /// assigned.
        /// </summary>
        string template = "";

        [DataMember]
        [ProtoMember(1)]
        public string Template
        {
            get { return this.template; }
            set { this.Set(ref this.template, value, "Template"); }
        }

        Guid parentId = Guid.Empty;

        [DataMember]
        [ProtoMember(2)]
        public Guid ParentId { get { return parentId; } set { Set(ref parentId, value, "ParentId"); } }

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<Category>(this);
        }

        public override string ToString()
        {
            if (this.Template.IsNotNull())
                return "Category. Template: " + this.Template;

            return "Category. " + base.ToString();
        }

        /// <summary>
        /// The initializer writes the backing fields directly, so Set is skipped; the cast through
        /// object returns the Category as the requested T.
        /// </summary>
        public override T Clone<T>()
        {
            var retVal = new Category
                         {
                             Id = Id,
                             parentId = parentId,
                             template = template,
                         };

            return (T)(object)retVal;
        }
    }
}
