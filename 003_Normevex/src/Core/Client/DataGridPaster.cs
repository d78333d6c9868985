using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Normevex.Core.Client.Controls;

namespace Normevex.Core.Client
{
    public class DataGridPaster
    {
        public static void TurnOn()
        {
            // This is a class-level binding for Paste on every DataGrid in the application.
            CommandManager.RegisterClassCommandBinding(typeof(DataGrid), new CommandBinding(ApplicationCommands.Paste, OnExecutedPaste, OnCanExecutePaste));
        }

        private static void OnExecutedPaste(object sender, ExecutedRoutedEventArgs e)
        {
            var dataGrid = sender as DataGrid;
            if (dataGrid == null || dataGrid.CurrentCell.Column == null || !Clipboard.ContainsText())
            {
                return;
            }

            // Clipboard text is rows split by new lines and cells split by tabs, laid out from the
            // current cell to the right and down.
            var rows = Clipboard.GetText().Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
            var firstRow = dataGrid.Items.IndexOf(dataGrid.CurrentCell.Item);
            var firstColumn = dataGrid.CurrentCell.Column.DisplayIndex;

            Action paste = () =>
            {
                for (var r = 0; r < rows.Length && firstRow + r < dataGrid.Items.Count; r++)
                {
                    var item = dataGrid.Items[firstRow + r];
                    var cells = rows[r].Split('\t');
                    for (var c = 0; c < cells.Length && firstColumn + c < dataGrid.Columns.Count; c++)
                    {
                        var column = dataGrid.ColumnFromDisplayIndex(firstColumn + c);
                        if (!column.IsReadOnly && (column as PasteEnabledDataGridTextColumn)?.EnablePaste != false)
                        {
                            column.OnPastingCellClipboardContent(item, cells[c]);
                        }
                    }
                }
            };

            var viewModel = dataGrid.DataContext as ViewModel;
            if (viewModel != null)
            {
                viewModel.PasteTransaction(paste);
            }
            else
            {
                paste();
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
