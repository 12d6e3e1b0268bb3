using System;
using System.ComponentModel;

namespace ZENTATRO.HitCall.Mvvm
{
    /// <summary>
    /// Base of every view model: property change notification, the cleanup and dispose hooks the
    /// dialog service calls when a window closes, and the Mediator shared by all view models.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged, IDisposable
    {
        private static readonly Mediator _mediator = new Mediator();

        public event PropertyChangedEventHandler PropertyChanged;

        protected ViewModelBase()
        {
            IsAlive = true;
        }

        /// <summary>
        /// One instance for all view models, so a message sent by one reaches the others.
        /// </summary>
        public Mediator Mediator
        {
            get { return _mediator; }
        }

        public virtual string DisplayName { get; set; }

        /// <summary>
        /// True until CleanUp has run; the dialog service checks it so CleanUp runs only once.
        /// </summary>
        public bool IsAlive { get; protected set; }

        public virtual void CleanUp()
        {
            IsAlive = false;
        }

        /// <summary>
        /// Asked before the login or phone window closes; false keeps the window open.
        /// </summary>
        public virtual bool CanCloseApplication()
        {
            return true;
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public void Dispose()
        {
            OnDispose();
        }

        protected virtual void OnDispose()
        {
        }
    }
}
