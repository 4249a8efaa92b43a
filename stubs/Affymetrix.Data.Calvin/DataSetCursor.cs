// Stands in for the data set access of the Affymetrix Calvin SDK (Affymetrix.Data.Calvin), which can't be had:
// typed columns and a cursor over the rows of one data set, read through a buffer of rows.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Affymetrix.Data.Calvin
{
    /// <summary>A column of a data set: name, type code and size in bytes within a row.</summary>
    public class ColumnBase
    {
        internal ColumnBase(string name, int size)
        {
            Name = name;
            Size = size;
        }

        public string Name { get; private set; }
        public int Size { get; private set; }

        internal static ColumnBase Create(string name, byte type, int size)
        {
            switch (type)
            {
                case 0: return new Column<sbyte>(name, size, (b, i) => (sbyte)b[i]);
                case 1: return new Column<byte>(name, size, (b, i) => b[i]);
                case 2: return new Column<short>(name, size, (b, i) => BinaryPrimitives.ReadInt16BigEndian(b.AsSpan(i)));
                case 3: return new Column<ushort>(name, size, (b, i) => BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(i)));
                case 4: return new Column<int>(name, size, (b, i) => BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(i)));
                case 5: return new Column<uint>(name, size, (b, i) => BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(i)));
                case 6: return new Column<float>(name, size, (b, i) => BinaryPrimitives.ReadSingleBigEndian(b.AsSpan(i)));
                case 7: return new Column<string>(name, size, (b, i) => Encoding.Latin1.GetString(b, i + 4, BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(i))));
                case 8: return new Column<string>(name, size, (b, i) => Encoding.BigEndianUnicode.GetString(b, i + 4, 2 * BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(i))));
                default: throw new InvalidDataException("Unknown column type " + type + " of column " + name + ".");
            }
        }
    }

    public class Column<T> : ColumnBase
    {
        internal Column(string name, int size, Func<byte[], int, T> read) : base(name, size)
        {
            Read = read;
        }

        internal Func<byte[], int, T> Read { get; private set; }
    }

    /// <summary>A cursor over the rows of one data set. <see cref="Row"/> is -1 until <see cref="NextRow"/> or a set.</summary>
    public interface IDataSetCursor : IDisposable
    {
        IList<ColumnBase> Columns { get; }
        int RowCount { get; }
        int Row { get; set; }
        bool NextRow();
        int GetColumnOffset(ColumnBase column);
        T GetColumnValue_Fast<T>(Column<T> column, int offset);
    }

    internal class DataSetCursor : IDataSetCursor
    {
        private readonly Stream _stream;
        private readonly long _dataPosition;
        private readonly int _rowSize;
        private byte[] _buffer;
        private int _firstBufferedRow;
        private int _bufferedRows;

        public DataSetCursor(Stream stream, DataSetInfo info, int bufferRows)
        {
            _stream = stream;
            _dataPosition = info.DataPosition;
            Columns = info.Columns;
            RowCount = info.RowCount;
            foreach (ColumnBase c in Columns)
                _rowSize += c.Size;
            _buffer = new byte[(long)Math.Max(1, Math.Min(bufferRows, RowCount)) * _rowSize];
            Row = -1;
        }

        public IList<ColumnBase> Columns { get; private set; }
        public int RowCount { get; private set; }
        public int Row { get; set; }

        public bool NextRow()
        {
            if (Row < RowCount)
                Row++;
            return Row < RowCount;
        }

        public int GetColumnOffset(ColumnBase column)
        {
            int offset = 0;
            foreach (ColumnBase c in Columns)
            {
                if (c == column)
                    return offset;
                offset += c.Size;
            }
            throw new ArgumentException("The column is not in this data set.", nameof(column));
        }

        public T GetColumnValue_Fast<T>(Column<T> column, int offset)
        {
            if (Row < 0 || Row >= RowCount)
                throw new InvalidOperationException("The cursor is not on a row.");
            if (Row < _firstBufferedRow || Row >= _firstBufferedRow + _bufferedRows)
                Fill();
            return column.Read(_buffer, (Row - _firstBufferedRow) * _rowSize + offset);
        }

        private void Fill()
        {
            _firstBufferedRow = Row;
            _bufferedRows = Math.Min(_buffer.Length / _rowSize, RowCount - Row);
            _stream.Position = _dataPosition + (long)Row * _rowSize;
            _stream.ReadExactly(_buffer, 0, _bufferedRows * _rowSize);
        }

        public void Dispose()
        {
            _buffer = null;
        }
    }
}
