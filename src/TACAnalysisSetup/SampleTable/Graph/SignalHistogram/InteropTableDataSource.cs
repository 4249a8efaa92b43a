/*
 * Adapts an InteropTableVM to ISignalHistogramDataSource. The categories are the row IDs, and each
 * value is the median that BoxPlotDataReader returns for the file of that row, read on each
 * GetValues call. Changes to the row collection and to the selection are passed on as DataUpdated
 * and SelectionChanged. Dispose detaches both handlers from the table's collection.
 */
using System;
using System.Linq;
using TACResources.IO;
using TACResources.Table;

namespace TACAnalysisSetup.SampleTable.Graph.SignalHistogram
{
    public class InteropTableDataSource : ISignalHistogramDataSource, IDisposable
    {
        public event EventHandler DataUpdated;
        public event EventHandler SelectionChanged;

        private readonly InteropTableVM _sourceTable;

        /// <summary>
        /// Lists the rows in the collection's current order, the same order GetValues uses, so
        /// index i of both arrays describes the same row.
        /// </summary>
        public string[] GetCategories() =>
            _sourceTable.Collection.Select((i) => i.ID).ToArray();

        public double[] GetValues() =>
            _sourceTable.Collection.Select((i) => BoxPlotDataReader.GetPercentiles(_sourceTable.GetFilePath(i.RowIndex)).Median).ToArray();

        public InteropTableDataSource(InteropTableVM sourceTable)
        {
            _sourceTable = sourceTable;
            _sourceTable.Collection.CollectionChanged += CollectionOnCollectionChanged;
            _sourceTable.Collection.SelectionChanged += CollectionOnSelectionChanged;
        }

        protected virtual void OnDataUpdated()
        {
            DataUpdated?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnSelectionChanged()
        {
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            _sourceTable.Collection.CollectionChanged -= CollectionOnCollectionChanged;
            _sourceTable.Collection.SelectionChanged -= CollectionOnSelectionChanged;
        }

        private void CollectionOnSelectionChanged(object sender, EventArgs eventArgs)
        {
            OnSelectionChanged();
        }

        private void CollectionOnCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
        {
            OnDataUpdated();
        }
    }
}
