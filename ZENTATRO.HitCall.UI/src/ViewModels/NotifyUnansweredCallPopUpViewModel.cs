/*
 * Backs the popup shown after an unanswered call. It records the time the popup was built, the
 * caller's number and the contact name. When both a task and a campaign are supplied, it wraps
 * them in a ListTaskViewModel. The ReserveUnansweredToNext command closes the popup and broadcasts
 * that task over the mediator so it can be queued as the next call. CanClick follows whether such
 * a task exists.
 */
using System;
using System.Windows.Input;

namespace ZENTATRO.HitCall.UI.ViewModels
{
    using ZENTATRO.HitCall.Data;
    using ZENTATRO.HitCall.Mvvm;

    class NotifyUnansweredCallPopUpViewModel : BasePopUpWindowViewModel
    {
        private string _callStarted;
        private bool _canClick;
        private string _incomingCallPhoneNumber;
        private string _contactName;
        private string _queueButton;
        /// <summary>
        /// Set only through the Task property so that CanClick stays in step with it.
        /// </summary>
        private ListTaskViewModel _task;

        public string CallStarted
        {
            get
            {
                return _callStarted;
            }
            set
            {
                _callStarted = value;
                OnPropertyChanged("CallStarted");
            }
        }

        public bool CanClick
        {
            get
            {
                return _canClick;
            }
            set
            {
                _canClick = value;
                OnPropertyChanged("CanClick");
            }
        }

        public string IncomingCallPhoneNumber
        {
            get
            {
                return _incomingCallPhoneNumber;
            }
            set
            {
                _incomingCallPhoneNumber = value;
                OnPropertyChanged("IncomingCallPhoneNumber");
            }
        }

        public string ContactName
        {
            get
            {
                return _contactName;
            }
            set
            {
                _contactName = value;
                OnPropertyChanged("ContactName");
            }
        }

        public string QueueButton
        {
            get
            {
                return _queueButton;
            }
            set
            {
                _queueButton = value;
                OnPropertyChanged("QueueButton");
            }
        }

        public ListTaskViewModel Task
        {
            get
            {
                return _task;
            }
            set
            {
                _task = value;
                // CanClick is derived here: true exactly when a task is present. No change
                // notification is raised for Task itself.
                CanClick = _task != null;
            }
        }

        private RelayCommand _reserveUnansweredToNext;
        public ICommand ReserveUnansweredToNext
        {
            get
            {
                if (_reserveUnansweredToNext == null)
                {
                    _reserveUnansweredToNext = new RelayCommand(param => ReserveNext());
                }

                return _reserveUnansweredToNext;
            }
        }

        public void ReserveNext()
        {
            // The popup is released first, then the task, which may be null, is broadcast. Only
            // listeners registered under exactly this message string receive it.
            _service.ClosePopUp(this);
            Mediator.NotifyColleagues<ListTaskViewModel>("Vastaamaton puhelu on asetettu seraavaksi vastaamaton-poopupista", this.Task);
        }

        public NotifyUnansweredCallPopUpViewModel(IDialogService service, string message, string phonenumber, Contact contact,
            Task task = null, Campaign campaign = null)
            : base(service)
        {
            QueueButton = service.Lang("lng_addtoqueue");
            // The caller's message text becomes the popup title.
            Title = message;
            _popupType = PopupTypes.UnansweredCall;
            // The time the popup was created, not the time the call started; for example 14:05.
            CallStarted = DateTime.Now.ToString("HH:mm");
            IncomingCallPhoneNumber = phonenumber;
            // With no contact, ContactName stays null.
            if (contact != null)
                ContactName = contact.ToString();

            // Both task and campaign are needed to build the task view model; if either is
            // missing, Task is null and CanClick becomes false.
            if (task != null && campaign != null)
            {
                // A DialAfter equal to DateTime.MinValue means no dial-after time is set.
                var hasDialAfter = !task.DialAfter.Equals(System.DateTime.MinValue);
                Task = new ListTaskViewModel(service, task, campaign, hasDialAfter);
            }
            else
                Task = null;
        }

        public override void DialogClosing(bool isClosed)
        {
            _service.ClosePopUp(this);
        }
    }
}
