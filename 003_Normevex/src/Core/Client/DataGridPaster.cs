using System;
using System.Windows;
using System.Windows.Input;

namespace Normevex.Core.Client
{
    public class DataGridPaster
    {
        public static void TurnOn()
        {
            // This is a class-level binding for Paste on every DataGrid in the application.
            CommandManager.RegisterClassCommandBinding(typeof(System.Windows.Controls.DataGrid), new CommandBinding(ApplicationCommands.Paste, OnExecutedPaste, OnCanExecutePaste));
        }

        private static void OnExecutedPaste(object sender, ExecutedRoutedEventArgs e)
        {
            var dataGrid = sender as System.Windows.Controls.DataGrid;
            if (dataGrid == null || dataGrid.CurrentCell.Column == null || !Clipboard.ContainsText())
            {
                return;
            }

            // Clipboard rows are lines and cells are tabs, pasted from the current cell onwards.
            var rows = Clipboard.GetText().Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            var firstRow = dataGrid.Items.IndexOf(dataGrid.CurrentCell.Item);
            var firstColumn = dataGrid.CurrentCell.Column.DisplayIndex;
            for (int r = 0; r < rows.Length && firstRow + r < dataGrid.Items.Count; r++)
            {
                var item = dataGrid.Items[firstRow + r];
                var cells = rows[r].Split('\t');
                for (int c = 0; c < cells.Length && firstColumn + c < dataGrid.Columns.Count; c++)
                {
                    var column = dataGrid.ColumnFromDisplayIndex(firstColumn + c);
                    if (!column.IsReadOnly)
                    {
                        column.OnPastingCellClipboardContent(item, cells[c]);
                    }
                }
            }

            e.Handled = true;
        }

        private static void OnCanExecutePaste(object sender, CanExecuteRoutedEventArgs e)
        {
            var dataGrid = sender as System.Windows.Controls.DataGrid;
            e.CanExecute = dataGrid != null && !dataGrid.IsReadOnly && Clipboard.ContainsText();
            e.Handled = true;
        }
    }
}
