/*
 * A list of sample rows that raises collection and property notifications only when Refresh is
 * called, since the inherited List methods raise none. Each sort wraps a key comparer in
 * SampleRowSorter, which swaps arguments for descending order and breaks ties on each row's
 * LastSortIndex; Refresh then renumbers LastSortIndex to the new order, so a later sort keeps the
 * current order among equal keys.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using TACLibrary;

namespace TACAnalysisSetup.SampleTable
{
    public class SampleRowCollection : List<SampleRowVM>, INotifyCollectionChanged, INotifyPropertyChanged
    {
        #region INotifyCollectionChanged Members

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        #endregion INotifyCollectionChanged Members

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion INotifyPropertyChanged Members

        #region SampleRowSorter Class

        /// <summary>
        /// Tie-breaking on LastSortIndex makes List.Sort keep the previous order among equal keys.
        /// Because the swap happens first, ties come out reversed when descending: rows A (index 0)
        /// and B (index 1) with equal keys give A, B ascending and B, A descending.
        /// </summary>
        private class SampleRowSorter : IComparer<SampleRowVM>
        {
            private readonly ListSortDirection _direction;
            private IComparer<SampleRowVM> _comparer;

            public SampleRowSorter(ListSortDirection direction, IComparer<SampleRowVM> comparer)
            {
                this._direction = direction;
                this._comparer = comparer;
            }

            public int Compare(SampleRowVM x, SampleRowVM y)
            {
                if (_direction == ListSortDirection.Descending)
                {
                    var t = y;
                    y = x;
                    x = t;
                }

                int result = _comparer.Compare(x, y);
                if (result == 0)
                {
                    result = x.LastSortIndex.CompareTo(y.LastSortIndex);
                }
                return result;
            }
        }

        #endregion SampleRowSorter Class

        #region FileNameComparer

        private class FileNameComparer : IComparer<SampleRowVM>
        {
            readonly AlphaNumericComparer _comparer = new AlphaNumericComparer(1, -1);

            public FileNameComparer() { }

            public int Compare(SampleRowVM x, SampleRowVM y)
            {
                return this._comparer.Compare(x.FileName, y.FileName);
            }
        }

        #endregion FileNameComparer

        #region OriginalIndexComparer

        private class OriginalIndexComparer : IComparer<SampleRowVM>
        {
            public OriginalIndexComparer() { }

            public int Compare(SampleRowVM x, SampleRowVM y)
            {
                return x.OriginalRowIndex.CompareTo(y.OriginalRowIndex);
            }
        }

        #endregion OriginalIndexComparer

        #region AttributeComparer

        private class AttributeComparer : IComparer<SampleRowVM>
        {
            private readonly AttributeColumnVM _col;
            readonly AlphaNumericComparer _comparer = new AlphaNumericComparer(1, -1);

            public AttributeComparer(AttributeColumnVM col)
            {
                this._col = col;
            }

            public int Compare(SampleRowVM x, SampleRowVM y)
            {
                // Rows without a value compare as the empty string, because the row indexer
                // returns that for missing keys.
                return this._comparer.Compare(x[_col], y[_col]);
            }
        }

        #endregion AttributeComparer

        /// <summary>
        /// Needed after every reordering so bound views reload and the next sort's tie-break uses
        /// the current order.
        /// </summary>
        public void Refresh()
        {
            int i = 0;
            foreach (var row in this)
                row.LastSortIndex = i++;

            if (this.CollectionChanged != null)
                this.CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));

            OnPropertyChanged("Count");
        }

        private void OnPropertyChanged(string propertyName)
        {
            var handler = this.PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        #region Sorting

        public void SortByFileName(ListSortDirection direction)
        {
            // An empty list skips both the sort and the Reset notification.
            if (this.Count == 0) return;

            this.Sort(new SampleRowSorter(direction, new FileNameComparer()));
            this.Refresh();
        }

        public void SortByOriginalIndex()
        {
            if (this.Count == 0) return;

            // Restores the order rows had when created, ascending by OriginalRowIndex.
            this.Sort(new SampleRowSorter(ListSortDirection.Ascending, new OriginalIndexComparer()));
            this.Refresh();
        }

        public void SortByColumn(AttributeColumnVM col, ListSortDirection direction)
        {
            // A null column leaves the order unchanged and raises nothing.
            if (this.Count == 0 || col == null) return;

            this.Sort(new SampleRowSorter(direction, new AttributeComparer(col)));
            this.Refresh();
        }

        #endregion Sorting
    }
}
