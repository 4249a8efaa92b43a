/*
 * Models one attribute column of the sample table: its display name, a per-instance key under
 * which rows store their values, its chosen type, and commands handed in by the owning table.
 * Changing the type notifies bindings and then calls back to the owner so it can react to the new
 * type.
 */
using System;
using TACLibrary;
using TACResources;
using TACResources.ViewModels;

namespace TACAnalysisSetup.SampleTable
{
    public class AttributeColumnVM : BaseVM
    {
        #region Members

        private string _columnName;
        private readonly Action<AttributeColumnVM> _onColumnTypeChanged;
        /// <summary>
        /// Shared by every instance: all values of the enum, in the order Enum.GetValues returns
        /// them, offered as the choices for ColumnType.
        /// </summary>
        private static readonly TACAttributeColumnType[] _columnTypes = (TACAttributeColumnType[])Enum.GetValues(typeof(TACAttributeColumnType));
        private TACAttributeColumnType _columnType = TACAttributeColumnType.Text;

        #endregion

        #region Constructor

        public AttributeColumnVM(string columnName,
           GenericCommand<AttributeColumnVM> removeColCommand,
           GenericCommand addNewColumnCommand,
           GenericCommand<AttributeColumnVM> renameColumnCommand,
           GenericCommand clearSortingCommand,
           Action<AttributeColumnVM> onColumnTypeChanged)
        {
            // A new GUID per instance, so two columns with the same name still get distinct keys;
            // rows store values by this key, not by name.
            this.ColumnKey = Guid.NewGuid().ToString();
            this._columnName = columnName;
            this.RemoveColumnCommand = removeColCommand;
            this.AddNewColumnCommand = addNewColumnCommand;
            this.RenameColumnCommand = renameColumnCommand;
            this.ClearSortingCommand = clearSortingCommand;
            this._onColumnTypeChanged = onColumnTypeChanged;
        }

        #endregion

        #region Public Properties

        public string ColumnName
        {
            get { return this._columnName; }
            set { this.SetField(ref this._columnName, value, "ColumnName"); }
        }

        public GenericCommand<AttributeColumnVM> RemoveColumnCommand { get; private set; }
        public GenericCommand AddNewColumnCommand { get; private set; }
        public GenericCommand<AttributeColumnVM> RenameColumnCommand { get; private set; }
        public GenericCommand ClearSortingCommand { get; private set; }

        public int DisplayIndex { get; set; }

        /// <summary>
        /// A unique identifier for the column, in hopes of avoiding problems where a row has an attribute of the same name.
        /// </summary>
        public string ColumnKey { get; private set; }
        
        #endregion Public Properties

        public TACAttributeColumnType[] ColumnTypes
        {
            get { return _columnTypes; }
        }

        public TACAttributeColumnType ColumnType
        {
            get { return _columnType; }
            set
            {
                // Assigning the current type again returns here, so the owner's callback runs only
                // on a real change.
                if (_columnType == value) return;
                _columnType = value;
                this.OnPropertyChanged("ColumnType");
                // Called after the notification with no null check, so every instance needs a
                // callback from its constructor.
                this._onColumnTypeChanged(this);
            }
        }
    }
}
