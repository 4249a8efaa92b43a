/*
 * Shows an intensity image for each file behind the rows of an InteropTableVM, keeps the image
 * selection in step with the table's row selection, and opens detail windows that share one color
 * scale. Load builds a new image list on a background task and reuses error-free images from the
 * previous list by lower-cased path. It tracks the overall minimum and maximum, and on completion
 * swaps in the list and sets the color scale's auto range. Detail windows are tracked so that
 * opening the same image again activates its existing window, and disposal closes all of them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using TACLibrary.Analysis;
using TACResources;
using TACResources.Table;
using TACResources.ViewModels;
using TACViewerLibrary.Graph;
using TACLibrary;
using TACResources.ColorScale;
using TACResources.Graph;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using TACResources.ColorScale.View;
using System.Windows.Controls;

namespace TACAnalysisSetup.SampleTable.Graph.IntensityImage
{
    public class IntensityImageDialogVM : DialogVM
    {
        private InteropTableVM _table;
        private ObservableCollection<ImageVM>        _images          = new ObservableCollection<ImageVM>();
        /// <summary>
        /// Open detail windows, matched to images by Title and removed from the list when they
        /// close.
        /// </summary>
        private readonly List<Window>                _openedWindows    = new List<Window>();

        public ObservableCollection<ImageVM> Images
        {
            get { return _images; }
            private set
            {
                _images = value;
                OnPropertyChanged("Images");
            }
        }

        public List<ImageVM>                 SelectedImageList { get; set; }
        public ObservableCollection<ImageVM> SelectedImages    { get; set; }

        /// <summary>
        /// The getter and setter use the same SelectedImages collection. The setter replaces its
        /// contents with the given items, each of which must be an ImageVM, and then pushes the
        /// selection to the table.
        /// </summary>
        public IList SelectedItems
        {
            get { return SelectedImages; }
            set
            {
                SelectedImages.Clear();
                foreach (ImageVM item in value)
                    SelectedImages.Add(item);
                SelectedImagesChanged();
                OnPropertyChanged("HasSelection");
            }
        }

        /// <summary>
        /// Change notification for this property is raised only from the SelectedItems setter.
        /// </summary>
        public bool HasSelection
        {
            get { return SelectedItems.Count > 0; }
        }

        public ICommand ViewSelectedCommand { get; private set; }

        public FloatColorScaleVM ColorScale { get; private set; }

        //==============================================================
        //  Constructor
        //==============================================================

        public IntensityImageDialogVM(InteropTableVM table)
            : base("Intensity", new Size(830, 600), new DialogWindowOptions
            {
                Button                 = DialogButton.Close,
                HandleEnterKey         = false,
                HandleEscKey           = false,
                HasDialogService       = true,
                HasWindowMinimizeButton = true,
                HasWindowCloseButton   = true
            })
        {
            SelectedImages = new ObservableCollection<ImageVM>();
            _table = table;
            _table.Collection.CollectionChanged += Table_CollectionChanged;

            // This scale instance is passed to every detail window, and Load later replaces its
            // auto minimum and maximum.
            ColorScale = new FloatColorScaleVM(Colors.White, Colors.White, Colors.DarkBlue, 0.5f, false, false, true, 30f, 3000f, 30f, 3000f, false);
            
            ViewSelectedCommand = new GenericCommand(OpenSelectedImages);

            // Loading starts immediately, so images appear without waiting for a table change.
            Load();
        }

        private void OpenSelectedImages()
        {
            foreach (ImageVM selectedImage in SelectedImages)
                ShowSelectedImageDetail(selectedImage);
        }

        //--------------------------------------------------------------
        //  On action
        //--------------------------------------------------------------

        private void Table_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            Load();
        }

        /// <summary>
        /// The table selection is cleared and then extended by one row per selected image,
        /// re-reading the current selection each time. The result is that the table selects exactly
        /// the rows of SelectedImages.
        /// </summary>
        private void SelectedImagesChanged()
        {
            if (_table == null) return;

            _table.Collection.ClearSelection();
            foreach (ImageVM img in SelectedImages)
            {
                List<RowVM> selection = _table.Collection.SelectedRows.ToList();
                selection.Add(img.Row);
                _table.Collection.Select(selection);
            }
        }

        //--------------------------------------------------------------
        //  Private methods
        //--------------------------------------------------------------

        public void Load()
        {
            if (_table == null) return;
            ObservableCollection<ImageVM> images = new ObservableCollection<ImageVM>();
            float min = float.MaxValue;
            float max = float.MinValue;

            // Rows and paths are captured before the task starts, so the loading works from a
            // fixed snapshot.
            var loadingTargets = _table.Collection.Select(r => new { Row = r, FilePath = _table.GetFilePath(r.RowIndex) }).ToArray();

            DialogService.Instance.ShowProgress = true;
            DialogService.Instance.Progress = 0;
            DialogService.Instance.BeginProcess(true);

            // Only images without an Error are offered for reuse, so images that failed are
            // created again and retried.
            Dictionary<string, ImageVM>         prevImages = new Dictionary<string, ImageVM>(Images.Count);
            foreach (ImageVM image in Images)
                if (image.Error == null)
                    prevImages.Add(image.FilePath.ToLower(), image);

            TaskHelper.RunAsync(() =>
                {
                    int progress = 0;
                    foreach (var loadTarget in loadingTargets)
                    {
                        if (Disposed)
                            break;

                        ImageVM image;
                        if (!prevImages.TryGetValue(loadTarget.FilePath.ToLower(), out image))
                            image = new ImageVM(loadTarget.FilePath, loadTarget.Row);

                        // The tracked range spans all images, including reused ones.
                        if (image.Min < min)
                            min = image.Min;
                        if (image.Max > max)
                            max = image.Max;

                        images.Add(image);
                        DialogService.Instance.Progress = ((double)++progress) / loadingTargets.Length;
                    }
                },

                ex =>
                {
                    // This callback runs even when the task threw, and ex is not inspected. Images
                    // then receives whatever was loaded before the failure.
                    DialogService.Instance.ShowProgress = false;
                    DialogService.Instance.Progress = 0;
                    DialogService.Instance.EndProcess(true);
                    Images = images;

                    // With no images, the range falls back to 30–3000, the values given to the
                    // scale at construction. If min equals max, the range is widened by one, for
                    // example 500–500 becomes 500–501. Otherwise max drops to min plus a tenth of
                    // the span, for example 100–1100 becomes 100–200.
                    if (min == float.MaxValue || max == float.MinValue)
                    {
                        min = 30;
                        max = 3000;
                    }
                    else if (min == max)
                        max++;
                    else
                        max -= (max - min) * 0.9f;

                    // The adjusted range is rounded by GraphHelper.RoundToNiceRange before it
                    // becomes the color scale's auto range.
                    var autoRange = GraphHelper.RoundToNiceRange(new GraphRange(min, max), 5);
                    ColorScale.UpdateAutoMinAndMax((float)autoRange.Min, (float)autoRange.Max);

                }, true);
        }

        private void ShowSelectedImageDetail(ImageVM selectedImage)
        {
            if (selectedImage == null) return;

            // An image counts as already open when a tracked window's Title equals its FileName.
            Window alreadyOpenWindow = _openedWindows.FirstOrDefault(w => selectedImage.FileName.Equals(w.Title));

            if (alreadyOpenWindow != null)
            {
                // Restoring and activating the window is deferred to ContextIdle priority on the
                // current dispatcher.
                System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke((Action)(() =>
                {
                    if (alreadyOpenWindow.WindowState == WindowState.Minimized)
                        alreadyOpenWindow.WindowState = WindowState.Normal;

                    alreadyOpenWindow.Activate();
                }), System.Windows.Threading.DispatcherPriority.ContextIdle, null);

                return;
            }

            try
            {
                // Errors raised while building or showing the detail window are reported through
                // the dialog service instead of being propagated.
                using (DialogService.Instance.Begin(false))
                {
                    IntensityImageDetailVM dlg = new IntensityImageDetailVM(selectedImage.FilePath, ColorScale);
                    ShowWindow(dlg);
                }
            }
            catch (Exception ex)
            {
                DialogService.Instance.ShowException(ex, "Show Intensity Image Error", ex.Message);
            }
        }

        /// <summary>
        /// Opens only the first selected image, or does nothing when the selection is empty.
        /// </summary>
        public void ShowSelectedImageDetail()
        {
            ShowSelectedImageDetail(SelectedImages.FirstOrDefault());
        }

        private void ShowWindow(DialogVM dialog)
        {
            // The detail view model is disposed together with its window, and the Closed handler
            // removes the window from _openedWindows.
            dialog.DisposeOnClosed = true;
            Window win = dialog.CreateNewWindow(false);
            win.Closed += Graph_WindowClosed;
            _openedWindows.Add(win);
            win.Show();
        }

        private void Graph_WindowClosed(object sender, EventArgs e)
        {
            Window win = sender as Window;
            if (win != null)
            {
                win.Closed -= Graph_WindowClosed;
                _openedWindows.Remove(win);
            }
        }

        private void CloseOpenedWindows()
        {
            if (_openedWindows != null && _openedWindows.Count > 0)
            {
                // A copy is iterated because closing a window raises Closed, which removes it from
                // _openedWindows. Exceptions from Close are ignored so the remaining windows still
                // close.
                foreach (Window win in _openedWindows.ToArray())
                {
                    try
                    {
                        win.Close();
                    }
                    catch { }
                }
            }
        }

        protected override FrameworkElement CreateNewView()
        {
            return new IntensityImageView();
        }

        protected override void OnDispose()
        {
            // Detail windows are closed before the table handler is detached and base disposal
            // runs.
            CloseOpenedWindows();

            if (_table != null)
            {
                _table.Collection.CollectionChanged -= Table_CollectionChanged;
                _table = null;
            }

            base.OnDispose();
        }
    }
}
