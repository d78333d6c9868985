/*
 * Keeps asset attributes and the location store in step as attribute items change. Callers get an
 * asset's attributes through GetAssetAttributes and hook each attribute's items to OnChange with
 * AttachAttributeChangeNotification. From then on, every property change on a hooked item can save
 * the attribute through the provider. It also adds, updates or deletes the matching locations in
 * the store, depending on whether the attribute is selected. DetachAttributeChangeNotification
 * undoes the hook.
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

namespace Normevex.Client.CMS.ViewModels
{
    public partial class AssetAttributesViewModel : Core.Client.ViewModel
     {
        #region Fields
        public const string AssetAttributesViewModelName = "AssetAttributes";

        /// <summary>
        /// Supplies attributes, saves edited ones, and resolves the parent and path used when a new
        /// location is built.
        /// </summary>
        private readonly IProvider attributeProvider;
        private readonly IStore locationStore;

        #endregion

        #region Initialization

        public AssetAttributesViewModel(IProvider attributeProvider, IStore locationStore)
        {
            NameId = AssetAttributesViewModelName;
            this.attributeProvider = attributeProvider;
            this.locationStore = locationStore;
        }

        protected override void LoadData()
        {
            /*no-op*/
        }

        protected override void ClearData()
        {
            /*no-op*/
        }

        #endregion

        #region Properties
        /// <summary>
        /// When an <see cref="AssetAttribute"/> is Selected, a new location is added to the <see cref="Location"/>Store
        /// </summary>
        private void OnChange(object sender, PropertyChangedEventArgs args)
        {
            var attribute = sender as AssetAttribute;
            if (attribute == null)
                return;

            // Only a change to a property other than IsSelected on a writable attribute is saved;
            // selection changes alone never reach the provider.
            if (args.PropertyName != "IsSelected" && !attribute.IsReadOnly)
                attributeProvider.SetAttribute(attribute);

            // Location syncing runs on every change, not only on IsSelected changes, so editing a
            // selected attribute's value also refreshes its location.
            if (attribute.IsSelected)
            {
                var existingLocation = locationStore.All(new Location()).FirstOrDefault(loc => DoesAssetMatchLocation(attribute, loc));
                if (existingLocation != null)
                {
                    existingLocation.IsSelected = attribute.IsSelected;
                    locationStore.Update(existingLocation);
                }
                else
                {
                    // GetParent takes the id by ref, so the id is reloaded from ParentId
                    // afterwards so that GetPath starts from the attribute's parent and not from
                    // whatever GetParent left in the variable.
                    var assetId = attribute.ParentId;
                    var parentId = attributeProvider.GetParent(ref assetId);
                    assetId = attribute.ParentId;
                    var path = attributeProvider.GetPath(ref assetId, true);

                    var newLocation = new Location
                    {
                        Id = Guid.NewGuid(),
                        AssetId = attribute.ParentId,
                        AssetType = NormevexAFElementType.Plot,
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
                // Every matching location is removed, so duplicates left in the store are all
                // cleared in one step.
                var existingLocation = locationStore.All(new Location()).Where(loc => DoesAssetMatchLocation(attribute, loc));
                if (existingLocation.Any())
                    locationStore.DeleteMany(existingLocation);
            }
        }

        #endregion

        #region Methods

        public IList<AssetAttribute> GetAssetAttributes(in Guid<IAsset> assetId)
        {
            // Results are sorted by DisplayName, and this order carries through to any filtered
            // list a caller builds from them.
            return attributeProvider.GetAttributes(in assetId).OrderBy(a => a.DisplayName).ToList();
        }

        public void DetachAttributeChangeNotification(AssetAttribute attribute)
        {
            // Each call removes one subscription per item, matching one earlier Attach call.
            foreach (var item in attribute.GetItems())
            {
                item.PropertyChanged -= OnChange;
            }
        }

        public void AttachAttributeChangeNotification(AssetAttribute attribute)
        {
            foreach (var item in attribute.GetItems())
            {
                // Attaching twice subscribes twice, and OnChange then runs once per subscription
                // for each change.
                item.PropertyChanged += OnChange;
            }
        }

        #endregion
    }
}
