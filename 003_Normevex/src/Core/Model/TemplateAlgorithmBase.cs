using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Channel = Normevex.Core.Domain.Channel;

namespace Normevex.Core.Model
{
    /// <summary>
    /// Template algorithm base will get all the relationship relationships before attempting
    /// to create a template from a given record...  Strategies that override this abstract
    /// base class will attempt to provide specific functionality on how to create or update
    /// a template from an record that has a parent / child relationship with a template
    /// relationship... IE: a workstation with a template composite relationship will be used
    /// to find the template workstation...
    /// </summary>
    public abstract class TemplateAlgorithmBase : ITemplateStrategy
    {
        /// <summary>
        /// Returns a boolean representing whether this strategy appplies to provided relationships
        /// </summary>
        /// <param name="roots"></param>
        /// <returns></returns>
        public abstract bool Applies(IEnumerable<Relationship> roots);

        /// <summary>
        /// Every Strategy must implement CreateTemplate...
        /// </summary>
        /// <param name="root"></param>
        /// <param name="templateStore"></param>
        /// <param name="replaceAllRoots"></param>
        /// <param name="editStore"></param>
        /// <returns></returns>
        public TemplateResult CreateTemplate(ITemplateRoot root, IStore templateStore, bool replaceAllRoots, IStore editStore)
        {
            // Each check throws ArgumentException with its message, so a bad call stops before any
            // store is read. The store check on the root only applies when replaceAllRoots is
            // true, because only then can roots be matched to the edited record.
            PreconditionExtensions.Throws<ArgumentException>(templateStore.IsNull(), "templateStore is null");
            // The root is handled as a Record from here on. An ITemplateRoot that is not a Record
            // fails the next precondition.
            var replacementRoot = root as Record;
            PreconditionExtensions.Throws<ArgumentException>(replacementRoot.IsNull(), "root must be a record");
            PreconditionExtensions.Throws<ArgumentException>(PreconditionExtensions.And(replaceAllRoots, () => replacementRoot.Store.IsNull()), "root store is null");
            var root_relationships = GetTemplateRoots(root.TemplateId, replacementRoot, templateStore);
            // A strategy that does not apply returns null rather than an empty result, so callers
            // must test for null.
            if (!Applies(root_relationships))
                return null;

            // The order matters. Roots are paired with edit records first, then their branches are
            // cloned and re-id'd, and only then are fields copied from the edited record onto the
            // new copies.
            var replacement_roots = GetReplacementRoots(root_relationships, replacementRoot, replaceAllRoots);
            var replacementResult = GetBranchOfRootsAndReassign(replacementRoot, replacement_roots, templateStore);
            PreserveFields(replacement_roots, replacementRoot, editStore);
            return replacementResult;
        }

        /// <summary>
        /// Given List of roots, find branch, and do a id re-map (Guid Re-mapping...)
        /// </summary>
        /// <param name="replacementRoot">The record with the current edit root</param>
        /// <param name="roots"></param>
        /// <param name="templateStore"></param>
        /// <returns></returns>
        protected virtual TemplateResult GetBranchOfRootsAndReassign(Record replacementRoot, IEnumerable<TemplateNode> roots, IStore templateStore)
        {
            var templateResult = new TemplateResult();
            var record_list = templateResult.NewRecords;
            // Record.ReassignIds is called with copy_references set to false.
            const bool copy_references = false;
            // This is keyed by the template id a record had before reassignment. It holds the
            // cloned record, whose Id is replaced with a fresh one by ReassignIds.
            // UpdateAssociations relies on that lookup.
            var cacheForAssociationUpdating = new Dictionary<Guid, Record>();
            foreach (var aRoot in roots)
            {
                // The branch is cloned so that reassigning ids never touches the records held by
                // the template store.
                var branch = templateStore.RetrieveBranch(aRoot.TemplateRoot).Clone();
                // The node is pointed at the clone of its root, so the later re-id and preserve
                // steps act on the copy and not on the stored template.
                aRoot.TemplateRoot = branch.First(r => r.Id == aRoot.TemplateRoot.Id);
                // This is filled before ReassignIds runs, so every key is an old template id. A
                // record that appears in more than one branch keeps the entry from the last
                // branch.
                branch.Each(r =>
                                {
                                    //build a cache of ids for which we may need to update associations... 
                                    //This cache will now contain old id on the template branch as the key, that  
                                    // maps to the new id generated during the remapping...
                                    cacheForAssociationUpdating[r.Id] = r;
                                });

                // When an edit record exists, the template root's id is mapped to the edit
                // record's id. The copy then updates that record instead of creating a new one.
                // With no edit root the list is null and every id is fresh.
                List<Tuple<Guid, Guid>> remapping = (aRoot.EditRoot.IsNotNull() ? new List<Tuple<Guid, Guid>> { new Tuple<Guid, Guid>(aRoot.TemplateRoot.Id, aRoot.EditRoot.Id) } : null);
                record_list.AddRange(Record.ReassignIds(branch, branch, copy_references,
                                                        remapping));


                // The root's classification follows whether it replaced an existing record or was
                // created new.
                if (aRoot.EditRoot != null)
                    templateResult.ExistingRoots.Add(aRoot.TemplateRoot);
                else
                    templateResult.NewRoots.Add(aRoot.TemplateRoot);

            }

            // Localization runs over every new record from all branches, and only after all ids
            // are reassigned.
            LocalizeTemplateNames(record_list);

            //Update all templates with associations...
            UpdateAssociations(cacheForAssociationUpdating);
            return templateResult;
        }

