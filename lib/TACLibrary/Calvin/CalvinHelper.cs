/*
 * Reads sample identity and signal values out of Calvin data files through the Affymetrix Calvin
 * reader, and can rewrite an older GCOS CEL file as a Calvin CEL file. Header lookups walk each
 * header's parent chain depth first. ReadSignals uses GetSignalDatasetInfo to choose the data
 * group, data set and column, depending on whether the file is a CHP or a CEL. The conversion
 * writes big-endian integers, then goes back to placeholder offsets and patches them once the
 * positions they point to are known.
 */
using System;
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Affymetrix.Data.Calvin;

namespace TACLibrary.Calvin
{
    public static class CalvinHelper
    {
        private const string ChpDataType = "affymetrix-multi-data-type-analysis";

        /// <summary>Array type (parameter), file id (of the file) and array id (file id of the physical array header).</summary>
        public static void GetArrayInfo(CalvinData data, out string arrayType, out string fileID, out string arrayID)
        {
            // arrayType stays null when no header in the parent chain has the parameter. arrayID
            // is null when no header of the array data type is found.
            FindParameter(data.DataHeader, "affymetrix-array-type", out arrayType, StringComparison.OrdinalIgnoreCase);
            fileID = data.DataHeader.FileId;
            DataHeader array = FindHeader(data.DataHeader, "affymetrix-calvin-array");
            arrayID = array == null ? null : array.FileId;
        }

        /// <summary>Finds a parameter in the header, else in its parents (depth first).</summary>
        public static bool FindParameter(DataHeader header, string name, out string value, StringComparison comparison)
        {
            // The header's own parameters are checked before any parent, so a value on the child
            // hides the same name further up. Among parents, the first one whose subtree matches
            // wins.
            foreach (Parameter p in header.Parameters)
            {
                if (string.Equals(p.Name, name, comparison))
                {
                    value = p.ValueString;
                    return true;
                }
            }
            foreach (DataHeader parent in header.ParentDataHeaders)
            {
                if (FindParameter(parent, name, out value, comparison))
                    return true;
            }
            // The out value has to be set on every path, so a miss sets it to null.
            value = null;
            return false;
        }

        /// <summary>
        /// Where the signals are: CHP: `MultiData`/`Expression`, column `Quantification` (log2, usingQuant true);
        /// CEL: `Default Group`/`Intensity`, column `Intensity` (raw intensities, usingQuant false).
        /// </summary>
        public static void GetSignalDatasetInfo(CalvinData data, out string dataGroup, out string dataset, out string column, out bool usingQuant)
        {
            // Only the multi-data analysis type counts as a CHP. Every other data type id is read
            // as a CEL layout.
            usingQuant = data.DataHeader.DataTypeId == ChpDataType;
            dataGroup = usingQuant ? "MultiData" : "Default Group";
            dataset = usingQuant ? "Expression" : "Intensity";
            column = usingQuant ? "Quantification" : "Intensity";
        }

        /// <summary>
        /// The signals of a CHP (as stored, log2) with its probeset names, or the log2 intensities of a CEL
        /// in cell-index order (probesetNames null).
        /// </summary>
        public static float[] ReadSignals(string filePath, out string[] probesetNames)
        {
            using (Stream stream = File.OpenRead(filePath))
            {
                CalvinData data;
                CalvinProcessor processor = CalvinProcessor.OpenCalvinData(stream, out data);
                string group, set, columnName;
                bool usingQuant;
                GetSignalDatasetInfo(data, out group, out set, out columnName, out usingQuant);
                using (IDataSetCursor cursor = processor.OpenDataSet(group, set, 10000, true))
                {
                    // First throws if the file has no column with the expected name, and the cast
                    // throws if that column is not float.
                    Column<float> column = (Column<float>)cursor.Columns.First(c => c.Name == columnName);
                    Column<string> names = usingQuant ? (Column<string>)cursor.Columns.First(c => c.Name == "ProbeSetName") : null;
                    int offset = cursor.GetColumnOffset(column);
                    int namesOffset = usingQuant ? cursor.GetColumnOffset(names) : 0;
                    // The array is sized from the cursor's row count and filled in step with
                    // NextRow, so row i lands at index i.
                    float[] signals = new float[cursor.RowCount];
                    probesetNames = usingQuant ? new string[cursor.RowCount] : null;
                    for (int i = 0; cursor.NextRow(); i++)
                    {
                        float value = cursor.GetColumnValue_Fast(column, offset);
                        // CEL intensities are raw, so they are converted here to match the log2
                        // CHP values. For example, an intensity of 256 becomes 8. A zero intensity
                        // gives negative infinity.
                        signals[i] = usingQuant ? value : (float)Math.Log2(value);
                        if (usingQuant)
                            probesetNames[i] = cursor.GetColumnValue_Fast(names, namesOffset);
                    }
                    return signals;
                }
            }
        }

