/*
 * Keeps a DataGrid of samples in step with a SampleTableVM: columns are rebuilt from the view
 * model's AttributeColumns, and the grid's cell selection is mirrored into SampleRowVM.IsSelected.
 * Subscriptions to the view model's events move with the DataContext. Paste, delete, multi-cell
 * edits, sorting, copy and file drops all write to the view model rows instead of going through
 * the grid's own handling. A shared flag mutes the SelectedCellsChanged handler while this code
 * rewrites the selection itself, so those changes don't feed back into row state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using TACResources;

namespace TACAnalysisSetup.SampleTable
{
    public partial class SampleTableView : UserControl
    {
        /// <summary>
        /// True only while this code is clearing or filling _dataGrid.SelectedCells itself.
        /// _dataGrid_SelectedCellsChanged returns at once while it is set, so row IsSelected values
        /// set here are not recomputed from a half-built grid selection.
        /// </summary>
        private bool _ignoreDataGridCellSelectionChanged = false;

        public SampleTableView()
        {
            InitializeComponent();
            // Subscriptions to view model events are moved in OnDataContextChanged, so a replaced
            // DataContext stops driving this grid.
            DataContextChanged += OnDataContextChanged;
        }

        /// <summary>
        /// Unhooks all four handlers from the old view model before hooking them to the new one, so
        /// a discarded view model can't still update this grid. A DataContext that isn't a
        /// SampleTableVM gets no subscriptions.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var oldVM = e.OldValue as SampleTableVM;
            if (oldVM != null)
            {
                oldVM.AttributeColumnsChanged -= SyncColumns;
                oldVM.AttributeValueChanged -= OnAttributeValueChanged;
                oldVM.UpdateRowSelection -= OnUpdateRowSelection;
                oldVM.ClearSortingEvent -= ClearSorting;
            }
            var newVM = e.NewValue as SampleTableVM;
            if (newVM != null)
            {
                newVM.AttributeColumnsChanged += SyncColumns;
                newVM.AttributeValueChanged += OnAttributeValueChanged;
                newVM.UpdateRowSelection += OnUpdateRowSelection;
                newVM.ClearSortingEvent += ClearSorting;
            }
        }

        /// <summary>
        /// Makes exactly the rows in e.Content (which must be a List&lt;SampleRowVM&gt;; other
        /// content is ignored) the selection. It clears the grid cells, resets IsSelected on every
        /// vm row, marks the given rows, selects all of their cells and scrolls the first one into
        /// view. It does not raise the table selection event.
        /// </summary>
        public void OnUpdateRowSelection(object sender, DatabindableEventArgs e)
        {
            var vm = DataContext as SampleTableVM;

            if (_dataGrid == null || vm == null || e == null) return;

            var rows = e.Content as List<SampleRowVM>;
            if (rows == null) return;
            // The clear runs under the flag so the change handler doesn't derive row selection
            // from the emptied grid.
            _ignoreDataGridCellSelectionChanged = true;
            if (_dataGrid.SelectedCells.Count > 0) _dataGrid.SelectedCells.Clear();
            _ignoreDataGridCellSelectionChanged = false;

            foreach (var r in vm.Rows) r.IsSelected = false;
            foreach (var r in rows) r.IsSelected = true;

            _ignoreDataGridCellSelectionChanged = true;
            SelectRowCells(rows);
            _ignoreDataGridCellSelectionChanged = false;

            if (rows.Count > 0) _dataGrid.ScrollIntoView(rows[0]);
        }

        /// <summary>
        /// Adds one DataGridCellInfo per row and column pair so that whole rows show as selected,
        /// for example 3 rows by 4 columns adds 12 cells. Callers set the ignore flag around this
        /// call.
        /// </summary>
        private void SelectRowCells(IEnumerable<SampleRowVM> rows)
        {
            foreach (var r in rows)
            {
                foreach (var c in _dataGrid.Columns)
                {
                    _dataGrid.SelectedCells.Add(new DataGridCellInfo(r, c));
                }
            }
        }

        /// <summary>
        /// Reconciles grid columns with vm.AttributeColumns. It removes columns whose name is gone,
        /// rebinds columns whose key changed, and adds missing ones in DisplayIndex order. Columns
        /// whose header is not an AttributeColumnVM are never touched. It also runs with null
        /// arguments from UserControl_Loaded.
        /// </summary>
        public void SyncColumns(object sender, DatabindableEventArgs e)
        {
            var vm = DataContext as SampleTableVM;
            if (_dataGrid == null || vm == null) return;

            // A pending cell edit is committed first so it isn't lost when its column is removed
            // or rebound.
            _dataGrid.CommitEdit();

            //first remove columns that are present in _dataGrid.Columns but not in vm.AttributeColumns
            for (int i = 0; i < _dataGrid.Columns.Count; i++)
            {
                // Only attribute columns carry an AttributeColumnVM header; other columns, such as
                // the file name column, are skipped.
                var c = _dataGrid.Columns[i];
                var acvm = c.Header as AttributeColumnVM;
                if (acvm == null) continue;
                if (!vm.AttributeColumns.ContainsKey(acvm.ColumnName))
                {
                    // i-- makes the loop revisit the same index, which now holds the column that
                    // shifted down after the removal.
                    _dataGrid.Columns.RemoveAt(i--);
                    continue;
                }

                // The key stored when the column was bound is compared with the current ColumnKey;
                // when they differ, the binding is pointed at the new key.
                var colBinding = c.GetValue(ColumnBindingKeyProperty) as string;
                if (acvm.ColumnKey != colBinding)
                {
                    var col = c as DataGridTextColumn;
                    if (col != null)
                    {
                        SetColumnBindingPath(col, acvm);
                    }
                }
            }

            // A column counts as present when some grid column's Header is this same
            // AttributeColumnVM instance.
            var cols = vm.AttributeColumns.Values.OrderBy(c => c.DisplayIndex).ToArray();
            for (int i = 0; i < cols.Length; i++)
            {
                var col = cols[i];
                if (_dataGrid.Columns.Any(c => c.Header == col)) continue;

                AddAttributeDataGridColumn(col);
            }
            // Adding columns can shift display indexes, so the grid's actual order is written back
            // to the column view models.
            _dataGrid_ColumnDisplayIndexChanged(null, null);

            //a column header may have a mouse capture if the mouse was right button up/down when the mouse is still over the header
            //So simply release the mouse capture so that the mouse can interact with other controls
            var mouseCaptured = Mouse.Captured;
            if (mouseCaptured != null) mouseCaptured.ReleaseMouseCapture();
        }

        /// <summary>
        /// When more than one cell is selected, the changed value kv.Value is copied into every
        /// selected attribute cell; kv.Key is not used. With zero or one selected cell nothing
        /// happens, and cells outside attribute columns or rows are skipped.
        /// </summary>
        public void OnAttributeValueChanged(object sender, DatabindableEventArgs e)
        {
            if (_dataGrid == null || _dataGrid.SelectedCells == null || _dataGrid.SelectedCells.Count <= 1 ||
                e == null || e.Content == null || !(e.Content is KeyValuePair<string, string>)) return;

            var kv = (KeyValuePair<string, string>)e.Content;
            foreach (var cell in _dataGrid.SelectedCells)
            {
                if (cell.Column == null) continue;

                var colvm = cell.Column.Header as AttributeColumnVM;
                if (colvm == null) continue;

                var rowvm = cell.Item as SampleRowVM;
                if (rowvm == null) continue;

                rowvm.SetAttributeValue(colvm, kv.Value, false);
            }
        }

        /// <summary>
        /// Pastes clipboard text into the selected attribute cells. Carriage returns are dropped
        /// and tabs become newlines, so every tab- or line-separated value is one item. If the item
        /// count equals the number of selected attribute cells, values are assigned one to one;
        /// otherwise only the first value goes to every selected cell.
        /// </summary>
        void Paste(object sender, ExecutedRoutedEventArgs e)
        {
            if (_dataGrid == null || _dataGrid.SelectedCells == null || _dataGrid.SelectedCells.Count <= 0) return;

            string txt = ResourceUtils.GetClipboardText();
            // A blank clipboard becomes an empty string, which falls through to the single-value
            // path and empties the selected attribute cells.
            if (string.IsNullOrWhiteSpace(txt)) txt = string.Empty;

            txt = txt.Replace("\r", string.Empty);
            if (txt.Contains('\t')) txt = txt.Replace('\t', '\n');

            if (txt.Contains('\n'))
            {
                var vals = txt.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                // Text made only of newlines gives no values and leaves the cells unchanged.
                if (vals.Length == 0) return;

                // The second OrderBy is a stable sort by row index, so cells come out row by row,
                // and within a row by column display index. That matches the order of tab and line
                // separated clipboard text.
                var cells = _dataGrid.SelectedCells.Where(c => c.Column != null && c.Column.Header != null &&
                    c.Column.Header is AttributeColumnVM).OrderBy(c => c.Column.DisplayIndex).OrderBy(c => _dataGrid.Items.IndexOf(c.Item)).ToArray();

                // Example: "a\tb\r\nc" becomes "a\nb\nc", which is 3 values. Three selected cells
                // receive a, b and c in row-major order. Five selected cells would all receive
                // "a".
                if (cells.Length == vals.Length)
                {
                    for (int ii = 0; ii < cells.Length; ii++)
                    {
                        var cell = cells[ii];
                        var colvm = cell.Column.Header as AttributeColumnVM;
                        var rowvm = cell.Item as SampleRowVM;
                        if (rowvm != null && colvm != null) rowvm.SetAttributeValue(colvm, vals[ii], false);
                    }
                    return;
                }
                else txt = vals[0];
            }

            if (string.IsNullOrWhiteSpace(txt)) txt = string.Empty;
            foreach (var cell in _dataGrid.SelectedCells)
            {
                if (cell.Column == null) continue;

                var colvm = cell.Column.Header as AttributeColumnVM;
                if (colvm == null) continue;

                var rowvm = cell.Item as SampleRowVM;
                if (rowvm == null) continue;

                rowvm.SetAttributeValue(colvm, txt, false);
            }
        }

        /// <summary>
        /// Creates an editable, sortable text column for one AttributeColumnVM. The view model
        /// itself becomes the Header, which is how every other handler here recognises attribute
        /// columns. Resources are looked up by key, and a missing one leaves that template or style
        /// null.
        /// </summary>
        private void AddAttributeDataGridColumn(AttributeColumnVM col)
        {
            var newCol = new DataGridTextColumn();
            SetColumnBindingPath(newCol, col);
            newCol.CanUserSort = true;
            newCol.IsReadOnly = false;
            newCol.HeaderTemplate = TryFindResource("attributeColumnHeaderTemplate") as DataTemplate;
            newCol.Header = col;
            newCol.HeaderStyle = TryFindResource("attrColumnHeaderStyle") as Style;
            newCol.ElementStyle = TryFindResource("dataGridElementStyleKey") as Style;
            // This records the key the binding was built with, so SyncColumns can detect a later
            // ColumnKey change.
            newCol.SetValue(ColumnBindingKeyProperty, col.ColumnKey); //to help identify a column created at any time
            newCol.DisplayIndex = col.DisplayIndex;

            _dataGrid.Columns.Add(newCol);
        }

        /// <summary>
        /// Builds a new context menu on each right-click on an attribute column header, with
        /// rename, add, remove and clear-sorting commands from that column's view model. Headers
        /// whose DataContext isn't an AttributeColumnVM are left to default handling.
        /// </summary>
        private void OnColumnHeaderRightClick(object sender, MouseEventArgs e)
        {
            var colHeader = sender as System.Windows.Controls.Primitives.DataGridColumnHeader;
            if (colHeader == null) return;
            var colvm = colHeader.DataContext as AttributeColumnVM;
            if (colvm == null) return;

            ContextMenu ctxtMenu = new ContextMenu();
            ctxtMenu.DataContext = colvm;

            var mi = new MenuItem()
            {
                Header = "Rename Column",
                Command = colvm.RenameColumnCommand,
                CommandParameter = colvm
            };
            ctxtMenu.Items.Add(mi);

            mi = new MenuItem() { Header = "Add New Column", Command = colvm.AddNewColumnCommand };
            ctxtMenu.Items.Add(mi);

            mi = new MenuItem() { Header = "Remove Column", Command = colvm.RemoveColumnCommand, CommandParameter = colvm };
            ctxtMenu.Items.Add(mi);

            mi = new MenuItem() { Header = "Clear Sorting", Command = colvm.ClearSortingCommand };
            ctxtMenu.Items.Add(mi);

            colHeader.ContextMenu = ctxtMenu;
            ctxtMenu.PlacementTarget = colHeader;
            ctxtMenu.IsOpen = true;
            e.Handled = true;
        }

        /// <summary>
        /// Binds through the row's indexer: ColumnKey "K" gives the path ".[K]". The same path
        /// serves as SortMemberPath. TwoWay with PropertyChanged pushes each edit keystroke to the
        /// row instead of waiting for the cell to lose focus.
        /// </summary>
        private void SetColumnBindingPath(System.Windows.Controls.DataGridTextColumn col, AttributeColumnVM colVM)
        {
            string bindingPath = ".[" + colVM.ColumnKey + "]";
            col.SortMemberPath = bindingPath;
            col.Binding = new Binding(bindingPath)
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            };
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The first sync builds the columns for a view model whose columns existed before any
            // AttributeColumnsChanged event.
            SyncColumns(null, null);
        }

        /// <summary>
        /// Acts as a toggle. If any row is unselected, it selects all rows and all cells; if every
        /// row is already selected, it deselects every row and leaves the grid empty. e.Handled is
        /// set first so the grid's own select-all never runs, even on the early return.
        /// </summary>
        private void SelectAll_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            var vm = DataContext as SampleTableVM;
            if (_dataGrid == null || vm == null || vm.Rows.Count <= 0) return;

            _ignoreDataGridCellSelectionChanged = true;
            if (_dataGrid.SelectedCells.Count > 0) _dataGrid.SelectedCells.Clear();
            _ignoreDataGridCellSelectionChanged = false;

            if (vm.Rows.Any(r => !r.IsSelected))
            {
                foreach (var r in vm.Rows) r.IsSelected = true;

                _ignoreDataGridCellSelectionChanged = true;
                _dataGrid.SelectAllCells();
                _ignoreDataGridCellSelectionChanged = false;
            }
            else
            {
                foreach (var r in vm.Rows) r.IsSelected = false;
            }

            vm.RaiseTableSelectionChangedEvent();
        }

        /// <summary>
        /// Copies each attribute column's grid display index back into its view model, so the view
        /// model keeps the column order after the user drags a column or SyncColumns adds one.
        /// </summary>
        private void _dataGrid_ColumnDisplayIndexChanged(object sender, DataGridColumnEventArgs e)
        {
            var vm = DataContext as SampleTableVM;
            if (_dataGrid == null || vm == null) return;

            foreach (var col in _dataGrid.Columns)
            {
                var acvm = col.Header as AttributeColumnVM;
                if (acvm == null) continue;
                acvm.DisplayIndex = col.DisplayIndex;
            }
        }

        /// <summary>
        /// Toggles only the clicked row and keeps the other rows' selection, then rebuilds the cell
        /// selection from every selected row. Repeated header clicks therefore build up a multi-row
        /// selection.
        /// </summary>
        private void OnRowHeaderClicked(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            var rowHeader = sender as FrameworkElement;
            var vm = DataContext as SampleTableVM;
            if (vm != null && _dataGrid != null && rowHeader != null && rowHeader.DataContext != null && rowHeader.DataContext is SampleRowVM)
            {
                var row = rowHeader.DataContext as SampleRowVM;

                _ignoreDataGridCellSelectionChanged = true;
                if (_dataGrid.SelectedCells.Count > 0) _dataGrid.SelectedCells.Clear();
                _ignoreDataGridCellSelectionChanged = false;

                row.IsSelected = !row.IsSelected;
                _ignoreDataGridCellSelectionChanged = true;
                SelectRowCells(vm.Rows.Where(r => r.IsSelected));
                _ignoreDataGridCellSelectionChanged = false;

                vm.RaiseTableSelectionChangedEvent();
            }
        }

        private void ClearSorting_Click(object sender, RoutedEventArgs e)
        {
            // The button path reaches the same reset as the view model's ClearSortingEvent.
            ClearSorting(sender, new DatabindableEventArgs(null));
        }

        /// <summary>
        /// Removes the sort arrow from every column and restores the rows with SortByOriginalIndex.
        /// </summary>
        public void ClearSorting(object sender, DatabindableEventArgs e)
        {
            var vm = DataContext as SampleTableVM;
            if (_dataGrid == null || vm == null) return;

            foreach (var col in _dataGrid.Columns)
            {
                if (col.SortDirection != null) col.SortDirection = null;
            }
            vm.Rows.SortByOriginalIndex();
        }

        #region ColumnBindingKey
        /// <summary>
        /// Attached property that holds the ColumnKey a column's binding was built from.
        /// SyncColumns compares it with the view model's current key.
        /// </summary>
        public static readonly DependencyProperty ColumnBindingKeyProperty =
            DependencyProperty.RegisterAttached("ColumnBindingKey", typeof(string), typeof(DataGridColumn), new PropertyMetadata());
        public static void SetColumnBindingKey(UIElement element, string value)
        {
            element.SetValue(ColumnBindingKeyProperty, value);
        }

        public static string GetColumnBindingKey(UIElement element)
        {
            return element.GetValue(ColumnBindingKeyProperty) as string;
        }
        #endregion

        /// <summary>
        /// Row selection follows the user's cell selection: a row is selected if any of its cells
        /// is, so picking one cell in a row selects that row. Changes made under the ignore flag
        /// are skipped here.
        /// </summary>
        private void _dataGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            var vm = DataContext as SampleTableVM;

            if (_dataGrid == null || vm == null || _ignoreDataGridCellSelectionChanged) return;

            foreach (var r in vm.Rows) r.IsSelected = false;
            foreach (var cell in _dataGrid.SelectedCells)
            {
                var row = cell.Item as SampleRowVM;
                if (row != null) row.IsSelected = true;
            }
            vm.RaiseTableSelectionChangedEvent();
        }

        /// <summary>
        /// Replaces the grid's sorting so that only one column is sorted at a time. Direction goes
        /// null to Ascending, Ascending to Descending and Descending to Ascending. Attribute
        /// columns sort through SortByColumn and the "File Name" header through SortByFileName;
        /// other columns only get the arrow. e.Handled stops the grid from sorting its view as
        /// well.
        /// </summary>
        private void _dataGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            var vm = DataContext as SampleTableVM;
            if (e == null || vm == null || e.Column == null || _dataGrid == null) return;

            foreach (var c in _dataGrid.Columns)
            {
                if (c != e.Column) c.SortDirection = null;
            }

            var direction = ListSortDirection.Ascending;
            if (e.Column.SortDirection != null)
            {
                direction = e.Column.SortDirection.Value;
                direction = direction == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
            }
            e.Column.SortDirection = direction;

            var attrCol = e.Column.Header as AttributeColumnVM;
            if (attrCol != null) vm.Rows.SortByColumn(attrCol, direction);
            else if ("File Name".Equals(e.Column.Header)) vm.Rows.SortByFileName(direction);

            e.Handled = true;
        }

        /// <summary>
        /// Imports dropped files, keeping only paths ending in .chp or .cel, case-insensitive. An
        /// exception while reading the drop data is swallowed and treated as no files.
        /// </summary>
        private void _dataGrid_Drop(object sender, DragEventArgs e)
        {
            string[] files = null;
            try
            {
                if (e != null && e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    files = e.Data.GetData(DataFormats.FileDrop) as string[];
                }
            }
            catch { }

            if (files == null || files.Length == 0) return;

            var vm = DataContext as SampleTableVM;
            if (vm == null) return;

            var sampleFiles = new List<string>(files.Length);
            foreach (var f in files)
            {
                if (string.IsNullOrEmpty(f)) continue;
                if (f.EndsWith(".chp", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".cel", StringComparison.OrdinalIgnoreCase))
                {
                    sampleFiles.Add(f);
                }
            }

            if (sampleFiles.Count > 0) vm.ImportFiles(sampleFiles.ToArray(), null);
        }

        /// <summary>
        /// Each time the menu becomes visible, a change notice for InstalledGeneLists is raised and
        /// the collection view resource is refreshed, so the menu's bound list is read again.
        /// </summary>
        private void GeneListContextMenu_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var cm = sender as ContextMenu;
            var vm = DataContext as SampleTableVM;
            if (cm != null && cm.IsVisible && vm != null)
            {
                vm.RaisePropertyChangedEvent("InstalledGeneLists");

                var gs = TryFindResource("installedGeneListCollection") as CollectionViewSource;
                if(gs != null && gs.View != null)
                    gs.View.Refresh();
            }
        }

        /// <summary>
        /// Delete sets every selected attribute cell to null. It is handled in PreviewKeyDown so
        /// the grid doesn't act on the key itself. Without a selection, the key passes through
        /// unchanged.
        /// </summary>
        private void _dataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_dataGrid == null || e == null || e.Key != Key.Delete) return;
            if (_dataGrid.SelectedCells == null || _dataGrid.SelectedCells.Count == 0) return;

            e.Handled = true;
            foreach (var cell in _dataGrid.SelectedCells)
            {
                if (cell.Column == null) continue;

                var colvm = cell.Column.Header as AttributeColumnVM;
                if (colvm == null) continue;

                var rowvm = cell.Item as SampleRowVM;
                if (rowvm == null) continue;

                rowvm.SetAttributeValue(colvm, null, false);
            }
        }

        /// <summary>
        /// Copies the rows marked IsSelected, which is not necessarily the cell selection, in the
        /// grid's current item order. Columns are written in display order. Example: with columns
        /// File Name and A, two rows give "f1\ta1\nf2\ta2". Every non-attribute column contributes
        /// row.FileName, and null values become empty strings.
        /// </summary>
        private void _dataGrid_CopyRows(object sender, EventArgs e)
        {
            if (_dataGrid == null) return;

            var txts = new List<string>();
            var cols = _dataGrid.Columns.OrderBy(c => c.DisplayIndex).ToList();
            foreach (var item in _dataGrid.Items)
            {
                var row = item as SampleRowVM;
                if (row != null && row.IsSelected)
                {
                    var vals = new string[_dataGrid.Columns.Count];
                    int i = 0;
                    foreach (var col in cols)
                    {
                        var colvm = col.Header as AttributeColumnVM;
                        string txt;
                        if (colvm == null) 
                            txt = row.FileName;
                        else
                            txt = row[colvm];

                        if (txt == null) txt = string.Empty;
                        vals[i++] = txt;
                    }
                    txts.Add(string.Join("\t", vals));
                }
            }

            ResourceUtils.ClearClipboard();
            ResourceUtils.SetClipboardText(string.Join("\n", txts), true);
        }
    }
}
