/*
 * Models a link from a parent record to a child record by id, with a type id, an order, a name and
 * a child source. To resolve the linked records, it looks up the RelationshipType metadata for
 * TypeId, creates an instance of the parent or child type that metadata declares, sets its Id, and
 * queries it against a repository. Property writes go through the inherited Set helper. The
 * factories build fresh instances whose order comes from a TimeSources value, and Clone copies the
 * backing fields directly.
 */
namespace Normevex.Core.Domain
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;

    using Core.Domain.CMS;

    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;
    using Normevex.Core.Model.Meta;

    using ProtoBuf;


    using SubSonic.Repository;
    using SubSonic.SqlGeneration.Schema;

    [Serializable]
    [ProtoContract]
    [DataContract]
    public class Relationship : Record, INavigable, IChild3, IChild2, IParent, ITyped, INamed
    {
        #region Static Fields

        public static readonly Guid HasDualChannel = new Guid("4eb47875-6314-4557-b6d7-213248f268bc");

        public static readonly Guid HasPhase = new Guid("a1d7b682-514c-49ed-a68f-4dd0fb1d9f67");

        public static readonly Guid HasPair = new Guid("b654b029-9900-4f64-8599-f26bbbdc342b");

        public static readonly Guid HasInput = new Guid("87ad4b47-a178-4276-8a6c-1dbd1ba0a1d7");

        public static readonly Guid IsCmsBound = new Guid("858919BB-0B48-4C88-B1BB-9F02C968FBC3");

        public static readonly Guid IsRecipAssociated = new Guid("D2835173-F33A-4C8A-AE72-D5EFD41F681F");

        public static readonly Guid HasFabricatedRecord = new Guid("112ED977-2B16-4909-AD25-5A58FC16634B");
        #endregion

        #region Fields

        /// <summary>
        /// Both ids start as Guid.Empty. No factory sets parentId, so a relationship built by
        /// Create keeps an empty ParentId until a caller assigns one.
        /// </summary>
        private Guid parentId = Guid.Empty;

        private Guid childId = Guid.Empty;

        /// <summary>
        /// Backing field for RelationshipType. Create leaves it at the enum's default, and the two
        /// association factories overwrite it afterwards.
        /// </summary>
        private RelationshipTypes type;

        /// <summary>
        /// The factories store a TimeSources value here as an int, and ToString casts it back to
        /// that enum for display.
        /// </summary>
        private int order;
        private Guid typeId = Guid.Empty;

        /// <summary>
        /// Create always passes its name argument, which defaults to an empty string, so
        /// factory-built instances lose this "Relationship" default unless a name is supplied.
        /// </summary>
        private string name = "Relationship";

        /// <summary>
        /// Starts non-null because ChildSourceBase calls IndexOf on it without a null check.
        /// </summary>
        private string childSource = string.Empty;

        #endregion

        #region Constructors and Destructors
        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<Relationship>(this);
        }

        #endregion

        #region Public Properties

        [DataMember]
        [ProtoMember(1)]
        [Parent(typeof(Record))]
        public Guid ParentId
        {
            get
            {
                return this.parentId;
            }

            set
            {
                // Set receives the property name as a string, so renaming a property also means
                // changing the matching literal.
                this.Set(ref this.parentId, value, "ParentId");
            }
        }

        [DataMember]
        public Record Parent { get; set; }

        [DataMember]
        public Record Child { get; set; }

        [DataMember]
        [ProtoMember(3)]
        public Guid ChildId
        {
            get
            {
                return this.childId;
            }

            set
            {
                this.Set(ref this.childId, value, "ChildId");
            }
        }

        /// <summary>
        ///     Gets or sets the relationship type.
        /// </summary>
        /// <remarks>
        ///     Warning!  Do not rename this property.  SubSonic has special knowledge about this type property to allow
        ///     agggrutination.  I.e. {a;a}
        /// </remarks>
        [DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        [Selection(
            "Meta.CanHaveRelationshipAssociation",
            new object[] { RelationshipTypes.Association, RelationshipTypes.StrongAssociation },
            Where = global::Normevex.Core.Model.ValidationIn.Design)]
        public RelationshipTypes RelationshipType
        {
            get
            {
                return this.type;
            }

            set
            {
                this.Set(ref this.type, value, "RelationshipType");
            }
        }

        /// <summary>
        /// Integer view of RelationshipType. It carries the protobuf member while the enum property
        /// is ProtoIgnore, so protobuf serializes the type through this number. The setter casts
        /// without a range check, so any int is accepted as an enum value.
        /// </summary>
        [IgnoreDataMember]
        [ProtoMember(5)]
        public int RelationshipTypeId
        {
            get => (int)this.RelationshipType;
            set => this.RelationshipType = (RelationshipTypes)value;
        }

        /// <summary>
        /// The natural key pairs Order with ParentId and TypeId at design validation, so Order is
        /// what separates sibling relationships of the same type under one parent.
        /// </summary>
        [DataMember]
        [ProtoMember(6)]
        [NaturalKey(new[] { "ParentId", "TypeId" }, Where = global::Normevex.Core.Model.ValidationIn.Design)]
        public int Order
        {
            get
            {
                return this.order;
            }

            set
            {
                this.Set(ref this.order, value, "Order");
            }
        }

        [DataMember]
        [ProtoMember(7)]
        [ForeignKey(typeof(RelationshipType), Store = Stores.Templates, Where = global::Normevex.Core.Model.ValidationIn.Design)]
        public Guid TypeId
        {
            get
            {
                return this.typeId;
            }

            set
            {
                this.Set(ref this.typeId, value, "TypeId");
            }
        }

        [DataMember]
        [ProtoMember(8)]
        public string Name
        {
            get
            {
                return this.name;
            }

            set
            {
                this.Set(ref this.name, value, "Name");
            }
        }

        #endregion

        #region Public Methods and Operators

        public Record GetRelatedChild(IRepository repository)
        {
            // Looks up the metadata with a probe object that carries only the Id, and returns null
            // if no type is found. Otherwise it needs ChildType to be a Record subclass that
            // Activator can create, or the cast or the creation throws. The new instance gets
            // ChildId and is then queried in the given repository.
            var type = Metadata.Store.Single<RelationshipType>(new RelationshipType { Id = this.TypeId });
            if (type == null)
            {
                return null;
            }

            var related = (Record)Activator.CreateInstance(type.ChildType);
            related.Id = this.ChildId;
            return related.Query.Single(repository);
        }

        /// <summary>
        ///     Gets the parent record as resolved by the child reference and relationship type.
        /// </summary>
        /// <param name="repository">
        ///     The repository.
        /// </param>
        /// <returns>
        ///     The <see cref="Record" />.
        /// </returns>
        public Record GetRelatedParent(IRepository repository)
        {
            // Mirrors GetRelatedChild, but uses ParentType and ParentId instead of the child side.
            var type = Metadata.Store.Single<RelationshipType>(new RelationshipType { Id = this.TypeId });
            if (type == null)
            {
                return null;
            }

            var related = (Record)Activator.CreateInstance(type.ParentType);
            related.Id = this.ParentId;
            return related.Query.Single(repository);
        }

        public override IList<Record> GetBranch(IRepository repository)
        {
            // Returns the child's own branch with this relationship appended. If the child cannot
            // be resolved it returns an empty list, not null.
            var related = this.GetRelatedChild(repository);
            return related != null ? related.GetBranch(repository).Append(this) : new List<Record>();
        }

        public IList<Record> GetParentBranch(IRepository repository)
        {
            // Nothing here checks for null: if GetRelatedParent returns null, the GetBranch call
            // throws NullReferenceException.
            return this.GetRelatedParent(repository).GetBranch(repository);
        }

        public override string ToString()
        {
            string typeEnglish;
            // Uses the English label from DataReference.ReferenceEnglishMap for TypeId, or falls
            // back to the Guid text when the map has no entry.
            if (!DataReference.ReferenceEnglishMap.TryGetValue(this.TypeId, out typeEnglish))
            {
                typeEnglish = this.TypeId.ToString();
            }

            // The result looks like "(parentId : childId : label, Order: X)", where X is the
            // TimeSources member name; an Order with no matching member prints as the number.
            return "(" + this.ParentId + " : " + this.ChildId + " : " + typeEnglish + ", Order: "
                   + ((TimeSources)this.Order).ToString() + ")";
        }

        /// <summary>
        ///     Gets the referenced parent.
        /// </summary>
        /// <returns>
        ///     The <see cref="Record" />.
        /// </returns>
        public Record GetParent()
        {
            // Unlike GetRelatedParent, this uses this.Meta cast to RelationshipType and the
            // record's own Store instead of a repository argument. The cast throws if Meta is some
            // other metadata type.
            if (this.Meta == null)
            {
                return null;
            }

            Record parent = (Record)Activator.CreateInstance(((RelationshipType)this.Meta).ParentType);
            parent.Id = this.parentId;
            return this.Store.Single(parent);
        }

        public bool IsEquivalent(Relationship other)
        {
            // Id, ParentId and Name are left out of the comparison. So two relationships under
            // different parents count as equivalent when type id, child, child source, order and
            // kind all match.
            return other != null && this.TypeId == other.TypeId && this.ChildId == other.ChildId
                   && this.ChildSource == other.ChildSource && this.Order == other.Order
                   && this.RelationshipType == other.RelationshipType;
        }
        #endregion
        [DataMember]
        [ProtoMember(9)]
        public string ChildSource
        {
            get
            {
                return this.childSource;
            }

            set
            {
                this.Set(ref this.childSource, value, "ChildSource");
            }
        }

        public string ChildSourceBase
        {
            get
            {
                // Returns the text before the first CacheId.ConfigurationParameter_Delimiter,
                // using ordinal matching, or the whole string if the delimiter is absent. For
                // example, with delimiter D, "abcDxyz" yields "abc" and "abc" yields "abc".
                var childSourceBase = this.childSource;
                var delimIdx = this.childSource.IndexOf(
                    CacheId.ConfigurationParameter_Delimiter,
                    StringComparison.Ordinal);
                if (delimIdx >= 0)
                {
                    childSourceBase = this.childSource.Remove(delimIdx);
                }

                return childSourceBase;
            }

            set
            {
            }
        }

        #region Relative ID
        /// <summary>
        /// Kept out of both the data contract and SubSonic. With Meta present it joins the display
        /// name and the order, so display name "Input" with Order 2 gives "Input2"; without Meta it
        /// is just "2".
        /// </summary>
        [IgnoreDataMember]
        [SubSonicIgnore]
        public object RelativeId => this.Meta == null ? this.Order.ToString() : this.Meta.DisplayName + this.Order;

        #endregion

        #region Factories
        /// <summary>
        ///     Create a simple Relationship (not association).
        /// </summary>
        /// <param name="childId">
        ///     The child id.
        /// </param>
        /// <param name="typeId">
        ///     The associates type id.
        /// </param>
        ///     <param name="timeSource">
        /// The time sourceEnum.
        /// </param>
        /// <param name="name">
        ///     The relationship name.
        /// </param>
        /// <param name="childSource">
        ///     The source of the child option.
        /// </param>
        /// <returns>
        ///     The <see cref="Relationship" />.
        /// </returns>
        public static Relationship Create(Guid childId, Guid typeId, TimeSources timeSource, string name = "", string childSource = "")
        {
            // Each call generates a new Id. ParentId and RelationshipType stay at their defaults,
            // and Order is the integer value of timeSource.
            return new Relationship
                          {
                              // ReSharper disable once HeapView.ObjectAllocation.Evident
                              Id = Guid.NewGuid(), 
                              Name = name, 
                              TypeId = typeId, 
                              ChildId = childId, 
                              ChildSource = childSource, 
                              Order = (int)timeSource
                          };
        }

        /// <summary>
        /// The create.
        /// </summary>
        /// <param name="childId">
        /// The child id.
        /// </param>
        /// <param name="typeId">
        /// The type id.
        /// </param>
        ///     <param name="timeSource">
        /// The time sourceEnum.
        /// </param>   
        /// <param name="name">
        /// The name.
        /// </param>
        /// <param name="childSource">
        /// The child source.
        /// </param>
        /// <returns>
        /// The <see cref="Relationship"/>.
        /// </returns>
        public static Relationship CreateAssociation(Guid childId, Guid typeId, TimeSources timeSource, string name = "", string childSource = "")
        {
            // Builds a plain relationship through Create and then sets the kind, so the
            // RelationshipType write happens after all the other properties.
            var rel = Create(childId, typeId, timeSource, name, childSource);
            rel.RelationshipType = RelationshipTypes.Association;
            return rel;
        }

        /// <summary>
        /// The create.
        /// </summary>
        /// <param name="childId">
        /// The child id.
        /// </param>
        /// <param name="typeId">
        /// The type id.
        /// </param>
        ///     <param name="timeSource">
        /// The time sourceEnum.
        /// </param>
        /// <param name="name">
        /// The name.
        /// </param>
        /// <param name="childSource">
        /// The child source.
        /// </param>
        /// <returns>
        /// The <see cref="Relationship"/>.
        /// </returns>
        public static Relationship CreateStrongAssociation(Guid childId, Guid typeId, TimeSources timeSource, string name = "", string childSource = "")
        {
            // Same sequence as CreateAssociation, but marks the relationship as StrongAssociation.
            var rel = Create(childId, typeId, timeSource, name, childSource);
            rel.RelationshipType = RelationshipTypes.StrongAssociation;
            return rel;
        }
        #endregion

        public override T Clone<T>()
        {
            // Assigns the backing fields directly, so Set is bypassed. Id is copied, which gives
            // the clone the same identity. Parent and Child are not copied and stay null. The cast
            // throws InvalidCastException when T cannot hold a Relationship.
            return (T)(object)new Relationship
                   {
                       Id = this.Id, 
                       parentId = this.parentId, 
                       childId = this.childId, 
                       type = this.type, 
                       order = this.order, 
                       typeId = this.typeId, 
                       name = this.name, 
                       childSource = this.childSource
                   };
        }
    }
}
