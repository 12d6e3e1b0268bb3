/*
 * Backs a notification dialog whose texts, icon, reason section and button layout are set through
 * bindable properties. Both buttons close it through CloseDlg. CloseDlg hands the chosen result to
 * the dialog service and then closes the window of the type given at construction.
 */
using ZENTATRO.HitCall.Mvvm;
using System;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Reflection;
using System.Windows;

using Log = ZENTATRO.HitCall.Data.Log;

namespace ZENTATRO.HitCall.UI.ViewModels
{
    public class BlacklistNotificationWindowViewModel : ViewModelBase
    {
        private IDialogService _service;

        private String _message;
        private bool _showCallConfirmation;
        private bool _showReason;
        private String _reason;
        /// <summary>
        /// Public backing field for TopicText; writing it directly raises no change notification.
        /// </summary>
        public String _topic;

        private BitmapImage _iconResource;
        private String _iconResourceName;

        private bool _okButtonOnly;
        private String _okButtonText;
        private String _cancelButtonText;

        private RelayCommand _confirmClose = null;
        private RelayCommand _cancelClose = null;

        private ZENTATROWindow _type;

        public String Message
        {
            get { return this._message; }

            // Unlike most setters here, Message, OkButtonText and CancelButtonText notify even
            // when the value is unchanged.
            set { this._message = value; OnPropertyChanged("Message"); }
        }
        public bool ShowCallConfirmation
        {
            get { return this._showCallConfirmation; }
            set { if (this._showCallConfirmation != value) { this._showCallConfirmation = value; OnPropertyChanged("ShowCallConfirmation"); } }
        }
        public bool ShowReason
        {
            get { return this._showReason; }
            set { if (this._showReason != value) { this._showReason = value; OnPropertyChanged("ShowReason"); } }
        }
        public String Reason
        {
            get { return this._reason; }
            set { if (this._reason != value) { this._reason = value; OnPropertyChanged("Reason"); } }
        }
        public String TopicText
        {
            get { return this._topic; }
            set { if (this._topic != value) { this._topic = value; OnPropertyChanged("TopicText"); } }
        }

        public ZENTATROWindow HyperLinkWindow { get; set; }

        public BitmapImage IconResource
        {
            get { return this._iconResource; }
            set { if (this._iconResource != value) { this._iconResource = value; OnPropertyChanged("IconResource"); } }
        }

        public String IconResourceName {
            get { return this._iconResourceName; }
            set { if (this._iconResourceName != value)
                {
                    this._iconResourceName = value;
                    this.IconResource =
                        new BitmapImage(
                              new Uri("pack://application:,,,/" + Assembly.GetExecutingAssembly().GetName().Name + ";component/Resources/icons/" + this._iconResourceName, UriKind.Absolute)
                            );
                }
            }
        }

        public bool OkButtonOnly {
            get { return this._okButtonOnly; }
            // OkButtonAlignment is derived from this flag, so its notification is raised here too.
            set { if (this._okButtonOnly != value) { this._okButtonOnly = value; OnPropertyChanged("OkButtonOnly"); OnPropertyChanged("OkButtonAlignment"); } }
        }

        /// <summary>
        /// Centers the OK button when it stands alone; otherwise it is left-aligned next to Cancel.
        /// </summary>
        public String OkButtonAlignment { get
            {
                if(OkButtonOnly)
                    return "Center";
                return "Left";
            } }

        public String OkButtonText
        {
            set { this._okButtonText = value; OnPropertyChanged("OkButtonText"); }
            get { return this._okButtonText; }
        }

        public String CancelButtonText
        {
            set { this._cancelButtonText = value; OnPropertyChanged("CancelButtonText"); }
            get { return this._cancelButtonText; }
        }

        public ICommand ConfirmClose
        {
            get { return _confirmClose ?? (_confirmClose = new RelayCommand(param => CloseDlg(true))); }
        }

        public ICommand CancelClose
        {
            get { return _cancelClose ?? (_cancelClose = new RelayCommand(param => CloseDlg(false))); }
        }


        public BlacklistNotificationWindowViewModel(IDialogService service, ZENTATROWindow type)
        {
            this._service = service;
            this._type = type;



            // The reason section shows by default, and the button captions come from the service's
            // language lookup.
            this.ShowReason = true;
            this.OkButtonText = _service.Lang("lng_ok");
            this.CancelButtonText = _service.Lang("lng_cancel");


        }

        /// <summary>
        /// Replaces the service that later CloseDlg calls use.
        /// </summary>
        public void SetDialogService(IDialogService service)
        {
            this._service = service;
        }

        public void CloseDlg(bool confirmed)
        {
            // The result is handed over before the window closes, so it is in place once the
            // dialog ends.
            this._service.DialogResult(confirmed);
            this._service.CloseWindow(this._type);
        }

    }
}
