/*
 * Provides a general notification popup with a title, message, icon and background chosen by
 * NotificationType. A non-zero interval starts a System.Timers timer whose tick is marshalled to
 * the WPF dispatcher to close the popup. DialogClosing detaches and disposes that timer before
 * releasing the popup through the dialog service. The close button does not close anything itself;
 * it raises CloseNotification for whoever subscribed. Subclasses use the short constructor and
 * supply their own text.
 */
using System;
using System.Windows;
using System.Reflection;

namespace ZENTATRO.HitCall.UI.ViewModels
{
    using Timers = System.Timers;
    using System.Windows.Input;
    using System.Windows.Media.Imaging;
    using ZENTATRO.HitCall.Mvvm;
    using System.Windows.Threading;
    using System.Windows.Media;

    class NotifyWithMessageViewModel : BasePopUpWindowViewModel
    {
        /// <summary>
        /// Null when the interval is zero; DialogClosing checks for that before disposing.
        /// </summary>
        private Timers.Timer closeOnElapsed;
        private RelayCommand _closeNotifyMessage;

        public enum NotificationType { Notification, Warning }
        /// <summary>
        /// A public field with no change notification; it is read only when the constructor picks
        /// colours and icons.
        /// </summary>
        public NotificationType Type;
        /// <summary>
        /// BackgroundColor, IconResource and ShowClose are plain auto-properties set once in the
        /// constructor, so later changes are not pushed to the view.
        /// </summary>
        public Brush BackgroundColor { get; set; }

        public BitmapImage IconResource { get; set; }
        public Visibility ShowClose { get; set; }

        private string _message;
        public string Message
        {
            get
            {
                return _message;
            }
            set
            {
                if(_message != value)
                {
                    _message = value;
                    OnPropertyChanged("Message");
                }
            }
        }

        public delegate void CloseNotificationEventHandler(object sender, EventArgs e);
        public event CloseNotificationEventHandler CloseNotification;

        public NotifyWithMessageViewModel(ZENTATRO.HitCall.Mvvm.IDialogService service, string title, string message, int interval_in_seconds, NotificationType type, bool canClose = true)
            : base(service)
        {
            this.Title = title;
            this.Type = type;
            // Visibility.Hidden still reserves the button's layout space; it is not collapsed.
            this.ShowClose = canClose == true ? Visibility.Visible : Visibility.Hidden;
            this.Message = message;

            if (interval_in_seconds != 0)
            {
                closeOnElapsed = new Timers.Timer();
                // Seconds are converted to milliseconds; for example, 5 becomes 5000. An interval
                // of 0 creates no timer, and the popup stays until closed.
                closeOnElapsed.Interval = 1000 * interval_in_seconds;
                closeOnElapsed.Elapsed += new Timers.ElapsedEventHandler(TimerTick);
                closeOnElapsed.Start();
            }

            if (type == NotificationType.Notification)
            {
                this.BackgroundColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFCEFA1"));
                this.IconResource = new BitmapImage(new Uri("pack://application:,,,/" + Assembly.GetExecutingAssembly().GetName().Name + ";component/Resources/icons/information.png", UriKind.Absolute));
            }
            else
            {
                // Warning, the only other type, uses a translucent fixed colour and the cross
                // icon.
                BackgroundColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#77F08080"));
                this.IconResource = new BitmapImage(new Uri("pack://application:,,,/" + Assembly.GetExecutingAssembly().GetName().Name + ";component/Resources/icons/cross-circle.png", UriKind.Absolute));
            }
        }

        /// <summary>
        /// Used by subclasses that build their text from their own data: empty title and message,
        /// Notification style, and closable.
        /// </summary>
        public NotifyWithMessageViewModel(ZENTATRO.HitCall.Mvvm.IDialogService service, int interval_in_seconds)
            : this(service, string.Empty, string.Empty, interval_in_seconds, NotificationType.Notification, true)
        {
        }

        public override void DialogClosing(bool isClosed)
        {
            if (closeOnElapsed != null)
            {
                // A new delegate to the same method compares equal, so this removes the handler
                // added in the constructor.
                closeOnElapsed.Elapsed -= new Timers.ElapsedEventHandler(TimerTick);
                closeOnElapsed.Dispose();
            }

            _service.ClosePopUp(this);
        }

        /// <summary>
        /// System.Timers raises Elapsed on a thread-pool thread, so closing is queued onto the UI
        /// dispatcher. This is skipped when no WPF application exists any more.
        /// </summary>
        private void TimerTick(object sender, EventArgs e)
        {
            if (Application.Current != null)
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    if (_service != null)
                        DialogClosing(false);
                }));
            }
        }

        public ICommand CloseNotifyMessage
        {
            get
            {
                if (_closeNotifyMessage == null)
                {
                    // Only raises the event; with no subscribers, pressing close does nothing.
                    _closeNotifyMessage = new RelayCommand(param => CloseNotification?.Invoke(this, new EventArgs()));
                }

                return _closeNotifyMessage;
            }
        }
    }
}