        /// <summary>
        /// Update any association relationships with templates with updated ids....
        /// </summary>
        /// <param name="cacheForAssociationUpdating"></param>
        protected static void UpdateAssociations(Dictionary<Guid, Record> cacheForAssociationUpdating)
        {
            // Only association relationships are rewritten. Their ChildId still holds the template
            // id. When that child was copied in the same run, the lookup returns the copy and its
            // new id replaces the old one. Children outside the copied branches keep their id.
            foreach (var item in cacheForAssociationUpdating)
            {
                var relationship = item.Value as Relationship;
                if (relationship == null)
                    continue;

                if (relationship.RelationshipType == RelationshipTypes.Association || relationship.RelationshipType == RelationshipTypes.StrongAssociation)
                {
                    Record replacement;
                    if (cacheForAssociationUpdating.TryGetValue(relationship.ChildId, out replacement))
                    {
                        relationship.ChildId = replacement.Id;
                    }
                }
            }
        }




        /// <summary>
        /// Gets the localized name for a template given the key from the record's name if it is a 
        /// record that can have a llocalized name. 
        /// </summary>
        /// <param name="templateRecords"></param>
        protected static void LocalizeTemplateNames(List<Record> templateRecords)
        {
            foreach (var record_localize in templateRecords)
            {
                // UseActiveRecord is turned off on every new record, whether or not it has a name.
                record_localize.UseActiveRecord = false;
                var nameRecord = record_localize as INamed;
                if (nameRecord != null)
                    nameRecord.Name = nameRecord.Name.TranslateGeneratedString(true);
            }
        }
        /// <summary>
        /// Gets all roots, and maps a replacement root (if any)
        /// </summary>
        /// <param name="root_relationships"></param>
        /// <param name="replacement_root"></param>
        /// <param name="replace_all_roots"></param>
        /// <returns></returns>
        private IEnumerable<TemplateNode> GetReplacementRoots(IEnumerable<Relationship> root_relationships,
                                                          Record replacement_root, bool replace_all_roots)
        {
            var results = new List<Tuple<Relationship, Record>>();
            foreach (var relationship in root_relationships)
            {
                Record edit_root = null;
                if (replace_all_roots)
                    edit_root = GetReplacementRoot(relationship, replacement_root);

                results.Add(new Tuple<Relationship, Record>(relationship, edit_root));
            }

            // ChildIndex comes from the template relationship's Order. TemplateId comes from the
            // edited root, and the cast assumes that root is an ITemplateRoot.
            var retval = results.ConvertAll(r => new TemplateNode { ChildIndex = r.Item1.Order, TemplateRoot = r.Item1.Child, EditRoot = r.Item2, TemplateId = (replacement_root as ITemplateRoot).TemplateId });
            // Append's return value is discarded, so whether the extra roots reach retval depends
            // on what that extension does with it.
            retval.Append(AdditionalReplacementRoots(retval, replacement_root));
            return retval;
        }


