/*
 * Describes a named, indexed placeholder carrying a TemplateId, stored as a Record with
 * DataContract and protobuf mappings. Its parent is found not through TemplateId but through a
 * Relationship record that names this placeholder as its child.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Domain
{
    [DataContract]
    [ProtoContract]
    public class PlaceHolder : Record, INavigable, IChild3, INamed
    {
        private Guid templateId = Guid.Empty;
        private string name = "";
        private PlaceHolderType placeHolderType;
        private int index;

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<PlaceHolder>(this);
        }

        [DataMember]
        [ProtoMember(1)]
        public Guid TemplateId
        {
            get { return templateId; }
            set { Set(ref templateId, value); }
        }

        /// <summary>
        /// The enum itself is excluded from SubSonic and protobuf. PlaceHolderTypeId carries it as
        /// an int under protobuf member 2.
        /// </summary>
        [DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public PlaceHolderType PlaceHolderType
        {
            get { return placeHolderType; }
            set { Set(ref placeHolderType, value); }
        }

        [IgnoreDataMember]
        [ProtoMember(2)]
        public int PlaceHolderTypeId
        {
            get { return (int)PlaceHolderType; }
            set { PlaceHolderType = (PlaceHolderType)value; }
        }

        [DataMember]
        [ProtoMember(3)]
        public int Index
        {
            get { return index; }
            set { Set(ref index, value); }
        }

        [DataMember]
        [ProtoMember(5)]
        public string Name
        {
            get { return name; }
            set { Set(ref name, value); }
        }

        /// <summary>
        /// Distinguishes sibling placeholders by Index; for example, Index 3 gives "PlaceHolder3".
        /// </summary>
        [IgnoreDataMember]
        [SubSonicIgnore]
        public object RelativeId => "PlaceHolder" + Index;

        public Record GetParent()
        {
            // Returns the parent of the first relationship naming this record as child, or null
            // when none exists.
            return Store.All(new Relationship()).FirstOrDefault(rel => rel.ChildId == Id)?.GetParent();
        }
    }
}
