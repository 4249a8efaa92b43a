using System;
using System.Collections.Generic;

namespace TACLibrary.Table
{
    /// <summary>
    /// A table of rows and typed columns that the table view models read.
    /// </summary>
    public interface ITableAccessor
    {
        event Action<ITableAccessor, List<TableAccessorColumnChangeEventArgs>> ColumnsChanged;

        List<ColumnInfo> Columns { get; }

        string IDColumnKey { get; }

        int RowCount { get; }

        string TableName { get; }

        ITableColumn GetColumn(ColumnInfo colInfo, bool inverse);

        ITableColumn GetColumn(ColumnIdentifier colID, bool inverse);

        ITableColumn<T> GetColumn<T>(ColumnInfo colInfo, bool inverse);

        ITableColumn<T> GetColumn<T>(ColumnIdentifier colID, bool inverse);

        ColumnInfo GetColumnInfo(ColumnIdentifier colID, bool throwErrorOnNotFound = false);

        bool HasColumn(ColumnIdentifier colID);

        void RemoveColumn(ColumnIdentifier colID);

        ITableColumn AddColumn(ColumnIdentifier colID, string colName, TableColumnType colType, TableValueType valType, bool? isNullable = null, ColumnIdentifier alias = null, bool? indexed = null);

        ITableColumn<T> TryGetColumn<T>(ColumnIdentifier colID, bool inverse);

        void RaiseColumnsChangedEvent(List<TableAccessorColumnChangeEventArgs> changes);

        void SaveComments();

        Dictionary<string, int> GetMappings();
    }

    public interface ITableColumn
    {
        ColumnIdentifier ColumnID { get; }

        string ColumnName { get; }

        TableColumnType ColumnType { get; }

        string GUID { get; }

        bool IsNullable { get; }

        TableValueType ValueType { get; }

        void Load();

        void RemoveValue(int rowIndex);

        void Save();
    }

    public interface ITableColumn<T> : ITableColumn
    {
        void SetValue(int rowIndex, T value);

        void SetValues(T[] values);

        bool TryGetValue(int rowIndex, out T value);
    }

    public enum TableColumnType
    {
        Data,
        Classification
    }

    public enum TableValueType
    {
        Text
    }

    public class TableAccessorColumnChangeEventArgs : EventArgs
    {
    }
}