        /// <summary>Rewrites a GCOS (XDA version 4) CEL file in place as a Calvin CEL file; false when it can't.</summary>
        public static bool ConvertGCOSCELFile(string path)
        {
            // Output goes to a side file first, so the original is only replaced once the new file
            // is complete.
            string tempPath = path + ".converting";
            try
            {
                string arrayType;
                int rows, cols, cells;
                byte[] cellData;
                using (BinaryReader r = new BinaryReader(File.OpenRead(path), Encoding.Latin1))
                {
                    // Files whose first two integers are not 64 and 4 are rejected before anything
                    // is written.
                    if (r.ReadInt32() != 64 || r.ReadInt32() != 4)
                        return false;
                    rows = r.ReadInt32();
                    cols = r.ReadInt32();
                    cells = r.ReadInt32();
                    // Each block is prefixed by its byte length. The text block is kept for its
                    // array type, and the next two blocks are skipped.
                    string headerText = Encoding.Latin1.GetString(r.ReadBytes(r.ReadInt32()));
                    r.ReadBytes(r.ReadInt32()); // algorithm name
                    r.ReadBytes(r.ReadInt32()); // algorithm parameters
                    r.ReadBytes(4 * 4); // cell margin, outliers, masked, sub-grids
                    // Each cell takes 10 bytes. ReadBytes returns fewer bytes on a short file,
                    // which the length check below catches.
                    cellData = r.ReadBytes(10 * cells);
                    // The array type is the run of characters before ".1sq" that holds no
                    // whitespace and no \x14. For example, "x ABC.1sq" gives "ABC".
                    Match m = Regex.Match(headerText, @"([^\s\x14]+)\.1sq");
                    if (!m.Success || cellData.Length != 10 * cells)
                        return false;
                    arrayType = m.Groups[1].Value;
                }

                using (FileStream s = File.Create(tempPath))
                {
                    // File header and data header
                    s.WriteByte(59);
                    s.WriteByte(1);
                    WriteInt(s, 1);
                    // This zero is a placeholder. It is patched below with the offset where the
                    // data group starts.
                    long groupPointer = s.Position;
                    WriteInt(s, 0);
                    WriteString(s, "affymetrix-calvin-intensity");
                    WriteString(s, Guid.NewGuid().ToString());
                    WriteWString(s, DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
                    WriteWString(s, "en-US");
                    // The count of 3 must match the three WriteParameter calls that follow.
                    WriteInt(s, 3);
                    WriteParameter(s, "affymetrix-array-type", Encoding.BigEndianUnicode.GetBytes(arrayType), "text/plain");
                    WriteParameter(s, "affymetrix-cel-rows", IntBytes(rows), "text/x-calvin-integer-32");
                    WriteParameter(s, "affymetrix-cel-cols", IntBytes(cols), "text/x-calvin-integer-32");
                    WriteInt(s, 0);

                    // One data group with the data sets Intensity, StdDev and Pixel
                    Patch(s, groupPointer);
                    WriteInt(s, 0);
                    // The next-data-set pointer is remembered. Each pass of the loop patches it
                    // with the position of the set that starts there.
                    long setPointer = s.Position;
                    WriteInt(s, 0);
                    WriteInt(s, 3);
                    WriteWString(s, "Default Group");
                    string[] names = { "Intensity", "StdDev", "Pixel" };
                    for (int d = 0; d < names.Length; d++)
                    {
                        Patch(s, setPointer);
                        // This slot is patched after the column header with the offset where that
                        // set's rows begin.
                        long rowPointer = s.Position;
                        WriteInt(s, 0);
                        // This set's own next pointer becomes the slot the next pass patches,
                        // which chains the three sets in order.
                        setPointer = s.Position;
                        WriteInt(s, 0);
                        WriteWString(s, names[d]);
                        WriteInt(s, 0);
                        WriteInt(s, 1);
                        WriteWString(s, names[d]);
                        // Pixel (d == 2) holds 2-byte values and the other two sets hold 4-byte
                        // values. The type byte written next differs with them.
                        int size = d == 2 ? 2 : 4;
                        s.WriteByte((byte)(d == 2 ? 2 : 6));
                        WriteInt(s, size);
                        WriteInt(s, cells);
                        Patch(s, rowPointer);
                        byte[] column = new byte[size * cells];
                        for (int i = 0; i < cells; i++)
                        {
                            // XDA cell: FLOAT intensity, FLOAT stdev, SHORT pixels (little-endian); Calvin is big-endian
                            for (int k = 0; k < size; k++)
                                column[i * size + k] = cellData[i * 10 + 4 * d + size - 1 - k];
                        }
                        s.Write(column, 0, column.Length);
                    }
                    // The last set's next pointer is patched with the end-of-file position.
                    Patch(s, setPointer);
                }
                // The overwrite flag lets the converted file replace the original in one move.
                File.Move(tempPath, path, true);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                // Any failure, including one partway through writing, deletes the side file and
                // returns false. The original file is left in place.
                try { File.Delete(tempPath); } catch { }
                return false;
            }
        }

        private static DataHeader FindHeader(DataHeader header, string dataTypeId)
        {
            // A header matches on itself before any of its parents are searched, so the nearest
            // match is returned.
            if (header.DataTypeId == dataTypeId)
                return header;
            foreach (DataHeader parent in header.ParentDataHeaders)
            {
                DataHeader found = FindHeader(parent, dataTypeId);
                if (found != null)
                    return found;
            }
            return null;
        }

        private static byte[] IntBytes(int value)
        {
            byte[] b = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(b, value);
            return b;
        }

        private static void WriteInt(Stream s, int value)
        {
            s.Write(IntBytes(value), 0, 4);
        }

        /// <summary>Writes the current position into the UINT at <paramref name="at"/>.</summary>
        private static void Patch(Stream s, long at)
        {
            long here = s.Position;
            s.Position = at;
            // The position is written as a 4-byte value, and the stream is returned to where it
            // was so writing can continue.
            WriteInt(s, (int)here);
            s.Position = here;
        }

        private static void WriteString(Stream s, string value)
        {
            // The length written is the character count. Latin1 uses one byte per character, so it
            // equals the byte count.
            WriteInt(s, value.Length);
            s.Write(Encoding.Latin1.GetBytes(value));
        }

        private static void WriteWString(Stream s, string value)
        {
            // The prefix is the character count, while each character takes two big-endian bytes.
            WriteInt(s, value.Length);
            s.Write(Encoding.BigEndianUnicode.GetBytes(value));
        }

        private static void WriteParameter(Stream s, string name, byte[] value, string mimeType)
        {
            // A parameter is written as its name, the length of its value bytes, the value itself,
            // and then its MIME type.
            WriteWString(s, name);
            WriteInt(s, value.Length);
            s.Write(value);
            WriteWString(s, mimeType);
        }
    }
}
