/*
 * Supplies reference-data names from an aggregate provider through two indexers. Bindings are told
 * to re-read both whenever the provider changes or finishes loading.
 */
using System;
using Normevex.Core.Client;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Services;

namespace Normevex.Client.CMS.ViewModels
{
    public class ReferenceDataNameViewModel : ViewModel
    {
        private readonly IAggregateReferenceDataProvider provider;
        public string Asset { get; set; }

        public static ReferenceDataNameViewModel Instance { get; set; }

        public ReferenceDataNameViewModel(IAggregateReferenceDataProvider provider)
        {
            NameId = "ReferenceDataName";
            this.provider = provider; 

            provider.Changed += OnProviderChanged;
            provider.LoadedEvent += _ => OnProviderChanged();
        }

        private void OnProviderChanged()
        {
            Notify(nameof(Items));
            // "Item[]" is the property name WPF bindings use for indexers, so this refreshes both
            // lookups below.
            Notify("Item[]");
        }

        public string this[string assetPath, TimeSources kind]
        {
            get
            {
                // Only the part before the first backslash is used, so a path A\B looks up A. A
                // path without a backslash is used whole.
                var asset = assetPath.Split('\\')[0];
                // A missing entry yields an empty string rather than null.
                return provider.Get(asset, kind)?.Name ?? string.Empty;
            }
        }

        [UsedImplicitly]
        public string this[TimeSources kind]
        {
            get { return provider.Get(kind)?.Name ?? string.Empty; }
        }

        protected override void ClearData()
        {
            //Intentionally left blank
        }

        protected override void LoadData()
        {
            //Intentionally left blank
        }
    }
}
