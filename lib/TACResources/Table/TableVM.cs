using System.Collections.Generic;
using System.Linq;
using TACLibrary.Config;
using TACLibrary.Table;
using TACResources.ViewModels;

namespace TACResources.Table
{
    public class TableColumnVM : BaseVM
    {
        private int _columnOrderIndex;

        public int ColumnOrderIndex
        {
            get { return _columnOrderIndex; }
            set { SetField(ref _columnOrderIndex, value); }
        }
    }

    /// <summary>
    /// A table view model over an <see cref="ITableAccessor"/>: one <see cref="RowVM"/> per accessor row
    /// (its id read from the accessor's id column) and one <see cref="TableColumnVM"/> per accessor column.
    /// </summary>
    public abstract class TableVM : DisposableVM
    {
        /// <param name="parent">Not used here (the callers pass null).</param>
        /// <param name="context">Not used here (the callers pass null).</param>
        protected TableVM(string tableName, ViewerSetting setting, object parent, object context)
        {
            Settings = setting ?? new ViewerSetting();
            Collection = new RowCollection();
        }

        public ViewerSetting Settings { get; private set; }

        public ITableAccessor TableAccessor { get; set; }

        /// <summary>The rows; the same instance for the table's lifetime.</summary>
        public RowCollection Collection { get; private set; }

        /// <summary>The accessor's columns in its order; null before the first load.</summary>
        public List<TableColumnVM> AllColumns { get; private set; }

        public virtual void Initialize()
        {
            Reload(true);
        }

        /// <summary>
        /// Rereads the columns and, when reloadRows, the rows from the accessor; rows keep their selection by id.
        /// </summary>
        public virtual void Reload(bool reloadRows)
        {
            ITableAccessor accessor = TableAccessor;
            AllColumns = accessor == null ? null : accessor.Columns.Select(c => new TableColumnVM()).ToList();
            OnPropertyChanged(nameof(AllColumns));

            if (!reloadRows)
                return;

            HashSet<string> selected = new HashSet<string>(Collection.SelectedRows.Select(r => r.ID).Where(id => id != null));
            // a row keeps its RowVM across reloads (those who hold it, such as the graphs, still find it), only its index changes
            Dictionary<string, RowVM> previous = new Dictionary<string, RowVM>();
            foreach (RowVM row in Collection.Where(r => r.ID != null))
                previous[row.ID] = row;
            List<RowVM> rows = new List<RowVM>();
            if (accessor != null)
            {
                ITableColumn<string> idColumn = accessor.TryGetColumn<string>(new ColumnIdentifier(accessor.IDColumnKey), false);
                for (int i = 0; i < accessor.RowCount; i++)
                {
                    string id = null;
                    if (idColumn != null)
                        idColumn.TryGetValue(i, out id);
                    RowVM row;
                    if (id == null || !previous.TryGetValue(id, out row))
                        row = new RowVM(i, id);
                    row.RowIndex = i;
                    row.IsSelected = id != null && selected.Contains(id);
                    rows.Add(row);
                }
            }
            Collection.Reset(rows);
        }

        public void Save()
        {
        }

        protected virtual List<TableViewSetting> GetDefaultViewSettings()
        {
            return new List<TableViewSetting>();
        }
    }
}
