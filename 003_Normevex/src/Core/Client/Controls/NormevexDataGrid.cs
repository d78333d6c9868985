/*
 * Extends the WPF DataGrid with spreadsheet-like editing and grid-wide selection tracking. Typing
 * a printable key on a selected editable cell starts an edit, and Delete clears the cell. Edits
 * are committed at both cell and row level when an edit ends or focus leaves. Static fields,
 * shared by every instance, remember which grid, item and column were last selected, and commands
 * are raised only when these change. The key handling acts only for the grid those statics name.
 * On load and whenever ItemsSource changes, pending edits are committed and an initial sort from a
 * colon-separated list of paths is applied. A copy command prepends a header line to the normally
 * copied cell text.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Normevex.Core.Extensions;
using Normevex.Core.Model;
using System.Windows.Threading;
using System.ComponentModel;
using System.Windows.Data;
using System.Threading.Tasks;
using System;

namespace Normevex.Core.Client.Controls
{
    public class NormevexDataGrid : DataGrid
    {
        /// <summary>
        /// Set only while CommitAll runs. Its CommitEdit calls raise CellEditEnding again, and this
        /// flag stops that handler from calling CommitAll recursively.
        /// </summary>
        bool isManualEditCommit;
        /// <summary>
        /// Set when an edit begins. It is cleared on cancel or after CommitAll. While set,
        /// key-driven editing and the context menu are suppressed.
        /// </summary>
        bool editingCell;

        /// <summary>
        /// These statics are shared across all grids. Notifications fire only when the selected
        /// grid or item differs from what is stored here. PreviewKeyDown reads them to locate the
        /// cell to edit.
        /// </summary>
        static DataGrid currentGrid;
        static Record currentGridItem;
        static DataGridCell currentGridCell;
        static DataGridColumn currentGridCellColumn;
        /// <summary>
        /// External code can set this to force the next selection to raise CurrentCellItemChanged
        /// even for the same item. It is reset right after raising.
        /// </summary>
        public static bool InvalidateCurrentGridItem;

        /// <summary>
        /// When true, Loaded assigns this grid to UI.CurrentGrid.
        /// </summary>
        public static readonly DependencyProperty SetGridLoadedAsCurrentGridProperty =
            DependencyProperty.Register("SetGridLoadedAsCurrentGridProperty", typeof(bool), typeof(NormevexDataGrid),
            new UIPropertyMetadata(false));

        /// <summary>
        /// Takes a colon-separated list of column SortMemberPath values. The default empty string
        /// means no initial sort.
        /// </summary>
        public static readonly DependencyProperty InitialColumnSortProperty =
            DependencyProperty.Register("InitialColumnSortPath", typeof(string), typeof(NormevexDataGrid),
            new UIPropertyMetadata(""));

        /// <summary>
        /// One direction applies to every path in the initial sort list.
        /// </summary>
        public static readonly DependencyProperty InitialColumnSortDirectionProperty =
            DependencyProperty.Register("InitialColumnSortDirection", typeof(ListSortDirection), typeof(NormevexDataGrid),
            new UIPropertyMetadata(ListSortDirection.Descending));

        public static readonly DependencyProperty CanDeleteAddablesProperty =
            DependencyProperty.Register("CanDeleteAddables", typeof(bool), typeof(NormevexDataGrid),
            new UIPropertyMetadata(false));

        public static readonly DependencyProperty CanDeleteProperty =
            DependencyProperty.Register("CanDelete", typeof(bool), typeof(NormevexDataGrid),
            new UIPropertyMetadata(false));

        public NormevexDataGrid()
        {
            Loaded += NormevexDataGrid_Loaded;
            PreviewKeyDown += NormevexDataGrid_PreviewKeyDown;
            CellEditEnding += NormevexDataGrid_CellEditEnding;
            SelectedCellsChanged += NormevexDataGrid_SelectedCellsChanged;
            BeginningEdit += NormevexDataGrid_BeginningEdit;
            ContextMenuOpening += NormevexDataGrid_ContextMenuOpening;
            CommandBindings.Add(new CommandBinding(
                   NormevexCommands.CopyWithHeaders, ExecuteCopyWithHeaders, CanExecuteCopyWithHeaders));
        }

        /// <summary>
        /// Resolves the grid from the command source, either the grid itself or the templated
        /// parent of its ItemsPresenter. It runs the normal Copy so the clipboard holds the cell
        /// text, then prepends a line of column headers built from the selection. For example,
        /// cells Name, Qty, Name, Qty from two selected rows give "Name\tQty", then a newline,
        /// followed by the copied text.
        /// </summary>
        private void ExecuteCopyWithHeaders(object sender, ExecutedRoutedEventArgs e)
        {
            try 
            {
                NormevexDataGrid grid = null;
                if (e.Source is NormevexDataGrid)
                {
                    grid = e.Source as NormevexDataGrid;
                }
                else if (e.Source is ItemsPresenter)
                {
                    grid = (e.Source as ItemsPresenter).TemplatedParent as NormevexDataGrid;
                }
                ApplicationCommands.Copy.Execute(null, grid);
                var sb = new System.Text.StringBuilder();
                // Empty means no visible cell has been seen yet. After the first visible cell it
                // holds that cell's header, or null for a null header, and it is never updated
                // again.
                string prevHeader = string.Empty;
                bool hitNewline = false;
                if (grid != null)
                {
                    foreach (var cell in grid.SelectedCells)
                    {
                        if (cell.Column.Visibility == Visibility.Visible)
                        {
                            // Reaching the first column's header again means the selection has
                            // wrapped to the next row. The header line ends there. Two null
                            // headers also count as a match.
                            if ((cell.Column.Header == null && prevHeader == null)
                                || (cell.Column.Header != null && string.Compare(cell.Column.Header.ToString(), prevHeader) == 0))
                            {
                                sb.Append(Environment.NewLine);
                                hitNewline = true;
                                break;
                            }
                            else if (prevHeader == string.Empty)
                            {
                                if (cell.Column.Header == null)
                                {
                                    prevHeader = null;
                                }
                                else
                                {
                                    prevHeader = cell.Column.Header.ToString();
                                    sb.Append(cell.Column.Header.ToString());
                                }
                            }
                            else
                            {
                                // Later columns are tab-separated like the copied cells. A null
                                // header becomes a space so the columns stay aligned.
                                sb.Append("\t").Append(cell.Column.Header != null ? cell.Column.Header.ToString() : " ");
                            }
                        }
                    }
                    // A single-row selection never wraps, so the header line is terminated here.
                    if (!hitNewline)
                    {
                        sb.Append(Environment.NewLine);
                    }
                    // Reads back what Copy just placed and rewrites the clipboard as the header
                    // line followed by that text.
                    string copyText = Clipboard.GetText();
                    Clipboard.SetText(sb.ToString() + copyText);

                }
                else
                {
                    Log.AtError("Failed to handle copy with headers. The source is of type: "
                        + e.Source.GetType()?.ToString());
                }
            }
            catch(Exception ex)
            {
                ex.Log("Failed to copy with headers");
            }
        }

        /// <summary>
        /// For a resolvable grid, copying with headers is enabled only while cells are selected.
        /// Any other source falls back to the base copy rule.
        /// </summary>
        private void CanExecuteCopyWithHeaders(object sender, CanExecuteRoutedEventArgs e)
        {
            NormevexDataGrid grid = null;
            if (e.Source is NormevexDataGrid)
            {
                grid = e.Source as NormevexDataGrid;
            }
            else if (e.Source is ItemsPresenter)
            {
                grid = (e.Source as ItemsPresenter).TemplatedParent as NormevexDataGrid;
            }

            if (grid != null)
            {
                e.CanExecute = grid.SelectedCells.Count > 0;
                e.Handled = true;
            }
            else
            {
                base.OnCanExecuteCopy(e);
            }
        }

        private void NormevexDataGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (editingCell)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Only a single added cell, as from a click or arrow key, triggers notifications.
        /// Multi-cell range selections do not.
        /// </summary>
        private void NormevexDataGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            if (CurrentItem != null && e.AddedCells.Count == 1)
            {
                SendGridChangedNotifications(CurrentItem as Record);
            }
        }

        /// <summary>
        /// Runs on a task started through StartAction and updates the shared statics from there.
        /// With InvalidateCurrentGridItem unset, a null item raises nothing for the item, and an
        /// unchanged item is also skipped. The grid change is raised separately from the item
        /// change. The current column is read through UI.Update so PreviewKeyDown can later compute
        /// its index.
        /// </summary>
        private void SendGridChangedNotifications(Record item)
        {
            Task.Factory.StartAction(() =>
                {
                    if (InvalidateCurrentGridItem || item.IsNotNull() && currentGridItem != item)
                    {
                        currentGridItem = item;
                        UI.RaiseCommandHandlers(NormevexCommands.CurrentCellItemChanged, currentGridItem);
                        InvalidateCurrentGridItem = false;
                    }
                    if (currentGrid != this)
                    {
                        UI.RaiseCommandHandlers(NormevexCommands.CurrentGridChanged, this);
                        currentGrid = this;
                    }

                    UI.Update(() =>
                        {
                            currentGridCellColumn = currentGrid.CurrentColumn;
                        });
                });
        }

        void NormevexDataGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            editingCell = true;
        }

        /// <summary>
        /// A user commit is routed to CommitAll so the cell and its row are both committed. On
        /// Commit, editingCell stays set until CommitAll's finally clears it.
        /// </summary>
        void NormevexDataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            Log.AtInfo("end cell edit: " + e.EditAction.ToString());
            if (e.EditAction == DataGridEditAction.Cancel)
            {
                editingCell = false;
            }
            if (!isManualEditCommit && e.EditAction == DataGridEditAction.Commit)
            {
                Log.AtInfo("Committing All in cell edit ending");
                CommitAll();
            }
        }

        /// <summary>
        /// DataGrid.CommitEdit commits the cell edit on the first call and the row edit on the
        /// second. On failure, the two CancelEdit calls unwind both levels. The finally block
        /// resets both flags even when committing throws.
        /// </summary>
        void CommitAll()
        {
            Log.AtInfo("Started Commit All");
            try
            {
                isManualEditCommit = true;
                CommitEdit();
                CommitEdit();
            }
            catch(Exception ex)
            {
                ex.Log("Yo commit failed");
                CancelEdit();
                CancelEdit();
            }
            finally
            {
                isManualEditCommit = false;
                editingCell = false;
            }
            Log.AtInfo("Completed Commit All");
        }


        /// <summary>
        /// Commits pending grid and collection-view edits and additions before sorting. If the
        /// grid's CommitEdit returns false, the method returns entirely, and no sort is applied on
        /// this pass.
        /// </summary>
        void NormevexDataGrid_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!CommitEdit()) return;
                var view = ItemsSource as ListCollectionView;
                if (view != null)
                {
                    if (view.IsEditingItem)
                    {
                        view.CommitEdit();
                    }
                    if (view.IsAddingNew)
                    {
                        view.CommitNew();
                    }
                }
            }
            catch(Exception ex)
            {
                ex.Log("Failed to commit pending add/edit operations");
            }
            try
            {
                if (SetGridLoadedAsCurrentGrid)
                {
                    UI.CurrentGrid = this;
                }
                // Clearing first means a rerun after an ItemsSource change replaces the sort
                // instead of stacking onto it.
                Items.SortDescriptions.Clear();
                if (Columns.Count <= 0 || string.IsNullOrEmpty(InitialColumnSortPath)) return;
                // For example, "Date:Name" adds Date then Name as sort keys, both in
                // InitialColumnSortDirection. A path with no column of that exact SortMemberPath
                // is skipped.
                foreach (string sorter in InitialColumnSortPath.Split(':').ToList())
                {
                    DataGridColumn sortColumn = Columns.FirstOrDefault(x => x.SortMemberPath == sorter);
                    if (sortColumn.IsNotNull() && sortColumn.DisplayIndex >= 0)
                    {
                        // Sets the header's sort arrow on the same column so the UI matches the
                        // applied sort.
                        ColumnFromDisplayIndex(sortColumn.DisplayIndex).SortDirection = InitialColumnSortDirection;
                        Items.SortDescriptions.Add(
                            new SortDescription(sortColumn.SortMemberPath, InitialColumnSortDirection));
                    }
                }
                Items.Refresh();
            }
            catch (Exception)
            {
            }
        }

        public ListSortDirection InitialColumnSortDirection
        {
            get { return (ListSortDirection)GetValue(InitialColumnSortDirectionProperty); }
            set { SetValue(InitialColumnSortDirectionProperty, value); }
        }

        public bool SetGridLoadedAsCurrentGrid
        {
            get { return (bool)GetValue(SetGridLoadedAsCurrentGridProperty); }
            set { SetValue(SetGridLoadedAsCurrentGridProperty, value); }
        }

        public string InitialColumnSortPath
        {
            get { return (string)GetValue(InitialColumnSortProperty); }
            set { SetValue(InitialColumnSortProperty, value); }
        }

        public bool CanDeleteAddables
        {
            get { return (bool)GetValue(CanDeleteAddablesProperty); }
            set { SetValue(CanDeleteAddablesProperty, value); }
        }

        public bool CanDelete
        {
            get { return (bool)GetValue(CanDeleteProperty); }
            set { SetValue(CanDeleteProperty, value); }
        }

        /// <summary>
        /// Takes the first selected cell's item. For a Record, its Error is used and notifications
        /// are sent. For another item, an Error property is read through HasProperty/GetProperty,
        /// and notifications are sent with a null item. Items without an error property leave the
        /// notifier untouched. Only an empty error string clears the notifier; any other value is
        /// posted as an Advisory.
        /// </summary>
        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            Log.AtDebug("Selection Changed");
            base.OnSelectionChanged(e);
            var selCell = SelectedCells?.FirstOrDefault();
            string err = null;
            if (selCell == null)
            {
                return;
            }
            
            var record = selCell.Value.Item as Record;
            if (record != null)
            {
                err = record.Error;
                SendGridChangedNotifications(record);
            }
            else if (selCell.Value.Item != null && selCell.Value.Item.HasProperty("Error"))
            {
                err = selCell.Value.Item.GetProperty("Error") as string;
                SendGridChangedNotifications(null);
            }
            else
            {
                return;
            }
            
            if (err == string.Empty)
            {
                UI.Notifier.Notify = string.Empty;
                return;
            }
            UI.Notifier.Notify = new Advisory(new System.Guid(), "", err, "", null)
            {
                TooltipImageSource = "Images/31-circle-x.png",
                TooltipMessage = "ValidationError".Translate()
            };
        }

        /// <summary>
        /// Leaving the grid clears any validation message shown for its selection.
        /// </summary>
        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);
            UI.Notifier.Notify = string.Empty;
        }

        /// <summary>
        /// Acts only for the grid last recorded in the statics, and never during an edit. The row
        /// index comes from the stored item and the column index from the stored column. A missing
        /// item or column gives -1, and GetCell then returns null.
        /// </summary>
        void NormevexDataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (editingCell || currentGrid != this)
            {
                return;
            }
            currentGridCell = GetCell(currentGrid, CurrentSelectedRowIndex, CurrentSelectedColumnIndex);
            currentGridCell.IsNotNull().If(() =>
                {
                    if (currentGridCell == null)
                    {
                        return;
                    }
                    TextBlock cell = null;
                    if (!currentGridCell.IsReadOnly && currentGridCell.IsEnabled)
                    {
                        cell = currentGridCell.Content as TextBlock;
                    }

                    // Only an editable, enabled cell showing a TextBlock qualifies. When as many
                    // cells are selected as there are columns, keys are left to the DataGrid.
                    if (cell != null && SelectedCells.Count != Columns.Count)
                    {
                        if (e.Key == Key.Delete)
                        {
                            // Delete enters edit mode and clears the editor text, so the value is
                            // emptied when the edit is committed.
                            BeginEdit();
                            var editor = currentGridCell.Content as TextBox;
                            if (editor != null)
                            {
                                editor.Text = string.Empty;
                            }
                            else
                            {
                                cell.Text = string.Empty;
                            }
                            // Marking Delete handled stops the DataGrid's own Delete handling,
                            // such as removing rows, from running after the cell was cleared.
                            e.Handled = true;
                            return;
                        }
                        if (IsValidDescriptionKey(e.Key))
                        {
                            Log.AtInfo("Editing has begun");
                            currentGridCell.Focus();
                            BeginEdit();
                        }
                    }
                });
        }

        /// <summary>
        /// Accepts space, letters, top-row and numpad digits, and minus. Any key pressed with
        /// exactly Control held is rejected so shortcuts like Ctrl+C are not treated as typing.
        /// </summary>
        private static bool IsValidDescriptionKey(Key key)
        {
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                return false;
            }
            if (key == Key.Space)
            {
                return true;
            }
            if (key >= Key.A && key <= Key.Z)
            {
                return true;
            }
            if (key >= Key.D0 && key <= Key.D9)
            {
                return true;
            }
            if (key >= Key.NumPad0 && key <= Key.NumPad9)
            {
                return true;
            }
            if (key == Key.OemMinus)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the shared statics rather than this instance. It returns 0 when no grid is
        /// recorded, and -1 when the stored item is null or not in that grid's Items.
        /// </summary>
        public int CurrentSelectedRowIndex
        {
            get
            {
                int result = 0;
                UI.Update(new System.Action(() =>
                    {
                        if (currentGrid.IsNotNull())
                        {
                            result = currentGrid.Items.IndexOf(currentGridItem);
                        }
                    }
                ));
                return result;
            }
        }

        /// <summary>
        /// Returns 0 when no grid is recorded, and -1 when the stored column is null or not one of
        /// that grid's columns.
        /// </summary>
        public int CurrentSelectedColumnIndex
        {
            get
            {
                int result = 0;
                UI.Update(new System.Action(() =>
                {
                    if (currentGrid != null)
                    {
                        result = currentGrid.Columns.IndexOf(currentGridCellColumn);
                    }
                }
                ));
                return result;
            }
        }

        /// <summary>
        /// Negative indexes give null. The cell container is looked up in the row's cells
        /// presenter. If virtualization has not realized it, the row and column are scrolled into
        /// view and the lookup is retried once, so null is still possible.
        /// </summary>
        private DataGridCell GetCell(DataGrid dataGrid, int row, int column)
        {
            if (row < 0 || column < 0)
            {
                return null;
            }
            DataGridRow rowContainer = GetRow(dataGrid, row);
            if (rowContainer != null)
            {
                var presenter = GetVisualChild<DataGridCellsPresenter>(rowContainer);
                if (presenter == null)
                {
                    return null;
                }
                // Try to get the cell but it may possibly be virtualized.
                DataGridCell cell = (DataGridCell)presenter.ItemContainerGenerator.ContainerFromIndex(column);
                if (cell == null)
                {
                    // Now try to bring into view and get it again.
                    dataGrid.ScrollIntoView(rowContainer, dataGrid.Columns[column]);
                    cell = (DataGridCell)presenter.ItemContainerGenerator.ContainerFromIndex(column);
                }
                return cell;
            }
            return null;
        }

        /// <summary>
        /// Uses the same scroll-and-retry approach as GetCell when the row container is
        /// virtualized.
        /// </summary>
        private DataGridRow GetRow(DataGrid dataGrid, int index)
        {
            var row = (DataGridRow)dataGrid.ItemContainerGenerator.ContainerFromIndex(index);
            if (row == null)
            {
                dataGrid.ScrollIntoView(dataGrid.Items[index]);
                row = (DataGridRow)dataGrid.ItemContainerGenerator.ContainerFromIndex(index);
            }
            return row;
        }

        /// <summary>
        /// Searches depth-first in child order and returns the first match. Each child is tested
        /// before its own subtree is searched. Returns null when nothing matches.
        /// </summary>
        private static T GetVisualChild<T>(Visual parent) where T : Visual
        {
            T child = default(T);
            int numVisuals = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < numVisuals; i++)
            {
                var v = (Visual)VisualTreeHelper.GetChild(parent, i);
                child = v as T ?? GetVisualChild<T>(v);
                if (child != null)
                {
                    break;
                }
            }
            return child;
        }

        /// <summary>
        /// On focus loss, meaning IsFocused becomes false or a FocusedElement property is cleared,
        /// it commits the cell and row edits, then the collection view's pending item edit. This
        /// happens before the base handler runs.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            try
            {
                if (e.Property.Name == "IsFocused" && e.NewValue is bool && (bool) e.NewValue == false
                    || e.Property.Name == "FocusedElement" && e.NewValue == null)
                {
                    CommitEdit();
                    CommitEdit();
                    var callectionView = ItemsSource as ListCollectionView;
                    if (callectionView != null && callectionView.IsEditingItem)
                    {
                        callectionView.CommitEdit();
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to commit edits on focus loss");
            }
            try
            {
                base.OnPropertyChanged(e);

                // A new ItemsSource reruns the Loaded logic so pending edits are committed and the
                // initial sort is applied to the new items.
                if (e.Property.Name == "ItemsSource")
                {
                    NormevexDataGrid_Loaded(null, new RoutedEventArgs());
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
