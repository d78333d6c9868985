/*
 * Supplies the scale-type preferences shown in a WPF collection view, ordered by a fixed plot-type
 * rank and then by display name. When the view loads, its "ScaleViewSource" resource is filtered
 * to hide scale types with no plot type. On application exit, pending edits are committed and
 * grouping is cleared. A change to a unit property on one scale type is copied to every scale type
 * sharing its unit set and saved in one batch.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.CoreDisplay.ViewModels
{
   public class ScaleTypePreferenceViewModel
      : ViewModel<ScaleType>
   {
      #region Fields

      /// <summary>
      /// Sort rank per plot type. A type absent here falls back to int.MaxValue in OrderBy, which
      /// places it after all listed ones.
      /// </summary>
      private static readonly Dictionary<PlotTypes, int> PlotTypeOrdering
         = new Dictionary<PlotTypes, int> {
            {PlotTypes.Trend, 0},
            {PlotTypes.Timebase, 1},
            {PlotTypes.Bode, 2},
            {PlotTypes.Polar, 3},
            {PlotTypes.ShaftCenterline, 4},
            {PlotTypes.Spectrum, 5},
            {PlotTypes.Waterfall, 6},
            {PlotTypes.Cascade, 7},
            {PlotTypes.AirGap, 8},
            {PlotTypes.RecipCrankAngle, 9},
            {PlotTypes.RecipDisplacedVolume, 10},
            {PlotTypes.RecipRodPosition, 11},
            {PlotTypes.XyPlot, 12},
         };

      /// <summary>
      /// Set while OnScaleTypeChanged copies units, so the assignments it makes to other scale
      /// types do not start another round of copying.
      /// </summary>
      private bool internalChange;

      #endregion Fields

      #region Constructors

      public ScaleTypePreferenceViewModel(
         string nameId, IStore store, bool showBusyOnViewLoad,
         IValidationEngine engine = null, Func<ScaleType, bool> where = null
      ) : base(nameId, new ScaleType(), store, showBusyOnViewLoad, engine, where)
      {
         OnLoadedCommand = new DelegateCommand<FrameworkElement>(OnLoaded);

         // Builds a string sort key: Bode with display name "Vel" gives "02_Vel". "D2" pads ranks
         // to two digits so that, compared as text, 09 sorts before 11. An unranked type gives
         // "2147483647_…", whose leading '2' puts it after every listed rank. Non-ScaleType
         // records get an empty key.
         OrderBy = record => {
            var scaleType = record as ScaleType;
            if(scaleType == null) {
               return string.Empty;
            }

            int plotTypeOrder;
            if(!PlotTypeOrdering.TryGetValue(scaleType.PlotTypes, out plotTypeOrder)) {
               plotTypeOrder = int.MaxValue;
            }

            string plotTypeStr = plotTypeOrder.ToString("D2");
            string name = scaleType.DisplayName;
            return plotTypeStr + "_" + name;
         };

         RegisterChangeHandler(typeof(ScaleType), OnScaleTypeChanged);
      }

      #endregion Constructors

      #region Properties

      public ICommand OnLoadedCommand { get; set; }

      /// <summary>
      /// One scale type per display name, copied into a list so the result does not follow later
      /// changes to Items.
      /// </summary>
      public IEnumerable<ScaleType> DistinctScaleTypes
      {
         get {
            return Items
               .OfType<ScaleType>()
               .DistinctBy( item => item.DisplayName )
               .ToList();
         }
      }

      #endregion Properties

      #region Methods

      #region Event Handlers

      private void OnLoaded(FrameworkElement obj)
      {
         if(obj == null) {
            return;
         }
         // TryFindResource searches from the loaded element upward. If the resource is not found,
         // no filter or exit handler is attached.
         itemsViewSource = obj.TryFindResource( "ScaleViewSource" ) as CollectionViewSource;
         if(itemsViewSource != null) {
            itemsViewSource.Filter += ItemsViewSource_Filter;
            if(Application.Current != null) {
               // Removing before adding keeps a single Exit subscription when the view loads more
               // than once.
               Application.Current.Exit -= CurrentOnExit;
               Application.Current.Exit += CurrentOnExit;
            }
         }
      }

      private bool OnScaleTypeChanged(Record record, PropertyChangedEventArgs eventArgs)
      {
         var scaleType = record as ScaleType;
         if(scaleType == null) {
            return false;
         }

         // Only unit-related properties trigger the copy; any other change returns false here.
         if(eventArgs.PropertyName != "Unit"
            && eventArgs.PropertyName != "UnitId"
            && eventArgs.PropertyName != "SpectrumSubUnitId"
            && eventArgs.PropertyName != "SpectrumSubUnit"
            && eventArgs.PropertyName != "SafeSubUnit"
            && eventArgs.PropertyName != "SafeSpectrumSubUnit"
            ) {
            return false;
         }

         if(!internalChange) {
            internalChange = true;
            // The list includes the changed item itself, whose values are simply assigned again.
            List<ScaleType> scaleTypeList = Items.OfType<ScaleType>()
               .Where( item => item.UnitSetId == scaleType.UnitSetId )
               .ToList();

            foreach(ScaleType item in scaleTypeList) {
               item.UnitId = scaleType.UnitId;
               item.SpectrumSubUnitId = scaleType.SpectrumSubUnitId;
            }

            // All affected scale types, the source included, are written in one UpdateMany call.
            store.UpdateMany( scaleTypeList );
            internalChange = false;
         }

         // True is returned for a unit change even when internalChange suppresses the copy.
         return true;
      }

      private void ItemsViewSource_Filter(object sender, FilterEventArgs e)
      {
         var collectionView = sender as CollectionViewSource;
         if(collectionView == null) {
            return;
         }
         // Commits any open edit or add-new first, because ListCollectionView does not allow
         // refreshing while an item is being edited or added.
         CommitPendingCollectionViewChanges( collectionView.View );

         var item = e.Item as ScaleType;
         if(item != null) {
            // Items that are not a ScaleType keep the default Accepted value of true.
            e.Accepted = item.PlotTypes != PlotTypes.None;
         }
      }

      private void CurrentOnExit(object sender, ExitEventArgs e)
      {
         if(itemsViewSource != null) {
            CommitPendingCollectionViewChanges( itemsViewSource.View );
            // Grouping is cleared only after any open edit has been committed.
            itemsViewSource.GroupDescriptions.Clear();
         }
      }

      private static void CommitPendingCollectionViewChanges(ICollectionView viewSource)
      {
         // Only a ListCollectionView is checked for pending edits; other view types are left as
         // they are.
         var view = viewSource as ListCollectionView;
         if(view == null) {
            return;
         }
         if(view.IsEditingItem) {
            view.CommitEdit();
         }
         if(view.IsAddingNew) {
            view.CommitNew();
         }
      }

      private CollectionViewSource itemsViewSource;

      #endregion Event Handlers

      #endregion Methods
   }
}
