/*
 * Holds the text, icon and button state a dialog view binds to, and turns confirm or cancel into a
 * result reported through the dialog service. The constructor reads the default button texts from
 * the service's language lookup, so the service passed in must be usable at once. Both commands go
 * through CloseDlg, which passes the result to the service before closing the window of the type
 * given at construction.
 */
using ZENTATRO.HitCall.Mvvm;
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace ZENTATRO.HitCall.UI.ViewModels
{
    public class DialogBaseViewModel : ViewModelBase
    {
        private IDialogService _service;
        private string _message;
        /// <summary>
        /// Public field; writing it directly raises no change notification, unlike writing
        /// TopicText.
        /// </summary>
        public string _topic;
        private string _hyperLinkText;
        private BitmapImage _iconResource;
        private string _iconResourceName;
        private bool _okButtonOnly;
        private string _okButtonText;
        private string _cancelButtonText;
        private bool _autoHeight;
        private RelayCommand _confirmClose;
        private RelayCommand _cancelClose;
        private ZENTATROWindow _type;


        public string Message
        {
            get { return _message; }
            set
            {
                _message = value;
                base.OnPropertyChanged("Message");
            }
        }

        public string TopicText
        {
            get { return _topic; }

            set
            {
                if (_topic == value)
                    return;

                _topic = value;
                OnPropertyChanged("TopicText");
            }
        }

        public string HyperLinkText
        {
            get {
                // Null is returned as an empty string, so bindings never receive null.
                if (string.IsNullOrEmpty(_hyperLinkText)) { return string.Empty; }
                return _hyperLinkText; 
            }
            set
            {
                _hyperLinkText = value;
                OnPropertyChanged("HyperLinkText");
            }
        }

        /// <summary>
        /// Auto-property; changes raise no notification.
        /// </summary>
        public ZENTATROWindow HyperLinkWindow
        {
            get; set;
        }

        public BitmapImage IconResource
        {
            get { return _iconResource; }

            set
            {
                if (_iconResource == value)
                    return;

                _iconResource = value;

                OnPropertyChanged("IconResource");
            }
        }

        public string IconResourceName
        {
            get { return _iconResourceName; }
            // Equal names are ignored. A new name builds a pack URI into Resources/icons of the
            // executing assembly; for example "info.png" becomes
            // ".../component/Resources/icons/info.png". Only IconResource raises a notification,
            // not this property.
            set
            {
                if (_iconResourceName == value)
                    return;

                _iconResourceName = value;
                IconResource = new BitmapImage(new Uri("pack://application:,,,/" + Assembly.GetExecutingAssembly().GetName().Name + ";component/Resources/icons/" + _iconResourceName, UriKind.Absolute));
            }
        }

        public bool OkButtonOnly
        {
            get { return _okButtonOnly; }
            set 
            {
                if (_okButtonOnly == value)
                    return;

                // OkButtonAlignment is derived from this flag, so both notifications are raised
                // together.
                _okButtonOnly = value;
                OnPropertyChanged("OkButtonOnly");
                OnPropertyChanged("OkButtonAlignment");
            }
        }

        public string OkButtonAlignment 
        {
            get
            {
                // "Center" when only the OK button is shown, otherwise "Left".
                if (OkButtonOnly)
                {
                    return "Center";
                }
                return "Left";
            }
        }

        public string OkButtonText
        {
            get { return _okButtonText; }
            set
            {
                _okButtonText = value;
                OnPropertyChanged("OkButtonText");
            }
        }

        public string CancelButtonText
        {
            get { return _cancelButtonText; }
            set
            {
                _cancelButtonText = value;
                OnPropertyChanged("CancelButtonText");
            }
        }

        public bool AutoHeight

        {
            get { return _autoHeight; }
            set
            {
                _autoHeight = value;
                OnPropertyChanged("AutoHeight");
            }
        }

        public ICommand ConfirmClose
        {
            get
            {
                if (_confirmClose == null)
                {
                    // Created once on first access; the command parameter is ignored.
                    _confirmClose = new RelayCommand((param) =>
                    {
                        CloseDlg(true);
                    });
                }
                return _confirmClose;
            }
        }

        public ICommand CancelClose
        {
            get
            {
                if (_cancelClose == null)
                {
                    _cancelClose = new RelayCommand((param) =>
                    {
                        CloseDlg(false);
                    });
                }
                return _cancelClose;
            }
        }

        public DialogBaseViewModel(IDialogService service, ZENTATROWindow type)
        {
            _service = service;
            _type = type;
            OkButtonText = _service.Lang("lng_ok");
            CancelButtonText = _service.Lang("lng_cancel");
        }

        public void SetDialogService(IDialogService service)
        {
            _service = service;
        }


        /// <summary>
        /// The result is handed to the service before the window of this dialog's type is closed.
        /// </summary>
        public void CloseDlg(bool confirmed)
        {
            _service.DialogResult(confirmed);
            _service.CloseWindow(_type);
        }
    }
}
