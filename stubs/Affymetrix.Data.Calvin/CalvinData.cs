// Stands in for the data classes of the Affymetrix Calvin SDK (Affymetrix.Data.Calvin), which can't be had:
// the parsed header chain of a Calvin generic file (AGCC CEL and CHP).
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Affymetrix.Data.Calvin
{
    /// <summary>A Calvin file opened by <see cref="CalvinProcessor.OpenCalvinData"/>.</summary>
    public class CalvinData
    {
        internal CalvinData(DataHeader header)
        {
            DataHeader = header;
        }

        public DataHeader DataHeader { get; private set; }
    }

    /// <summary>A data header: type, file id, parameters and the headers of the files it was made from.</summary>
    public class DataHeader
    {
        public string DataTypeId { get; internal set; }
        public string FileId { get; internal set; }
        public List<Parameter> Parameters { get; } = new List<Parameter>();
        public List<DataHeader> ParentDataHeaders { get; } = new List<DataHeader>();
    }

    /// <summary>A named parameter of a header or data set, its raw value typed by a MIME type.</summary>
    public class Parameter
    {
        internal Parameter(string name, byte[] value, string mimeType)
        {
            Name = name;
            ValueString = Render(value, mimeType);
        }

        public string Name { get; private set; }

        /// <summary>The value as text; numbers in invariant culture, padding trimmed.</summary>
        public string ValueString { get; private set; }

        private static string Render(byte[] v, string mimeType)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            switch (mimeType)
            {
                case "text/x-calvin-integer-8": return ((sbyte)v[0]).ToString(inv);
                case "text/x-calvin-unsigned-integer-8": return v[0].ToString(inv);
                case "text/x-calvin-integer-16": return BinaryPrimitives.ReadInt16BigEndian(v).ToString(inv);
                case "text/x-calvin-unsigned-integer-16": return BinaryPrimitives.ReadUInt16BigEndian(v).ToString(inv);
                case "text/x-calvin-integer-32": return BinaryPrimitives.ReadInt32BigEndian(v).ToString(inv);
                case "text/x-calvin-unsigned-integer-32": return BinaryPrimitives.ReadUInt32BigEndian(v).ToString(inv);
                case "text/x-calvin-float": return BinaryPrimitives.ReadSingleBigEndian(v).ToString(inv);
                case "text/plain": return Encoding.BigEndianUnicode.GetString(v).TrimEnd('\0');
                default: return Encoding.Latin1.GetString(v).TrimEnd('\0');
            }
        }
    }
}
