/*
 * Shows a signal box plot for the files behind the rows of an InteropTableVM and reloads it
 * whenever the table's collection changes. Load snapshots the file paths and runs LoadPercentiles
 * through TaskHelper, either in the background or not. The completion callback reports any error,
 * passes the result to BoxPlot and ends the progress display. Percentiles are cached by
 * lower-cased path, so a reload reads only files that were not loaded last time. Disposal releases
 * the plot and unsubscribes from the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using TACResources.ViewModels;
using TACLibrary;
using TACLibrary.Analysis;
using TACLibrary.Config;
using System.IO;
using TACResources;
using TACResources.IO;
using TACResources.Table;
using TACViewerLibrary.Graph.BoxPlot;

namespace TACAnalysisSetup.SampleTable.Graph.BoxPlot
{
    public class BoxPlotDialogVM : DialogVM
    {
        private InteropTableVM _table;
        /// <summary>
        /// Replaced as a whole after each completed load, so entries for rows that have since been
        /// removed drop out.
        /// </summary>
        private Dictionary<string, PercentilesInfo> _cachedData;

        public SignalBoxPlotVM BoxPlot { get; private set; }

        public BoxPlotDialogVM(InteropTableVM table)
            : base("Signal Box Plot", new Size(800, 600), new DialogWindowOptions
            {
                Button                  = DialogButton.Close,
                HandleEnterKey          = false,
                HandleEscKey            = false,
                HasDialogService        = true,
                HasWindowMinimizeButton = true,
                HasWindowCloseButton    = true
            })
        {
            BoxPlot = new SignalBoxPlotVM(null, table, new ViewerSetting());

            BoxPlot.Initialize();

            _table = table;
            _table.Collection.CollectionChanged += Table_CollectionChanged;
        }

        private void Table_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Any change to the rows, including reordering, triggers a full asynchronous reload.
            Load(true);
        }

        //--------------------------------------------------------------
        //  Methods
        //--------------------------------------------------------------

        public void Load(bool async)
        {
            if (_table == null) return;

            DialogService.Instance.BeginProcess(async);
            DialogService.Instance.Progress = 0;
            DialogService.Instance.ShowProgress = true;

            // Paths are gathered before the task starts, so the loading works from a fixed
            // snapshot of the rows.
            string[] filePaths = _table.Collection.Select(r => _table.GetFilePath(r.RowIndex)).ToArray();
            PercentilesInfoTable result = null;

            TaskHelper.RunAsync(() =>
                {
                    result = LoadPercentiles(filePaths);
                },
                ex =>
                {
                    // If the dialog was disposed during loading, the result is discarded, but the
                    // process and progress state are still reset below.
                    if (!Disposed)
                    {
                        if (ex != null)
                            DialogService.Instance.ShowException(ex, "Box Plot Error", string.Format("An error occurred while loading box plot:\n{0}", ex.Message));
                        // result is null when there are no paths, when the loading threw, or when
                        // disposal interrupted it. In each of these cases the plot receives null.
                        if (BoxPlot != null)
                            BoxPlot.SetData(result);
                    }

                    DialogService.Instance.EndProcess(async);
                    DialogService.Instance.ShowProgress = false;
                    DialogService.Instance.Progress = 0;
                }, async);
        }

        private PercentilesInfoTable LoadPercentiles(string[] filePaths)
        {
            if (filePaths == null || filePaths.Length == 0)
                return null;

            PercentilesInfoTable pInfoTable = new PercentilesInfoTable();
            pInfoTable.Samples = new List<PercentilesInfo[]>(filePaths.Length);
            Dictionary<string, PercentilesInfo> cachedData = new Dictionary<string, PercentilesInfo>();

            PercentilesInfo pInfo;
            for (int i = 0; i < filePaths.Length; i++)
            {
                // Returning here leaves _cachedData as it was, so the partial results of this run
                // are not cached.
                if (Disposed) return null;

                // The key is lower-cased, so paths that differ only in letter case share one cache
                // entry.
                string filePath = filePaths[i].ToLower();

                if (_cachedData == null || !_cachedData.TryGetValue(filePath, out pInfo))
                    pInfo = BoxPlotDataReader.GetPercentiles(filePaths[i]);
                
                // Each sample is wrapped in a one-element array with Index 0, matching the single
                // entry in StepNames.
                pInfo.Index = 0;
                pInfoTable.Samples.Add(new[]{pInfo});
                cachedData[filePath] = pInfo;

                // Progress advances per file; with 4 files it reads 0.25, 0.5, 0.75 and then 1.
                DialogService.Instance.Progress = (double)(i + 1) / filePaths.Length;
            }

            _cachedData = cachedData;
            // The step name comes from the first file's extension alone; for example ".abc"
            // becomes "ABC". A path with no extension gives an empty name.
            string stepName = Path.GetExtension(filePaths[0]);

            if (!string.IsNullOrEmpty(stepName))
                Utils.TrimStart(".", ref stepName, StringComparison.OrdinalIgnoreCase);

            pInfoTable.StepNames = new[]{stepName.ToUpper()};

            return pInfoTable;
        }

        /// <summary>
        /// The table handler is removed here so that later table changes no longer reach a disposed
        /// dialog.
        /// </summary>
        protected override void OnDispose()
        {
            if (BoxPlot != null)
            {
                BoxPlot.Dispose();
                BoxPlot = null;
            }

            if (_table != null)
            {
                _table.Collection.CollectionChanged -= Table_CollectionChanged;
                _table = null;
            }

            base.OnDispose();
        }

        protected override FrameworkElement CreateNewView()
        {
            return new BoxPlotDialogView();
        }
    }
}
