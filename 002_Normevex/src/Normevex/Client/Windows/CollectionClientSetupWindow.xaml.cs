/*
 * WPF code-behind for a setup window whose data grids select an editable cell on the first mouse
 * press, log when a row edit ends, and clear the clipboard when a row is copied. When the window
 * loads it hands itself to a shared helper that applies command bindings. A close command closes
 * the window, and the help link opens an external page in a new process. It also implements the
 * WinForms IWin32Window interface, but its Handle is always a zero pointer.
 */
using Normevex.Core.Client;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Normevex.Client.Windows
{
    /// <summary>
    /// Interaction logic for CollectionClientSetupWindow.xaml
    /// </summary>
    public partial class CollectionClientSetupWindow : System.Windows.Forms.IWin32Window
    {
        public CollectionClientSetupWindow()
        {
            InitializeComponent();
            // The bindings are applied in the Loaded handler, after the window is built, rather
            // than here in the constructor.
            Loaded += DisplayWindow_Loaded;
        }

        #region Debug Stuff
        private void channels_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            System.Console.Out.WriteLine("Ending Edit");
        }

        private void channels_CopyingRowClipboardContent(object sender, DataGridRowClipboardEventArgs e)
        {
            try
            {
                // Runs each time a row is copied. Clearing can throw when another process holds
                // the clipboard, so the failure is logged as a warning and the copy goes on.
                Clipboard.Clear();
            }
            catch (System.Exception ex)
            {
                Core.Log.AtWarning("Failed to clear clipboard" + ex.Message);
            }
        }


        private void DisplayWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Core.Client.UI.ApplyCommandBindings(this);

        }


        private void DataGridCell_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DataGridCell cell = sender as DataGridCell;
            // Acts only on a press over an editable cell that is not already editing. It focuses
            // the cell and selects it before the grid handles the click.
            if (cell != null && !cell.IsEditing && !cell.IsReadOnly)
            {
                if (!cell.IsFocused)
                {
                    cell.Focus();
                }
                DataGrid dataGrid = FindVisualParent<DataGrid>(cell);
                if (dataGrid != null)
                {
                    // With cell-level selection the cell itself is selected. With FullRow
                    // selection the row that contains the cell is selected instead.
                    if (dataGrid.SelectionUnit != DataGridSelectionUnit.FullRow)
                    {
                        if (!cell.IsSelected)
                            cell.IsSelected = true;
                    }
                    else
                    {
                        DataGridRow row = FindVisualParent<DataGridRow>(cell);
                        if (row != null && !row.IsSelected)
                        {
                            row.IsSelected = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Starts at the element itself, so a cell that is already a T is returned unchanged.
        /// Returns null at the root of the tree, or as soon as a parent is not a UIElement, because
        /// the cast then ends the loop.
        /// </summary>
        static T FindVisualParent<T>(UIElement element) where T : UIElement
        {
            UIElement parent = element;
            while (parent != null)
            {
                T correctlyTyped = parent as T;
                if (correctlyTyped != null)
                {
                    return correctlyTyped;
                }

                parent = VisualTreeHelper.GetParent(parent) as UIElement;
            }
            return null;
        }

        /// <summary>
        /// Handle opening the help link when the link is clicked.
        /// </summary>

        private void HandleRequestNavigate(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("http:\\\\www.vendor-site.example"));
                // Handled is set only after the process starts. If starting it throws, the event
                // stays unhandled and the error is logged.
                e.Handled = true;
            }
            catch (System.Exception ex)
            {
                ex.Log("Failed to navigate");

            }
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (((MenuItem)sender).CommandParameter is HierarchicalRecordView)
            {
                Template template = (((MenuItem)sender).CommandParameter as HierarchicalRecordView)?.EncapsulatedRecord as Template;
            }
        }

        #endregion

        #region Capture Close Command

        private void CloseCommandHandler(object sender, System.Windows.Input.ExecutedRoutedEventArgs e) => Close();

        #endregion

        #region IWin32Window Members

        public IntPtr Handle
        {
            // Returns IntPtr.Zero on every call, not the window's native handle.
            get { return new IntPtr(); }
        }

        #endregion
    }

}
