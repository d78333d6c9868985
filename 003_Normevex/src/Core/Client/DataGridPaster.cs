using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Normevex.Core.Client
{
    /// <summary>
    /// Class-level Paste for every DataGrid: clipboard text (rows by line, cells by tab) is pasted
    /// from the current cell rightwards and downwards, through each column's own paste handling.
    /// </summary>
    public class DataGridPaster
    {
        public static void TurnOn()
        {
            CommandManager.RegisterClassCommandBinding(typeof(DataGrid), new CommandBinding(ApplicationCommands.Paste, OnExecutedPaste, OnCanExecutePaste));
        }

        private static void OnExecutedPaste(object sender, ExecutedRoutedEventArgs e)
        {
            var dataGrid = sender as DataGrid;
            if (dataGrid == null || dataGrid.IsReadOnly || dataGrid.CurrentCell.Column == null)
            {
                return;
            }

            var rows = Clipboard.GetText().Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
            var firstRow = dataGrid.Items.IndexOf(dataGrid.CurrentCell.Item);
            var firstColumn = dataGrid.CurrentCell.Column.DisplayIndex;

            for (int r = 0; r < rows.Length && firstRow >= 0 && firstRow + r < dataGrid.Items.Count; r++)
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
            var dataGrid = sender as DataGrid;
            e.CanExecute = dataGrid != null && !dataGrid.IsReadOnly && dataGrid.CurrentCell.Column != null && Clipboard.ContainsText();
            e.Handled = true;
        }
    }
}
