/*
 * Builds Calvin files byte by byte for tests, and also the older GCOS CEL layout. Write lays out
 * the file prologue, the generic header, one data group and one data set, then calls the row
 * callback once per row. WriteCel and WriteChp supply the header and the column descriptions,
 * built through Header, Param and Column. Calvin integers, floats and length prefixes all go
 * through Int in big-endian order, while WriteXdaCel uses BinaryWriter, which writes
 * little-endian. Nested parent headers carry the array id that ARR lookups match on.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Text;

namespace TACAnalysisSetup.Tests
{
    /// <summary>Writes small Calvin (AGCC) CEL and CHP files, and GCOS (XDA version 4) CEL files, for tests.</summary>
    public static class CalvinWriter
    {
        public static void WriteCel(string path, string arrayType, int rows, int cols, float[] intensities, string arrayId = null)
        {
            Write(path, CelHeader(arrayType, rows, cols, arrayId), "Default Group", "Intensity",
                new[] { Column("Intensity", 6, 4) }, intensities.Length, (s, i) => Float(s, intensities[i]));
        }

        public static void WriteChp(string path, string arrayType, string pgfFileName, string[] probesetNames, float[] signals, string arrayId = null)
        {
            byte[] header = Header("affymetrix-multi-data-type-analysis",
                new[] { Text("affymetrix-array-type", arrayType), Text("affymetrix-algorithm-param-apt-opt-pgf-file", pgfFileName) },
                new[] { CelHeader(arrayType, 0, 0, arrayId) });
            // Each name sits in a fixed-width field of 4 length bytes plus the longest name, so
            // every row has the same size; for "P1" the width is 6.
            int width = 4 + probesetNames.Max(n => n.Length);
            Write(path, header, "MultiData", "Expression", new[] { Column("ProbeSetName", 7, width), Column("Quantification", 6, 4) },
                signals.Length, (s, i) => { Str(s, probesetNames[i], width); Float(s, signals[i]); });
        }

        /// <summary>A GCOS CEL: little-endian, the array type in the DatHeader before ".1sq".</summary>
        public static void WriteXdaCel(string path, string arrayType, int rows, int cols, float[] intensities)
        {
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                string datHeader = "DatHeader=[0..65535]  " + arrayType + ":CLS=8 RWS=8 XIN=3 VE=17 2.0 01/01/24 \x14 " + arrayType + ".1sq \x14 6\n";
                // BinaryWriter writes these ints little-endian; the leading 64 is the value the
                // Calvin reader reports instead of its magic number.
                foreach (int v in new[] { 64, 4, rows, cols, intensities.Length })
                    w.Write(v);
                foreach (string text in new[] { datHeader, "Percentile", "CellMargin:2" })
                {
                    // Each string is an int length followed by its ASCII bytes, with no
                    // terminator.
                    w.Write(text.Length);
                    w.Write(Encoding.ASCII.GetBytes(text));
                }
                foreach (int v in new[] { 2, 0, 0, 0 })
                    w.Write(v);
                // Each cell is its intensity followed by a fixed float and short; the cell count
                // written is intensities.Length, not rows × cols.
                foreach (float f in intensities)
                {
                    w.Write(f);
                    w.Write(1.5f);
                    w.Write((short)9);
                }
            }
        }

        /// <summary>A Calvin file with one data group holding one data set.</summary>
        internal static void Write(string path, byte[] header, string group, string set, byte[][] columns, int rowCount, Action<Stream, int> writeRow)
        {
            using (FileStream s = File.Create(path))
            {
                s.WriteByte(59);
                s.WriteByte(1);
                Int(s, 1);
                // Magic byte, version byte and two 4-byte ints take 10 bytes, so 10 +
                // header.Length is where the header ends and the data group begins.
                Int(s, 10 + header.Length);
                s.Write(header);
                Int(s, 0);
                // Position is read before this int is written; this int, the next int and the
                // group name's length prefix add 12 bytes, plus 2 per UTF-16 char, so the value
                // points just past the group name (38 bytes on for "Default Group").
                Int(s, (int)s.Position + 12 + 2 * group.Length);
                Int(s, 1);
                WStr(s, group);
                // The data set header is built in memory first so its length is known before the
                // offset that precedes it is written.
                MemoryStream m = new MemoryStream();
                Int(m, 0);
                WStr(m, set);
                Int(m, 0);
                Int(m, columns.Length);
                foreach (byte[] c in columns)
                    m.Write(c);
                Int(m, rowCount);
                // Points past this 4-byte int and the buffered set header, that is, at the first
                // row.
                Int(s, (int)(s.Position + 4 + m.Length));
                m.WriteTo(s);
                // Rows follow directly, each being exactly what the callback writes, with no
                // separator.
                for (int i = 0; i < rowCount; i++)
                    writeRow(s, i);
            }
        }

        private static byte[] CelHeader(string arrayType, int rows, int cols, string arrayId)
        {
            return Header("affymetrix-calvin-intensity",
                new[] { Text("affymetrix-array-type", arrayType), Int("affymetrix-cel-rows", rows), Int("affymetrix-cel-cols", cols) },
                arrayId == null ? new byte[0][] : new[] { Header("affymetrix-calvin-array", new byte[0][], new byte[0][], arrayId) });
        }

        private static byte[] Header(string type, byte[][] parameters, byte[][] parents, string fileId = null)
        {
            return Bytes(m =>
            {
                Str(m, type);
                // A missing file id gets a fresh GUID, so files written without an id differ on
                // each run.
                Str(m, fileId ?? Guid.NewGuid().ToString());
                WStr(m, "2024-01-01T00:00:00Z");
                WStr(m, "en-US");
                Int(m, parameters.Length);
                foreach (byte[] p in parameters)
                    m.Write(p);
                Int(m, parents.Length);
                foreach (byte[] p in parents)
                    m.Write(p);
            });
        }

        private static byte[] Param(string name, byte[] value, string mimeType)
        {
            return Bytes(m => { WStr(m, name); Int(m, value.Length); m.Write(value); WStr(m, mimeType); });
        }

        // text/plain padded with zero chars, as AGCC does
        private static byte[] Text(string name, string value) => Param(name, Encoding.BigEndianUnicode.GetBytes(value + "\0\0"), "text/plain");

        private static byte[] Int(string name, int value) => Param(name, Bytes(m => Int(m, value)), "text/x-calvin-integer-32");

        private static byte[] Column(string name, byte type, int size) => Bytes(m => { WStr(m, name); m.WriteByte(type); Int(m, size); });

        private static byte[] Bytes(Action<Stream> write)
        {
            MemoryStream m = new MemoryStream();
            write(m);
            return m.ToArray();
        }

        private static void Int(Stream s, int value)
        {
            byte[] b = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(b, value);
            s.Write(b);
        }

        /// <summary>
        /// The float's bits are reinterpreted as an int so floats get the same big-endian byte
        /// order as Int.
        /// </summary>
        private static void Float(Stream s, float value) => Int(s, BitConverter.SingleToInt32Bits(value));

        private static void Str(Stream s, string value, int width = 0)
        {
            Int(s, value.Length);
            s.Write(Encoding.Latin1.GetBytes(value));
            // Pads with zero bytes so that prefix, text and padding total width; with width 0, the
            // default, or text too long for width, no padding is added.
            s.Write(new byte[Math.Max(0, width - 4 - value.Length)]);
        }

        private static void WStr(Stream s, string value)
        {
            Int(s, value.Length);
            // The prefix counts chars, not bytes: the UTF-16 text takes twice that many bytes.
            s.Write(Encoding.BigEndianUnicode.GetBytes(value));
        }
    }
}
