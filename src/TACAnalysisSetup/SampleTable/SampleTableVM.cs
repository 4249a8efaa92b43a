/*
 * Keeps the sample table that feeds analysis setup: imported CEL or CHP files become rows, and
 * per-sample attributes become columns keyed by name. Importing the first file fixes the table's
 * file type, CHP subtype and array type. Setting the array type starts a chain of property
 * setters: it loads the array config, then a version, then the allowed analysis types, then the
 * summarize methods that fit the chosen type. Row changes, column edits and value edits all raise
 * TableChanged so listeners can rebuild. Emptying the rows calls Reset, which clears that whole
 * chain and the columns and closes any open graph windows.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Data;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using TACViewerLibrary;
using TACResources.ViewModels;
using TACLibrary;
using TACLibrary.Config;
using TACLibrary.Downloader;
using TACLibrary.Calvin;
using TACLibrary.ARR;
using TACResources;

namespace TACAnalysisSetup.SampleTable
{
    /// <summary>
    /// View model for the sample table. Rows and AttributeColumns are the shared state that every
    /// command and graph window reads; graph dialogs reach the data through an InteropTableVM built
    /// over this instance.
    /// </summary>
    public class SampleTableVM : DisposableVM
    {
        /// <summary>
        /// Column-level commands are created once and handed to every AttributeColumnVM, so each
        /// column header calls back into this view model to remove or rename itself.
        /// </summary>
        private readonly GenericCommand<AttributeColumnVM> _removeColCommand;
        private readonly GenericCommand<AttributeColumnVM> _renameColCommand;
        private readonly GenericCommand _clearSortingCommand;

        #region Properties
        /// <summary>
        /// Columns keyed by ColumnName, the same text shown in the header. RenameColumn moves the
        /// entry to its new key, and ImportAttributes and AddFileRow look columns up by the
        /// attribute name read from a file.
        /// </summary>
        public Dictionary<string, AttributeColumnVM> AttributeColumns { get; private set; }
        public SampleRowCollection Rows { get; private set; }

        public ICommand ImportCELFilesCommand { get; private set; }
        public ICommand ImportCHPFilesCommand { get; private set; }
        public ICommand RemoveSelectedFilesCommand { get; private set; }

        public GenericCommand AddColumnCommand { get; private set; }
        public GenericCommand ImportAttributesCommand { get; private set; }
        public GenericCommand SaveAttributesCommand { get; private set; }
        public GenericCommand SaveARRCommand { get; private set; }
        public GenericCommand LoadExtraInformationCommand { get; private set; }

        /// <summary>
        /// Raised with the affected column when one is removed or renamed, with null when Reset
        /// clears them all, and with Empty after bulk additions.
        /// </summary>
        public event EventHandler<DatabindableEventArgs> AttributeColumnsChanged;
        public event EventHandler<DatabindableEventArgs> AttributeValueChanged;
        public event EventHandler<DatabindableEventArgs> ClearSortingEvent;

        public event Action TableChanged;
        public event EventHandler TableRowsChanged;
        public event EventHandler TableSelectionChanged;
        /// <summary>
        /// The event argument carries the rows to select, as passed to SelectRows.
        /// </summary>
        public event EventHandler<DatabindableEventArgs> UpdateRowSelection; // DatabindableEventArgs of IList

        private string _currentArrayType;
        public string CurrentArrayType
        {
            get { return _currentArrayType; }
            // Returns early on an equal value, so the config chain below only reloads when the
            // array type really changes.
            set
            {
                if (_currentArrayType == value) { return; }

                _currentArrayType = value;
                OnPropertyChanged("CurrentArrayType");
                // Reloads the array config for the new type, and clears the rows if they belong to
                // another array type.
                OnArrayTypeChanged();
            }
        }

        private SampleFileType _currentfileType = SampleFileType.Unknown;
        public SampleFileType CurrentFileType
        {
            get { return _currentfileType; }
            // Set only by AddFileRow from the first imported row and cleared by Reset. It decides
            // whether analysis types come from the array config (CEL) or from the CHP subtype
            // (CHP).
            private set
            {
                if (_currentfileType == value) { return; }

                _currentfileType = value;
                OnPropertyChanged("CurrentFileType");
            }
        }

        private ChpFileType? _currentChpFileType;
        /// <summary>
        /// Stays null for CEL imports. For CHP imports it is set from the first accepted CHP file,
        /// and later CHP files must match it.
        /// </summary>
        public ChpFileType? CurrentChpFileType
        {
            get { return _currentChpFileType; }
            private set
            {
                if (_currentChpFileType == value) { return; }

                _currentChpFileType = value;
                OnPropertyChanged("CurrentChpFileType");
            }
        }

        private TACArrayConfig _arrayConfig;
        public TACArrayConfig CurrentArrayConfig
        {
            get { return _arrayConfig; }
            // Setting a new config raises a change for Versions too and picks a version, which
            // then loads the analysis types.
            set
            {
                if (_arrayConfig == value) { return; }

                _arrayConfig = value;
                OnPropertyChanged("CurrentArrayConfig");
                OnCurrentArrayConfigChanged();
            }
        }

        public List<TACArrayConfigVersion> Versions
        {
            get
            {
                // Null while no array config is loaded, so bindings show an empty list rather than
                // failing.
                return (CurrentArrayConfig == null) ? null : CurrentArrayConfig.Versions;
            }
        }

        private TACArrayConfigVersion _currentVersion;
        public TACArrayConfigVersion CurrentVersion
        {
            get { return _currentVersion; }
            set
            {
                if (_currentVersion == value) return;
                _currentVersion = value;
                OnPropertyChanged("CurrentVersion");
                // A version change rebuilds AnalysisTypes and resets CurrentAnalysisType to the
                // first of them.
                OnCurrentArrayConfigVersionChanged();
            }
        }

        private List<AnalysisType> _analysisTypes;
        public List<AnalysisType> AnalysisTypes
        {
            get { return _analysisTypes; }
            // No equality check here: each assignment raises a change, even when the new list has
            // the same content.
            private set
            {
                _analysisTypes = value;
                OnPropertyChanged("AnalysisTypes");
            }
        }

        private AnalysisType? _currentAnalysisType;
        public AnalysisType? CurrentAnalysisType
        {
            get { return _currentAnalysisType; }
            set
            {
                // The early return matters to LoadAnalysisTypes, which first sets null so that
                // picking the same type again still rebuilds the summarize methods.
                if (_currentAnalysisType == value) { return; }
                _currentAnalysisType = value;
                OnPropertyChanged("CurrentAnalysisType");
                OnCurrentAnalysisTypeChanged();
            }
        }

        private List<ProbesetSummarizeMethod> _summarizeMethods;
        public List<ProbesetSummarizeMethod> SummarizeMethods
        {
            get { return _summarizeMethods; }
            set
            {
                _summarizeMethods = value;
                OnPropertyChanged("SummarizeMethods");
            }
        }

        private ProbesetSummarizeMethod _currentSummarizeMethod;
        public ProbesetSummarizeMethod CurrentSummarizeMethod
        {
            get { return _currentSummarizeMethod; }
            set
            {
                _currentSummarizeMethod = value;
                OnPropertyChanged("CurrentSummarizeMethod");
            }
        }

        /// <summary>
        /// Takes a graph name such as "PCA" or "BoxPlot"; ShowGraph compares it without regard to
        /// case.
        /// </summary>
        public GenericCommand<string> ShowGraphCommand { get; private set; }

        public GenericCommand<string> SetGeneListCommand { get; private set; }
        public GenericCommand BrowseGeneListCommand { get; private set; }

        private string _warning;
        public string Warning
        {
            get { return _warning; }
            // SetField from the base view model stores the value and raises the change for
            // "Warning".
            private set { SetField(ref _warning, value, "Warning"); }
        }

        #endregion

        /// <summary>
        /// Row number given to the next SampleRowVM. It grows by one for each row built, including
        /// rows later rejected, and Reset sets it back to 0.
        /// </summary>
        private int _startingRowIndex;
        /// <summary>
        /// Graph windows opened from this table. Each window removes itself when it closes, and
        /// CloseOpenedWindows closes all that remain.
        /// </summary>
        private List<Window> _openedWindows = new List<Window>();

        public SampleTableVM()
        {
            // Rows is subscribed here so that any add, remove or clear raises the table events,
            // and so that emptying the table calls Reset.
            AttributeColumns = new Dictionary<string, AttributeColumnVM>();
            Rows = new SampleRowCollection();
            Rows.CollectionChanged += Rows_CollectionChanged;
            ImportCELFilesCommand = new GenericCommand(() => ImportFiles(SampleFileType.CEL));
            ImportCHPFilesCommand = new GenericCommand(() => ImportFiles(SampleFileType.CHP));
            RemoveSelectedFilesCommand = new GenericCommand(RemoveSelectedFiles);
            ImportAttributesCommand = new GenericCommand(ImportAttributes);
            // Both save commands share SaveAttributes: true writes one text or CSV file for the
            // whole table, false writes an ARR file beside each sample.
            SaveAttributesCommand = new GenericCommand(() => SaveAttributes(true));
            SaveARRCommand = new GenericCommand(() => SaveAttributes(false));
            LoadExtraInformationCommand = new GenericCommand(LoadAdditionalSampleInformation);
            _removeColCommand = new GenericCommand<AttributeColumnVM>(RemoveColumn);
            _renameColCommand = new GenericCommand<AttributeColumnVM>(RenameColumn);
            _clearSortingCommand = new GenericCommand(ClearSorting);
            AddColumnCommand = new GenericCommand(AddColumn);
            ShowGraphCommand = new GenericCommand<string>(ShowGraph);

            SetGeneListCommand = new GenericCommand<string>(SetGeneList);
            BrowseGeneListCommand = new GenericCommand(BrowseForGeneList);

            // The interop table is built with this view model and initialized before any graph
            // command can use it. OnDispose disposes it.
            _interopTable = new InteropTableVM(this);
            _interopTable.Initialize();
        }

        #region GeneList

        private string _selectedGeneList;

        public String SelectedGeneList
        {
            get { return _selectedGeneList; }
            private set
            {
                // SetField raises the change for "SelectedGeneList", so bindings follow both the
                // list picker and the file browser.
                SetField(ref _selectedGeneList, value, "SelectedGeneList");
            }
        }

        private void SetGeneList(string geneList)
        {
            SelectedGeneList = geneList;
        }
        private void BrowseForGeneList()
        {
            string file;
            // The filter shows only files ending in ".gene_list.txt", the same suffix
            // InstalledGeneLists searches for. The chosen path is stored only when the dialog
            // returns true.
            if (DialogService.Instance.ShowSelectFileDialog("Select Gene List", string.Format("Gene List|*{0}", ".gene_list.txt"), out file, FolderType.Library))
            {
                SelectedGeneList = file;
            }
        }
        /// <summary>
        /// Sets Warning when the loaded config has algorithm settings that IsDefault reports as
        /// changed, and clears it otherwise. With no config or no settings, Warning becomes null.
        /// </summary>
        public void CheckAlgorithmSettingsDefaultOrNot()
        {
            string warning = null;
            if (CurrentArrayConfig != null && CurrentArrayConfig.AlgorithmSetting != null && !CurrentArrayConfig.AlgorithmSetting.IsDefault())
            {
                warning = "The current algorithm settings are different than default settings.";
            }
            Warning = warning;
        }

        public string[] InstalledGeneLists
        {
            get
            {
                string[] files;
                try
                {
                    // Lists the gene lists in the library folder. Any failure, such as a missing
                    // or unset LibraryPath, yields an empty array instead of an exception.
                    files = Directory.GetFiles(ConfigService.Instance.LibraryPath, "*.gene_list.txt");
                }
                catch
                {
                    files = new string[0];
                }
                return files;
            }
        }
        #endregion GeneList

        #region Sample Editor Integration
        /// <summary>
        /// Lets an outside sample editor ask the table view to select the given rows; nothing
        /// happens when no one handles UpdateRowSelection.
        /// </summary>
        public void SelectRows(List<SampleRowVM> rows)
        {
            if(UpdateRowSelection != null)
                UpdateRowSelection(this, new DatabindableEventArgs(rows));
        }

        public void RaiseTableSelectionChangedEvent()
        {
            if (TableSelectionChanged != null)
                TableSelectionChanged(this, EventArgs.Empty);
        }
        #endregion Sample Editor Integration

        /// <summary>
        /// Rebuilds AnalysisTypes for the current version and file type, then selects the first
        /// entry by the library's order index, or null when there is none.
        /// </summary>
        private void LoadAnalysisTypes()
        {
            // Clearing first means the later assignment counts as a change even when the same type
            // is chosen again, so OnCurrentAnalysisTypeChanged rebuilds the summarize methods for
            // the new version.
            CurrentAnalysisType = null;
            HashSet<AnalysisType> allTypes = new HashSet<AnalysisType>();
            if (CurrentVersion != null)
            {
                if (CurrentFileType == SampleFileType.CEL)
                {
                    // For CEL files every type reachable from any summarize method in the version
                    // is allowed; the HashSet removes duplicates when several methods give the
                    // same type.
                    GetSupportedAnalysisType(CurrentVersion, allTypes);
                }
                else if (CurrentFileType == SampleFileType.CHP)
                {
                    if (CurrentChpFileType != null)
                    {
                        // For CHP files the allowed types depend only on the CHP subtype, not on
                        // the version. Exon is always left out.
                        foreach (var type in TACLibrary.Utils.GetSupportedAnalysisTypes(CurrentChpFileType.Value))
                        {
                            if (type != AnalysisType.Exon)
                            {
                                allTypes.Add(type);
                            }
                        }
                    }
                }
            }
            // Sorted by the library's order index, so the first entry, which becomes the default,
            // is the one with the lowest index.
            AnalysisTypes = allTypes.OrderBy(a => TACLibrary.Utils.GetAnalysisTypeOrderIndex(a)).ToList();
            if (AnalysisTypes.Count > 0)
            {
                CurrentAnalysisType = AnalysisTypes[0];
            }
            else
            {
                CurrentAnalysisType = null;
            }
        }

        /// <summary>
        /// Adds to the given set, without clearing it, every analysis type that some summarize
        /// method of the version supports. The method's CHP file suffix is mapped to a CHP file
        /// type, and that type to its analysis types. A null version adds nothing.
        /// </summary>
        public static void GetSupportedAnalysisType(TACArrayConfigVersion version, HashSet<AnalysisType> analysisTypes)
        {
            if (version != null)
            {
                foreach (var method in version.ProbesetSummarize.Methods)
                {
                    foreach (var type in TACLibrary.Utils.GetSupportedAnalysisTypes(TACLibrary.Utils.GetChpFileType(method.ChpFileSuffix)))
                    {
                        analysisTypes.Add(type);
                    }
                }
            }
        }

        #region Commands

        #region Graphing Commands

        private InteropTableVM _interopTable;

        /// <summary>
        /// Opens the graph named by graphType in its own window. An empty name does nothing, and a
        /// name that matches no branch is ignored.
        /// </summary>
        private void ShowGraph(string graphType)
        {
            if (string.IsNullOrEmpty(graphType))
            {
                return;
            }

            // Every graph needs at least one imported file; PCA checks for two rows further on.
            if (Rows.Count == 0)
            {
                DialogService.Instance.ShowMessage("There are no files imported.", null);
                return;
            }

            if ("PCA".Equals(graphType, StringComparison.OrdinalIgnoreCase))
            {
                ShowPCA();
            }
            else if ("IntensityImages".Equals(graphType, StringComparison.OrdinalIgnoreCase))
            {
                ShowImages();
            }
            else if ("BoxPlot".Equals(graphType, StringComparison.OrdinalIgnoreCase))
            {
                ShowBoxPlot();
            }
            else if ("SignalHistogram".Equals(graphType, StringComparison.OrdinalIgnoreCase))
            {
                ShowSignalHistogram();
            }
        }

        /// <summary>
        /// Graph windows stay modeless and are tracked in _openedWindows, so Reset and OnDispose
        /// can close them.
        /// </summary>
        private void ShowSignalHistogram()
        {
            var histogramVM = new Graph.SignalHistogram.SignalHistogramViewModel( new Graph.SignalHistogram.InteropTableDataSource(_interopTable) );
            ShowWindow(histogramVM);
        }

        private void ShowImages()
        {
            var imagesVM = new Graph.IntensityImage.IntensityImageDialogVM(_interopTable);
            ShowWindow(imagesVM);
        }

        private void ShowBoxPlot()
        {
            var boxplotVM = new Graph.BoxPlot.BoxPlotDialogVM(_interopTable);
            // Unlike the other dialogs, the box plot loads its data with Load(true) before its
            // window is shown.
            boxplotVM.Load( true );
            ShowWindow(boxplotVM);
        }

        /// <summary>
        /// Opens a dialog as a modeless window that disposes its view model when closed, and tracks
        /// the window until it closes.
        /// </summary>
        void ShowWindow( DialogVM dialog )
        {
            dialog.DisposeOnClosed = true;
            Window wnd = dialog.CreateNewWindow(false);
            wnd.Closed += Graph_WindowClosed;
            // Tracking lets CloseOpenedWindows close graphs that would otherwise keep showing rows
            // that are gone.
            _openedWindows.Add(wnd);
            wnd.Show();
        }

        private void ShowPCA()
        {
            // PCA is refused for fewer than two rows, even though ShowGraph has already checked
            // for at least one.
            if (Rows.Count < 2)
            {
                DialogService.Instance.ShowMessage("There must be at least two rows in order to view PCA plot.", null);
                return;
            }

            var pcaVM = new Graph.PCA.PCADialogVM(_interopTable);
            ShowWindow(pcaVM);
        }

        void Graph_WindowClosed(object sender, EventArgs e)
        {
            // Unhooks the handler and stops tracking the window, so a closed window is not held in
            // _openedWindows.
            Window wnd = sender as Window;
            if (wnd != null)
            {
                wnd.Closed -= Graph_WindowClosed;
                _openedWindows.Remove(wnd);
            }
        }
        #endregion Graphing Commands

        /// <summary>
        /// Asks the view to drop its sort order. The event carries null because it is not about one
        /// column.
        /// </summary>
        private void ClearSorting()
        {
            if (ClearSortingEvent != null)
            {
                ClearSortingEvent(this, new DatabindableEventArgs(null));
            }
        }

        /// <summary>
        /// Runs on every change to Rows. When the last row is gone it calls Reset, which clears the
        /// array type, file type and columns so that the next import can start with any file type.
        /// </summary>
        private void Rows_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (Rows.Count == 0)
            {
                Reset();
            }

            RaiseTableChangedEvent();

            if (TableRowsChanged != null)
            {
                TableRowsChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Runs after CurrentArrayType has been stored. When existing rows have a different array
        /// type they are all cleared, and then the config for the type is loaded, or cleared for
        /// null.
        /// </summary>
        private void OnArrayTypeChanged()
        {
            if (Rows.Count > 0)
            {
                if (Rows[0].ArrayType != CurrentArrayType)
                {
                    // Clearing Rows makes Rows_CollectionChanged call Reset, which sets
                    // CurrentArrayType to null. The new type is saved here and written back to the
                    // field directly, without the setter, so the table keeps the type the caller
                    // asked for.
                    var arrayType = CurrentArrayType;
                    Rows.Clear();
                    Rows.Refresh();
                    _currentArrayType = arrayType;
                    OnPropertyChanged("CurrentArrayType");
                }
            }

            if (CurrentArrayType == null)
            {
                CurrentArrayConfig = null;
            }
            else
            {
                // Passes false, unlike AddFileRow, which retries with true when this yields no
                // config.
                CurrentArrayConfig = ConfigService.Instance.GetArrayConfig(CurrentArrayType, false);
            }
        }

        /// <summary>
        /// Chooses a version for the new config: the one saved as "LastAnalysisVersion" for this
        /// array type when it still exists, or else the config's first version. The warning is then
        /// checked against the new config's settings.
        /// </summary>
        private void OnCurrentArrayConfigChanged()
        {
            OnPropertyChanged("Versions");

            if (CurrentArrayConfig == null || CurrentArrayType == null)
            {
                CurrentVersion = null;
            }
            else
            {
                string lastUseVersion = ConfigService.Instance.GetConfigValue(CurrentArrayType, "LastAnalysisVersion", null);
                if (!String.IsNullOrEmpty(lastUseVersion))
                {
                    // When the saved version string matches no entry, this sets CurrentVersion to
                    // null, and the step below then falls back to the first version.
                    CurrentVersion = CurrentArrayConfig.Versions.FirstOrDefault(v => v.Version == lastUseVersion);
                }
                if (CurrentVersion == null)
                {
                    CurrentVersion = CurrentArrayConfig.Versions.FirstOrDefault();
                }
            }

            CheckAlgorithmSettingsDefaultOrNot();
        }

        private void OnCurrentArrayConfigVersionChanged()
        {
            LoadAnalysisTypes();
        }

        /// <summary>
        /// Rebuilds SummarizeMethods to keep only the version's methods whose CHP suffix supports
        /// the current analysis type, and keeps the earlier choice by name when it is still in the
        /// list. Example: if the method named "X" was chosen and the new list holds "Y" and "X",
        /// "X" stays selected; if "X" is gone, "Y" is picked.
        /// </summary>
        private void OnCurrentAnalysisTypeChanged()
        {
            // The name is read before SummarizeMethods is replaced, because the selection it comes
            // from may not be in the new list.
            var previousSummarizationMethod = (CurrentSummarizeMethod == null) ? null : CurrentSummarizeMethod.Name;
            if (CurrentFileType == SampleFileType.CEL && CurrentAnalysisType != null && CurrentVersion != null)
            {
                List<ProbesetSummarizeMethod> methods = new List<ProbesetSummarizeMethod>();
                foreach (var method in CurrentVersion.ProbesetSummarize.Methods)
                {
                    bool addMethod = false;
                    foreach (var type in TACLibrary.Utils.GetSupportedAnalysisTypes(TACLibrary.Utils.GetChpFileType(method.ChpFileSuffix)))
                    {
                        if (CurrentAnalysisType == type)
                        {
                            addMethod = true;
                            break;
                        }
                    }
                    if (addMethod)
                    {
                        methods.Add(method);
                    }
                }
                SummarizeMethods = methods;
                ProbesetSummarizeMethod summary = null;
                if (!string.IsNullOrEmpty(previousSummarizationMethod))
                {
                    summary = SummarizeMethods.FirstOrDefault(s => s.Name == previousSummarizationMethod);
                }
                if(summary == null) {
                    summary = SummarizeMethods.FirstOrDefault();
                }
                CurrentSummarizeMethod = summary;
            }
            else
            {
                // CHP imports and incomplete setups have no summarize step, so the list and the
                // selection are both cleared.
                SummarizeMethods = null;
                CurrentSummarizeMethod = null;
            }
        }
        #endregion Commands

        /// <summary>
        /// Single notification point for any change to rows, columns or values; callers raise it
        /// after their edits are done.
        /// </summary>
        public void RaiseTableChangedEvent()
        {
            TableChanged?.Invoke( );
        }

        /// <summary>
        /// Given to each new column as its callback, so a change in column type counts as a table
        /// change.
        /// </summary>
        private void OnColumnTypeChanged(AttributeColumnVM col)
        {
            RaiseTableChangedEvent();
        }

        private void LoadAdditionalSampleInformation()
        {
            // Delegates to SampleInformationReader, which gets this whole view model and can
            // change its rows and columns.
            SampleInformationReader.LoadSampleInfo(this);
        }

        /// <summary>
        /// Reads an attributes file chosen by the user and applies its values to rows whose file
        /// name matches. Names are compared in lower case, and new columns are created for unknown
        /// attribute names.
        /// </summary>
        private void ImportAttributes()
        {
            string filePath;
            if (!DialogService.Instance.ShowSelectFileDialog("Select Attributes Text File", "Text Files (*.txt, *.csv)|*.txt;*.csv" + "|" + "All Files (*.*)|*.*", out filePath))
            {
                return;
            }

            try
            {
                var attribs = AttributeTextReader.Read(filePath);
                // An empty result shows no message; the "no matching file" message appears only
                // when the file had entries but none matched a row.
                if (attribs.Count == 0) { return; }

                bool columnsChanged = false;
                bool updated = false;
                foreach (var row in Rows)
                {
                    Dictionary<string, string> rowAttribs;
                    // The reader's dictionary is looked up with the lower-cased file name, so its
                    // keys must be lower-cased too for a match.
                    if (!attribs.TryGetValue(row.FileName.ToLower(), out rowAttribs)) { continue; }

                    foreach (var pair in rowAttribs)
                    {
                        AttributeColumnVM col;
                        if (!AttributeColumns.TryGetValue(pair.Key, out col))
                        {
                            // Columns are added without notifying so the view gets one
                            // AttributeColumnsChanged after the loop, not one per new column.
                            col = AddAttributeColumn(pair.Key, false);
                            columnsChanged = true;
                        }
                        // The false argument appears to keep each row from raising its own change,
                        // so a single TableChanged is raised after the import.
                        row.SetAttributeValue(col, pair.Value, false);
                        updated = true;
                    }
                }

                if (columnsChanged)
                {
                    RaiseAttributeColumnsChanged();
                }

                if (updated)
                {
                    RaiseTableChangedEvent();
                }
                else
                {
                    DialogService.Instance.ShowMessage("There are no file inside the attribute text file that matches the current table. Please verify the file name column inside the attribute text file.", null);
                }

            }
            catch (Exception ex)
            {
                DialogService.Instance.ShowException(ex, "Unable to import attributes", string.Format("Unable to import \"{0}\": \n{1}", Path.GetFileName(filePath), ex.Message));
            }
        }

        /// <summary>
        /// Writes the attribute table either as one delimited text file (saveAsText true) or as one
        /// ARR file per sample. Both are refused when there are no rows or no attribute columns.
        /// </summary>
        private void SaveAttributes(bool saveAsText)
        {
            if (Rows.Count == 0)
            {
                DialogService.Instance.ShowMessage("There are no rows.", "Save Attributes", DialogButton.OK);
                return;
            }
            if (AttributeColumns.Count == 0)
            {
                DialogService.Instance.ShowMessage("There are no attribute columns.", "Save Attributes", DialogButton.OK);
                return;
            }

            if (saveAsText)
            {
                string filePath;
                if (!DialogService.Instance.ShowSaveFileDialogWithFilter("Save Attributes", "Tab Delimited Text|*.txt" + "|" + "Comma Separated Text|*.csv", out filePath, FolderType.Output, null, true))
                {
                    return;
                }
                try
                {
                    // The format follows the extension of the path chosen in the dialog, not the
                    // filter index; anything that does not end in ".csv" is written tab-delimited.
                    bool isCSV = filePath.EndsWith(".csv", StringComparison.OrdinalIgnoreCase);
                    using (var txtWriter = new StreamWriter(filePath))
                    {
                        // Columns are written in display order, with "File Name" first. The same
                        // values list is reused for each row: slot 0 holds the file name and slots
                        // 1..n hold the column values in that order.
                        var allCols = AttributeColumns.Values.OrderBy(c => c.DisplayIndex).ToArray();
                        List<string> values = new List<string>(allCols.Length + 1);
                        values.Add("File Name");
                        foreach (var col in allCols)
                        {
                            values.Add(col.ColumnName);
                        }
                        WriteLine(txtWriter, values, isCSV);
                        foreach (var row in Rows)
                        {
                            values[0] = row.FileName;
                            int i = 1;
                            foreach (var col in allCols)
                            {
                                values[i++] = row[col];
                            }
                            WriteLine(txtWriter, values, isCSV);
                        }
                    }
                    // The saved file is shown in the file explorer only after the writer has been
                    // disposed and the file closed.
                    TACLibrary.Utils.OpenFilesOrFoldersInExplorer(new string[] { filePath });
                }
                catch (Exception ex)
                {
                    DialogService.Instance.ShowException(ex, "Save Attributes Error", ex.Message);
                }
            }
            else
            {
                //save as ARR files
                try
                {
                    // Builds a map from each column's key to its display name, so every row's
                    // values are saved under the names shown in the table.
                    using (DialogService.Instance.Begin(false))
                    {
                        Dictionary<string, string> keyToNameMappings = 
                            new Dictionary<string, string>(this.AttributeColumns.Count);
                        foreach (var col in AttributeColumns.Values.OrderBy(c => c.DisplayIndex).ToArray())
                        {
                            keyToNameMappings[col.ColumnKey] = col.ColumnName;
                        }

                        foreach (SampleRowVM row in Rows)
                        {
                            string arrFileName = row.ArrFilePath;
                            // Rows that came without an ARR file get the default ARR path derived
                            // from the sample file's path.
                            if (string.IsNullOrWhiteSpace(arrFileName))
                                arrFileName = SampleFileUtilities.GetDefaultARRFilePath(row.FilePath);

                            SampleFileUtilities.SaveAttributes(row.FilePath, arrFileName,
                                row.ConvertToColNameDict(keyToNameMappings));
                        }
                    }
                }
                catch (Exception ex)
                {
                    DialogService.Instance.ShowException(ex, "Save Attributes Error", ex.Message);
                }
            }
        }

        /// <summary>
        /// Writes one record. The CSV form wraps every value in double quotes and joins them with
        /// commas; the tab form joins them unquoted.
        /// </summary>
        private static void WriteLine(StreamWriter writer, List<string> values, bool isCSV)
        {
            if (isCSV)
            {
                writer.WriteLine(string.Join(",", values.Select(v => "\"" + v + "\"")));
            }
            else
            {
                writer.WriteLine(string.Join("\t", values));
            }
        }

        private void AddColumn()
        {
            // The input box gets the existing column names and a case-insensitive comparison, so a
            // name differing only in case from an existing one can be refused.
            using (var inputBoxVM = new InputBoxDialogVM("Add New Column", "New Column Name:",
                AttributeColumns.Keys.ToList(), StringComparison.OrdinalIgnoreCase))
            {
                if (inputBoxVM.ShowDialog() == true)
                {
                    AddAttributeColumn(inputBoxVM.Text, true);
                    RaiseTableChangedEvent();
                }
            }
        }

        /// <summary>
        /// Creates a column and stores it under columnName, replacing any entry already under that
        /// name. Its DisplayIndex is one past the largest present: with no columns the first gets
        /// 1; with indices 1 and 3 the new one gets 4. Pass notify false during bulk adds and raise
        /// RaiseAttributeColumnsChanged once afterwards.
        /// </summary>
        public AttributeColumnVM AddAttributeColumn(string columnName, bool notify)
        {
            int columnsIndex = 0;
            foreach (var col in AttributeColumns.Values)
            {
                if (col.DisplayIndex > columnsIndex) { columnsIndex = col.DisplayIndex; }
            }
            AttributeColumnVM newCol = new AttributeColumnVM(columnName, _removeColCommand, AddColumnCommand, _renameColCommand, _clearSortingCommand, OnColumnTypeChanged);
            newCol.DisplayIndex = columnsIndex + 1;
            AttributeColumns[columnName] = newCol;
            if (notify)
            {
                RaiseAttributeColumnsChanged();
            }
            return newCol;
        }

        public void RaiseAttributeColumnsChanged()
        {
            AttributeColumnsChanged?.Invoke( this, DatabindableEventArgs.Empty );
        }

        /// <summary>
        /// Callback given to every SampleRowVM. It forwards the column key and new value to
        /// listeners and marks the table as changed.
        /// </summary>
        private void OnAttributeValueChanged(SampleRowVM row, string colKey, string value)
        {
            if (AttributeValueChanged != null)
            {
                AttributeValueChanged(this, new DatabindableEventArgs(new KeyValuePair<string, string>(colKey, value)));
            }

            RaiseTableChangedEvent();
        }

        /// <summary>
        /// Removes the column by its current name, drops its value from every row and refreshes the
        /// view. A null column, or one no longer in the dictionary, is ignored.
        /// </summary>
        private void RemoveColumn(AttributeColumnVM col)
        {
            if (col == null || !AttributeColumns.Remove(col.ColumnName)) { return; }

            if (AttributeColumnsChanged != null)
            {
                AttributeColumnsChanged(this, new DatabindableEventArgs(col));
            }

            if (Rows != null)
            {
                foreach (var row in Rows)
                {
                    row.RemoveAttributeValue(col);
                }
                RefreshTable();
            }

            RaiseTableChangedEvent();
        }

        /// <summary>
        /// Refreshes the WPF default view of Rows. A pending cell edit is committed first, because
        /// ListCollectionView does not allow Refresh while an item is being edited.
        /// </summary>
        private void RefreshTable()
        {
            var view = CollectionViewSource.GetDefaultView(Rows) as ListCollectionView;
            if (view != null)
            {
                if (view.IsEditingItem)
                {
                    view.CommitEdit();
                }
                view.Refresh();
            }
        }

        /// <summary>
        /// Renames a column while keeping the same AttributeColumnVM object, so row values tied to
        /// the column survive. The dictionary entry is moved from the old name to the new one.
        /// </summary>
        private void RenameColumn(AttributeColumnVM col)
        {
            if (col == null) { return; }

            string oldColName = col.ColumnName;
            using (var inputBoxVM = new InputBoxDialogVM("Rename Column", "New Column Name:",
                AttributeColumns.Keys.ToList(), StringComparison.OrdinalIgnoreCase))
            {
                if (inputBoxVM.ShowDialog() == true)
                {
                    string newName = inputBoxVM.Text;
                    col.ColumnName = newName;
                    AttributeColumns.Remove(oldColName);
                    AttributeColumns[newName] = col;

                    if (AttributeColumnsChanged != null)
                    {
                        AttributeColumnsChanged(this, new DatabindableEventArgs(col));
                    }

                    RaiseTableChangedEvent();
                }
            }
        }
        /// <summary>
        /// Adds the given sample files as rows, all inside one DialogService scope.
        /// attributesOverride, when given, must have an entry per file at the same index, and an
        /// entry may be null. Per-file failures are collected and shown together at the end, except
        /// a failed array config load, which stops the import.
        /// </summary>
        public void ImportFiles(string[] files,
            List<KeyValuePair<string, string>>[] attributesOverride = null)
        {
            bool columnAdded = false;
            using (DialogService.Instance.Begin(false))
            {

                // Without a library folder no array config can be found, so the import stops
                // before any file is read.
                if (string.IsNullOrEmpty(ConfigService.Instance.LibraryPath) || !Directory.Exists(ConfigService.Instance.LibraryPath))
                {

                    DialogService.Instance.ShowMessage("Unable to import files because the library folder does not exist: " + ConfigService.Instance.LibraryPath, null);

                    return;
                }

                ARRFileReader arrFileReader = new ARRFileReader();
                List<string> errorFilenames = new List<string>();
                int altSpliceChpFileCount = 0;
                List<Tuple<string, List<KeyValuePair<string, string>>>> gcosFilesForConversion =
                    new List<Tuple<string, List<KeyValuePair<string, string>>>>();

                // Files are added in order, and the first accepted file fixes the file type, CHP
                // subtype and array type that later files are checked against.
                for (int index = 0; index < files.Length; index++)
                {
                    List<KeyValuePair<string, string>> fileAttributes = null;
                    if (attributesOverride != null)
                        fileAttributes = attributesOverride[index];

                    try
                    {
                        if (!this.AddFileRow(files[index], arrFileReader,
                            ref altSpliceChpFileCount, fileAttributes, ref columnAdded))
                        {
                            // False means the array config could not be loaded and Reset has
                            // already run, so the remaining files are skipped.
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A CEL file that fails with exactly this reader message is put aside for
                        // conversion instead of being reported as an error.
                        if (ex is InvalidDataException &&
                            files[index].EndsWith(".CEL", StringComparison.OrdinalIgnoreCase) &&
                            ex.Message.Equals("Not a Calvin file; expected magic number 59, found 64."))
                        {
                            gcosFilesForConversion.Add(new Tuple<string, List<KeyValuePair<string, string>>>(files[index], fileAttributes));
                            continue;
                        }

                        errorFilenames.Add(string.Format("{0} - {1}", Path.GetFileName(files[index]), ex.Message));
                    }
                }

                if (gcosFilesForConversion.Count > 0)
                {
                    string message = string.Format("The following file(s) are in GCOS format, they must be converted to AGCC format in order to be analyzed. Do you want to convert them to AGCC format? \n{0}",
                        string.Join("\n", gcosFilesForConversion.Select(t => Path.GetFileName(t.Item1))));

                    // Converted files go through AddFileRow again with their original attribute
                    // overrides. A file that fails conversion is only listed in a message, not in
                    // errorFilenames.
                    var result = DialogService.Instance.ShowMessage(message, "GCOS CEL Files", DialogButton.YesNo);
                    if (result == true)
                    {
                        List<string> failedConversionFileNames = new List<string>();
                        foreach (var t in gcosFilesForConversion)
                        {
                            if (!CalvinHelper.ConvertGCOSCELFile(t.Item1))
                            {
                                failedConversionFileNames.Add(t.Item1);
                                continue;
                            }

                            try
                            {
                                if (!this.AddFileRow(t.Item1, arrFileReader,
                                    ref altSpliceChpFileCount, t.Item2, ref columnAdded))
                                {
                                    return;
                                }
                            }
                            catch (Exception ex)
                            {
                                errorFilenames.Add(string.Format("{0} - {1}", Path.GetFileName(t.Item1), ex.Message));
                                continue;
                            }

                        }

                        if (failedConversionFileNames.Count > 0)
                        {
                            DialogService.Instance.ShowMessage("Failed to convert the following file(s) to AGCC format: \n" + string.Join("\n", failedConversionFileNames.Select(f => Path.GetFileName(f))),
                                null);
                        }
                    }
                }

                // A table with rows always gets at least one attribute column; "Condition" is
                // added when the files supplied none.
                if (Rows.Count > 0 && AttributeColumns.Count == 0)
                {
                    AddAttributeColumn("Condition", false);
                    columnAdded = true;
                }

                Rows.Refresh();
                if (columnAdded)
                {
                    RaiseAttributeColumnsChanged();
                }

                if (Rows.Count == 0)
                {
                    // Rows may be empty when every file failed; Reset then clears the file and
                    // array types that an early failure may have set.
                    Reset();
                }

                if (errorFilenames.Count > 0)
                {
                    // When every file given was an alt-splice CHP file, the import shows a single
                    // hint instead of the file list. Example: 3 files, all Bootstrap CHP, make the
                    // count 3, equal to files.Length.
                    if (altSpliceChpFileCount == files.Length)
                    {
                        DialogService.Instance.ShowMessage("Alt-Splice CHP file(s) are not supported. Please analyze starting from CEL files.", null);
                    }
                    else
                    {
                        DialogService.Instance.ShowMessage("The following file(s) are not added: \n" + string.Join("\n", errorFilenames), "Import Files Error(s)");
                    }
                }
            }
        }

        /// <summary>
        /// Checks one file against the table's fixed types, builds its row with attributes and adds
        /// it. It throws to reject the file, returns false only when the array config cannot be
        /// loaded (after calling Reset), and returns true once the row is in Rows.
        /// </summary>
        private bool AddFileRow(string filePath,
            ARRFileReader arrFileReader, ref int altSpliceChpFileCount,
            List<KeyValuePair<string, string>> attributesOverride,
            ref bool columnAdded)
        {
            string filename = Path.GetFileName(filePath);

            // Duplicates are found by file name alone, ignoring case and folder, so two files with
            // the same name in different folders cannot both be added.
            if (Rows.Any(r => r.FileName.Equals(filename, StringComparison.OrdinalIgnoreCase)))
            {
                throw new Exception("already added");
            }

            // The index is taken before validation, so a rejected file still uses up a row number.
            SampleRowVM row = new SampleRowVM(_startingRowIndex++, filePath, OnAttributeValueChanged);

            if (CurrentFileType == SampleFileType.Unknown)
            {
                CurrentFileType = row.FileType;
            }
            else if (CurrentFileType != row.FileType)
            {
                throw new Exception(CurrentFileType == SampleFileType.CEL ? "Different File Type (CHP)" : "Different File Type (CEL)");
            }

            if (CurrentFileType == SampleFileType.CHP)
            {
                if (CurrentChpFileType == null)
                {
                    // Exon and Bootstrap CHP files are refused only while no CHP subtype is fixed;
                    // once one is set, any other subtype fails the mismatch check below.
                    if (row.ChpFileType == ChpFileType.Exon)
                    {
                        throw new Exception("Exon Chp file is not supported.");
                    }
                    else if (row.ChpFileType == ChpFileType.Bootstrap)
                    {
                        altSpliceChpFileCount++;
                        throw new Exception("Alt-Splice Chp file is not supported.");
                    }
                    else
                    {
                        CurrentChpFileType = row.ChpFileType;
                    }
                }
                else if (CurrentChpFileType != row.ChpFileType)
                {
                    throw new Exception(string.Format("Different CHP file type ({0}) than current CHP file type ({1})", row.ChpFileType, CurrentChpFileType));
                }
            }

            if (CurrentArrayType == null)
            {
                bool isAutomaticLibraryUpdate = ConfigService.Instance.GetConfigValueBool("NetAffxAutomaticDownload", "NetAffx", false);
                if(isAutomaticLibraryUpdate)
                {
                    // When automatic download is turned on in config, the array's configuration
                    // file is downloaded or updated before CurrentArrayType is set, so the load
                    // below can find it.
                    LibraryDownloader.DownloadOrUpdateConfigurationFile(row.ArrayType);
                }

                // The setter loads the config through OnArrayTypeChanged; if that yields none, the
                // call below retries with true and may throw.
                CurrentArrayType = row.ArrayType;

                if (CurrentArrayConfig == null)
                {
                    try
                    {
                        CurrentArrayConfig = ConfigService.Instance.GetArrayConfig(CurrentArrayType, true);
                    }
                    catch (Exception ex)
                    {
                        DialogService.Instance.ShowMessage(ex.Message, null);
                        Reset();
                        return false;
                    }
                }
            }
            else if (CurrentArrayType != row.ArrayType)
            {
                throw new Exception(string.Format("Different Array Type ({0})", row.ArrayType));
            }

            string arrPath = null;
            // The ARR reader returns the sample's saved attributes (or null) and writes the ARR
            // file it used into arrPath.
            Dictionary<string, string> sampleAttrs = arrFileReader.GetAttributes(filePath, row.ArrayID,
                ref arrPath);

            row.ArrFilePath = arrPath;

            if (attributesOverride != null)
            {
                if (sampleAttrs == null)
                    sampleAttrs = new Dictionary<string, string>();
                // Override values replace same-named values read from the ARR file.
                foreach (KeyValuePair<string, string> kvp in attributesOverride)
                {
                    sampleAttrs[kvp.Key] = kvp.Value;
                }
            }

            if (sampleAttrs != null)
            {
                foreach (var pair in sampleAttrs)
                {
                    AttributeColumnVM col;
                    if (!AttributeColumns.TryGetValue(pair.Key, out col))
                    {
                        // Columns are added silently; columnAdded tells ImportFiles to raise one
                        // AttributeColumnsChanged when the import is done.
                        col = AddAttributeColumn(pair.Key, false);
                        columnAdded = true;
                    }
                    row.SetAttributeValue(col, pair.Value, false);
                }
            }

            // The row is added last, after all checks and attribute values, so a rejected file
            // never appears in Rows.
            Rows.Add(row);
            return true;
        }

        /// <summary>
        /// Entry point for the import commands. It refuses to mix CEL and CHP files in one table,
        /// then asks the user for files of the given type.
        /// </summary>
        private void ImportFiles(SampleFileType fileType)
        {
            if (CurrentFileType != SampleFileType.Unknown && CurrentFileType != fileType)
            {
                if (CurrentFileType == SampleFileType.CEL)
                {
                    DialogService.Instance.ShowMessage("Cannot import CHP files because there are CEL files already imported.", null);
                    
                }
                else
                {
                    DialogService.Instance.ShowMessage("Cannot import CEL files when there are CHP Files already imported.", null);
                    
                }
                return;
            }

            string fileFilter = (fileType == SampleFileType.CEL) ? "*.CEL" : "*CHP";

            string[] files;
            if (!DialogService.Instance.ShowSelectFilesDialog(string.Format("Import {0} Files", fileType.ToString()), new string[] { fileFilter }, out files, FolderType.Input) || files == null || files.Length == 0)
            {
                return;
            }

            ImportFiles(files);
        }

        /// <summary>
        /// Returns the table to its empty state: closes graph windows, clears the array type (which
        /// clears config, version and analysis types in turn), file type, CHP subtype, gene list
        /// and row numbering, and removes all attribute columns. Rows are not cleared here.
        /// </summary>
        public void Reset()
        {
            CloseOpenedWindows();

            CurrentArrayType = null;
            CurrentFileType = SampleFileType.Unknown;
            CurrentChpFileType = null;
            this.SelectedGeneList = null;

            _startingRowIndex = 0;
            if (AttributeColumns.Count > 0)
            {
                AttributeColumns.Clear();
                // The null argument tells listeners that all columns were removed, not just one.
                if (AttributeColumnsChanged != null)
                {
                    AttributeColumnsChanged(this, new DatabindableEventArgs(null));
                }
            }
        }

        private void RemoveSelectedFiles()
        {
            // The index only moves forward when the row at it is kept, because RemoveAt shifts the
            // next row into the same slot.
            for (int index = 0; index < Rows.Count;)
            {
                if (Rows[index].IsSelected)
                {
                    Rows.RemoveAt(index);
                }
                else
                {
                    index++;
                }
            }

            // Removing the last row already calls Reset through Rows_CollectionChanged; this call
            // also covers the case where nothing was removed from an empty table.
            if (Rows.Count == 0)
            {
                Reset();
            }

            Rows.Refresh();
        }

        public void CloseOpenedWindows()
        {
            if (_openedWindows != null && _openedWindows.Count > 0)
            {
                // A copy is iterated because each window's Closed handler removes it from
                // _openedWindows during the loop. Errors from closing a window are ignored so the
                // rest still close.
                foreach (var wnd in _openedWindows.ToArray())
                {
                    try
                    {
                        wnd.Close();
                    }
                    catch { }
                }
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Closes graph windows before disposing the interop table they read from, then unhooks
        /// Rows so later collection changes no longer reach this view model.
        /// </summary>
        protected override void OnDispose()
        {
            CloseOpenedWindows();
            if (_interopTable != null)
            {
                _interopTable.Dispose();
                _interopTable = null;
            }

            if (Rows != null)
            {
                Rows.CollectionChanged -= Rows_CollectionChanged;
                Rows = null;
            }

            base.OnDispose();
        }

        #endregion
    }
}
