using System;
using System.Linq;
using System.Runtime.Serialization;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Domain
{
    /// <summary>
    /// The kind of a relationship: the record classes it joins. It is the metadata of a
    /// Relationship, found by the relationship's TypeId.
    /// </summary>
    [DataContract]
    [ProtoContract]
    public class RelationshipType : Record, INamed
    {
        #region Relationship type ids

        /// <summary>
        /// Fixed relationship type ids that code compares with stored relationship TypeIds.
        /// </summary>
        public static readonly Guid HasPhaseTypeId = Relationship.HasPhase;
        public static readonly Guid HasCategoryId = new Guid("b3f61ad7-7815-4f04-9aaa-4aea6509f872");
        public static readonly Guid ChannelToContactTypeId = new Guid("9e15d4e4-4565-4622-ae4d-996f1c24485d");
        public static readonly Guid ChannelToTagOrder = new Guid("18d01891-a98f-4739-b23b-106ab0337b02");
        public static readonly Guid ModbusRegisterToTagOrder = new Guid("3eeee63d-269e-47fa-bf10-2345cf0cde74");
        public static readonly Guid ModuleTypeToChannelTemplateId = new Guid("bb3f3ee2-3565-4a49-8289-0a2215c84671");

        #endregion

        private string name = string.Empty;
        private string parentTypeName = string.Empty;
        private string childTypeName = string.Empty;
        private Guid associationInputParentId = Guid.Empty;
        private bool canHaveRelationshipAssociation;
        private int maximum;

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<RelationshipType>(this);
        }

        [DataMember]
        [ProtoMember(1)]
        public string Name
        {
            get { return name; }
            set { Set(ref name, value, "Name"); }
        }

        /// <summary>
        /// The full name of the parent record class.
        /// </summary>
        [DataMember]
        [ProtoMember(2)]
        public string ParentTypeName
        {
            get { return parentTypeName; }
            set { Set(ref parentTypeName, value, "ParentTypeName"); }
        }

        /// <summary>
        /// The full name of the child record class.
        /// </summary>
        [DataMember]
        [ProtoMember(3)]
        public string ChildTypeName
        {
            get { return childTypeName; }
            set { Set(ref childTypeName, value, "ChildTypeName"); }
        }

        /// <summary>
        /// The measurement type whose measurements take association inputs of this kind.
        /// </summary>
        [DataMember]
        [ProtoMember(4)]
        public Guid AssociationInputParentId
        {
            get { return associationInputParentId; }
            set { Set(ref associationInputParentId, value, "AssociationInputParentId"); }
        }

        [DataMember]
        [ProtoMember(5)]
        public bool CanHaveRelationshipAssociation
        {
            get { return canHaveRelationshipAssociation; }
            set { Set(ref canHaveRelationshipAssociation, value, "CanHaveRelationshipAssociation"); }
        }

        /// <summary>
        /// The most association inputs of this kind a measurement can have.
        /// </summary>
        [DataMember]
        [ProtoMember(6)]
        public int Maximum
        {
            get { return maximum; }
            set { Set(ref maximum, value, "Maximum"); }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public Type ParentType
        {
            get { return FindType(ParentTypeName); }
            set { ParentTypeName = value?.FullName ?? string.Empty; }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public Type ChildType
        {
            get { return FindType(ChildTypeName); }
            set { ChildTypeName = value?.FullName ?? string.Empty; }
        }

        /// <summary>
        /// Looks the class up in the loaded assemblies; null when the name is empty or unknown.
        /// </summary>
        private static Type FindType(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                return null;
            }

            return Type.GetType(typeName) ??
                   AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null);
        }
    }
}
