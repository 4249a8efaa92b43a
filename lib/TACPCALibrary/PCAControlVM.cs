/*
 * Computes a two-component PCA of sample files in the background and turns the scores into plot
 * points, coloured and shaped by values from chosen table columns. Load starts the work, and its
 * completion rebuilds Points and the axis labels. RefreshColorShapeLabel then maps each point's
 * table row to level indexes for the selected colour and shape columns, and changing either column
 * reruns that mapping. A load id discards results from a computation that a later Load replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TACLibrary.Config;
using TACLibrary.Table;
using TACResources;
using TACResources.Table;
using TACResources.ViewModels;

namespace TACPCALibrary
{
    public enum PCADataType
    {
        Sample,
        Probe
    }

    /// <summary>
    /// One sample: ID labels its point and FilePath is what PCA reads.
    /// </summary>
    public class PCADataRow
    {
        public PCADataRow(string id, PCADataType type)
        {
            ID = id;
        }

        public string ID { get; private set; }
        public string FilePath { get; set; }
    }

    public class PCAPoint
    {
        public string ID { get; set; }
        /// <summary>
        /// The point's row in the table, used to look up its colour and shape values.
        /// </summary>
        public int RowIndex { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        /// <summary>Index into <see cref="PCAControlVM.ColorLevels"/>; -1 when not coloured.</summary>
        public int ColorIndex { get; set; }
        /// <summary>Index into <see cref="PCAControlVM.ShapeLevels"/>; -1 when not shaped.</summary>
        public int ShapeIndex { get; set; }
    }

    public class PCAControlVM : DisposableVM
    {
        private TableVM _table;
        /// <summary>
        /// Incremented by each Load; a completion applies its results only while this still equals
        /// the id it captured.
        /// </summary>
        private int _loadId;
        private string _colorByColumn;
        private string _shapeByColumn;

        public event EventHandler PCALoaded;

        public PCAControlVM(TableVM table, ViewerSetting setting)
        {
            _table = table;
            Points = new List<PCAPoint>();
            ColorLevels = new List<string>();
            ShapeLevels = new List<string>();
        }

        /// <summary>The table's attribute columns: (column, column name).</summary>
        public List<Tuple<ColumnInfo, string>> Columns
        {
            // Rebuilt on every read and limited to Data columns. It is empty once the table is
            // released on dispose.
            get
            {
                if (_table == null || _table.TableAccessor == null)
                    return new List<Tuple<ColumnInfo, string>>();
                return _table.TableAccessor.Columns
                    .Where(c => c.ColumnType == TableColumnType.Data)
                    .Select(c => Tuple.Create(c, c.ColumnName)).ToList();
            }
        }

        public string ColorByColumn
        {
            get { return _colorByColumn; }
            // Rebuilds ColorLevels and every point's ColorIndex whenever SetField returns true.
            set { if (SetField(ref _colorByColumn, value)) RefreshColorShapeLabel(); }
        }

        public string ShapeByColumn
        {
            get { return _shapeByColumn; }
            set { if (SetField(ref _shapeByColumn, value)) RefreshColorShapeLabel(); }
        }

        public List<PCAPoint> Points { get; private set; }
        public List<string> ColorLevels { get; private set; }
        public List<string> ShapeLevels { get; private set; }
        public string XAxisLabel { get; private set; }
        public string YAxisLabel { get; private set; }

        public void Load(RowVM[] rows, PCADataRow[] data, bool async)
        {
            int loadId = ++_loadId;
            // Paths keep the order of data, so score row i belongs to data[i].
            string[] paths = data.Select(d => d.FilePath).ToArray();
            PCAResult result = null;

            TaskHelper.RunAsync(() =>
                {
                    // With fewer than two files, result stays null and the plot is cleared with
                    // plain axis labels.
                    if (paths.Length >= 2)
                        result = PCACalculator.Compute(paths, 2);
                },
                ex =>
                {
                    // Results of a disposed model or of a load that a newer Load superseded are
                    // dropped.
                    if (Disposed || loadId != _loadId)
                        return;
                    // After showing the error, the plot is still cleared and PCALoaded still
                    // fires.
                    if (ex != null)
                        DialogService.Instance.ShowException(ex, "PCA Error", string.Format("An error occurred while computing PCA:\n{0}", ex.Message));

                    Points = new List<PCAPoint>();
                    XAxisLabel = "PC1";
                    YAxisLabel = "PC2";
                    if (result != null)
                    {
                        // rows[i] and data[i] must describe the same sample, and rows must not be
                        // longer than the score list.
                        for (int i = 0; i < rows.Length; i++)
                        {
                            double[] s = result.Scores[i];
                            // Y is 0 when only one component came back.
                            Points.Add(new PCAPoint { ID = data[i].ID, RowIndex = rows[i].RowIndex, X = s[0], Y = s.Length > 1 ? s[1] : 0 });
                        }
                        // A share of 0.4523 gives "PC1 (45.2%)" under an English culture.
                        XAxisLabel = string.Format("PC1 ({0:P1})", result.VarianceShares[0]);
                        if (result.VarianceShares.Length > 1)
                            YAxisLabel = string.Format("PC2 ({0:P1})", result.VarianceShares[1]);
                    }

                    // Columns is raised too, so bindings re-read the column list together with the
                    // labels.
                    OnPropertyChanged("Columns", "XAxisLabel", "YAxisLabel");
                    // Applies the current colour and shape selections to the new points.
                    RefreshColorShapeLabel();
                    PCALoaded?.Invoke(this, EventArgs.Empty);
                }, async);
        }

        public void RefreshColorShapeLabel()
        {
            List<string> colorLevels, shapeLevels;
            // Both arrays are parallel to Points, one entry per point.
            int[] colors = GetLevelIndexes(_colorByColumn, out colorLevels);
            int[] shapes = GetLevelIndexes(_shapeByColumn, out shapeLevels);
            for (int i = 0; i < Points.Count; i++)
            {
                Points[i].ColorIndex = colors[i];
                Points[i].ShapeIndex = shapes[i];
            }
            ColorLevels = colorLevels;
            ShapeLevels = shapeLevels;
            OnPropertyChanged("ColorLevels", "ShapeLevels", "Points");
        }

        private int[] GetLevelIndexes(string columnName, out List<string> levels)
        {
            levels = new List<string>();
            // Every point starts at -1, meaning not coloured or not shaped.
            int[] indexes = Enumerable.Repeat(-1, Points.Count).ToArray();
            ColumnInfo info = Columns.Select(c => c.Item1).FirstOrDefault(c => c.ColumnName == columnName);
            // A null name, a name that isn't a Data column, or a missing table leaves all points
            // at -1 with no levels.
            if (columnName == null || info == null)
                return indexes;

            ITableColumn<string> column = _table.TableAccessor.GetColumn<string>(info, false);
            for (int i = 0; i < Points.Count; i++)
            {
                string value;
                // A row with no value or with empty text stays at -1 and adds no level.
                if (!column.TryGetValue(Points[i].RowIndex, out value) || string.IsNullOrEmpty(value))
                    continue;
                // Levels follow first appearance, not sort order: values A, B, A give indexes 0,
                // 1, 0 and levels [A, B].
                indexes[i] = levels.IndexOf(value);
                if (indexes[i] < 0)
                {
                    indexes[i] = levels.Count;
                    levels.Add(value);
                }
            }
            return indexes;
        }

        protected override void OnDispose()
        {
            // Releasing the table empties Columns; late completions are already skipped through
            // Disposed.
            _table = null;
            base.OnDispose();
        }
    }
}
