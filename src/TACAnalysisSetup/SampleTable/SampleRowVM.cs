/*
 * Holds one sample file in the table: the constructor classifies the path as CEL or CHP by
 * extension and reads the file's Calvin header for array type and IDs, plus the PGF name and
 * signal row count for CHP files. Attribute values live in a dictionary keyed by column key, not
 * column name; setters raise an indexer change for bindings and, unless told not to, call back to
 * the owner with the key and new value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Affymetrix.Data.Calvin;
using TACLibrary;
using TACLibrary.Calvin;
using TACResources;
using TACResources.ViewModels;

namespace TACAnalysisSetup.SampleTable
{
    public class SampleRowVM : BaseVM
    {
        #region Members

        private readonly Dictionary<string, string> _attributes = new Dictionary<string, string>();
        private bool _isSelected;
        private Action<SampleRowVM, string, string> _attributeValueChanged;

        #endregion

        #region Constructor

        public SampleRowVM(int originalRowIndex, string filePath, Action<SampleRowVM, string, string> attributeValueChanged)
        {
            this.OriginalRowIndex = originalRowIndex;
            this.FilePath = filePath;
            this.FileName = Path.GetFileName(filePath);

            // ChpFileType is derived before the "chp" fallback is applied, so the fallback affects
            // only the string.
            ChpFileTypeString = Utils.GetChpTypeString(FileName);
            ChpFileType = Utils.GetChpFileType(ChpFileTypeString);
            if (string.IsNullOrEmpty(ChpFileTypeString))
            {
                ChpFileTypeString = "chp";
            }

            // Any extension other than .CEL or .CHP, in any letter case, makes construction fail.
            if (this.FileName.EndsWith(".CEL", StringComparison.OrdinalIgnoreCase))
                this.FileType = SampleFileType.CEL;
            else if (this.FileName.EndsWith(".CHP", StringComparison.OrdinalIgnoreCase))
                this.FileType = SampleFileType.CHP;
            else
                throw new Exception("Unknown File Type");

            this._attributeValueChanged = attributeValueChanged;

            string arrayType, fileID, arrayID;
            // The file is opened and parsed inside the constructor, so creating a row fails if the
            // file cannot be read.
            using (Stream stream = File.OpenRead(filePath))
            {
                CalvinData data;
                CalvinProcessor processor = CalvinProcessor.OpenCalvinData(stream, out data);
                CalvinHelper.GetArrayInfo(data, out arrayType, out fileID, out arrayID);

                // PGFFileName and ProbesetCount are set only for CHP files; CEL rows keep null and
                // 0.
                if (this.FileType == SampleFileType.CHP)
                {
                    string pgf;
                    CalvinHelper.FindParameter(data.DataHeader, "affymetrix-algorithm-param-apt-opt-pgf-file", out pgf, StringComparison.OrdinalIgnoreCase);
                    this.PGFFileName = pgf;
                    string dataGroup, dataset, file;
                    bool usingQuant;
                    CalvinHelper.GetSignalDatasetInfo(data, out dataGroup, out dataset, out file, out usingQuant);
                    this.ProbesetCount = (int)processor.GetDataSetRowCount(dataGroup, dataset);
                }
            }
            this.ArrayType = arrayType;
            this.FileID = fileID;
            this.ArrayID = arrayID;
            // Checked after the file is closed; a header that yields no array type rejects the
            // row.
            if (string.IsNullOrEmpty(this.ArrayType))
            {
                throw new Exception("Unable to determine the ArrayType");
            }
            this.SelectCommand = new GenericCommand(OnSelect);

        }

        void OnSelect()
        {
            this.IsSelected = !this.IsSelected;
        }
        #endregion

        #region Public Properties

        public string FileName { get; private set; }
        public string FilePath { get; private set; }
        public string ArrayType { get; private set; }
        public string ArrayID { get; private set; }
        public string FileID { get; private set; }
        public string ArrFilePath { get; set; }

        public bool IsSelected
        {
            get { return this._isSelected; }
            set { this.SetField(ref this._isSelected, value, "IsSelected"); }
        }

        public GenericCommand SelectCommand { get; private set; }
        public SampleFileType FileType { get; private set; }
        public string ChpFileTypeString { get; private set; }
        public ChpFileType ChpFileType { get; private set; }
        public string PGFFileName { get; private set; }
        public int ProbesetCount { get; private set; }
        public int OriginalRowIndex { get; private set; }
        public int LastSortIndex { get; set; }

        #endregion

        #region Indexers

        /// <summary>
        /// Delegates to the key-based indexer, so a value stays with the column's key even when the
        /// column is renamed.
        /// </summary>
        public string this[AttributeColumnVM col]
        {
            get { return this[col.ColumnKey]; }
            set
            {
                this[col.ColumnKey] = value;
            }
        }

        public string this[string colKey]
        {
            get
            {
                string value;
                if (_attributes.TryGetValue(colKey, out value))
                    return value;
                // Missing keys read as empty, so this getter cannot tell an unset value from an
                // empty one; TryGetValue can.
                return string.Empty;
            }
            set
            {
                // Writes through the indexer always call the owner's callback.
                SetAttributeValue(colKey, value, true);
            }
        }

        #region Set Attribute Value Methods

        public void SetAttributeValue(AttributeColumnVM col, string value, bool notify)
        {
            SetAttributeValue(col.ColumnKey, value, notify);
        }

        public void SetAttributeValue(string colKey, string value, bool notify)
        {
            // Null is stored as empty, so together with the check below, setting null or empty on
            // an unset key stores nothing and raises nothing.
            if (value == null)
                value = string.Empty;

            if (this[colKey] == value) return;

            this._attributes[colKey] = value;
            // Item[] is the property name that data bindings watch for indexer changes.
            this.OnPropertyChanged("Item[]");

            // Bulk loaders pass false and raise a single table-level event afterwards instead of
            // one callback per value.
            if (notify)
                this._attributeValueChanged(this, colKey, value);
        }

        public void RemoveAttributeValue(AttributeColumnVM col)
        {
            // Removal raises neither a property change nor the owner's callback.
            this._attributes.Remove(col.ColumnKey);
        }

        #endregion Set Attribute Value Methods

        #endregion Indexers

        public Dictionary<string, string> ConvertToColNameDict(Dictionary<string, string> keyToNameMappings)
        //Converts the data for this sample to be in column name format, not column key which is a GUID
        {
            // Example: mappings {k1: Plate, k2: Operator} with only k1 stored give {Plate: value};
            // keys with no stored value are left out, and if two keys map to one name the later
            // one wins.
            Dictionary<string, string> colNameToValueMap = new Dictionary<string, string>(keyToNameMappings.Count);

            foreach (var kv in keyToNameMappings)
            {
                string val;
                if (this.TryGetValue(kv.Key, out val))
                {
                    colNameToValueMap[kv.Value] = val;
                }
            }

            return colNameToValueMap;
        }

        public bool TryGetValue(string colKey, out string value)
        {
            return this._attributes.TryGetValue(colKey, out value);
        }
    }
}
