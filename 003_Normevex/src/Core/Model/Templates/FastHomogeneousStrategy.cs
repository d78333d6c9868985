/*
 * Instantiates segmented-measurement templates. It applies when several roots share one child type
 * and hang off one of two configured template parent ids. It clones the whole branch of the
 * template channel that holds the first root's measurement and points each node at its cloned
 * root. It then reassigns ids, mapping the template channel to the replacement measurement's
 * channel. The cloned measurements, set points, relationships, segment ranges and band passes are
 * returned as new records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Extensions;
using Normevex.Core.Domain;
using Normevex.Core.Interfaces;
using Channel = Normevex.Core.Domain.Channel;
using Measurement = Normevex.Core.Domain.Measurement;
using Normevex.Core.Model;

namespace Normevex.Core.Model.Templates
{
    public class FastHomogeneousStrategy : TemplateAlgorithmBase
    {
        public override bool Applies(IEnumerable<Relationship> roots)
        {
            return roots.Count() > 1 &&
                   roots.All(
                       r =>
                       r.Child.GetType() ==
                       roots.First().Child.GetType()) &&
                   (roots.First().ParentId == ConfigurationRetrieve.ADDABLE_36_SEGMENTS_ACCEL_MEASUREMENT_TEMPLATE_ID ||
                    roots.First().ParentId == ConfigurationRetrieve.ADDABLE_8_SEGMENTS_RV_MEASUREMENT_TEMPLATE_ID);
        }

        protected override TemplateResult GetBranchOfRootsAndReassign(Record replacementRoot, IEnumerable<TemplateNode> roots, IStore templateStore)
        {
            var result = new TemplateResult();
            var newRecords = result.NewRecords;


            // for association updates, we make a cache of the old id to see what it becomes when it gets new id
            var cacheForAssociationUpdating = new Dictionary<Guid, Record>();

            // An empty result comes back when the first node is null or when its measurement's
            // channel is not found in the template store.
            if(roots.First().IsNull())
            {
                return result;
            }

            var firstSegmentedMeasurement = roots.First().TemplateRoot as Measurement;
            var templateChannel = templateStore.All(new Channel()).FirstOrDefault(ch => ch.Id == firstSegmentedMeasurement.ChannelId);



            if (templateChannel.IsNull())
            {
                return result;
            }

            var measAndSegmentsOnTemplateChannel = templateStore.RetrieveBranch(templateChannel).Clone();

            measAndSegmentsOnTemplateChannel.Each(rec => cacheForAssociationUpdating[rec.Id] = rec);

            // assign the new segmented measurements to the node.templateRoot, and add it to result.NewRoots
            foreach (var node in roots)
            {
                // just cloned, so simple ref can be assigned
                node.TemplateRoot = measAndSegmentsOnTemplateChannel
                        .First(r => r.Id == node.TemplateRoot.Id);
                // First throws if a root's id is absent from the cloned branch, so every root must
                // sit on the template channel.
                result.NewRoots.Add(node.TemplateRoot);
            }

            var channelMappinglist = new List<System.Tuple<Guid, Guid>>();
            // Only a Measurement replacement maps the template channel to its own channel; any
            // other replacement passes an empty mapping list.
            if (replacementRoot is Measurement)
            {
                channelMappinglist.Add(System.Tuple.Create(templateChannel.Id, (replacementRoot as Measurement).ChannelId));
            }


            var reassignedRecords = Record.ReassignIds(measAndSegmentsOnTemplateChannel,
                                                  measAndSegmentsOnTemplateChannel, channelMappings: channelMappinglist);


            // The template channel and any other record types from the branch are left out of
            // NewRecords.
            newRecords.AddRange(reassignedRecords.Where(rec => rec is Measurement || rec is SetPoint || rec is Relationship || rec is SegmentRange || rec is BandPass).ToList());
            

            // Cleanup base data                      
            LocalizeTemplateNames(newRecords);

            // update the association tree using the new ids that were assigned
            UpdateAssociations(cacheForAssociationUpdating);

            return result;
        }
    }
}
