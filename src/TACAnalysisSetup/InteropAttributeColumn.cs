/*
 * Exposes one attribute column of a SampleTableVM as an ITableColumn<string>, reading and writing
 * the value each sample row stores under the column's key. Column metadata comes from the
 * ColumnInfo passed in, and the column type is fixed to Data. Load, Save and SetValues do nothing,
 * so every change goes straight into the rows through SetValue.
 */
using TACAnalysisSetup.SampleTable;
using TACLibrary;
using TACLibrary.Table;
using TACResources;

namespace TACAnalysisSetup
{
    public class InteropAttributeColumn : ITableColumn<string>
    {
        private readonly ColumnInfo _colInfo;
        private readonly SampleTableVM _sampleTable;

        public InteropAttributeColumn(ColumnInfo colInfo, SampleTableVM sampleTable)
        {
            this._colInfo = colInfo;
            this._sampleTable = sampleTable;
        }

        public ColumnIdentifier ColumnID
        {
            get { return _colInfo.ColumnID; }
        }

        public string ColumnName
        {
            get { return _colInfo.ColumnName; }
        }

        public TableColumnType ColumnType
        {
            get { return TableColumnType.Data; }
        }

        public string GUID
        {
            get { return _colInfo.GUID; }
        }

        public bool IsNullable
        {
            get { return _colInfo.IsNullable; }
        }

        public TableValueType ValueType
        {
            get { return _colInfo.ValueType; }
        }

        public void Load()
        {
        }

        public void RemoveValue(int rowIndex)
        {
            // Removal is a write of null through SetValue, so the same bounds check applies.
            SetValue(rowIndex, null);
        }

        public void Save()
        {
        }

        public void SetValue(int rowIndex, string value)
        {
            // An out-of-range index, such as -1 or Rows.Count, is ignored rather than throwing.
            if (rowIndex >= 0 && rowIndex < _sampleTable.Rows.Count)
            {
                _sampleTable.Rows[rowIndex][ColumnID.ColumnKey] = value;
            }
        }

        public void SetValues(string[] values)
        {
        }

        public bool TryGetValue(int rowIndex, out string value)
        {
            if (rowIndex >= 0 && rowIndex < _sampleTable.Rows.Count)
            {
                if (_sampleTable.Rows[rowIndex].TryGetValue(ColumnID.ColumnKey, out value))
                    return true;
            }

            // Reached for an out-of-range index or when the row has no entry under the column key;
            // both report false with a null value.
            value = null;
            return false;
        }
    }
}
