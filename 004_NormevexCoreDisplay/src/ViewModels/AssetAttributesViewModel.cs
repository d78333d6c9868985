/*
 * Connects an asset's attributes to a store of Location records. GetAssetAttributes fetches the
 * attributes sorted by display name, and AttachAttributeChangeNotification subscribes OnChange to
 * a record's child items. When a child's property changes, OnChange writes the attribute back
 * through the provider, unless the change is only to IsSelected or the attribute is read-only. It
 * then keeps the location store in step with the selection: a selected attribute gets a matching
 * Location added or updated, and a deselected one has its matching Locations deleted.
 * DoesAssetMatchLocation decides what counts as a match.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Normevex.Core.Client;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.CoreDisplay.ViewModels
{
    using Core;
    using Core.Domain.CMS;
    using Core.Extensions;

    public class AssetAttributesViewModel : ViewModel
    {
        public const string AssetAttributesVMName = "AssetAttributes";
        public AssetAttributesViewModel(IProvider attribute_provider, IStore location_store)
        {
            NameId = AssetAttributesVMName;
            this.attributeProvider = attribute_provider;
            locationStore = location_store;
        }

        protected override void LoadData()
        {
        }

        protected override void ClearData()
        {
        }

        /// <summary>
        /// Returns a fresh list ordered by DisplayName, so callers may add to it or clear it
        /// without affecting what the provider returned.
        /// </summary>
        public IList<AssetAttribute> GetAssetAttributes(Guid asset_id)
        {
            var attributes = new List<AssetAttribute>();
            var val = attributeProvider.GetAttributes((Guid<IAsset>)asset_id).OrderBy(a => a.DisplayName);
            if (!val.IsNull())
            {
                foreach (var attribute in val)
                {
                    attributes.Add(attribute);
                }
            }
            return attributes;
        }

        /// <summary>
        /// Must be given the same record that was attached. Each += made by
        /// AttachAttributeChangeNotification needs a matching -= here, or OnChange keeps running
        /// for those items.
        /// </summary>
        public void DetachAttributeChangeNotification(Record record)
        {
            foreach (var child in record.GetItems())
            {
                child.PropertyChanged -= OnChange;
            }
        }

        /// <summary>
        /// Only the record's child items are subscribed, not the record itself. Attaching the same
        /// record twice registers OnChange twice, so every change would be handled twice.
        /// </summary>
        public void AttachAttributeChangeNotification(Record record)
        {
            foreach (var child in record.GetItems())
            {
                child.PropertyChanged += OnChange;
            }
        }

        /// <summary>
        /// A location stands for an attribute through the parent asset id and the key. For example,
        /// an attribute with ParentId P and Key "Flow" matches a Location of type Attribute whose
        /// AssetId is P and whose Description is "Flow".
        /// </summary>
        public bool DoesAssetMatchLocation(AssetAttribute att, Location loc)
        {
            return (loc.AssetType == NormevexAFElementType.Attribute && loc.AssetId == att.ParentId && loc.Description == att.Key);
        }

        private void OnChange(object sender, PropertyChangedEventArgs args)
        {
            if (sender is AssetAttribute)
            {
                var attribute = (AssetAttribute)sender;
                // A change to IsSelected is selection state only and is not written back, and
                // read-only attributes are never written.
                if (args.PropertyName != nameof(AssetAttribute.IsSelected) && !attribute.IsReadOnly)
                {
                    attributeProvider.SetAttribute(sender as AssetAttribute);
                }

                // This branch runs on every property change of a selected attribute, not only when
                // IsSelected flips, so the matching location is refreshed each time.
                if (attribute.IsSelected)
                {
                    // If we don't have this particular attribute in our location store, add it.
                    // Otherwise, just update the existing one.

                    // Store this attribute in our collection of locations.
                    // This allows us to track this attribute in SPC if needed.
                    var location = locationStore.All(new Location()).FirstOrDefault(loc => DoesAssetMatchLocation(attribute, loc));
                    // Only the first match is updated, and IsSelected is the only value copied
                    // onto it.
                    if (location.IsNotNull())
                    {
                        location.IsSelected = attribute.IsSelected;
                        locationStore.Update(location);
                    }
                    else
                    {
                        // Parent and path are looked up from the attribute's ParentId, so the new
                        // location records where its asset sits.
                        var parentId = attributeProvider.GetParent(attribute.ParentId);
                        var path = attributeProvider.GetPath(attribute.ParentId);
                        var newLocation = new Location
                        {
                            Id = Guid.NewGuid(),
                            AssetId = attribute.ParentId,
                            AssetType = NormevexAFElementType.Attribute,
                            ParentId = parentId,
                            IsSelected = attribute.IsSelected,
                            Path = path,
                            Name = attribute.DisplayName,
                            Description = attribute.Key,
                        };
                        locationStore.Add(newLocation);
                    }
                }
                else
                {
                    // User is no longer interested in tracking this attribute in SPC.
                    // Remove it from our locationStore.
                    var locations = locationStore.All(new Location()).Where(loc => DoesAssetMatchLocation(attribute, loc));
                    // All matching locations are removed, not just the first one.
                    if (locations.Count() > 0)
                        locationStore.DeleteMany(locations);
                }
            }
        }

        private readonly IProvider attributeProvider;
        private readonly IStore locationStore;
    }
}
