using System.Runtime.Serialization;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;

namespace Normevex.Core.Domain
{
    /// <summary>
    /// A template from which channels, modules and measurements are created; its parts hang off it
    /// by relationships.
    /// </summary>
    [DataContract]
    [ProtoContract]
    [Aggregate]
    public class Template : Record, INamed
    {
        private string name = string.Empty;
        private string groupDescription = string.Empty;
        private TemplateCategory category;

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<Template>(this);
        }

        [DataMember]
        [ProtoMember(1)]
        public string Name
        {
            get { return name; }
            set { Set(ref name, value, "Name"); }
        }

        [DataMember]
        [ProtoMember(2)]
        public string GroupDescription
        {
            get { return groupDescription; }
            set { Set(ref groupDescription, value, "GroupDescription"); }
        }

        [DataMember]
        [ProtoMember(3)]
        public TemplateCategory Category
        {
            get { return category; }
            set { Set(ref category, value, "Category"); }
        }

        /// <summary>
        /// Describes the records of type <typeparamref name="TTarget"/> under this template.
        /// </summary>
        public Descriptor Children<TTarget>()
            where TTarget : Record, new()
        {
            return Descriptor.Children<TTarget>(this);
        }
    }
}
