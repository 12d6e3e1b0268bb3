/*
 * Shows an incoming SMS popup. The constructor copies phone, sender name, time and text from the
 * SmsMessage, then asks the API for the contact behind the number. If the asynchronous callback
 * finds one, it may replace the displayed name. Closing the popup also clears the stored messages
 * on a GSM phone before handing the popup back to the dialog service.
 */
namespace ZENTATRO.HitCall.UI.ViewModels
{
    using ZENTATRO.HitCall.Data;
    using ZENTATRO.HitCall.Mvvm;
    using ZENTATRO.HitCall.Net;
    using ZENTATRO.HitCall.Telephony;
    using System.Collections.Generic;
    using System.Windows.Threading;


    class NotifySmsMessageViewModel : BasePopUpWindowViewModel
    {
        private string _contactName;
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

        private string _date;
        public string Date
        {
            get
            {
                return _date;
            }
            set
            {
                _date = value;
                OnPropertyChanged("Date");
            }
        }

        private string _phone;
        public string Phone
        {
            get
            {
                return _phone;
            }
            set
            {
                _phone = value;
                OnPropertyChanged("Phone");
            }
        }

        private string _message;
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

        public NotifySmsMessageViewModel(IDialogService service, SmsMessage message, int activeCampaign)
            : base(service)
        {
            // The base class holds Title; _popupType tells the dialog service what kind of popup
            // this is.
            Title = service.Lang("lng_smsmessage");
            _popupType = PopupTypes.IncomingSms;

            this.Phone = message.Phone;
            this.ContactName = message.Name;
            // Only the time of day is shown, formatted by the localized short-time extension.
            this.Date = message.Date.ToLocalizedShortTimeString();
            this.Message = message.Message;

            // The callback may run after the constructor returns. ContactName raises
            // PropertyChanged, so a late answer still updates the bound view.
            App.API.QueryContactAndCampaign(this.Phone, activeCampaign, new API.QueryContactAndCampaignCallback
            (
                delegate(Contact contact, Campaign campaign, List<Note> notes, Task task)
                {
                    if (contact != null)
                    {
                        // A contact whose string form is empty replaces the name from the SMS with
                        // null rather than keeping it. When contact is null the SMS name stays.
                        this.ContactName = contact.ToString() != string.Empty ? contact.ToString() : null;
                    };
                }
            ));
        }

        public override void DialogClosing(bool isClosed)
        {
            // The deletion command goes to the modem on every close, whatever isClosed says,
            // before the popup is released.
            if (App.IsGSMPhone())
            {
                // Delete all sms
                ((GSMPhone)App.Phone).Command("AT+CMGD=,3");
            }
            _service.ClosePopUp(this);
        }
    }
}
