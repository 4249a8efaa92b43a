/*
 * Stores sample attributes by column. Each column owns one value array indexed by row. Each row
 * reaches those arrays through the column dictionary it is given, using its own Index. The table
 * creates the dictionary and an empty Rows array, and the caller fills both.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TACLibrary
{
    public class TACAttributeTable
    {
        public TACAttributeTable(int rowCount)
        {
            Columns = new List<TACAttributeColumn>();
            ColumnDict = new Dictionary<string, TACAttributeColumn>();
            Rows = new TACAttributeRow[rowCount];
        }

        public List<TACAttributeColumn> Columns { get; private set; }

        public Dictionary<string, TACAttributeColumn> ColumnDict { get; private set; }

        public TACAttributeRow[] Rows { get; private set; }

        /// <summary>
        /// Removes the column from both the list and the dictionary so the two stay in step. Rows
        /// read through the same dictionary, so they no longer see the column.
        /// </summary>
        public void Remove(TACAttributeColumn column)
        {
            Columns.Remove(column);
            ColumnDict.Remove(column.ColumnName);
        }

        /// <summary>
        /// Every slot of Rows must be filled; an unset slot is null and makes this throw.
        /// </summary>
        public string[] GetFileList()
        {
            return Rows.Select(r => r.FilePath).ToArray();
        }
    }

    public class TACAttributeColumn
    {
        public TACAttributeColumn(string name, TACAttributeColumnType type, int rowCount)
        {
            ColumnName = name;
            ColumnType = type;
            // Sized to the table's row count so that each row's Index is a valid position.
            Values = new string[rowCount];
        }

        public string ColumnName { get; private set; }

        public TACAttributeColumnType ColumnType { get; set; }

        /// <summary>One value per row of the table.</summary>
        public string[] Values { get; private set; }

        /// <summary>The distinct non-empty values, in natural order.</summary>
        public List<string> Levels
        {
            get
            {
                // Recomputed on every read. Matching is exact and case-sensitive, and null and
                // empty values are left out.
                return Values.Where(v => !string.IsNullOrEmpty(v)).Distinct().OrderBy(v => v, new AlphaNumericComparer(1, -1)).ToList();
            }
        }
    }

    public class TACAttributeRow
    {
        private readonly Dictionary<string, TACAttributeColumn> _columnDict;

        /// <summary>
        /// columnDict is kept by reference, not copied, so columns added to or removed from the
        /// table later are visible through the indexer.
        /// </summary>
        public TACAttributeRow(int index, string fileName, string filePath, string arrayID, string fileID, string arrFilePath, Dictionary<string, TACAttributeColumn> columnDict)
        {
            Index = index;
            FileName = fileName;
            FilePath = filePath;
            ArrayID = arrayID;
            FileID = fileID;
            ARRFilePath = arrFilePath;
            _columnDict = columnDict;
        }

        public int Index { get; private set; }
        public string FileName { get; private set; }
        public string FilePath { get; private set; }
        public string ArrayID { get; private set; }
        public string FileID { get; private set; }
        public string ARRFilePath { get; private set; }

        public string this[string columnName]
        {
            // An unknown column name throws KeyNotFoundException. Index must be below the column's
            // row count.
            get { return _columnDict[columnName].Values[Index]; }
            set { _columnDict[columnName].Values[Index] = value; }
        }
    }
}
