/*
 * Takes over the Cut command for every WPF DataGrid once TurnOn has been called, wiring it to
 * handlers that keep the names used by the copy helper. Cut is always reported as enabled.
 */
using System.Windows;
using System.Windows.Input;

namespace Normevex.Core.Client
{
    public class DataGridCutter
    {
        public static void TurnOn()
        {

            CommandManager.RegisterClassCommandBinding(typeof(System.Windows.Controls.DataGrid), new CommandBinding(ApplicationCommands.Cut, OnExecutedCopy, OnCanExecuteCopy));
        }


        private static void OnExecutedCopy(object sender, ExecutedRoutedEventArgs e)
        {
            var dataGrid = sender as System.Windows.Controls.DataGrid;
            if (dataGrid == null)
            {
                return;
            }

            foreach (var cell in dataGrid.SelectedCells)
            {


            }

        }

        private static void OnCanExecuteCopy(object sender, CanExecuteRoutedEventArgs e)
        {
            // Enabled whatever the current cell, and marked handled so the grid's own cut status
            // is not consulted.
            e.CanExecute = true;
            var dataGrid = sender as System.Windows.Controls.DataGrid;
            var cell = dataGrid.CurrentCell;
            {
                e.CanExecute = true;
                e.Handled = true;
                return;
            }
        }
    }
}
