/*
 * Base class for main-window tabs that holds a header and an active flag and builds its view
 * lazily. OnIsActiveChanged runs only on a real change, since SetField returns false for an equal
 * value. The view is created on first access and then reused.
 */
using System.Windows;

namespace TACResources.ViewModels
{
    /// <summary>
    /// A tab of the main window: header, active state and its view (built once, with this as DataContext).
    /// </summary>
    public abstract class TabVM : DisposableVM
    {
        private bool _isActive;
        private FrameworkElement _view;

        protected TabVM(string header)
        {
            Header = header;
        }

        public string Header { get; private set; }

        public bool IsActive
        {
            get { return _isActive; }
            set
            {
                if (SetField(ref _isActive, value))
                    OnIsActiveChanged();
            }
        }

        public FrameworkElement View
        {
            get
            {
                if (_view == null)
                {
                    _view = CreateNewView();
                    // With this tab as DataContext, the view's bindings resolve against this view
                    // model.
                    _view.DataContext = this;
                }
                return _view;
            }
        }

        protected virtual void OnIsActiveChanged()
        {
        }

        protected abstract FrameworkElement CreateNewView();
    }
}
