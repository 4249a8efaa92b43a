/*
 * Presents a SampleTableVM as an ITableAccessor, taking a snapshot of its columns and row count at
 * construction, with a file-name ID column first and the attribute columns after it in
 * DisplayIndex order. Each ColumnInfo maps to a column object that reads the sample rows on
 * demand, so cell values stay current but Columns and RowCount are not updated when the sample
 * table changes. Adding or removing columns and saving comments throw NotSupportedException.
 * GetMappings turns the ID column into a lookup from file name to row index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TACAnalysisSetup.SampleTable;
using TACLibrary;
using TACLibrary.Table;

namespace TACAnalysisSetup
{
    public class InteropTableAccessor : ITableAccessor
    {
        public event Action<ITableAccessor, List<TableAccessorColumnChangeEventArgs>> ColumnsChanged;

        /// <summary>
        /// Lookups use ColumnInfo's own equality, so callers should pass instances obtained from
        /// Columns or GetColumnInfo.
        /// </summary>
        private readonly Dictionary<ColumnInfo, ITableColumn> _columnsDict;

        public InteropTableAccessor(SampleTableVM sampleTable)
        {
            // The +1 leaves room for the ID column on top of every attribute column.
            Columns = new List<ColumnInfo>(sampleTable.AttributeColumns.Count + 1);
            RowCount = sampleTable.Rows.Count;

            _columnsDict = new Dictionary<ColumnInfo, ITableColumn>(sampleTable.AttributeColumns.Count + 1);

            // A fresh GUID is generated on each construction, so column GUIDs differ every time an
            // accessor is rebuilt.
            var colIdCol = new ColumnInfo(new ColumnIdentifier(IDColumnKey), "File Name", TableColumnType.Classification, TableValueType.Text, false, Guid.NewGuid().ToString(), null, false);
            
            Columns.Add(colIdCol);
            _columnsDict.Add(colIdCol, new InteropIDColumn(colIdCol, sampleTable));

            // Sorting by DisplayIndex makes Columns follow the sample table's display order; e.g.
            // DisplayIndex values 2, 0, 1 end up at positions 3, 1, 2, after the ID column at 0.
            foreach (var col in sampleTable.AttributeColumns.Values.OrderBy(c => c.DisplayIndex).ToArray())
            {
                var info = new ColumnInfo(new ColumnIdentifier(col.ColumnKey), col.ColumnName, TableColumnType.Data, TableValueType.Text, false, Guid.NewGuid().ToString(), null, false);
                Columns.Add(info);
                _columnsDict.Add(info, new InteropAttributeColumn(info, sampleTable));
            }
        }

        public List<ColumnInfo> Columns { get; private set; }

        public string IDColumnKey { get { return "__sampletable_filename__"; } }

        public int RowCount { get; private set; }

        public string TableName { get { return "interop_table"; } }

        public ITableColumn GetColumn(ColumnInfo colInfo, bool inverse)
        {
            // The dictionary indexer throws KeyNotFoundException for an unknown ColumnInfo;
            // inverse is ignored here.
            return _columnsDict[colInfo];
        }

        public ITableColumn GetColumn(ColumnIdentifier colID, bool inverse)
        {
            // Passing true makes an unknown ID throw from GetColumnInfo with its name, instead of
            // failing later on a null key.
            return GetColumn(GetColumnInfo(colID, true), inverse);
        }

        public ITableColumn<T> GetColumn<T>(ColumnInfo colInfo, bool inverse)
        {
            var col = GetColumn(colInfo, inverse);

            if (col is ITableColumn<T>)
                return (ITableColumn<T>)col;
            else
                throw new Exception(string.Format("Unable to cast the col {0} from {1} to {2}.", colInfo.ColumnID.ID, col.GetType(), typeof(T)));
        }

        public ITableColumn<T> GetColumn<T>(ColumnIdentifier colID, bool inverse)
        {
            return GetColumn<T>(GetColumnInfo(colID, true), inverse);
        }

        public ColumnInfo GetColumnInfo(ColumnIdentifier colID, bool throwErrorOnNotFound = false)
        {
            // Linear scan using ColumnIdentifier's == operator, returning the first match or null.
            var ret = Columns.FirstOrDefault(c => c.ColumnID == colID);

            if (throwErrorOnNotFound && ret == null)
                throw new Exception(string.Format("The column {0} does not exist.", colID.ID));

            return ret;
        }

        public bool HasColumn(ColumnIdentifier colID)
        {
            return GetColumnInfo(colID) != null;
        }

        public void RemoveColumn(ColumnIdentifier colID)
        {
            throw new NotSupportedException();
        }

        public ITableColumn AddColumn(ColumnIdentifier colID, string colName, TableColumnType colType, TableValueType valType, bool? isNullable = default(bool?), ColumnIdentifier alias = null, bool? indexed = default(bool?))
        {
            throw new NotSupportedException("AddColumn is not supported for InteropTableAccessor");
        }

        /// <summary>
        /// Unlike GetColumn&lt;T&gt;, returns null for both an unknown ID and a type mismatch
        /// instead of throwing.
        /// </summary>
        public ITableColumn<T> TryGetColumn<T>(ColumnIdentifier colID, bool inverse)
        {
            ColumnInfo colInfo = GetColumnInfo(colID, false);

            if (colInfo == null)
                return null;

            var col = GetColumn(colInfo, inverse);

            if (col is ITableColumn<T>)
                return (ITableColumn<T>)col;
            else
                return null;
        }

        public void RaiseColumnsChangedEvent(List<TableAccessorColumnChangeEventArgs> changes)
        {
            if (ColumnsChanged != null)
                ColumnsChanged(this, changes);
        }

        public void SaveComments()
        {
            throw new NotSupportedException();
        }

        public Dictionary<string, int> GetMappings()
        {
            var idCol = GetColumn<string>(new ColumnIdentifier(IDColumnKey), false);
            Dictionary<string, int> mappings = new Dictionary<string, int>(RowCount);
            for (int i = 0; i < RowCount; i++)
            {
                string value;

                if (idCol.TryGetValue(i, out value))
                {
                    // Assignment rather than Add means duplicate file names keep the last row
                    // index instead of throwing; e.g. a.txt at rows 0 and 3 maps to 3. Rows whose
                    // TryGetValue fails are left out.
                    mappings[value] = i;
                }
            }

            return mappings;
        }
    }
}
