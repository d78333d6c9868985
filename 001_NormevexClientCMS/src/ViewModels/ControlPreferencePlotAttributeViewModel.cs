/*
 * A plot-attribute preference view model that keeps a Fluent quick access toolbar in step with its
 * items. The toolbar arrives through QuickAccessToolbarLoadedCommand and is refreshed after each
 * update. In debug mode, four start-here tabs are selected once the items load.
 */
using Normevex.CoreDisplay.ViewModels;
using Fluent;
using Normevex.Core.Client;
using System.Windows.Controls;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.ViewModels;

namespace Normevex.Client.CMS.ViewModels
{
    public class ControlPreferencePlotAttributeViewModel : ControlPreferenceViewModel
    {
        private readonly bool isDebug;
        public const string PlotAttributes = @"ControlPreferencePlotAttribute";

        #region Constructors

        public ControlPreferencePlotAttributeViewModel(IStore preferenceStore, bool isDebug) :
            base(preferenceStore, PlotAttributes, "PlotAttribute")
        {
            this.isDebug = isDebug;
            // Always executable. A parameter that is not a QuickAccessToolBar leaves the field
            // null, and the refresh is then skipped.
            QuickAccessToolbarLoadedCommand = new DelegateCommand<object>(
                _ => true,
                OnQuickAccessToolbarLoaded);

        }

        #endregion
        #region Properties

        public DelegateCommand<object> QuickAccessToolbarLoadedCommand { get; }
       
        #endregion

        #region Fields
        
        private QuickAccessToolBar toolbarElement;
        #endregion


        #region Methods

        private void OnQuickAccessToolbarLoaded(object parameter)
        {
            toolbarElement = parameter as QuickAccessToolBar;
        }

        protected override void OnUpdateComplete()
        {
            base.OnUpdateComplete();

            toolbarElement?.Refresh();
        }



        protected override void OnItemsLoaded()
        {
            base.OnItemsLoaded();

            if(isDebug)
            {
               // Items are reached through the base indexer by key and used without a null check.
               this["StartHereTransientTab"].IsSelected = true;
                this["StartHereRecipTab"].IsSelected = true;
                this["StartHereHydroTab"].IsSelected = true;
                this["StartHereCompressorMapTab"].IsSelected = true;
            }
        }
 
        #endregion
    }
}
