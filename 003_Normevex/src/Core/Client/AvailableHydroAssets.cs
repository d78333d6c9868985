namespace Normevex.Core.Client
{
    using System;
    using System.Collections.Generic;
    using Domain;
    using Extensions;
    using Interfaces;
    using Model;

    /// <summary>
    /// Defines the <see cref="AvailableHydroAssets"/>
    /// </summary>
    public class AvailableHydroAssets : ViewModel<HydroAsset>
    {
        /// <summary>
        /// Defines the emptyAssetNameStringId.
        /// </summary>
        private readonly string emptyAssetNameStringId;

        /// <summary>
        /// Initializes a new instance of the <see cref="AvailableHydroAssets"/> class.
        /// </summary>
        /// <param name="name">The name<see cref="string"/>.</param>
        /// <param name="store">The store<see cref="IStore"/>.</param>
        /// <param name="emptyAssetNameId">The emptyAssetNameId<see cref="string"/>.</param>
        /// <param name="where">The where<see cref="Func{HydroAsset, string, bool}"/>.</param>
        public AvailableHydroAssets(string name, IStore store, string emptyAssetNameId, Func<HydroAsset, string, bool> where)
            : base(name, store, false, false, null, where)
        {
            // The list is active from construction, so it loads without another step to turn it
            // on.
            this.EnableUpdates = true;
            this.EnableDeletes = true;
            this.Active = true;
            this.emptyAssetNameStringId = emptyAssetNameId;
        }

        /// <summary>
        /// The QueryData.
        /// </summary>
        /// <returns>The <see cref="List{Record}"/>.</returns>
        protected override List<Record> QueryData()
        {
            // The empty entry (Guid.Empty) is added at the end on every query, so choosing it
            // means no asset is selected.
            var assets = base.QueryData();

            assets.Add(new HydroAsset()
            {
                Id = Guid.Empty,
                Name = this.emptyAssetNameStringId.Translate()
            });

            return assets;
        }
    }
}
