/*
 * Links a measurement to its channel, either for one slot, channel and measurement id or as a
 * set-based query row. GetQuery plugs TheRack in as the loader: it joins active channels, filtered
 * by ChannelTypeId and ModuleId, with their primary measurements. TrimPair groups tags by
 * ModuleId, collects measurement-id pairs per module through GetPairs, and keeps only the tags
 * that belong to a pair.
 */
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using SubSonic.Repository;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Normevex.Core.Domain
{
   [Composite]
   public partial class TagMeasurement : Record
   {
      private Measurement measurement;
      private Channel     channel;

      public TagMeasurement()
      {
         // Rows built by TheRack come through this constructor, so they are set-based.
         IsSetBased = true;
      }

      public TagMeasurement(int slot, int channel, Guid measurementId)
      {
         SlotNumber    = slot;
         ChannelNumber = channel;
         MeasurementId = measurementId;

         // Describes one specific measurement rather than a set.
         IsSetBased = false;
      }

      [DataMember]
      [ProtoMember(2)]
      public Measurement Measurement
      {
         get => measurement;
         set => Set(ref measurement, value);
      }

      [DataMember]
      [ProtoMember(3)]
      public Channel Channel { get => channel; set => channel = value; }

      [DataMember]
      [ProtoMember(4)]
      public string TagName { get; set; }

      [DataMember]
      [ProtoMember(5)]
      public Guid ModuleId { get; set; }

      [DataMember]
      [ProtoMember(6)]
      public Guid RelayId { get; set; }

      [DataMember]
      [ProtoMember(7)]
      public Guid ChannelTypeId { get; set; }

      [DataMember]
      [ProtoMember(8)]
      public int SlotNumber { get; set; }

      [DataMember]
      [ProtoMember(9)]
      public int ChannelNumber { get; set; }

      [DataMember]
      [ProtoMember(10)]
      public bool IsSetBased { get; set; }

      [DataMember]
      [ProtoMember(11)]
      public Guid MeasurementId { get; set; }


      public override IList<Record> GetItems()
      {
         // ToList materializes the query's items into a new list.
         return Query.Items.ToList();
      }

      /// <summary>
      /// TheRack supplies the rows, and the lambda names each row's Measurement as its related
      /// record.
      /// </summary>
      protected override IQueryableRecord GetQuery() => new CustomRecordQuery<TagMeasurement>(this, TheRack, b => new List<Record> {b.Measurement});
      IEnumerable<TagMeasurement> TheRack(IRepository repo)
      {
         // Guid.Empty in ChannelTypeId or ModuleId turns that filter off, so with both empty every
         // active channel qualifies.
         var channels = from c in repo.All<Channel>()
            where (c.TypeId == ChannelTypeId || ChannelTypeId == Guid.Empty)
               && (c.ModuleId == ModuleId || ModuleId == Guid.Empty)
               && c.IsActive
            select c;

         // A channel with two primary measurements yields two rows. ToList runs the repository
         // query before the TagMeasurement objects are built in memory.
         return (from c in channels
            join m in repo.All<Measurement>() on c.Id equals m.ChannelId
            where m.IsPrimary
            select new {c, m})
            .ToList()
            .ConvertAll(r => new TagMeasurement {Measurement = r.m, Channel = r.c});
      }

      public static List<TagMeasurement> TrimPair(IList<TagMeasurement> tags)
      {
         // Distinct ids keep pairing within one module at a time.
         var moduleIds = tags.Select(t => t.ModuleId).Distinct().ToList();
         var pairs     = new List<Tuple<Guid, Guid>>();
         foreach (var moduleId in moduleIds)
         {
            var moduleTags = tags.Where(t => t.ModuleId == moduleId);
            pairs.AddRange(GetPairs(moduleTags));
         }

         // A tag survives if its measurement id is on either side of any pair, so unpaired tags
         // are dropped; every tag needs a non-null Measurement here.
         return tags.Where(t => pairs.Any(p => p.Item1 == t.Measurement.Id || p.Item2 == t.Measurement.Id))
                    .ToList();
      }

      public static List<Tuple<Guid, Guid>> GetPairs(IEnumerable<TagMeasurement> tagsOnSingleModule)
      {
         var pairs    = new List<Tuple<Guid, Guid>>();
         // All channels on the module form the candidate pool for GetPairableChannels.
         var channels = tagsOnSingleModule.ToList().ConvertAll(t => t.Channel);

         foreach (var tag in tagsOnSingleModule)
            if (ChannelType.IsNonXyPairable(tag.channel.TypeId) && tag.channel.Number % 2 == 0)
            {
               //dynamic and counter pairs are at even channel number -> their pair is at odd number
               var pairedItem = tagsOnSingleModule.FirstOrDefault(t =>
                  ChannelType.IsNonXyPairable(t.channel.TypeId) && t.channel.ModuleId == tag.channel.ModuleId &&
                  t.channel.Number == tag.Channel.Number + 1);
               // For example, channel 4 records (its measurement id, channel 5's measurement id);
               // if there is no channel 5, nothing is added.
               if (pairedItem.IsNotNull()) pairs.Add(Tuple.Create(tag.Measurement.Id, pairedItem.Measurement.Id));
            }
            else
            {
               //XY channels are paired as a result of pairability not by ordinal numbers
               var pair = Channel.GetPairableChannels(channels, tag.channel);
               if (pair.Item1.IsNotNull()                                                                                //pair availability
                   && pair.Item2.IsNotNull()
                   && pair.Item1.PairAB    //both can have combination of XY relationship
                   && pair.Item2.PairAB) //so if either of them is AB they are not permitted to be pairs
               {
                  // Only the tag whose channel is Item1 looks up a partner; otherwise the lookup
                  // uses Guid.Empty.
                  var pairedItemId = tag.Channel.Id == pair.Item1.Id ? pair.Item2.Id : Guid.Empty;
                  var pairedItem = tagsOnSingleModule.FirstOrDefault(t => t.Channel.Id == pairedItemId);
                  if (pairedItem.IsNotNull())
                     pairs.Add(new Tuple<Guid, Guid>(tag.Measurement.Id, pairedItem.Measurement.Id));
               }
            }

         // Tuples are (tag measurement id, partner measurement id); the list is empty when nothing
         // pairs.
         return pairs;
      }
   }
}
