/*
 * Reconciles association relationships of one type between tags and groups of type T. It loads
 * every tag, every group and the existing relationships of that type once. For each group the
 * predicate accepts, it plans a relationship from the SourceId of each tag whose TagName matches
 * the group. It marks for deletion any link that no matching tag backs, any link in a rejected
 * group and any link pointing at a group that no longer exists. One store transaction then applies
 * the creations and deletions, with an empty update list.
 */
using System;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using System.Collections.Generic;
using System.Linq;



namespace Normevex.Core.Domain
{


	public class TagGroupBuilder<T> where T : Record, ITagGroup, new()
	{

		private readonly IStore store;
		/// <summary>
		/// Groups failing this predicate lose every relationship of this type, so it decides which
		/// groups are kept in sync.
		/// </summary>
		private readonly Predicate<T> isRelevantGroup;
		private readonly Guid relationshipTypeId;


		public TagGroupBuilder (IStore store, Predicate<T> isRelevantGroup, Guid relationshipTypeId)
		{
			this.store = store;
			this.isRelevantGroup = isRelevantGroup;
			this.relationshipTypeId = relationshipTypeId;
		}
			

		public void UpdateRelationships ()
		{

			var createdRelationships = new List<Record> ();
			var deletedRelationships = new List<Record> ();

			// These snapshots are read once, so new relationships are not seen by later checks in
			// the same run.
			var allTags = store.All<Tag> ().ToList ();
			var allRelationships = store.All<Relationship> ()
				.Where (r => r.TypeId == relationshipTypeId).ToList ();
			var allGroups = store.All<T> ().ToList ();

			//Remove all Relationships that are pointing at a missing Group
			deletedRelationships.Append (
				allRelationships.Where (
					r => allGroups.All (ct => r.ChildId != ct.Id)));

			var relevantGroupChildren = allGroups.Where (ct => isRelevantGroup (ct));

			foreach (var group in relevantGroupChildren)
			{
				var tagsForGroup = allTags.Where (t => t.TagName == group.TagName).ToList ();

				var relationshipsForGroup = allRelationships.Where (r => r.ChildId == group.Id).ToList ();

				//Tags that don't have Relationships in their group

				createdRelationships.Append (
					from tag in tagsForGroup
					where relationshipsForGroup.All (r => r.ParentId != tag.SourceId)
					select new Relationship
					{
						Id = Guid.NewGuid (),
						ParentId = tag.SourceId,
						ChildId = @group.Id,
						RelationshipType = RelationshipTypes.Association,
						TypeId = relationshipTypeId
					});

				// A relationship is kept only if some tag named like the group has its SourceId as
				// the relationship's ParentId.
				deletedRelationships.Append (
					from rel in relationshipsForGroup
					where tagsForGroup.All (t => t.SourceId != rel.ParentId)
					select rel);
			}

			var nonrelevantGroupChildren = allGroups.Where (ct => !isRelevantGroup (ct));

			//Relationships in groups that are no longer relevant
			foreach (var nfc in nonrelevantGroupChildren)
			{
				deletedRelationships.Append (allRelationships.Where (r => r.ChildId == nfc.Id));
			}

			//Transact Relationship Updates
			store.Transaction (createdRelationships, new List<Record>(), deletedRelationships, false);
		}
	}
}
