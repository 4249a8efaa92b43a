/*
 * Describes a table column and identifies it by key. ColumnIdentifier compares by value, so
 * identifiers built separately from the same key are interchangeable in equality checks and as
 * dictionary keys.
 */
namespace TACLibrary.Table
{
    public class ColumnInfo
    {
        public ColumnInfo(ColumnIdentifier id, string name, TableColumnType colType, TableValueType valType, bool isNullable, string guid, ColumnIdentifier alias, bool indexed)
        {
            ColumnID = id;
            ColumnName = name;
            ColumnType = colType;
            ValueType = valType;
            IsNullable = isNullable;
            GUID = guid;
        }

        public ColumnIdentifier ColumnID { get; private set; }
        public string ColumnName { get; private set; }
        public TableColumnType ColumnType { get; private set; }
        public TableValueType ValueType { get; private set; }
        public bool IsNullable { get; private set; }
        public string GUID { get; private set; }
    }

    /// <summary>
    /// Identifies a column by its key; two identifiers with the same key are equal.
    /// </summary>
    public class ColumnIdentifier
    {
        public ColumnIdentifier(string id)
        {
            ID = id;
        }

        public string ID { get; private set; }

        public string ColumnKey { get { return ID; } }

        public override bool Equals(object obj)
        {
            ColumnIdentifier other = obj as ColumnIdentifier;
            // An ordinal string comparison; two identifiers with null IDs are also equal.
            return other != null && other.ID == ID;
        }

        public override int GetHashCode()
        {
            // Keeps hashing consistent with Equals: equal IDs hash alike, and a null ID hashes to
            // 0.
            return ID == null ? 0 : ID.GetHashCode();
        }

        public static bool operator ==(ColumnIdentifier a, ColumnIdentifier b)
        {
            // Handles a null left operand: two nulls are equal, and null never equals an instance.
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(ColumnIdentifier a, ColumnIdentifier b)
        {
            return !(a == b);
        }
    }
}
