/*
 * Builds the Relationship lists that tie a recip trace to its throw, its cylinder assets, the
 * synchronous waveforms of its channels and a speed reference. It also lists a throw's channels as
 * tuples of channel location, synchronous waveform id, cylinder order and channel kind. Every
 * asset attribute is read through Container.Provider at DateTime.MaxValue. The Append methods
 * return the same list, so calls can be chained. Trace factories start with AppendThrow, add
 * cylinders and waveforms, and finish with a speed relationship, which AppendSpeed finds by
 * scanning the list built so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.CoreDisplay.Factory.Traces
{
    public static class RecipRelationshipExtensions
    {
        /// <summary>
        /// Adds an asset relationship named "Throw" to the throw's asset id. The order attribute is
        /// not used.
        /// </summary>
        public static List<Relationship> AppendThrow(this List<Relationship> that, Location recipThrow)
        {
            that.Append(CreateAssetRelationship(recipThrow.AssetId, "Throw"));
            return that;
        }
        /// <summary>
        /// Gets the waveforms.
        /// </summary>
        /// <param name="recipThrow">The recip throw.</param>
        /// <param name="includeMissingChannels">if set to <c>true</c> [include missing channels].</param>
        /// <returns></returns>
        public static List<Tuple<Location, Guid<IAsset>, int, RecipChannelOptions>> GetWaveforms(this Location recipThrow, bool includeMissingChannels = false, bool cylinderOnly = false)
        {
            // Each tuple holds the channel location (null for a placeholder), its synchronous
            // waveform id, the owning cylinder's order (0 for channels directly under the throw)
            // and the channel kind.
            var waveforms = new List<Tuple<Location, Guid<IAsset>, int, RecipChannelOptions>>();
            foreach (var cylinderOrCrankOrHead in recipThrow.ChildLocations)
            {
                if (cylinderOrCrankOrHead.AssetType == NormevexAFElementType.Cylinder)
                {
                    // The cylinder order attribute is cast straight to int and later chooses
                    // CylinderOne or CylinderTwo and the A/B or C/D waveform references.
                    var order = (int)Container.Provider.GetAttributeValue(cylinderOrCrankOrHead.AssetId, "CylinderOrderProperty",
                        DateTime.MaxValue);
                    foreach (var channelHeadOrCrank in cylinderOrCrankOrHead.ChildLocations)
                    {
                        AddWaveform(channelHeadOrCrank, order, waveforms, includeMissingChannels);
                    }
                }
                else if (!cylinderOnly) //this is a head or crank
                {
                    // Channels directly under the throw never get a placeholder and are not
                    // treated as cylinder channels. If their template has neither Head nor Crank,
                    // they become GenericRecip.
                    AddWaveform(cylinderOrCrankOrHead, 0, waveforms, false, false);
                }
            }

            return waveforms;
        }

        /// <summary>
        /// Channels without a synchronous waveform are dropped without any message. A null channel
        /// adds a placeholder only when includeMissingChannels is set.
        /// </summary>
        private static void AddWaveform(Location channel, int order,List<Tuple<Location, Guid<IAsset>, int, RecipChannelOptions>> waveforms, bool includeMissingChannels, bool isCylinder=true)
        {
            if (channel != null)
            {
                // Head is checked first, so a template containing both words counts as Head. For
                // example, a cylinder child whose template holds "Crank" gives the kind Crank.
                var recipOption = channel.Template.Contains("Head")
                    ? RecipChannelOptions.Head
                    : channel.Template.Contains("Crank") ? RecipChannelOptions.Crank : isCylinder ? RecipChannelOptions.Cylinder : RecipChannelOptions.GenericRecip;
                var syncWaveForm = GetSyncWaveform(channel.AssetId);
                if (syncWaveForm == Guid.Empty)
                    return;
                waveforms.Add(Tuple.Create(channel, syncWaveForm, order, recipOption));
            }
            else if (includeMissingChannels)
            {
                // The placeholder has a null location and an empty waveform id, and it keeps the
                // cylinder's order so it can still be matched to its cylinder.
                waveforms.Add(new Tuple<Location, Guid<IAsset>, int, RecipChannelOptions>(null, Guid<IAsset>.Empty, order, RecipChannelOptions.Head));
            }
        }

        /// <summary>
        /// Item1 must be a real channel, because its template is read.
        /// </summary>
        public static List<Relationship> AppendWaveform(this List<Relationship> that,
            Tuple<Location, Guid<IAsset>, int, RecipChannelOptions> channelWaveformOrder)
        {
            // Head and crank channels get a raw timebase reference chosen by cylinder order and
            // side. Other channels are added only when selected, and use the plain timebase
            // reference.
            if (channelWaveformOrder.Item1.Template.Contains("Head") || channelWaveformOrder.Item1.Template.Contains("Crank"))
            {
                var t = CreateSyncWaveformRelationship(channelWaveformOrder.Item1.AssetId, "waveform", GetDataReference(channelWaveformOrder.Item3, channelWaveformOrder.Item4==RecipChannelOptions.Head));
                var none = Guid.Empty;
                // The relationship is skipped when the channel has no synchronous waveform, since
                // ChildId is then empty.
                if (!none.Equals(t.ChildId))
                    that.Append(t);
            }
            else if (channelWaveformOrder.Item1.IsSelected)
            {
                var t = CreateSyncWaveformRelationship(channelWaveformOrder.Item1.AssetId, "waveform", DataReference.HasTimebaseWaveform);
                var none = Guid.Empty;
                if (!none.Equals(t.ChildId))
                    that.Append(t);
            }
            return that;
        }

        /// <summary>
        /// Order 0 maps to A for crank and B for head. Every other order, negatives included, maps
        /// to C for crank and D for head. For example, order 1 with isHead true gives
        /// HasRawTimebaseWaveformD.
        /// </summary>
        private static Guid GetDataReference(int order, bool isHead)
        {
            var typeid = Guid.Empty;
            switch (order)
            {
                case 0:
                    typeid = isHead
                        ? DataReference.HasRawTimebaseWaveformB
                        : DataReference.HasRawTimebaseWaveformA;

                    break;
                default:
                    typeid = isHead
                        ? DataReference.HasRawTimebaseWaveformD
                        : DataReference.HasRawTimebaseWaveformC;
                    break;
            }
            return typeid;
        }

        public static List<Relationship> AppendWaveforms(this List<Relationship> that, Location recipThrow)
        {
            // Uses the default arguments, so no placeholders are added and channels directly under
            // the throw are included.
            var channels = GetWaveforms(recipThrow);
            foreach (var channelWaveformOrder in channels)
            {
                that.AppendWaveform(channelWaveformOrder);
            }
            // Appended after every waveform, so the speed search starts from the last waveform
            // added.
            that.AppendSpeed();
            return that;
        }

        public static List<Relationship> AppendCylinders(this List<Relationship> that, Location recipThrow)
        {
            // Only children with a non-empty head or crank channel id attribute are linked. Each
            // one is named CylinderOne or CylinderTwo by its order.
            foreach (var cylinder in recipThrow.ChildLocations.Where(HasCylinderPressure))
            {
                var order = (int)Container.Provider.GetAttributeValue(cylinder.AssetId, "CylinderOrderProperty",
                        DateTime.MaxValue);
                AddCylinder(that, cylinder, order, "");
            }
            return that;
        }

        /// <summary>
        /// Links only the first child whose order attribute equals order. The order is read for
        /// every child until a match is found. If nothing matches, the list is left unchanged.
        /// </summary>
        public static List<Relationship> AppendCylinder(this List<Relationship> that, Location recipThrow, int order, string name="")
        {
            foreach (var cylinder in recipThrow.ChildLocations)
            {
                var currentOrder = (int)Container.Provider.GetAttributeValue(cylinder.AssetId, "CylinderOrderProperty",
                        DateTime.MaxValue);
                if (currentOrder != order) continue;
                AddCylinder(that, cylinder, order, name);
                break;
            }
            return that;
        }

        private static void AddCylinder(List<Relationship> that, Location cylinder, int order, string name)
        {
            // For example, order 0 gives "CylinderOne" and order 2 gives "CylinderTwo". A
            // non-empty name replaces either one.
            var relationType = order == 0 ? "CylinderOne" : "CylinderTwo";
            if (!string.IsNullOrEmpty(name))
            {
                relationType = name;
            }
            var t = CreateAssetRelationship(cylinder.AssetId, relationType);
            that.Append(t);
        }

        /// <summary>
        /// Appends RelationshipType.HasAssociatedSpeed.
        /// </summary>
        /// <param name="that">The waveform relationship that doesn't have a relationship.</param>
        /// <returns></returns>
        public static List<Relationship> AppendSpeed(this List<Relationship> that)
        {
            // Searches from the newest relationship back to the oldest and adds the speed
            // reference of the first child asset that has one. At most one speed relationship is
            // added, and nothing is added when no child has one.
            for (var index = that.Count - 1; index >= 0; index--)
            {
                var t = GetSpeedReferenceRelationships(that[index].ChildId);
                if (t != null)
                {
                    that.Append(t);
                    break;
                }
            }

            return that;
        }
        private static Relationship GetSpeedReferenceRelationships(Guid channel)
        {
            //recip channel has speed attribute id.
            var speedReferenceId = Container.Provider.GetAttributeValue((Guid<IAsset>)channel, "Speed Reference ID", DateTime.MaxValue);
            // A missing attribute or an empty id means the child has no speed reference.
            if (speedReferenceId == null || speedReferenceId.Equals(Guid.Empty))
                return null;

            return new Relationship
            {
                Id = Guid.NewGuid(),
                ChildId = (Guid) speedReferenceId,
                RelationshipType = RelationshipTypes.Speed,
                Order = 0,
                TypeId = DataReference.HasAssociatedSpeed,
                Name = "Speed"
            };
        }


        private static Relationship CreateAssetRelationship(Guid assetId, string relationshipName)
        {

            // A new relationship id is made on each call. ParentId stays unset until CreateTrace
            // assigns the trace id.
            return new Relationship
            {
                Id = Guid.NewGuid(),
                ChildId = assetId,
                TypeId = DataReference.HasAsset,
                Order = 0,
                RelationshipType = RelationshipTypes.Asset,
                Name = relationshipName,
                ChildSource = ""
            };
        }

        /// <summary>
        /// A cylinder is checked directly. Any other location counts when at least one of its child
        /// locations passes the same check.
        /// </summary>
        public static bool HasCylinderPressure(this Location that)
        {
            if (that.AssetType == NormevexAFElementType.Cylinder)
                return HasCylinder(that);
            return that.ChildLocations.Any(HasCylinder);
        }

        private static bool HasCylinder(Location cylinder)
        {
            //NOTE: can have head with NULL value
            var head = Container.Provider.GetAttributeValue(cylinder.AssetId, "HeadChannelIdProperty", DateTime.MaxValue);
            var crank = Container.Provider.GetAttributeValue(cylinder.AssetId, "CrankChannelIdProperty", DateTime.MaxValue);
            // True when either the head or the crank channel id attribute holds a non-empty Guid.
            // A null value on one side is allowed.
            if ((head != null && (Guid)head != Guid.Empty) ||
                (crank != null && (Guid)crank != Guid.Empty))
                return true;
            return false;
        }

        private static Relationship CreateSyncWaveformRelationship(Guid channelAssetId, string relationshipName, Guid dataReferenceId)
        {
            // ChildId is empty when the channel has no synchronous waveform, and callers test for
            // this before appending.
            return new Relationship()
            {
                Id = Guid.NewGuid(),
                ChildId = GetSyncWaveform(channelAssetId),
                TypeId = dataReferenceId,
                Order = 0,
                RelationshipType = RelationshipTypes.Asset,
                Name = relationshipName,
                ChildSource = ""
            };
        }

        public static Guid<IAsset> GetSyncWaveform(Guid id)
        {
            var provider = Container.Provider as IProvider;
            // Lists the waveform assets linked to the channel. Their order decides which
            // synchronous waveform is found first.
            var elements = provider.GetGuids((Guid<IAsset>)id, NormevexAFElementType.Waveform);

            //retrieve the first sync waveform
            return elements.FirstOrDefault(wf => Convert.ToBoolean(Container.Provider.GetAttributeValue(wf, "Is Synchronous", DateTime.MaxValue)));
        }
    }
}
