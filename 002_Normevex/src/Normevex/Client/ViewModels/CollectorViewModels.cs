/*
 * Defines the view models for the PI configuration, the rack collection configuration and the rack
 * job configuration. Each one derives from the generic ViewModel and is bound to a NameId and a
 * store. The two rack view models share the same shape. Each passes a fresh configuration object,
 * its store, false and a validation engine to the base constructor, then turns on edits, adds and
 * deletes. Each also derives a debug visibility from its IsDebug flag.
 */
using System.Windows;
using Normevex.Core.Model;
using Normevex.Core.Client;
using Normevex.Core.Domain;
using Normevex.Core.Interfaces;
using Normevex.Core.Extensions;
using Normevex.Core.Domain.Service;

namespace Normevex.Client.ViewModels
{
    public class PiConfigurationViewModel : ViewModel<PIConfiguration>
    {
        #region Properties

        public bool CanSave { get; set; }

        #endregion

        public PiConfigurationViewModel(string nameId, IStore store) : base(nameId, store) { }

        #region Methods

        protected override void LoadData()
        {
            // Only defers to the base class, so the loading behaves exactly as in ViewModel.
            base.LoadData();
        }
        #endregion

    }

    public class ConfigStoreRackCollectionViewModel : ViewModel<RackCollectionConfiguration>
    {
        #region Properties

        public Visibility DebugVisibility 
        { 
            // Computed from IsDebug on every read, e.g. IsDebug true gives Visible and false gives
            // Collapsed.
            get
            {
                if (this.IsDebug)
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }

            // The empty setter discards any assigned value, so only IsDebug controls the
            // visibility.
            set { }
        }

        public bool IsDebug { get; set; }

        #endregion

        public ConfigStoreRackCollectionViewModel(string nameId, IStore configStore, IValidationEngine engine)
            : base(nameId, new RackCollectionConfiguration(), configStore, false, engine)
        {
            // All three flags are set after the base constructor runs, so the list is editable as
            // soon as construction finishes.
            this.EnableEditsAndUpdates = true;
            this.EnableAdds = true;
            this.EnableDeletes = true;
        }

    }

    public class ConfigStoreRackJobCollectionViewModel : ViewModel<RackJobConfiguration>
    {
        #region Properties

        public Visibility DebugVisibility 
        { 
            get
            {
                if (this.IsDebug)
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }

            // As for the rack collection, an assigned value is discarded and only IsDebug decides
            // the visibility.
            set { }
        }

        public bool IsDebug { get; set; }

        #endregion

        public ConfigStoreRackJobCollectionViewModel(string nameId, IStore configStore, IValidationEngine engine)
            : base(nameId, new RackJobConfiguration(), configStore, false, engine)
        {
            this.EnableEditsAndUpdates = true;
            this.EnableAdds = true;
            this.EnableDeletes = true;
        }
    }
}
