/*
 * Takes over the Copy command for every WPF DataGrid once TurnOn has been called, since the
 * binding is registered on the class rather than on one grid. Copy is always enabled, and
 * executing it puts each selected cell's row item text on the clipboard.
 */
using System;
using System.Windows;
using System.Windows.Input;


namespace Normevex.Core.Client
{
    public class DataGridCopier
    {
        public static void TurnOn()
        {

            CommandManager.RegisterClassCommandBinding(typeof(System.Windows.Controls.DataGrid), new CommandBinding(ApplicationCommands.Copy, OnExecutedCopy, OnCanExecuteCopy));
        }


        private static void OnExecutedCopy(object sender, ExecutedRoutedEventArgs e)
        {
            // A sender that is not a DataGrid copies nothing and leaves the clipboard as it was.
            var dataGrid = sender as System.Windows.Controls.DataGrid;
            if (dataGrid == null)
            {
                return;
            }

            var text = new System.Text.StringBuilder();
            foreach (var cell in dataGrid.SelectedCells)
            {
                // Each selected cell's row item text goes to the clipboard, one line per
                // cell. A row with several selected cells is written several times.
                text.AppendLine(cell.Item.ToString());
            }
            Clipboard.SetText(text.ToString());

        }

        private static void OnCanExecuteCopy(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
            var dataGrid = sender as System.Windows.Controls.DataGrid;
            var cell = dataGrid.CurrentCell;
            {
                e.CanExecute = true;
                // Marking the query handled keeps the grid's own copy status from being consulted.
                e.Handled = true;
                return;
            }
        }
    }
}
