/*
 * Lists rolling-element bearings from the asset database store, with a ManufacturerAndType label
 * built for each one. It also keeps a placeholder row that stands for the owner bearing's
 * AssetDBId whenever the store has no bearing with that Id. The placeholder is checked after each
 * load and each time the owner's AssetDBId changes, and it is inserted at the top of the list or
 * removed as needed.
 */
namespace Normevex.Core.Client
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using Domain.CMS;
    using Extensions;
    using Interfaces;
    using Model;

    /// <summary>
    /// Defines the <see cref="AvailableRollingElementBearingTypes" />
    /// </summary>
    public class AvailableRollingElementBearingTypes : ViewModel<RollingElementBearing>
    {
        /// <summary>
        /// Defines the unassignedChannelId.
        /// </summary>
        private readonly string unassignedChannelId;

        /// <summary>
        /// Defines the ownerBearing.
        /// </summary>
        private readonly RollingElementBearing ownerBearing;

        /// <summary>
        /// Defines the storeAssetDatabase.
        /// </summary>
        private readonly IStore storeAssetDatabase;

        /// <summary>
        /// Initializes a new instance of the <see cref="AvailableRollingElementBearingTypes"/> class.
        /// </summary>
        /// <param name="name">The name<see cref="string"/>.</param>
        /// <param name="storeAssetDatabase">The storeAssetDatabase<see cref="IStore"/>.</param>
        /// <param name="ownerBearing">The ownerBearing<see cref="RollingElementBearing"/>.</param>
        /// <param name="unassignedChannelId">The unassignedChannelId<see cref="string"/>.</param>
        /// <param name="where">The where<see cref="Func{RollingElementBearing, string, bool}"/>.</param>
        public AvailableRollingElementBearingTypes(string name, IStore storeAssetDatabase, RollingElementBearing ownerBearing, string unassignedChannelId, Func<RollingElementBearing, string, bool> where)
            : base(name, storeAssetDatabase, false, false, null, where)
        {
            // Unlike the base call, which passes false, updates, deletes and activity are switched
            // on here.
            this.EnableUpdates = true;
            this.EnableDeletes = true;
            this.Active = true;
            this.storeAssetDatabase = storeAssetDatabase;
            this.unassignedChannelId = unassignedChannelId;
            this.ownerBearing = ownerBearing;

            // The placeholder is created once and then reused, so ManageConfiguredItem can find
            // and remove the same object by reference.
            if (this.ConfiguredItemPlaceholder.IsNull())
            {
                this.ConfiguredItemPlaceholder = this.CreateConfigurationPlaceHolder();
            }

            // From here on, the list follows the owner bearing, so changing its asset link
            // refreshes the placeholder.
            this.ownerBearing.PropertyChanged += this.OwnerBearing_PropertyChanged;
        }

        /// <summary>
        /// The OwnerBearing_PropertyChanged.
        /// </summary>
        /// <param name="sender">The sender<see cref="object"/>.</param>
        /// <param name="e">The e<see cref="PropertyChangedEventArgs"/>.</param>
        private void OwnerBearing_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only AssetDBId changes matter; other property changes on the owner are ignored.
            if (e.PropertyName == "AssetDBId")
            {
                this.ManageConfiguredItem();
            }
        }

        /// <summary>
        /// Gets or sets the ConfiguredItemPlaceholder.
        /// </summary>
        public RollingElementBearing ConfiguredItemPlaceholder { get; set; }

        /// <summary>
        /// The OnItemsLoaded.
        /// </summary>
        protected override void OnItemsLoaded()
        {
            // Runs before the base handler, so the placeholder is already in place or removed when
            // the base load logic runs.
            this.ManageConfiguredItem();
            base.OnItemsLoaded();
        }

        /// <summary>
        /// The ManageConfiguredItem.
        /// </summary>
        private void ManageConfiguredItem()
        {
            // An empty AssetDBId means no bearing is assigned. The placeholder then shows the
            // translated unassigned text, and its Name keeps whatever it held before.
            if (this.ownerBearing.AssetDBId == Guid.Empty)
            {
                this.ConfiguredItemPlaceholder.Id = this.ownerBearing.AssetDBId;
                this.ConfiguredItemPlaceholder.ManufacturerAndType = this.unassignedChannelId.Translate();
            }
            else
            {
                // The placeholder is built from the owner's own fields, for example Manufacturer A
                // and Type 6205 give "A 6205".
                this.ConfiguredItemPlaceholder.Id = this.ownerBearing.AssetDBId;
                this.ConfiguredItemPlaceholder.Name = this.ownerBearing.Name;
                this.ConfiguredItemPlaceholder.ManufacturerAndType = this.ownerBearing.Manufacturer + " " + this.ownerBearing.Type;
            }

            // Searches every bearing in the asset store for the owner's AssetDBId.
            RollingElementBearing configuredBearing = storeAssetDatabase.All<RollingElementBearing>(new RollingElementBearing()).FirstOrDefault(reb => reb.Id == this.ownerBearing.AssetDBId);
            // When no stored bearing matches, the placeholder goes in at index 0, at most once
            // thanks to the Contains check. When one matches, the placeholder is taken out.
            if (!configuredBearing.IsNotNull())
            {
                if (!this.items.Contains(this.ConfiguredItemPlaceholder))
                {
                    this.items.Insert(0, this.ConfiguredItemPlaceholder);
                }
            }
            else
            {
                if (this.items.Contains(this.ConfiguredItemPlaceholder))
                {
                    this.items.Remove(this.ConfiguredItemPlaceholder);
                }
            }
        }

        /// <summary>
        /// The CreateConfigurationPlaceHolder.
        /// </summary>
        /// <returns>The <see cref="RollingElementBearing"/>.</returns>
        private RollingElementBearing CreateConfigurationPlaceHolder()
        {
            // The placeholder copies the owner's AssetDBId and uses the translated unassigned text
            // as its Name.
            return new RollingElementBearing()
            {
                Id = this.ownerBearing.AssetDBId,
                Name = this.unassignedChannelId.Translate()
            };
        }

        /// <summary>
        /// Every record returned by the base query is treated as a RollingElementBearing and gets
        /// the combined "Manufacturer Type" label.
        /// </summary>
        protected override List<Record> QueryData()
        {
            var result = base.QueryData();
            foreach(var item in result)
            {
                var bearing = item as RollingElementBearing;
                bearing.ManufacturerAndType = bearing.Manufacturer + " " + bearing.Type;
            }

            return result;
        }
    }
}
