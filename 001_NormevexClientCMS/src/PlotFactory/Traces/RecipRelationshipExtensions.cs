/*
 * Builds the relationship lists that tie a reciprocating-throw trace to its throw asset,
 * cylinders, synchronous waveforms and speed reference. GetWaveforms walks the throw's children
 * and their cylinder children, collecting each channel that has a synchronous waveform together
 * with its cylinder order and channel kind. The Append* extensions each return the same list, so
 * callers can chain them, and AppendSpeed reads the entries already in that list. Attribute values
 * and child waveforms are read through Container.Provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Client.CMS.PlotFactory.Traces
{
    public static class RecipRelationshipExtensions
    {
        /// <summary>
        /// Links the throw asset itself under the relationship name "Throw".
        /// </summary>
        public static List<Relationship> AppendThrow (this List<Relationship> that, Location recipThrow)
        {
            that.Append (CreateAssetRelationship (recipThrow.AssetId, "Throw"));
            return that;
        }

        ///<summary>
        /// Gets tuple of asset, synchronous waveform, cylinder order, and channel option for each waveform channel under recipThrow and its cylinders.
        ///</summary>
        public static List<Tuple<Location, Guid<IAsset>, int, RecipChannelOptions>> GetWaveforms (this Location recipThrow, bool includeMissingChannels = false, bool cylinderOnly = false)
        {
            var waveforms = new List<Tuple<Location, Guid<IAsset>, int, RecipChannelOptions>> ();
            foreach (var child in recipThrow.ChildLocations)
            {
                // A cylinder config child supplies its own order, and its channels are read one
                // level deeper; if the order attribute is not an int, the whole cylinder is
                // skipped.
                if (child.AssetType == NormevexAFElementType.NormevexCylinderConfig)
                {
                    var orderProp = Container.Provider.GetAttributeValue (child.AssetId, "CylinderOrderProperty");
                    if (orderProp is int order)
                    {
                        foreach (var cylinderChild in child.ChildLocations)
                        {
                            AddWaveform (cylinderChild, order, waveforms, includeMissingChannels);
                        }
                    }
                }
                else if (!cylinderOnly)
                {
                    AddWaveform (child, 0, waveforms, false, false);
                }
            }

            return waveforms;
        }

        private static void AddWaveform (Location asset, int order, List<Tuple<Location, Guid<IAsset>, int, RecipChannelOptions>> waveforms, bool includeMissingChannels, bool isCylinder = true)
        {
            if (asset != null)
            {
                // The template is tested for "Head" before "Crank", so a template containing both
                // is classed as Head; only a cylinder channel that matches neither falls back to
                // Cylinder.
                var channelOption = asset.Template.Contains ("Head") ? RecipChannelOptions.Head : asset.Template.Contains ("Crank") ? RecipChannelOptions.Crank : isCylinder ? RecipChannelOptions.Cylinder : RecipChannelOptions.Other;
                var waveformSynced = RecipRelationshipExtensions.GetSyncWaveform (asset.AssetId);

                // Channels with no synchronous waveform are dropped, so every real entry in the
                // result has a non-empty waveform id.
                if (waveformSynced == Guid.Empty)
                {
                    return;
                }

                waveforms.Add (Tuple.Create (asset, waveformSynced, order, channelOption));
            }
            else if (includeMissingChannels)
            {
                waveforms.Add (Tuple.Create ((Location)null, Guid<IAsset>.Empty, order, RecipChannelOptions.Head));
            }
        }

        /// <summary>
        /// Head and crank channels get a raw timebase reference that depends on cylinder order and
        /// on whether the entry is Head. Any other channel is linked only when selected. Nothing is
        /// appended when the channel has no synchronous waveform.
        /// </summary>
        public static List<Relationship> AppendWaveform (this List<Relationship> that, Tuple<Location, Guid<IAsset>, int, RecipChannelOptions> channelWaveformOrder)
        {
            Relationship waveform;
            if (channelWaveformOrder.Item1.Template.Contains ("Head") || channelWaveformOrder.Item1.Template.Contains ("Crank"))
            {
                waveform = CreateSyncWaveformRelationship (channelWaveformOrder.Item1.AssetId, "waveform", GetDataReference (channelWaveformOrder.Item3, channelWaveformOrder.Item4 == RecipChannelOptions.Head));
                if (!Guid.Empty.Equals (waveform.ChildId))
                {
                    that.Append (waveform);
                }
            }
            else if (channelWaveformOrder.Item1.IsSelected)
            {
                waveform = CreateSyncWaveformRelationship (channelWaveformOrder.Item1.AssetId, "waveform", DataReference.HasRecipTimebaseWaveform);
                if (!Guid.Empty.Equals (waveform.ChildId))
                {
                    that.Append (waveform);
                }
            }
            return that;
        }

        /// <summary>
        /// Maps order and head/crank to a reference: order 0 gives B for head and A for crank, and
        /// any other order, such as 1 or 5, gives D for head and C for crank.
        /// </summary>
        private static Guid GetDataReference (int order, bool isHead)
        {
            switch (order)
            {
                case 0: return isHead ? DataReference.HasRawTimebaseWaveformB : DataReference.HasRawTimebaseWaveformA;

                default: return isHead ? DataReference.HasRawTimebaseWaveformD : DataReference.HasRawTimebaseWaveformC;
            }
        }

        /// <summary>
        /// Uses the default GetWaveforms options, so missing channels are not listed and direct
        /// throw channels are included, then adds one speed relationship at the end.
        /// </summary>
        public static List<Relationship> AppendWaveforms (this List<Relationship> that, Location recipThrow)
        {
            foreach (var channelWaveformOrder in GetWaveforms (recipThrow))
            {
                AppendWaveform (that, channelWaveformOrder);
            }

            AppendSpeed (that);

            return that;
        }

        public static List<Relationship> AppendCylinders (this List<Relationship> that, Location recipThrow)
        {
            foreach (var cylinder in recipThrow.ChildLocations.Where (HasCylinderPressure))
            {
                // The value is unboxed straight to int here, unlike the pattern-matched reads in
                // GetWaveforms and AppendCylinder.
                var order = (int)Container.Provider.GetAttributeValue (cylinder.AssetId, "CylinderOrderProperty");
                AddCylinder (that, cylinder, order, "");
            }

            return that;
        }

        /// <summary>
        /// Only the first child whose order equals the requested one is linked; if none match, the
        /// list is returned unchanged.
        /// </summary>
        public static List<Relationship> AppendCylinder (this List<Relationship> that, Location recipThrow, int order, string name = "")
        {
            foreach (var cylinder in recipThrow.ChildLocations)
            {
                var orderProp = Container.Provider.GetAttributeValue (cylinder.AssetId, "CylinderOrderProperty");
                if (orderProp is int cylOrder)
                {
                    if (cylOrder == order)
                    {
                        RecipRelationshipExtensions.AddCylinder (that, cylinder, order, name);
                        break;
                    }
                }
            }
            return that;
        }

        private static void AddCylinder (List<Relationship> that, Location cylinder, int order, string name)
        {
            // Order 0 gives "CylinderOne" and every other order gives "CylinderTwo" unless a
            // non-empty name overrides it.
            var relationshipName = order == 0 ? "CylinderOne" : "CylinderTwo";
            if (!string.IsNullOrEmpty (name))
            {
                relationshipName = name;
            }

            var cylinderPressure = CreateAssetRelationship (cylinder.AssetId, relationshipName);
            that.Append (cylinderPressure);
        }

        /// <summary>
        /// Scans from the last relationship backwards and stops at the first child with a speed
        /// reference, so at most one speed relationship is added, taken from the most recently
        /// appended entry that has one.
        /// </summary>
        public static List<Relationship> AppendSpeed (this List<Relationship> that)
        {
            for (var i = that.Count - 1; i >= 0; i--)
            {
                var speedReference = GetSpeedReferenceRelationships (Guid<IAsset>.FromRaw (that[i].ChildId));
                if (speedReference != null)
                {
                    that.Append (speedReference);
                    break;
                }
            }

            return that;
        }

        private static Relationship GetSpeedReferenceRelationships (in Guid<IAsset> channel)
        {
            // A missing or empty "Speed Reference ID" means the channel has no speed relationship
            // and yields null.
            var id = Container.Provider.GetAttributeValue (channel, "Speed Reference ID");
            if (id == null || id.Equals (Guid.Empty))
            {
                return null;
            }

            return new Relationship
            {
                Id = Guid.NewGuid (),
                ChildId = (Guid)id,
                RelationshipType = RelationshipTypes.Speed,
                Order = 0,
                TypeId = DataReference.HasAssociatedSpeed,
                Name = "Speed"
            };
        }

        private static Relationship CreateAssetRelationship (Guid assetId, string relationshipName)
        {
            return new Relationship
            {
                Id = Guid.NewGuid(),
                ChildId = assetId,
                TypeId = DataReference.HasAsset,
                Order = 0,
                RelationshipType = RelationshipTypes.Association,
                Name = relationshipName,
                ChildSource = ""
            };
        }

        /// <summary>
        /// For an asset that is not a cylinder config, such as a throw, this is true when any child
        /// reports a head or crank channel; a cylinder config is checked directly.
        /// </summary>
        public static bool HasCylinderPressure (this Location that)
        {
            if (that.AssetType != NormevexAFElementType.NormevexCylinderConfig)
            {
                return that.ChildLocations.Any (HasCylinder);
            }

            return HasCylinder (that);
        }

        private static bool HasCylinder (Location cylinder)
        {
            var head = Container.Provider.GetAttributeValue (cylinder.AssetId, "HeadChannelIdProperty");
            var crank = Container.Provider.GetAttributeValue (cylinder.AssetId, "CrankChannelIdProperty");
            // && binds tighter than ||, so this is true when either the head id or the crank id is
            // present and non-empty.
            if (head != null && (Guid)head != Guid.Empty || crank != null && (Guid)crank != Guid.Empty)
            {
                return true;
            }

            return false;
        }

        private static Relationship CreateSyncWaveformRelationship (in Guid<IAsset> channelAssetId, string relationshipName,
                                                                    Guid dataReferenceId)
        {
            return new Relationship
            {
                Id = Guid.NewGuid (),
                ChildId = GetSyncWaveform (channelAssetId),
                TypeId = dataReferenceId,
                Order = 0,
                RelationshipType = RelationshipTypes.Association,
                Name = relationshipName,
                ChildSource = ""
            };
        }

        /// <summary>
        /// Returns the first waveform data child whose "Is Synchronous" attribute converts to true,
        /// or the default id when none does. Callers test that default against Guid.Empty.
        /// </summary>
        public static Guid<IAsset> GetSyncWaveform (in Guid<IAsset> id)
        {
            var waveforms = Container.Provider.GetGuids (id, NormevexAFElementType.NormevexWaveformData);

            return waveforms.FirstOrDefault (wf => Convert.ToBoolean (Container.Provider.GetAttributeValue (wf, "Is Synchronous")));

        }
    }
}