        /// <summary>
        /// Given a listing of items, and a source root, preserve fields....
        /// </summary>
        /// <param name="replacement_roots"></param>
        /// <param name="replacement_root"></param>
        /// <param name="editStore"></param>
        /// <returns></returns>
        private void  PreserveFields(IEnumerable<TemplateNode> replacement_roots, Record replacement_root, IStore editStore)
        {

            foreach (var root in replacement_roots)
            {
                var template_root = root.TemplateRoot as ITemplateRoot;
                if (template_root != null)
                {
                    // The edited record is stamped with the template id before its fields are
                    // preserved.
                    if (root.EditRoot != null)
                        (root.EditRoot as ITemplateRoot).TemplateId = root.TemplateId;

                    // The copy receives the source record that PreserveField selects, which is the
                    // edited root by default. It also receives the full root list, so one root can
                    // read values from its sibling roots.
                    template_root.PreserveFields(root.ChildIndex, root.EditRoot, PreserveField(root, replacement_root, replacement_roots, editStore), replacement_roots, editStore);

                }
            }
        }

        protected virtual Record PreserveField(TemplateNode root, Record replacement_root, IEnumerable<TemplateNode> replacement_roots, IStore editStore)
        {
            return replacement_root;
        }

        /// <summary>
        /// Allows an algorithm to suggest additional replacement roots... Example is a Channel
        /// that might have ansiliary Channels (Such as a compare or difference channel...)
        /// </summary>
        /// <param name="currentRoots"></param>
        /// <param name="replacementRoot"></param>
        /// <returns></returns>
        protected IEnumerable<TemplateNode> AdditionalReplacementRoots(IEnumerable<TemplateNode> currentRoots, Record replacementRoot)
        {
            var results = new List<TemplateNode>();
            // Only Channel roots can bring in extra roots, namely their dual channels. Any other
            // type gets an empty list.
            if (!(replacementRoot is Channel))
                return results;

            var related_children = new List<Relationship>();
            foreach (var item in currentRoots)
            {
                if (item.EditRoot.IsNotNull())
                {
                    var relationships = replacementRoot.Store.GetSome<Relationship>(Descriptor.Relationships(new Record { Id = item.EditRoot.Id }));
                    // Only dual-channel links are kept. Duplicates are removed by the concatenated
                    // parent and child id.
                    var duals = relationships.Where(result => result.TypeId == Relationship.HasDualChannel).DistinctBy(result => result.ParentId.ToString() + result.ChildId.ToString());
                    // The result of Append is not assigned here.
                    related_children.Append(duals);
                }
            }
            foreach (var item in related_children)
            {

                Channel replacedChannel;
                Record found;
                // The side that was filled in by the relationship query is used to find that
                // channel's default template.
                if (item.Child.IsNotNull())
                {
                    found = Client.Helpers.All.AllStores[Stores.Templates].Single<Record>((item.Child as ITemplateRoot).GetDefaultTemplateQuery());
                    replacedChannel = item.Child as Channel;
                }
                else
                {
                    found = Client.Helpers.All.AllStores[Stores.Templates].Single<Record>((item.Parent as ITemplateRoot).GetDefaultTemplateQuery());
                    replacedChannel = item.Parent as Channel;
                }
                // A dual channel becomes a root only when no current root already edits it and a
                // default template exists. Its channel number becomes the child index.
                if (currentRoots.Any(cr => cr.EditRoot != null && cr.EditRoot.Id == replacedChannel.Id) == false && found.IsNotNull())
                    results.Add(new TemplateNode { ChildIndex = replacedChannel.Number, EditRoot = replacedChannel, TemplateRoot = found, TemplateId = (found as ITemplateRoot).TemplateId });



            }
            return results;
        }

        /// <summary>
        /// Simply return all parents of type templates for on a given record...
        /// </summary>
        /// <param name="templateId"></param>
        /// <param name="root"></param>
        /// <param name="templateStore"></param>
        /// <returns></returns>
        protected virtual IEnumerable<Relationship> GetTemplateRoots(Guid templateId, Record root, IStore templateStore)
        {
            // These are the children of the template record. Only relationships whose type is
            // Template count as roots.
            var all_relationships = templateStore.GetSome<Relationship>(Descriptor.RelatedChildren(new Record { Id = templateId }));
            return all_relationships.Where(r => r.RelationshipType == RelationshipTypes.Template);
        }

        /// <summary>
        /// If root relationship could be replaced...
        /// </summary>
        /// <param name="templateRelationship"></param>
        /// <param name="replacementRoot"></param>
        /// <returns></returns>
        protected virtual Record GetReplacementRoot(Relationship templateRelationship, Record replacementRoot)
        {
            // Only a template child of the same runtime type at order 0 is paired with the edited
            // record. Every other root gets a new record.
            return (templateRelationship.Child.GetType() == replacementRoot.GetType()) && templateRelationship.Order == 0 ? replacementRoot : null;
        }

    }
}
