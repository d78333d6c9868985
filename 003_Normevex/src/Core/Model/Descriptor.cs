using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Model
{
    /// <summary>
    /// Describes searches performed by a store... Can describe searches like children of a given
    /// model type, or parents, or has relationship...  This Relationship will define the parameters
    /// by which to query and obtain collections of the specified type...
    /// </summary>
    [DataContract]
    public class Descriptor
    {

        /// <summary>
        /// One is the source record. Queries read its Id or ParentId.
        /// </summary>
        [DataMember]
        public Record One { get; set; }

        /// <summary>
        /// Two is the target type instance. Query dispatches through its Query object.
        /// </summary>
        [DataMember]
        public Record Two { get; set; }

        [DataMember]
        public Normevex.Core.Model.Meta.RelationshipAttribute Relationship { get; set; }


        /// <summary>
        /// Mapping of Relationship types to a Descriptor type that is capable of 
        /// returning result based on the relationship type...
        /// </summary>
        private static readonly Dictionary<Type, Descriptor> Descriptors = new Dictionary<Type, Descriptor>
                                                                          {
                                                                              { typeof(Normevex.Core.Model.Meta.HasAttribute), new HasDescriptor() },
                                                                              { typeof(Normevex.Core.Model.Meta.BelongsToAttribute), new BelongsToDescriptor() },
                                                                              { typeof(Normevex.Core.Model.Meta.ChildrenAttribute), new ChildrenDescriptor() },
                                                                              { typeof(Normevex.Core.Model.Meta.ParentAttribute), new ParentDescriptor() }
                                                                          };

        /// <summary>
        /// Static Factory Constructor to obtain parent relationship descriptor
        /// </summary>
        /// <param name="record"></param>
        /// <returns></returns>
        public static Descriptor Parent(Record @record)
        {
            // Only IChild2 records have a ParentId to follow. Anything else throws.
            if(!(record is IChild2))
                throw new ArgumentException();

            // The target type comes from the Parent attribute on the ParentId property, and it is
            // created with its parameterless constructor.
            var relationship = ((IChild2) record).GetType().GetProperty("ParentId").GetAttribute<Normevex.Core.Model.Meta.ParentAttribute>();
            if (relationship != null)
                return new ParentDescriptor { One = record, Two = (Record)Activator.CreateInstance(relationship.Type) };

            throw new ArgumentException("Missing Parent Attribute");

        }

        /// <summary>
        /// Static factory Constructor to obtain a children relationship descriptor
        /// </summary>
        public static Descriptor Children<TTarget>(Record @record)
            where TTarget : Record, new()
        {
            return new ChildrenDescriptor { One = record, Two = new TTarget() };
        }

        /// <summary>
        /// Static factory Constructor to obtain a 'has' relationship descriptor
        /// </summary>
        public static Descriptor Has<TTarget>(Record @record)
            where TTarget : Record, new()
        {
            return new HasDescriptor { One = record, Two = new TTarget() };
        }

        /// <summary>
        /// Static factory Constructor to obtain a relationship descriptor for all relationships for a record
        /// </summary>
        public static Descriptor Relationships(Record @record)
        {
            return new RelationshipsDescriptor { One = record, Two = new Normevex.Core.Domain.Relationship() };
        }

        /// <summary>
        /// Static factory Constructor to obtain a relationship descriptor for all related children for a record
        /// </summary>
        public static Descriptor RelatedChildren(Record @record)
        {
            return new RelatedChildrenDescriptor { One = record, Two = new Record() };
        }

        /// <summary>
        /// Given to models and the meta attribute (They type of relationship, factory constructor that obtains the correct descriptor...
        /// </summary>
        /// <param name="one"></param>
        /// <param name="two"></param>
        /// <param name="relationship"></param>
        /// <returns></returns>
        public static Descriptor Create(Record one, Record two, Normevex.Core.Model.Meta.RelationshipAttribute relationship)
        {
            // A relationship attribute type with no entry here throws KeyNotFoundException.
            var descriptor = (Descriptor) Descriptors[relationship.GetType()].MemberwiseClone();
            descriptor.One = one;
            descriptor.Two = two;
            descriptor.Relationship = relationship;
            return descriptor;
        }

        /// <summary>
        /// Performs a store query with the provided descriptor and returns results.
        /// </summary>
        /// <param name="repo"></param>
        /// <returns></returns>
        public IEnumerable<Record> Query(SubSonic.Repository.IRepository repo)
        {
            return Two.Query.GetSome(repo, this);
        }

        /// <summary>
        /// Each descriptor must be able to perform the logic of querying the database for the type of
        /// relationship it is capable of querying... 
        /// </summary>
        /// <typeparam name="TTarget"></typeparam>
        /// <param name="repo"></param>
        /// <param name="source"></param>
        /// <param name="target"></param>
        /// <returns></returns>
        public virtual IEnumerable<TTarget> Query<TTarget>(SubSonic.Repository.IRepository repo, Record source, TTarget target) where TTarget : Record, new()
        {
            // The base performs no query and returns null, so subclasses are expected to override
            // it.
            return null;
        }
    }

    /// <summary>
    /// Capable of querying for M:1 relationship types...
    /// </summary>
    public class HasDescriptor : Descriptor
    {
        public override IEnumerable<TTarget> Query<TTarget>(SubSonic.Repository.IRepository repo, Record source, TTarget target)
        {
            var hasAttribute = Relationship as Normevex.Core.Model.Meta.HasAttribute;
            // When Through names a property of the attribute itself, that property's Guid is the
            // target id, and a single lookup by Id is done.
            if(hasAttribute.IsNotNull() && !string.IsNullOrEmpty(hasAttribute.Through) && hasAttribute.HasProperty(hasAttribute.Through))
            {
                var id =  (Guid) hasAttribute.GetProperty(hasAttribute.Through);
                return repo.All<TTarget>().Where(t=>id == t.Id).ToList();
            }
            else
            {
                // Without ThroughAssociation the source's own Id is the parent. Otherwise the Guid
                // is read from the named property on the source. The relationship table is then
                // joined to targets on ChildId.
                var id = (hasAttribute == null || string.IsNullOrEmpty(hasAttribute.ThroughAssociation)) ? source.Id : (Guid) source.GetProperty(hasAttribute.ThroughAssociation);
                return repo.All<Relationship>().Where(r => id == r.ParentId).Join(repo.All<TTarget>(),
                                                                       r => r.ChildId, t => t.Id,
                                                                       (r, t) => t).
                                                                       ToList();
            }
        }
    }

    /// <summary>
    /// Capable of returning a N:1 relationship pair.... ^
    /// </summary>
    public class BelongsToDescriptor : Descriptor
    {
        public override IEnumerable<TTarget> Query<TTarget>(SubSonic.Repository.IRepository repo, Record source, TTarget target)
        {
            //Simple 2-way join...
            //As opposed to the hasAttribute and the "ThroughAttribute...)
            return repo.All<Relationship>().Where(r => source.Id == r.ChildId)
                .Join(repo.All<TTarget>(), 
                r => r.ParentId, t => t.Id, (r, t) => t).ToList();
        }
    }

    /// <summary>
    /// Capable of returning 1:N relationship for the record via it's "ParentId's" correct there-in...
    /// </summary>
    public class ChildrenDescriptor : Descriptor
    {
        public override IEnumerable<TTarget> Query<TTarget>(SubSonic.Repository.IRepository repo, Record source, TTarget target)
        {
            // Every TTarget row is loaded and filtered in memory, and each row must be IChild2 or
            // the cast throws. A null source gives an empty list.
            return repo.All<TTarget>().ToList().Where(r => source.IsNotNull() && ((IChild2)r).ParentId == source.Id).ToList();
        }
    }

    /// <summary>
    /// Capable of obtaining all relationship descriptors for a given record...
    /// </summary>
    public class RelationshipsDescriptor : Descriptor
    {
        public override IEnumerable<TTarget> Query<TTarget>(SubSonic.Repository.IRepository repo, Record source, TTarget target)
        {
            // The record can sit on either side, so both ParentId and ChildId matches are
            // returned.
            var relationships = repo.All<Relationship>().Where(r => source.Id == r.ChildId || source.Id == r.ParentId).ToList();
            foreach (var result in relationships)
            {
                // Only the side opposite the source is loaded from the repository. The source's
                // own side is left as it was.
                result.UseActiveRecord = true;

                /* We don't want the relationship parent or child object to ever be a related store object... 
                 * It must be hydrated w/ new info (Parent or child that represent the relationship)
                 * */
                if (result.ParentId == source.Id)
                {
                    result.Child = result.GetRelatedChild(repo);
                }
                else
                {
                    result.Parent = result.GetRelatedParent(repo);
                }
            }
            return relationships.Cast<TTarget>();
        }
    }

    /// <summary>
    /// Capable of quering all related children for a template...
    /// </summary>
    public class RelatedChildrenDescriptor : Descriptor
    {
        public override IEnumerable<TTarget> Query<TTarget>(SubSonic.Repository.IRepository repo, Record source, TTarget target)
        {
            // Only relationships where the source is the parent are returned, each with its child
            // loaded from the repository.
            var relationships = repo.All<Relationship>().Where(r => source.Id == r.ParentId);
            var relChildren = new List<Record>();
            foreach (var result in relationships)
            {
                result.UseActiveRecord = true;
                result.Child = result.GetRelatedChild(repo);
                relChildren.Add(result);
            }
            return relChildren.ToList().Cast<TTarget>();
        }
    }


    /// <summary>
    /// Capable of obtaining single item...
    /// </summary>
    public class ParentDescriptor : Descriptor
    {
        public override IEnumerable<TTarget> Query<TTarget>(SubSonic.Repository.IRepository repo, Record source, TTarget target)
        {
            var id = ((IChild2)source).ParentId;
            // This always returns one element, which is whatever Single returns for the parent id.
            return new List<TTarget> { repo.Single<TTarget>(id) };

        }
    }
}
