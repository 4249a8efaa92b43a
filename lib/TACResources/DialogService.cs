/*
 * Gathers the application's message boxes, file dialogs and busy state in one shared instance.
 * Message boxes are shown on the UI thread and owned by the active window. File dialogs start in a
 * folder chosen by FolderType, and input picks store their folder in the configuration for next
 * time. A counter tracks overlapping processes, and Begin returns a scope that ends its process
 * once. The message, progress and cancel properties report their changes through notifications.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using Microsoft.Win32;
using TACLibrary;
using TACLibrary.Config;
using TACResources.ViewModels;

namespace TACResources
{
    /// <summary>
    /// Close shows a single OK button, the same as OK.
    /// </summary>
    public enum DialogButton
    {
        OK,
        OKCancel,
        YesNo,
        Close
    }

    public enum FolderType
    {
        /// <summary>The library folder of the settings.</summary>
        Library,
        /// <summary>The folder input files were last picked from.</summary>
        Input,
        /// <summary>The analysis results folder of the settings.</summary>
        Output
    }

    /// <summary>
    /// Message boxes, file dialogs and the application's busy/progress state (which the main window shows).
    /// The busy and progress members touch no WPF type and may be set from any thread.
    /// </summary>
    public class DialogService : BaseVM
    {
        private const string LastInputFolderKey = "LastInputFolder";

        /// <summary>
        /// Counts open processes. It is changed with Interlocked so calls from several threads lose
        /// no updates, and IsBusy is true while it is above zero.
        /// </summary>
        private int _processCount;
        private string _message;
        private double? _progress;
        private bool _showProgress;
        private bool _isCancellable;
        private bool _isCancelling;

        public static DialogService Instance { get; } = new DialogService();

        private DialogService()
        {
        }

        public event Action IsCancellingChanged;

        public bool IsBusy
        {
            get { return _processCount > 0; }
        }

        public string Message
        {
            get { return _message; }
            set { SetField(ref _message, value); }
        }

        /// <summary>0..1, or null when unknown.</summary>
        public double? Progress
        {
            get { return _progress; }
            set { SetField(ref _progress, value); }
        }

        public bool ShowProgress
        {
            get { return _showProgress; }
            set { SetField(ref _showProgress, value); }
        }

        public bool IsCancellable
        {
            get { return _isCancellable; }
            set { SetField(ref _isCancellable, value); }
        }

        /// <summary>Set by the user (the main window's cancel button) to ask the running process to stop.</summary>
        public bool IsCancelling
        {
            get { return _isCancelling; }
            set
            {
                if (SetField(ref _isCancelling, value))
                    IsCancellingChanged?.Invoke();
            }
        }

        /// <summary>Marks the start of a process; pair each call with <see cref="EndProcess"/>.</summary>
        /// <param name="async">Whether the process runs in the background; both kinds count as busy.</param>
        public void BeginProcess(bool async = false)
        {
            // The async flag does not affect counting: both kinds add one.
            Interlocked.Increment(ref _processCount);
            OnPropertyChanged(nameof(IsBusy));
        }

        public void EndProcess(bool async = false)
        {
            // An unmatched EndProcess would push the count below zero. It is reset to 0 so that a
            // later single BeginProcess makes the application busy again.
            if (Interlocked.Decrement(ref _processCount) < 0)
                Interlocked.Exchange(ref _processCount, 0);
            OnPropertyChanged(nameof(IsBusy));
        }

        /// <summary>A busy scope: BeginProcess now, EndProcess when disposed.</summary>
        public IDisposable Begin(bool async)
        {
            BeginProcess(async);
            return new ProcessScope(() => EndProcess(async));
        }

        /// <summary>Shows a message box; true for OK/Yes, false for Cancel/No.</summary>
        public bool? ShowMessage(string message, string title = null, DialogButton button = DialogButton.OK)
        {
            // From a worker thread this call blocks until the user answers on the UI thread, then
            // returns that answer.
            return OnUIThread(() => Show(null, message, title, button));
        }

        /// <summary>Logs the exception and shows the message.</summary>
        public void ShowException(Exception ex, string title, string message, DialogButton button = DialogButton.OK, Window owner = null)
        {
            // The exception is logged first, and without a message its own Message is shown.
            if (ex != null)
                Logger.LogException(ex);
            OnUIThread(() => Show(owner, message ?? ex?.Message, title, button));
        }

        public bool ShowSelectFileDialog(string title, string filter, out string path, FolderType folder = FolderType.Input)
        {
            OpenFileDialog dlg = new OpenFileDialog { Title = title, Filter = filter, InitialDirectory = GetFolder(folder) };
            // A cancelled dialog gives a null path, which Remember ignores and the method reports
            // as false.
            path = Show(dlg) ? dlg.FileName : null;
            Remember(folder, path);
            return path != null;
        }

        public bool ShowSelectFilesDialog(string title, string[] filters, out string[] files, FolderType folder)
        {
            // A filter without a bar is used as both description and pattern, so *.csv becomes
            // *.csv|*.csv. The entries are then joined with bars into one filter string.
            OpenFileDialog dlg = new OpenFileDialog { Title = title, Filter = string.Join("|", filters.Select(f => f.Contains('|') ? f : f + "|" + f)), Multiselect = true, InitialDirectory = GetFolder(folder) };
            files = Show(dlg) ? dlg.FileNames : null;
            // Only the first file's folder is remembered.
            Remember(folder, files == null ? null : files.FirstOrDefault());
            return files != null && files.Length > 0;
        }

        public bool ShowSaveFileDialogWithFilter(string title, string filter, out string path, FolderType folder, string fileName, bool overwritePrompt)
        {
            SaveFileDialog dlg = new SaveFileDialog { Title = title, Filter = filter, FileName = fileName ?? string.Empty, OverwritePrompt = overwritePrompt, InitialDirectory = GetFolder(folder) };
            path = Show(dlg) ? dlg.FileName : null;
            Remember(folder, path);
            return path != null;
        }

        public bool ShowSelectFolderDialog(string title, out string folder, string initialFolder)
        {
            OpenFolderDialog dlg = new OpenFolderDialog { Title = title };
            // A missing or nonexistent initial folder leaves the dialog at its own default.
            if (!string.IsNullOrEmpty(initialFolder) && Directory.Exists(initialFolder))
                dlg.InitialDirectory = initialFolder;
            folder = Show(dlg) ? dlg.FolderName : null;
            return folder != null;
        }

        /// <summary>The active window of the application, else its main window (null without an application).</summary>
        internal static Window ActiveWindow
        {
            get
            {
                Application app = Application.Current;
                if (app == null)
                    return null;
                // When no window is active, for example while the application is in the
                // background, the main window owns the dialogs.
                return app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? app.MainWindow;
            }
        }

        private static bool Show(CommonDialog dialog)
        {
            Window owner = ActiveWindow;
            // Only a true result counts as a selection, so false and null both lead to no
            // selection.
            return (owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog()) == true;
        }

        private static bool? Show(Window owner, string message, string title, DialogButton button)
        {
            MessageBoxButton buttons = button == DialogButton.OKCancel ? MessageBoxButton.OKCancel
                : button == DialogButton.YesNo ? MessageBoxButton.YesNo : MessageBoxButton.OK;
            // OK and Close get the information icon, while OKCancel and YesNo get the question
            // icon.
            MessageBoxImage image = button == DialogButton.OK || button == DialogButton.Close ? MessageBoxImage.Information : MessageBoxImage.Question;
            owner = owner ?? ActiveWindow;
            MessageBoxResult result = owner != null
                ? MessageBox.Show(owner, message, title ?? "TAC", buttons, image)
                : MessageBox.Show(message, title ?? "TAC", buttons, image);

            if (result == MessageBoxResult.OK || result == MessageBoxResult.Yes)
                return true;
            if (result == MessageBoxResult.Cancel || result == MessageBoxResult.No)
                return false;
            return null;
        }

        private static T OnUIThread<T>(Func<T> func)
        {
            Application app = Application.Current;
            // With no application, or when already on the UI thread, the function runs directly.
            // Otherwise Dispatcher.Invoke runs it on the UI thread and waits for its result.
            if (app == null || app.Dispatcher.CheckAccess())
                return func();
            return app.Dispatcher.Invoke(func);
        }

        private static string GetFolder(FolderType folder)
        {
            string path;
            if (folder == FolderType.Library)
                path = ConfigService.Instance.LibraryPath;
            else if (folder == FolderType.Output)
                path = ConfigService.Instance.AnalysisResultsDirectory;
            else
                path = ConfigService.Instance.GetConfigValue(LastInputFolderKey);

            // A folder that is unset or no longer exists yields an empty string, so the dialog
            // does not start in an invalid place.
            return !string.IsNullOrEmpty(path) && Directory.Exists(path) ? path : string.Empty;
        }

        private static void Remember(FolderType folder, string path)
        {
            // Only input picks are stored, as the folder containing the chosen file. Library and
            // output folders come from their own settings.
            if (folder == FolderType.Input && path != null)
                ConfigService.Instance.SetConfigValue(LastInputFolderKey, Path.GetDirectoryName(path));
        }

        private class ProcessScope : IDisposable
        {
            private Action _end;

            public ProcessScope(Action end)
            {
                _end = end;
            }

            public void Dispose()
            {
                // Swapping the action out atomically lets the end action run only once, even if
                // Dispose is called twice or from two threads.
                Action end = Interlocked.Exchange(ref _end, null);
                end?.Invoke();
            }
        }
    }
}
