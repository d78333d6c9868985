/*
 * Lists the locations that are selected and of a supported asset type, sorted by description and
 * then name. Changing any property of a listed location removes it and saves a deselected copy.
 * The ClearAll command and the application's ClearNavigationItems command both deselect every
 * listed location in one batch update. A NameAndPath change on a location restarts the view model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Services;

namespace Normevex.CoreDisplay.ViewModels
{
   public class SelectedAssetNavigatorViewModel
      : ViewModel<Location>
   {
      public const string NameConst = "SelectedAssets";

      public ICommand ClearAll { get; set; }

      #region Constructors

      public SelectedAssetNavigatorViewModel(IStore locationStore)
         : base (NameConst, locationStore)
      {
         where = IsSelectedLocation;
         DisableDatabaseDeletes = true;
         EnableEditsAndUpdates = true;
         EnableDeletes = true;
         CloneItems = true;

         ClearAll = new DelegateCommand<string>(
            s => true,
            ClearAllSelections
            );

         // The sort key is Description followed directly by Name, with no separator between them.
         OrderBy = i => (i as Location).Description + (i as Location).Name;
         // Restart runs only when the changed record is a Location.
         locationStore.RegisterPropertyChangedNotification( "NameAndPath",
                                                            (rec, propValue, propName) => {
                                                               var loc = rec as Location;
                                                               if(loc.IsNotNull())
                                                                  Restart();
                                                            },
                                                           false );

         RegisterChangeHandler( typeof (Location), OnLocationChange );

         UI.AddApplicationCommandBinding(
            NormevexCommands.ClearNavigationItems, 
            (x,y)=> ClearAllSelections(""),
            null);
      }
      #endregion

      /// <summary>
      /// Null gives false. Otherwise the location must be selected and be a Unit, BladeSet,
      /// ShaftCenterline or Plant, or use a template found in AFProvider.AssetTemplateList.
      /// </summary>
      private bool IsSelectedLocation(Location loc)
      {
         bool result = false;
         if(loc.IsNotNull()) {
            result = loc.IsSelected 
               && (loc.AssetType == NormevexAFElementType.Unit 
                   || loc.AssetType == NormevexAFElementType.BladeSet
                   || loc.AssetType == NormevexAFElementType.ShaftCenterline
                   || loc.AssetType == NormevexAFElementType.Plant
                   || AFProvider.AssetTemplateList.Contains(loc.Template)
                   );
         }
         return result;
      }


      /// <summary>
      /// Writes a single record; the list overload below writes a batch.
      /// </summary>
      protected void UpdateStore( Record r )
      {
         store.Update( r );
      }


      /// <summary>
      /// Any property change on a listed Location removes it from Items and saves a clone with
      /// IsSelected cleared. Records not in Items are ignored. Failures are logged, and true is
      /// returned either way.
      /// </summary>
      protected virtual bool OnLocationChange(
         Record record, PropertyChangedEventArgs args)
      {
         try {
            int idx = Items.IndexOf( record );
            if(idx >= 0) {
               Items.RemoveAt( idx );

               // The clone, not the listed record, is marked unselected and written to the store.
               var loc = record.Clone<Location>();
               loc.IsSelected = false;
               UpdateStore( loc );
            }
         } catch(Exception ex) {
            ex.Log( "failed to handle removal of location" );
         }

         return true;
      }


      protected void UpdateStore(List<Record> records)
      {
         store.UpdateMany( records );
      }


      private void ClearAllSelections( string nothing )
      {
         // Copies Items to a list and detaches change notification from those records before
         // clearing IsSelected. The whole set is then saved with one UpdateMany call.
         var items = Items.ToList();
         DetachChangeNotification(items);
         items
            .Each( i => (i as Location).IsSelected = false );
         UpdateStore( items );
      }
   }
}
