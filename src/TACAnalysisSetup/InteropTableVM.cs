/*
 * Wraps a SampleTableVM in a TableVM named interop_table so the generic table view can display it,
 * building a new InteropTableAccessor each time it initializes or reloads. A column or row change
 * in the sample table saves current state, clears the stored last row selection and reloads all
 * rows. Row selection is mirrored both ways by index, and the shared _ignoreSelectionChanged flag
 * keeps one direction's update from echoing back through the other. OnDispose detaches every
 * handler the constructor attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TACAnalysisSetup.SampleTable;
using TACLibrary.Config;
using TACLibrary.Table;
using TACResources;
using TACResources.Table;

namespace TACAnalysisSetup
{
    public class InteropTableVM : TableVM
    {
        private SampleTableVM _sampleTable;

        public event EventHandler OnReloading;
        public event EventHandler OnReloaded;

        public InteropTableVM(SampleTableVM sampleTable)
            : base("interop_table", new ViewerSetting(), null, null)
        {
            _sampleTable = sampleTable;
            _sampleTable.AttributeColumnsChanged += new EventHandler<DatabindableEventArgs>(_sampleTable_AttributeColumnsChanged);
            _sampleTable.TableRowsChanged += new EventHandler(_sampleTable_TableRowsChanged);
            _sampleTable.TableSelectionChanged += new EventHandler(_sampleTable_TableSelectionChanged);
            this.Collection.SelectionChanged += new EventHandler(This_SelectionChanged);
        }

        public override void Reload(bool reloadRows)
        {
            if (OnReloading != null)
                OnReloading(this, EventArgs.Empty);

            // The new accessor snapshots the sample table's current columns and row count, so it
            // must be replaced before base.Reload reads it.
            this.TableAccessor = new InteropTableAccessor(_sampleTable);
            base.Reload(reloadRows);

            if (this.AllColumns != null)
            {
                // Renumbers columns in AllColumns order, e.g. three columns get indices 0, 1 and
                // 2, replacing any earlier ordering.
                int orderIndex = 0;

                foreach (var col in this.AllColumns)
                {
                    col.ColumnOrderIndex = orderIndex++;
                }
            }

            if (OnReloaded != null)
                OnReloaded(this, EventArgs.Empty);
        }

        private void _sampleTable_AttributeColumnsChanged(object sender, DatabindableEventArgs e)
        {
            // Column changes take the row-change path, since the accessor's column list is rebuilt
            // only on reload.
            _sampleTable_TableRowsChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Set while one sync direction is pushing a selection, so the event it raises on the other
        /// side returns early.
        /// </summary>
        private bool _ignoreSelectionChanged;

        private void This_SelectionChanged(object sender, EventArgs e)
        {
            SyncSelectionToSampleTable();
        }

        public string GetFilePath(int rowIndex)
        {
            // No bounds check here, unlike the interop column classes.
            return _sampleTable.Rows[rowIndex].FilePath;
        }

        void _sampleTable_TableSelectionChanged(object sender, EventArgs e)
        {
            SyncSelection();
        }

        void _sampleTable_TableRowsChanged(object sender, EventArgs e)
        {
            // Failures while saving or clearing the setting are swallowed so the reload below
            // still runs.
            try
            {
                this.Save();
                Settings.Set("TableLastRowSelection", null);
            }
            catch
            {

            }

            Reload(true);
        }

        public override void Initialize()
        {
            // The accessor must exist before base.Initialize, and selection is copied in only
            // after the rows exist.
            this.TableAccessor = new InteropTableAccessor(_sampleTable);
            base.Initialize();
            SyncSelection();
        }

        private void SyncSelection()
        {
            // Skipped when row counts differ, because positions would not line up, e.g. before a
            // reload has caught up with the sample table.
            if (_sampleTable == null || _sampleTable.Rows.Count != Collection.Count || _ignoreSelectionChanged)
                return;

            _ignoreSelectionChanged = true;

            List<RowVM> rows = new List<RowVM>();

            for (int i = 0; i < _sampleTable.Rows.Count; i++)
            {
                if (_sampleTable.Rows[i].IsSelected)
                {
                    rows.Add(Collection[i]);
                }
            }

            Collection.Select(rows);
            _ignoreSelectionChanged = false;
        }

        private void SyncSelectionToSampleTable()
        {
            // Same guards as SyncSelection, applied in the opposite direction.
            if (_sampleTable == null || _sampleTable.Rows.Count != Collection.Count || _ignoreSelectionChanged)
                return;

            _ignoreSelectionChanged = true;

            List<SampleRowVM> rows = new List<SampleRowVM>();

            for (int i = 0; i < _sampleTable.Rows.Count; i++)
            {
                if (this.Collection[i].IsSelected)
                {
                    rows.Add(_sampleTable.Rows[i]);
                }
            }

            _sampleTable.SelectRows(rows);
            _ignoreSelectionChanged = false;
        }

        protected override List<TableViewSetting> GetDefaultViewSettings()
        {
            return new List<TableViewSetting>(0);
        }

        protected override void OnDispose()
        {
            if (this._sampleTable != null)
            {
                _sampleTable.AttributeColumnsChanged -= _sampleTable_AttributeColumnsChanged;
                _sampleTable.TableRowsChanged -= _sampleTable_TableRowsChanged;
                _sampleTable.TableSelectionChanged -= _sampleTable_TableSelectionChanged;
                _sampleTable = null;
                this.Collection.SelectionChanged -= This_SelectionChanged;
            }

            base.OnDispose();
        }
    }
}
