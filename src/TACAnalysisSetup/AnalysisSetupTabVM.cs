/*
 * A WPF view-model for a "New Analysis" tab. It holds a sample table, keeps checking whether that
 * table's setup is valid, and runs an analysis on a background task. Edits to the table, the
 * result name or the output folder call Verify, which throttles checks through a dispatcher timer
 * and publishes the first failing rule as Error. Running goes through
 * EnsureNoErrorBeforeRunningAnalysis, which re-verifies at once, asks for confirmations and builds
 * a filename-sorted attribute table. RunAnalysisInBackground then resolves library files and runs
 * the analysis off the UI thread. A separate polling thread watches the "ReanalyzeData" config
 * value and refills the table on the dispatcher; it is stopped while an analysis runs and
 * restarted afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using TACAnalysisSetup.CustomComparison;
using TACAnalysisSetup.SampleTable;
using TACLibrary;
using TACLibrary.Analysis;
using TACLibrary.Config;
using TACLibrary.Downloader;
using TACPreferences;
using TACResources;
using TACResources.ViewModels;

namespace TACAnalysisSetup
{
	/// <summary>
	/// Tab view-model that owns one SampleTableVM and one ProgressVM, both disposed in OnDispose,
	/// and shares the tab list passed to its constructor.
	/// </summary>
	public class AnalysisSetupTabVM : TabVM
	{
		/// <summary>
		/// Latest validation message from CheckForError, or null when the setup passed every rule
		/// or there are no rows yet.
		/// </summary>
		private string _error;

		private string _outputFolder;

		private string _resultName;

		private DispatcherTimer _verifyTimer;

		/// <summary>
		/// Declared volatile so each read sees the latest written value, including reads made from
		/// threads other than the one that set it.
		/// </summary>
		private volatile bool _isRunning;

		/// <summary>
		/// The caller's list of tabs; OnReanalyze walks it to make this tab the only active one.
		/// </summary>
		private readonly List<TabVM> _tabCollection;

		/// <summary>
		/// Starts at MinValue so the first Verify call is always more than a second after it and
		/// runs the check immediately.
		/// </summary>
		private DateTime _lastVerifyTime = DateTime.MinValue;

		/// <summary>
		/// True only while the constructor runs, so the Verify calls triggered by setting
		/// OutputFolder and ResultName there do nothing.
		/// </summary>
		private bool _initializing = true;

		/// <summary>
		/// Polling thread for reanalyze requests; it is a plain Thread, so it stays a foreground
		/// thread and must be stopped through StopReanalyzeCheckThread.
		/// </summary>
		private Thread _reanalyzeCheckThread;

		/// <summary>
		/// Created signaled, so the poller's first WaitOne returns at once and the first config
		/// check happens without the three-second wait. StopReanalyzeCheckThread sets it to wake
		/// the poller early.
		/// </summary>
		private AutoResetEvent _reanalyzeCheckWaitHandle = new AutoResetEvent(true);

		/// <summary>
		/// Stop flag read by the poll loop; StopReanalyzeCheckThread sets it and clears it again
		/// once the thread has exited, so a later start runs normally.
		/// </summary>
		private bool _abortReanalyzeThread;

		public SampleTableVM Table { get; private set; }

		public ICommand CustomizeComparisonsCommand { get; private set; }

		public GenericCommand AlgorithmSettingsCommand { get; private set; }

		public string Error
		{
			get
			{
				return _error;
			}
			private set
			{
				SetField(ref _error, value, "Error");
			}
		}

		public GenericCommand RunAnalysisCommand { get; private set; }

		public GenericCommand BrowseOutputFolderCommand { get; private set; }

		public string OutputFolder
		{
			get
			{
				return _outputFolder;
			}
			private set
			{
				// Only a real change writes the folder through to ConfigService, so the chosen
				// folder becomes the stored default, and then triggers validation.
				if (!(_outputFolder == value))
				{
					_outputFolder = value;
					ConfigService.Instance.AnalysisResultsDirectory = _outputFolder;
					OnPropertyChanged("OutputFolder");
					Verify();
				}
			}
		}

		public string ResultName
		{
			get
			{
				return _resultName;
			}
			set
			{
				// Only a real change raises the notification and schedules validation.
				if (!(_resultName == value))
				{
					_resultName = value;
					OnPropertyChanged("ResultName");
					Verify();
				}
			}
		}

		public DispatcherTimer VerifyTimer
		{
			get
			{
				// Created on first use with a two-second interval at Background priority on the
				// application dispatcher, so its ticks run on the UI thread.
				if (_verifyTimer == null)
				{
					_verifyTimer = new DispatcherTimer(TimeSpan.FromSeconds(2.0), DispatcherPriority.Background, OnVerifyTimerTick, Application.Current.Dispatcher);
				}
				return _verifyTimer;
			}
		}

		public bool IsRunning
		{
			get
			{
				return _isRunning;
			}
			private set
			{
				if (_isRunning != value)
				{
					_isRunning = value;
					OnPropertyChanged("IsRunning");
				}
			}
		}

		public AnalysisSetupTabVM(List<TabVM> tabCollection)
			: base("New Analysis")
		{
			_tabCollection = tabCollection;
			Progress = new ProgressVM();
			CustomizeComparisonsCommand = new GenericCommand(CustomizeComparisons);
			AlgorithmSettingsCommand = new GenericCommand(OnAlgorithmSettings);
			Table = new SampleTableVM();
			Table.TableChanged += Table_TableChanged;
			Table.PropertyChanged += Table_PropertyChanged;
			RunAnalysisCommand = new GenericCommand(RunAnalysis);
			BrowseOutputFolderCommand = new GenericCommand(OnBrowseOutputFolder);
			SetDefaultOutputFolderAndName(true);
			_initializing = false;
			StartReanalyzeCheckThread();
		}

		protected override void OnIsActiveChanged()
		{
			// Re-reads the array configuration each time the tab becomes active, so changes saved
			// to ConfigService since then show up in the table's choices.
			if (base.IsActive)
			{
				ReloadArrayConfigFile();
			}
			base.OnIsActiveChanged();
		}

		private void ReloadArrayConfigFile()
		{
			// Snapshots the current array type, version, analysis type and summarize method, loads
			// a fresh config for that type and then restores each choice by matching value. A
			// choice that no longer exists falls back to the first available entry. If the config
			// for the type is gone, the array type is cleared instead.
			if (!base.Disposed && Table != null && Table.CurrentArrayConfig != null && !string.IsNullOrEmpty(Table.CurrentArrayType))
			{
				string currentArrayType = Table.CurrentArrayType;
				TACArrayConfigVersion currentVersion = Table.CurrentVersion;
				AnalysisType? currentAnalysisType = Table.CurrentAnalysisType;
				ProbesetSummarizeMethod currentSummarizeMethod = Table.CurrentSummarizeMethod;
				TACArrayConfig arrayConfig = ConfigService.Instance.GetArrayConfig(currentArrayType);
				if (arrayConfig == null)
				{
					Table.CurrentArrayType = null;
					return;
				}
				Table.CurrentArrayConfig = arrayConfig;
				if (currentVersion != null)
				{
					// Versions are matched by their Version string, because the reloaded config
					// holds new objects.
					Table.CurrentVersion = Table.Versions.FirstOrDefault((TACArrayConfigVersion v) => v.Version == currentVersion.Version);
				}
				if (Table.CurrentVersion == null)
				{
					Table.CurrentVersion = Table.Versions.FirstOrDefault();
				}
				if (Table.CurrentVersion != null)
				{
					// An analysis type is only restored when one was selected before; it is set to
					// null first and then set to the old value if that value is still listed,
					// otherwise to the first listed type.
					if (currentAnalysisType.HasValue)
					{
						Table.CurrentAnalysisType = null;
						if (Table.AnalysisTypes != null && Table.AnalysisTypes.Any((AnalysisType a) => a == currentAnalysisType))
						{
							Table.CurrentAnalysisType = currentAnalysisType;
						}
						else if (Table.AnalysisTypes.Count > 0)
						{
							Table.CurrentAnalysisType = Table.AnalysisTypes[0];
						}
					}
					// The summarize method is matched by Name and falls back to the first method;
					// nothing is restored when none was selected before.
					if (currentSummarizeMethod != null && Table.SummarizeMethods != null)
					{
						Table.CurrentSummarizeMethod = Table.SummarizeMethods.FirstOrDefault((ProbesetSummarizeMethod s) => s.Name == currentSummarizeMethod.Name);
						if (Table.CurrentSummarizeMethod == null)
						{
							Table.CurrentSummarizeMethod = Table.SummarizeMethods.FirstOrDefault();
						}
					}
				}
			}
		}

		private void OnReanalyzeCheck()
		{
			// Poll loop: waits up to three seconds, or until the event is set, then checks the
			// stop flag before touching the config.
			while (!_abortReanalyzeThread)
			{
				_reanalyzeCheckWaitHandle.WaitOne(3000);
				if (_abortReanalyzeThread)
				{
					break;
				}
				string configValue = ConfigService.Instance.GetConfigValue("ReanalyzeData");
				if (configValue != null)
				{
					// The value is cleared before dispatching, so one payload is handled at most
					// once, even if the UI is busy and OnReanalyze ignores it.
					ConfigService.Instance.SetConfigValue("ReanalyzeData", null);
					// BeginInvoke queues the table update on the UI thread without blocking the
					// poller.
					Application.Current.Dispatcher.BeginInvoke(new Action(delegate
					{
						OnReanalyze(configValue);
					}), DispatcherPriority.Normal);
				}
			}
		}

		private void OnReanalyze(string payloadString)
		{
			// Requests that arrive while a dialog is busy or an analysis runs are dropped; the
			// payload was already cleared from the config, so it is not retried.
			if (!DialogService.Instance.IsBusy && !IsRunning)
			{
				ReanalyzePayload reanalyzePayload = ReanalyzePayload.Deserialize(payloadString);
				// A payload without both Rows and Columns is ignored.
				if (reanalyzePayload != null && reanalyzePayload.Rows != null && reanalyzePayload.Columns != null)
				{
					try
					{
						// Brings this tab and the main window to the front; any failure here is
						// swallowed so the table still gets refilled.
						Application.Current.Dispatcher.Invoke(delegate
						{
							try
							{
								foreach (TabVM tab in _tabCollection)
								{
									tab.IsActive = tab == this;
								}
								if (Application.Current.MainWindow != null)
								{
									Application.Current.MainWindow.Activate();
									Application.Current.MainWindow.InvalidateVisual();
								}
							}
							catch
							{
							}
						});
					}
					catch
					{
					}
					// Replaces the current setup: rows and array type are cleared, and a fresh
					// default result name is chosen under the current output folder.
					Table.Rows.Clear();
					Table.Rows.Refresh();
					Table.CurrentArrayType = null;
					SetDefaultOutputFolderAndName(setOutputFolder: false);
					if (reanalyzePayload.Columns.Count > 0)
					{
						// Columns are added without notification and then announced with one
						// change event.
						foreach (string column in reanalyzePayload.Columns)
						{
							Table.AddAttributeColumn(column, notify: false);
						}
						Table.RaiseAttributeColumnsChanged();
					}
					// File paths and attribute lists are built from the same Rows sequence, so
					// index i of each array belongs to the same row.
					string[] fileNames = (from r in reanalyzePayload.Rows
						select r.FilePath).ToArray();
					List<KeyValuePair<string, string>>[] attributes = (from r in reanalyzePayload.Rows
						select r.KVPs.Select((ReanalyzeAttribute kvp) => new KeyValuePair<string, string>(kvp.Key, kvp.Value)).ToList()).ToArray();
					Table.ImportFiles(fileNames, attributes);
				}
			}
		}

		private void StopReanalyzeCheckThread()
		{
			// Blocks the calling thread until the poller exits. It signals the event every 250 ms
			// so a pending WaitOne ends promptly and the loop sees the flag.
			if (_reanalyzeCheckThread != null)
			{
				_abortReanalyzeThread = true;
				if (_reanalyzeCheckThread.IsAlive)
				{
					while (_reanalyzeCheckThread.IsAlive)
					{
						_reanalyzeCheckWaitHandle.Set();
						Thread.Sleep(250);
					}
				}
				_abortReanalyzeThread = false;
				_reanalyzeCheckThread = null;
			}
		}

		private void StartReanalyzeCheckThread()
		{
			// Stopping first ensures only one poller runs at a time.
			StopReanalyzeCheckThread();
			_reanalyzeCheckThread = new Thread(OnReanalyzeCheck);
			_reanalyzeCheckThread.Start();
		}

		private void CustomizeComparisons()
		{
			// The factor-column check is skipped here because the custom comparison dialog defines
			// the design itself; its matrices replace the ones RunAnalysis would generate.
			if (!IsRunning && EnsureNoErrorBeforeRunningAnalysis(checkForFactorColumn: false, out var table, out var outputFolder, out var originalOrders))
			{
				CustomComparisonVM customComparisonVM = new CustomComparisonVM(table);
				bool? dialogResult = customComparisonVM.ShowDialog();
				if (dialogResult.HasValue && dialogResult == true)
				{
					customComparisonVM.GetDesignAndContrastMatrix(out var designMatrix, out var contrastMatrix, out var blockingMatrix, out var factorLevelDict);
					RunAnalysisInBackground(table, outputFolder, designMatrix, contrastMatrix, blockingMatrix, factorLevelDict, originalOrders);
				}
			}
		}

		private void Table_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			Verify();
		}

		/// <summary>
		/// Builds the analysis table with rows sorted by FileName using AlphaNumericComparer.
		/// originalOrders[j] holds the input index of the row now at position j; for example, if
		/// sorting moves input row 2 to position 0, originalOrders[0] is 2.
		/// </summary>
		private TACAttributeTable GetAttributeTable(SampleRowVM[] rows, AttributeColumnVM[] columns, out List<int> originalOrders)
		{
			Tuple<SampleRowVM, int>[] indexedRows = new Tuple<SampleRowVM, int>[rows.Length];
			for (int i = 0; i < rows.Length; i++)
			{
				indexedRows[i] = new Tuple<SampleRowVM, int>(rows[i], i);
			}
			indexedRows = indexedRows.OrderBy((Tuple<SampleRowVM, int> t) => t.Item1.FileName, new AlphaNumericComparer(1, -1)).ToArray();
			rows = indexedRows.Select((Tuple<SampleRowVM, int> t) => t.Item1).ToArray();
			originalOrders = indexedRows.Select((Tuple<SampleRowVM, int> t) => t.Item2).ToList();
			TACAttributeTable attributeTable = new TACAttributeTable(rows.Length);
			// One column per view column, in the given order, each also registered in ColumnDict
			// by name; a repeated name replaces the earlier dictionary entry.
			foreach (AttributeColumnVM columnVM in columns)
			{
				TACAttributeColumn attributeColumn = new TACAttributeColumn(columnVM.ColumnName, columnVM.ColumnType, rows.Length);
				attributeTable.Columns.Add(attributeColumn);
				attributeTable.ColumnDict[attributeColumn.ColumnName] = attributeColumn;
			}
			for (int j = 0; j < rows.Length; j++)
			{
				SampleRowVM row = rows[j];
				// Each row gets its sorted position j as its index and shares the table's
				// ColumnDict, so the cell assignments below find the columns by name.
				TACAttributeRow attributeRow = new TACAttributeRow(j, row.FileName, row.FilePath, row.ArrayID, row.FileID, row.ArrFilePath, attributeTable.ColumnDict);
				attributeTable.Rows[j] = attributeRow;
				foreach (AttributeColumnVM columnVM in columns)
				{
					attributeRow[columnVM.ColumnName] = row[columnVM];
				}
			}
			// A text column named "Condition" with at most one level is removed from the table
			// before it is returned.
			TACAttributeColumn conditionColumn = attributeTable.Columns.FirstOrDefault((TACAttributeColumn c) => c.ColumnName == "Condition" && c.ColumnType == TACAttributeColumnType.Text);
			if (conditionColumn != null && conditionColumn.Levels.Count <= 1)
			{
				attributeTable.Remove(conditionColumn);
			}
			return attributeTable;
		}

		private void Table_TableChanged()
		{
			Verify();
		}

		private void OnBrowseOutputFolder()
		{
			if (DialogService.Instance.ShowSelectFolderDialog("Select Output Directory", out var folder, OutputFolder))
			{
				OutputFolder = folder;
			}
		}

		public void SetDefaultOutputFolderAndName(bool setOutputFolder)
		{
			if (setOutputFolder)
			{
				OutputFolder = ConfigService.Instance.AnalysisResultsDirectory;
			}
			// Picks the first of Analysis_1 to Analysis_1000 that is not yet a folder under
			// OutputFolder. If all 1000 exist, the name becomes empty, which CheckForError reports
			// as a missing result name.
			for (int i = 1; i <= 1000; i++)
			{
				string name = "Analysis_" + i;
				if (!Directory.Exists(Path.Combine(OutputFolder, name)))
				{
					ResultName = name;
					return;
				}
			}
			ResultName = string.Empty;
		}

		private void OnVerifyTimerTick(object sender, EventArgs e)
		{
			// Stopping on tick makes each timer start produce exactly one check.
			VerifyTimer.Stop();
			OnVerify();
		}

		private bool OnVerify()
		{
			// Returns true without changing Error while constructing or after disposal.
			if (_initializing || base.Disposed)
			{
				return true;
			}
			_lastVerifyTime = DateTime.Now;
			Error = CheckForError();
			return Error == null;
		}

		/// <summary>
		/// Rules are checked in order and the first failure is returned, so earlier checks guard
		/// later ones; for example, CurrentVersion and CurrentAnalysisType are known to be set
		/// before .Value and .Version are used.
		/// </summary>
		private string CheckForError()
		{
			char illegalChar = '\0';
			// An empty table is not an error, so no message shows before files are imported.
			if (Table.Rows.Count == 0)
			{
				return null;
			}
			// A single file is allowed only for MetaConsensus.
			if (Table.Rows.Count == 1 && Table.CurrentAnalysisType != TACLibrary.AnalysisType.MetaConsensus)
			{
				return "There must be at least two files.";
			}
			if (Table.CurrentArrayType == null)
			{
				return "Array type is not set.";
			}
			if (Table.CurrentArrayConfig == null)
			{
				return "Missing array configuration file.";
			}
			if (Table.CurrentFileType == SampleFileType.Unknown)
			{
				return "Unknown file type.";
			}
			if (Table.CurrentVersion == null)
			{
				return "Array configuration version is not set.";
			}
			if (!Table.CurrentAnalysisType.HasValue)
			{
				return "Analysis type is not set.";
			}
			if (Table.CurrentFileType == SampleFileType.CEL && Table.CurrentSummarizeMethod == null)
			{
				return "Summarization method is not set.";
			}
			HashSet<TACLibrary.AnalysisType> supportedTypes = new HashSet<TACLibrary.AnalysisType>();
			SampleTableVM.GetSupportedAnalysisType(Table.CurrentVersion, supportedTypes);
			if (!supportedTypes.Contains(Table.CurrentAnalysisType.Value))
			{
				return string.Format("The selected version \"{0}\" does not support the current analysis type \"{1}\".", Table.CurrentVersion.Version, Utils.GetAnalysisTypeName(Table.CurrentAnalysisType.Value));
			}
			// Unsupervised and EGA need at least four rows; three rows fail here.
			if ((Table.CurrentAnalysisType == TACLibrary.AnalysisType.Unsupervised || Table.CurrentAnalysisType == TACLibrary.AnalysisType.EGA) && Table.Rows.Count < 4)
			{
				return string.Format("There must be at least 4 samples for the {0}.", Utils.GetAnalysisTypeName(Table.CurrentAnalysisType.Value));
			}
			// All CHP rows must have the first row's probeset count.
			if (Table.CurrentFileType == SampleFileType.CHP && Table.Rows.Count > 1)
			{
				int probesetCount = Table.Rows[0].ProbesetCount;
				for (int i = 1; i < Table.Rows.Count; i++)
				{
					if (Table.Rows[i].ProbesetCount != probesetCount)
					{
						return "The imported chp files don't have same number of probesets. Please reanalyze starting with CEL files.";
					}
				}
			}
			int factorCount = 0;
			int randomFactorCount = 0;
			// Columns are ordered by DisplayIndex, so the leftmost offending column is the one
			// reported. The same pass counts factor and random-factor columns.
			AttributeColumnVM[] columns = Table.AttributeColumns.Values.OrderBy((AttributeColumnVM c) => c.DisplayIndex).ToArray();
			foreach (AttributeColumnVM column in columns)
			{
				if (column.ColumnType == TACAttributeColumnType.Factor)
				{
					factorCount++;
				}
				else if (column.ColumnType == TACAttributeColumnType.RandomFactor)
				{
					randomFactorCount++;
				}
				if (!Utils.CheckForIllegalCharacter(column.ColumnName, ref illegalChar))
				{
					return string.Format("The column \"{0}\" contains illegal character {1}.", column.ColumnName, illegalChar);
				}
			}
			if (randomFactorCount > 0 && Table.CurrentFileType == SampleFileType.CHP)
			{
				return $"{TACAttributeColumnTypeNameConverter.GetTACAttributeColumnName(TACAttributeColumnType.RandomFactor)} is not supported for CHP files.";
			}
			if (randomFactorCount > 1)
			{
				return $"There can only be one {TACAttributeColumnTypeNameConverter.GetTACAttributeColumnName(TACAttributeColumnType.RandomFactor)} column.";
			}
			// Unsupervised, EGA and MetaConsensus accept no factor, batch, confounding, covariate
			// or blocking columns.
			if (Table.CurrentAnalysisType == TACLibrary.AnalysisType.Unsupervised || Table.CurrentAnalysisType == TACLibrary.AnalysisType.EGA || Table.CurrentAnalysisType == TACLibrary.AnalysisType.MetaConsensus)
			{
				AttributeColumnVM unsupportedColumn = columns.FirstOrDefault((AttributeColumnVM c) => c.ColumnType == TACAttributeColumnType.Factor || c.ColumnType == TACAttributeColumnType.Batch || c.ColumnType == TACAttributeColumnType.Confounding || c.ColumnType == TACAttributeColumnType.Covariate || c.ColumnType == TACAttributeColumnType.Blocking);
				if (unsupportedColumn != null)
				{
					return string.Format("{0} column is not supported for {1}.", TACAttributeColumnTypeNameConverter.GetTACAttributeColumnName(unsupportedColumn.ColumnType), Utils.GetAnalysisTypeName(Table.CurrentAnalysisType.Value));
				}
			}
			// Every column other than text and covariate needs a non-blank value in every row and
			// at least two distinct values; a factor whose cells are all the same value fails.
			foreach (AttributeColumnVM attr in columns.Where((AttributeColumnVM c) => c.ColumnType != TACAttributeColumnType.Text && c.ColumnType != TACAttributeColumnType.Covariate))
			{
				HashSet<string> values = new HashSet<string>();
				foreach (SampleRowVM row in Table.Rows)
				{
					string cellValue = row[attr];
					if (string.IsNullOrWhiteSpace(cellValue))
					{
						return $"The column \"{attr.ColumnName}\" must have values for all files.";
					}
					values.Add(cellValue);
				}
				if (values.Count < 2)
				{
					return $"The column \"{attr.ColumnName}\" must have at least two unique values.";
				}
			}
			// For alternative splicing and ANOVA, each covariate cell must be non-blank and parse
			// as a float; float.TryParse uses the current culture.
			if ((Table.CurrentAnalysisType == TACLibrary.AnalysisType.AlternativeSplicing || Table.CurrentAnalysisType == TACLibrary.AnalysisType.ANOVA) && columns.Where((AttributeColumnVM c) => c.ColumnType == TACAttributeColumnType.Covariate).ToList().Count >= 1)
			{
				List<AttributeColumnVM> covariateColumns = columns.Where((AttributeColumnVM c) => c.ColumnType == TACAttributeColumnType.Covariate).ToList();
				foreach (AttributeColumnVM covariateColumn in covariateColumns)
				{
					foreach (SampleRowVM row in Table.Rows)
					{
						string value = row[covariateColumn];
						if (string.IsNullOrWhiteSpace(value))
						{
							return $"The column \"{covariateColumn.ColumnName}\" must have values for all files.";
						}
						if (!float.TryParse(value, out var _))
						{
							return $"The column \"{covariateColumn.ColumnName}\" must contain only numeric values.";
						}
					}
				}
			}
			if (string.IsNullOrWhiteSpace(ResultName))
			{
				return "Result Name is not specified";
			}
			if (!Utils.CheckForIllegalCharacter(ResultName, ref illegalChar, Utils.GetStrictIllegalCharacters()))
			{
				return string.Format("Result Name contains illegal character '{0}'", illegalChar);
			}
			if (string.IsNullOrWhiteSpace(OutputFolder))
			{
				return "Output folder is not specified";
			}
			// The output folder is checked with the three characters listed here, while the result
			// name uses Utils.GetStrictIllegalCharacters.
			if (!Utils.CheckForIllegalCharacter(OutputFolder, ref illegalChar, new HashSet<char>
			{
				'~',
				'&',
				'^'
			}))
			{
				return string.Format("Output Folder contains illegal character '{0}'", illegalChar);
			}
			return null;
		}

		public void Verify(bool useDelay = true)
		{
			if (!_initializing)
			{
				// Throttling: if more than a second has passed since the last check, it runs now.
				// Otherwise the timer is started, so a burst of edits is checked on its tick
				// instead of once per edit. Passing useDelay false always checks synchronously.
				if (useDelay)
				{
					if (DateTime.Now.Subtract(_lastVerifyTime).TotalMilliseconds > 1000.0)
					{
						VerifyTimer.Stop();
						OnVerify();
					}
					else
					{
						VerifyTimer.Start();
					}
				}
				else
				{
					VerifyTimer.Stop();
					OnVerify();
				}
			}
		}

		/// <summary>
		/// Returns false only when the user cancels a warning. The first non-empty PGF name is the
		/// reference; if no row has one, the check passes.
		/// </summary>
		private bool CheckPGFFileName()
		{
			string pgfFileName = null;
			foreach (SampleRowVM row in Table.Rows)
			{
				if (!string.IsNullOrEmpty(row.PGFFileName))
				{
					pgfFileName = row.PGFFileName;
					break;
				}
			}
			if (string.IsNullOrEmpty(pgfFileName))
			{
				return true;
			}
			bool differs = false;
			foreach (SampleRowVM row in Table.Rows)
			{
				// Rows with an empty PGF name also count as differing from the reference.
				if (row.PGFFileName != pgfFileName)
				{
					differs = true;
					break;
				}
			}
			if (differs)
			{
				bool? dialogResult = DialogService.Instance.ShowMessage("The imported CHP files are not generated with the same PGF file. Are you sure you want to continue?", "Different PGF File", DialogButton.OKCancel);
				if (!dialogResult.HasValue || dialogResult != true)
				{
					return false;
				}
			}
			// The reference name is also compared, ignoring case, with the PGF file of the
			// selected config version, when that version names one.
			if (Table.CurrentVersion != null)
			{
				string configPgfFileName = Table.CurrentVersion.ProbesetSummarize.GetPGFFileName();
				if (!string.IsNullOrEmpty(configPgfFileName) && !configPgfFileName.Equals(pgfFileName, StringComparison.OrdinalIgnoreCase))
				{
					bool? dialogResult = DialogService.Instance.ShowMessage($"The imported CHP files are generated using the different PGF file ({pgfFileName}) than the current configuration version ({configPgfFileName}). Are you sure you want to continue?", "Different PGF File", DialogButton.OKCancel);
					if (!dialogResult.HasValue || dialogResult != true)
					{
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Errors are thrown and caught at the end, so each is shown in one message box and yields
		/// false; a cancelled confirmation returns false with no message. The out values are only
		/// filled when it returns true.
		/// </summary>
		private bool EnsureNoErrorBeforeRunningAnalysis(bool checkForFactorColumn, out TACAttributeTable table, out string outputFolder, out List<int> originalOrders)
		{
			char illegalChar = '\0';
			table = null;
			outputFolder = null;
			originalOrders = null;
			try
			{
				if (Table.Rows.Count <= 0)
				{
					throw new Exception("No Files imported");
				}
				// Forces a synchronous check, so Error reflects the current state and not a
				// throttled earlier one.
				Verify(useDelay: false);
				if (Error != null)
				{
					throw new Exception(Error);
				}
				if (Table.CurrentFileType == SampleFileType.CHP && !CheckPGFFileName())
				{
					return false;
				}
				if (Table.CurrentVersion != null)
				{
					// Any other version of the same config with a later TimestampUTC counts as
					// newer and triggers a confirmation.
					TACArrayConfigVersion newerVersion = Table.CurrentArrayConfig.Versions.FirstOrDefault((TACArrayConfigVersion v) => v.Version != Table.CurrentVersion.Version && v.TimestampUTC > Table.CurrentVersion.TimestampUTC);
					if (newerVersion != null)
					{
						bool? dialogResult = DialogService.Instance.ShowMessage($"There is a newer analysis version ({newerVersion.Version}) available. Are you sure you want to run with an older analysis version ({Table.CurrentVersion.Version})?", "New Analysis Version Available", DialogButton.OKCancel);
						if (!dialogResult.HasValue || dialogResult != true)
						{
							return false;
						}
					}
				}
				// The run writes into OutputFolder/ResultName, both trimmed. Only files directly
				// inside an existing folder trigger the overwrite prompt.
				outputFolder = Path.Combine(OutputFolder.Trim(), ResultName.Trim());
				if (Directory.Exists(outputFolder) && Directory.GetFiles(outputFolder).Length != 0)
				{
					bool? dialogResult = DialogService.Instance.ShowMessage("The output folder already exists and contains files, are you sure you want to overwrite them?", "Overwrite", DialogButton.OKCancel);
					if (!dialogResult.HasValue || dialogResult != true)
					{
						return false;
					}
				}
				// ANOVA and alternative splicing need at least one factor column, but only on the
				// standard run path.
				if (checkForFactorColumn && (Table.CurrentAnalysisType == TACLibrary.AnalysisType.ANOVA || Table.CurrentAnalysisType == TACLibrary.AnalysisType.AlternativeSplicing) && !Table.AttributeColumns.Any((KeyValuePair<string, AttributeColumnVM> c) => c.Value.ColumnType == TACAttributeColumnType.Factor))
				{
					throw new Exception($"There must be at least one {TACAttributeColumnTypeNameConverter.GetTACAttributeColumnName(TACAttributeColumnType.Factor)} column.");
				}
				SampleRowVM[] tableRows = GetTableRows();
				AttributeColumnVM[] columns = Table.AttributeColumns.Values.OrderBy((AttributeColumnVM c) => c.DisplayIndex).ToArray();
				foreach (SampleRowVM sampleRowVM in tableRows)
				{
					foreach (AttributeColumnVM attributeColumnVM in columns)
					{
						string value = sampleRowVM[attributeColumnVM];
						if (!string.IsNullOrEmpty(value) && !Utils.CheckForIllegalCharacter(value, ref illegalChar))
						{
							throw new Exception($"The file \"{sampleRowVM.FileName}\" and column \"{attributeColumnVM.ColumnName}\" contain illegal character {illegalChar}.");
						}
					}
				}
				table = GetAttributeTable(tableRows, columns, out originalOrders);
				return true;
			}
			catch (Exception ex)
			{
				table = null;
				outputFolder = null;
				DialogService.Instance.ShowMessage(ex.Message, null);
				return false;
			}
		}

		/// <summary>
		/// An empty string also counts as all dots, so empty analysis messages are dropped as well.
		/// </summary>
		private bool IsAllDots(string s)
		{
			foreach (char c in s)
			{
				if (c != '.')
				{
					return false;
				}
			}
			return true;
		}

		public ProgressVM Progress { get; private set; }

		private void OnAlgorithmSettings()
		{
			if (Table.CurrentArrayConfig != null)
			{
				try
				{
					using (ConfigArrayTypeDialogVM configArrayTypeDialogVM = new ConfigArrayTypeDialogVM(Table.CurrentArrayConfig, Table.CurrentVersion, Table.CurrentAnalysisType))
					{
						bool? dialogResult = configArrayTypeDialogVM.ShowDialog();
						if (dialogResult.HasValue && dialogResult == true)
						{
							// After a confirmed save, reloading re-binds the table's selections to
							// the saved configuration.
							configArrayTypeDialogVM.Save();
							ReloadArrayConfigFile();
						}
					}
				}
				catch (Exception ex)
				{
					DialogService.Instance.ShowException(ex, "Configure Array Type Settings", ex.Message, DialogButton.OK, null);
				}
			}
		}

		/// <summary>
		/// Async void, so every exception is handled inside. IsRunning is set and the poller
		/// stopped before anything else, and the finally block undoes both.
		/// </summary>
		private async void RunAnalysisInBackground(TACAttributeTable attributeTable, string outputFolder, DesignMatrix designMatrix, ContrastMatrix contrastMatrix, DesignMatrix blockingMatrix, FactorLevelPairDictionary factorLevelDict, List<int> originalOrders)
		{
			IsRunning = true;
			StopReanalyzeCheckThread();
			string tacResultPath = Path.Combine(outputFolder, ResultName + ".tacx");
			try
			{
				try
				{
					// Records the version used as the last analysis version for this array type.
					if (Table.CurrentVersion != null && !string.IsNullOrEmpty(Table.CurrentArrayType) && !string.IsNullOrEmpty(Table.CurrentVersion.Version))
					{
						ConfigService.Instance.SetConfigValue(Table.CurrentArrayType, Table.CurrentVersion.Version, "LastAnalysisVersion");
					}
					Table.CloseOpenedWindows();
					string libPath = ConfigService.Instance.LibraryPath;
					AnalysisType analysisType = Table.CurrentAnalysisType.Value;
					// The EGA gene list parameter is added to this clone, not to the table's
					// configuration object.
					TACAlgorithmSetting algorithmSetting = Table.CurrentArrayConfig.AlgorithmSetting.Clone();
					if ((analysisType == TACLibrary.AnalysisType.Unsupervised || analysisType == TACLibrary.AnalysisType.EGA) && !string.IsNullOrEmpty(Table.SelectedGeneList))
					{
						algorithmSetting.Parameters.Add("EGAGeneList", new TACAlgorithmParameter
						{
							Category = "EGA",
							Editable = true,
							Key = "EGAGeneList",
							Name = "Exploratory Grouping Analysis Gene List",
							Type = "string",
							CurrentValue = Table.SelectedGeneList
						});
					}
					// UI-bound values (analysis type, library path, cloned settings and version)
					// are captured on the UI thread before the work moves to the thread pool.
					TACArrayConfigVersion currentConfigVersion = Table.CurrentVersion.Clone();
					await Task.Run(delegate
					{
						OnRunAnalysis(analysisType, attributeTable, Table.CurrentFileType, Table.CurrentArrayType, outputFolder, ResultName, tacResultPath, currentConfigVersion, Table.CurrentSummarizeMethod, libPath, ConfigService.Instance.GetConfigValueBool("NetAffxAutomaticDownload", "NetAffx", defaultValue: false), algorithmSetting, designMatrix, contrastMatrix, blockingMatrix, factorLevelDict, originalOrders);
					});
					Progress.AddMessage("Analysis Completed Successfully", isError: false);
					Progress.Finish(AlgorithmStatus.Success);
					// On success the table is cleared, a new default name is chosen and the viewer
					// opens the result. A MetaConsensus run then re-imports the files it used.
					Table.Reset();
					SetDefaultOutputFolderAndName(setOutputFolder: false);
					Utils.StartTACViewer(tacResultPath);
					if (analysisType == TACLibrary.AnalysisType.MetaConsensus)
					{
						Table.ImportFiles(attributeTable.GetFileList());
					}
				}
				catch (Exception ex)
				{
					// When the progress panel is showing, failures and cancellations are reported
					// there; otherwise an exception dialog is shown. Either way the partial .tacx
					// file is deleted.
					if (Progress.Show)
					{
						if (ex is OperationCanceledException)
						{
							Progress.AddMessage("Analysis Cancelled", isError: true);
							Progress.Finish(AlgorithmStatus.Cancelled);
						}
						else
						{
							Progress.AddMessage("Analysis Failed: " + ex.Message, isError: true);
							Progress.Finish(AlgorithmStatus.Failed);
						}
					}
					else
					{
						DialogService.Instance.ShowException(ex, "Analysis Failed", ex.Message, DialogButton.OK, null);
					}
					Utils.TryDelete(tacResultPath);
				}
			}
			finally
			{
				IsRunning = false;
				// Any reanalyze request stored during the run is discarded before polling
				// restarts.
				ConfigService.Instance.SetConfigValue("ReanalyzeData", null);
				StartReanalyzeCheckThread();
			}
		}

		private void RunAnalysis()
		{
			if (!IsRunning && EnsureNoErrorBeforeRunningAnalysis(checkForFactorColumn: true, out var table, out var outputFolder, out var originalOrders))
			{
				DesignMatrix designMatrix = null;
				ContrastMatrix contrastMatrix = null;
				DesignMatrix blockingMatrix = null;
				FactorLevelPairDictionary factorLevelDict = new FactorLevelPairDictionary();
				// Only ANOVA and alternative splicing get matrices: a design matrix from factor
				// columns, a contrast matrix from it, and a blocking matrix from confounding and
				// blocking columns when there are any. All of them share factorLevelDict. Other
				// types run with null matrices and an empty dictionary.
				if (Table.CurrentAnalysisType == TACLibrary.AnalysisType.ANOVA || Table.CurrentAnalysisType == TACLibrary.AnalysisType.AlternativeSplicing)
				{
					TACAttributeColumn[] factorColumns = table.Columns.Where((TACAttributeColumn a) => a.ColumnType == TACAttributeColumnType.Factor).ToArray();
					designMatrix = DesignMatrixHelper.GenerateDesignMatrix(table, factorColumns, factorLevelDict);
					contrastMatrix = ContrastMatrixHelper.GenerateContrastMatrix(designMatrix, table, factorColumns, factorLevelDict);
					TACAttributeColumn[] blockingColumns = table.Columns.Where((TACAttributeColumn a) => a.ColumnType == TACAttributeColumnType.Confounding || a.ColumnType == TACAttributeColumnType.Blocking).ToArray();
					if (blockingColumns.Length != 0)
					{
						blockingMatrix = DesignMatrixHelper.GenerateDesignMatrix(table, blockingColumns, factorLevelDict);
					}
					string info = null;
					// A confounded design stops the run with ConfoundingChecker's message.
					if (!ConfoundingChecker.Check(designMatrix, blockingMatrix, table, ref info))
					{
						DialogService.Instance.ShowMessage(info);
						return;
					}
					if (!TACAnalysis.SupportPValue(table, contrastMatrix) && !ShowPValueSupportWarning())
					{
						return;
					}
				}
				RunAnalysisInBackground(table, outputFolder, designMatrix, contrastMatrix, blockingMatrix, factorLevelDict, originalOrders);
			}
		}

		public static bool ShowPValueSupportWarning()
		{
			// Returns true only when the user presses OK.
			bool? dialogResult = DialogService.Instance.ShowMessage("The current analysis setup does not have at least one group with more than one sample. Therefore no p-value will be generated. Are you sure you want to continue?", "No P-Value", DialogButton.OKCancel);
			if (!dialogResult.HasValue || dialogResult != true)
			{
				return false;
			}
			return true;
		}

		private void OnRunAnalysis(TACLibrary.AnalysisType analysisType, TACAttributeTable attributeTable, SampleFileType fileType, string arrayType, string outputFolder, string resultName, string tacResultPath, TACArrayConfigVersion configVersion, ProbesetSummarizeMethod method, string libPath, bool automaticDownload, TACAlgorithmSetting algorithmSetting, DesignMatrix designMatrix, ContrastMatrix contrastMatrix, DesignMatrix blockingMatrix, FactorLevelPairDictionary factorLevelDict, List<int> originalOrders)
		{
			// Runs on a thread-pool thread. Missing library files are downloaded only when
			// automatic download is on; the list is then checked again, and anything still missing
			// aborts the run.
			string[] missingFiles = LibraryDownloader.CheckForMissingFiles(configVersion, method, libPath);
			if (missingFiles != null && missingFiles.Length != 0 && automaticDownload)
			{
				// The progress dialog's cancel state is linked to this token source through
				// IsCancellingChanged, and the finally block below unhooks it and resets the
				// dialog.
				CancellationTokenSource downloadCancellation = new CancellationTokenSource();
				Action cancelDownload = delegate
				{
					downloadCancellation.Cancel();
				};
				try
				{
					DialogService.Instance.Message = "Downloading Library Files...";
					DialogService.Instance.ShowProgress = true;
					DialogService.Instance.Progress = 0.0;
					DialogService.Instance.IsCancellable = true;
					DialogService.Instance.IsCancelling = false;
					DialogService.Instance.IsCancellingChanged += cancelDownload;
					DialogService.Instance.BeginProcess();
					LibraryDownloader libraryDownloader = new LibraryDownloader(downloadCancellation.Token);
					EventHandler<LibraryDownloadStatus> statusHandler = delegate(object sender, LibraryDownloadStatus e)
					{
						DialogService.Instance.Progress = e.OverallProgress;
						DialogService.Instance.Message = ((e.TotalBytes > 0) ? $"{e.StatusMessage}\n{e.DownloadSpeedString} (MB/s)" : e.StatusMessage);
					};
					string downloadError = null;
					libraryDownloader.StatusChanged += statusHandler;
					try
					{
						libraryDownloader.Download(arrayType, missingFiles);
					}
					catch (Exception ex)
					{
						downloadError = ex.Message;
					}
					libraryDownloader.StatusChanged -= statusHandler;
					if (!string.IsNullOrEmpty(downloadError))
					{
						throw new Exception($"{downloadError} \n\nMissing File(s): \n{string.Join("\n", missingFiles)}");
					}
					missingFiles = LibraryDownloader.CheckForMissingFiles(configVersion, method, libPath);
				}
				finally
				{
					DialogService.Instance.IsCancellingChanged -= cancelDownload;
					DialogService.Instance.IsCancelling = false;
					DialogService.Instance.IsCancellable = false;
					DialogService.Instance.Message = null;
					DialogService.Instance.ShowProgress = false;
					DialogService.Instance.Progress = null;
					DialogService.Instance.EndProcess();
				}
			}
			if (missingFiles != null && missingFiles.Length != 0)
			{
				throw new Exception("The following file(s) are missing: \n" + string.Join("\n", missingFiles));
			}
			// A new token source per run is handed to Progress, so cancelling from the progress
			// panel cancels this analysis.
			using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource())
			{
				Progress.Reset();
				Progress.Show = true;
				Progress.Start(cancellationTokenSource);
				TACLibrary.Analysis.TACAnalysis analysis = null;
				try
				{
					// Log callback: drops all-dot messages and writes each remaining one with a
					// timestamp to the analysis log. When Utils.TrimStart removes a "[1] " prefix,
					// surrounding quotes are also removed, and a "[Warning]: " prefix shows its
					// text in a dialog on the UI thread. For example, [1] "[Warning]: x" is shown
					// as the warning x. analysis is null-checked because the callback can run
					// before the constructor returns.
					analysis = new TACLibrary.Analysis.TACAnalysis(cancellationTokenSource.Token, delegate(string msg)
					{
						if (!IsAllDots(msg))
						{
							string timeStamp = DateTime.Now.ToString();
							if (analysis != null)
							{
								analysis.WriteLog(timeStamp + "\t" + msg);
							}
							if (Utils.TrimStart("[1] ", ref msg, StringComparison.OrdinalIgnoreCase))
							{
								if (msg.StartsWith("\"") && msg.EndsWith("\"") && msg.Length > 2)
								{
									msg = msg.Substring(1, msg.Length - 2);
								}
								if (Utils.TrimStart("[Warning]: ", ref msg, StringComparison.Ordinal))
								{
									Application.Current.Dispatcher.BeginInvoke(new Action(delegate
									{
										DialogService.Instance.ShowMessage(msg, "Algorithm Warning");
									}));
								}
							}
							if (Progress != null)
							{
								Progress.AddMessage(msg, timeStamp, false);
							}
						}
					}, arrayType, analysisType, libPath, attributeTable, resultName, tacResultPath, outputFolder, algorithmSetting, configVersion, method, designMatrix, contrastMatrix, blockingMatrix, factorLevelDict, originalOrders);
					analysis.RunAnalysis();
				}
				catch (Exception ex)
				{
					// Exceptions are logged to the analysis log when one exists, otherwise to
					// Logger, and then rethrown so RunAnalysisInBackground reports the failure.
					if (analysis != null)
					{
						analysis.WriteLog(ex.ToString());
					}
					else
					{
						Logger.LogException(ex);
					}
					throw;
				}
				finally
				{
					analysis?.Dispose();
				}
			}
		}

		/// <summary>
		/// Snapshot of the rows, so later changes to the table do not affect the rows being
		/// processed.
		/// </summary>
		private SampleRowVM[] GetTableRows()
		{
			return Table.Rows.ToArray();
		}

		protected override FrameworkElement CreateNewView()
		{
			return new AnalysisSetupTabView();
		}

		protected override void OnDispose()
		{
			// The poller is stopped before its wait handle is disposed, because stopping still
			// signals that handle. Table handlers are detached before the table is disposed.
			StopReanalyzeCheckThread();
			if (_reanalyzeCheckWaitHandle != null)
			{
				_reanalyzeCheckWaitHandle.Dispose();
				_reanalyzeCheckWaitHandle = null;
			}
			if (_verifyTimer != null)
			{
				_verifyTimer.Stop();
				_verifyTimer = null;
			}
			if (Table != null)
			{
				Table.PropertyChanged -= Table_PropertyChanged;
				Table.TableChanged -= Table_TableChanged;
				Table.Dispose();
				Table = null;
			}
			if (Progress != null)
			{
				Progress.Dispose();
				Progress = null;
			}
			base.OnDispose();
		}
	}
}
