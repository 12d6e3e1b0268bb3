/*
 * Base view model for popup windows. A single popup type decides which of four content sections
 * the view shows, and the Close command reports a non-OK close through the overridable
 * DialogClosing.
 */
using ZENTATRO.HitCall.Mvvm;
using System;
using System.Windows;
using System.Windows.Input;

namespace ZENTATRO.HitCall.UI.ViewModels
{
    public class BasePopUpWindowViewModel : ViewModelBase
    {
        protected IDialogService _service;
        protected PopupTypes _popupType;
        protected string _title;
        private RelayCommand _close;

        public enum PopupTypes
        {
            Default = 0,
            CallRequest = 1,
            UnansweredCall = 2,
            IncomingSms = 3
        }

        /* showInfo, showSms, showUnansweredCall 
         * To turn off immediately after window 
         * is loaded, there's no need to have
         * bulky switch-case structure in the constructor.
         * */
        public bool ShowInfo
        {
            // Each Show flag compares against the one popup type, so exactly one is true for the
            // four defined values; being computed, they need no change notifications.
            get { return _popupType == PopupTypes.Default; }
        }

        public bool ShowSms
        {
            get { return _popupType == PopupTypes.IncomingSms; }
        }

        public bool ShowUnansweredCall
        {
            get { return _popupType == PopupTypes.UnansweredCall; }
        }
		
	    public bool ShowCallRequest
        {
            get { return _popupType == PopupTypes.CallRequest; }
        }

        /* Dialog title */
        public string Title
        {
            get { return _title;  }
            set
            {
                if(_title!= value)
                {
                    _title = value;
                    OnPropertyChanged("Title");
                }
            }
        }

        private void CloseDialog(bool ok)
        {
            // Routing through the virtual DialogClosing lets subclasses decide what closing does.
            DialogClosing(ok);
        }

        /* Button hook for Close button in window */
        public ICommand Close
        {
            get
            {
                // The Close button always passes false, meaning not OK.
                return _close ?? (_close = new RelayCommand(param => CloseDialog(false)));
            }
        }

        /* Default call when window is closed */
        public virtual void DialogClosing(bool isOkPressed)
        {
            // The default only writes to the console; subclasses override it to act on the result.
            Console.WriteLine("Dialog is closing..");
        }

        public BasePopUpWindowViewModel(IDialogService service)
        {
            _service = service;
        }
    }
}
