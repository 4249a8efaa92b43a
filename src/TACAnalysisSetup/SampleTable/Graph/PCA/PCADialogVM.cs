/*
 * A dialog view model that hosts a PCAControlVM built over the rows of an InteropTableVM. On
 * construction it always loads the PCA. After the table's rows change it reloads on its own only
 * for tables under PCA_AUTOLOAD_LIMIT rows; for larger tables it sets NeedLoading and waits for
 * PerformPCACommand. Around a table reload it saves the colour-by and shape-by column choices and
 * restores each one that still exists. OnDispose detaches every handler it attached and disposes
 * the PCA view model.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using TACLibrary.Config;
using TACResources;
using TACResources.Table;
using TACResources.ViewModels;

using TACPCALibrary;

namespace TACAnalysisSetup.SampleTable.Graph.PCA
{
    public class PCADialogVM : DialogVM
    {
        public PCAControlVM PCA { get; private set; }
        /// <summary>
        /// True while a PCA load is waiting for the user; PCALoaded sets it back to false.
        /// </summary>
        private bool _needLoading;
        public bool NeedLoading 
        { 
            get => _needLoading;
            private set => SetField(ref _needLoading, value);
        }
        public ICommand PerformPCACommand { get; private set; }

        private InteropTableVM _table;
        /// <summary>
        /// These hold the column choices only between OnReloading and OnReloaded, and OnReloaded
        /// clears them again.
        /// </summary>
        private string _lastColorBy;
        private string _lastShapeBy;

        public PCADialogVM(InteropTableVM table) : base("PCA", new Size(800, 600),
            new DialogWindowOptions
            {
                Button = DialogButton.OKCancel,
                HandleEnterKey = false,
                HandleEscKey = false,
                HasDialogService = true,
                HasWindowMinimizeButton = true,
                HasWindowCloseButton = true
            })
        {
            _table = table;
            PerformPCACommand = new GenericCommand(PerformPCA);

            PCA = new PCAControlVM(table, new ViewerSetting());

            // Forced, so the dialog shows a PCA on opening whatever the table size.
            UpdatePCAAutomatically(true);
            PCA.PCALoaded += OnPCALoaded;

            _table.OnReloading += _table_OnReloading;
            _table.OnReloaded += _table_OnReloaded;
            _table.Collection.CollectionChanged += Table_CollectionChanged;
        }

        private void OnRefreshAttributes()
        {
            PCA?.RefreshColorShapeLabel();
        }

        private void _table_OnReloaded(object sender, EventArgs e)
        {
            if (PCA != null)
            {
                var cols = PCA.Columns.ToArray();
                // Columns are matched on Item2. A saved choice comes back only if that column
                // still exists after the reload; otherwise it is cleared so no stale column name
                // remains.
                if (_lastColorBy != null && cols.Any(c => c.Item2 == _lastColorBy))
                    PCA.ColorByColumn = _lastColorBy;
                else
                    PCA.ColorByColumn = null;

                if (_lastShapeBy != null && cols.Any(c => c.Item2 == _lastShapeBy))
                    PCA.ShapeByColumn = _lastShapeBy;
                else
                    PCA.ShapeByColumn = null;
            }
            _lastColorBy = null;
            _lastShapeBy = null;
        }

        private void _table_OnReloading(object sender, EventArgs e)
        {
            if (PCA != null)
            {
                _lastColorBy = PCA.ColorByColumn;
                _lastShapeBy = PCA.ShapeByColumn;
            }
            else
            {
                _lastColorBy = null;
                _lastShapeBy = null;
            }
        }

        private void Table_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // A sort alone leaves the same set of rows, so the PCA is not recomputed.
            if (RowCollection.IsSortingOnly(sender))
                return;
            UpdatePCAAutomatically(false);
        }

        private void OnPCALoaded(object sender, EventArgs e)
        {
            NeedLoading = false;
        }

        protected override FrameworkElement CreateNewView() => new PCADialogView();

        private const int PCA_AUTOLOAD_LIMIT = 200;
        private void UpdatePCAAutomatically(bool forceUpdate)
        {
            if (PCA == null)
                return;
            // With the limit of 200, a 150-row table reloads at once, while a 500-row table only
            // sets NeedLoading.
            if (_table.Collection.Count < PCA_AUTOLOAD_LIMIT || forceUpdate)
            {
                LoadPCA(true);
            }
            else
            {
                // Need to click LOAD to load PCA.
                NeedLoading = true;
            }
        }

        private void PerformPCA()
        {
            // The command does nothing unless a load is pending.
            if (!NeedLoading)
                return;

            LoadPCA(true);
        }

        private void LoadPCA(bool async)
        {
            if (PCA == null) return;

            // Works on a snapshot of the rows. An ID that ends in ".CEL", in any letter case,
            // becomes a Sample row and every other ID a Probe row; each row carries the file path
            // of its table row.
            var list = _table.Collection.ToArray();
            PCADataRow[] data = new PCADataRow[list.Length];
            for (int i = 0; i < list.Length; i++)
            {
                var item = list[i];
                data[i] = new PCADataRow(item.ID,
                    item.ID.EndsWith(".CEL", StringComparison.OrdinalIgnoreCase)
                        ? PCADataType.Sample
                        : PCADataType.Probe) { FilePath = _table.GetFilePath(item.RowIndex) };
            }

            PCA.Load(list, data, async);
        }

        /// <summary>
        /// Detaches handlers before it nulls the references, so later events from the table no
        /// longer reach this dialog.
        /// </summary>
        protected override void OnDispose()
        {
            if (PCA != null)
            {
                PCA.PCALoaded -= OnPCALoaded;
                PCA.Dispose();
                PCA = null;
            }

            if (_table != null)
            {
                _table.OnReloading -= _table_OnReloading;
                _table.OnReloaded -= _table_OnReloaded;
                _table.Collection.CollectionChanged -= Table_CollectionChanged;
                _table = null;
            }
            base.OnDispose();
        }
    }
}
