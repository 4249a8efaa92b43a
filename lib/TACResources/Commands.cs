using System;
using System.Windows.Input;

namespace TACResources
{
    /// <summary>
    /// A command that runs an action; always executable. Free of WPF types (ICommand is in System.ObjectModel).
    /// </summary>
    public class GenericCommand : ICommand
    {
        private readonly Action _execute;

        public GenericCommand(Action execute)
        {
            _execute = execute;
        }

        // Always executable, so the state never changes.
        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute();
        }
    }

    /// <summary>
    /// A command that passes its parameter to the action; always executable.
    /// </summary>
    public class GenericCommand<T> : ICommand
    {
        private readonly Action<T> _execute;

        public GenericCommand(Action<T> execute)
        {
            _execute = execute;
        }

        // Always executable, so the state never changes.
        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute(parameter == null ? default(T) : (T)parameter);
        }
    }

    public class DatabindableEventArgs : EventArgs
    {
        public static new readonly DatabindableEventArgs Empty = new DatabindableEventArgs(null);

        public DatabindableEventArgs(object content)
        {
            Content = content;
        }

        public object Content { get; private set; }
    }
}
