// Stands in for the file reader of the Affymetrix Calvin SDK (Affymetrix.Data.Calvin), which can't be had:
// reads the header chain and the data group / data set directory of a Calvin generic file (big-endian).
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Affymetrix.Data.Calvin
{
    internal class DataSetInfo
    {
        public List<ColumnBase> Columns = new List<ColumnBase>();
        public int RowCount;
        public long DataPosition;
    }

    /// <summary>Reads a Calvin file from a seekable stream that the caller keeps open while it is used.</summary>
    public class CalvinProcessor
    {
        private readonly Stream _stream;
        private readonly Dictionary<string, DataSetInfo> _dataSets = new Dictionary<string, DataSetInfo>();

        private CalvinProcessor(Stream stream)
        {
            _stream = stream;
        }

        /// <summary>Reads the file header, the whole header chain and where each data set lies.</summary>
        public static CalvinProcessor OpenCalvinData(Stream stream, out CalvinData data)
        {
            CalvinProcessor p = new CalvinProcessor(stream);
            int magic = stream.ReadByte();
            if (magic != 59)
                throw new InvalidDataException("Not a Calvin file; expected magic number 59, found " + magic + ".");
            stream.ReadByte(); // version
            int groupCount = p.ReadInt();
            long groupPosition = p.ReadUInt();
            data = new CalvinData(p.ReadHeader());

            for (int g = 0; g < groupCount; g++)
            {
                stream.Position = groupPosition;
                groupPosition = p.ReadUInt();
                long setPosition = p.ReadUInt();
                int setCount = p.ReadInt();
                string groupName = p.ReadWString();
                for (int s = 0; s < setCount; s++)
                {
                    stream.Position = setPosition;
                    DataSetInfo info = new DataSetInfo();
                    info.DataPosition = p.ReadUInt();
                    setPosition = p.ReadUInt();
                    string setName = p.ReadWString();
                    p.ReadParameters();
                    long columnCount = p.ReadUInt();
                    for (long c = 0; c < columnCount; c++)
                        info.Columns.Add(ColumnBase.Create(p.ReadWString(), (byte)stream.ReadByte(), p.ReadInt()));
                    info.RowCount = (int)p.ReadUInt();
                    p._dataSets[groupName + "/" + setName] = info;
                }
            }
            return p;
        }

        public int GetDataSetRowCount(string group, string dataSet)
        {
            return GetDataSet(group, dataSet).RowCount;
        }

        /// <summary>A cursor over the rows of a data set, read <paramref name="bufferRows"/> rows at a time.</summary>
        public IDataSetCursor OpenDataSet(string group, string dataSet, int bufferRows, bool readOnly)
        {
            return new DataSetCursor(_stream, GetDataSet(group, dataSet), bufferRows);
        }

        private DataSetInfo GetDataSet(string group, string dataSet)
        {
            DataSetInfo info;
            if (!_dataSets.TryGetValue(group + "/" + dataSet, out info))
                throw new InvalidDataException("The file has no data set " + dataSet + " in group " + group + ".");
            return info;
        }

        private DataHeader ReadHeader()
        {
            DataHeader header = new DataHeader();
            header.DataTypeId = ReadString();
            header.FileId = ReadString();
            ReadWString(); // creation time
            ReadWString(); // locale
            header.Parameters.AddRange(ReadParameters());
            int parentCount = ReadInt();
            for (int i = 0; i < parentCount; i++)
                header.ParentDataHeaders.Add(ReadHeader());
            return header;
        }

        private List<Parameter> ReadParameters()
        {
            int count = ReadInt();
            List<Parameter> result = new List<Parameter>(count);
            for (int i = 0; i < count; i++)
            {
                string name = ReadWString();
                byte[] value = ReadBytes(ReadInt());
                result.Add(new Parameter(name, value, ReadWString()));
            }
            return result;
        }

        private byte[] ReadBytes(int count)
        {
            byte[] b = new byte[count];
            _stream.ReadExactly(b, 0, count);
            return b;
        }

        private int ReadInt()
        {
            return BinaryPrimitives.ReadInt32BigEndian(ReadBytes(4));
        }

        private uint ReadUInt()
        {
            return BinaryPrimitives.ReadUInt32BigEndian(ReadBytes(4));
        }

        private string ReadString()
        {
            return Encoding.Latin1.GetString(ReadBytes(ReadInt()));
        }

        private string ReadWString()
        {
            return Encoding.BigEndianUnicode.GetString(ReadBytes(2 * ReadInt())).TrimEnd('\0');
        }
    }
}
