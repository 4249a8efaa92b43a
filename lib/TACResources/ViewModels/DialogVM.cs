/*
 * Builds and drives a WPF dialog window for a view model. CreateNewWindow puts the subclass's view
 * above a bottom bar, which holds buttons chosen by the options and, optionally, a progress and
 * message status bound to DialogService. It also hooks keys and closing and initializes view
 * models that support it. Buttons, Enter and Esc all go through Close, which may ask OKQuestion
 * first, then records DialogResult and closes the window. ShowDialog returns that result once the
 * modal window closes.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace TACResources.ViewModels
{
    public class DialogWindowOptions
    {
        /// <summary>
        /// The default is a single OK button.
        /// </summary>
        public DialogWindowOptions()
            : this(DialogButton.OK)
        {
        }

        /// <param name="okQuestion">When set, asked (Yes/No) before the dialog accepts with OK.</param>
        public DialogWindowOptions(DialogButton button, string okQuestion = null)
        {
            Button = button;
            OKQuestion = okQuestion;
            HandleEnterKey = true;
            HandleEscKey = true;
            // HasWindowMinimizeButton stays false, so CreateNewWindow gives a window with a close
            // button the ToolWindow style.
            HasWindowCloseButton = true;
        }

        public DialogButton Button { get; set; }
        public string OKQuestion { get; private set; }
        /// <summary>Text of the OK button; "OK" when null.</summary>
        public string OKButtonText { get; set; }
        /// <summary>Enter accepts (OK/Yes).</summary>
        public bool HandleEnterKey { get; set; }
        /// <summary>Esc declines (Cancel/No/Close).</summary>
        public bool HandleEscKey { get; set; }
        /// <summary>The window shows the DialogService progress and message.</summary>
        public bool HasDialogService { get; set; }
        public bool HasWindowMinimizeButton { get; set; }
        public bool HasWindowCloseButton { get; set; }
    }

    /// <summary>
    /// A dialog: its window is built here around the view from <see cref="CreateNewView"/>
    /// (with this as DataContext) and a row of buttons from the options.
    /// </summary>
    public abstract class DialogVM : DisposableVM
    {
        private readonly Size _size;
        private string _title;

        protected DialogVM(string title, Size size, DialogWindowOptions options)
        {
            _title = title;
            _size = size;
            // With null options the dialog gets one OK button, with Enter and Esc handled.
            Options = options ?? new DialogWindowOptions();
        }

        public DialogWindowOptions Options { get; private set; }

        public string Title
        {
            get { return _title; }
            set { SetField(ref _title, value); }
        }

        /// <summary>True for OK/Yes, false for Cancel/No, null when closed otherwise.</summary>
        public bool? DialogResult { get; private set; }

        public bool DisposeOnClosed { get; set; }

        protected abstract FrameworkElement CreateNewView();

        /// <summary>Called before the window closes; set e.Cancel to keep it open (DialogResult tells how it closes).</summary>
        public virtual void OnWindowClosing(CancelEventArgs e)
        {
        }

        /// <summary>Shows the dialog modally over the active window.</summary>
        public bool? ShowDialog()
        {
            // ShowDialog blocks until the window closes. A close through the title bar leaves
            // DialogResult null.
            CreateNewWindow(true).ShowDialog();
            return DialogResult;
        }

        /// <param name="isDialog">Owned by the active window and kept off the taskbar (for ShowDialog).</param>
        public Window CreateNewWindow(bool isDialog)
        {
            // A view model reused for another window must not report the previous window's result.
            DialogResult = null;
            Window window = new Window
            {
                Width = _size.Width,
                Height = _size.Height,
                DataContext = this,
                ShowInTaskbar = !isDialog,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            // The title binds through the DataContext set just above, so later changes to Title
            // update the caption.
            window.SetBinding(Window.TitleProperty, new Binding(nameof(Title)));

            Window owner = isDialog ? DialogService.ActiveWindow : null;
            // Without a visible active window the dialog has no owner and stays centred on the
            // screen.
            if (owner != null && owner.IsVisible)
            {
                window.Owner = owner;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }

            // WindowStyle.None removes the whole title bar, close button included. ToolWindow
            // keeps a close button without minimize or maximize.
            if (!Options.HasWindowCloseButton)
                window.WindowStyle = WindowStyle.None;
            else if (!Options.HasWindowMinimizeButton)
                window.WindowStyle = WindowStyle.ToolWindow;

            DockPanel bottom = new DockPanel { Margin = new Thickness(8) };
            bottom.Children.Add(CreateButtons(window));
            if (Options.HasDialogService)
                bottom.Children.Add(CreateStatus());

            FrameworkElement view = CreateNewView();
            view.DataContext = this;

            DockPanel root = new DockPanel();
            // The bottom bar is docked first, so the view, as the last child, fills the remaining
            // space.
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(bottom);
            root.Children.Add(view);
            window.Content = root;

            window.KeyDown += (s, e) => OnKeyDown(window, e);
            window.Closing += (s, e) =>
            {
                OnWindowClosing(e);
                // If a subclass cancels the close, the result is reset. A later close through the
                // title bar then does not report the button that was pressed before.
                if (e.Cancel)
                    DialogResult = null;
            };
            window.Closed += (s, e) =>
            {
                // Dispose is guarded in DisposableVM, so this runs the subclass's OnDispose at
                // most once.
                if (DisposeOnClosed)
                    Dispose();
            };

            (this as ISupportInitializeVM)?.Initialize();

            // Initialize has already run by now, before the window is shown.
            return window;
        }

        private StackPanel CreateButtons(Window window)
        {
            StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            DockPanel.SetDock(panel, Dock.Right);
            switch (Options.Button)
            {
                case DialogButton.OK:
                    AddButton(panel, window, Options.OKButtonText ?? "OK", true);
                    break;
                case DialogButton.OKCancel:
                    AddButton(panel, window, Options.OKButtonText ?? "OK", true);
                    AddButton(panel, window, "Cancel", false);
                    break;
                case DialogButton.YesNo:
                    AddButton(panel, window, "Yes", true);
                    AddButton(panel, window, "No", false);
                    break;
                // Any other Button value, such as Close, gets one Close button whose result is
                // null.
                default:
                    AddButton(panel, window, "Close", null);
                    break;
            }
            return panel;
        }

        private void AddButton(Panel panel, Window window, string text, bool? result)
        {
            Button button = new Button { Content = text, MinWidth = 80, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(8, 2, 8, 2) };
            button.Click += (s, e) => Close(window, result);
            panel.Children.Add(button);
        }

        private static FrameworkElement CreateStatus()
        {
            DialogService service = DialogService.Instance;
            StackPanel status = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            ProgressBar bar = new ProgressBar { Width = 200, Height = 14, Maximum = 1 };
            // Progress is a fraction (Maximum 1). A null Progress shows an empty bar.
            bar.SetBinding(ProgressBar.ValueProperty, new Binding(nameof(DialogService.Progress)) { Source = service, TargetNullValue = 0.0 });
            bar.SetBinding(UIElement.VisibilityProperty, new Binding(nameof(DialogService.ShowProgress)) { Source = service, Converter = new BooleanToVisibilityConverter() });
            status.Children.Add(bar);

            TextBlock message = new TextBlock { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            message.SetBinding(TextBlock.TextProperty, new Binding(nameof(DialogService.Message)) { Source = service });
            status.Children.Add(message);
            return status;
        }

        private void OnKeyDown(Window window, KeyEventArgs e)
        {
            // Every Button value except Close counts as having an OK or Yes button that Enter can
            // press.
            bool hasOK = Options.Button != DialogButton.Close;
            // Esc gives false where there is a Cancel or No button, and null for OK-only or Close
            // dialogs.
            if (e.Key == Key.Enter && Options.HandleEnterKey && hasOK)
                Close(window, true);
            else if (e.Key == Key.Escape && Options.HandleEscKey)
                Close(window, Options.Button == DialogButton.OKCancel || Options.Button == DialogButton.YesNo ? false : null);
            else
                return;
            // The key is marked handled only when Enter or Esc actually closed or tried to close
            // the dialog.
            e.Handled = true;
        }

        private void Close(Window window, bool? result)
        {
            // Only an accepting close asks the question. Any answer but Yes, including a dismissed
            // message, keeps the window open with DialogResult unchanged.
            if (result == true && Options.OKQuestion != null
                && DialogService.Instance.ShowMessage(Options.OKQuestion, Title, DialogButton.YesNo) != true)
                return;

            // DialogResult is set before Close so that OnWindowClosing can already read how the
            // dialog is closing.
            DialogResult = result;
            window.Close();
        }
    }
}
