/*
 * Handles deleting records from NormevexDataGrid rows, both through the Delete command that Start
 * binds on all DataGrids and through the static DeleteButton command meant for a menu item. The
 * static constructor builds DeleteButton against UI.CurrentGrid and UI.CurrentGridItem and
 * subscribes to UI grid changes, so the button is re-evaluated whenever either one changes. Both
 * paths remove the row item from the grid's ItemsSource collection, and both decide availability
 * through OnCanExecute.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Normevex.Core.Client.Controls;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using System.Collections.ObjectModel;

namespace Normevex.Core.Client
{
    public class DataGridDeleter : IClientService
    {
        /// <summary>
        /// Button Delete Logic
        /// </summary>
        public static ICommand DeleteButton { get; set; }//<-UI : MenuItem
        
        static DataGridDeleter()
        {
            // The string parameter is ignored; after a delete the command raises Changed so its
            // enabled state is queried again.
            DeleteButton = new DelegateCommand<string>((s) => OnCanExecute(UI.CurrentGrid, UI.CurrentGridItem),
                 (s) => { DeleteCurrentGridItem(UI.CurrentGrid, UI.CurrentGridItem); (DeleteButton as DelegateCommand<string>).Changed(); });
            // Runs once, before the class is first used; these subscriptions are never removed.
            UI.GridChanged += UpdateDeleteCommand;
            UI.GridItemChanged += UpdateDeleteCommand;
        }

        private static void UpdateDeleteCommand()
        {
            UI.Update(()=>(DeleteButton as DelegateCommand<string>).Changed());
        }

        public void Start()
        {
            CommandManager.RegisterClassCommandBinding(typeof(DataGrid),
                new CommandBinding(ApplicationCommands.Delete, OnExecutedMenuDelete, OnCanExecuteDelete));
        }

        public static void DeleteCurrentGridItem(DataGrid currentActiveGrid, Record currentRowItem)
        {
            if (currentActiveGrid.IsNotNull() &&currentRowItem.IsNotNull())
            {
                // ItemsSource must be an ObservableCollection of Record for the removal to happen;
                // removing an item that is not in it returns false and changes nothing.
                ObservableCollection<Record> gridItems = currentActiveGrid.ItemsSource as ObservableCollection<Record>;
                gridItems.Remove(currentRowItem);
                 currentRowItem = null;
            }
        }

        public static void OnExecutedMenuDelete(object sender, ExecutedRoutedEventArgs e)
        {
            Record currentRowItem = null;
            NormevexDataGrid currentActiveGrid = null;
            // Grids that are not NormevexDataGrid delete nothing, but the command state is still
            // refreshed below.
            if(sender as NormevexDataGrid != null)
            {
                currentActiveGrid = sender as NormevexDataGrid;
                currentRowItem = currentActiveGrid.CurrentItem as Record;
                DeleteCurrentGridItem(currentActiveGrid, currentRowItem);
            }
            UpdateDeleteCommand();
        }

        private static void OnCanExecuteDelete(object sender, CanExecuteRoutedEventArgs e)
        {
            if(sender is NormevexDataGrid)
            {
                // A current item that is not a Record is passed as null, which still passes when
                // the grid allows CanDelete.
                e.CanExecute = OnCanExecute((sender as NormevexDataGrid), (sender as NormevexDataGrid).CurrentItem as Record);
                // Only NormevexDataGrid marks the query handled; other DataGrids keep their default
                // Delete handling.
                e.Handled = true;
            }
        }

        public static bool OnCanExecute(DataGrid currentActiveGrid, Record rowItem)
        {
            NormevexDataGrid currentGrid = currentActiveGrid as NormevexDataGrid;
            bool status = false;
            if (currentGrid.IsNotNull())
            {
                if (currentGrid.CanDeleteAddables)
                {
                    var record = rowItem as MeasurementRecordView;
                    if (record.IsNotNull())
                    {
                        status = !currentGrid.IsNull() && !currentGrid.SelectedCells.IsNull() && currentGrid.SelectedCells.Count > 0 && (record.Measurement.Meta as MeasurementType).IsAddable;
                    }
                }

                // CanDelete overrides the addable check: with both flags set, a non-addable row
                // and one selected cell, status is first false and then set to true here.
                if (currentGrid.CanDelete)
                {
                    status = !currentGrid.IsNull() && !currentGrid.SelectedCells.IsNull() && currentGrid.SelectedCells.Count > 0;
                }
            }
            return status;
        }
    }
}
