/*
 * Backs the popup that reports how sending a log ended. The constructor maps the
 * SendLogWindowViewModel.Result to a localized message and an icon file name. IconResource turns
 * that name into a pack URI image when the view reads it. The Close command then shuts the
 * notification, and on success also the log popup. The stored result is the only state that links
 * the constructor to the close behaviour.
 */
using System;
using System.Windows.Media.Imaging;
using System.Reflection;

namespace ZENTATRO.HitCall.UI.ViewModels
{
    using System.Windows.Input;
    using ZENTATRO.HitCall.Mvvm;

    class NotifySendLogResultPopUpViewModel : ViewModelBase
    {
        private IDialogService _service;
        /// <summary>
        /// Kept after construction because CloseLogWindows decides which windows to close from it.
        /// </summary>
        private SendLogWindowViewModel.Result _result;

        /// <summary>
        /// File names under Resources/icons in this assembly; IconResource appends one of them to
        /// the pack URI.
        /// </summary>
        private const string CROSS_ICON = "cross-circle-32x32.png";
        private const string INFO_ICON = "information-32x32.png";

        public string Message
        {
            get
            {
                return _message;
            }

            set
            {
                _message = value;
                OnPropertyChanged("Message");
            }
        }

        public string IconName
        {
            get
            {
                return _iconName;
            }
            set
            {
                if(_iconName == value)
                    return;

                _iconName = value;
                // Raises the change for IconResource rather than IconName, because the view binds
                // to the image derived from this name. Setting the same name again raises nothing.
                OnPropertyChanged("IconResource");
            }
        }

        public BitmapImage IconResource
        {
            get
            {
                // When no icon name has been set, for example after an unknown result, the
                // information icon is used.
                var name = (!string.IsNullOrEmpty(IconName) ? IconName : INFO_ICON);
                try
                {
                    // Builds a pack URI from the executing assembly's name, so the image resolves
                    // to the resource compiled into this assembly.
                    return new BitmapImage(new Uri("pack://application:,,,/" + Assembly.GetExecutingAssembly().GetName().Name + ";component/Resources/icons/" + name, UriKind.Absolute));
                }
                catch (Exception e)
                {
                    App.Log.WriteLog("Exception while showing send log result's icon");
                    App.Log.WriteLog(e.Message);
                    // Any failure is logged, and null is returned so the view shows no icon
                    // instead of throwing during binding.
                    return null;
                }
            }
        }

        protected string _message;
        private string _iconName;

        public NotifySendLogResultPopUpViewModel(IDialogService service, SendLogWindowViewModel.Result result)
        {
            _result = result;
            _service = service;

            // Each known result sets both a message and an icon. Only Success uses the information
            // icon; the other three results use the cross.
            switch (_result)
            {
                case SendLogWindowViewModel.Result.DescriptionMissing:
                    Message = _service.Lang("lng_descriptionmissing");
                    IconName = CROSS_ICON;
                    break;
                case SendLogWindowViewModel.Result.Failed:
                    Message = _service.Lang("lng_logsendfailed");
                    IconName = CROSS_ICON;
                    break;
                case SendLogWindowViewModel.Result.Success:
                    Message = _service.Lang("lng_logsendsuccess");
                    IconName = INFO_ICON;
                    break;
                case SendLogWindowViewModel.Result.InvalidDatabase:
                    Message = _service.Lang("lng_invaliddatabase");
                    IconName = CROSS_ICON;
                    break;
                default:
                    // An unlisted result leaves Message null and IconName unset, so IconResource
                    // falls back to the information icon.
                    break;
            }
        }

        private RelayCommand _close;
        public ICommand Close
        {
            get
            {
                if (_close == null)
                {
                    _close = new RelayCommand(param => CloseLogWindows());
                }

                return _close;
            }
        }

        public void CloseLogWindows()
        {
            // After a successful send the log popup is closed along with this notification. On any
            // other result only the notification closes, and the log popup stays open.
            if (_result == SendLogWindowViewModel.Result.Success)
            {
                App.DialogService.CloseWindow(ZENTATROWindow.NotifyLog);
                App.DialogService.CloseWindow(ZENTATROWindow.LogPopUp);
            }
            else
            {
                App.DialogService.CloseWindow(ZENTATROWindow.NotifyLog);
            }
        }
    }
}
