/*
 * Contracts for reading a table column by column: the accessor lists columns and a row count and
 * hands out typed columns.
 */
using System;
using System.Collections.Generic;

namespace TACLibrary.Table
{
    public interface ITableAccessor
    {
        List<ColumnInfo> Columns { get; }

        string IDColumnKey { get; }

        int RowCount { get; }

        ITableColumn<T> GetColumn<T>(ColumnInfo colInfo, bool inverse);

        ITableColumn<T> TryGetColumn<T>(ColumnIdentifier colID, bool inverse);
    }

    public interface ITableColumn
    {
    }

    public interface ITableColumn<T> : ITableColumn
    {
        /// <summary>
        /// Returns false when the row has no value; PCAControlVM then leaves that point uncoloured.
        /// </summary>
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
