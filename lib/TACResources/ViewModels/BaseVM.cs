using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TACResources.ViewModels
{
    /// <summary>
    /// Base of every view model: property change notification. Free of WPF types.
    /// </summary>
    public abstract class BaseVM : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(params string[] propertyNames)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler == null)
                return;

            foreach (string name in propertyNames)
                handler(this, new PropertyChangedEventArgs(name));
        }

        public void RaisePropertyChangedEvent(string propertyName)
        {
            OnPropertyChanged(propertyName);
        }

        /// <summary>Sets the field and raises PropertyChanged; false when the value did not change.</summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }

    /// <summary>
    /// A view model that releases what it holds once, in <see cref="OnDispose"/>.
    /// </summary>
    public abstract class DisposableVM : BaseVM, IDisposable
    {
        public bool Disposed { get; private set; }

        public void Dispose()
        {
            if (Disposed)
                return;

            Disposed = true;
            OnDispose();
        }

        protected virtual void OnDispose()
        {
        }
    }

    /// <summary>
    /// A dialog view model that loads its content once its view is built.
    /// </summary>
    public interface ISupportInitializeVM
    {
        void Initialize();
    }
}
