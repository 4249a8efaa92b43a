using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using TACResources.ViewModels;

namespace TACResources.Table
{
    public class RowVM : BaseVM
    {
        private bool _isSelected;

        public RowVM(int rowIndex, string id)
        {
            RowIndex = rowIndex;
            ID = id;
        }

        public int RowIndex { get; internal set; }

        public string ID { get; private set; }

        public bool IsSelected
        {
            get { return _isSelected; }
            internal set { SetField(ref _isSelected, value); }
        }
    }

    /// <summary>
    /// The rows of a <see cref="TableVM"/> and their selection. CollectionChanged (Reset) is raised when the
    /// table reloads its rows; SelectionChanged when the selection changes.
    /// </summary>
    public class RowCollection : IEnumerable<RowVM>, INotifyCollectionChanged
    {
        private List<RowVM> _rows = new List<RowVM>();

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public event EventHandler SelectionChanged;

        public int Count
        {
            get { return _rows.Count; }
        }

        public RowVM this[int index]
        {
            get { return _rows[index]; }
        }

        public IEnumerable<RowVM> SelectedRows
        {
            get { return _rows.Where(r => r.IsSelected); }
        }

        /// <summary>Selects exactly the given rows.</summary>
        public void Select(List<RowVM> rows)
        {
            HashSet<RowVM> selected = new HashSet<RowVM>(rows);
            bool changed = false;
            foreach (RowVM row in _rows)
            {
                bool isSelected = selected.Contains(row);
                if (row.IsSelected != isSelected)
                {
                    row.IsSelected = isSelected;
                    changed = true;
                }
            }

            if (changed)
                SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        public void ClearSelection()
        {
            Select(new List<RowVM>());
        }

        /// <summary>
        /// Whether the change raised by sender only reordered the rows. The rows here are never reordered in
        /// place (every change replaces them), so this is always false.
        /// </summary>
        public static bool IsSortingOnly(object sender)
        {
            return false;
        }

        internal void Reset(List<RowVM> rows)
        {
            _rows = rows;
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public IEnumerator<RowVM> GetEnumerator()
        {
            return _rows.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
